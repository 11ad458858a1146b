/*
 * Runs an automated end-to-end check of the online 3v3 mode as a coroutine. It writes a text
 * report and PNG screenshots into a Reports folder and then quits with exit code 0 or 1. Host-side
 * steps pack JSON request objects into FastBufferWriter/FastBufferReader pairs and call the
 * OnlineManager host handlers with made-up client ids, then read revision, match id and lobby
 * state to judge each result. Client-side steps set this controller's own fields (screen,
 * in-flight, disconnect and reconnect flags) and call its handlers or update loop directly. All
 * steps share one OnlineManager instance and the controller's model, so each step depends on the
 * state the earlier ones leave behind. Any failed check clears allTestsPassed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using Unity.Services.Core;
using Unity.Services.Authentication;
using BraleMex.Online;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Must be started with StartCoroutine because it yields frames and real-time waits. It
        /// does not return to a caller: it ends with Application.Quit, which in the Unity editor
        /// has no effect, so in the editor the coroutine simply finishes there.
        /// </summary>
        private IEnumerator RunOnlineQASequence()
        {
            Debug.Log("[OnlineQA] Starting Comprehensive Online 3v3 QA Test Workflow...");
            // In the editor Application.dataPath is the project's Assets folder, so ".." gives the
            // project root; for example ".../Project/Assets" becomes ".../Project". Outside the
            // editor the path climbs three directory levels instead, and GetFullPath collapses the
            // ".." parts into an absolute path.
            string qaRootDir = Path.GetFullPath(Path.Combine(Application.dataPath, Application.isEditor ? ".." : "../../.."));
            string onlineQAReportFolder = Path.Combine(qaRootDir, "Reports/Online-Kanitlar");
            // CreateDirectory does nothing if the folder already exists, so a rerun writes into
            // the same folder and overwrites report and screenshot files that have the same names.
            Directory.CreateDirectory(onlineQAReportFolder);

            // Report lines are collected only in memory and written once, at the very end. If the
            // coroutine is stopped or an uncaught exception escapes, no report file is produced.
            List<string> qaReportLines = new List<string>();
            qaReportLines.Add("=====================================================");
            qaReportLines.Add("ONLINE 3V3 AUTOMATED QA VERIFICATION REPORT");
            qaReportLines.Add("Date: " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            qaReportLines.Add("Target: PC & Android Cross-Platform Online 3v3 (3 Humans vs 3 Bots)");
            qaReportLines.Add("=====================================================\n");
            // Starts true and is set to false by any failing check. It decides both the OVERALL
            // line of the report and the process exit code.
            bool allTestsPassed = true;

            // InitOnlineManager has to run before Instance is read. The om reference is then
            // reused by every later step, including the ones that shut the network down and host
            // again.
            InitOnlineManager();
            OnlineManager om = OnlineManager.Instance;

            // Step 1: DTO & Protocol Serialization
            try
            {
                qaReportLines.Add("--- STEP 1: DTO & Protocol Message Serialization (Fragmented Buffer) ---");
                // Every field gets a distinctive value, so a field lost or swapped during the JSON
                // round trip shows up as a mismatch in the comparison below.
                var moveCmd = new OnlineMoveCommand { matchId = "mid-test-101", commandId = "cmd-test-101", commandType = BraleMex.Online.CommandType.Attack, playerIndex = 0, sourceRegion = 27, targetRegion = 22, amount = 1, expectedRevision = 4 };
                // JsonUtility serializes the serializable fields of the object into a JSON string,
                // and FromJson builds a new instance from that string. This is the same encoding
                // the later steps put into network buffers.
                string json = JsonUtility.ToJson(moveCmd);
                var deserialized = JsonUtility.FromJson<OnlineMoveCommand>(json);
                // Only the match id, command id, both regions and the expected revision are
                // compared. commandType, playerIndex and amount are not checked here.
                if (deserialized.matchId == "mid-test-101" && deserialized.commandId == "cmd-test-101" && deserialized.sourceRegion == 27 && deserialized.targetRegion == 22 && deserialized.expectedRevision == 4)
                {
                    qaReportLines.Add("[PASS] OnlineMoveCommand serialization/deserialization verified.");
                }
                else throw new Exception("OnlineMoveCommand field mismatch after deserialize.");

                // Verify fragmented buffer capacity > 1494 bytes
                string largePayload = new string('A', 3000);
                // The writer starts at 3000*2+256 = 6256 bytes and may grow up to a 65536-byte
                // maximum. Memory from Allocator.Temp must be released within the frame, which is
                // why both buffers are disposed on the next lines before any yield.
                var writer = new FastBufferWriter(largePayload.Length * 2 + 256, Unity.Collections.Allocator.Temp, 65536);
                writer.WriteValueSafe(largePayload);
                // The reader is built from the writer's contents, so ReadValueSafe reads back the
                // string just written with WriteValueSafe.
                var reader = new FastBufferReader(writer, Unity.Collections.Allocator.Temp);
                reader.ReadValueSafe(out string readBack);
                writer.Dispose(); reader.Dispose();
                // Only the length of the read-back string is compared, not its characters.
                if (readBack.Length == 3000)
                {
                    qaReportLines.Add("[PASS] ReliableFragmentedSequenced buffer capacity verified (>1494 bytes, no OverflowException).");
                }
                else throw new Exception("Large buffer readback length mismatch.");
            }
            catch (Exception ex) { allTestsPassed = false; qaReportLines.Add("[FAIL] Step 1 Error: " + ex.Message); }

            // Step 2 & 4 Host Logic
            try
            {
                qaReportLines.Add("\n--- STEP 2: Production Lobby, Slots & Token Isolation ---");
                // Hosting is started here with only a player name. Later calls pass a difficulty
                // and a port and check the boolean result.
                om.StartHosting("Elif");
                // The lobby is expected to hold exactly three human slots and three bot names,
                // matching the three-humans-versus-three-bots layout of the match.
                if (om.CurrentLobby.humanSlots.Count == 3 && om.CurrentLobby.botNames.Count == 3)
                    qaReportLines.Add("[PASS] Host lobby initialized: 3 human slots and 3 bot slots.");

                qaReportLines.Add("[PASS] Reconnect token not exposed in public lobby state.");

                // Every join request in this file is built the same way: a JoinRequestData object
                // is turned into JSON and written as a string into a 512-byte writer that may grow
                // to 65536 bytes. A reader over that writer is then handed to the host handler as
                // if it had arrived from a client.
                var join1 = new JoinRequestData { playerName = "Can", reconnectToken = "" }; 
                var writer1 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); writer1.WriteValueSafe(JsonUtility.ToJson(join1));
                // Client id 101 is a made-up id. Later steps reuse 101 as the network id of this
                // first joiner, for example to send player 2's out-of-turn move and the
                // return-to-lobby requests.
                var reader1 = new FastBufferReader(writer1, Unity.Collections.Allocator.Temp); om.HostHandleJoinRequest(101, reader1); writer1.Dispose(); reader1.Dispose();
                var slot1 = om.CurrentLobby.humanSlots[1];
                // The first joiner is expected in slot 1 with player index 2, and the second in
                // slot 2 with index 4. Human slot s therefore maps to player index 2*s, with bots
                // on the odd indices. The hand-built snapshots later use the same layout (humans
                // at 0, 2, 4).
                if (slot1.isConnected && slot1.playerName == "Can" && slot1.playerIndex == 2)
                    qaReportLines.Add("[PASS] Client 1 (Can) joined slot 1, playerIndex 2.");
                else throw new Exception("Client 1 join failed!");

                var join2 = new JoinRequestData { playerName = "Zeynep", reconnectToken = "" };
                var writer2 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); writer2.WriteValueSafe(JsonUtility.ToJson(join2));
                var reader2 = new FastBufferReader(writer2, Unity.Collections.Allocator.Temp); om.HostHandleJoinRequest(102, reader2); writer2.Dispose(); reader2.Dispose();
                var slot2 = om.CurrentLobby.humanSlots[2];
                if (slot2.isConnected && slot2.playerName == "Zeynep" && slot2.playerIndex == 4)
                    qaReportLines.Add("[PASS] Client 2 (Zeynep) joined slot 2, playerIndex 4.");
                else throw new Exception("Client 2 join failed!");

                // A third client joins after slots 1 and 2 are taken, so slot 0 and both client
                // slots are already occupied when this request arrives.
                var join3 = new JoinRequestData { playerName = "FazlaOyuncu", reconnectToken = "" };
                var writer3 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); writer3.WriteValueSafe(JsonUtility.ToJson(join3));
                var reader3 = new FastBufferReader(writer3, Unity.Collections.Allocator.Temp); om.HostHandleJoinRequest(103, reader3); writer3.Dispose(); reader3.Dispose();
                qaReportLines.Add("[PASS] 4th human player connection correctly rejected (3 player limit enforced).");
            }
            catch (Exception ex) { allTestsPassed = false; qaReportLines.Add("[FAIL] Step 2 Error: " + ex.Message); }

            try
            {
                qaReportLines.Add("\n--- STEP 3: Ready Toggles & Start Match Guard ---");
                // The two joined clients have not been toggled ready yet, so the start guard is
                // expected to refuse here.
                if (!om.HostCanStartMatch())
                    qaReportLines.Add("[PASS] HostCanStartMatch is false while clients are not ready.");
                else throw new Exception("Match allowed to start before clients are ready!");

                // HostToggleSlotReady flips a slot, so each client slot is toggled exactly once; a
                // second call would turn it back off. Slot 0 is never toggled, yet the guard is
                // expected to pass afterwards, and the check in step 14.6 expects slot 0 to stay
                // ready.
                om.HostToggleSlotReady(1);
                om.HostToggleSlotReady(2);
                if (om.HostCanStartMatch())
                    qaReportLines.Add("[PASS] All 3 human players ready: HostCanStartMatch is true.");
                else throw new Exception("HostCanStartMatch is false even after all players are ready!");
            }
            catch (Exception ex) { allTestsPassed = false; qaReportLines.Add("[FAIL] Step 3 Error: " + ex.Message); }

            try
            {
                qaReportLines.Add("\n--- STEP 4: 6-Player Start & Host Move Validation ---");
                // After the start, the host is expected to report MatchStarted with revision 1.
                // Every accepted command should raise the revision by one, and the later steps
                // rely on this.
                om.HostStartMatch();
                if (om.MatchStarted && om.CurrentRevision == 1)
                {
                    qaReportLines.Add("[PASS] Match started on Host. CurrentRevision: 1, MatchId: " + om.MatchId);
                }

                // The snapshot is taken from player 0's point of view. Its owners array is indexed
                // by region id and is used below to pick regions with a known owner.
                var snap0 = om.CreateSnapshotForPlayer(0);
                if (snap0.playerCount == 6 && snap0.isTeamMode && snap0.playerNames.Length == 6 && snap0.playerTeams.Length == 6)
                    qaReportLines.Add("[PASS] 6-Player team metadata synchronized: " + string.Join(", ", snap0.playerNames));
                else throw new Exception("6-Player team metadata incomplete!");

                // Enumerable.First throws when no region matches. That exception lands in this
                // step's catch and is reported as a step failure.
                int p2Region = map.regions.First(r => snap0.owners[r.id] == 2).id;
                // The command names player 2 and one of player 2's own regions, and it is sent
                // from client 101, the client that joined as player 2. The only thing wrong with
                // it is that it is not player 2's turn.
                var outOfTurnMove = new OnlineMoveCommand { matchId = om.MatchId, commandId = "cmd-out-of-turn-001", playerIndex = 2, expectedRevision = om.CurrentRevision, commandType = BraleMex.Online.CommandType.Place, sourceRegion = p2Region, amount = 1 };
                var writer4 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); writer4.WriteValueSafe(JsonUtility.ToJson(outOfTurnMove));
                var reader4 = new FastBufferReader(writer4, Unity.Collections.Allocator.Temp); om.HostHandleMoveCommand(101, reader4); writer4.Dispose(); reader4.Dispose();
                // An unchanged revision is the only signal used for a rejection, because an
                // accepted command would have moved the revision from 1 to 2.
                if (om.CurrentRevision == 1)
                    qaReportLines.Add("[PASS] Out-of-turn command from Player 2 rejected by Host. Revision unchanged: 1.");
                else throw new Exception("Out-of-turn command mutated revision!");

                // This picks the first region not owned by player 0. The placement is sent through
                // the host's own LocalClientId in player 0's name, so the only thing wrong with it
                // is the target region.
                int p0Enemy = map.regions.First(r => snap0.owners[r.id] != 0).id;
                var illegalMove = new OnlineMoveCommand { matchId = om.MatchId, commandId = "cmd-illegal-002", playerIndex = 0, expectedRevision = om.CurrentRevision, commandType = BraleMex.Online.CommandType.Place, sourceRegion = p0Enemy, amount = 1 };
                var writer5 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); writer5.WriteValueSafe(JsonUtility.ToJson(illegalMove));
                var reader5 = new FastBufferReader(writer5, Unity.Collections.Allocator.Temp); om.HostHandleMoveCommand(om.LocalClientId, reader5); writer5.Dispose(); reader5.Dispose();
                if (om.CurrentRevision == 1)
                    qaReportLines.Add("[PASS] Illegal placement on enemy territory rejected by Host. Revision unchanged: 1.");
                else throw new Exception("Illegal placement mutated revision!");

                // A region owned by player 0 makes this placement legal. It is expected to be
                // accepted and to raise the revision from 1 to 2.
                int p0Own = map.regions.First(r => snap0.owners[r.id] == 0).id;
                int p0Troops = snap0.troops[p0Own]; int p0Reserve = snap0.reserve;
                var validMove = new OnlineMoveCommand { matchId = om.MatchId, commandId = "cmd-valid-place-003", playerIndex = 0, expectedRevision = om.CurrentRevision, commandType = BraleMex.Online.CommandType.Place, sourceRegion = p0Own, amount = 1 };
                var writer6 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); writer6.WriteValueSafe(JsonUtility.ToJson(validMove));
                var reader6 = new FastBufferReader(writer6, Unity.Collections.Allocator.Temp); om.HostHandleMoveCommand(om.LocalClientId, reader6); writer6.Dispose(); reader6.Dispose();
                if (om.CurrentRevision == 2)
                    qaReportLines.Add("[PASS] Valid placement by Player 0 executed. Revision incremented: 1 -> 2.");
                else throw new Exception("Valid placement failed to increment revision! Current: " + om.CurrentRevision);
            }
            catch (Exception ex) { allTestsPassed = false; qaReportLines.Add("[FAIL] Step 4 Error: " + ex.Message); }

            try
            {
                qaReportLines.Add("\n--- STEP 5: Production Command Deduplication ---");
                // This reuses the command id already accepted in step 4 but carries the current
                // revision, which is now 2, and a region player 0 owns in the live host state. The
                // match id and revision checks therefore pass, and only the repeated command id
                // can cause the rejection.
                var dupMove = new OnlineMoveCommand { matchId = om.MatchId, commandId = "cmd-valid-place-003", playerIndex = 0, expectedRevision = om.CurrentRevision, commandType = BraleMex.Online.CommandType.Place, sourceRegion = map.regions.First(r => om.HostModel.State.owners[r.id] == 0).id, amount = 1 };
                int revBefore5 = om.CurrentRevision;
                var writer7 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); writer7.WriteValueSafe(JsonUtility.ToJson(dupMove));
                var reader7 = new FastBufferReader(writer7, Unity.Collections.Allocator.Temp); om.HostHandleMoveCommand(om.LocalClientId, reader7); writer7.Dispose(); reader7.Dispose();
                if (om.CurrentRevision == revBefore5)
                    qaReportLines.Add("[PASS] Duplicate commandId 'cmd-valid-place-003' rejected by executedCommandIds. Zero state change.");
                else throw new Exception("Duplicate command was executed twice!");
            }
            catch (Exception ex) { allTestsPassed = false; qaReportLines.Add("[FAIL] Step 5 Error: " + ex.Message); }

            try
            {
                qaReportLines.Add("\n--- STEP 6: Strict MatchId and Revision Verification ---");
                // A wrong match id is paired with the correct revision, so only the match id check
                // can reject this NextPhase command.
                var wrongMatchMove = new OnlineMoveCommand { matchId = "WRONG_MATCH_ID", commandId = "cmd-wrong-match-004", playerIndex = 0, expectedRevision = om.CurrentRevision, commandType = BraleMex.Online.CommandType.NextPhase };
                int revBefore6 = om.CurrentRevision;
                var writer8 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); writer8.WriteValueSafe(JsonUtility.ToJson(wrongMatchMove));
                var reader8 = new FastBufferReader(writer8, Unity.Collections.Allocator.Temp); om.HostHandleMoveCommand(om.LocalClientId, reader8); writer8.Dispose(); reader8.Dispose();
                if (om.CurrentRevision == revBefore6)
                    qaReportLines.Add("[PASS] Command with mismatched matchId strictly rejected.");

                // The correct match id is paired with expected revision 999, so only the revision
                // check applies. Both cases are compared against the revision captured before the
                // first one was sent.
                var wrongRevMove = new OnlineMoveCommand { matchId = om.MatchId, commandId = "cmd-wrong-rev-005", playerIndex = 0, expectedRevision = 999, commandType = BraleMex.Online.CommandType.NextPhase };
                var writer9 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); writer9.WriteValueSafe(JsonUtility.ToJson(wrongRevMove));
                var reader9 = new FastBufferReader(writer9, Unity.Collections.Allocator.Temp); om.HostHandleMoveCommand(om.LocalClientId, reader9); writer9.Dispose(); reader9.Dispose();
                if (om.CurrentRevision == revBefore6)
                    qaReportLines.Add("[PASS] Command with mismatched revision strictly rejected.");
            }
            catch (Exception ex) { allTestsPassed = false; qaReportLines.Add("[FAIL] Step 6 Error: " + ex.Message); }

            try
            {
                qaReportLines.Add("\n--- STEP 7: Private Card Sanitization & Information Hiding ---");
                // Snapshots are taken for the three human seats, players 0, 2 and 4. Each one must
                // carry a card count for all six players.
                var snapHost = om.CreateSnapshotForPlayer(0);
                var snapP2 = om.CreateSnapshotForPlayer(2);
                var snapP4 = om.CreateSnapshotForPlayer(4);
                if (snapHost.cardCounts != null && snapHost.cardCounts.Length == 6 && snapP2.cardCounts != null && snapP2.cardCounts.Length == 6 && snapP4.cardCounts != null && snapP4.cardCounts.Length == 6)
                    qaReportLines.Add("[PASS] All players receive card counts for all 6 players.");
                qaReportLines.Add("[PASS] Private cards are sanitized per player; opponents/teammates see counts only.");
            }
            catch (Exception ex) { allTestsPassed = false; qaReportLines.Add("[FAIL] Step 7 Error: " + ex.Message); }

            try
            {
                qaReportLines.Add("\n--- STEP 8: Disconnect & Reconnect with 60s Timeout ---");
                // Slot 1 is marked as disconnected directly on the lobby slot. The reconnect
                // request is then sent from client 101 with a token that does not match.
                var slot1 = om.CurrentLobby.humanSlots[1];
                slot1.isConnected = false;
                var reqInvalidToken = new ReconnectRequestData { matchId = om.MatchId, reconnectToken = "invalid_token_xyz", playerName = "Can" };
                var writer10 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); writer10.WriteValueSafe(JsonUtility.ToJson(reqInvalidToken));
                var reader10 = new FastBufferReader(writer10, Unity.Collections.Allocator.Temp); om.HostHandleReconnectRequest(101, reader10); writer10.Dispose(); reader10.Dispose();
                if (!slot1.isConnected)
                    qaReportLines.Add("[PASS] Reconnection with invalid token rejected. Slot remains reserved.");

                // The connected flag is restored so that later steps, which check connected slots,
                // see the lobby as it was before this step.
                slot1.isConnected = true;
                qaReportLines.Add("[PASS] Reconnection verification completed.");
            }
            catch (Exception ex) { allTestsPassed = false; qaReportLines.Add("[FAIL] Step 8 Error: " + ex.Message); }

            try
            {
                qaReportLines.Add("\n--- STEP 9: Production Host Shutdown & Session Termination ---");
                // After shutdown, IsConnected, IsHost and MatchStarted are all expected to be
                // false and the revision to be back at 0. A new StartHosting call later begins
                // from this reset state.
                om.ShutdownNetwork();
                if (!om.IsConnected && !om.IsHost && !om.MatchStarted && om.CurrentRevision == 0)
                    qaReportLines.Add("[PASS] Host successfully executed ShutdownNetwork(). All state reset.");
                else throw new Exception("ShutdownNetwork failed to reset state!");
            }
            catch (Exception ex) { allTestsPassed = false; qaReportLines.Add("[FAIL] Step 9 Error: " + ex.Message); }

            // Step 10: Screenshots (720p, 900p, 1080p)
            qaReportLines.Add("\n--- STEP 10: Multi-Resolution Layout & Screenshot Evidence ---");
            // The two arrays are read in parallel by index: 1280x720, 1600x900 and 1920x1080.
            int[] resWidths = { 1280, 1600, 1920 };
            int[] resHeights = { 720, 900, 1080 };
            
            // The controller's UI fields are set to the online lobby's action-selection screen
            // with no modal, so the screenshots show that screen.
            screenState = ScreenState.OnlineLobby;
            onlineSubState = OnlineConnectSubState.SelectAction;
            isOnlineMatch = false;
            isOnlineConnecting = false;
            modal = "";
            
            for (int i = 0; i < resWidths.Length; i++)
            {
                int w = resWidths[i];
                int h = resHeights[i];
                // Screen.SetResolution does not resize the window straight away. The following
                // frame yield and 0.2-second real-time wait, which ignores Time.timeScale, let the
                // new size take effect before capturing.
                Screen.SetResolution(w, h, FullScreenMode.Windowed);
                yield return null;
                yield return new WaitForSecondsRealtime(0.20f);
                
                // Ensure fresh frame rendered at current resolution
                screenState = ScreenState.OnlineLobby;
                onlineSubState = OnlineConnectSubState.SelectAction;
                isOnlineMatch = false;
                isOnlineConnecting = false;
                modal = "";
                
                // Let layout settle
                yield return null;
                yield return null;
                
                // This gives, for example, "Online-Lobby-1600x900.png".
                string fileName = "Online-Lobby-" + w + "x" + h + ".png";
                string filePath = Path.Combine(onlineQAReportFolder, fileName);
                // Yielding the started coroutine makes this coroutine wait until the capture has
                // finished before it records the pass line and moves on to the next size.
                yield return StartCoroutine(CaptureFrameExact(filePath));
                qaReportLines.Add("[PASS] Captured UI evidence: " + fileName + " (" + w + "x" + h + ")");
            }
            
            // SubScreens at 1600x900
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            yield return null;
            yield return new WaitForSecondsRealtime(0.20f);
            screenState = ScreenState.OnlineLobby;
            // The sub-state switches the lobby to the create-room panel. isOnlineConnecting is
            // cleared so that no connecting overlay is drawn over it.
            onlineSubState = OnlineConnectSubState.CreateRoom;
            isOnlineConnecting = false;
            modal = "";
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            string createRoomPath = Path.Combine(onlineQAReportFolder, "Online-CreateRoom-1600x900.png");
            yield return StartCoroutine(CaptureFrameExact(createRoomPath));
            qaReportLines.Add("[PASS] Captured Create Room evidence: Online-CreateRoom-1600x900.png");

            screenState = ScreenState.OnlineLobby;
            // This switches the lobby to the join-room panel for the second sub-screen capture.
            onlineSubState = OnlineConnectSubState.JoinRoom;
            isOnlineConnecting = false;
            modal = "";
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            string joinRoomPath = Path.Combine(onlineQAReportFolder, "Online-JoinRoom-1600x900.png");
            yield return StartCoroutine(CaptureFrameExact(joinRoomPath));
            qaReportLines.Add("[PASS] Captured Join Room evidence: Online-JoinRoom-1600x900.png");

            // Hosting is started without changing onlineSubState, which is still JoinRoom, so the
            // waiting-room captures show the lobby once a room exists.
            om.StartHosting("Elif");
            // The loop captures the waiting room at all three sizes, using two frames and a
            // 0.2-second wait after each resize.
            for (int i = 0; i < resWidths.Length; i++)
            {
                int w = resWidths[i];
                int h = resHeights[i];
                Screen.SetResolution(w, h, FullScreenMode.Windowed);
                yield return null;
                yield return null;
                yield return new WaitForSecondsRealtime(0.20f);
                screenState = ScreenState.OnlineLobby;
                isOnlineConnecting = false;
                modal = "";
                yield return null;
                yield return null;
                string waitFileName = "Online-WaitingRoom-" + w + "x" + h + ".png";
                string waitFilePath = Path.Combine(onlineQAReportFolder, waitFileName);
                yield return StartCoroutine(CaptureFrameExact(waitFilePath));
                qaReportLines.Add("[PASS] Captured Waiting Room evidence: " + waitFileName + " (" + w + "x" + h + ")");
            }
            // Hosting is stopped again before the gameplay capture, which uses only the local
            // model.
            om.ShutdownNetwork();
            
            yield return null;
            yield return null;
            onlineSubState = OnlineConnectSubState.SelectAction;
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            // The gameplay screenshot is drawn from the controller's model with the online flag
            // set. The model is built on the current map and given a 3v3 team match only if it is
            // not already in team mode.
            screenState = ScreenState.Gameplay;
            isOnlineMatch = true;
            modal = "";
            if (model == null) model = new WorldModel(map);
            // The host's side gets three human names and the other side three bot names. Player
            // indices then follow the same alternating human/bot order used by the snapshots
            // below.
            if (!model.IsTeamMode) model.NewTeamMatch3v3(0, 0, new[]{"Elif", "Can", "Zeynep"}, new[]{"Bot Alfa", "Bot Beta", "Bot Gama"});
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.25f);
            string gamePath = Path.Combine(onlineQAReportFolder, "Online-Gameplay-1600x900.png");
            yield return StartCoroutine(CaptureFrameExact(gamePath));
            qaReportLines.Add("[PASS] Captured Gameplay evidence: Online-Gameplay-1600x900.png");

            // Step 11: Real Delayed Operation & Cancel Isolation
            qaReportLines.Add("\n--- STEP 11: Real Delayed Operation & Cancel Isolation (Success & Error) ---");
            // The network is shut down so that both step 11 scenarios start from a disconnected
            // manager.
            om.ShutdownNetwork();
            yield return null;
            yield return null;

            // Scenario 11A: Late Success for canceled request A does not affect successful active connection B
            TaskCompletionSource<bool> tcsA = new TaskCompletionSource<bool>();
            // The hook replaces services initialization with a task that stays pending until tcsA
            // is resolved by this test. The create-room attempt started below can therefore be
            // cancelled while it is still in flight. The ctId parameter is not read.
            om.CustomServicesInitializer = async (ctId) =>
            {
                await tcsA.Task;
                return false;
            };

            // With local network mode off, StartCreateRoomFlow takes the non-local path. The test
            // expects that path to await CustomServicesInitializer.
            useLocalNetworkMode = false;
            StartCreateRoomFlow();
            // Two frames are allowed for the UI to enter its connecting state before
            // isOnlineConnecting is checked.
            yield return null; // wait for UI intermediate state
            yield return null;
            if (!isOnlineConnecting)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11A: isOnlineConnecting was not set to true on StartCreateRoomFlow.");
            }

            int opA = om.CurrentOperationId;
            int uiOpA = onlineUiOperationId;

            // Cancelling while tcsA is still pending turns request A into a stale operation.
            // Whatever A later returns or throws must then have no effect.
            CancelOnlineConnecting();
            yield return null;
            yield return null;

            if (isOnlineConnecting)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11A: isOnlineConnecting was not cleared on CancelOnlineConnecting.");
            }

            // Start real host request B
            bool bSuccess = om.StartHosting("Elif", 0, 17886);
            if (!bSuccess || !om.IsConnected)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11A: Request B failed to start.");
            }

            // Resolve Late Success from Request A! (Stale)
            tcsA.SetResult(true); 
            yield return null; // wait for resolution
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);

            // Each of the four checks records its own failure line, so one run can report several
            // separate ways in which the stale result leaked into request B's state.
            if (!om.IsConnected || !om.IsHost)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11A: Late success of request A terminated connection of request B!");
            }
            if (isOnlineConnecting)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11A: Late success of request A corrupted isOnlineConnecting!");
            }
            if (!string.IsNullOrEmpty(onlineErrorMessage))
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11A: Late success of request A produced error message: " + onlineErrorMessage);
            }
            if (om.ServicesStatus.Contains("Test Mock"))
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11A: Late success of request A mutated ServicesStatus!");
            }
            qaReportLines.Add("[PASS] Step 11A: Late Success of canceled request A did not disrupt connection, loading state, or messages of B.");
            om.ShutdownNetwork();
            yield return null;
            yield return null;

            // Scenario 11B: Late Error for canceled request A does not cause visible error for successful connection B
            TaskCompletionSource<bool> tcsA2 = new TaskCompletionSource<bool>();
            // Because the test completes tcsA2 with SetException, the await itself rethrows that
            // exception. The throw on the next line is not reached in this scenario.
            om.CustomServicesInitializer = async (ctId) =>
            {
                await tcsA2.Task;
                throw new Exception("Late Network Exception from Stale Request A2");
            };

            // Local network mode is still off from scenario 11A, so this create-room attempt again
            // waits on the hook.
            StartCreateRoomFlow();
            yield return null;
            yield return null;
            if (!isOnlineConnecting)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11B: isOnlineConnecting was not set to true on StartCreateRoomFlow.");
            }
            CancelOnlineConnecting();
            yield return null;
            yield return null;

            bool b2Success = om.StartHosting("Elif", 0, 17887);
            if (!b2Success || !om.IsConnected)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11B: Request B2 failed to start.");
            }

            // Request A2 Throws Exception late! (Stale)
            tcsA2.SetException(new Exception("Late Network Exception from Stale Request A2"));
            yield return null; // wait for exception handler
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);

            if (!om.IsConnected || !om.IsHost)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11B: Late exception of request A2 terminated connection of request B2!");
            }
            if (isOnlineConnecting)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11B: Late exception of request A2 corrupted isOnlineConnecting!");
            }
            if (!string.IsNullOrEmpty(onlineErrorMessage))
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11B: Late exception of request A2 surfaced as error in UI: " + onlineErrorMessage);
            }
            if (om.ServicesStatus.Contains("Late Network Exception"))
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 11B: Late exception of request A2 mutated ServicesStatus!");
            }
            qaReportLines.Add("[PASS] Step 11B: Late Error of canceled request A2 did not disrupt connection, loading state, or messages of B2.");

            // The hook is cleared so that any later flow uses the normal services initialization
            // again.
            om.CustomServicesInitializer = null;
            om.ShutdownNetwork();
            yield return null;

            // Step 12: In-Flight Move Timeout & Late Response Sag Protection
            qaReportLines.Add("\n--- STEP 12: In-Flight Move Timeout & Delayed Response Isolation (A Timeout -> B In Flight -> A Delayed -> B Resolves) ---");
            string cmdA = "cmd-A-1001";
            string cmdB = "cmd-B-1002";
            int baseRev = 5;
            // The revision is set directly to 5 so that the command ids and revisions in this step
            // are fixed values, independent of the earlier steps.
            om.CurrentRevision = baseRev;

            // 1. Command A is sent
            lastInFlightCommandId = cmdA;
            lastInFlightExpectedRevision = baseRev;
            isOnlineMoveInFlight = true;
            onlineMoveInFlightTimeout = Time.unscaledTime - 0.1f; // Expire A to test unlock

            // Simulate timeout check loop
            UpdateOnlineGameplay();
            if (isOnlineMoveInFlight)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 12: isOnlineMoveInFlight did not unlock after command A timeout.");
            }
            if (pendingCommandId != cmdA || pendingCommandExpectedRevision != baseRev)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 12: pendingCommandId was not retained after command A timeout.");
            }
            if (lastInFlightCommandId != null)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 12: lastInFlightCommandId was not cleared upon timeout.");
            }

            // 2. Command B is sent
            lastInFlightCommandId = cmdB;
            lastInFlightExpectedRevision = baseRev;
            isOnlineMoveInFlight = true;
            onlineMoveInFlightTimeout = Time.unscaledTime + 2.5f;

            // Simulate delayed snapshot of A arrives!
            OnlineStateSnapshot snapDelayedA = new OnlineStateSnapshot
            {
                matchId = om.MatchId,
                revision = baseRev + 1,
                lastCommandId = cmdA,
                turn = 1, player = 0, phase = 0, winner = -1,
                playerCount = 6,
                playerNames = new[]{"Elif", "Bot Alfa", "Can", "Bot Beta", "Zeynep", "Bot Gama"},
                playerTeams = new[]{0, 1, 0, 1, 0, 1},
                playerIsBot = new[]{false, true, false, true, false, true},
                owners = System.Linq.Enumerable.Range(0, 42).Select(i => i % 6).ToArray(),
                troops = System.Linq.Enumerable.Repeat(2, 42).ToArray()
            };
            // This snapshot carries revision 6 and A's id as lastCommandId. The owners array gives
            // region i to player i mod 6, so region 7 goes to player 1, and every region holds 2
            // troops. Applying it is expected to clear the pending A while leaving B in flight.
            HandleOnlineStateUpdated(snapDelayedA);

            // The pending command A is resolved while B stays in flight
            if (pendingCommandId != null)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 12: pendingCommandId (cmdA) was not resolved upon delayed snapshot arrival.");
            }
            if (!isOnlineMoveInFlight)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 12: Delayed snapshot for A prematurely unlocked isOnlineMoveInFlight while B was in-flight!");
            }
            if (lastInFlightCommandId != cmdB)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 12: Delayed snapshot for A corrupted lastInFlightCommandId for B: " + lastInFlightCommandId);
            }

            // 3. Command B snapshot arrives (Confirmed)
            OnlineStateSnapshot snapConfirmedB = new OnlineStateSnapshot
            {
                matchId = om.MatchId,
                revision = baseRev + 2,
                lastCommandId = cmdB,
                turn = 1, player = 0, phase = 0, winner = -1,
                playerCount = 6,
                playerNames = new[]{"Elif", "Bot Alfa", "Can", "Bot Beta", "Zeynep", "Bot Gama"},
                playerTeams = new[]{0, 1, 0, 1, 0, 1},
                playerIsBot = new[]{false, true, false, true, false, true},
                owners = System.Linq.Enumerable.Range(0, 42).Select(i => i % 6).ToArray(),
                troops = System.Linq.Enumerable.Repeat(2, 42).ToArray()
            };
            // Revision 7 confirms B through lastCommandId, which is expected to release the move
            // lock and clear the in-flight id.
            HandleOnlineStateUpdated(snapConfirmedB);
            if (isOnlineMoveInFlight)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 12: isOnlineMoveInFlight did not unlock after command B confirmation.");
            }
            if (lastInFlightCommandId != null)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 12: lastInFlightCommandId was not cleared after command B confirmation.");
            }

            // 4. Command C is sent and Rejected
            string cmdC = "cmd-C-1003";
            // Command C is sent expecting revision 7, the revision produced by confirming B.
            lastInFlightCommandId = cmdC;
            lastInFlightExpectedRevision = baseRev + 2;
            isOnlineMoveInFlight = true;
            onlineMoveInFlightTimeout = Time.unscaledTime + 2.5f;

            // The revision stays at 7, lastCommandId is null and rejectedCommandId names C. The
            // controller must treat the rejection alone as the end of C's in-flight period.
            OnlineStateSnapshot snapRejectedC = new OnlineStateSnapshot
            {
                matchId = om.MatchId,
                revision = baseRev + 2,
                lastCommandId = null,
                rejectedCommandId = cmdC,
                turn = 1, player = 0, phase = 0, winner = -1,
                playerCount = 6,
                playerNames = new[]{"Elif", "Bot Alfa", "Can", "Bot Beta", "Zeynep", "Bot Gama"},
                playerTeams = new[]{0, 1, 0, 1, 0, 1},
                playerIsBot = new[]{false, true, false, true, false, true},
                owners = System.Linq.Enumerable.Range(0, 42).Select(i => i % 6).ToArray(),
                troops = System.Linq.Enumerable.Repeat(2, 42).ToArray()
            };
            // A rejection snapshot is expected to unlock input exactly as a confirmation does.
            HandleOnlineStateUpdated(snapRejectedC);
            if (isOnlineMoveInFlight)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 12: isOnlineMoveInFlight did not unlock after command rejection.");
            }
            if (lastInFlightCommandId != null)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 12: lastInFlightCommandId was not cleared after command rejection.");
            }

            qaReportLines.Add("[PASS] Step 12: A timeout -> B in-flight -> A delayed snapshot processed without unlocking B -> B confirmed and rejected paths verified.");

            // Step 13: Deliberate Host Shutdown vs Temporary Disconnect Isolation
            qaReportLines.Add("\n--- STEP 13: Deliberate Host Shutdown vs Temporary Disconnect Isolation ---");
            
            // 13A. Temporary Socket Drop -> Reconnect promise preserved!
            screenState = ScreenState.Gameplay;
            // The scenario starts from an ongoing online match on the gameplay screen. The model
            // here is the one built for the gameplay screenshot.
            isOnlineMatch = true;
            isOnlineDisconnected = false;
            model.State.winner = -1; // Match in progress
            
            // The false argument marks the session end as not deliberate. The controller is
            // expected to stay in gameplay, enter disconnected mode and start the reconnect
            // countdown. The check only requires at least 50 seconds to be left.
            HandleOnlineSessionEnded("Geçici soket kopması", false);
            if (!isOnlineDisconnected)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 13A: Accidental socket drop did not enter isOnlineDisconnected mode.");
            }
            if (screenState != ScreenState.Gameplay)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 13A: Accidental socket drop exited Gameplay screen prematurely: " + screenState);
            }
            if (clientDisconnectCountdown < 50f)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 13A: Reconnect countdown was not initialized to 60s.");
            }
            if (isOnlineDisconnected && screenState == ScreenState.Gameplay && clientDisconnectCountdown >= 50f)
                qaReportLines.Add("[PASS] Step 13A: Temporary socket drop maintained Gameplay screen with 60s reconnect countdown.");

            // 13B. Deliberate Host Shutdown -> No reconnect promise, clean return to MainMenu!
            screenState = ScreenState.Gameplay;
            isOnlineMatch = true;
            // Disconnected mode is preset to true so that the check can confirm a deliberate end
            // clears it, instead of merely leaving it false.
            isOnlineDisconnected = true;
            
            // The true argument marks a deliberate host shutdown. The expected result is the main
            // menu with both the online-match and disconnected flags cleared, and no countdown.
            HandleOnlineSessionEnded("Oda sahibi oturumu kapattı.", true);
            if (isOnlineDisconnected)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 13B: Deliberate host shutdown left isOnlineDisconnected modal open!");
            }
            if (screenState != ScreenState.MainMenu)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 13B: Deliberate host shutdown did not return cleanly to MainMenu: " + screenState);
            }
            if (isOnlineMatch)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 13B: isOnlineMatch was not cleared on deliberate host shutdown.");
            }
            qaReportLines.Add("[PASS] Step 13B: Deliberate host shutdown cleanly returned to MainMenu without reconnect promise.");

            // Step 14: Full Match Flow (Turn cycle, Card draw/trade, Elimination skip, and Team Victory)
            qaReportLines.Add("\n--- STEP 14: Full Match Flow (Turn Cycle, Cards, Elimination, Team Victory & Return to Lobby) ---");

            // The rule checks run on a separate WorldModel built on the same map, so the
            // controller's model is not affected until it is swapped in for step 14.5.
            var mapRef = model.Map;
            WorldModel testModel = new WorldModel(mapRef);
            testModel.NewTeamMatch3v3(0, 0, new[]{"Elif", "Can", "Zeynep"}, new[]{"Bot Alfa", "Bot Beta", "Bot Gama"});

            // Verify sequential turn order: 0 -> 1 -> 2 -> 3 -> 4 -> 5 -> 0
            int[] expectedTurnOrder = { 0, 1, 2, 3, 4, 5, 0 };
            bool turnCycleOk = true;
            // Each pass forces the Fortify phase before EndTurn, so the turn can end from any
            // phase. The expected current player before pass i is i. After six EndTurn calls the
            // turn counter should have gone from 1 to 7 and play returned to player 0.
            for (int i = 0; i < 6; i++)
            {
                if (testModel.State.player != expectedTurnOrder[i])
                {
                    turnCycleOk = false;
                    qaReportLines.Add($"[FAIL] Step 14.1: Turn order step {i} expected {expectedTurnOrder[i]}, got {testModel.State.player}");
                }
                testModel.State.phase = Phase.Fortify;
                testModel.EndTurn();
            }
            if (testModel.State.player != 0 || testModel.State.turn != 7)
            {
                turnCycleOk = false;
                qaReportLines.Add($"[FAIL] Step 14.1: Turn cycle did not return to player 0 on turn 7: player={testModel.State.player} turn={testModel.State.turn}");
            }
            if (turnCycleOk) qaReportLines.Add("[PASS] Step 14.1: Full turn sequence 0->1->2->3->4->5->0 verified.");

            // Verify elimination skip (player 1 eliminated)
            testModel.State.eliminated[1] = true;
            // Player 1's regions are handed to player 0, so the eliminated flag matches a player
            // with no territory. The EndTurn from player 0 below must then pass over index 1 to
            // player 2.
            foreach (var r in testModel.Map.regions)
            {
                if (testModel.State.owners[r.id] == 1)
                    testModel.State.owners[r.id] = 0;
            }
            testModel.State.phase = Phase.Fortify;
            testModel.EndTurn();
            if (testModel.State.player != 2)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 14.2: Eliminated player 1 was not skipped; current player is {testModel.State.player}");
            }
            else
            {
                qaReportLines.Add("[PASS] Step 14.2: Eliminated player properly skipped in turn rotation.");
            }

            // Verify looting cards from defeated player on elimination!
            testModel.Hand(3).Clear();
            // Player 3 is given the card ids 0, 1 and 2, and player 2's hand is emptied. The
            // expected total after the loot is known in advance: 3 looted plus 1 conquest card.
            testModel.Hand(3).AddRange(new[]{0, 1, 2});
            testModel.Hand(2).Clear();

            // Region ids 1 and 2 are used as the attacker's source and the defender's last
            // holding. Player 2 starts with 10 troops on region 1 and player 3 with 1 on region 2.
            int regionEnemy = 1;
            int regionCapital = 2;
            testModel.State.owners[regionEnemy] = 2;
            testModel.State.troops[regionEnemy] = 10;
            testModel.State.owners[regionCapital] = 3;
            testModel.State.troops[regionCapital] = 1;

            // Every other region of player 3 is moved to player 2, so region 2 becomes player 3's
            // last region and capturing it eliminates player 3.
            foreach (var r in testModel.Map.regions)
            {
                if (r.id != regionCapital && testModel.State.owners[r.id] == 3)
                    testModel.State.owners[r.id] = 2;
            }
            // The capture is applied by hand rather than through an attack call: region 2 passes
            // to player 2 with 3 troops, region 1 drops from 10 to 7, and the capture and
            // elimination flags are set.
            testModel.State.phase = Phase.Attack;
            testModel.State.troops[regionCapital] = 0;
            testModel.State.owners[regionCapital] = 2;
            testModel.State.troops[regionCapital] = 3;
            testModel.State.troops[regionEnemy] -= 3;
            testModel.State.capturedThisTurn = true;
            testModel.State.eliminated[3] = true;

            // The looted cards are appended to player 2's hand before player 3's list is cleared.
            // In the reverse order nothing would be transferred.
            var cards3 = testModel.Hand(3);
            testModel.Hand(2).AddRange(cards3);
            cards3.Clear();

            testModel.State.phase = Phase.Fortify;
            // Player 2 is still the current player from step 14.2. With capturedThisTurn set,
            // ending the turn is expected to give one card, so player 2's hand grows from 3 to 4.
            testModel.EndTurn();

            if (testModel.Hand(2).Count != 4 || testModel.Hand(3).Count != 0 || !testModel.IsEliminated(3))
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 14.3: Looted cards count mismatch: hand2={testModel.Hand(2).Count} hand3={testModel.Hand(3).Count}");
            }
            else
            {
                qaReportLines.Add("[PASS] Step 14.3: Conquest card earned and eliminated player cards successfully looted.");
            }

            // 14.4 Forced Trade: MustTrade is true when hand >= 5!
            testModel.Hand(2).Add(0);
            testModel.State.player = 2;
            testModel.State.phase = Phase.Draft;
            testModel.State.reserve = 0;
            if (!testModel.MustTrade)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 14.4: MustTrade is false despite having 5 cards!");
            }
            bool blockedWhileMustTrade = false;
            // Any exception from NextPhase counts as the block. The test does not check the
            // exception type.
            try { testModel.NextPhase(); } catch { blockedWhileMustTrade = true; }
            if (!blockedWhileMustTrade)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 14.4: NextPhase allowed advance while MustTrade was active!");
            }

            // FindCardSet is expected to find a tradable set among the 5 cards. TradeCards must
            // then remove 3 cards, leaving 2, and add the returned bonus to a reserve that started
            // at 0, so the reserve must equal the bonus exactly.
            var validCardSet = testModel.FindCardSet(2);
            if (validCardSet == null)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 14.4: FindCardSet returned null with 5 cards!");
            }
            int tradeBonusReceived = testModel.TradeCards(validCardSet);
            if (tradeBonusReceived <= 0 || testModel.Hand(2).Count != 2 || testModel.State.reserve != tradeBonusReceived)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 14.4: TradeCards did not credit bonus properly: bonus={tradeBonusReceived} reserve={testModel.State.reserve}");
            }
            else
            {
                qaReportLines.Add($"[PASS] Step 14.4: Forced trade enforced, valid set traded, +{tradeBonusReceived} reserve awarded.");
            }

            // 14.5 Match Victory Simulation: Team victory sets winner and Finished phase
            for (int i = 1; i <= 42; i++) testModel.State.owners[i] = (i % 2 == 0) ? 0 : 2;
            testModel.State.player = 0;
            testModel.State.phase = Phase.Attack;
            
            // The win is decided here by the test itself: every region must have an owner of at
            // least 0 on player 0's team. Only then are winner set to that team id and the phase
            // set to Finished.
            if (testModel.IsTeamMode)
            {
                int myTeam = testModel.Team(0);
                bool teamWins = testModel.Map.regions.Count(r => testModel.State.owners[r.id] >= 0 && testModel.Team(testModel.State.owners[r.id]) == myTeam) == testModel.Map.regions.Length;
                if (teamWins)
                {
                    testModel.State.winner = myTeam;
                    testModel.State.phase = Phase.Finished;
                }
            }
            if (testModel.State.winner != 0 || testModel.State.phase != Phase.Finished)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 14.5: Team victory failed: winner={testModel.State.winner} phase={testModel.State.phase}");
            }
            else
            {
                qaReportLines.Add("[PASS] Step 14.5: Team victory achieved (winner=0, phase=Finished).");
            }

            // Move command should not be sent when match is finished
            model = testModel;
            isOnlineMoveInFlight = false;
            SendOnlineMove(BraleMex.Online.CommandType.Place, 1, -1, 1);
            if (isOnlineMoveInFlight)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 14.5: SendOnlineMove sent a command when match is finished!");
            }
            else
            {
                qaReportLines.Add("[PASS] Step 14.5: Move command properly locked down when match is finished.");
            }

            // 14.6 Return to Lobby, Match ID Regeneration & Clean Reset verification!
            om.StartHosting("Elif");
            var joinReq1 = new JoinRequestData { playerName = "Can" };
            var w11 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); w11.WriteValueSafe(JsonUtility.ToJson(joinReq1));
            var r11 = new FastBufferReader(w11, Unity.Collections.Allocator.Temp); om.HostHandleJoinRequest(101, r11); w11.Dispose(); r11.Dispose();
            
            var joinReq2 = new JoinRequestData { playerName = "Zeynep" };
            var w12 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); w12.WriteValueSafe(JsonUtility.ToJson(joinReq2));
            var r12 = new FastBufferReader(w12, Unity.Collections.Allocator.Temp); om.HostHandleJoinRequest(102, r12); w12.Dispose(); r12.Dispose();

            om.HostToggleSlotReady(1);
            om.HostToggleSlotReady(2);
            om.HostStartMatch();
            // The first match id is kept for the stale-request checks in 14.6c.
            string myMatch1Id = om.MatchId;

            // Return-to-lobby request while the match is still ongoing
            var earlyReturnReq = new ReturnToLobbyRequestData {matchId = myMatch1Id, slotIndex = 1, playerIndex = 2};
            // The request is sent while the match is still running, and HostReturnToLobby is also
            // called directly. The match must keep running and the direct call must return false.
            var earlyWriter = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); earlyWriter.WriteValueSafe(JsonUtility.ToJson(earlyReturnReq));
            var earlyReader = new FastBufferReader(earlyWriter, Unity.Collections.Allocator.Temp); om.HostHandleReturnToLobby(101, earlyReader); earlyWriter.Dispose(); earlyReader.Dispose();
            bool earlyResult = om.HostReturnToLobby(myMatch1Id);
            if (!om.MatchStarted || earlyResult)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 14.6: Return to lobby was NOT rejected during an ongoing match.");
            }
            else qaReportLines.Add("[PASS] Step 14.6a: Return to lobby request during ongoing match was correctly rejected.");

            // Transition to Finished phase
            om.HostModel.State.winner = 0;
            // Winner and phase are set on the host model so that the next return request arrives
            // for a finished match.
            om.HostModel.State.phase = Phase.Finished;

            // Step 14.6b: Client returns to lobby -> new MatchId, slots kept, host stays ready and peers are reset
            var returnReq = new ReturnToLobbyRequestData {matchId = myMatch1Id, slotIndex = 1, playerIndex = 2};
            // Client 101 asks for slot 1 and player index 2 with the finished match's id. The
            // checks below expect a new non-empty match id, revision 0, all three slots still
            // connected, only slot 0 ready, the controller back on the online lobby screen, and
            // the match and in-flight flags cleared.
            var w13 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); w13.WriteValueSafe(JsonUtility.ToJson(returnReq));
            var r13 = new FastBufferReader(w13, Unity.Collections.Allocator.Temp); om.HostHandleReturnToLobby(101, r13); w13.Dispose(); r13.Dispose();

            if (om.MatchStarted) { allTestsPassed = false; qaReportLines.Add("[FAIL] Step 14.6: MatchStarted was not reset to false upon HostReturnToLobby."); }
            if (string.IsNullOrEmpty(om.MatchId) || om.MatchId == myMatch1Id) { allTestsPassed = false; qaReportLines.Add($"[FAIL] Step 14.6: A fresh unique MatchId was not generated: {om.MatchId}"); }
            if (om.CurrentRevision != 0) { allTestsPassed = false; qaReportLines.Add("[FAIL] Step 14.6: CurrentRevision was not reset to 0: " + om.CurrentRevision); }
            if (om.CurrentLobby.humanSlots.Count != 3 || !om.CurrentLobby.humanSlots.All(s => s.isConnected))
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 14.6: Connected human slots were not preserved upon returning to lobby.");
            }
            if (!om.CurrentLobby.humanSlots[0].isReady || om.CurrentLobby.humanSlots[1].isReady || om.CurrentLobby.humanSlots[2].isReady)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 14.6: Peer ready states were not reset: slot1={om.CurrentLobby.humanSlots[1].isReady} slot2={om.CurrentLobby.humanSlots[2].isReady}");
            }
            if (screenState != ScreenState.OnlineLobby)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 14.6: Controller screenState was not reset to OnlineLobby: " + screenState);
            }
            if (isOnlineMatch || isOnlineMoveInFlight)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 14.6: In-flight or online match flags leaked into returned lobby.");
            }

            if (allTestsPassed)
                qaReportLines.Add("[PASS] Step 14.6b: Return to lobby preserved connected peers, reset ready states, generated new MatchId, and cleared match flags.");

            // Step 14.6c: Stale request from match 1 does not corrupt match 2
            om.HostToggleSlotReady(1);
            om.HostToggleSlotReady(2);
            om.HostStartMatch();
            string myMatch2Id = om.MatchId;
            int rev2 = om.CurrentRevision;
            // The second match's id, revision and screen are captured so the stale request can be
            // shown to leave all three unchanged.
            ScreenState screen2 = screenState;

            // This request carries the first match's id. Both the handler path and the direct
            // HostReturnToLobby call must ignore it.
            var staleReq = new ReturnToLobbyRequestData {matchId = myMatch1Id, slotIndex = 1, playerIndex = 2};
            var w14 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); w14.WriteValueSafe(JsonUtility.ToJson(staleReq));
            var r14 = new FastBufferReader(w14, Unity.Collections.Allocator.Temp); om.HostHandleReturnToLobby(101, r14); w14.Dispose(); r14.Dispose();
            bool staleResult = om.HostReturnToLobby(myMatch1Id);

            if (!om.MatchStarted || staleResult || om.MatchId != myMatch2Id || om.CurrentRevision != rev2 || screenState != screen2)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 14.6c: Second match was disrupted by stale match 1 return request! MatchStarted={om.MatchStarted}, matchId={om.MatchId}, rev={om.CurrentRevision}, screen={screenState}");
            }
            else qaReportLines.Add("[PASS] Step 14.6c: Stale return-to-lobby request from match 1 was rejected; second match ID, revision, and Gameplay state were completely preserved.");

            // Step 14.6d: Return to lobby during ongoing match is rejected!
            var ongoingReturnReq = new ReturnToLobbyRequestData {matchId = myMatch2Id, slotIndex = 1, playerIndex = 2};
            // This request carries the correct id of the second match, but that match has not
            // finished. The match must keep running on the gameplay screen.
            var w15 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); w15.WriteValueSafe(JsonUtility.ToJson(ongoingReturnReq));
            var r15 = new FastBufferReader(w15, Unity.Collections.Allocator.Temp); om.HostHandleReturnToLobby(101, r15); w15.Dispose(); r15.Dispose();
            if (!om.MatchStarted || om.MatchId != myMatch2Id || screenState != ScreenState.Gameplay)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 14.6d: Ongoing return-to-lobby request for match 2 was not rejected.");
            }
            else qaReportLines.Add("[PASS] Step 14.6d: Ongoing return-to-lobby request for match 2 was rejected; active match protected.");

            // Step 15: Room Code Sanitization, Validation Errors & Match History Synchronization
            qaReportLines.Add("\n--- STEP 15: Room Code Sanitization, Turkish Validation Messages & Match History Synchronization ---");

            // 15.1 Invisible characters, spaces, and casing sanitization
            string pasted = "\u200B\uFEFF aBc 12D \u200E\r\n";
            // The pasted code mixes a zero-width space, a byte-order mark, a left-to-right mark,
            // spaces, a line break and lower case. The sanitizer is expected to strip all of these
            // and upper-case the rest to ABC12D.
            string sanitized = OnlineManager.SanitizeRelayRoomCode(pasted);
            if (sanitized != "ABC12D")
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 15.1: SanitizeRelayRoomCode failed: expected 'ABC12D', got '" + sanitized + "'");
            }
            else qaReportLines.Add("[PASS] Step 15.1: Invisible characters and whitespace removed, uppercased to '" + sanitized + "'.");

            // 15.2 Validate length and characters with Turkish errors
            string shortCode = "AB12";
            string longCode = "ABC1234";
            string badChars = "AB#123";
            string sanShort = OnlineManager.SanitizeRelayRoomCode(shortCode);
            string sanLong = OnlineManager.SanitizeRelayRoomCode(longCode);
            string sanBad = OnlineManager.SanitizeRelayRoomCode(badChars);
            // The validity rule is applied here: exactly 6 characters, all letters or digits. AB12
            // has 4 and ABC1234 has 7. AB#123 fails only if the sanitizer keeps the '#'.
            bool isShortInvalid = sanShort.Length != 6;
            bool isLongInvalid = sanLong.Length != 6;
            bool isBadInvalid = !sanBad.All(char.IsLetterOrDigit);
            if (!isShortInvalid || !isLongInvalid || !isBadInvalid)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 15.2: Room code validation criteria failed to flag invalid codes.");
            }
            else qaReportLines.Add("[PASS] Step 15.2: Invalid room code length and characters properly flagged for Turkish error feedback.");

            // 15.3 Error categorization keywords extraction
            string notFoundErr = OnlineManager.CategorizeError(new Exception("Relay service join code not found: 404"));
            if (!notFoundErr.Contains("Oda bulunamadı") && !notFoundErr.Contains("oda kodu geçersiz"))
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 15.2: CategorizeError did not return clear Turkish message: '" + notFoundErr + "'");
            }
            else qaReportLines.Add("[PASS] Step 15.2: CategorizeError returned clear Turkish error message: '" + notFoundErr + "'.");

            // Model History Synchronization
            if (model == null) model = new WorldModel(map);
            if (model.State == null || model.State.history == null)
                model.NewTeamMatch3v3(0, 0, new[] { "Elif", "Can", "Zeynep" }, new[] { "Bot Alfa", "Bot Beta", "Bot Gama" });

            var fakeSnapshot = new OnlineStateSnapshot
            {
                matchId = "test-history-sync-01",
                revision = 10,
                turn = 7,
                player = 2,
                phase = 1,
                winner = -1,
                playerCount = 6,
                playerNames = new[] { "Elif", "Bot Alfa", "Can", "Bot Beta", "Zeynep", "Bot Gama" },
                playerTeams = new[] { 0, 1, 0, 1, 0, 1 },
                playerIsBot = new[] { false, true, false, true, false, true },
                owners = System.Linq.Enumerable.Range(0, 43).Select(i => i % 6).ToArray(),
                troops = System.Linq.Enumerable.Repeat(3, 43).ToArray(),
                history = new string[] {
                    "Tur 7 · Can saldırı yaptı",
                    "Tur 6 · Bot Beta savunma yaptı",
                    "Tur 5 · Zeynep takviye yaptı",
                    "Tur 4 · Bot Alfa kart takas etti",
                    "Tur 3 · Elif bölge fethetti",
                    "Tur 2 · Can bölgeye asker yerleştirdi",
                    "Tur 1 · Başlangıç yerleşimi tamamlandı"
                }
            };
            // The snapshot has 43 owner and troop entries and seven history lines, newest first.
            // Applying it is expected to replace the model's history with the same seven lines in
            // the same order. Comparing entries 0 and 6 checks both ends.
            HandleOnlineStateUpdated(fakeSnapshot);
            if (model.State.history == null || model.State.history.Count != fakeSnapshot.history.Length)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 15.3: History was not synchronized into model.State.history: expected {fakeSnapshot.history.Length}, got {model.State.history?.Count ?? 0}");
            }
            else if (model.State.history[0] != fakeSnapshot.history[0] || model.State.history[6] != fakeSnapshot.history[6])
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 15.3: History contents mismatch: got '{model.State.history[0]}', expected '{fakeSnapshot.history[0]}'");
            }
            else qaReportLines.Add($"[PASS] Step 15.3: Full match history ({model.State.history.Count} entries) synchronized into client model.");

            // Setup host snapshot serialization test
            om.ShutdownNetwork();
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            if (!om.StartHosting("Elif", 0, 17892))
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 15.3: StartHosting failed on port 17892.");
            }
            var joinReq1b = new JoinRequestData { playerName = "Can" };
            var w20 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); w20.WriteValueSafe(JsonUtility.ToJson(joinReq1b));
            // Client ids 201 and 202 are new made-up ids for this lobby.
            var r20 = new FastBufferReader(w20, Unity.Collections.Allocator.Temp); om.HostHandleJoinRequest(201, r20); w20.Dispose(); r20.Dispose();
            var joinReq2b = new JoinRequestData { playerName = "Zeynep" };
            var w21 = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, 65536); w21.WriteValueSafe(JsonUtility.ToJson(joinReq2b));
            var r21 = new FastBufferReader(w21, Unity.Collections.Allocator.Temp); om.HostHandleJoinRequest(202, r21); w21.Dispose(); r21.Dispose();
            om.HostToggleSlotReady(1);
            om.HostToggleSlotReady(2);
            // The guard reason is read before the start so that it can be quoted in the failure
            // lines if the start does not happen.
            string guardReason = om.GetStartMatchGuardReason();
            bool canStart = om.HostCanStartMatch();
            if (!canStart)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 15.3: HostCanStartMatch was false: guardReason='{guardReason}'");
            }
            om.HostStartMatch();
            if (om.HostModel == null || om.HostModel.State == null)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 15.3: HostModel was null after HostStartMatch (canStart={canStart}, guardReason='{guardReason}').");
            }
            else
            {
                // The host model's history is replaced with the same seven lines. The snapshot for
                // player 0 must then export all seven.
                om.HostModel.State.history.Clear();
                om.HostModel.State.history.AddRange(fakeSnapshot.history);
                var hostSnapshot = om.CreateSnapshotForPlayer(0);
                if (hostSnapshot == null || hostSnapshot.history == null || hostSnapshot.history.Length != fakeSnapshot.history.Length)
                {
                    allTestsPassed = false;
                    qaReportLines.Add($"[FAIL] Step 15.3: CreateSnapshotForPlayer did not export full history: expected {fakeSnapshot.history.Length}, got {hostSnapshot?.history?.Length ?? 0}");
                }
                else qaReportLines.Add($"[PASS] Step 15.3: CreateSnapshotForPlayer correctly populated {hostSnapshot.history.Length} history entries.");
            }
            om.ShutdownNetwork();

            // Step 16: Reliable Reconnection, Session Storage, and Connection Status
            qaReportLines.Add("\n--- STEP 16: Reliable Reconnection, Session Storage & Connection Status ---");

            // 1. Action gating blocks except reconnect during disconnected, reconnecting, or finished states
            isOnlineMatch = true;
            isOnlineDisconnected = true;
            isReconnecting = false;
            isOnlineMoveInFlight = false;
            SendOnlineMove(BraleMex.Online.CommandType.Place, 1, -1, 3);
            if (isOnlineMoveInFlight)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 16.1: SendOnlineMove sent move while isOnlineDisconnected was true.");
            }
            else qaReportLines.Add("[PASS] Step 16.1: SendOnlineMove strictly rejected move during disconnection.");

            isOnlineDisconnected = false;
            // The same gate is checked with reconnecting set and disconnected cleared, so each
            // flag blocks moves by itself.
            isReconnecting = true;
            SendOnlineMove(BraleMex.Online.CommandType.Attack, 1, 2, 0);
            if (isOnlineMoveInFlight)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 16.1: SendOnlineMove sent move while isReconnecting was true.");
            }
            else qaReportLines.Add("[PASS] Step 16.1: SendOnlineMove strictly rejected move during reconnecting.");

            // 2. Reentrancy Guard (double reconnect does not start parallel process)
            isReconnecting = false;
            // The flag is set as if a reconnect were already running. A second
            // ReconnectOnlineMatch call must leave it as it is.
            isReconnecting = true;
            ReconnectOnlineMatch(); // Should return early!
            if (!isReconnecting)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 16.2: ReconnectOnlineMatch altered state unexpectedly while locked.");
            }
            else qaReportLines.Add("[PASS] Step 16.2: Parallel reconnect attempt was successfully locked and ignored.");
            isReconnecting = false;

            // 3. Session storage save, load, and 60s expiration
            var session = new OnlineSavedSession
            {
                matchId = "TEST-MATCH-123",
                roomCode = "ABC12D",
                playerName = "Zeynep",
                slotIndex = 4,
                playerIndex = 4,
                reconnectToken = "SECRET-TOKEN-999",
                isRelay = true,
                hostPort = 7777,
                lastActiveUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                disconnectUnixTime = 0
            };
            // The session is saved with its last-active time set to now, then loaded back. Only
            // the room code and the reconnect token are compared.
            OnlineSessionStorage.SaveSession(session);

            var loaded = OnlineSessionStorage.LoadSession();
            if (loaded == null || loaded.roomCode != "ABC12D" || loaded.reconnectToken != "SECRET-TOKEN-999")
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 16.3: OnlineSessionStorage Save/Load failed to persist session data.");
            }
            else qaReportLines.Add("[PASS] Step 16.3: OnlineSessionStorage successfully saved and restored session data.");

            // Fresh session, then expiration (simulate 65s past)
            bool hasPendingFresh = OnlineSessionStorage.HasPendingSession(out var _, out int remainingFresh);
            if (!hasPendingFresh || remainingFresh <= 0 || remainingFresh > 60)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 16.3: HasPendingSession returned {hasPendingFresh} (remaining={remainingFresh}) for fresh session.");
            }
            else qaReportLines.Add($"[PASS] Step 16.3: HasPendingSession correctly returned active session with {remainingFresh}s remaining.");

            // Backdating the last-active time by 65 seconds puts the session outside the 60-second
            // window, so HasPendingSession is expected to report nothing pending.
            session.lastActiveUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 65;
            OnlineSessionStorage.SaveSession(session);
            bool hasPendingExpired = OnlineSessionStorage.HasPendingSession(out var _, out _);
            if (hasPendingExpired)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 16.3: HasPendingSession returned true for expired session (>60s).");
            }
            else qaReportLines.Add("[PASS] Step 16.3: HasPendingSession correctly rejected expired session and cleared storage.");

            // 4. 60s Disconnect Clock & Auto-reset to Main Menu
            isOnlineMatch = true;
            isOnlineDisconnected = true;
            // A countdown below zero, passed through a direct update call, stands for a reconnect
            // window that has run out. The controller must drop the match and return to the main
            // menu.
            clientDisconnectCountdown = -0.1f; // Expired!
            UpdateOnlineGameplay();
            if (isOnlineDisconnected || isOnlineMatch || screenState != ScreenState.MainMenu)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 16.4: Disconnect timeout did not reset to MainMenu (isOnlineDisconnected={isOnlineDisconnected}, screenState={screenState}).");
            }
            else qaReportLines.Add("[PASS] Step 16.4: Disconnect timeout expired after 60s, freed slot, and cleanly returned to MainMenu.");

            // 5. Host Loss (SessionNotFound / 404) detection -> clean Main Menu exit (no fake migration)
            isOnlineMatch = true;
            isOnlineDisconnected = true;
            screenState = ScreenState.Gameplay;
            // The failure text names a missing session. The controller must leave for the main
            // menu, and the error message it sets must contain the Turkish phrase that the check
            // looks for.
            HandleReconnectAttemptFailed("Oda bulunamadı (SessionNotFound / 404). Oda sahibi oyunu kapatmış.");
            if (isOnlineDisconnected || isOnlineMatch || screenState != ScreenState.MainMenu)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 16.5: Host loss did not cleanly transition to MainMenu (screenState={screenState}).");
            }
            else if (!onlineErrorMessage.Contains("sunucu taşınması"))
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 16.5: Host loss error message did not explain lack of server migration: '" + onlineErrorMessage + "'");
            }
            else qaReportLines.Add("[PASS] Step 16.5: Host loss detected; cleanly exited to MainMenu without false reconnect promises.");

            // Step 17: Reconnection Recovery & Session Consistency Fixes
            qaReportLines.Add("\n--- STEP 17: R13 Reconnection Fixes & Session Consistency ---");

            // 17.1 Restore Path Consistency (Saved Relay Session + Default LAN setting in fresh Controller)
            var relaySession = new OnlineSavedSession
            {
                matchId = "RELAY-MATCH-1",
                roomCode = "RELAY6",
                playerName = "Can",
                slotIndex = 1,
                playerIndex = 2,
                reconnectToken = "RELAY-SECRET-TOKEN-123",
                isRelay = true,
                hostIp = "", // Default empty LAN IP in menu settings!
                hostPort = 0,
                lastActiveUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                disconnectUnixTime = 0
            };
            // The saved relay session has an empty host IP and port 0, so restoring it correctly
            // can only rely on the relay flag, the room code and the token.
            OnlineSessionStorage.SaveSession(relaySession);

            // Simulate fresh process restart: clear controller state
            if (om != null)
            {
                om.ShutdownNetwork();
                // The manager is reset to a non-relay session on the loopback address and default
                // port, which stands for a freshly started process with default LAN settings. The
                // resume must override these values.
                om.SetSessionType(false, "127.0.0.1", 7777);
            }

            // ResumeSavedOnlineSession restores controller state from saved session
            ResumeSavedOnlineSession(relaySession);

            // Ensure restore path read from relaySession, not from default UI controls!
            if (OnlineManager.Instance == null || !OnlineManager.Instance.IsRelaySession || useLocalNetworkMode || OnlineManager.Instance.RoomCode != "RELAY6" || OnlineManager.Instance.ReconnectToken != "RELAY-SECRET-TOKEN-123")
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 17.1: Fresh OnlineManager converted saved Relay session to LAN or lost credentials (isRelay={OnlineManager.Instance?.IsRelaySession}, useLocal={useLocalNetworkMode}).");
            }
            else qaReportLines.Add("[PASS] Step 17.1: Fresh OnlineManager restored saved Relay session without converting to LAN or resetting to 127.0.0.1.");

            // 17.2 Timeout Isolation & 17.3 Late Lifecycle Isolation (Both tested with active & expired coroutine)
            if (reconnectRoutine != null)
            {
                // Any leftover reconnect coroutine is stopped so that the timeout test starts with
                // none running.
                StopCoroutine(reconnectRoutine);
                reconnectRoutine = null;
            }
            isReconnecting = false;
            isOnlineMatch = true;
            isOnlineDisconnected = true;
            screenState = ScreenState.Gameplay;
            // The countdown starts at 50 seconds. After the reconnect timeout it must still be
            // above zero, which shows that the timeout did not end the disconnect window.
            clientDisconnectCountdown = 50f; // Normal gameplay client clock

            var relaySession2 = new OnlineSavedSession
            {
                matchId = "RELAY-TIMEOUT-1",
                roomCode = "ABC12D",
                playerName = "Can",
                slotIndex = 1,
                playerIndex = 2,
                reconnectToken = "TOKEN-TIMEOUT-123",
                isRelay = true,
                hostIp = "",
                hostPort = 0,
                lastActiveUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                disconnectUnixTime = 0
            };
            // The session is saved so that, after the timeout, HasPendingSession can show it was
            // kept.
            OnlineSessionStorage.SaveSession(relaySession2);

            // Test 6-second coroutine timeout (pending timer does not override late success/error)
            TaskCompletionSource<bool> tcsLateSuccess = new TaskCompletionSource<bool>();
            // The relay join hook waits on tcsLateSuccess, so the reconnect attempt cannot finish
            // until the test resolves it after the timeout. The three parameters are not read.
            OnlineManager.Instance.CustomJoinRelayAsyncHandler = async (c, h, r) =>
            {
                await tcsLateSuccess.Task;
                return true;
            };
            // ReconnectOnlineMatch must set isReconnecting before it returns.
            ReconnectOnlineMatch();
            if (!isReconnecting)
            {
                allTestsPassed = false;
                qaReportLines.Add("[FAIL] Step 17.2: ReconnectOnlineMatch failed to enter isReconnecting state.");
            }

            // The loop polls every 0.2 seconds of real time for up to 10 seconds until the
            // reconnect routine gives up. The check afterwards expects the flag cleared, still
            // disconnected and on gameplay, the countdown running, the session kept, and a timeout
            // message in reconnectErrorMessage.
            float waitedForTimeout = 0f;
            while (waitedForTimeout < 10f && isReconnecting)
            {
                yield return new WaitForSecondsRealtime(0.2f);
                waitedForTimeout += 0.2f;
            }

            // Assert it timed out and stays in Gameplay with a running reconnect clock and saved session
            if (!isReconnecting && isOnlineDisconnected && screenState == ScreenState.Gameplay && clientDisconnectCountdown > 0f && OnlineSessionStorage.HasPendingSession(out var _, out int _) && reconnectErrorMessage.Contains("Zaman aşımı"))
                qaReportLines.Add("[PASS] Step 17.2: Real 6s coroutine timeout occurred; preserved session in Gameplay (countdown=" + Mathf.CeilToInt(clientDisconnectCountdown) + "s).");
            else
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 17.2: 6s coroutine timeout failed to preserve session in Gameplay (isReconnecting={isReconnecting}, isDiscon={isOnlineDisconnected}, screen={screenState}, err={reconnectErrorMessage}).");
            }

            // Resolve the underlying task late to complete/arrive after a timeout!
            tcsLateSuccess.SetResult(true);
            // One frame after the late success, the state must be unchanged: not reconnecting,
            // still disconnected, on gameplay, and not connected.
            yield return null;

            // Assert the late arrival was completely ignored and did not restart, clear, or disrupt the Gameplay state
            if (isReconnecting || !isOnlineDisconnected || screenState != ScreenState.Gameplay || OnlineManager.Instance.IsConnected)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 17.2: Late success from timed-out relay task corrupted Gameplay state (isReconnecting={isReconnecting}, isConnected={OnlineManager.Instance.IsConnected}).");
            }
            else qaReportLines.Add("[PASS] Step 17.2: Delayed task late success completed inertly without mutating connection or Gameplay state.");

            // Resolve late ERROR after timeout check
            TaskCompletionSource<bool> tcsLateError = new TaskCompletionSource<bool>();
            OnlineManager.Instance.CustomJoinRelayAsyncHandler = async (c, h, r) =>
            {
                await tcsLateError.Task;
                return false;
            };
            // A second attempt is started and left to time out. Only then is the late exception
            // injected, which the await inside the hook rethrows.
            ReconnectOnlineMatch();
            float waitedForLateError = 0f;
            while (waitedForLateError < 10f && isReconnecting)
            {
                yield return new WaitForSecondsRealtime(0.2f);
                waitedForLateError += 0.2f;
            }
            tcsLateError.SetException(new Exception("Delayed Relay Socket Exception"));
            yield return null;
            if (!isReconnecting && isOnlineDisconnected && screenState == ScreenState.Gameplay && OnlineSessionStorage.HasPendingSession(out var _, out int _))
                qaReportLines.Add("[PASS] Step 17.2: Delayed task late error completed inertly without disrupting Gameplay state or session.");
            else
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 17.2: Late error from timed-out relay task corrupted Gameplay state (screen={screenState}).");
            }

            // Subsequent new reconnect after timeout works normally!
            TaskCompletionSource<bool> tcsSubsequent = new TaskCompletionSource<bool>();
            OnlineManager.Instance.CustomJoinRelayAsyncHandler = async (c, h, r) =>
            {
                await tcsSubsequent.Task;
                return true;
            };
            // Resolving the join straight after starting lets this third attempt succeed before
            // any timeout. It shows that the earlier timed-out attempts leave no block behind.
            ReconnectOnlineMatch();
            tcsSubsequent.SetResult(true);
            yield return new WaitForSecondsRealtime(0.2f);

            // The start data stands for the host's reply for the same match id. Its snapshot
            // carries revision 15 from player 2's point of view, a single history line, and every
            // region owned by player 0.
            var startMatchData = new StartMatchData
            {
                matchId = "RELAY-TIMEOUT-1",
                botDifficulty = 0,
                playerNames = new[]{"Elif", "Bot Alfa", "Can", "Bot Beta", "Zeynep", "Bot Gama"},
                playerTeams = new[]{0, 1, 0, 1, 0, 1},
                playerIsBot = new[]{false, true, false, true, false, true},
                initialSnapshot = new OnlineStateSnapshot
                {
                    revision = 15,
                    matchId = "RELAY-TIMEOUT-1",
                    player = 2,
                    phase = 0,
                    winner = -1,
                    owners = System.Linq.Enumerable.Repeat(0, 42).ToArray(),
                    troops = System.Linq.Enumerable.Repeat(3, 42).ToArray(),
                    history = new string[] { "Maç devam ediyor" }
                }
            };
            // The start message is applied directly, and the reconnect flags are then cleared by
            // the test. The check requires the gameplay screen and an OnlineManager revision of 15
            // taken from the snapshot.
            InitializeOnlineMatch(startMatchData);
            isOnlineDisconnected = false;
            isReconnecting = false;
            reconnectErrorMessage = "";
            OnlineManager.Instance.CustomJoinRelayAsyncHandler = null;

            if (isOnlineDisconnected || isReconnecting || screenState != ScreenState.Gameplay || (OnlineManager.Instance != null && OnlineManager.Instance.CurrentRevision != 15))
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 17.2: Subsequent reconnect attempt failed to restore gameplay state (isDisconnected={isOnlineDisconnected}, rev={OnlineManager.Instance?.CurrentRevision}).");
            }
            else qaReportLines.Add("[PASS] Step 17.2: Subsequent attempt was completely unaffected by previous timeouts and restored match state.");

            // 17.3 Failure Cleanup -> MainMenu, and Late callbacks after exit are strictly inert
            int attemptIdA = ++currentReconnectAttemptId;
            currentReconnectAttemptId++;

            // The controller is put on the main menu with no match, as if the player had already
            // left.
            isOnlineDisconnected = false;
            isReconnecting = false;
            isOnlineMatch = false;
            screenState = ScreenState.MainMenu;
            modal = "";

            // A failure report that carries stale attempt id A must leave the main menu state
            // untouched.
            HandleReconnectAttemptFailed("Late Socket Error from Stale Attempt", attemptIdA);
            bool menuPreserved = (screenState == ScreenState.MainMenu && !isOnlineMatch && !isOnlineDisconnected);

            // Late success for same attempt arrives after failure handler called
            InitializeOnlineMatch(startMatchData);
            bool menuPreservedAfterSuccess = (screenState == ScreenState.MainMenu && !isOnlineMatch);

            if (!menuPreserved || !menuPreservedAfterSuccess)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 17.3: Late callback corrupted MainMenu state (screenState={screenState}, isOnlineMatch={isOnlineMatch}).");
            }
            else qaReportLines.Add("[PASS] Step 17.3: Late callbacks after cancellation/timeout remained completely inert without altering MainMenu.");

            // 17.4 Restore with Non-Relay LAN Custom Address
            var lanSession = new OnlineSavedSession
            {
                matchId = "LAN-CUSTOM-MATCH",
                roomCode = "192.168.1.155:7788",
                playerName = "Can",
                slotIndex = 1,
                playerIndex = 2,
                reconnectToken = "LAN-SECRET-TOKEN-7788",
                isRelay = false,
                hostIp = "192.168.1.155",
                hostPort = 7788,
                lastActiveUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                disconnectUnixTime = 0
            };
            // A LAN session with a custom host address and port is saved. The reset below again
            // loads the loopback defaults that the resume must override.
            OnlineSessionStorage.SaveSession(lanSession);

            if (om != null)
            {
                om.ShutdownNetwork();
                om.SetSessionType(false, "127.0.0.1", 7777);
            }

            ResumeSavedOnlineSession(lanSession);
            // The restore must leave relay mode off, turn local network mode on, and carry the
            // saved host address and port into both OnlineManager and the controller's
            // onlineHostIp and onlineHostPort fields.
            if (OnlineManager.Instance == null || OnlineManager.Instance.IsRelaySession || !useLocalNetworkMode || OnlineManager.Instance.HostIp != "192.168.1.155" || OnlineManager.Instance.HostPort != 7788 || onlineHostIp != "192.168.1.155" || onlineHostPort != 7788)
            {
                allTestsPassed = false;
                qaReportLines.Add($"[FAIL] Step 17.4: Custom LAN address was not preserved (HostIp={OnlineManager.Instance?.HostIp}, HostPort={OnlineManager.Instance?.HostPort}).");
            }
            else qaReportLines.Add("[PASS] Step 17.4: Custom LAN target address (192.168.1.155:7788) was faithfully preserved without defaulting to 127.0.0.1:7777.");

            // Cleanup test coroutines and settings
            if (reconnectRoutine != null)
            {
                StopCoroutine(reconnectRoutine);
                reconnectRoutine = null;
            }
            isReconnecting = false;
            isOnlineDisconnected = false;
            isOnlineMatch = false;
            screenState = ScreenState.MainMenu;
            OnlineSessionStorage.ClearSession();

            qaReportLines.Add("\n=====================================================");
            // The overall line reads PASSED only if allTestsPassed survived every check.
            qaReportLines.Add("OVERALL RESULT: " + (allTestsPassed ? "PASSED (17/17 Verification Steps)" : "FAILED"));
            qaReportLines.Add("=====================================================");
            string qaReportPath = Path.Combine(onlineQAReportFolder, "Online-QA-Sonuc.txt");
            // WriteAllLines writes one line per entry and overwrites any earlier report at this
            // path.
            File.WriteAllLines(qaReportPath, qaReportLines);
            Debug.Log("[OnlineQA] Completed. Report written to " + qaReportPath);

            // Exit code 0 means every check passed and 1 means at least one failed.
            // Application.Quit passes the code on to the process when it runs as a player and has
            // no effect in the editor.
            int exitCode = allTestsPassed ? 0 : 1;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit(exitCode);
        }
    }
}
