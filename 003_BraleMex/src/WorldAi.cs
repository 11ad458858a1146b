/*
 * Chooses and applies computer-player moves on a WorldModel, one move per call. Plan looks at the
 * current phase and picks a move: trade cards or place reserve troops in Draft, attack in Attack,
 * and otherwise fortify or end the turn. Execute then applies that move, so callers alternate Plan
 * and Execute and pass in the number of attacks already made this turn. The difficulty level comes
 * from BotLevel when the state version is 7 or later, and from computerLevel before that. Levels 0
 * to 3 use fixed troop-ratio rules, while higher levels go through the Strategic methods, which
 * score options with TerritoryValue and EnemyPressure and break most ties by region id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleMex
{
    public static class WorldAi
    {
        /// <summary>
        /// Finishes a capture advance after a battle by choosing how many troops follow into the
        /// captured region. It does nothing unless the battle captured and advanceSource is
        /// nonzero. It then copies the moved count and the post-advance troop counts back into the
        /// battle record.
        /// </summary>
        private static void AdvanceCapture(WorldModel g, Battle battle)
        {
            if (!battle.captured || g.State.advanceSource == 0) return;
            // Troops advance only when the captured region borders an enemy; otherwise 0 is passed
            // to FinishCaptureAdvance.
            bool defend = g.Region(battle.target).neighbors.Any(n => g.IsEnemy(n));
            // The source keeps one more troop than its strongest enemy neighbour, and at least 1.
            // For example, with 12 troops and a strongest enemy neighbour of 4, it keeps 5 and
            // advances min(AdvanceMaximum, 7).
            int armiesToKeep = Math.Max(1, EnemyPressure(g, battle.source) + 1);
            int amount = defend ? Math.Min(g.AdvanceMaximum, Math.Max(0, g.State.troops[battle.source] - armiesToKeep)) : 0;
            g.FinishCaptureAdvance(amount);
            battle.moved += amount;
            battle.sourceAfter = g.State.troops[battle.source];
            battle.targetAfter = g.State.troops[battle.target];
        }

	        /// <summary>
	        /// Largest troop count among enemy neighbours of a region, or 0 when it has none.
	        /// </summary>
	        private static int EnemyPressure(WorldModel g, int id) =>
	            g.Region(id).neighbors.Where(n => g.IsEnemy(n)).Select(n => g.State.troops[n]).DefaultIfEmpty(0).Max();

	        /// <summary>
	        /// Scores how valuable capturing a region is. The base is the share of its continent
	        /// that is not enemy-held, multiplied by twice the continent bonus. Bonuses are added
	        /// for nearly completing the continent, for contesting an owned continent, and for an
	        /// easy one-troop target. For example, holding 3 of 4 regions on a continent with bonus
	        /// 3 gives 3/4*3*2 = 4.5, plus 15 for being one short, so 19.5.
	        /// </summary>
	        private static double TerritoryValue(WorldModel g, int target, Dictionary<string, ContinentControl> continents)
	        {
	            Region region=g.Region(target);
	            var continent=continents[region.continent];
	            // Counts every region on the continent that is not enemy-held, which includes
	            // teammates' regions in team mode.
	            int myTerritories=g.Map.regions.Count(r=>r.continent==region.continent&&!g.IsEnemy(r.id));
	            double completion=(double)myTerritories/continent.total*continent.bonus*2.0;
	            if(myTerritories==continent.total-1) completion+=continent.bonus*5;
	            // Adds 4× bonus when the continent has an owner and its first listed region is an
	            // enemy's.
	            if(continent.Owner>=0&&g.IsEnemy(g.Map.regions.First(r=>r.continent==region.continent).id)) completion+=continent.bonus*4;
	            // A lone defender is worth 3 more, but only while nothing has been captured yet
	            // this turn.
	            if(!g.State.capturedThisTurn&&g.State.troops[target]==1) completion+=3;
	            return completion;
	        }

	        /// <summary>
	        /// Picks the region that receives placed troops for level 4 and above. It prefers
	        /// regions below EffectiveArmyCap and falls back to all owned regions when every one is
	        /// at the cap. The player must own at least one region, because First is taken from
	        /// this list.
	        /// </summary>
	        public static int StrategicPlacement(WorldModel g, int botLvl=4)
	        {
	            var continents=g.Continents().ToDictionary(c=>c.name);
	            var owned=g.Map.regions.Where(r=>g.State.owners[r.id]==g.State.player&&g.State.troops[r.id]<g.EffectiveArmyCap).ToArray();
	            if(owned.Length==0) owned=g.Map.regions.Where(r=>g.State.owners[r.id]==g.State.player).ToArray();
	            var frontier=owned.Where(r=>r.neighbors.Any(n=>g.IsEnemy(n))).ToArray();
	            // With no enemy border anywhere, the largest stack is reinforced, with the lower
	            // id winning ties.
	            if(frontier.Length==0) return owned.OrderByDescending(r=>g.State.troops[r.id]).ThenBy(r=>r.id).First().id;
	            return frontier.OrderByDescending(r=>{
	                // The attack value is the best enemy neighbour's TerritoryValue, plus own
	                // troops and the whole reserve, minus 1.4× that neighbour's troops. For
	                // example, 4.5 + 6 + 3 - 5*1.4 = 6.5.
	                double attack=r.neighbors.Where(n=>g.IsEnemy(n)).Select(n=>TerritoryValue(g,n,continents)+g.State.troops[r.id]+g.State.reserve-g.State.troops[n]*1.4).Max();
	                var continent=continents[r.continent];
	                int pressure=EnemyPressure(g,r.id), border=g.State.troops[r.id];
	                // The defence value counts only on a continent this player owns, and only when
	                // the strongest enemy neighbour is at least as big as the border but no more
	                // than the border plus the reserve. For example, with bonus 2, border 4,
	                // pressure 6 and reserve 3, it is 2*2 + 2*0.6 = 5.2.
	                double defense=continent.Owner==g.State.player&&pressure>=border&&pressure<=border+g.State.reserve?continent.bonus*2+(pressure-border)*.6:0;
	                if(botLvl==5 && g.IsTeamMode){
	                    // Counts neighbours held by other members of the player's team.
	                    int allyNeighborsUnassisted = r.neighbors.Count(n => g.Team(g.State.owners[n]) == g.Team(g.State.player) && g.State.owners[n] != g.State.player);
	                    defense += allyNeighborsUnassisted * 1.5;
	                }
	                // Each frontier region is ranked by whichever of its attack or defence scores
	                // is higher.
	                return Math.Max(attack,defense);
	            }).ThenBy(r=>r.id).First().id;
	        }

	        /// <summary>
	        /// Finds the best attack for level 4 and above, or null when none exists. It keeps only
	        /// legal attacks where the source has at least two more troops than the target. Each is
	        /// ranked by TerritoryValue plus a safety margin of source - 1 - 1.4×target.
	        /// </summary>
	        public static AiMove? StrategicAttack(WorldModel g, int botLvl=4)
	        {
	            var continents=g.Continents().ToDictionary(c=>c.name);
	            var moves=g.Map.regions.SelectMany(r=>r.neighbors.Select(id=>new AiMove{action=AiAction.Attack,source=r.id,target=id}))
	                .Where(m=>g.AttackError(m.source,m.target)==null&&g.State.troops[m.source]>=g.State.troops[m.target]+2)
	                .Where(m => {
	                    if(botLvl == 5) {
	                        int expectedAttackerLosses = (int)Math.Ceiling(g.State.troops[m.target] * 0.85);
	                        int sourceAfter = g.State.troops[m.source] - expectedAttackerLosses;
	                        return sourceAfter >= 1;
	                    }
	                    return true;
	                })
	                .OrderByDescending(m=>{
	                    double gain=TerritoryValue(g,m.target,continents);
	                    double safety=g.State.troops[m.source]-1-g.State.troops[m.target]*1.4;
	                    if(botLvl == 5 && g.IsTeamMode) {
	                        int allyNeighborsUnassisted = g.Region(m.target).neighbors.Count(n => g.Team(g.State.owners[n]) == g.Team(g.State.player) && g.State.owners[n] != g.State.player);
	                        // Level 5 in team mode weights gain by 1.2 and adds 1.8 for each
	                        // teammate-held neighbour of the target, favouring captures next to
	                        // allies.
	                        return gain * 1.2 + safety + allyNeighborsUnassisted * 1.8;
	                    }
	                    return gain+safety;
	                }).ThenBy(m=>m.target).ThenBy(m=>m.source).ToArray();
	            return moves.Length==0?null:moves[0];
	        }

	        /// <summary>
	        /// Finds the best fortify move for level 4 and above, or null. Sources are the player's
	        /// interior regions with more than one troop. Targets are frontier regions held by the
	        /// player or, in team mode, by a teammate who is not eliminated. Each pair moves
	        /// MaxFortifyAmount and must pass FortifyError.
	        /// </summary>
	        public static AiMove? StrategicTransfer(WorldModel g, int botLvl=4)
	        {
	            var continents=g.Continents().ToDictionary(c=>c.name);
	            var sources=g.Map.regions.Where(r=>g.State.owners[r.id]==g.State.player&&g.State.troops[r.id]>1&&r.neighbors.All(n=>!g.IsEnemy(n)));
	            var targets=g.Map.regions.Where(r=>(g.State.owners[r.id]==g.State.player||(g.IsTeamMode&&g.Team(g.State.owners[r.id])==g.Team(g.State.player)&&!g.IsEliminated(g.State.owners[r.id])))&&r.neighbors.Any(n=>g.IsEnemy(n)));
	            var moves=sources.SelectMany(a=>targets.Select(b=>new AiMove{action=AiAction.Fortify,source=a.id,target=b.id,amount=g.MaxFortifyAmount(a.id,b.id)}))
	                .Where(m=>m.amount>0&&g.FortifyError(m.source,m.target)==null)
	                .OrderByDescending(m=>{
	                    bool isTeammateTerritory = (g.State.owners[m.target] != g.State.player);
	                    double teamBonus = (botLvl >= 4 && isTeammateTerritory) ? 3.0 : 0.0;
	                    // The score is enemy pressure minus the target's troops, plus 0.4 per
	                    // moved troop. It adds twice the continent bonus when the player owns the
	                    // target's continent, plus 3 for a teammate's region.
	                    return EnemyPressure(g,m.target)-g.State.troops[m.target]+m.amount*.4+(continents[g.Region(m.target).continent].Owner==g.State.player?continents[g.Region(m.target).continent].bonus*2:0) + teamBonus;
	                })
	                .ThenBy(m=>m.target).ThenBy(m=>m.source).ToArray();
	            return moves.Length==0?null:moves[0];
	        }

		        /// <summary>
		        /// Returns the region id that should receive placed troops, or 1 when there is no
		        /// state. The selection rule depends on the difficulty level, and
		        /// version-6-or-earlier level 2 uses the strategic rule at level 4.
		        /// </summary>
		        public static int Placement(WorldModel g)
		        {
		            if (g.State == null) return 1;
		            int botLvl = g.State.version >= 7 ? g.BotLevel(g.State.player) : g.State.computerLevel;
		            if (g.State.version <= 6 && g.State.computerLevel == 2) return StrategicPlacement(g, 4);
		            // The cap filter, the fallback to all owned regions and the interior fallback
		            // mirror StrategicPlacement.
		            var owned=g.Map.regions.Where(r=>g.State.owners[r.id]==g.State.player&&g.State.troops[r.id]<g.EffectiveArmyCap).ToArray();
		            if(owned.Length==0) owned=g.Map.regions.Where(r=>g.State.owners[r.id]==g.State.player).ToArray();
		            var frontier=owned.Where(r=>r.neighbors.Any(id=>g.IsEnemy(id))).ToArray();
		            if(frontier.Length==0) return owned.OrderByDescending(r=>g.State.troops[r.id]).ThenBy(r=>r.id).First().id;
		            if (g.State.version >= 7) {
		                // Level 0 reinforces its weakest frontier region.
		                if (botLvl == 0) return frontier.OrderBy(r => g.State.troops[r.id]).ThenBy(r => r.id).First().id;
		                // Level 1 takes the two frontier regions most outnumbered by a single
		                // enemy neighbour, then the weaker of those two. For example, with
		                // deficits A=5 (2 troops), B=4 (1 troop) and C=1, it picks B.
		                if (botLvl == 1) return frontier.OrderByDescending(r => r.neighbors.Where(id => g.IsEnemy(id)).Max(id => g.State.troops[id] - g.State.troops[r.id])).Take(2).ToArray().OrderBy(r => g.State.troops[r.id]).ThenBy(r => r.id).First().id;
		                // Level 2 reinforces the frontier region with the largest deficit against
		                // any one enemy neighbour.
		                if (botLvl == 2) return frontier.OrderByDescending(r => r.neighbors.Where(id => g.IsEnemy(id)).Max(id => g.State.troops[id] - g.State.troops[r.id])).ThenBy(r => r.id).First().id;
		                // Level 3 instead favours the region with the best attacking edge, own -
		                // 1.4×enemy.
		                if (botLvl == 3) return frontier.OrderByDescending(r => r.neighbors.Where(id => g.IsEnemy(id)).Max(id => g.State.troops[r.id] - g.State.troops[id] * 1.4f)).ThenBy(r => r.id).First().id;
		                return StrategicPlacement(g, botLvl);
		            }
		            // Versions 6 and earlier (other than computerLevel 2) use the same rule as
		            // level 3.
		            return frontier.OrderByDescending(r => r.neighbors.Where(id => g.IsEnemy(id)).Max(id => g.State.troops[r.id] - g.State.troops[id] * 1.4f)).ThenBy(r => r.id).First().id;
		        }

	        /// <summary>
	        /// Returns the attack chosen by the difficulty rule, or null when no legal attack
	        /// clears that level's troop margin.
	        /// </summary>
	        public static AiMove? Attack(WorldModel g)
	        {
	            if (g.State == null) return null;
	            int botLvl = g.State.version >= 7 ? g.BotLevel(g.State.player) : g.State.computerLevel;
	            if (g.State.version <= 6 && g.State.computerLevel == 2) return StrategicAttack(g, 4);
	            AiMove[] moves;
	            if (g.State.version >= 7) {
	                if (botLvl == 0) {
	                    // Level 0 needs 3 more troops than a target of at most 2, or 5 more
	                    // otherwise. It prefers the largest raw troop difference, then the weakest
	                    // target.
	                    var moves0 = g.Map.regions.SelectMany(r => r.neighbors.Select(id => new AiMove { action = AiAction.Attack, source = r.id, target = id }))
	                        .Where(m => g.AttackError(m.source, m.target) == null && g.State.troops[m.source] >= g.State.troops[m.target] + ((g.State.troops[m.target] <= 2) ? 3 : 5))
	                        .OrderByDescending(m => g.State.troops[m.source] - g.State.troops[m.target]).ThenBy(m => g.State.troops[m.target]).ThenBy(m => m.target).ToArray();
	                    return moves0.Length == 0 ? null : moves0[0];
	                }
	                if (botLvl == 1) {
	                    // Level 1 needs a lead of 2, 3 or 4 for targets of 1, 2 or more troops.
	                    // For example, a 2-troop target needs a source of 5.
	                    var moves1 = g.Map.regions.SelectMany(r => r.neighbors.Select(id => new AiMove { action = AiAction.Attack, source = r.id, target = id }))
	                        .Where(m => g.AttackError(m.source, m.target) == null && g.State.troops[m.source] >= g.State.troops[m.target] + ((g.State.troops[m.target] <= 1) ? 2 : (g.State.troops[m.target] <= 2) ? 3 : 4))
	                        .OrderByDescending(m => g.State.troops[m.source] - g.State.troops[m.target] * 1.3f).ThenBy(m => m.target).ToArray();
	                    return moves1.Length == 0 ? null : moves1[0];
	                }
	                if (botLvl == 2) {
	                    // Level 2 needs a lead of 2 over a single defender and 3 otherwise, and
	                    // scores source - 1.35×target.
	                    var moves2 = g.Map.regions.SelectMany(r => r.neighbors.Select(id => new AiMove { action = AiAction.Attack, source = r.id, target = id }))
	                        .Where(m => g.AttackError(m.source, m.target) == null && g.State.troops[m.source] >= g.State.troops[m.target] + ((g.State.troops[m.target] <= 1) ? 2 : 3))
	                        .OrderByDescending(m => g.State.troops[m.source] - g.State.troops[m.target] * 1.35f).ThenBy(m => m.target).ToArray();
	                    return moves2.Length == 0 ? null : moves2[0];
	                }
	                if (botLvl == 3) {
	                    var moves3 = g.Map.regions.SelectMany(r => r.neighbors.Select(id => new AiMove { action = AiAction.Attack, source = r.id, target = id }))
	                        .Where(m => g.AttackError(m.source, m.target) == null && g.State.troops[m.source] >= g.State.troops[m.target] + 2)
	                        .OrderByDescending(m => g.State.troops[m.source] - g.State.troops[m.target] * 1.4f).ThenBy(m => m.target).ToArray();
	                    return moves3.Length == 0 ? null : moves3[0];
	                }
	                return StrategicAttack(g, botLvl);
	            }
	            // Versions 6 and earlier use the level 3 rule: a lead of 2, scored by source -
	            // 1.4×target.
	            moves=g.Map.regions.SelectMany(r=>r.neighbors.Select(id=>new AiMove{action=AiAction.Attack,source=r.id,target=id}))
	                .Where(m=>g.AttackError(m.source,m.target)==null&&g.State.troops[m.source]>=g.State.troops[m.target]+2)
	                .OrderByDescending(m=>g.State.troops[m.source]-g.State.troops[m.target]*1.4f).ThenBy(m=>m.target).ToArray();
	            return moves.Length==0?null:moves[0];
	        }

		        /// <summary>
		        /// Returns a fortify move, or null. Levels 4 and above, and version-6-or-earlier
		        /// level 2, go to StrategicTransfer.
		        /// </summary>
		        public static AiMove? Transfer(WorldModel g)
		        {
		            if (g.State == null) return null;
		            int botLvl = g.State.version >= 7 ? g.BotLevel(g.State.player) : g.State.computerLevel;
		            if (g.State.version <= 6 && g.State.computerLevel == 2) return StrategicTransfer(g, 4);
		            if (g.State.version >= 7 && botLvl >= 4) return StrategicTransfer(g, botLvl);
		            var sources = g.Map.regions.Where(r => g.State.owners[r.id] == g.State.player && g.State.troops[r.id] > 1 && r.neighbors.All(id => !g.IsEnemy(id)));
		            var targets = g.Map.regions.Where(r => (g.State.owners[r.id] == g.State.player || (g.IsTeamMode && g.Team(g.State.owners[r.id]) == g.Team(g.State.player) && !g.IsEliminated(g.State.owners[r.id]))) && r.neighbors.Any(id => g.IsEnemy(id)));
		            var moves = sources.SelectMany(a => targets.Select(b => new AiMove { action = AiAction.Fortify, source = a.id, target = b.id, amount = g.MaxFortifyAmount(a.id, b.id) }))
		                .Where(m => m.amount > 0 && g.FortifyError(m.source, m.target) == null)
		                .OrderByDescending(m => g.Region(m.target).neighbors.Where(id => g.IsEnemy(id)).Max(id => g.State.troops[m.target] + m.amount - g.State.troops[id] * 1.4f)).ThenBy(m => m.target).ThenBy(m => m.source).ToArray();
		            return moves.Length == 0 ? null : moves[0];
		        }

		        /// <summary>
		        /// Chooses one move for the current player and phase, and throws once a winner is
		        /// set.
		        /// </summary>
		        public static AiMove Plan(WorldModel g, int attacksThisTurn)
		        {
		            if (g.State.winner >= 0) throw new InvalidOperationException("Maç sona erdi.");
		            int botLvl = g.State.version >= 7 ? g.BotLevel(g.State.player) : g.State.computerLevel;
		            if (g.State.phase == Phase.Draft)
		            {
		                // Card trades happen in Draft when a set exists. Before version 7 they
		                // always happen, from version 7 only at level 2 or higher, unless
		                // MustTrade forces them.
		                var set = g.FindCardSet(-1);
		                if (set != null && (g.State.version <= 6 || botLvl >= 2 || g.MustTrade))
		                    return new AiMove { action = AiAction.Trade, cards = set };
		                if (g.State.reserve > 0)
		                {
		                    // When no owned region can take more troops, it asks to advance the
		                    // phase, and Execute then discards the reserve.
		                    if (g.TotalRemainingDraftCapacity(g.State.player) == 0) return new AiMove { action=AiAction.NextPhase };
		                    // Room is at least 1, so a placement is never zero troops.
		                    int target=Placement(g), room=Math.Max(1,g.EffectiveArmyCap-g.State.troops[target]), amount=Math.Min(g.State.reserve,room);
		                    if (g.State.version >= 7) {
		                        // Lower levels spread their reserve over several moves. For
		                        // example, with a reserve of 7, level 0 places ceil(7/3) = 3 and
		                        // level 1 places ceil(7/2) = 4, each still limited by room.
		                        if (botLvl == 0) { amount = Math.Min(g.State.reserve, Math.Max(1, (int)Math.Ceiling(g.State.reserve / 3.0))); amount = Math.Min(amount, room); }
		                        else if (botLvl == 1) { amount = Math.Min(g.State.reserve, Math.Max(1, (int)Math.Ceiling(g.State.reserve / 2.0))); amount = Math.Min(amount, room); }
		                    }
		                    return new AiMove { action=AiAction.Place, source=target, amount=amount };
		                }
		                return new AiMove { action=AiAction.NextPhase };
		            }
		            if (g.State.phase == Phase.Attack)
		            {
		                int limit=AttackLimit(g,g.State.player);
		                // Attacks continue until the per-turn limit is reached or no attack
		                // qualifies, and then the phase advances.
		                if (attacksThisTurn<limit) { var move=Attack(g); if (move!=null) return move.Value; }
		                return new AiMove { action=AiAction.NextPhase };
		            }
		            // Any other phase fortifies when a move exists; otherwise the turn ends.
		            return Transfer(g) ?? new AiMove { action=AiAction.EndTurn };
		        }

	        /// <summary>
	        /// Maximum attacks per turn for a player. It is 2 without state, 18 or 36 before
	        /// version 7, and from version 7 it rises with bot level from 1 up to 10.
	        /// </summary>
	        public static int AttackLimit(WorldModel g, int player)
	        {
	            if (g.State == null) return 2;
	            if (g.State.version <= 6) return g.State.computerLevel == 1 ? 18 : 36;
	            switch (g.BotLevel(player))
	            {
	                case 0: return 1;
	                case 1: return 2;
	                case 2: return 3;
	                case 3: return 5;
	                case 4: return 7;
	                case 5: return 10;
	                default: return 2;
	            }
	        }

	        public static int AttackLimit(WorldModel g) => AttackLimit(g, g.State != null ? g.State.player : 0);

	        public static Battle Execute(WorldModel g, AiMove move) => Execute(g, move, 0);

	        /// <summary>
	        /// Applies a move to the model. It returns the Battle for attacks and null for every
	        /// other action.
	        /// </summary>
	        public static Battle Execute(WorldModel g, AiMove move, int attacksThisTurn)
	        {
		            switch(move.action)
		            {
		                case AiAction.Trade: g.TradeCards(move.cards); break;
		                case AiAction.Place:
		                    // Placing on a teammate's region in team mode donates the troops as
		                    // aid instead.
		                    if(g.State.owners[move.source]==g.State.player) g.Place(move.source,move.amount);
		                    else if(g.IsTeamMode&&g.Team(g.State.owners[move.source])==g.Team(g.State.player)) g.DonateAid(move.source,move.amount);
		                    break;
	                case AiAction.Attack:
	                    Battle battle;
	                    if (g.State.version <= 6) {
	                        // Before version 7, a large attack of at least 20 against 5 is
	                        // resolved as a series: 64 when the sides reach 100 and 20, and 16
	                        // otherwise.
	                        battle = g.State.troops[move.source] >= 20 && g.State.troops[move.target] >= 5
	                            ? BattleSeries.Resolve(g, move.source, move.target, g.State.troops[move.source] >= 100 && g.State.troops[move.target] >= 20 ? 64 : 16, true)
	                            : g.Attack(move.source, move.target);
	                    } else {
	                        int botLvl = g.BotLevel(g.State.player);
	                        // Attacks left this turn, at least 1. For example, a limit of 7 with 2
	                        // already made leaves 5.
	                        int remainingAttacks = Math.Max(1, AttackLimit(g, g.State.player) - attacksThisTurn);
	                        // From version 7, only level 3 and above use a series, and only with
	                        // at least 3 attacks left and troops of at least 20 against 5. The
	                        // series length is capped at 16.
	                        battle = botLvl >= 3 && remainingAttacks >= 3 && g.State.troops[move.source] >= 20 && g.State.troops[move.target] >= 5
	                            ? BattleSeries.Resolve(g, move.source, move.target, Math.Min(remainingAttacks, 16), true)
	                            : g.Attack(move.source, move.target);
	                    }
	                    // The advance must run after the battle so that the post-capture troop
	                    // counts are recorded.
	                    AdvanceCapture(g, battle);
	                    return battle;
	                case AiAction.Fortify: g.Fortify(move.source,move.target,move.amount); break;
	                // In Draft, an unplaceable reserve is discarded instead of advancing the
	                // phase, matching the NextPhase choice in Plan.
	                case AiAction.NextPhase: if(g.State.phase==Phase.Draft&&g.State.reserve>0&&g.TotalRemainingDraftCapacity(g.State.player)==0) g.DiscardUnusableReserve(); else g.NextPhase(); break;
	                case AiAction.EndTurn: g.EndTurn(); break;
	            }
	            return null;
	        }
	    }
	}
