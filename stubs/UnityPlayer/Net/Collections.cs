// Stand-in for Unity.Collections: only the allocator labels the game passes to the Netcode buffers
// (which are managed memory here, so the label changes nothing).
namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2
    }
}
