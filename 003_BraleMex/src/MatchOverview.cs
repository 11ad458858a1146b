/*
 * Summarises the live match for one player or one team. It reads region owners and troops from
 * model.State, and hands and elimination from WorldModel. Both methods build a fresh overview
 * object on each call and change nothing; the two overview classes are plain counters filled in
 * here.
 */
using System.Linq;

namespace BraleMex
{
    public class PlayerOverview
    {
        public int territories;
        public int troops;
        public int continents;
        public int borders;
        public int cards;
        public int largestRegion;
        public int largestTroops;
    }

    public class TeamOverview
    {
        public int team;
        public int territories;
        public int troops;
        public int cards;
        public int activePlayers;
        public int eliminatedPlayers;
    }

    public static class MatchOverview
    {
        public static PlayerOverview For(WorldModel model, int player)
        {
            var owned = model.Map.regions
                .Where(r => model.State.owners[r.id] == player).ToArray();
            // Finds the region with the most troops, with ties going to the lower id. If the
            // player owns no region it is null, and both largest fields become 0.
            var largest = owned
                .OrderByDescending(r => model.State.troops[r.id])
                .ThenBy(r => r.id)
                .FirstOrDefault();

            return new PlayerOverview
            {
                territories = owned.Length,
                troops = owned.Sum(r => model.State.troops[r.id]),
                continents = model.Continents()
                    .Count(c => c.Owner == player),
                borders = owned.Count(r =>
                    r.neighbors.Any(id => model.IsEnemy(id))),
                cards = model.Hand(player).Count,
                largestRegion = largest == null ? 0 : largest.id,
                largestTroops = largest == null ? 0 :
                    model.State.troops[largest.id]
            };
        }

        public static TeamOverview ForTeam(WorldModel model, int team)
        {
            // A region belongs to the team of the player who owns it, found through model.Team on
            // the owner.
            var owned = model.Map.regions
                .Where(r => model.Team(model.State.owners[r.id]) == team).ToArray();
            int count = model.PlayerCount;
            int active = 0;
            int eliminated = 0;
            int cards = 0;

            // Hand sizes are added for eliminated members as well as active ones.
            for (int i = 0; i < count; i++)
            {
                if (model.Team(i) != team) continue;
                cards += model.Hand(i).Count;
                if (model.IsEliminated(i))
                    eliminated++;
                else
                    active++;
            }

            return new TeamOverview
            {
                team = team,
                territories = owned.Length,
                troops = owned.Sum(r => model.State.troops[r.id]),
                cards = cards,
                activePlayers = active,
                eliminatedPlayers = eliminated
            };
        }
    }
}
