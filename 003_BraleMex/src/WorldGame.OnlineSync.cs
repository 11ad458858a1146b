/*
 * Applies server-pushed online state to the local match and drives the UI flags around it.
 * HandleOnlineStateUpdated copies a snapshot into model.State and settles in-flight and pending
 * command ids. It also picks a region to highlight, rebuilds card hands and, on clients, saves
 * reconnect session data, and it forwards any embedded battle-prepare payload to
 * HandleOnlineBattlePrepared. The battle handlers share activePrepareBattle, battle,
 * isAwaitingDefense and modal/previousModal: prepare opens the timing modal, combat card responses
 * edit that prepared battle, and a battle event clears it and shows the dice result.
 * HandleOnlineSessionEnded, HandleOnlineError and HandleOnlineBack unwind the same flags when the
 * session stops or the player backs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleMex.Online;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>Reacts to incremental state pushes from the Network Host.</summary>
        public void HandleOnlineStateUpdated(OnlineStateSnapshot snap)
        {
            // A missing local model or state leaves nothing to apply into, and a null snapshot is
            // ignored rather than treated as a reset.
            if (model == null || model.State == null || snap == null) return;

            // Snapshots that arrive while the main menu is shown are dropped, so a late push after
            // leaving does not change a match that is no longer on screen.
            if (screenState == ScreenState.MainMenu)
            {
                return;
            }

            MatchState s = model.State;

            // Player count comes from the snapshot's explicit count, else the length of its name
            // list, else the current local count, else 6. Example: playerCount 0 with four names
            // resolves to 4. With no names and a local count of 0 it resolves to 6.
            int resolvedCount = snap.playerCount > 0
                ? snap.playerCount
                : (snap.playerNames != null && snap.playerNames.Length > 0
                    ? snap.playerNames.Length
                    : (s.playerCount > 0 ? s.playerCount : 6));

            // The roster is rebuilt only when the count or the name array no longer matches, so
            // ordinary pushes keep the existing arrays. Inside, each per-player array from the
            // snapshot is copied only when its length equals the resolved count; otherwise the
            // previous local array stays.
            if (s.playerCount != resolvedCount || s.playerNames == null || s.playerNames.Length != resolvedCount)
            {
                s.playerCount = resolvedCount;
                s.isTeamMode = snap.isTeamMode;
                // Six players map to the team3v3 mode string, and any other count maps to team.
                s.gameMode = (resolvedCount == 6) ? "team3v3" : "team";
                // Falls back to version 7 when the snapshot has no positive save version; the
                // later check sets it again whenever a positive one is present.
                s.version = snap.saveVersion > 0 ? snap.saveVersion : 7;
                if (snap.playerNames != null && snap.playerNames.Length == resolvedCount)
                {
                    // Arrays are cloned, so the local state does not share array references with
                    // the snapshot object.
                    s.playerNames = (string[])snap.playerNames.Clone();
                    s.player1Name = s.playerNames.Length > 0 ? s.playerNames[0] : "Elif";
                    s.player2Name = s.playerNames.Length > 1 ? s.playerNames[1] : s.player1Name;
                }
                if (snap.playerTeams != null && snap.playerTeams.Length == resolvedCount)
                    s.playerTeams = (int[])snap.playerTeams.Clone();
                if (snap.playerIsBot != null && snap.playerIsBot.Length == resolvedCount)
                    s.playerIsBot = (bool[])snap.playerIsBot.Clone();
                // Hands are replaced only when their count is wrong, so existing CardHand objects
                // are kept otherwise. The eliminated array is reset on every rebuild and refilled
                // from the snapshot further down.
                if (s.hands == null || s.hands.Length != resolvedCount)
                    s.hands = Enumerable.Range(0, resolvedCount).Select(_ => new CardHand()).ToArray();
                s.eliminated = new bool[resolvedCount];
            }

            // Team names are overwritten only by non-empty values, so an omitted name keeps the
            // last known one.
            if (!string.IsNullOrEmpty(snap.teamAName))
            {
                s.teamAName = snap.teamAName;
            }
            if (!string.IsNullOrEmpty(snap.teamBName))
            {
                s.teamBName = snap.teamBName;
            }

            if (snap.playerColors != null && snap.playerColors.Length == resolvedCount)
            {
                s.playerColors = (int[])snap.playerColors.Clone();
            }

            // Turn limits are copied unconditionally, so a snapshot carrying default values sets
            // them to those defaults. The same holds for the rule toggles and draft counters
            // below.
            s.maxConquestsPerTurn = snap.maxConquestsPerTurn;
            s.maxArmyPerTerritory = snap.maxArmyPerTerritory;
            if (snap.conquestCountThisTurn != null && snap.conquestCountThisTurn.Length == resolvedCount)
            {
                s.conquestCountThisTurn = (int[])snap.conquestCountThisTurn.Clone();
            }
            if (snap.saveVersion > 0)
            {
                s.version = snap.saveVersion;
            }

            s.allowDistantFortify = snap.allowDistantFortify;
            s.allowDraftAid = snap.allowDraftAid;
            s.allowSkillDice = snap.allowSkillDice;
            s.draftTotalGranted = snap.draftTotalGranted;
            s.draftAidUsed = snap.draftAidUsed;
            if (snap.playerBotLevels != null && snap.playerBotLevels.Length == resolvedCount)
            {
                s.playerBotLevels = (int[])snap.playerBotLevels.Clone();
            }

            // Any received snapshot shows the link is working, so the disconnected flag is
            // cleared.
            isOnlineDisconnected = false;

            // A move awaiting acknowledgement is released when the server reports it either as the
            // last applied command or as the rejected one. Matching neither leaves the move in
            // flight until a later snapshot.
            if (!string.IsNullOrEmpty(lastInFlightCommandId))
            {
                if (snap.lastCommandId == lastInFlightCommandId)
                {
                    isOnlineMoveInFlight = false;
                    lastInFlightCommandId = null;
                    lastInFlightExpectedRevision = -1;
                }
                else if (snap.rejectedCommandId == lastInFlightCommandId)
                {
                    isOnlineMoveInFlight = false;
                    lastInFlightCommandId = null;
                    lastInFlightExpectedRevision = -1;
                    Notify("Hamle sunucu tarafından reddedildi.");
                }
            }

            // pendingCommandId tracks a separate delayed command. Acceptance shows a confirmation
            // notice, while rejection clears it without a notice.
            if (!string.IsNullOrEmpty(pendingCommandId))
            {
                if (snap.lastCommandId == pendingCommandId)
                {
                    pendingCommandId = null;
                    pendingCommandExpectedRevision = -1;
                    Notify("Gecikmiş hamleniz sunucuda başarıyla işlendi.");
                }
                else if (snap.rejectedCommandId == pendingCommandId)
                {
                    pendingCommandId = null;
                    pendingCommandExpectedRevision = -1;
                }
            }

            if (!string.IsNullOrEmpty(snap.latestHistory))
            {
                lastOnlineActionText = snap.latestHistory;
            }
            // The history list is replaced wholesale rather than appended, so the local log
            // mirrors the snapshot. This happens only when both lists exist.
            if (snap.history != null && s.history != null)
            {
                s.history.Clear();
                s.history.AddRange(snap.history);
            }

            // The current player is captured before it is overwritten, so the turn banner can fire
            // only when the turn owner changes.
            int previousPlayer = s.player;

            s.turn = snap.turn;
            s.player = snap.player;
            // Phase arrives as an integer and is cast directly to the Phase enum.
            s.phase = (Phase)snap.phase;
            s.reserve = snap.reserve;
            s.winner = snap.winner;
            s.fortified = snap.fortified;
            s.advanceSource = snap.advanceSource;
            s.advanceTarget = snap.advanceTarget;

            // An open advance dialog is closed once no online move is pending and this client does
            // not own the capture advance. Its target is cleared and deferred feedback starts.
            if (modal == "advance" && !HasPendingOnlineMove && !OwnsCaptureAdvance)
            {
                modal = "";
                previousModal = "";
                target = -1;
                StartDeferredFeedback();
            }

            // The turn is announced only on a transition: the current player must be this client,
            // either the previous snapshot's player or the last observed turn player must have
            // been someone else, and there must be no winner. Repeated snapshots within the same
            // turn therefore do not replay the banner or the sound.
            if (OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex >= 0)
            {
                int myIdx = OnlineManager.Instance.MyPlayerIndex;
                if (s.player == myIdx)
                {
                    if (previousPlayer != myIdx || lastObservedTurnPlayer != myIdx)
                    {
                        if (s.winner < 0)
                        {
                            // The banner lasts four seconds of real time, unaffected by the time
                            // scale.
                            myTurnBannerUntil = Time.realtimeSinceStartup + 4.0f;
                            PlayCue(GameCue.Turn);
                            Notify("SIRA SENDE! Bölgelerine asker yerleştir ve hamleni yap.");
                            touchInspectedRegion = -1;
                        }
                    }
                }
            }

            // Once a winner exists, any inspected region is cleared regardless of whose turn it
            // was.
            if (s.winner >= 0)
            {
                touchInspectedRegion = -1;
            }

            lastObservedTurnPlayer = s.player;

            // Picks a region to highlight: the advance target first, then the advance source, then
            // a diff against the board before it is overwritten. Regions are indexed 1 to 42 in
            // arrays of length 43, with index 0 unused. The diff is skipped at revision 1 or
            // below, or when any array is missing or has the wrong length.
            int changed = -1;
            if (snap.advanceTarget > 0)
            {
                changed = snap.advanceTarget;
            }
            else if (snap.advanceSource > 0)
            {
                changed = snap.advanceSource;
            }
            else if (snap.revision > 1 &&
                     s.owners != null && snap.owners != null &&
                     s.troops != null && snap.troops != null &&
                     s.owners.Length == 43 && snap.owners.Length == 43 &&
                     s.troops.Length == 43 && snap.troops.Length == 43)
            {
                // The diff prefers the first owner change, then the first troop increase, then any
                // troop difference. Example: if region 5 gained troops and region 12 changed
                // owner, region 12 is chosen because owners are scanned first.
                for (int i = 1; i <= 42; i++)
                {
                    if (s.owners[i] != snap.owners[i])
                    {
                        changed = i;
                        break;
                    }
                }
                if (changed < 0)
                {
                    for (int i = 1; i <= 42; i++)
                    {
                        if (snap.troops[i] > s.troops[i])
                        {
                            changed = i;
                            break;
                        }
                    }
                }
                if (changed < 0)
                {
                    for (int i = 1; i <= 42; i++)
                    {
                        if (snap.troops[i] != s.troops[i])
                        {
                            changed = i;
                            break;
                        }
                    }
                }
            }

            // lastChangedRegion keeps its previous value when no change was found.
            if (changed > 0)
            {
                lastChangedRegion = changed;
            }

            // The diff above must run before these copies, because afterwards the local and
            // snapshot arrays are equal. The copies write into the existing local arrays, which
            // must already hold 43 entries.
            if (snap.owners != null && snap.owners.Length == 43)
            {
                Array.Copy(snap.owners, s.owners, 43);
            }
            if (snap.troops != null && snap.troops.Length == 43)
            {
                Array.Copy(snap.troops, s.troops, 43);
            }

            // If we just entered REINFORCE and no draft aid reserve is granted, clear any focus we might have
            // so it doesn't block the "Place Reinforcement" button.
            if (s.phase == Phase.Draft && selected >= 1 && selected <= 42 && s.owners[selected] != s.player)
            {
                // The selection of a region the current player does not own is cleared only when
                // no draft aid budget remains. With budget left, that selection stays.
                if (model.RemainingDraftAidBudget <= 0)
                {
                    selected = -1;
                    target = -1;
                    // amount resets to 1: Math.Min(reserve, 1) is 1 for any positive reserve, and
                    // the other branch is also 1.
                    amount = s.reserve > 0 ? Math.Min(s.reserve, 1) : 1;
                }
            }

            // Only this client's own hand receives real card values, and a null myCards yields an
            // empty list.
            if (OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex >= 0)
            {
                int myIdx = OnlineManager.Instance.MyPlayerIndex;
                if (s.hands != null && myIdx < s.hands.Length && s.hands[myIdx] != null)
                {
                    s.hands[myIdx].cards = snap.myCards != null
                        ? new List<int>(snap.myCards)
                        : new List<int>();
                }

                // Other players' hands are rebuilt as placeholder zeros, one per reported card, so
                // only their counts are known. Example: cardCounts [2,3,0] with myIdx 0 gives
                // player 1 three zeros and player 2 none.
                if (snap.cardCounts != null)
                {
                    for (int i = 0; i < Math.Min(s.playerCount, snap.cardCounts.Length); i++)
                    {
                        if (i != myIdx && i < s.hands.Length && s.hands[i] != null)
                        {
                            s.hands[i].cards.Clear();
                            for (int j = 0; j < snap.cardCounts[i]; j++)
                            {
                                s.hands[i].cards.Add(0);
                            }
                        }
                    }
                }
            }
            // Elimination flags are copied over the shorter of the two lengths, so any extra
            // entries on the longer side keep their values.
            if (snap.eliminated != null && s.eliminated != null)
            {
                for (int i = 0; i < Math.Min(s.eliminated.Length, snap.eliminated.Length); i++)
                {
                    s.eliminated[i] = snap.eliminated[i];
                }
            }

            // A handoff modal is closed on every snapshot that reaches this point.
            if (modal == "handoff")
            {
                modal = "";
            }

            // Combat card stocks are cloned only when present, while the prototype flag is always
            // copied.
            if (snap.combatCardFocusStocks != null)
                s.combatCardFocusStocks = (int[])snap.combatCardFocusStocks.Clone();
            if (snap.combatCardPrecisionStocks != null)
                s.combatCardPrecisionStocks = (int[])snap.combatCardPrecisionStocks.Clone();
            s.isCombatCardPrototypeMatch = snap.isCombatCardPrototypeMatch;

            // A snapshot carrying an active battle-prepare payload re-applies it through
            // HandleOnlineBattlePrepared each time it arrives.
            if (snap.activeBattlePrepare != null)
            {
                HandleOnlineBattlePrepared(snap.activeBattlePrepare);
            }
            else if (activePrepareBattle != null || isAwaitingDefense)
            {
                // A prepare-state snapshot with no battle is an authoritative cancellation.
                if (snap.battleEvent == null)
                {
                    // The prepared battle and any shown result are cleared only when no battle
                    // event accompanies the snapshot. If one is present, this state is not touched
                    // here.
                    activePrepareBattle = null;
                    isAwaitingDefense = false;
                    defenseHasCommitted = false;
                    defenseTimeoutUntil = 0f;
                    battle = null;
                    battleRevealAt = 0;
                    battleResultUntil = 0;
                    if (modal == "battle")
                    {
                        // The battle modal falls back to the modal it replaced, unless that modal
                        // was empty or was battle itself.
                        modal = (!string.IsNullOrEmpty(previousModal) && previousModal != "battle") ? previousModal : "";
                        previousModal = "";
                    }
                }
            }

            // Victory is raised once: the modal check stops the cue from replaying on later
            // snapshots. An open battle modal delays victory until that modal is gone.
            if (s.winner >= 0 && modal != "victory" && modal != "battle")
            {
                PlayCue(GameCue.Victory);
                modal = "victory";
            }

            // Update session file for Clients (persistent Temp session memory for instant reconnect recovery)
            if (OnlineManager.Instance != null && !OnlineManager.Instance.IsHost && !string.IsNullOrEmpty(OnlineManager.Instance.ReconnectToken))
            {
                // While the match runs, the saved session is refreshed on every snapshot, with the
                // current time as last activity and no disconnect time. Once a winner exists, the
                // stored session and credentials are cleared instead.
                if (s.winner < 0)
                {
                    OnlineSessionStorage.SaveSession(new OnlineSavedSession
                    {
                        matchId = OnlineManager.Instance.MatchId,
                        roomCode = OnlineManager.Instance.RoomCode,
                        playerName = OnlineManager.Instance.MyPlayerName,
                        slotIndex = OnlineManager.Instance.MySlotIndex,
                        playerIndex = OnlineManager.Instance.MyPlayerIndex,
                        reconnectToken = OnlineManager.Instance.ReconnectToken,
                        isRelay = OnlineManager.Instance.IsRelaySession,
                        hostIp = OnlineManager.Instance.HostIp,
                        hostPort = OnlineManager.Instance.HostPort,
                        lastActiveUnixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        disconnectUnixTime = 0
                    });
                }
                else
                {
                    OnlineSessionStorage.ClearSession();
                    if (OnlineManager.Instance != null)
                        OnlineManager.Instance.ClearSessionCredentials();
                }
            }
        }

        /// <summary>Applies authoritative Crypto Combat card draft selection from online responses.</summary>
        public void HandleOnlineCombatCardSelected(OnlineSelectCombatCardResponseData resp)
        {
            // A response for a different battle, or one that arrives with no prepared battle, is
            // dropped.
            if (resp == null || activePrepareBattle == null ||
                resp.battleId != activePrepareBattle.battleId)
                return;

            // OnlinePlayerIndexOverride takes precedence over the manager's index when it is zero
            // or more. A result of -1 matches no player.
            int myIdx = OnlinePlayerIndexOverride >= 0 ? OnlinePlayerIndexOverride :
                        (OnlineManager.Instance != null ? OnlineManager.Instance.MyPlayerIndex : -1);
            // Only the local player's active card and meter phase follow the response. The
            // prepared battle data below is updated for either side.
            if (resp.playerIndex == myIdx)
            {
                activeCombatCard = (CombatCardType)resp.cardType;
                timingInitialPhase = resp.newInitialPhase;
            }

            // An attacker's choice also rewrites the shared timing fields, so the meter parameters
            // follow the attacker's card. A defender's choice changes only the defender fields.
            if (resp.isAttacker)
            {
                activePrepareBattle.attackerCard = resp.cardType;
                activePrepareBattle.attackerFrequency = resp.newFrequency;
                activePrepareBattle.attackerZoneMultiplier = resp.newZoneMultiplier;
                activePrepareBattle.attackerInitialPhase = resp.newInitialPhase;
                activePrepareBattle.timingFrequency = resp.newFrequency;
                activePrepareBattle.zoneMultiplier = resp.newZoneMultiplier;
                activePrepareBattle.timingInitialPhase = resp.newInitialPhase;
            }
            else
            {
                activePrepareBattle.defenderCard = resp.cardType;
                activePrepareBattle.defenderFrequency = resp.newFrequency;
                activePrepareBattle.defenderZoneMultiplier = resp.newZoneMultiplier;
                activePrepareBattle.defenderInitialPhase = resp.newInitialPhase;
            }

            // Update stock charges in session state
            if (model != null && model.State != null && model.State.combatCardFocusStocks != null &&
                resp.playerIndex >= 0 && resp.playerIndex < model.State.combatCardFocusStocks.Length)
            {
                // Remaining stocks are written by player index, with the index bounded by the
                // focus stock array's length.
                model.State.combatCardFocusStocks[resp.playerIndex] = resp.remainingFocusStock;
                model.State.combatCardPrecisionStocks[resp.playerIndex] = resp.remainingPrecisionStock;
            }
        }

        /// <summary>Prepared battle metadata: shows the modal coordinated locally so server does NOT roll yet.</summary>
        public void HandleOnlineBattlePrepared(OnlineBattlePrepareData prep)
        {
            // Region ids must be positive, and a payload with zero or negative ids is ignored. The
            // match id check below applies only when both ids are non-empty.
            if (prep == null || prep.source <= 0 || prep.target <= 0 || model == null) return;

            // Reject battle metadata that does not belong to this match
            if (OnlineManager.Instance != null &&
                !string.IsNullOrEmpty(OnlineManager.Instance.MatchId) &&
                !string.IsNullOrEmpty(prep.matchId) &&
                prep.matchId != OnlineManager.Instance.MatchId)
            {
                Debug.LogWarning("[OnlineClient] Prepared battle rejected: matchId '" + prep.matchId + "' != '" + OnlineManager.Instance.MatchId + "'");
                return;
            }

            // Any earlier dice result is discarded and the in-flight move is released, since the
            // battle now waits on prepare-phase input.
            battle = null;
            battleRevealAt = 0f;
            battleResultUntil = 0f;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;

            activePrepareBattle = prep;
            isAwaitingDefense = true;
            defenseHasCommitted = prep.defenderCommitted;
            // The defense deadline uses unscaled time, so a changed time scale does not stretch
            // it.
            defenseTimeoutUntil = Time.unscaledTime + prep.timeoutSeconds;
            battleSource = prep.source;
            battleTarget = prep.target;

            // Dice counts from the payload override the local choice only when positive. With no
            // requested defense dice, the default is two capped by the target's troops: 1 troop
            // gives 1 die and 5 troops give 2.
            if (prep.requestedAttackDice > 0)
            {
                chosenAttackDice = prep.requestedAttackDice;
            }
            if (prep.requestedDefenseDice > 0)
            {
                chosenDefenseDice = prep.requestedDefenseDice;
            }
            else
            {
                chosenDefenseDice = Math.Min(2, prep.targetTroops);
            }

            // Initialize timing
            timingStartTime = Time.unscaledTime - prep.hostElapsedSeconds;

            // The role is resolved with the same index rule as the card response; an index
            // matching neither side makes this client an onlooker.
            int myIdx = OnlinePlayerIndexOverride >= 0 ? OnlinePlayerIndexOverride :
                        (OnlineManager.Instance != null ? OnlineManager.Instance.MyPlayerIndex : -1);
            bool isDefender = (myIdx == prep.defender);
            bool isAttacker = (myIdx == prep.attacker);

            // The meter's starting phase follows this client's role, and anyone who is not the
            // defender, onlookers included, uses the attacker's phase.
            timingInitialPhase = isDefender ? prep.defenderInitialPhase : prep.attackerInitialPhase;
            timingMeterValue = 0.5f; // Initial fallback

            // Set active card based on role
            if (isAttacker)
            {
                activeCombatCard = (CombatCardType)prep.attackerCard;
            }
            else if (isDefender)
            {
                activeCombatCard = (CombatCardType)prep.defenderCard;
            }
            else
            {
                activeCombatCard = CombatCardType.None;
            }

            // Update local stock limits
            if (model != null && model.State != null)
            {
                // Both participants' stocks are refreshed from the payload, with each index
                // bounded by the focus stock array's length.
                if (model.State.combatCardFocusStocks != null && prep.attacker >= 0 && prep.attacker < model.State.combatCardFocusStocks.Length)
                {
                    model.State.combatCardFocusStocks[prep.attacker] = prep.attackerFocusStock;
                    model.State.combatCardPrecisionStocks[prep.attacker] = prep.attackerPrecisionStock;
                }
                if (model.State.combatCardFocusStocks != null && prep.defender >= 0 && prep.defender < model.State.combatCardFocusStocks.Length)
                {
                    model.State.combatCardFocusStocks[prep.defender] = prep.defenderFocusStock;
                    model.State.combatCardPrecisionStocks[prep.defender] = prep.defenderPrecisionStock;
                }
                model.State.isCombatCardPrototypeMatch = prep.isCombatCardPrototypeMatch;
            }

            // If this client's side has already committed, the meter is stopped and the flow goes
            // straight to rolling. Otherwise the defender gets DefenderPreRoll and everyone else,
            // onlookers included, gets PreRoll.
            if ((isAttacker && prep.attackerCommitted) || (isDefender && prep.defenderCommitted))
            {
                // This side already committed its input, so lock the meter and start rolling
                battleFlow = BattleFlowState.Rolling;
                timingMeterStopped = true;
            }
            else
            {
                // Our turn to choose or to commit timing
                battleFlow = isDefender ? BattleFlowState.DefenderPreRoll : BattleFlowState.PreRoll;
                timingMeterStopped = false;
            }

            // The modal being replaced is remembered so it can be restored after the battle.
            // Battle itself is never stored, since restoring it would reopen the battle modal.
            if (modal != "" && modal != "battle")
            {
                previousModal = modal;
            }
            modal = "battle";
        }

        /// <summary>Sends player-made attack timing/dice selection to server.</summary>
        public void SendOnlineAttackInput(string battleId, int attackDice = 0, float timingValue = 0f, bool hasTiming = false, float elapsedSeconds = 0f, int cardUsed = 0)
        {
            // Input is forwarded only when a manager exists; otherwise it is dropped with no
            // notice. Omitted parameters are sent as zero or false.
            if (OnlineManager.Instance != null)
            {
                OnlineManager.Instance.SendAttackInput(battleId, attackDice, timingValue, hasTiming, elapsedSeconds, cardUsed);
            }
        }

        /// <summary>Sends player-made defend timing/dice selection to server.</summary>
        public void SendOnlineDefenseInput(string battleId, int defenseDice = 0, float timingValue = 0f, bool hasTiming = false, float elapsedSeconds = 0f, int cardUsed = 0)
        {
            // Follows the same rule as the attack input: no manager means the defense input is
            // dropped.
            if (OnlineManager.Instance != null)
            {
                OnlineManager.Instance.SendDefenseInput(battleId, defenseDice, timingValue, hasTiming, elapsedSeconds, cardUsed);
            }
        }

        /// <summary>Translates an authoritative online battle event broadcast into a cinematic dice toss animation.</summary>
        public void HandleOnlineBattleReceived(OnlineBattleEventData b)
        {
            // The guards match the prepare handler: ids must be positive, and a mismatched match
            // id is rejected only when both ids are non-empty.
            if (b == null || b.source <= 0 || b.target <= 0 || model == null) return;

            // Reject battle metadata that does not belong to this match
            if (OnlineManager.Instance != null &&
                !string.IsNullOrEmpty(OnlineManager.Instance.MatchId) &&
                !string.IsNullOrEmpty(b.matchId) &&
                b.matchId != OnlineManager.Instance.MatchId)
            {
                Debug.LogWarning("[OnlineClient] Battle event rejected: matchId '" + b.matchId + "' != '" + OnlineManager.Instance.MatchId + "'");
                return;
            }

            // Reject duplicate / already processed battle
            if (!string.IsNullOrEmpty(b.battleId) && b.battleId == lastProcessedBattleId)
            {
                Debug.Log("[OnlineClient] Battle event deduplicated: already processed battleId " + b.battleId);
                return;
            }
            // The id is recorded before the battle is applied, and a null id is stored as empty.
            // The check above skips empty ids, so events without an id are never treated as
            // duplicates.
            lastProcessedBattleId = b.battleId ?? "";

            // A resolved battle ends the prepare phase and releases any in-flight move.
            activePrepareBattle = null;
            isAwaitingDefense = false;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;
            // Pre-battle troop counts are rebuilt from post-battle values. The source adds back
            // its losses plus, on capture, the moved troops; on capture the target is taken to
            // have held exactly lostDefense troops. Example: sourceAfter 2, lostAttack 1 and a
            // capture moving 3 gives sourceBefore 6. A failed attack with targetAfter 4 and
            // lostDefense 1 gives targetBefore 5.
            int captureMove = b.captured ? b.moved : 0;
            int sBefore = b.sourceAfter + b.lostAttack + captureMove;
            int tBefore = b.captured ? b.lostDefense : (b.targetAfter + b.lostDefense);

            // The optional base and skill dice fall back to the plain dice counts when the event
            // leaves them null.
            battle = new Battle
            {
                source = b.source,
                target = b.target,
                attacker = b.attacker,
                defender = b.defender,
                attackDice = b.attackDice,
                defenseDice = b.defenseDice,
                baseAttackDice = b.baseAttackDice ?? b.attackDice,
                baseDefenseDice = b.baseDefenseDice ?? b.defenseDice,
                skillAttackDice = b.skillAttackDice ?? b.attackDice,
                skillDefenseDice = b.skillDefenseDice ?? b.defenseDice,
                attackSkillApplied = b.attackSkillApplied,
                defenseSkillApplied = b.defenseSkillApplied,
                attackSkillBonusIndex = b.attackSkillBonusIndex,
                defenseSkillBonusIndex = b.defenseSkillBonusIndex,

                lostAttack = b.lostAttack,
                lostDefense = b.lostDefense,
                captured = b.captured,
                moved = b.moved,
                sourceBefore = sBefore,
                sourceAfter = b.sourceAfter,
                targetBefore = tBefore,
                targetAfter = b.targetAfter,
                attackBonusEarned = b.attackBonusEarned,
                defenseBonusEarned = b.defenseBonusEarned,
                attackBonusApplied = b.attackBonusApplied,
                defenseBonusApplied = b.defenseBonusApplied,
                attackerActiveCard = b.attackerCard,
                defenderActiveCard = b.defenderCard,
                attackBoostedDieRaw = b.attackBoostedDieRaw,
                attackBoostedDieFinal = b.attackBoostedDieFinal,
                defenseBoostedDieRaw = b.defenseBoostedDieRaw,
                defenseBoostedDieFinal = b.defenseBoostedDieFinal,
                attackBonusAlteredOutcome = b.attackBonusAlteredOutcome,
                attackBonusUncompared = b.attackBonusUncompared,
            };

            PlayCue(GameCue.Dice);
            // With reduced motion the result shows at once; otherwise it shows after a 1.2 second
            // roll, followed by the configured reading time. Example: at unscaled time 10 the
            // reveal is at 11.2, and the result stays until 11.2 plus PresentationReadingSeconds.
            float motionDur = preferences != null && preferences.reducedMotion ? 0f : 1.2f;
            battleRevealAt = Time.unscaledTime + motionDur;
            battleResultUntil = battleRevealAt + CombatSkillConfig.PresentationReadingSeconds;
            battleFlow = BattleFlowState.Rolling;

            // The previous modal is saved as in the prepare handler, so the battle modal can later
            // hand back to it.
            if (modal != "" && modal != "battle")
            {
                previousModal = modal;
            }
            modal = "battle";

            // Trigger combat animation or conquest banner
            if (b.captured)
            {
                // A capture shows the conquest banner with the moved troops. A failed attack still
                // uses the Conquest feedback kind, but with zero moved.
                TriggerConquestBanner(b.target, b.attacker, b.moved);
                ShowFeedback(b.source, b.target, b.moved, b.attacker, b.defender, FeedbackKind.Conquest, true);
            }
            else
            {
                ShowFeedback(b.source, b.target, 0, b.attacker, b.defender, FeedbackKind.Conquest, true);
            }
        }

        /// <summary>Handles online session termination including safe guest reconnect recovery fallbacks.</summary>
        private void HandleOnlineSessionEnded(string reason, bool isHostShutdown)
        {
            // Connection and ready-toggle flags are reset in both outcomes below.
            isOnlineConnecting = false;
            currentDisconnectNotice = null;
            isStartingMatch = false;
            isToggleReadyInFlight = false;
            toggleReadyTimedOut = false;

            // If we are a Client in a running online match and the session died due to network drop, preserve state and show Reconnecting screen!
            if (!isHostShutdown && isOnlineMatch && screenState == ScreenState.Gameplay && model != null && model.State != null && model.State.winner < 0 &&
                OnlineManager.Instance != null && !OnlineManager.Instance.IsHost)
            {
                // Match state is kept untouched while a reconnect countdown starts, so the board
                // stays as it was during the wait. A null reason falls back to a default message.
                isOnlineDisconnected = true;
                clientDisconnectCountdown = OnlineProtocol.ReconnectTimeoutSeconds;
                onlineDisconnectReason = reason ?? "Oyun sunucusu ile bağlantı kesildi.";
                Notify("Sunucu ile bağlantı kesildi! Yeniden bağlanma bekleniyor.");
                return;
            }

            // Clean up session files completely (match concluded or manual disconnect initiated)
            OnlineSessionStorage.ClearSession();
            if (OnlineManager.Instance != null)
                OnlineManager.Instance.ClearSessionCredentials();

            // Full teardown back to the main menu. It resets the in-flight, pending and battle
            // flags set by the handlers above, so none carry into a later match.
            isOnlineMatch = false;
            isOnlineDisconnected = false;
            isReconnecting = false;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;
            pendingCommandId = null;
            onlineErrorMessage = "";
            screenState = ScreenState.MainMenu;
            showPlayOptions = false;
            showLeaveConfirmModal = false;
            modal = "";
            previousModal = "";
            activePrepareBattle = null;
            isAwaitingDefense = false;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;
            defenseHasCommitted = false;
            defenseTimeoutUntil = 0f;
            battle = null;
            lastChangedRegion = -1;

            // A host shutdown prefixes a fixed notice to the reason, and a null reason falls back
            // to a default text in either case.
            string msg = isHostShutdown
                ? ("Oda sahibi oturumu kapattı. " + (reason ?? "Maç sonlandırıldı."))
                : (reason ?? "Çevrimiçi oturum sonlandı.");
            Notify(msg);

            // The network is shut down only if it is still connected, and only after all local
            // state has been reset.
            if (OnlineManager.Instance != null && OnlineManager.Instance.IsConnected)
            {
                OnlineManager.Instance.ShutdownNetwork();
            }
        }

        /// <summary>Displays an authoritative server error.</summary>
        private void HandleOnlineError(string err)
        {
            // Every in-progress connection and ready flag is cleared so the UI stops waiting. The
            // error is marked retryable whatever its content.
            isOnlineConnecting = false;
            isStartingMatch = false;
            isToggleReadyInFlight = false;
            toggleReadyTimedOut = false;
            onlineErrorMessage = err;
            onlineErrorCanRetry = true;
            Notify(err);
        }

        // ── Online-mode back / leave ─────────────────────────────────────────

        /// <summary>
        /// Handles the Android/escape back action in online mode.
        /// Hides transient overlays first, then clears the error banner,
        /// then closes the open modal, cancels a pending connection, and finally
        /// confirms leaving or returns to the main menu.
        /// </summary>
        public void HandleOnlineBack()
        {
            // Each branch returns, so one back press removes exactly one layer, in the order the
            // checks appear.
            if (showLeaveConfirmModal)
            {
                showLeaveConfirmModal = false;
                return;
            }
            if (showAdvancedOptionsModal)
            {
                showAdvancedOptionsModal = false;
                return;
            }
            if (!string.IsNullOrEmpty(onlineErrorMessage))
            {
                onlineErrorMessage = "";
                return;
            }
            if (modal != "")
            {
                CloseModal();
                return;
            }
            if (isOnlineConnecting)
            {
                CancelOnlineConnecting();
                return;
            }
            // Once nothing else is open, a live connection leads to a leave confirmation rather
            // than leaving. Without a connection, the screen goes straight to the main menu and
            // the manager is left alone.
            OnlineManager mgr = OnlineManager.Instance;
            bool connected = mgr != null && mgr.IsConnected;
            if (connected)
            {
                showLeaveConfirmModal = true;
            }
            else
            {
                isOnlineMatch = false;
                onlineErrorMessage = "";
                showPlayOptions = false;
                screenState = ScreenState.MainMenu;
            }
        }
    }
}
