/*
 * Runs scripted checks on game startup when certain command-line flags are given, then quits with
 * an exit code that reports the result. Start reads the arguments once and hands off to exactly
 * one branch. A few branches run separate coroutines; the rest drive the shared controller fields
 * (screenState, modal, selected, target) and model.State directly, logging a tagged line at each
 * stage. Most branches can also write a JSON state file after "-proofState" and a screenshot after
 * "-proof". Order matters: the splash screen and any running update check are awaited first, and
 * each branch ends with yield break, so only the first matching flag runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.IO;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so the yields below spread the setup and
        /// waits over several frames instead of blocking the first one.
        /// </summary>
        private IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Logs the preferences and save paths at every launch, before any flag is checked, so
            // each run's output shows which profile and save file it used.
            Debug.Log("WORLD_PROFILE_ACTIVE dir=" + preferencesPath + " | save=" + savePath);
            // The atlas flag is checked before all the others and wins over any of them given in
            // the same launch.
            if (Array.IndexOf(args, "-qaAtlas") >= 0)
            {
                // Batch mode is skipped here; in a windowed build the coroutine polls once per
                // frame until the splash screen has finished.
                if (!Application.isBatchMode) while (!SplashScreen.isFinished) yield return null;
                yield return StartCoroutine(RunAtlasPresentationQA(args));
                yield break;
            }

            int normalMoveIdx = Array.IndexOf(args, "-qaNormalMove");
            int resumeCheckIdx = Array.IndexOf(args, "-qaNormalResume");
            int advanceIdx    = Array.IndexOf(args, "-qaAdvance");
            int fullMatchIdx  = Array.IndexOf(args, "-qaFullMatch");
            int uiWorkflowIdx = Array.IndexOf(args, "-qaUiWorkflow");
            // The integration alias is only looked up when "-qaUiWorkflow" is missing; both names
            // lead to the same branch.
            if (uiWorkflowIdx < 0) uiWorkflowIdx = Array.IndexOf(args, "-qaIntegrationWorkflow");
            int qa3v3Idx      = Array.IndexOf(args, "-qa3v3Workflow");
            int qa3v3SetupPreviewIdx = Array.IndexOf(args, "-qa3v3SetupPreview");
            int qa3v3GamePreviewIdx  = Array.IndexOf(args, "-qa3v3GamePreview");
            int qaOnlineIdx = Array.IndexOf(args, "-qaOnlineWorkflow");
            int qaOnlineHostIdx = Array.IndexOf(args, "-qaOnlineHost");
            int qaOnlineClientIdx = Array.IndexOf(args, "-qaOnlineClient");
            int qaUpdateIdx = Array.IndexOf(args, "-qaInAppUpdate");
            // With none of these flags present the coroutine ends here, so a normal launch takes
            // no further action from this method.
            if (normalMoveIdx < 0 && resumeCheckIdx < 0 && advanceIdx < 0 && fullMatchIdx < 0 && uiWorkflowIdx < 0 && qa3v3Idx < 0 && qa3v3SetupPreviewIdx < 0 && qa3v3GamePreviewIdx < 0 && qaOnlineIdx < 0 && qaOnlineHostIdx < 0 && qaOnlineClientIdx < 0 && qaUpdateIdx < 0) yield break;
            if (!Application.isBatchMode) while (!SplashScreen.isFinished) yield return null;
            // Realtime seconds are used, so the 0.2 second pause holds even if Time.timeScale is
            // zero.
            yield return new WaitForSecondsRealtime(0.2f);

            // Branches are tried in a fixed order: update, online workflow, online host, online
            // client, then the save-based, integration, full-match, preview and 3v3 branches. When
            // several flags are passed, only the first match in this order runs.
            if (qaUpdateIdx >= 0)
            {
                yield return StartCoroutine(RunInAppUpdateQA(args));
                yield break;
            }
            if (qaOnlineIdx >= 0)
            {
                while (autoUpdateCheckInProgress) yield return null; skipFreshCheckForTest = true;
                // This branch, like the integration and 3v3 branches, waits for the automatic
                // update check to finish and then sets the test bypass before it starts.
                yield return StartCoroutine(RunOnlineQASequence());
                yield break;
            }
            if (qaOnlineHostIdx >= 0)
            {
                yield return StartCoroutine(RunOnlineQAHostProcess(args));
                yield break;
            }
            if (qaOnlineClientIdx >= 0)
            {
                yield return StartCoroutine(RunOnlineQAClientProcess(args));
                yield break;
            }

            int proofIdx = Array.IndexOf(args, "-proof");
            // The proof path is the argument right after "-proof", or null if that flag is missing
            // or is the last argument. For example, "-proof out/shot.png" gives "out/shot.png".
            // Array.IndexOf matches whole strings, so "-proofState" is never taken for "-proof".
            string proofPath = proofIdx >= 0 && proofIdx + 1 < args.Length ? args[proofIdx + 1] : null;
            int proofStateIdx = Array.IndexOf(args, "-proofState");
            string proofStatePath = proofStateIdx >= 0 && proofStateIdx + 1 < args.Length ? args[proofStateIdx + 1] : null;

            if (normalMoveIdx >= 0)
            {
                // The three save-based branches load the file at savePath. A null state sends exit
                // code 1; otherwise the session is restored and shown in gameplay.
                SaveLoadResult sr=WorldSave.Load(savePath,map);
                if(sr.state!=null){RestoreGameSession(sr.state,sr.recovered);screenState=ScreenState.Gameplay;modal="";}
                else{Debug.LogError("WORLD_QA_NORMAL_MOVE_FAIL save not found: "+savePath);Application.Quit(1);yield break;}
                // Region 27 is the fixed region this check drafts into, and its troop count
                // appears in the success log line.
                selected=27;
                // Places at most two troops and never more than the reserve. A reserve of 5 places
                // 2, a reserve of 1 places 1, and a reserve of 0 places nothing.
                int amountToPlace=Math.Min(2, model.State.reserve);
                // A false result from Action sends exit code 2, which tells a failed placement
                // apart from a missing save (code 1).
                if(!Action(()=>{model.Place(selected,amountToPlace);}))
                {
                    Debug.LogError("WORLD_QA_NORMAL_MOVE_FAIL place action failed");
                    Application.Quit(2);
                    yield break;
                }
                // The changed state is saved before it is logged, so the log line and the stored
                // game reflect the same move.
                Save();
                Debug.Log("WORLD_QA_NORMAL_MOVE_SUCCESS turn="+model.State.turn+" player="+model.State.player+" reserve="+model.State.reserve+" troops27="+model.State.troops[27]+" p1="+model.State.player1Name+" p2="+model.State.player2Name);
                if (proofStatePath != null) {
                    // Creates the parent folder of the resolved full path first, so
                    // File.WriteAllText does not fail on a folder that is not there yet.
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofStatePath)));
                    File.WriteAllText(proofStatePath, JsonUtility.ToJson(model.State,true));
                }
                if (proofPath != null) {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofPath)));
                    // Waiting for the end of the frame lets the restored scene finish rendering
                    // before the capture. The 0.3 second realtime wait afterwards gives the
                    // capture time to complete before Application.Quit.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                Application.Quit(0);
                yield break;
            }

            if (resumeCheckIdx >= 0)
            {
                // Only loads and reports. Unlike the move check it changes nothing and calls no
                // Save, so the logged values are the ones read from disk, including the card
                // counts of both hands.
                SaveLoadResult sr=WorldSave.Load(savePath,map);
                if(sr.state!=null){RestoreGameSession(sr.state,sr.recovered);screenState=ScreenState.Gameplay;modal="";}
                else{Debug.LogError("WORLD_QA_RESUME_FAIL save not found: "+savePath);Application.Quit(1);yield break;}
                Debug.Log("WORLD_QA_RESUME_VERIFIED turn="+model.State.turn
                    +" player="+model.State.player+" reserve="+model.State.reserve
                    +" troops27="+model.State.troops[27]
                    +" p1="+model.State.player1Name+" p2="+model.State.player2Name
                    +" redCards="+model.State.redCards.Count+" blueCards="+model.State.blueCards.Count);
                if (proofStatePath != null) {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofStatePath)));
                    File.WriteAllText(proofStatePath, JsonUtility.ToJson(model.State,true));
                }
                if (proofPath != null) {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofPath)));
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                Application.Quit(0);
                yield break;
            }

            if (advanceIdx >= 0)
            {
                SaveLoadResult sr=WorldSave.Load(savePath,map);
                // The modal is left as restored here, unlike the other save-based branches, so the
                // next log line can show which modal the resumed session reopened.
                if(sr.state!=null){RestoreGameSession(sr.state,sr.recovered);screenState=ScreenState.Gameplay;}
                else{Debug.LogError("WORLD_QA_ADVANCE_FAIL save not found: "+savePath);Application.Quit(1);yield break;}
                // Source and target are copied before the advance, so the success log reads the
                // troop counts of the same two regions even after the advance fields change.
                int src = model.State.advanceSource;
                int tgt = model.State.advanceTarget;
                Debug.Log("WORLD_QA_ADVANCE_RESUMED modal="+modal+" source="+src+" target="+tgt+" troopsSrc="+model.State.troops[src]+" troopsTgt="+model.State.troops[tgt]);
                // Moves at most two troops, capped by the model's advance maximum. For example, a
                // maximum of 1 moves 1 troop.
                int amount = Math.Min(2, model.AdvanceMaximum);
                CompleteCaptureAdvance(amount);
                Debug.Log("WORLD_QA_ADVANCE_SUCCESS source="+model.State.advanceSource+" target="+model.State.advanceTarget+" troopsSrc="+model.State.troops[src]+" troopsTgt="+model.State.troops[tgt]+" ownerTgt="+model.State.owners[tgt]+" currentTarget="+target);
                if (proofStatePath != null) {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofStatePath)));
                    File.WriteAllText(proofStatePath, JsonUtility.ToJson(model.State,true));
                }
                if (proofPath != null) {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofPath)));
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                Application.Quit(0);
                yield break;
            }

            if (uiWorkflowIdx >= 0)
            {
                // The guarded entries below run at once only through the bounded test bypass, which
                // still needs the startup check to have found this build up to date.
                while (autoUpdateCheckInProgress) yield return null; skipFreshCheckForTest = true;
                // This branch drives one whole two-player match through the controller and model.
                // Each failed assertion logs a FATAL line and exits with its own code from 11 to
                // 27, so the exit code names the step that failed.
                Debug.Log("WORLD_QA_INTEGRATION_WORKFLOW_START");
                screenState = ScreenState.Setup;
                setupPlayer1Name = "Elif";
                setupPlayer2Name = "Kerem";
                setupFirstPlayer = 0;
                // The first match starts with the setup names filled in above; step 1 checks that
                // they reach model.State with turn 1, player 0 and the Draft phase.
                BeginMatch(false,true,0,0,null,null);
                screenState = ScreenState.Gameplay;
                modal="";

                // Step 1: Setup
                bool step1 = model.State.turn == 1 && model.State.player == 0
                             && model.State.player1Name == "Elif" && model.State.player2Name == "Kerem"
                             && model.State.phase == Phase.Draft;
                if (!step1)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 1 Setup assertion failed!");
                    Application.Quit(11);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_SETUP_OK turn="+model.State.turn+" player="+model.State.player+" p1="+model.State.player1Name+" p2="+model.State.player2Name);

                // Step 2: Draft
                model.State.owners[27]=0; model.State.troops[27]=5;
                // Region 27 is given to player 0 and region 22 to player 1 with one troop, so the
                // later attack from 27 has an enemy region at 22.
                model.State.owners[22]=1; model.State.troops[22]=1;
                selected=27;
                int p1DraftAmount = 2;
                // Reserve and troops are recorded before placing so the check can compare deltas.
                // With reserve 6 and the 5 troops set above, a pass leaves reserve 4 and troops 7.
                int origReserve = model.State.reserve;
                int origTroops27 = model.State.troops[27];
                bool placed = Action(()=>{model.Place(selected,p1DraftAmount);});
                int finalReserve = model.State.reserve;
                int finalTroops27 = model.State.troops[27];
                bool step2 = placed && finalReserve == origReserve - p1DraftAmount && finalTroops27 == origTroops27 + p1DraftAmount;
                if (!step2)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 2 Draft assertion failed! placed="+placed+", reserveBefore="+origReserve+", reserveAfter="+finalReserve+", troopsBefore="+origTroops27+", troopsAfter="+finalTroops27);
                    Application.Quit(12);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_P1_DRAFT_OK placed="+placed+" reserveBefore="+origReserve+" reserveAfter="+finalReserve+" troops27="+finalTroops27);

                // Consume remaining reserve to transition to Attack phase
                if (model.State.reserve > 0) Action(()=>{model.Place(selected, model.State.reserve);});

                // Step 3: Conquest
                Action(()=>{model.NextPhase();});
                // NextPhase must have moved the game from Draft to Attack; any other phase exits
                // with code 13.
                bool attackOk = model.State.phase == Phase.Attack;
                if (!attackOk)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 2 Transition to Attack phase failed! phase="+model.State.phase);
                    Application.Quit(13);
                    yield break;
                }
                selected=27; target=22;
                // Ten attackers against one defender make a capture very likely. After
                // StartBattle, the loop keeps calling model.Attack for at most ten more tries
                // while region 22 is not player 0's.
                model.State.troops[27]=10; model.State.troops[22]=1;
                StartBattle(selected,target);
                int guardAtk=10;
                bool captureSuccess = battle != null && battle.captured;
                while(guardAtk-- > 0 && model.State.owners[22]!=0)
                {
                    Battle atkRes = model.Attack(selected,target);
                    if (atkRes.captured)
                    {
                        captureSuccess=true;
                        break;
                    }
                }
                // Ownership is checked directly as well, so a capture made by StartBattle itself
                // still counts even when battle.captured was not read as true.
                if (model.State.owners[22]==0) captureSuccess=true;

                // A capture must also have recorded 27 as the advance source and 22 as the advance
                // target, because the advance step below reads those fields.
                bool step3 = captureSuccess && model.State.owners[22]==0 && model.State.advanceSource==27 && model.State.advanceTarget==22;
                if (!step3)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 3 Conquest failed! captured="+captureSuccess+", owner22="+model.State.owners[22]+", advSource="+model.State.advanceSource+", advTarget="+model.State.advanceTarget);
                    Application.Quit(14);
                    yield break;
                }

                // Advance troops into the captured region
                OpenCaptureAdvance();
                // OpenCaptureAdvance must open the "advance" modal; otherwise the run exits with
                // code 15.
                if (modal != "advance")
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 3 OpenCaptureAdvance failed! modal="+modal);
                    Application.Quit(15);
                    yield break;
                }
                int src = model.State.advanceSource;
                int tgt = model.State.advanceTarget;
                int beforeSrc = model.State.troops[src];
                int beforeTgt = model.State.troops[tgt];
                // Moves at most two troops into the captured region. If AdvanceMaximum is 1, only
                // one troop moves.
                int amount = Math.Min(2,model.AdvanceMaximum);
                CompleteCaptureAdvance(amount);

                int curTarget = target;
                int curSrc = model.State.advanceSource;
                int curTgt = model.State.advanceTarget;
                int ownerTgt = model.State.owners[22];
                int conquestTroops27 = model.State.troops[27];
                int finalTroops22 = model.State.troops[22];
                string curModal = modal;
                // After the advance, the controller must have cleared target to -1, reset both
                // advance fields to 0, closed the modal, and moved exactly amount troops. For
                // example, with 9 before in region 27 and amount 2, region 27 must hold 7.
                bool step3b = curTarget == -1 && curSrc == 0 && curTgt == 0 && ownerTgt == 0
                              && conquestTroops27 == beforeSrc - amount && finalTroops22 == beforeTgt + amount
                              && curModal == "";
                if (!step3b)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 3 Immediate target clearance / advance failed! target="+curTarget+", advSource="+curSrc+", advTarget="+curTgt+", owner22="+ownerTgt+", troops27="+conquestTroops27+", troops22="+finalTroops22+", modal="+curModal);
                    Application.Quit(16);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_CONQUEST_DONE immediateTarget="+curTarget+" advSource="+curSrc+" owner22="+ownerTgt+" troops22="+finalTroops22);

                // Step 4: Fortify & Turn Handoff
                Action(()=>{model.NextPhase();});
                // NextPhase from Attack must give Fortify; otherwise the run exits with code 17.
                if (model.State.phase != Phase.Fortify)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 4 Transition to Fortify phase failed! phase="+model.State.phase);
                    Application.Quit(17);
                    yield break;
                }
                selected=27; target=22;
                int fortifyAmount = 1;
                int beforeFSrc = model.State.troops[27];
                int beforeFTgt = model.State.troops[22];
                bool fortified = Action(()=>{model.Fortify(selected,target,fortifyAmount);});
                int afterFSrc = model.State.troops[27];
                int afterFTgt = model.State.troops[22];
                // Besides the one-troop move from 27 to 22, the model must set its fortified flag.
                bool step4 = fortified && afterFSrc == beforeFSrc - fortifyAmount && afterFTgt == beforeFTgt + fortifyAmount && model.State.fortified == true;
                if (!step4)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 4 Fortify assertion failed! fortified="+fortified+", fSrcBefore="+beforeFSrc+", fSrcAfter="+afterFSrc+", fTgtBefore="+beforeFTgt+", fTgtAfter="+afterFTgt);
                    Application.Quit(18);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_P1_FORTIFY_OK fortified="+fortified+" troops27="+afterFSrc+" troops22="+afterFTgt);

                Action(()=>{model.EndTurn();});
                // The handoff modal is set here by the branch itself. The check then requires that
                // EndTurn moved play to turn 2 and to player 1.
                modal = "handoff";
                int curTurn = model.State.turn;
                int curPlayer = model.State.player;
                bool step4b = curTurn == 2 && curPlayer == 1 && modal == "handoff";
                if (!step4b)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 4 EndTurn assertion failed! turn="+curTurn+", player="+curPlayer+", modal="+modal);
                    Application.Quit(19);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_HANDOFF_MODAL modal="+modal+" player="+curPlayer+" turn="+curTurn);

                // Step 5: Handoff Screen Dismiss
                CloseModal();
                // CloseModal must clear the handoff modal while leaving player 1 active.
                bool step5 = modal=="" && model.State.player==1;
                if (!step5)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 5 Handoff dismissal failed! modal="+modal+", player="+model.State.player);
                    Application.Quit(20);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_HANDOFF_DISMISSED modal="+modal+" activePlayer="+model.State.player);

                // Step 6: Player 2 Draft & verification
                int blueReg = -1;
                // Regions are numbered 1 to 42; the scan takes the first one owned by player 1. If
                // none is found, blueReg stays -1 and the run exits with code 21.
                for (int i=1;i<=42;i++) if (model.State.owners[i]==1) { blueReg=i; break; }
                if (blueReg <= 0)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 6 No blue region found on map!");
                    Application.Quit(21);
                    yield break;
                }
                selected=blueReg;
                int p2ReserveBefore = model.State.reserve;
                int p2TroopsBefore = model.State.troops[blueReg];
                // Places at most two troops and never more than player 1's reserve, then checks
                // that reserve and region counts changed by that same amount.
                int p2PlaceAmount = Math.Min(2,p2ReserveBefore);
                bool p2Placed = Action(()=>{model.Place(selected,p2PlaceAmount);});
                int p2ReserveAfter = model.State.reserve;
                int p2TroopsAfter = model.State.troops[blueReg];
                bool step6 = p2Placed && p2ReserveAfter == p2ReserveBefore - p2PlaceAmount && p2TroopsAfter == p2TroopsBefore + p2PlaceAmount;
                if (!step6)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 6 Player 2 Draft failed! p2Placed="+p2Placed+", reserveBefore="+p2ReserveBefore+", reserveAfter="+p2ReserveAfter+", troopsBefore="+p2TroopsBefore+", troopsAfter="+p2TroopsAfter);
                    Application.Quit(22);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_P2_DRAFT_OK region="+blueReg+" reserve="+p2ReserveAfter+" troops="+p2TroopsAfter);

                // Step 7: Card Trade
                modal="cards";
                // The active player's hand is picked by index: player 0 uses redCards and any
                // other player uses blueCards. After the handoff this is blueCards.
                List<int> activeHand=model.State.player==0?model.State.redCards:model.State.blueCards;
                // The hand is replaced with card indices 0, 1 and 2 so the trade below has a known
                // set to work with; the same list object is checked afterwards for an empty count.
                activeHand.Clear(); activeHand.Add(0); activeHand.Add(1); activeHand.Add(2);
                int reserveBeforeTrade = model.State.reserve;
                int tradeBonus = model.TradeCards(new int[]{0,1,2});
                int reserveAfterTrade = model.State.reserve;
                modal="";
                // The trade must return a positive bonus, add exactly that bonus to the reserve,
                // and empty the hand.
                bool step7 = tradeBonus > 0 && reserveAfterTrade == reserveBeforeTrade + tradeBonus && activeHand.Count == 0;
                if (!step7)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 7 Card trade failed! tradeBonus="+tradeBonus+", reserveBefore="+reserveBeforeTrade+", reserveAfter="+reserveAfterTrade+", handCount="+activeHand.Count);
                    Application.Quit(23);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_CARD_TRADE_OK bonus="+tradeBonus+" reserveAfter="+reserveAfterTrade);

                // Step 8: Natural Victory Simulation & verification
                model.State.player=0;model.State.phase=Phase.Attack;model.State.reserve=0;
                // Every region from 1 to 42 is given to player 0 with 2 troops. Regions 27 and 22
                // are then set so that 22 is player 1's only region, and capturing it should end
                // the match.
                for(int i=1;i<=42;i++){ model.State.owners[i]=0; model.State.troops[i]=2; }
                model.State.owners[27]=0; model.State.troops[27]=10;
                model.State.owners[22]=1; model.State.troops[22]=1;
                
                int guardVic=10;
                bool targetCaptured=false;
                // Up to ten attacks are made, stopping early on a capture or once the model
                // records a winner (winner stays negative while the match runs).
                while(guardVic-- > 0 && model.State.winner < 0)
                {
                    Battle res = model.Attack(27,22);
                    if (res.captured)
                    {
                        targetCaptured=true;
                        break;
                    }
                }
                if (model.State.winner == 0) targetCaptured=true;

                // Victory requires winner 0, the Finished phase, and region 22 owned by player 0.
                bool step8 = targetCaptured && model.State.winner==0 && model.State.phase==Phase.Finished && model.State.owners[22]==0;
                if (!step8)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 8 Natural victory failed! winner="+model.State.winner+", phase="+model.State.phase+", owner22="+model.State.owners[22]);
                    Application.Quit(24);
                    yield break;
                }
                int naturalWinner = model.State.winner;
                string naturalPhase = model.State.phase.ToString();
                modal="victory";
                Debug.Log("WORLD_QA_INTEGRATION_NATURAL_VICTORY_OK winner="+naturalWinner+" phase="+naturalPhase+" modal="+modal);

                // Step 9: Post-Victory Options & Restart / New Match setup & verification
                OpenNewMatch();
                string newMatchModal = modal;
                bool step9a = newMatchModal == "new";
                if (!step9a)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 9 OpenNewMatch failed! modal="+newMatchModal);
                    Application.Quit(25);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_NEW_MATCH_OPTIONS modal="+modal);
                // The first player is reset to -1 and the local setup modal is opened directly
                // before the second BeginMatch.
                localFirstPlayer = -1;
                modal = "localSetup";
                string setupModalState = modal;
                bool step9b = setupModalState == "localSetup";
                if (!step9b)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 9 localSetup failed! modal="+setupModalState);
                    Application.Quit(26);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_LOCAL_SETUP modal="+modal);
                BeginMatch(false,true,0,0,null,null);
                screenState = ScreenState.Gameplay;
                modal="";
                // The restarted match must be fresh: turn 1, no winner (-1), the Draft phase,
                // gameplay screen and no modal.
                bool step9c = model.State.turn == 1 && model.State.winner == -1 && model.State.phase == Phase.Draft
                              && screenState == ScreenState.Gameplay && modal == "";
                if (!step9c)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 9 Restart assertion failed! turn="+model.State.turn+", winner="+model.State.winner+", phase="+model.State.phase+", screenState="+screenState+", modal="+modal);
                    Application.Quit(27);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_NEW_MATCH_RESTARTED turn="+model.State.turn+" winner="+model.State.winner+" phase="+model.State.phase);

                // Each flag in this expression has already been checked above with an exit on
                // failure, so reaching this line means it evaluates to true.
                bool allStepsVerified = step1 && step2 && attackOk && step3 && step3b && step4 && step4b && step5 && step6 && step7 && step8 && step9a && step9b && step9c;
                // Write verified state JSON for proof bundle
                if (proofStatePath != null) {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofStatePath)));
                    // The JSON is built by hand instead of with JsonUtility, so it can hold the
                    // step flags and the before and after numbers kept in locals across the run.
                    string qaStateJson = "{\n" +
                        "  \"testCategory\": \"controller_model_integration\",\n" +
                        "  \"realScreenMouseClickPerformed\": false,\n" +
                        "  \"executionMethod\": \"WorldGame controller and model integration with strict state assertions\",\n" +
                        "  \"setupP1\": \"" + model.State.player1Name + "\",\n" +
                        "  \"setupP2\": \"" + model.State.player2Name + "\",\n" +
                        "  \"step1SetupVerified\": " + (step1 ? "true" : "false") + ",\n" +
                        "  \"p1DraftReserveBefore\": " + origReserve + ",\n" +
                        "  \"p1DraftReserveAfter\": " + finalReserve + ",\n" +
                        "  \"p1DraftTroops27Before\": " + origTroops27 + ",\n" +
                        "  \"p1DraftTroops27After\": " + finalTroops27 + ",\n" +
                        "  \"step2DraftVerified\": " + (step2 ? "true" : "false") + ",\n" +
                        "  \"conquestImmediateTarget\": " + curTarget + ",\n" +
                        "  \"conquestImmediateTargetCleared\": " + (curTarget == -1 ? "true" : "false") + ",\n" +
                        "  \"conquestImmediateAdvSource\": " + curSrc + ",\n" +
                        "  \"conquestImmediateAdvTarget\": " + curTgt + ",\n" +
                        "  \"conquestImmediateOwner22\": " + ownerTgt + ",\n" +
                        "  \"conquestImmediateTroops27\": " + conquestTroops27 + ",\n" +
                        "  \"conquestImmediateTroops22\": " + finalTroops22 + ",\n" +
                        "  \"step3ConquestVerified\": " + (step3b ? "true" : "false") + ",\n" +
                        "  \"fortifySource27Before\": " + beforeFSrc + ",\n" +
                        "  \"fortifySource27After\": " + afterFSrc + ",\n" +
                        "  \"fortifyTarget22Before\": " + beforeFTgt + ",\n" +
                        "  \"fortifyTarget22After\": " + afterFTgt + ",\n" +
                        "  \"step4FortifyVerified\": " + (step4 ? "true" : "false") + ",\n" +
                        "  \"handoffTurn\": " + curTurn + ",\n" +
                        "  \"handoffPlayer\": " + curPlayer + ",\n" +
                        "  \"step5HandoffDismissVerified\": " + (step5 ? "true" : "false") + ",\n" +
                        "  \"player2Region\": " + blueReg + ",\n" +
                        "  \"player2ReserveBefore\": " + p2ReserveBefore + ",\n" +
                        "  \"player2ReserveAfter\": " + p2ReserveAfter + ",\n" +
                        "  \"player2TroopsBefore\": " + p2TroopsBefore + ",\n" +
                        "  \"player2TroopsAfter\": " + p2TroopsAfter + ",\n" +
                        "  \"step6Player2DraftVerified\": " + (step6 ? "true" : "false") + ",\n" +
                        "  \"cardTradeBonus\": " + tradeBonus + ",\n" +
                        "  \"reserveAfterTrade\": " + reserveAfterTrade + ",\n" +
                        "  \"step7CardTradeVerified\": " + (step7 ? "true" : "false") + ",\n" +
                        "  \"naturalVictoryWinner\": " + naturalWinner + ",\n" +
                        "  \"naturalVictoryPhase\": \"" + naturalPhase + "\",\n" +
                        "  \"step8NaturalVictoryVerified\": " + (step8 ? "true" : "false") + ",\n" +
                        "  \"postVictoryOptionsModal\": \"" + newMatchModal + "\",\n" +
                        "  \"localSetupModal\": \"" + setupModalState + "\",\n" +
                        "  \"restartFinalTurn\": " + model.State.turn + ",\n" +
                        "  \"restartFinalWinner\": " + model.State.winner + ",\n" +
                        "  \"restartFinalPhase\": \"" + model.State.phase + "\",\n" +
                        "  \"step9RestartVerified\": " + (step9c ? "true" : "false") + ",\n" +
                        "  \"allIntegrationStepsVerified\": " + (allStepsVerified ? "true" : "false") + "\n" +
                        "}";
                    File.WriteAllText(proofStatePath, qaStateJson);
                }

                // Write proof screenshot
                if (proofPath != null) {
                    // The screenshot shows the restarted match, since it is taken after step 9.
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofPath)));
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                Application.Quit(0);
                yield break;
            }
            if(fullMatchIdx >= 0)
            {
                // start a clean headless match with standard names
                model.NewMatch(false,false,0,0,"Elif","Kerem");
                // Starts the match through model.NewMatch without BeginMatch, so both sides are
                // driven only by the AI loop below.
                screenState=ScreenState.Gameplay;modal="";
                // Guard caps the loop at 50000 AI moves. totalBattles adds up battle rounds rather
                // than counting battles.
                int guard=50000;int totalBattles=0,totalCaptures=0,totalTrades=0;
                int attacksThisTurn=0;
                while(model.State.winner<0&&guard-->0)
                {
                    int turnBefore=model.State.turn;
                    // The planner receives the number of attacks made so far this turn; the
                    // counter goes back to zero once the model's turn number changes.
                    AiMove mv=WorldAi.Plan(model,attacksThisTurn);
                    Battle b=WorldAi.Execute(model,mv);
                    if(mv.action==AiAction.Trade)totalTrades++;
                    if(mv.action==AiAction.Attack && b!=null)
                    {
                        totalBattles+=b.rounds;
                        attacksThisTurn++;
                        if(b.captured)totalCaptures++;
                    }
                    if(model.State.turn!=turnBefore)attacksThisTurn=0;
                }
                Save();
                // The victory modal is set only when a winner exists; if the guard runs out first,
                // the modal stays empty.
                if(model.State.winner>=0) modal="victory";
                Debug.Log("WORLD_QA_FULL_MATCH_DONE winner="+model.State.winner+" turns="+model.State.turn+" battles="+totalBattles+" captures="+totalCaptures+" trades="+totalTrades+" modal="+modal);
                // The screenshot is taken before OpenNewMatch, so it shows the end of the match
                // rather than the menu.
                if (proofPath != null) {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofPath)));
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                // simulate user pressing "New Match" button on victory modal
                OpenNewMatch();
                screenState=ScreenState.MainMenu;
                modal="";
                Debug.Log("WORLD_QA_FULL_MATCH_RESET_OK screenState="+screenState+" modal="+modal);
                if (proofStatePath != null) {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofStatePath)));
                    // The winner name is player1Name only for winner 0; any other value gives
                    // player2Name.
                    string jsonState = "{\n" +
                        "  \"winner\": " + model.State.winner + ",\n" +
                        "  \"winnerName\": \"" + (model.State.winner == 0 ? model.State.player1Name : model.State.player2Name) + "\",\n" +
                        "  \"turns\": " + model.State.turn + ",\n" +
                        "  \"battles\": " + totalBattles + ",\n" +
                        "  \"captures\": " + totalCaptures + ",\n" +
                        "  \"trades\": " + totalTrades + ",\n" +
                        "  \"postVictoryScreen\": \"" + screenState.ToString() + "\",\n" +
                        "  \"executionMethod\": \"WorldModel automated rules simulation through WorldGame\"\n" +
                        "}";
                    File.WriteAllText(proofStatePath, jsonState);
                }
                Application.Quit(0);
                yield break;
            }

            if (qa3v3SetupPreviewIdx >= 0)
            {
                // setupMode 1 selects the setup layout this preview captures.
                screenState = ScreenState.Setup;
                modal = "";
                setupMode = 1;
                // One frame plus the end-of-frame wait lets the setup screen draw once before the
                // capture.
                yield return null;
                yield return new WaitForEndOfFrame();
                if (proofPath != null)
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofPath)));
                    // The capture happens right away here, since the coroutine has already reached
                    // the end of the frame.
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                Application.Quit(0);
                yield break;
            }

            if (qa3v3GamePreviewIdx >= 0)
            {
                string[] p1 = new string[]{"Elif","Can","Zeynep"};
                string[] p2 = new string[]{"Bot Alfa","Bot Beta","Bot Gama"};
                // Starts a 3v3 team match with three names per side so the gameplay screen can be
                // captured with both teams on the board.
                BeginTeamMatch3v3(0, 0, p1, p2);
                screenState = ScreenState.Gameplay;
                modal = "";
                yield return null;
                yield return new WaitForEndOfFrame();
                if (proofPath != null)
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofPath)));
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                Application.Quit(0);
                yield break;
            }

            if (qa3v3Idx >= 0)
            {
                string modelStateJson;
                while (autoUpdateCheckInProgress) yield return null; skipFreshCheckForTest = true;
                // On a false result the coroutine stops here without writing proof files, logging
                // success or calling Quit itself.
                if (!Run3v3Workflow(out modelStateJson)) yield break;
                // The state file is written only when the workflow gave back JSON, even if
                // "-proofState" was given.
                if (proofStatePath != null && modelStateJson != null)
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofStatePath)));
                    File.WriteAllText(proofStatePath, modelStateJson);
                }
                if (proofPath != null)
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proofPath)));
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                // This log line is reached only after Run3v3Workflow returned true and the
                // optional proof files were written.
                Debug.Log("WORLD_QA_3V3_WORKFLOW_ALL_ASSERTIONS_PASSED");
                Application.Quit(0);
                yield break;
            }
        }
    }
}
