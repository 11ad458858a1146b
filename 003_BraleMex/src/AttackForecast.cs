/*
 * Computes exact battle odds by enumerating every roll of one to three attack dice against one or
 * two defense dice, optionally raising each side's lowest die by a bonus. Results are memoized per
 * dice-and-bonus combination. Each ForecastOutcome counts the rolls that produce one split of
 * losses, and AttackForecast derives probabilities, expected losses and win rates from those
 * counts. DiceComparison and BattleComparison describe an actual roll pair by pair using the same
 * rule, where a tie goes to the defense.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleMex
{
    public class ForecastOutcome
    {
        public readonly int attackLoss;
        public readonly int defenseLoss;
        public readonly int combinations;

        public ForecastOutcome(int a, int d, int count)
        {
            attackLoss = a;
            defenseLoss = d;
            combinations = count;
        }
    }

    public class AttackForecast
    {
        public readonly int attackDice;
        public readonly int defenseDice;
        public readonly int total;
        public readonly bool attackSkill;
        public readonly bool defenseSkill;
        public readonly int attackBonusAmount;
        public readonly int defenseBonusAmount;
        public readonly IReadOnlyList<ForecastOutcome> outcomes;
        private static readonly Dictionary<int, AttackForecast> cache =
            new Dictionary<int, AttackForecast>();

        private AttackForecast(int a, int d, int atkBonus, int defBonus, int count,
            List<ForecastOutcome> rows)
        {
            attackDice = a;
            defenseDice = d;
            attackBonusAmount = atkBonus;
            defenseBonusAmount = defBonus;
            attackSkill = atkBonus > 0;
            defenseSkill = defBonus > 0;
            total = count;
            outcomes = rows.AsReadOnly();
        }

        public double Probability(ForecastOutcome row)
        { return total <= 0 ? 0d : (double)row.combinations / total; }

        public double ExpectedAttackLoss
        { get { return outcomes.Sum(o => o.attackLoss * Probability(o)); } }

        public double ExpectedDefenseLoss
        { get { return outcomes.Sum(o => o.defenseLoss * Probability(o)); } }

        /// <summary>
        /// Only rows where the defense loses more count here; an even split goes to the defense
        /// rate, so the two rates sum to 1.
        /// </summary>
        public double AttackerWinRate
        { get { return outcomes.Where(o => o.defenseLoss > o.attackLoss).Sum(o => Probability(o)); } }

        public double DefenderWinRate
        { get { return outcomes.Where(o => o.attackLoss >= o.defenseLoss).Sum(o => Probability(o)); } }

        public static AttackForecast ForDice(int a, int d)
        { return ForDice(a, d, 0, 0); }

        public static AttackForecast ForDice(int a, int d, bool attackSkill, bool defenseSkill)
        { return ForDice(a, d, attackSkill ? 1 : 0, defenseSkill ? 1 : 0); }

        public static AttackForecast ForDice(int a, int d, int attackBonus, int defenseBonus)
        {
            // Dice counts outside 1–3 for attack or 1–2 for defense throw; bonuses are clamped to
            // 0–3 instead.
            if (a < 1 || a > 3 || d < 1 || d > 2) throw new ArgumentOutOfRangeException("dice");
            int atkBonus = Math.Clamp(attackBonus, 0, 3);
            int defBonus = Math.Clamp(defenseBonus, 0, 3);
            // Each value gets its own decimal digit, so keys never collide: 3 dice against 2 with
            // attack bonus 1 gives 132.
            int cacheKey = a * 10 + d + atkBonus * 100 + defBonus * 1000;
            AttackForecast cached;
            if (cache.TryGetValue(cacheKey, out cached)) return cached;
            int[] dice = new int[a + d];
            int pairs = Math.Min(a, d);
            int[] counts = new int[pairs + 1];
            int total = 0;

            Action<int> enumerate = null;
            enumerate = delegate(int depth)
            {
                if (depth == dice.Length)
                {
                    int[] atk = dice.Take(a).OrderByDescending(x => x).ToArray();
                    int[] def = dice.Skip(a).OrderByDescending(x => x).ToArray();
                    if (atkBonus > 0)
                    {
                        // The bonus lifts only the lowest die, capped at 6, and the dice are then
                        // re-sorted: a roll of 5,2 with bonus 3 becomes 5,5.
                        atk[atk.Length - 1] = Math.Min(6, atk[atk.Length - 1] + atkBonus);
                        atk = atk.OrderByDescending(x => x).ToArray();
                    }
                    if (defBonus > 0)
                    {
                        def[def.Length - 1] = Math.Min(6, def[def.Length - 1] + defBonus);
                        def = def.OrderByDescending(x => x).ToArray();
                    }
                    int attackLoss = 0;
                    // The highest dice are compared pairwise, and a tie costs the attack one unit;
                    // counts is indexed by attack losses.
                    for (int i = 0; i < pairs; i++) if (atk[i] <= def[i]) attackLoss++;
                    counts[attackLoss]++;
                    total++;
                    return;
                }
                for (int value = 1; value <= 6; value++)
                {
                    dice[depth] = value;
                    enumerate(depth + 1);
                }
            };
            enumerate(0);

            var rows = new List<ForecastOutcome>();
            // Defense losses are the remaining pairs, and splits that no roll produces are left
            // out. For one die against one, 15 of 36 rolls give 0 attack losses and 21 give 1.
            for (int i = 0; i <= pairs; i++) if (counts[i] > 0)
                rows.Add(new ForecastOutcome(i, pairs - i, counts[i]));
            var forecast = new AttackForecast(a, d, atkBonus, defBonus, total, rows);
            cache.Add(cacheKey, forecast);
            return forecast;
        }
    }

    public struct DiceComparison
    {
        public int attack;
        public int defense;

        public bool AttackerWins { get { return attack > defense; } }
        /// <summary>
        /// A tie counts as a defense win, matching the forecast's rule.
        /// </summary>
        public bool DefenderWins { get { return attack <= defense; } }
        public string Symbol { get { return attack > defense ? ">" : (attack < defense ? "<" : "="); } }
        public string Explanation
        { get { return AttackerWins ? "Savunan 1 asker kaybetti." :
            (attack == defense ? "Eşitlik: saldıran 1 asker kaybetti." : "Saldıran 1 asker kaybetti."); } }
    }

    public static class BattleComparison
    {
        public static DiceComparison[] Rows(Battle battle)
        {
            // Pairs dice by position over the shorter array, in the order Battle stores them.
            int rows = Math.Min(battle.attackDice.Length, battle.defenseDice.Length);
            DiceComparison[] comparisons = new DiceComparison[rows];
            for (int i = 0; i < rows; i++) comparisons[i] = new DiceComparison
            {
                attack = battle.attackDice[i],
                defense = battle.defenseDice[i]
            };
            return comparisons;
        }
    }
}
