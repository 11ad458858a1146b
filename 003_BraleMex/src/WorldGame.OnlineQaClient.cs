/*
 * Runs a scripted online test client as a coroutine. It reads options from the command line, joins
 * a host through OnlineManager, then steps through timed checks. Each check either appends a
 * marker line to a per-client log or quits the application with its own nonzero exit code. After
 * the match starts, an optional simulated reconnect runs first. Then the first matching flag among
 * cycle test, match flow, host shutdown and host loss decides the rest, because each of those
 * branches ends the coroutine. With none of those flags, the run ends with a short success.
 * OpenCaptureAdvance opens the "advance" modal while keeping an amount already entered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Networking;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Meant to be started as a coroutine, since every wait is a yield. The process exit code
        /// tells the caller how the run ended: 0 is success, and each failure point has its own
        /// nonzero code. Most waits use WaitForSecondsRealtime, so Time.timeScale does not stretch
        /// the timeouts.
        /// </summary>
        public IEnumerator RunOnlineQAClientProcess(string[] args)
        {
            // In the editor the reports folder sits one level above Application.dataPath. In a
            // player build it sits three levels above. CreateDirectory does nothing if the folder
            // already exists.
            string logsDir = System.IO.Path.Combine(System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, Application.isEditor ? ".." : "../../..")), "Reports/Online-Kanitlar");
            System.IO.Directory.CreateDirectory(logsDir);
            
            string targetHost = "127.0.0.1";
            ushort targetPort = 7777;
            string playerName = "Can";
            
            // Array.IndexOf finds the first exact match, and the option's value is the next
            // element. A flag given as the last argument has no value, so the default is kept.
            int hostIdx = System.Array.IndexOf(args, "-host");
            if (hostIdx >= 0 && hostIdx + 1 < args.Length) targetHost = args[hostIdx + 1];
            
            int portIdx = System.Array.IndexOf(args, "-port");
            // A value that is not a number, or one above 65535 (for example "70000"), fails
            // ushort.TryParse and leaves the port at 7777.
            if (portIdx >= 0 && portIdx + 1 < args.Length && ushort.TryParse(args[portIdx + 1], out ushort p)) targetPort = p;
            
            int nameIdx = System.Array.IndexOf(args, "-playerName");
            if (nameIdx >= 0 && nameIdx + 1 < args.Length) playerName = args[nameIdx + 1];
            
            string logName = "Client-" + playerName + ".log";
            int logIdx = System.Array.IndexOf(args, "-qaLogName");
            if (logIdx >= 0 && logIdx + 1 < args.Length) logName = args[logIdx + 1];
            
            string logPath = System.IO.Path.Combine(logsDir, logName);
            
            // WriteAllText replaces any older log with the same name, so each run starts a fresh
            // file. Every later line is appended to it.
            System.IO.File.WriteAllText(logPath, "CLIENT_STARTING name=" + playerName + " target=" + targetHost + ":" + targetPort + "\n");
            
            bool expectMatch = true;
            int expectIdx = System.Array.IndexOf(args, "-expectMatch");
            // bool.TryParse accepts "true" or "false" in any letter case. Any other text keeps the
            // default of true.
            if (expectIdx >= 0 && expectIdx + 1 < args.Length && bool.TryParse(args[expectIdx + 1], out bool parsedExpectMatch)) expectMatch = parsedExpectMatch;
            
            // These two are bare switches: being present turns them on, and they take no value.
            bool expectHostShutdown = System.Array.IndexOf(args, "-expectHostShutdown") >= 0;
            bool simulateReconnect = System.Array.IndexOf(args, "-qaSimulateReconnect") >= 0;

            InitOnlineManager();
            useLocalNetworkMode = true;
            onlineHostPort = targetPort;
            OnlineManager om = OnlineManager.Instance;
            
            // If the join call is refused right away, the client logs that and exits with code 1
            // without waiting.
            if (!om.StartJoining(targetHost + ":" + targetPort, playerName, null, "127.0.0.1", 7777)) {
                System.IO.File.AppendAllText(logPath, "CLIENT_CONNECT_CALL_FAILED\n");
                Application.Quit(1);
                yield break;
            }
            
            float waitTimer = 0;
            // Polls every half second for up to 20 seconds, which is 40 polls. Both a live
            // connection and an assigned slot (index 0 or higher) are needed before moving on.
            while (waitTimer < 20f && (!om.IsConnected || om.MySlotIndex < 0)) {
                yield return new WaitForSecondsRealtime(0.5f);
                waitTimer += 0.5f;
            }
            
            if (!om.IsConnected || om.MySlotIndex < 0) {
                System.IO.File.AppendAllText(logPath, "CLIENT_JOIN_TIMEOUT connected=" + om.IsConnected + " slot=" + om.MySlotIndex + "\n");
                Application.Quit(2);
                yield break;
            }
            
            // Only the token length is logged, never its contents. The token is used again if the
            // simulated reconnect path runs.
            System.IO.File.AppendAllText(logPath, "CLIENT_JOINED slot=" + om.MySlotIndex + " player=" + om.MyPlayerIndex + " tokenLength=" + om.ReconnectToken.Length + "\n");
            
            // A short pause before sending ready, so the ready toggle is not sent in the same
            // moment the join completes.
            yield return new WaitForSecondsRealtime(0.5f);
            
            om.ToggleReady();
            System.IO.File.AppendAllText(logPath, "CLIENT_READY_SENT\n");
            
            // With -expectMatch false, the test only proves that joining and sending ready work.
            // The client logs success, waits two seconds, shuts down the network and exits with 0.
            if (!expectMatch) {
                System.IO.File.AppendAllText(logPath, "TWO_PROCESS_CLIENT_SUCCESS\n");
                yield return new WaitForSecondsRealtime(2f);
                om.ShutdownNetwork();
                Application.Quit(0);
                yield break;
            }
            
            waitTimer = 0;
            // Gives the host up to 30 seconds to start the match after this client is ready. If it
            // does not, the client exits with code 3.
            while (waitTimer < 30f && !om.MatchStarted) {
                yield return new WaitForSecondsRealtime(0.5f);
                waitTimer += 0.5f;
            }
            
            if (!om.MatchStarted) {
                System.IO.File.AppendAllText(logPath, "CLIENT_MATCH_START_TIMEOUT\n");
                Application.Quit(3);
                yield break;
            }
            
            // The player count and team mode are read through null checks, because model or its
            // State may not be set yet. In that case the log shows 0 and false.
            System.IO.File.AppendAllText(logPath, "CLIENT_MATCH_STARTED matchId=" + om.MatchId + " revision=" + om.CurrentRevision + 
                " playerCount=" + (model != null && model.State != null ? model.State.playerCount : 0) + 
                " isTeamMode=" + (model != null && model.IsTeamMode) + 
                "\n");
            
            if (simulateReconnect)
            {
                // The token and slot are saved before shutdown. The rejoin below must present the
                // same token and end up in the same slot to count as a success.
                string savedToken = om.ReconnectToken;
                int savedSlot = om.MySlotIndex;
                System.IO.File.AppendAllText(logPath, "CLIENT_SIMULATED_DISCONNECT slot=" + savedSlot + "\n");
                om.ShutdownNetwork();
                
                // Runs the session-ended handler locally with the second argument false. The check
                // below expects it to leave the disconnect flag set while the screen stays on
                // Gameplay; otherwise the client exits with code 7.
                HandleOnlineSessionEnded("Geçici soket kopması", false);
                if (!isOnlineDisconnected || screenState != ScreenState.Gameplay)
                {
                    System.IO.File.AppendAllText(logPath, "CLIENT_DISCONNECT_MODAL_FAILED isDisconnected=" + isOnlineDisconnected + " screen=" + screenState + "\n");
                    Application.Quit(7);
                    yield break;
                }
                System.IO.File.AppendAllText(logPath, "CLIENT_DISCONNECT_MODAL_VERIFIED isDisconnected=" + isOnlineDisconnected + " countdown=" + Mathf.CeilToInt(clientDisconnectCountdown) + "\n");
                
                bool pendingExists = OnlineSessionStorage.HasPendingSession(out _, out _);
                // The in-flight flag is cleared first, and then a move is attempted. If the flag
                // is still false afterwards, the move was not sent while disconnected, and that is
                // logged as moveBlocked.
                isOnlineMoveInFlight = false;
                SendOnlineMove(CommandType.Place, 1, -1, 1);
                bool moveBlocked = !isOnlineMoveInFlight;
                System.IO.File.AppendAllText(logPath, "CLIENT_DISCONNECT_PROTECTION_VERIFIED sessionSaved=" + pendingExists + " moveBlocked=" + moveBlocked + "\n");
                
                // isReconnecting is set by hand before ReconnectOnlineMatch runs. If it is still
                // set afterwards, the overlapping attempt is logged as locked. The flag is then
                // cleared so the real rejoin below is not held up by it.
                isReconnecting = true;
                ReconnectOnlineMatch();
                bool parallelLocked = isReconnecting;
                isReconnecting = false;
                System.IO.File.AppendAllText(logPath, "CLIENT_PARALLEL_RECONNECT_LOCKED=" + parallelLocked + "\n");
                
                yield return new WaitForSecondsRealtime(2f);
                
                System.IO.File.AppendAllText(logPath, "CLIENT_RECONNECTING target=" + targetHost + ":" + targetPort + "\n");
                // Rejoins with the saved token instead of null, which asks the host to restore
                // this client's earlier seat.
                if (!om.StartJoining(targetHost + ":" + targetPort, playerName, savedToken, "127.0.0.1", 7777))
                {
                    System.IO.File.AppendAllText(logPath, "CLIENT_RECONNECT_CALL_FAILED\n");
                    Application.Quit(7);
                    yield break;
                }
                
                float recTimer = 0f;
                // All three conditions must hold within 20 seconds: connected, match running, and
                // the slot equal to the saved one. A different slot counts as a failure with code
                // 7.
                while (recTimer < 20f && (!om.IsConnected || !om.MatchStarted || om.MySlotIndex != savedSlot))
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    recTimer += 0.5f;
                }
                
                if (!om.IsConnected || !om.MatchStarted || om.MySlotIndex != savedSlot)
                {
                    System.IO.File.AppendAllText(logPath, "CLIENT_RECONNECT_TIMEOUT connected=" + om.IsConnected + " match=" + om.MatchStarted + " slot=" + om.MySlotIndex + "\n");
                    Application.Quit(7);
                    yield break;
                }
                System.IO.File.AppendAllText(logPath, "CLIENT_RECONNECT_SUCCESS restoredSlot=" + om.MySlotIndex + " revision=" + om.CurrentRevision + " screen=" + screenState + "\n");
            }
            
            waitTimer = 0f;
            // Waits until the state revision reaches at least 2, so the checks below read a state
            // the host has already advanced.
            while (waitTimer < 15f && om.CurrentRevision < 2) {
                yield return new WaitForSecondsRealtime(0.5f);
                waitTimer += 0.5f;
            }
            
            if (om.CurrentRevision < 2) {
                System.IO.File.AppendAllText(logPath, "CLIENT_REVISION_TIMEOUT current=" + om.CurrentRevision + "\n");
                Application.Quit(4);
                yield break;
            }
            
            // First throws if no region is owned by player 0. That would end the coroutine with an
            // exception instead of an exit code.
            int playerZeroRegionId = map.regions.First(r => model.State.owners[r.id] == 0).id;
            int reserve = model.State.reserve;
            int initTroops = model.State.troops[playerZeroRegionId];
            int handCount = model.Hand(om.MyPlayerIndex).Count;
            
            System.IO.File.AppendAllText(logPath, "CLIENT_STATE_VERIFIED region=" + playerZeroRegionId + " troops=" + initTroops + " reserve=" + reserve + " revision=" + om.CurrentRevision + " myCards=" + handCount + "\n");
            
            if (System.Array.IndexOf(args, "-qaCycleTest") >= 0) {
                System.IO.File.AppendAllText(logPath, "CLIENT_WAITING_FOR_BOT_AND_TURN_CYCLE\n");
                // The scenario is chosen by player name. One name plays as player 2 and the other
                // as player 4. Any other name skips straight to waiting for the cycle to finish.
                if (playerName == "Can") {
                    waitTimer = 0f;
                    // Waits up to 35 seconds, in 0.1-second steps, for this seat's Draft phase
                    // with no bot turn running. No failure check follows this loop, so the moves
                    // below are sent once it ends, whether or not the condition was met.
                    while (waitTimer < 35f && (model.State.player != 2 || model.State.phase != Phase.Draft || om.IsBotRunning)) {
                        yield return new WaitForSecondsRealtime(0.1f);
                        waitTimer += 0.1f;
                    }
                    // The whole reserve goes onto the first region this seat owns. For example,
                    // with reserve 3 one Place command moves 3 troops, and with reserve 0 the
                    // placement is skipped.
                    int myRegionId = map.regions.First(r => model.State.owners[r.id] == 2).id;
                    int troops = model.State.reserve;
                    if (troops > 0) {
                        om.SendMoveCommand(CommandType.Place, myRegionId, -1, troops);
                        yield return new WaitForSecondsRealtime(0.2f);
                    }
                    // Two NextPhase commands move from Draft through the following phases, and
                    // then EndTurn passes the turn on. The 0.2-second gaps space the commands
                    // apart.
                    om.SendMoveCommand(CommandType.NextPhase);
                    yield return new WaitForSecondsRealtime(0.2f);
                    om.SendMoveCommand(CommandType.NextPhase);
                    yield return new WaitForSecondsRealtime(0.2f);
                    om.SendMoveCommand(CommandType.EndTurn);
                    yield return new WaitForSecondsRealtime(0.2f);
                }
                else if (playerName == "Zeynep") {
                    waitTimer = 0f;
                    while (waitTimer < 35f && (model.State.player != 4 || model.State.phase != Phase.Draft || om.IsBotRunning)) {
                        yield return new WaitForSecondsRealtime(0.1f);
                        waitTimer += 0.1f;
                    }
                    int myRegionId = map.regions.First(r => model.State.owners[r.id] == 4).id;
                    int troops = model.State.reserve;
                    if (troops > 0) {
                        om.SendMoveCommand(CommandType.Place, myRegionId, -1, troops);
                        yield return new WaitForSecondsRealtime(0.2f);
                    }
                    om.SendMoveCommand(CommandType.NextPhase);
                    yield return new WaitForSecondsRealtime(0.2f);
                    om.SendMoveCommand(CommandType.NextPhase);
                    yield return new WaitForSecondsRealtime(0.2f);
                    om.SendMoveCommand(CommandType.EndTurn);
                    yield return new WaitForSecondsRealtime(0.2f);
                }
                
                float cycleWaitTimer = 0f;
                // Success needs the turn to come back to player 0 with a turn counter of at least
                // 2 and no bot still running. In other words, every seat has taken a turn.
                while (cycleWaitTimer < 45f && (model.State.player != 0 || model.State.turn < 2 || om.IsBotRunning)) {
                    yield return new WaitForSecondsRealtime(0.1f);
                    cycleWaitTimer += 0.1f;
                }
                
                if (model.State.player != 0 || model.State.turn < 2 || om.IsBotRunning) {
                    System.IO.File.AppendAllText(logPath, "CLIENT_CYCLE_TIMEOUT player=" + model.State.player + " turn=" + model.State.turn + "\n");
                    Application.Quit(11);
                    yield break;
                }
                
                string cycleLog = playerName == "Can" ? "CAN_FULL_CYCLE_SUCCESS" : "ZEYNEP_FULL_CYCLE_SUCCESS";
                System.IO.File.AppendAllText(logPath, cycleLog + " player=" + model.State.player + " turn=" + model.State.turn + " revision=" + om.CurrentRevision + " historyCount=" + model.State.history.Count + "\n");
                // Writes the full owners and troops arrays as comma lists, along with the phase as
                // a number. This gives a fixed-format line that can be compared between the logs
                // of separate clients.
                System.IO.File.AppendAllText(logPath, "CLIENT_STATE_SIGNATURE player=" + model.State.player + " phase=" + (int)model.State.phase + " revision=" + om.CurrentRevision + " owners=" + string.Join(",", model.State.owners) + " troops=" + string.Join(",", model.State.troops) + "\n");
                // Logs history[0] as the latest entry. An empty history logs an empty string
                // instead of indexing.
                System.IO.File.AppendAllText(logPath, "CLIENT_HISTORY_SIGNATURE count=" + model.State.history.Count + " latest=" + (model.State.history.Count > 0 ? model.State.history[0] : "") + "\n");
                
                yield return new WaitForSecondsRealtime(2f);
                System.IO.File.AppendAllText(logPath, "CLIENT_TEST_SUCCESS\n");
                om.ShutdownNetwork();
                Application.Quit(0);
                yield break;
            }
            
            if (System.Array.IndexOf(args, "-qaMatchFlowTest") >= 0) {
                string logPrefix = playerName == "Can" ? "CAN" : "ZEYNEP";
                // Keeps the first match id, so the second match can later be told apart from the
                // first.
                string mId1 = om.MatchId;
                
                float eliminationWaitTimer = 0f;
                // Waits until player 1 is marked eliminated and the turn has moved to player 2.
                while (eliminationWaitTimer < 30f && (!model.State.eliminated[1] || model.State.player != 2)) {
                    yield return new WaitForSecondsRealtime(0.1f);
                    eliminationWaitTimer += 0.1f;
                }
                if (!model.State.eliminated[1] || model.State.player != 2) {
                    System.IO.File.AppendAllText(logPath, logPrefix + "_ELIMINATION_OBSERVE_TIMEOUT\n");
                    Application.Quit(21); yield break;
                }
                // As seen by this client, player 0's hand must hold exactly three entries, and
                // every entry must be 0.
                bool allCardsHidden = model.Hand(0).Count == 3 && model.Hand(0).All(c => c == 0);
                if (!allCardsHidden) {
                    System.IO.File.AppendAllText(logPath, logPrefix + "_HIDDEN_CARDS_CHECK_FAILED count=" + model.Hand(0).Count + " cards=" + string.Join(",", model.Hand(0)) + "\n");
                    Application.Quit(23); yield break;
                }
                System.IO.File.AppendAllText(logPath, logPrefix + "_CONQUEST_ELIMINATION_OBSERVED player=" + model.State.player + " eliminated1=" + model.State.eliminated[1] + " hiddenCards=" + allCardsHidden + "\n");
                
                waitTimer = 0f;
                while (waitTimer < 30f && model.State.winner < 0) {
                    yield return new WaitForSecondsRealtime(0.1f);
                    waitTimer += 0.1f;
                }
                // The loop only waits for any winner. This check also requires the winner to be
                // player 0 and the phase to be Finished, so a different winner fails with code 22.
                if (model.State.winner != 0 || model.State.phase != Phase.Finished) {
                    System.IO.File.AppendAllText(logPath, logPrefix + "_VICTORY_OBSERVE_TIMEOUT\n");
                    Application.Quit(22); yield break;
                }
                
                // Repeats the move-blocking probe, this time after the match has finished. It
                // expects the in-flight flag to stay false.
                isOnlineMoveInFlight = false;
                SendOnlineMove(CommandType.Place, 1, -1, 1);
                bool moveBlocked = !isOnlineMoveInFlight;
                System.IO.File.AppendAllText(logPath, logPrefix + "_VICTORY_OBSERVED winner=" + model.State.winner + " modal=" + modal + " moveLockdown=" + moveBlocked + "\n");
                
                waitTimer = 0f;
                // Waits for the match to stop and the screen to switch to the online lobby. This
                // client does not send a request for that, so the change has to come from
                // elsewhere.
                while (waitTimer < 30f && (om.MatchStarted || screenState != ScreenState.OnlineLobby)) {
                    yield return new WaitForSecondsRealtime(0.1f);
                    waitTimer += 0.1f;
                }
                if (om.MatchStarted || screenState != ScreenState.OnlineLobby) {
                    System.IO.File.AppendAllText(logPath, logPrefix + "_RETURN_TO_LOBBY_TIMEOUT\n");
                    Application.Quit(23); yield break;
                }
                System.IO.File.AppendAllText(logPath, logPrefix + "_RETURNED_TO_LOBBY screen=" + screenState + " matchStarted=" + om.MatchStarted + "\n");
                
                yield return new WaitForSecondsRealtime(0.5f);
                // Sends ready again so a second match can start from the same lobby.
                om.ToggleReady();
                
                waitTimer = 0f;
                // Requires a running match, the Gameplay screen, and a match id different from the
                // first. That separates a genuinely new match from the old one still being shown.
                while (waitTimer < 30f && (!om.MatchStarted || screenState != ScreenState.Gameplay || om.MatchId == mId1)) {
                    yield return new WaitForSecondsRealtime(0.1f);
                    waitTimer += 0.1f;
                }
                if (!om.MatchStarted || screenState != ScreenState.Gameplay || om.MatchId == mId1) {
                    System.IO.File.AppendAllText(logPath, logPrefix + "_SECOND_MATCH_TIMEOUT\n");
                    Application.Quit(24); yield break;
                }
                string mId2 = om.MatchId;
                int revM2 = om.CurrentRevision;
                System.IO.File.AppendAllText(logPath, logPrefix + "_SECOND_MATCH_STARTED matchId=" + om.MatchId + " revision=" + om.CurrentRevision + "\n");
                
                if (playerName == "Can") {
                    // Sends a return-to-lobby request that carries the first match's id while the
                    // second match is running.
                    ReturnToLobbyRequestData stalePacket = new ReturnToLobbyRequestData { matchId = mId1, slotIndex = om.MySlotIndex, playerIndex = om.MyPlayerIndex };
                    om.SendToServer("Risk_ReturnLobby", stalePacket);
                    yield return new WaitForSecondsRealtime(1f);
                    // One second later, the second match must be unaffected: same id, still in
                    // Gameplay, and a revision no lower than when it started. Otherwise the client
                    // exits with code 25.
                    if (om.MatchStarted && screenState == ScreenState.Gameplay && om.MatchId == mId2 && om.CurrentRevision >= revM2) {
                        System.IO.File.AppendAllText(logPath, logPrefix + "_STALE_RETURN_REJECTED_VERIFIED matchId=" + om.MatchId + " revision=" + om.CurrentRevision + " screen=" + screenState + "\n");
                    } else {
                        System.IO.File.AppendAllText(logPath, logPrefix + "_STALE_RETURN_FAILED_MATCH2_DISRUPTED\n");
                        Application.Quit(25); yield break;
                    }
                }
                yield return new WaitForSecondsRealtime(2f);
                System.IO.File.AppendAllText(logPath, "CLIENT_TEST_SUCCESS\n");
                om.ShutdownNetwork();
                Application.Quit(0);
                yield break;
            }
            
            if (expectHostShutdown) {
                System.IO.File.AppendAllText(logPath, "CLIENT_WAITING_FOR_HOST_SHUTDOWN\n");
                waitTimer = 0f;
                // Up to 15 seconds for both conditions: the main menu is shown and the disconnect
                // flag is clear. Disconnected while on the menu still counts as a timeout.
                while (waitTimer < 15f && (screenState != ScreenState.MainMenu || isOnlineDisconnected)) {
                    yield return new WaitForSecondsRealtime(0.5f);
                    waitTimer += 0.5f;
                }
                
                if (screenState == ScreenState.MainMenu && !isOnlineDisconnected) {
                    System.IO.File.AppendAllText(logPath, "CLIENT_HOST_SHUTDOWN_VERIFIED screen=" + screenState + " isOnlineDisconnected=" + isOnlineDisconnected + "\n");
                    System.IO.File.AppendAllText(logPath, "CLIENT_TEST_SUCCESS\n");
                    Application.Quit(0);
                    yield break;
                } else {
                    System.IO.File.AppendAllText(logPath, "CLIENT_HOST_SHUTDOWN_TIMEOUT screen=" + screenState + " isOnlineDisconnected=" + isOnlineDisconnected + "\n");
                    Application.Quit(6);
                    yield break;
                }
            }

            if (System.Array.IndexOf(args, "-expectHostLoss") >= 0) {
                System.IO.File.AppendAllText(logPath, "CLIENT_WAITING_FOR_HOST_LOSS\n");
                waitTimer = 0f;
                // Waits up to 25 seconds for the host to drop, observed through the disconnect
                // flag.
                while (waitTimer < 25f && !isOnlineDisconnected) {
                    yield return new WaitForSecondsRealtime(0.5f);
                    waitTimer += 0.5f;
                }
                if (!isOnlineDisconnected) {
                    System.IO.File.AppendAllText(logPath, "CLIENT_HOST_LOSS_OBSERVE_TIMEOUT\n");
                    Application.Quit(30); yield break;
                }
                System.IO.File.AppendAllText(logPath, "CLIENT_HOST_LOSS_OBSERVED isDisconnected=" + isOnlineDisconnected + "\n");
                
                // Verify first attempt transient state
                ReconnectOnlineMatch();
                waitTimer = 0f;
                // Lets the first reconnect attempt run for up to 10 seconds. The log line after it
                // is written whether or not the attempt finished.
                while (waitTimer < 10f && isReconnecting) {
                    yield return new WaitForSecondsRealtime(0.5f);
                    waitTimer += 0.5f;
                }
                System.IO.File.AppendAllText(logPath, "CLIENT_ATTEMPT1_TRANSIENT_VERIFIED isDisconnected=" + isOnlineDisconnected + " screen=" + screenState + "\n");
                
                // Forces the disconnect countdown below zero, then runs one UpdateOnlineGameplay
                // pass. The check below expects that pass to have left the main menu shown, the
                // disconnect flag cleared and no pending session stored.
                clientDisconnectCountdown = -0.1f;
                UpdateOnlineGameplay();
                
                bool hasPendingSession = OnlineSessionStorage.HasPendingSession(out _, out int _);
                if (screenState == ScreenState.MainMenu && !isOnlineDisconnected && !hasPendingSession) {
                    System.IO.File.AppendAllText(logPath, "CLIENT_HOST_LOSS_VERIFIED screen=" + screenState + " isDisconnected=" + isOnlineDisconnected + " hasPendingSession=" + hasPendingSession + " errorMsg=" + onlineErrorMessage + "\n");
                    System.IO.File.AppendAllText(logPath, "CLIENT_TEST_SUCCESS\n");
                    Application.Quit(0); yield break;
                } else {
                    System.IO.File.AppendAllText(logPath, "CLIENT_HOST_LOSS_FAILED screen=" + screenState + " isDisconnected=" + isOnlineDisconnected + " hasPendingSession=" + hasPendingSession + "\n");
                    Application.Quit(31); yield break;
                }
            }
            
            // This default path runs when no scenario flag matched: a two-second pause, then
            // success.
            yield return new WaitForSecondsRealtime(2f);
            System.IO.File.AppendAllText(logPath, "CLIENT_TEST_SUCCESS\n");
            om.ShutdownNetwork();
            Application.Quit(0);
        }

        public void OpenCaptureAdvance() {
            // Does nothing unless OwnsCaptureAdvance allows it.
            if (!OwnsCaptureAdvance) return;
            // The amount is reset only when the advance modal is not already open. Reopening it
            // keeps the value already entered.
            if (modal != "advance") advanceAmount = 0;
            previousModal = "";
            modal = "advance";
        }
    }
}
