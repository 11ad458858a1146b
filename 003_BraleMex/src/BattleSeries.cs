/*
 * Runs repeated attacks from one region on another and folds them into a single summary Battle.
 * Each round goes through model.Attack, so troops and the winner change as the loop proceeds. The
 * loop stops at the round limit, when AttackError reports a problem, after a capture or win, or,
 * when stopWhenWeak is set, from the second round on once the source has fewer than target + 2
 * troops. A one-round series returns that round's Battle unchanged. Longer series replace the
 * per-round history with one summary line.
 */
using System;
using System.Collections.Generic;

namespace BraleMex
{
    public static class BattleSeries
    {
        public static Battle Resolve(WorldModel model, int source, int target, int maximumRounds,
            bool stopWhenWeak = true)
        {
            // Limits a series to 1..64 rounds, checked before any state changes.
            if (maximumRounds < 1 || maximumRounds > 64)
            {
                throw new ArgumentOutOfRangeException("maximumRounds");
            }
            // The first attack must be legal. An illegal pair throws here, so the loop always runs
            // at least once.
            var initialError = model.AttackError(source, target);
            if (initialError != null)
            {
                throw new InvalidOperationException(initialError);
            }
            // Copy of the history taken before any round. It is restored once a series runs past
            // one round.
            var originalHistory = new List<string>(model.State.history);
            Battle visibleBattle = null;
            Battle lastBattle = null;
            int totalAttacker = 0;
            int totalDefender = 0;
            int rounds = 0;
            while (rounds < maximumRounds && model.AttackError(source, target) == null)
            {
                // Example: source 5 against target 4 gives 5 < 6, so the series ends after the
                // first round.
                if (rounds > 0 && stopWhenWeak
                    && model.State.troops[source] < model.State.troops[target] + 2)
                {
                    break;
                }
                lastBattle = model.Attack(source, target);
                if (visibleBattle == null)
                {
                    visibleBattle = lastBattle;
                }
                rounds++;
                totalAttacker += lastBattle.lostAttack;
                totalDefender += lastBattle.lostDefense;
                if (lastBattle.captured || model.State.winner >= 0)
                {
                    break;
                }
            }
            // A single round keeps the model's own history entries; only requestedRounds is added.
            if (rounds == 1)
            {
                visibleBattle.requestedRounds = maximumRounds;
                return visibleBattle;
            }
            // Ordinary dice throws are presentation data, not saved history entries.
            model.State.history = originalHistory;
            model.Record(model.Region(source).name + " → " + model.Region(target).name + ": " + rounds
                + " atışlık seri, kayıp " + totalAttacker + " / " + totalDefender
                + (lastBattle.captured ? " · Fetih!" : ""));
            if (model.State.winner >= 0)
            {
                model.Record("42 bölge ele geçirildi. Zafer!");
            }
            // Dice arrays are left empty because one throw cannot describe the series.
            // Before-counts come from the first round, after-counts and capture from the last, and
            // losses are summed.
            return new Battle
            {
                source = source, target = target,
                attacker = visibleBattle.attacker, defender = visibleBattle.defender,
                sourceBefore = visibleBattle.sourceBefore, targetBefore = visibleBattle.targetBefore,
                sourceAfter = lastBattle.sourceAfter, targetAfter = lastBattle.targetAfter,
                lostAttack = totalAttacker, lostDefense = totalDefender, rounds = rounds,
                requestedRounds = maximumRounds, captured = lastBattle.captured, moved = lastBattle.moved,
                attackDice = Array.Empty<int>(), defenseDice = Array.Empty<int>()
            };
        }
    }
}
