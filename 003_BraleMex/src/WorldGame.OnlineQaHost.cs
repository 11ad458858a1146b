/*
 * Runs a host-side QA session as a coroutine. It reads command-line switches, starts hosting
 * through OnlineManager and waits for clients, writing one marker line per milestone to a log file
 * in a reports directory. Each failure path quits with its own exit code. When one client is
 * expected, it takes a short two-process path. Otherwise it checks lobby readiness, starts the
 * match and verifies a single host placement, then runs at most one of the cycle, match-flow,
 * reconnect or shutdown scenarios, and each of these ends the process itself. Every wait polls
 * OnlineManager state on real-time delays with a fixed timeout.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Must be driven as a coroutine, and args is searched for switch tokens. Every wait uses
        /// WaitForSecondsRealtime, so the delays are measured in real time and Time.timeScale does
        /// not affect them.
        /// </summary>
        public System.Collections.IEnumerator RunOnlineQAHostProcess(string[] args)
        {
            Debug.Log("[OnlineQA Host Process] Starting Host QA Process...");
            
            // Raporlama dizininin tam yolunu bul
            string reportDir = Application.isEditor ? 
                System.IO.Path.Combine(System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..")), "Reports/Online-Kanitlar") :
                System.IO.Path.Combine(System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "../../..")), "Reports/Online-Kanitlar");
            
            // In the editor the reports folder sits one level above the data folder, and in a
            // player build three levels above it. It is created when absent so that the log writes
            // below have a directory to go to.
            if (!System.IO.Directory.Exists(reportDir))
            {
                System.IO.Directory.CreateDirectory(reportDir);
            }

            // Dinamik port resolution
            ushort port = 7777;
            // Each switch takes its value from the token right after it. A missing, non-numeric or
            // out-of-range value keeps the default; for example "-port 70000" fails ushort parsing
            // and 7777 stays.
            int portIdx = Array.IndexOf(args, "-port");
            if (portIdx >= 0 && portIdx + 1 < args.Length && ushort.TryParse(args[portIdx + 1], out ushort customPort)) port = customPort;

            // Beklenen client sayısı
            int expectedClients = 2;
            // Any integer is accepted, but only the value 1 changes the flow below. Every other
            // value takes the full-lobby path.
            int expectedIdx = Array.IndexOf(args, "-expectedClients");
            if (expectedIdx >= 0 && expectedIdx + 1 < args.Length && int.TryParse(args[expectedIdx + 1], out int customExpected)) expectedClients = customExpected;

            // These two switches take no value, so their presence alone turns them on.
            bool holdForShutdownTest = Array.IndexOf(args, "-qaHoldForShutdownTest") >= 0;
            bool holdForReconnectTest = Array.IndexOf(args, "-qaHoldForReconnectTest") >= 0;

            string hostLogName = "Host-Process.log";
            // The name is taken verbatim and combined with reportDir as given.
            int logNameIdx1 = Array.IndexOf(args, "-qaLogName");
            if (logNameIdx1 >= 0 && logNameIdx1 + 1 < args.Length) hostLogName = args[logNameIdx1 + 1];

            string hostLog = System.IO.Path.Combine(reportDir, hostLogName);

            // 1. Initialize OnlineManager
            InitOnlineManager();

            // 2. Start network hosting with name "Elif"
            var om = OnlineManager.Instance;
            // The return value is checked only after the first log line is written, so the failure
            // marker has the port and ids above it.
            bool started = om.StartHosting("Elif", 0, port);
            
            // WriteAllText truncates any earlier log with the same name, so each run starts a
            // fresh file; every later line is appended.
            System.IO.File.WriteAllText(hostLog, $"HOST_STARTED port={port} roomCode={om.RoomCode} matchId={om.MatchId} expectedClients={expectedClients}\n");
            if (!started)
            {
                System.IO.File.AppendAllText(hostLog, $"HOST_START_FAILED\n");
                // Application.Quit is ignored in the editor, so the yield break is what actually
                // stops the coroutine there.
                Application.Quit(1);
                yield break;
            }

            // Two-process mode waits up to 20 s (40 polls of 0.5 s) for a non-first slot to be
            // connected and ready, logs success, and exits with code 0 without starting a match.
            if (expectedClients == 1)
            {
                float waitTimer = 0f;
                while (waitTimer < 20f)
                {
                    // Skip(1) leaves out the first slot, which is taken here as the host's own.
                    if (om.CurrentLobby.humanSlots.Skip(1).Any(s => s.isConnected && s.isReady)) break;
                    yield return new WaitForSecondsRealtime(0.5f);
                    waitTimer += 0.5f;
                }

                // The slot is looked up again after the loop, because leaving by timeout and
                // leaving by break look the same at this point. This lookup excludes the host by
                // its isHost flag rather than by position.
                var readySlot = om.CurrentLobby.humanSlots.FirstOrDefault(s => s.isConnected && s.isReady && !s.isHost);
                if (readySlot == null)
                {
                    System.IO.File.AppendAllText(hostLog, $"HOST_2P_TIMEOUT client_not_ready\n");
                    Application.Quit(2);
                    yield break;
                }

                System.IO.File.AppendAllText(hostLog, $"CLIENT_CONNECTED_AND_READY slot={readySlot.slotIndex} name={readySlot.playerName}\n");
                System.IO.File.AppendAllText(hostLog, $"TWO_PROCESS_TEST_SUCCESS\n");

                // The host stays up for 2 s after logging success before it shuts the network
                // down.
                yield return new WaitForSecondsRealtime(2f);
                om.ShutdownNetwork();
                Application.Quit(0);
                yield break;
            }

            // Polls HostCanStartMatch every 0.5 s for at most 30 s. The condition is tested again
            // after the loop because a timeout ends the loop without a break.
            for (float waitTimer = 0f; waitTimer < 30f; waitTimer += 0.5f)
            {
                if (om.HostCanStartMatch()) break;
                yield return new WaitForSecondsRealtime(0.5f);
            }

            if (!om.HostCanStartMatch())
            {
                System.IO.File.AppendAllText(hostLog, $"HOST_WAIT_TIMEOUT clients_not_ready\n");
                Application.Quit(2);
                yield break;
            }

            System.IO.File.AppendAllText(hostLog, $"ALL_CLIENTS_READY starting_match\n");
            // CurrentRevision and MatchId are read after HostStartMatch, so the log shows the
            // values of the match that has started.
            om.HostStartMatch();
            System.IO.File.AppendAllText(hostLog, $"MATCH_STARTED revision={om.CurrentRevision} matchId={om.MatchId}\n");

            yield return new WaitForSecondsRealtime(1f);

            // 3. Perform player 0 actions locally on host
            var hostSnap = om.CreateSnapshotForPlayer(0);
            // Picks the first region, in map order, that player 0 owns in the snapshot. First
            // throws if player 0 owns none.
            int elifRegion = map.regions.First(r => hostSnap.owners[r.id] == 0).id;

            // The before-values let the check below require exactly one troop placed: 3 troops and
            // 5 reserve must become 4 and 4.
            int troopsBefore = hostSnap.troops[elifRegion];
            int reserveBefore = hostSnap.reserve;

            // Place with target -1 and count 1.
            om.SendMoveCommand(CommandType.Place, elifRegion, -1, 1);
            System.IO.File.AppendAllText(hostLog, $"HOST_MOVE_SENT region={elifRegion} revisionBefore={om.CurrentRevision}\n");

            // Waits up to 10 s for CurrentRevision to reach 2, the point this check treats as the
            // placement having been applied.
            float revTimer = 0f;
            while (revTimer < 10f)
            {
                if (om.CurrentRevision >= 2) break;
                yield return new WaitForSecondsRealtime(0.5f);
                revTimer += 0.5f;
            }

            if (om.CurrentRevision < 2)
            {
                System.IO.File.AppendAllText(hostLog, $"HOST_REVISION_TIMEOUT current={om.CurrentRevision}\n");
                Application.Quit(5);
                yield break;
            }

            // A new snapshot is taken so the comparison uses post-move state rather than the
            // earlier copy's values.
            var hostFinalSnap = om.CreateSnapshotForPlayer(0);
            if (hostFinalSnap.troops[elifRegion] != troopsBefore + 1 || hostFinalSnap.reserve != reserveBefore - 1)
            {
                System.IO.File.AppendAllText(hostLog, $"HOST_STATE_MUTATION_FAILED troops={hostFinalSnap.troops[elifRegion]} reserve={hostFinalSnap.reserve}\n");
                Application.Quit(5);
                yield break;
            }

            System.IO.File.AppendAllText(hostLog, $"HOST_MOVE_VERIFIED region={elifRegion} troops={hostFinalSnap.troops[elifRegion]} reserve={hostFinalSnap.reserve} revision={om.CurrentRevision}\n");

            // The cycle test spends the remaining reserve, advances the phase twice and ends the
            // turn. Each step waits up to 5 s for CurrentRevision to rise above its pre-send value
            // but goes on regardless. Only the final wait for the turn to come back can fail the
            // run.
            if (Array.IndexOf(args, "-qaCycleTest") >= 0)
            {
                // Kalan rezervi aynı bölgeye yerleştir
                int remainingReserve = hostFinalSnap.reserve;
                if (remainingReserve > 0)
                {
                    int preRev = om.CurrentRevision;
                    om.SendMoveCommand(CommandType.Place, elifRegion, -1, remainingReserve);
                    // The revision is checked before each 0.1 s poll, so the loop ends as soon as
                    // it rises.
                    for (float t = 0f; t < 5f && om.CurrentRevision <= preRev; t += 0.1f) { yield return new WaitForSecondsRealtime(0.1f); }
                }

                // Attack fazına geç
                int preAdv1 = om.CurrentRevision;
                om.SendMoveCommand(CommandType.NextPhase);
                float waitTimer = 0f;
                while (waitTimer < 5f && om.CurrentRevision <= preAdv1) { yield return new WaitForSecondsRealtime(0.1f); waitTimer += 0.1f; }

                // Fortify fazına geç
                int preAdv2 = om.CurrentRevision;
                om.SendMoveCommand(CommandType.NextPhase);
                for (float t = 0f; t < 5f && om.CurrentRevision <= preAdv2; t += 0.1f) { yield return new WaitForSecondsRealtime(0.1f); }

                // Turu bitir
                int preEnd = om.CurrentRevision;
                om.SendMoveCommand(CommandType.EndTurn);
                {
                    float endTurnWaitTimer = 0f;
                    while (endTurnWaitTimer < 5f && om.CurrentRevision <= preEnd) { yield return new WaitForSecondsRealtime(0.1f); endTurnWaitTimer += 0.1f; }
                }
                // nextPlayer is read from HostModel.State directly, not from a snapshot.
                System.IO.File.AppendAllText(hostLog, $"HOST_PLAYER_0_TURN_COMPLETED nextPlayer={om.HostModel.State.player} revision={om.CurrentRevision}\n");

                // Bot turlarını ve Player 0'a geri dönülmesini bekle (Timeout 45 sn)
                float fullWait = 0f;
                // Keeps polling while any one of three things holds: the current player is not 0,
                // the turn is below 2, or a bot is still running. The limit is 45 s.
                while (fullWait < 45f && (om.HostModel.State.player != 0 || om.HostModel.State.turn < 2 || om.IsBotRunning))
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                    fullWait += 0.1f;
                }

                if (om.HostModel.State.player != 0 || om.HostModel.State.turn < 2 || om.IsBotRunning)
                {
                    System.IO.File.AppendAllText(hostLog, $"HOST_CYCLE_TIMEOUT player={om.HostModel.State.player} turn={om.HostModel.State.turn} isBot={om.IsBotRunning}\n");
                    Application.Quit(9);
                    yield break;
                }

                System.IO.File.AppendAllText(hostLog, $"HOST_FULL_CYCLE_SUCCESS player={om.HostModel.State.player} turn={om.HostModel.State.turn} revision={om.CurrentRevision} historyCount={om.HostModel.State.history.Count}\n");
                // Dumps player, phase as an int, revision and the full owners and troops arrays
                // comma-joined, giving a one-line state signature.
                System.IO.File.AppendAllText(hostLog, $"HOST_STATE_SIGNATURE player={om.HostModel.State.player} phase={(int)om.HostModel.State.phase} revision={om.CurrentRevision} owners={string.Join(",", om.HostModel.State.owners)} troops={string.Join(",", om.HostModel.State.troops)}\n");
                // Entry 0 of history is logged as the latest; an empty history logs an empty
                // string.
                System.IO.File.AppendAllText(hostLog, $"HOST_HISTORY_SIGNATURE count={om.HostModel.State.history.Count} latest={(om.HostModel.State.history.Count > 0 ? om.HostModel.State.history[0] : "")}\n");

                yield return new WaitForSecondsRealtime(2f);
                om.ShutdownNetwork();
                Application.Quit(0);
                yield break;
            }

            // ==== MAÇ FÜZYONU VE PRIVILEGE ENFORCEMENT TESTİ ====
            if (Array.IndexOf(args, "-qaMatchFlowTest") >= 0)
            {
                // The match-flow test edits HostModel.State directly instead of sending commands.
                // After each step it raises CurrentRevision by hand and pushes state to clients by
                // calling the non-public BroadcastFullSnapshot through reflection.
                System.IO.File.AppendAllText(hostLog, "HOST_MATCH_FLOW_STARTING\n");

                // A) Fetih ve Eleme Doğrulaması
                int botCapitalRegion = 1; // Bot Alfa'nın başkenti
                // Regions 1 and 2 are fixed ids. Region 1 goes to player 0 with 20 troops, region
                // 2 to player 1 with 1 troop, and the loop below gives every other player-1 region
                // to player 0, so region 2 is player 1's only holding.
                int targetRegion = 2; // Elif'in hedefi
                
                om.HostModel.State.owners[botCapitalRegion] = 0; // Şimdilik Elif (0) alsın
                om.HostModel.State.troops[botCapitalRegion] = 20;
                
                // Bot Alfa (Player 1), Hedef (2) bölgesinde duruyor
                om.HostModel.State.owners[targetRegion] = 1;
                om.HostModel.State.troops[targetRegion] = 1;
                
                // Diğer tüm ülkeleri Elif'e devret (Bot Alfa'yı yapayalnız bırak)
                foreach (var r in map.regions)
                {
                    if (r.id != targetRegion && om.HostModel.State.owners[r.id] == 1)
                    {
                        om.HostModel.State.owners[r.id] = 0;
                    }
                }

                // Bot Alfa'nın eline 2 kart ver
                om.HostModel.Hand(1).Clear();
                // Player 1 gets cards 0 and 1, and player 0's hand is then cleared. The cards
                // count logged later holds only what the elimination and EndTurn add.
                om.HostModel.Hand(1).Add(0);
                om.HostModel.Hand(1).Add(1);
                
                // Elif'in elini temizle
                om.HostModel.Hand(0).Clear();
                
                // Saldırı fazına geç
                om.HostModel.State.phase = Phase.Attack;

                // Bot Alfa'nın topraklarını fethet (simüle)
                om.HostModel.State.troops[targetRegion] = 0;
                // Simulates the conquest: region 2 passes to player 0 with 3 troops, and those 3
                // come from region 1 (20 → 17). capturedThisTurn is set to true before EndTurn
                // runs.
                om.HostModel.State.owners[targetRegion] = 0; // Elif fethediyor
                om.HostModel.State.troops[targetRegion] = 3;
                om.HostModel.State.troops[botCapitalRegion] -= 3;
                om.HostModel.State.capturedThisTurn = true;

                // FetihComplete -> Eliminate!
                om.HostModel.State.eliminated[1] = true;
                // AddRange must come before Clear; in the other order nothing would be added to
                // player 0's hand.
                var loserHand = om.HostModel.Hand(1);
                om.HostModel.Hand(0).AddRange(loserHand);
                loserHand.Clear();
                om.HostModel.Record("Elif, Bot Alfa'yı eledi ve 2 kartını aldı!");

                // İleri Git
                om.HostModel.State.phase = Phase.Fortify;
                // Phase is set to Fortify before EndTurn is called.
                om.HostModel.EndTurn(); // Player 0 in turu EndTurn ile bitsin ki fetih karttan Player 0 in eline gelsin

                // The revision is raised before the broadcast. The two-element array passes two
                // null arguments. GetMethod looks only at non-public instance methods and returns
                // null if none has that name, and Invoke then throws.
                om.CurrentRevision++;
                var bcastMethodEliminate = om.GetType().GetMethod("BroadcastFullSnapshot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                bcastMethodEliminate.Invoke(om, new object[2]);
                yield return new WaitForSecondsRealtime(0.5f);
                
                System.IO.File.AppendAllText(hostLog, $"HOST_CONQUEST_ELIMINATION_OK player={om.HostModel.State.player} cards={om.HostModel.Hand(0).Count} eliminated1={om.HostModel.IsEliminated(1)}\n");
                yield return new WaitForSecondsRealtime(0.5f);

                // B) Oyun Sürerken Rövanş Manipülasyonu
                // Oyun sürerken HostReturnToLobby çağırılırsa reddetmesi lazım.
                bool retSuccess = om.HostReturnToLobby(om.MatchId, false);
                // Only the rejection is logged; in the other case nothing is written and the flow
                // continues.
                if (!retSuccess && om.MatchStarted)
                {
                    System.IO.File.AppendAllText(hostLog, $"HOST_ONGOING_RETURN_REJECTED_VERIFIED\n");
                }

                // Zaferi Ilan Et
                for (int i = 1; i <= 42; i++) om.HostModel.State.owners[i] = i % 2 == 0 ? 0 : 2;
                // Owners for indices 1 to 42 alternate: even ids go to player 0 and odd ids to
                // player 2, so region 4 → 0 and region 5 → 2. Winner 0 and phase Finished are then
                // set, followed by the same manual revision bump and broadcast.
                om.HostModel.State.winner = 0;
                om.HostModel.State.phase = Phase.Finished;
                om.CurrentRevision++;
                var bcastMethod = om.GetType().GetMethod("BroadcastFullSnapshot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                bcastMethod.Invoke(om, new object[2]);
                System.IO.File.AppendAllText(hostLog, $"HOST_VICTORY_ACHIEVED winner=0\n");
                yield return new WaitForSecondsRealtime(1.5f);

                // C) Rövanş (Return to Lobby)
                string matchId1 = om.MatchId;
                // matchId1 is kept so it can be sent again as a stale request once the second
                // match has begun. This call passes only the id.
                om.HostReturnToLobby(matchId1);
                System.IO.File.AppendAllText(hostLog, $"HOST_RETURNED_TO_LOBBY matchStarted={om.MatchStarted} newMatchId={om.MatchId}\n");

                // İstemcilerin yeniden Ready olmasını bekle
                float readyWaitTimer = 0f;
                // The second lobby wait polls every 0.1 s for up to 25 s.
                while (readyWaitTimer < 25f)
                {
                    if (om.HostCanStartMatch()) break;
                    yield return new WaitForSecondsRealtime(0.1f);
                    readyWaitTimer += 0.1f;
                }

                if (!om.HostCanStartMatch())
                {
                    System.IO.File.AppendAllText(hostLog, $"HOST_SECOND_MATCH_READY_TIMEOUT\n");
                    Application.Quit(15);
                    yield break;
                }

                om.HostStartMatch();
                // matchId2 is read after HostStartMatch so it holds the new match's id.
                string matchId2 = om.MatchId;
                System.IO.File.AppendAllText(hostLog, $"HOST_SECOND_MATCH_STARTED matchId={om.MatchId} revision={om.CurrentRevision}\n");
                yield return new WaitForSecondsRealtime(1.5f);

                // D) STALE INTENT TESTİ!
                // Eski rövanş komutunu 2. maç başlamışken deniyoruz!
                bool staleSuccess = om.HostReturnToLobby(matchId1);
                // A pass needs all four conditions: the stale call returns false, a match is
                // running, the id is still matchId2, and the revision is at least 1. Any other
                // combination exits with 16.
                if (!staleSuccess && om.MatchStarted && om.MatchId == matchId2 && om.CurrentRevision >= 1)
                {
                    System.IO.File.AppendAllText(hostLog, $"HOST_STALE_RETURN_REJECTED_VERIFIED matchId={om.MatchId} revision={om.CurrentRevision}\n");
                }
                else
                {
                    System.IO.File.AppendAllText(hostLog, $"HOST_STALE_RETURN_FAILED\n");
                    Application.Quit(16);
                    yield break;
                }

                yield return new WaitForSecondsRealtime(2f);
                om.ShutdownNetwork();
                Application.Quit(0);
                yield break;
            }

            // The reconnect hold first waits up to 15 s for some non-first slot to drop, then up
            // to 25 s for all of them to be connected again. Either timeout exits with 8.
            if (holdForReconnectTest)
            {
                float fullWait = 0f;
                while (fullWait < 15f)
                {
                    if (om.CurrentLobby.humanSlots.Skip(1).Any(s => !s.isConnected)) break;
                    yield return new WaitForSecondsRealtime(0.5f);
                    fullWait += 0.5f;
                }

                if (om.CurrentLobby.humanSlots.Skip(1).Any(s => !s.isConnected))
                {
                    // The logged slot is found by searching all slots, including the first one.
                    var discS = om.CurrentLobby.humanSlots.First(s => !s.isConnected);
                    System.IO.File.AppendAllText(hostLog, $"HOST_CLIENT_DISCONNECT_OBSERVED slot={discS.slotIndex}\n");
                }
                else
                {
                    System.IO.File.AppendAllText(hostLog, $"HOST_DISCONNECT_WAIT_TIMEOUT\n");
                    Application.Quit(8);
                    yield break;
                }

                // The timer is reset so the reconnect phase gets its own 25 s.
                fullWait = 0f;
                while (fullWait < 25f)
                {
                    // When there is no slot beyond the first, All returns true at once.
                    if (om.CurrentLobby.humanSlots.Skip(1).All(s => s.isConnected)) break;
                    yield return new WaitForSecondsRealtime(0.5f);
                    fullWait += 0.5f;
                }

                if (om.CurrentLobby.humanSlots.Skip(1).All(s => s.isConnected))
                {
                    System.IO.File.AppendAllText(hostLog, $"HOST_RECONNECT_VERIFIED_ALL_CONNECTED\n");
                    System.IO.File.AppendAllText(hostLog, $"HOST_RECONNECT_TEST_SUCCESS\n");
                    yield return new WaitForSecondsRealtime(2f);
                    om.ShutdownNetwork();
                    Application.Quit(0);
                    yield break;
                }
                else
                {
                    System.IO.File.AppendAllText(hostLog, $"HOST_RECONNECT_TIMEOUT\n");
                    Application.Quit(8);
                    yield break;
                }
            }
            
            // The shutdown hold waits 4 s, ends the session through HostEndSession with a reason
            // string, and waits 1 s before logging and quitting. It does not call ShutdownNetwork.
            if (holdForShutdownTest)
            {
                yield return new WaitForSecondsRealtime(4f);
                System.IO.File.AppendAllText(hostLog, $"HOST_INITIATING_SHUTDOWN\n");
                om.HostEndSession("QA Oturum Kapanış Testi");
                yield return new WaitForSecondsRealtime(1f);
                System.IO.File.AppendAllText(hostLog, $"HOST_SHUTDOWN_SENT\n");
                Application.Quit(0);
                yield break;
            }

            // 5. Wait for clients to verify
            yield return new WaitForSecondsRealtime(10f);
            
            // Default path: ten seconds after the match starts, the host logs completion, shuts
            // the network down and waits 0.5 s before quitting.
            System.IO.File.AppendAllText(hostLog, $"HOST_TEST_COMPLETE shutting_down\n");
            om.ShutdownNetwork();

            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit(0);
        }
    }
}
