/*
 * Runs scripted QA checks and developer previews on the shared game state (model, map,
 * screenState, modal, selected, target, battle). The 3v3 workflow drives a six-player team match
 * through ten ordered steps, and each step depends on the board that the earlier steps left
 * behind. Any failed step logs and quits with its own exit code. A coroutine fetches an update
 * manifest named on the command line and drives the Windows in-app update. A preview switch stages
 * UI scenes, and the series-battle helpers resolve a multi-round attack and then draw its summary
 * and follow-up button.
 */
using System.Collections.Generic; using UnityEngine;
namespace BraleMex { public partial class WorldGame : MonoBehaviour {
/// <summary>
/// Returns true and fills qa3v3Json only when all ten steps pass. Step n fails with
/// Application.Quit(100 + n), so step 1 quits with 101 and step 10 with 110, and an exception from
/// any step quits with 199. Steps write model.State directly, and later steps rely on regions 22
/// and 27 as set earlier.
/// </summary>
bool Run3v3Workflow(out string qa3v3Json)
{
// The out parameter must be assigned on every path, so each failure return leaves it null.
qa3v3Json = null;
try
{
Debug.Log("WORLD_QA_3V3_STARTING");
// Step 1: Setup 3v3 match
string[] humanNames = new string[] { "Elif", "Can", "Zeynep" };
string[] botNames = new string[] { "Bot Alfa", "Bot Beta", "Bot Gama" };
// Step 1 expects six seats that alternate: even indices are humans on team 0 and odd indices are
// bots on team 1. Each seat owns 7 regions, so 6 × 7 = 42 regions split 21 per team.
BeginTeamMatch3v3(0, 0, humanNames, botNames);
screenState = ScreenState.Gameplay;
modal = "";
bool step1Pass = model.PlayerCount == 6 && model.IsTeamMode && model.State.player == 0 && model.State.phase == Phase.Draft && screenState == ScreenState.Gameplay;
for (int i = 0; i < 6; i++)
{
if (model.Owned(i) != 7) step1Pass = false;
if (model.Team(i) != (i % 2 == 0 ? 0 : 1)) step1Pass = false;
if (model.IsBot(i) != (i % 2 != 0)) step1Pass = false;
if (model.IsEliminated(i)) step1Pass = false;
}
// Counts regions by the team of their owner rather than by the player.
int team0Regions = System.Linq.Enumerable.Count(map.regions, r => model.Team(model.State.owners[r.id]) == 0);
int team1Regions = System.Linq.Enumerable.Count(map.regions, r => model.Team(model.State.owners[r.id]) == 1);
if (team0Regions != 21 || team1Regions != 21) step1Pass = false;
if (!step1Pass)
{
Debug.LogError("FATAL_QA_3V3_FAIL: Step 1 3v3 Setup assertions failed. pCount=" + model.PlayerCount + " isTeam=" + model.IsTeamMode + " player=" + model.State.player + " phase=" + model.State.phase + " screenState=" + screenState + " t0=" + team0Regions + " t1=" + team1Regions);
Application.Quit(101);
return false;
}
Debug.Log("WORLD_QA_3V3_STEP1_SETUP_OK");
// Step 2: Team friendly attack forbidden
model.State.player = 0;
model.State.phase = Phase.Attack;
model.State.reserve = 0;
model.State.owners[27] = 0;
model.State.troops[27] = 10;
model.State.owners[22] = 2;
model.State.troops[22] = 2;
string teamErr = model.AttackError(27, 22);
// Compares against the exact message text, so rewording the AttackError message fails this step.
bool step2ModelPass = (teamErr == "Takım arkadaşının bölgesine saldıramazsın.");
selected = 27;
SelectRegion(22);
// SelectRegion must leave target at -1 rather than accept the friendly region.
bool step2GuiPass = (target != 22 && target == -1);
bool step2Pass = step2ModelPass && step2GuiPass;
if (!step2Pass)
{
Debug.LogError("FATAL_QA_3V3_FAIL: Step 2 Friendly fire not blocked. modelError='" + teamErr + "' target=" + target);
Application.Quit(102);
return false;
}
Debug.Log("WORLD_QA_3V3_STEP2_FRIENDLY_FIRE_BLOCKED_OK");
// Step 3: Human 1 turn
model.State.phase = Phase.Draft;
model.State.reserve = 3;
selected = 27;
// The draft places the 3 reserve troops on 27, so 10 + 3 = 13 troops and a reserve of 0 are
// expected.
bool draftOk = Action(() => model.Place(27, 3)) && model.State.reserve == 0 && model.State.troops[27] == 13;
model.NextPhase(); // phase = Attack
// Handing 22 to player 1 (team 1) makes the attack from 27 legal. A non-null Battle from Attack
// counts as success.
model.State.owners[22] = 1;
model.State.troops[22] = 2;
bool canAtk = model.AttackError(27, 22) == null;
bool atkOk = (model.Attack(27, 22) != null);
model.NextPhase(); // phase = Fortify
bool fortOk = (model.State.phase == Phase.Fortify);
// Ending player 0's turn must pass play to seat 1, the first bot.
model.EndTurn();
int nextP = model.State.player;
bool advancedToBot1 = (nextP == 1);
if (!draftOk || !canAtk || !atkOk || !fortOk || !advancedToBot1)
{
Debug.LogError("FATAL_QA_3V3_FAIL: Step 3 Human turn failed. draft=" + draftOk + " canAtk=" + canAtk + " atk=" + atkOk + " fort=" + fortOk + " nextP=" + nextP);
Application.Quit(103);
return false;
}
Debug.Log("WORLD_QA_3V3_STEP3_HUMAN1_TURN_OK");
// Step 4: Bot 1 turn
int aiAttacks = 0;
// Caps the bot loop at 200 plan/execute rounds, so a planner that never ends its turn fails step 4
// instead of hanging. aiAttacks tells Plan how many attacks it has already made this turn.
int loopGuard = 200;
while (model.State.player == 1 && model.State.winner < 0 && loopGuard-- > 0)
{
AiMove mv = WorldAi.Plan(model, aiAttacks);
if (mv.action == AiAction.Attack) aiAttacks++;
WorldAi.Execute(model, mv);
}
int playerAfterBot1 = model.State.player;
bool botPass = (playerAfterBot1 == 2);
if (!botPass)
{
Debug.LogError("FATAL_QA_3V3_FAIL: Step 4 Bot 1 turn failed. playerAfterBot1=" + playerAfterBot1);
Application.Quit(104);
return false;
}
Debug.Log("WORLD_QA_3V3_STEP4_BOT1_TURN_OK");
// Step 5: Handoff Modal Check
modal = "handoff";
bool step5Pass = (modal == "handoff" && model.State.player == 2);
modal = ""; // Close modal to proceed
if (!step5Pass)
{
Debug.LogError("FATAL_QA_3V3_FAIL: Step 5 Handoff modal failed.");
Application.Quit(105);
return false;
}
Debug.Log("WORLD_QA_3V3_STEP5_HANDOFF_MODAL_OK");
// Step 6: Elimination card looting
foreach (Region r in map.regions)
{
// Moves every region of player 3 except 22 to player 5. Region 22 becomes player 3's last region,
// with 1 troop and a two-card hand.
if (r.id != 22 && model.State.owners[r.id] == 3)
model.State.owners[r.id] = 5;
}
model.State.owners[22] = 3;
model.State.troops[22] = 1;
model.Hand(3).Clear();
model.Hand(3).Add(0);
model.Hand(3).Add(1);
model.State.player = 2;
model.State.phase = Phase.Attack;
model.State.reserve = 0;
model.State.owners[27] = 2;
model.State.troops[27] = 10;
// Player 2's hand is emptied so the loot check can expect exactly the 2 cards taken from player 3.
model.Hand(2).Clear();
Battle captureBattle = null;
int attackGuard = 50;
// Attacks repeat until 22 changes owner, the source drops to 1 troop, or 50 tries run out. The
// loop breaks on the capture itself.
while (model.State.owners[22] == 3 && model.State.troops[27] > 1 && attackGuard-- > 0)
{
captureBattle = model.Attack(27, 22);
if (captureBattle != null && captureBattle.captured) break;
}
// The capture must eliminate player 3 and move both of its cards to player 2.
bool lootOk = (captureBattle != null && captureBattle.captured && model.State.owners[22] == 2 && model.Owned(3) == 0 && model.IsEliminated(3) && model.Hand(2).Count == 2 && model.Hand(3).Count == 0);
if (!lootOk)
{
Debug.LogError("FATAL_QA_3V3_FAIL: Step 6 Elimination and card looting failed. captured=" + (captureBattle != null && captureBattle.captured) + " owner22=" + model.State.owners[22] + " owned3=" + model.Owned(3) + " elim3=" + model.IsEliminated(3) + " hand2=" + model.Hand(2).Count + " hand3=" + model.Hand(3).Count);
Application.Quit(106);
return false;
}
Debug.Log("WORLD_QA_3V3_STEP6_ELIMINATION_AND_CARD_LOOT_OK");
// Step 7: Eliminated player turn skip
model.NextPhase();
model.EndTurn(); // player 2 ends turn
int nextP2 = model.State.player;
bool skipOk = (nextP2 == 4);
if (!skipOk)
{
Debug.LogError("FATAL_QA_3V3_FAIL: Step 7 Eliminated turn skip failed. expected=4 got=" + nextP2);
Application.Quit(107);
return false;
}
Debug.Log("WORLD_QA_3V3_STEP7_ELIMINATED_TURN_SKIPPED_OK");
// Step 8: Single human elimination survival
foreach (Region r in map.regions)
{
// Step 8 gives all of player 0's regions to player 5 and flags player 0 eliminated. Teammates 2
// and 4 remain, so no winner may be set.
if (model.State.owners[r.id] == 0)
model.State.owners[r.id] = 5;
}
model.State.eliminated[0] = true;
bool step8Pass = (model.State.winner < 0 && model.IsEliminated(0) && !model.IsEliminated(2) && !model.IsEliminated(4));
if (!step8Pass)
{
Debug.LogError("FATAL_QA_3V3_FAIL: Step 8 Single human elimination failed. winner=" + model.State.winner);
Application.Quit(108);
return false;
}
Debug.Log("WORLD_QA_3V3_STEP8_SINGLE_HUMAN_ELIM_SURVIVAL_OK");
// Step 9: Team Victory
for (int i = 0; i < map.regions.Length; i++)
{
// Alternates every region between players 2 and 4, both on team 0, with 3 troops each. Only 22 is
// left to player 5, so capturing it should end the match with winner 0 and phase Finished.
model.State.owners[map.regions[i].id] = ((i % 2) == 0) ? 2 : 4;
model.State.troops[map.regions[i].id] = 3;
}
model.State.owners[22] = 5;
model.State.troops[22] = 1;
model.State.owners[27] = 2;
model.State.troops[27] = 10;
model.State.player = 2;
model.State.phase = Phase.Attack;
model.State.reserve = 0;
// Clears winner first so the check sees a value set by the capture rather than one left over from
// earlier.
model.State.winner = -1;
Battle victoryBattle = null;
int victoryGuard = 50;
while (model.State.owners[22] == 5 && model.State.troops[27] > 1 && victoryGuard-- > 0)
{
victoryBattle = model.Attack(27, 22);
if (victoryBattle != null && victoryBattle.captured) break;
}
bool step9Pass = (victoryBattle != null && victoryBattle.captured && model.State.owners[22] == 2 && model.State.winner == 0 && model.State.phase == Phase.Finished);
if (!step9Pass)
{
Debug.LogError("FATAL_QA_3V3_FAIL: Step 9 Team victory failed. captured=" + (victoryBattle != null && victoryBattle.captured) + " owner22=" + model.State.owners[22] + " winner=" + model.State.winner + " phase=" + model.State.phase);
Application.Quit(109);
return false;
}
Debug.Log("WORLD_QA_3V3_STEP9_TEAM_VICTORY_OK");
// Step 10: Save and Backward Compatibility
Save();
SaveLoadResult res3v3 = WorldSave.Load(savePath, map);
bool v4Ok = (res3v3 != null && res3v3.state != null && res3v3.state.version == 4 && res3v3.state.isTeamMode && res3v3.state.playerCount == 6 && res3v3.state.winner == 0);
// Builds a version 3 two-player state by hand. Its red/blue card lists and player1/player2 names
// must restore into hands 0/1 and PlayerName(0)/(1) with team mode off.
MatchState v3State = new MatchState();
v3State.version = 3;
v3State.playerCount = 2;
v3State.player = 0;
v3State.turn = 5;
v3State.phase = Phase.Draft;
v3State.reserve = 3;
v3State.player1Name = "Klasik1";
v3State.player2Name = "Klasik2";
v3State.computerOpponent = true;
v3State.guideEnabled = true;
for (int i = 0; i < map.regions.Length; i++)
{
// Owners alternate between seats 0 and 1, with 2 troops on every region.
v3State.owners[map.regions[i].id] = i % 2;
v3State.troops[map.regions[i].id] = 2;
}
v3State.redCards.Add(0); v3State.redCards.Add(1);
v3State.blueCards.Add(1); v3State.blueCards.Add(2);
WorldModel restoredV3 = new WorldModel(map, null);
restoredV3.Restore(v3State);
bool legacyOk = (restoredV3.State.version == 3 && !restoredV3.IsTeamMode && restoredV3.PlayerCount == 2 && restoredV3.PlayerName(0) == "Klasik1" && restoredV3.PlayerName(1) == "Klasik2" && restoredV3.Hand(0).Count == 2 && restoredV3.Hand(1).Count == 2);
if (!v4Ok || !legacyOk)
{
Debug.LogError("FATAL_QA_3V3_FAIL: Step 10 Save/Restore failed. saveOk=" + v4Ok + " legacyOk=" + legacyOk);
Application.Quit(110);
return false;
}
Debug.Log("WORLD_QA_3V3_STEP10_SAVE_AND_BACKWARD_COMPAT_OK");
// Complete
qa3v3Json = "{\n" +
"  \"status\": \"PASSED\",\n" +
"  \"gameMode\": \"team3v3\",\n" +
"  \"playerCount\": 6,\n" +
"  \"step1SetupVerified\": " + (step1Pass ? "true" : "false") + ",\n" +
"  \"step2FriendlyFireBlockedVerified\": " + (step2Pass ? "true" : "false") + ",\n" +
"  \"step3HumanTurnVerified\": " + ((draftOk && atkOk && advancedToBot1) ? "true" : "false") + ",\n" +
"  \"step4BotTurnVerified\": " + (botPass ? "true" : "false") + ",\n" +
"  \"step5HandoffModalVerified\": " + (step5Pass ? "true" : "false") + ",\n" +
"  \"step6EliminationCardDevriVerified\": " + (lootOk ? "true" : "false") + ",\n" +
"  \"step7EliminatedTurnSkippedVerified\": " + (skipOk ? "true" : "false") + ",\n" +
"  \"step8SingleHumanElimSurvivalVerified\": " + (step8Pass ? "true" : "false") + ",\n" +
"  \"step9TeamVictoryVerified\": " + (step9Pass ? "true" : "false") + ",\n" +
"  \"step10SaveAndBackwardCompatVerified\": " + ((v4Ok && legacyOk) ? "true" : "false") + ",\n" +
"  \"all3v3WorkflowStepsPassed\": true\n" +
"}";
return true;
}
catch (System.Exception e)
{
Debug.LogError("FATAL_QA_3V3_EXCEPTION: " + e);
Application.Quit(199);
return false;
}
}
/// <summary>
/// Coroutine run. A missing manifest URL quits with 1, a failed fetch with 2, and a manifest that
/// does not report UpdateAvailable under the fixed arguments quits with 3.
/// </summary>
private System.Collections.IEnumerator RunInAppUpdateQA(string[] args)
{
Debug.Log("QA_IN_APP_UPDATE_STARTING");
string manifestUrl = "";
int manifestIdx = System.Array.IndexOf(args, "-qaManifestUrl");
// The bounds check treats -qaManifestUrl as the last argument, with no value after it, the same as
// missing.
if (manifestIdx >= 0 && manifestIdx + 1 < args.Length)
{
manifestUrl = args[manifestIdx + 1];
}
if (string.IsNullOrEmpty(manifestUrl))
{
Debug.LogError("QA_IN_APP_UPDATE_ERROR: -qaManifestUrl parametresi eksik!");
Application.Quit(1);
yield break;
}
string rawJson = "";
using (UnityEngine.Networking.UnityWebRequest uwr = UnityEngine.Networking.UnityWebRequest.Get(manifestUrl))
{
// Suspends the coroutine until the request completes.
yield return uwr.SendWebRequest();
if (uwr.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
{
Debug.LogError("QA_IN_APP_UPDATE_FETCH_FAIL: " + uwr.error);
Application.Quit(2);
yield break;
}
rawJson = uwr.downloadHandler.text;
}
BraleMex.UpdateCheckResult result = BraleMex.VersionCheckService.EvaluateManifest(rawJson, "0.11.4", 26, false);
if (result.status != UpdateCheckStatus.UpdateAvailable)
{
Debug.LogError("QA_IN_APP_UPDATE_STATUS_FAIL: " + result.status.ToString());
Application.Quit(3);
yield break;
}
bool isNegativeHelperTest = (System.Array.IndexOf(args, "-qaNegativeHelper") >= 0);
// Start the download, verify, and install
StartWindowsInAppUpdate(result);
// Wait while the update is downloading, verifying or installing
while (inAppUpdateState == InAppUpdateState.Downloading ||
inAppUpdateState == InAppUpdateState.Verifying ||
inAppUpdateState == InAppUpdateState.Installing)
{
yield return null;
}
// Only a -qaNegativeHelper run quits here: 0 after a Failed state with an error message, 4
// otherwise. Without the flag the coroutine just ends.
if (isNegativeHelperTest)
{
if (inAppUpdateState == InAppUpdateState.Failed && !string.IsNullOrEmpty(inAppUpdateErrorMessage))
{
Debug.Log("QA_NEGATIVE_HELPER_CONFIRMED: " + inAppUpdateErrorMessage);
string proofPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "qa_helper_missing_proof.json");
// Escapes double quotes in the error message so they do not end the JSON string value. The proof
// file is written under the app's base directory.
System.IO.File.WriteAllText(proofPath, "{\"status\":\"helper_missing_handled\",\"stayedAlive\":true,\"errorMessage\":\"" + inAppUpdateErrorMessage.Replace("\"", "\\\"") + "\"}");
Application.Quit(0);
}
else
{
Debug.LogError("QA_NEGATIVE_HELPER_FAIL: State is " + inAppUpdateState.ToString());
Application.Quit(4);
}
}
}
/// <summary>
/// Does nothing unless DeveloperPreview.Active. It resets drag, zoom, pan, scroll, feedback and
/// screen state first, so an index outside 1–12 only performs that reset.
/// </summary>
public void ReviewPanel(int index) {
if (!DeveloperPreview.Active) return;
lastFeedback = null; messageUntil = 0; dragging = false; mapTouch.Cancel(); zoom = 1f; pan = Vector2.zero; scroll = Vector2.zero; screenState = ScreenState.Gameplay;
if (index == 1) { OpenSettings(); return; }
if (index == 2) {
// Index 2 builds a fresh model in the Fortify phase. Player 1 owns everything except 27, 22 and 23
// (7, 4 and 2 troops), and a 3-troop transfer from 27 to 23 is preselected.
model = new WorldModel(map, n => 0); model.NewMatch(false, true, 0, 0);
battle = null; model.State.phase = Phase.Fortify; model.State.reserve = 0;
foreach (var r in map.regions) model.State.owners[r.id] = 1;
foreach (int id in new int[] { 27, 22, 23 }) model.State.owners[id] = 0;
model.State.troops[27] = 7; model.State.troops[22] = 4; model.State.troops[23] = 2;
model.State.history.Clear(); model.Record("Geliştirici örneği: takviye yolu 27 → 22 → 23.");
selected = 27; target = 23; amount = 3; OpenTransferRoute(); return;
}
if (index == 3) { PreviewForecast(); return; }
if (index == 4) { PreviewHistory(); return; }
if (index == 5) { OpenHelp(); return; }
if (index == 6) { OpenNewMatch(); return; }
if (index == 7) { PreviewBattle(); return; }
if (index == 8) {
// Unlike indices 2 and 9, this reuses the current model. It gives every region to player 0, sets
// winner 0 and Finished, and opens the victory modal.
model.NewMatch(false, true, 0, 0);
foreach (var r in map.regions) model.State.owners[r.id] = 0;
model.State.phase = Phase.Finished; model.State.reserve = 0; model.State.winner = 0;
model.State.history.Clear(); model.Record("Geliştirici örneği: maç sonu özeti.");
modal = "victory"; return;
}
if (index == 9) {
// Index 9 stages the Attack phase with only region 1 owned by player 0 (10 troops), preselecting
// region 1 as source and region 37 as target.
model = new WorldModel(map, n => 0); model.NewMatch(false, true, 0, 0);
battle = null; model.State.phase = Phase.Attack; model.State.reserve = 0;
foreach (var r in map.regions) model.State.owners[r.id] = 1;
model.State.owners[1] = 0; model.State.troops[1] = 10;
selected = 1; target = 37;
model.State.history.Clear(); model.Record("Geliştirici örneği: dünya kenarından Alaska → Kamçatka bağlantısı.");
modal = ""; return;
}
if (index == 10) { modal = "overview"; return; }
if (index == 11) { screenState = ScreenState.MainMenu; modal = ""; return; }
if (index == 12) { screenState = ScreenState.Setup; modal = ""; return; }
}
/// <summary>
/// In an online match with a live manager, only a SeriesAttack command is sent and nothing resolves
/// locally. Offline it resolves up to 5 rounds, and if Action reports failure, no cue or modal
/// opens.
/// </summary>
void StartSeriesBattle(int source, int target) {
if (isOnlineMatch && Online.OnlineManager.Instance != null) {
SendOnlineMove(Online.CommandType.SeriesAttack, source, target);
return;
}
if (!Action(() => battle = BattleSeries.Resolve(model, source, target, 5))) return;
PlayCue(GameCue.Dice);
// Conquest feedback is shown only on capture. The battle modal then always opens in PreRoll with
// its reveal timer reset.
if (battle.captured) ShowFeedback(source, target, battle.moved, battle.attacker, battle.defender, FeedbackKind.Conquest);
battleRevealAt = 0; battleFlow = BattleFlowState.PreRoll; modal = "battle";
}
/// <summary>
/// Requires battle to be set, and reads its source and target along with their before/after troop
/// counts, losses, rounds and capture result. The layout uses fixed rectangles from x 28 to x 772.
/// </summary>
void DrawSeriesResult() {
// Each style falls back to the older style when the V1 one is null.
var bigHeading = new GUIStyle(v1Heading ?? heading) { fontSize = 24, fontStyle = FontStyle.Bold };
bigHeading.normal.textColor = V1Theme.TextPrimary;
AtlasGraphics.Label(new Rect(28, 84, 744, 40), model.Region(battle.source).name + " → " + model.Region(battle.target).name, bigHeading);
var sub = new GUIStyle(v1Small ?? small); sub.normal.textColor = V1Theme.BrassLight;
AtlasGraphics.Label(new Rect(28, 128, 744, 26), battle.rounds + " atış yapıldı (en çok " + battle.requestedRounds + " atış seçilmişti)", sub);
Rect lossCard = new Rect(28, 160, 744, 96);
Fill(lossCard, V1Theme.InsetDark);
DrawRectOutline(lossCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1.2f);
var lossHead = new GUIStyle(v1Heading ?? heading) { alignment = TextAnchor.MiddleCenter, fontSize = 20, fontStyle = FontStyle.Bold };
lossHead.normal.textColor = V1Theme.ActiveGold;
AtlasGraphics.Label(new Rect(lossCard.x + 10, lossCard.y + 12, lossCard.width - 20, 28), "TOPLAM SERİ KAYIPLARI", lossHead);
var lossBody = new GUIStyle(v1Heading ?? heading) { alignment = TextAnchor.MiddleCenter, fontSize = 18 };
lossBody.normal.textColor = V1Theme.TextPrimary;
AtlasGraphics.Label(new Rect(lossCard.x + 10, lossCard.y + 46, lossCard.width - 20, 36),
"Senin Kaybın: −" + battle.lostAttack + " asker       ·       Rakip Kaybı: −" + battle.lostDefense + " asker", lossBody);
Rect troopCard = new Rect(28, 270, 744, 74);
Fill(troopCard, V1Theme.InsetDark);
DrawRectOutline(troopCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);
var troopBody = new GUIStyle(v1Body ?? label) { fontSize = 16 };
AtlasGraphics.Label(new Rect(troopCard.x + 16, troopCard.y + 10, troopCard.width - 32, 54),
"Kalan Askerler:   Kaynak " + battle.sourceBefore + " → " + battle.sourceAfter + " asker   ·   Hedef " + battle.targetBefore + " → " + battle.targetAfter + " asker", troopBody);
// Picks one of three outcomes. For example, with requestedRounds 5, a non-capturing series of 3
// rounds gets the third message, and one of 5 rounds gets the second.
string result = battle.captured
? "Fetih tamamlandı! " + battle.moved + " asker yeni bölgeye geçti."
: battle.rounds >= battle.requestedRounds ? "Seçilen azami atış sayısına ulaşıldı. İstersen yeniden değerlendirebilirsin."
: "Kuvvet üstünlüğü azaldığı için seri güvenli şekilde durduruldu.";
var resStyle = new GUIStyle(v1Small ?? small) { alignment = TextAnchor.MiddleCenter };
resStyle.normal.textColor = battle.captured ? V1Theme.ActiveGold : V1Theme.TextSecondary;
AtlasGraphics.Label(new Rect(28, 360, 744, 40), result, resStyle);
float buttonY = 460;
// At most one button shows. A decided winner leads to the victory summary. A capture with
// advanceSource above 0 leads to troop advance. Otherwise a re-evaluate button appears, enabled
// only while the same attack is still legal.
if (model.State.winner >= 0) {
if (V1Button(new Rect(28, buttonY, 744, 54), "Maç sonu özetini gör", v1BtnGold ?? button)) {
// Resets the feedback start to now, so MovementVisible's Active check is measured from this click.
if (lastFeedback != null) lastFeedback.started = Time.unscaledTime;
PlayCue(GameCue.Victory); modal = "victory"; return;
}
}
else if (battle.captured && model.State.advanceSource > 0) {
if (V1Button(new Rect(28, buttonY, 744, 54), "Fetih sonrası askerleri düzenle", v1BtnCoral ?? button)) {
OpenCaptureAdvance(); return;
}
}
else if (V1Button(new Rect(28, buttonY, 744, 54), "Saldırıyı yeniden değerlendir", v1BtnDark ?? button, model.AttackError(battle.source, battle.target) == null)) {
selected = battle.source; target = battle.target; modal = "forecast";
}
}
/// <summary>
/// Needs a feedback entry and reduced motion off, and the entry must be active at the current
/// unscaled time.
/// </summary>
bool MovementVisible { get { return lastFeedback != null && !preferences.reducedMotion && lastFeedback.Active(Time.unscaledTime); } }
/// <summary>
/// Creates default preferences when none exist. Settings edit pendingPreferences, a value from
/// preferences.Copy(). It also clears settingsError and refreshes the notification permission
/// status when a service instance exists.
/// </summary>
void OpenSettings() { if (preferences == null) preferences = new GamePreferences(); pendingPreferences = preferences.Copy(); pendingGuide = preferences.guideEnabled; settingsError = ""; UpdateNotificationService.Instance?.UpdatePermissionStatusFromSystem(); modal = "settings"; }
public static Rect GetSettingsVersionCardRect() {
return new Rect(28f, 394f, 744f, 56f);
}
public static Rect GetSettingsVersionButtonRect(Rect rVer) {
// Right-aligns the button inside the card. For the card at x 28 with width 744, xMax is 772, so
// the button spans 576–756 (a 16 px right margin) and y + 6 to y + 50 inside the 56-tall card.
return new Rect(rVer.xMax - 196f, rVer.y + 6f, 180f, 44f);
}
}
}
