/*
 * Filters history lines to the current turn by their text prefix and keeps their stored order.
 */
using System.Linq;

namespace BraleMex
{
    /// <summary>History rows, optionally limited to the current turn.</summary>
    public static class MatchHistory
    {
        public static string[] Rows(MatchState state, bool currentTurnOnly)
        {
            // The trailing separator stops "Tur 3 · " from matching turn 30's rows.
            string prefix = "Tur " + state.turn + " · ";
            return state.history
                .Where(row => !currentTurnOnly || row.StartsWith(prefix,
                              System.StringComparison.Ordinal))
                .ToArray();
        }
    }
}
