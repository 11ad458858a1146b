/*
 * Draws bounded integers from a state the caller holds and passes by ref. A zero state is replaced
 * by a seed taken from a GUID.
 */
using System;

namespace BraleMex
{
    /// <summary>Xorshift32 with rejection sampling for unbiased bounded values.</summary>
    public static class MatchRandom
    {
        public static uint Seed()
        {
            // Non-zero seed taken from a fresh GUID.
            uint seed = BitConverter.ToUInt32(
                System.Guid.NewGuid().ToByteArray(), 0);
            return seed == 0u ? 1u : seed;
        }

        public static int Next(ref uint state, int bound)
        {
            if (bound < 1)
                throw new ArgumentOutOfRangeException("bound");
            // Zero stays zero under these shifts, so a zero state is replaced before use.
            if (state == 0u)
                state = Seed();

            // For bound 6, limit is 4294967292. Since v runs from 0 to 4294967294, rejecting the
            // top three values leaves a count that is a multiple of 6.
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)bound);

            uint x, v;
            do
            {
                x = state;
                x ^= x << 13;
                x ^= x >> 17;
                x ^= x << 5;
                state = x;
                v = x - 1u;
            } while (v >= limit);

            return (int)(v % (uint)bound);
        }
    }
}
