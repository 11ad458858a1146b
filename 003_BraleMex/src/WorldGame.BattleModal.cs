using System;
using System.Linq;
using System.Timers;
using Unity.Netcode;
using TMPro;
using Unity.Services.Authentication;
using UnityEngine;
using UnityEngine.UI;

#if UNITY_WSA
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
#endif
using UnityEngine.Networking;
namespace BraleMex{
public partial class WorldGame:MonoBehaviour{
    void DrawBattle(){
        if(isAwaitingDefense && activePrepareBattle != null)
        {
            DrawBattlePreparation(activePrepareBattle);
            return;
        }
        int source = battle != null ? battle.source : (battleSource > 0 ? battleSource : selected);
        int target = battle != null ? battle.target : (battleTarget > 0 ? battleTarget : this.target);
        if(source <= 0 || target <= 0 || model == null)
        {
            modal = "";
            return;
        }

        if(battle != null && battle.requestedRounds > 1)
        {
            DrawSeriesResult();
            return;
        }

        int ownerAttacker = battle != null ? battle.attacker : model.State.owners[source];
        int ownerDefender = battle != null ? battle.defender : model.State.owners[target];

        // Timing meter for the precision skill
        if((battleFlow == BattleFlowState.PreRoll || battleFlow == BattleFlowState.DefenderPreRoll) && battle == null)
        {
            if(Time.unscaledTime >= battleTimeoutAt)
            {
                timingMeterStopped = false;
                ExecuteBattleRoll();
            }
            else if(!timingMeterStopped)
            {
                float activeMeterFreq = CombatSkillConfig.GetPlatformFrequency(activeCombatCard, UnityEngine.Application.isMobilePlatform);
                float totalTime = (Time.unscaledTime - timingStartTime) * activeMeterFreq + timingInitialPhase;
                timingMeterValue = Mathf.PingPong(totalTime, 1f);
            }
        }

        if(battle != null)
        {
            if(Time.unscaledTime < battleRevealAt)
                battleFlow = BattleFlowState.Rolling;
            else
                battleFlow = BattleFlowState.Result;
        }

        if(battleFlow == BattleFlowState.PreRoll || battleFlow == BattleFlowState.DefenderPreRoll)
        {
            if(battle == null)
            {
                if(Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Space)
                {
                    isTimingCharging = true;
                    Event.current.Use();
                }
                else if(Event.current.type == EventType.KeyUp && Event.current.keyCode == KeyCode.Space && isTimingCharging)
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                    Event.current.Use();
                }
            }
        }

        if(AtlasGraphics.Available)
        {
            DrawAtlasBattlePresentation(source, target, ownerAttacker, ownerDefender, null);
            return;
        }

        // HEADER & TITLE
        GUIStyle titleStyle = new GUIStyle(v1Heading ?? heading) { fontSize=28, fontStyle=FontStyle.Bold, alignment=TextAnchor.MiddleLeft };
        titleStyle.normal.textColor = BattleLayout.GoldText;
        Vector2 titleSize = titleStyle.CalcSize(new GUIContent("SAVAŞ"));
        Rect titleRect = new Rect(32, 20, titleSize.x + 8, 48);
        AtlasGraphics.Label(titleRect, "SAVAŞ", titleStyle);

        if(battleFlow == BattleFlowState.DefenderPreRoll)
        {
            GUIStyle sWarn = new GUIStyle(v1Heading ?? heading) { fontSize=18, fontStyle=FontStyle.Bold, alignment=TextAnchor.MiddleLeft };
            sWarn.normal.textColor = new Color32(245,238,219,255);
            string warnTxt = "· SAVUNMA SIRASI (" + model.PlayerName(ownerDefender).ToUpper() + ")";
            AtlasGraphics.Label(new Rect(titleRect.xMax + 12, 20, 600, 48), warnTxt, sWarn);
        }

        GUIStyle sTitleSub = new GUIStyle(v1Body ?? label) { fontSize=14, alignment=TextAnchor.MiddleRight };
        sTitleSub.normal.textColor = new Color32(142,167,174,255);
        string modeTxt = model.State.allowSkillDice ? "BECERİLİ ZAR · EN DÜŞÜK ZARA +1/+2/+3 BONUS" : "KLASİK ZAR MODU";
        AtlasGraphics.Label(BattleLayout.GetOceanTitleRect(), modeTxt, sTitleSub);

        // Route line: source → target
        GUIStyle sRoute = new GUIStyle(v1Heading ?? heading) { fontSize=18, fontStyle=FontStyle.Bold, alignment=TextAnchor.MiddleLeft };
        sRoute.normal.textColor = new Color32(245,238,219,255);
        string routeTxt = model.Region(source).name + " → " + model.Region(target).name + " · Komşu Bölge Çatışması";
        AtlasGraphics.Label(BattleLayout.GetOceanRouteRect(), routeTxt, sRoute);

        string atkMsg = battleFlow == BattleFlowState.PreRoll ? "Zar sayısı seçimi ve zamanlama hazır" : (battleFlow == BattleFlowState.DefenderPreRoll ? "Saldıran hazırlandı (Savunma bekleniyor)" : (battleFlow == BattleFlowState.Rolling ? "Zarlar atılıyor…" : "Bu atışta kayıp: −" + (battle != null ? battle.lostAttack : 0) + " asker"));
        string defMsg = battleFlow == BattleFlowState.PreRoll ? "Savunma garnizonu hazır" : (battleFlow == BattleFlowState.DefenderPreRoll ? "Savunma zarı ve zamanlaması yapılıyor…" : (battleFlow == BattleFlowState.Rolling ? "Zarlar atılıyor…" : "Bu atışta kayıp: −" + (battle != null ? battle.lostDefense : 0) + " asker"));
        int displayAttackTroops = battle != null ? battle.sourceBefore : model.State.troops[source];
        int displayDefenseTroops = battle != null ? battle.targetBefore : model.State.troops[target];
        DrawBattlePartyCard(BattleLayout.GetOceanAttackerCardRect(), true, ownerAttacker, model.PlayerName(ownerAttacker), model.TeamName(model.Team(ownerAttacker)), model.Region(source).name, displayAttackTroops, atkMsg);
        DrawBattlePartyCard(BattleLayout.GetOceanDefenderCardRect(), false, ownerDefender, model.PlayerName(ownerDefender), model.TeamName(model.Team(ownerDefender)), model.Region(target).name, displayDefenseTroops, defMsg);

        int maxChosenAtk = Math.Min(3, (battle != null ? battle.sourceBefore : model.State.troops[source]) - 1);
        int maxChosenDef = Math.Min(2, (battle != null ? battle.targetBefore : model.State.troops[target]));
        chosenAttackDice = Math.Clamp(chosenAttackDice, 1, Math.Max(1, maxChosenAtk));
        chosenDefenseDice = Math.Clamp(chosenDefenseDice, 1, Math.Max(1, maxChosenDef));

        // 5. Attacker dice
        Rect attackDiceArea = BattleLayout.GetOceanAttackerDiceRect();
        int shownAttackDice = battle != null ? battle.attackDice.Length : chosenAttackDice;
        float totalAtkDiceW = shownAttackDice * 80f + (shownAttackDice - 1) * 24f;
        float startX = attackDiceArea.x + (attackDiceArea.width - totalAtkDiceW) * 0.5f;
        
        for(int d = 0; d < shownAttackDice; d++)
        {
            Rect dieRect = new Rect(startX + d * 104f, attackDiceArea.y + 12f, 80f, 80f);
            int val = (battle != null && d < battle.attackDice.Length) ? battle.attackDice[d] : 6;
            bool isBoostedDie = (battle != null && battle.attackSkillApplied && d == battle.attackSkillBonusIndex);
            int rawVal = (battle != null && battle.baseAttackDice != null && d < battle.baseAttackDice.Length) ? battle.baseAttackDice[d] : val;
            int total = (battle != null) ? battle.attackBonusApplied : 0;
            DrawLargeDie(dieRect, val, true, battleFlow == BattleFlowState.Rolling, isBoostedDie, rawVal, total);
        }

        // Chips below Attacker dice cards
        if(battleFlow == BattleFlowState.PreRoll)
        {
            float aw=78f, ah=30f;
            for(int k=1; k<=maxChosenAtk; k++)
            {
                Rect chipAtk = new Rect(attackDiceArea.x+20+(k-1)*(aw+8), attackDiceArea.y+102, aw, ah);
                GUIStyle chipStyle = new GUIStyle(chosenAttackDice==k?(v1BtnCoral ?? button):(v1BtnDark ?? button)){ fontSize=13, fontStyle=FontStyle.Bold, alignment=TextAnchor.MiddleCenter, padding=new RectOffset(4,4,2,2) };
                if(V1Button(chipAtk, k+" ZAR", chipStyle)){ chosenAttackDice = k; }
            }
            // CombatCard chips
            if(model.State != null && model.State.isCombatCardPrototypeMatch)
            {
                int currentP = ownerAttacker;
                int focusCount = GetPlayerFocusStock(currentP);
                int precisionCount = GetPlayerPrecisionStock(currentP);
                Rect focusChip = new Rect(attackDiceArea.x + 280, attackDiceArea.y + 102, 140, ah);
                Rect precisionChip = new Rect(attackDiceArea.x + 430, attackDiceArea.y + 102, 145, ah);
                
                bool isFocusActive = (activeCombatCard == CombatCardType.Focus);
                string focusLabel = isFocusActive ? "✓ ODAK [0.75x]" : (focusCount > 0 ? $"[ODAK: 0.75x]" : "ODAK (0)");
                GUIStyle focusStyle = new GUIStyle(isFocusActive ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                if(V1Button(focusChip, focusLabel, focusStyle) && focusCount > 0)
                {
                    activeCombatCard = isFocusActive ? CombatCardType.None : CombatCardType.Focus;
                }

                bool isPrecisionActive = (activeCombatCard == CombatCardType.Precision);
                string precLabel = isPrecisionActive ? "✓ İSABET [1.25x]" : (precisionCount > 0 ? $"[İSABET: 1.25x]" : "İSABET (0)");
                GUIStyle precStyle = new GUIStyle(isPrecisionActive ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                if(V1Button(precisionChip, precLabel, precStyle) && precisionCount > 0)
                {
                    activeCombatCard = isPrecisionActive ? CombatCardType.None : CombatCardType.Precision;
                }
            }
        }

        // 6. Defender dice
        Rect defenseDiceArea = BattleLayout.GetOceanDefenderDiceRect();
        int shownDefenseDice = battle != null ? battle.defenseDice.Length : chosenDefenseDice;
        float totalDefDiceW = shownDefenseDice * 80f + (shownDefenseDice - 1) * 24f;
        float startXd = defenseDiceArea.x + (defenseDiceArea.width - totalDefDiceW) * 0.5f;

        for(int d = 0; d < shownDefenseDice; d++)
        {
            Rect dieRect = new Rect(startXd + d * 104f, defenseDiceArea.y + 12f, 80f, 80f);
            int val = (battle != null && d < battle.defenseDice.Length) ? battle.defenseDice[d] : 6;
            bool isBoostedDie = (battle != null && battle.defenseSkillApplied && d == battle.defenseSkillBonusIndex);
            int rawVal = (battle != null && battle.baseDefenseDice != null && d < battle.baseDefenseDice.Length) ? battle.baseDefenseDice[d] : val;
            int total = (battle != null) ? battle.defenseBonusApplied : 0;
            DrawLargeDie(dieRect, val, false, battleFlow == BattleFlowState.Rolling, isBoostedDie, rawVal, total);
        }

        // Defender dice chips: during the defender's roll, or in the intro when the defender is a bot.
        if(battleFlow == BattleFlowState.DefenderPreRoll || (battleFlow == BattleFlowState.PreRoll && model.IsBot(ownerDefender)))
        {
            float dw=78f, dh=30f;
            for(int k=1; k<=maxChosenDef; k++)
            {
                Rect chipDef = new Rect(defenseDiceArea.x+20+(k-1)*(dw+8), defenseDiceArea.y+102, dw, dh);
                GUIStyle chipStyle = new GUIStyle(chosenDefenseDice==k?(v1BtnCoral ?? button):(v1BtnDark ?? button)){ fontSize=13, fontStyle=FontStyle.Bold, alignment=TextAnchor.MiddleCenter, padding=new RectOffset(4,4,2,2) };
                if(V1Button(chipDef, k+" ZAR", chipStyle)){ chosenDefenseDice = k; }
            }
            // CombatCard chips for yanıtlayan(savunan)
            if(battleFlow == BattleFlowState.DefenderPreRoll && model.State != null && model.State.isCombatCardPrototypeMatch)
            {
                int currentP = ownerDefender;
                int focusCount = GetPlayerFocusStock(currentP);
                int precisionCount = GetPlayerPrecisionStock(currentP);
                Rect focusChip = new Rect(defenseDiceArea.x + 280, defenseDiceArea.y + 102, 140, dh);
                Rect precisionChip = new Rect(defenseDiceArea.x + 430, defenseDiceArea.y + 102, 145, dh);
                
                bool isFocusActive = (activeCombatCard == CombatCardType.Focus);
                string focusLabel = isFocusActive ? "✓ ODAK [0.75x]" : (focusCount > 0 ? $"[ODAK: 0.75x]" : "ODAK (0)");
                GUIStyle focusStyle = new GUIStyle(isFocusActive ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                if(V1Button(focusChip, focusLabel, focusStyle) && focusCount > 0)
                {
                    activeCombatCard = isFocusActive ? CombatCardType.None : CombatCardType.Focus;
                }

                bool isPrecisionActive = (activeCombatCard == CombatCardType.Precision);
                string precLabel = isPrecisionActive ? "✓ İSABET [1.25x]" : (precisionCount > 0 ? $"[İSABET: 1.25x]" : "İSABET (0)");
                GUIStyle precStyle = new GUIStyle(isPrecisionActive ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                if(V1Button(precisionChip, precLabel, precStyle) && precisionCount > 0)
                {
                    activeCombatCard = isPrecisionActive ? CombatCardType.None : CombatCardType.Precision;
                }
            }
        }

        // 7. Skill Status Labels in THEIR DEDICATED SECTIONS
        Rect skillAtkArea = BattleLayout.GetOceanAttackerSkillRect();
        Rect skillDefArea = BattleLayout.GetOceanDefenderSkillRect();
        
        int attackBonusPreview = 0;
        int defenseBonusPreview = 0;

        if(battleFlow == BattleFlowState.PreRoll)
        {
            int remaining = Mathf.Max(0, Mathf.CeilToInt(battleTimeoutAt - Time.unscaledTime));
            float activeMeterMult = CombatSkillConfig.GetPlatformZoneMultiplier(activeCombatCard, UnityEngine.Application.isMobilePlatform);
            string atkTitle = "SALDIRI ZAMANLAMA GÖSTERGESİ (+3 Merkez, +2 İç, +1 Dış)";
            if(activeCombatCard == CombatCardType.Focus) atkTitle += " · [ODAK]";
            else if(activeCombatCard == CombatCardType.Precision) atkTitle += " · [İSABET]";
            DrawTimingMeter(skillAtkArea, atkTitle, remaining, timingMeterValue, activeMeterMult, out attackBonusPreview);
            
            int botDiff = model.BotLevel(ownerDefender);
            float botRate = WorldModel.BotSkillRate((BotDifficulty)botDiff);
            GUIStyle sBotInfo = new GUIStyle(v1Small ?? small) { fontSize=13, alignment=TextAnchor.MiddleLeft };
            sBotInfo.normal.textColor = new Color32(182,203,208,255);
            string botTimingInfo = model.IsBot(ownerDefender) ? "Savunma: " + model.PlayerName(ownerDefender) + " (" + ((BotDifficulty)botDiff).ToString() + ") · Beceri Oranı: %" + (int)(botRate*100) : "Savunma: " + model.PlayerName(ownerDefender) + " (Hazırlanıyor / Sırası Gelecek)";
            AtlasGraphics.Label(new Rect(skillDefArea.x, skillDefArea.y + 12, skillDefArea.width, 32), botTimingInfo, sBotInfo);
        }
        else if(battleFlow == BattleFlowState.DefenderPreRoll)
        {
            GUIStyle sAtkBonus = new GUIStyle(v1Small ?? small) { fontSize=13, alignment=TextAnchor.MiddleLeft };
            sAtkBonus.normal.textColor = attackerBonusEarnedLast > 0 ? BattleLayout.SkillBonusGold : new Color32(182,203,208,255);
            string attackerStatus = (attackerBonusEarnedLast > 0) ? "★ Saldıran zamanlamayı durdurdu: +" + attackerBonusEarnedLast + " bonus hazır" : "Saldıran normal atış yaptı (+0 bonus)";
            AtlasGraphics.Label(new Rect(skillAtkArea.x, skillAtkArea.y + 12, skillAtkArea.width, 32), attackerStatus, sAtkBonus);

            int remaining = Mathf.Max(0, Mathf.CeilToInt(battleTimeoutAt - Time.unscaledTime));
            float activeMeterMult = CombatSkillConfig.GetPlatformZoneMultiplier(activeCombatCard, UnityEngine.Application.isMobilePlatform);
            string defTitle = "SAVUNMA ZAMANLAMA GÖSTERGESİ (+3 Merkez, +2 İç, +1 Dış)";
            if(activeCombatCard == CombatCardType.Focus) defTitle += " · [ODAK]";
            else if(activeCombatCard == CombatCardType.Precision) defTitle += " · [İSABET]";
            DrawTimingMeter(skillDefArea, defTitle, remaining, timingMeterValue, activeMeterMult, out defenseBonusPreview);
        }
        else
        {
            GUIStyle sAtkSkill = new GUIStyle(v1Body ?? label) { fontSize=13, alignment=TextAnchor.MiddleLeft };
            sAtkSkill.normal.textColor = (battle != null && battle.attackSkillApplied) ? BattleLayout.SkillBonusGold : new Color32(182,203,208,255);
            string atkExplanation = (battle != null && battle.attackBonusEarned > 0) ? "★ ZAMANLAMA: +" + battle.attackBonusEarned + " Bonus! (" + battle.attackBoostedDieRaw + "→" + battle.attackBoostedDieFinal + ")" + (battle.attackBonusApplied < battle.attackBonusEarned ? " [6 Tavanı]" : "") : "Normal Atış · Beceri bonusu uygulanmadı (+0).";
            AtlasGraphics.Label(new Rect(skillAtkArea.x, skillAtkArea.y + 14, skillAtkArea.width, 32), atkExplanation, sAtkSkill);

            GUIStyle sDefSkill = new GUIStyle(v1Body ?? label) { fontSize=13, alignment=TextAnchor.MiddleLeft };
            sDefSkill.normal.textColor = (battle != null && battle.defenseSkillApplied) ? BattleLayout.SkillBonusGold : new Color32(182,203,208,255);
            string defExplanation = (battle != null && battle.defenseBonusEarned > 0) ? "★ SAVUNMA BECERİSİ: +" + battle.defenseBonusEarned + " Bonus! (" + battle.defenseBoostedDieRaw + "→" + battle.defenseBoostedDieFinal + ")" + (battle.defenseBonusApplied < battle.defenseBonusEarned ? " [6 Tavanı]" : "") : "Normal Savunma Atışı (+0).";
            AtlasGraphics.Label(new Rect(skillDefArea.x, skillDefArea.y + 14, skillDefArea.width, 32), defExplanation, sDefSkill);
        }

        // 8. Left/Right Info Panels and Probability calculations
        Rect summaryArea = BattleLayout.GetOceanSummaryRect();
        Fill(summaryArea, BattleLayout.OceanBoxBg);
        DrawRectOutline(summaryArea, BattleLayout.OceanBoxBorder, 1.2f);

        if(battleFlow == BattleFlowState.PreRoll || battleFlow == BattleFlowState.DefenderPreRoll)
        {
            Rect leftPane = new Rect(summaryArea.x + 16, summaryArea.y + 10, 580, summaryArea.height - 20);
            GUIStyle sPaneTitle = new GUIStyle(v1Heading ?? heading) { fontSize=15, fontStyle=FontStyle.Bold };
            sPaneTitle.normal.textColor = BattleLayout.GoldText;
            AtlasGraphics.Label(new Rect(leftPane.x, leftPane.y, leftPane.width, 22), "OLASILIK ANALİZİ (GERÇEK TÜM DAĞILIM)", sPaneTitle);

            // Calculate probabilities for selected dice types and all skill bonus conditions
            var forecastN = AttackForecast.ForDice(chosenAttackDice, chosenDefenseDice, attackBonus:0, 0);
            var forecastS1 = AttackForecast.ForDice(chosenAttackDice, chosenDefenseDice, attackBonus:1, 0);
            var forecastS3 = AttackForecast.ForDice(chosenAttackDice, chosenDefenseDice, attackBonus:3, 0);

            GUIStyle sForecastLbl = new GUIStyle(v1Body ?? label) { fontSize=13, clipping=TextClipping.Overflow};
            sForecastLbl.normal.textColor = new Color32(245,238,219,255);

            AtlasGraphics.Label(new Rect(leftPane.x, leftPane.y + 26, leftPane.width, 24), "Normal Atış (+0): Kazanma %" + (forecastN.AttackerWinRate * 100).ToString("0.0") + " | Beklenen: Saldıran " + forecastN.ExpectedAttackLoss.ToString("0.##") + " / Savunan " + forecastN.ExpectedDefenseLoss.ToString("0.##"), sForecastLbl);
            sForecastLbl.normal.textColor = BattleLayout.SkillBonusGold;
            AtlasGraphics.Label(new Rect(leftPane.x, leftPane.y + 52, leftPane.width, 24), "Becerili (+1): Kazanma %" + (forecastS1.AttackerWinRate * 100).ToString("0.0") + " | Beklenen: Saldıran " + forecastS1.ExpectedAttackLoss.ToString("0.##") + " / Savunan " + forecastS1.ExpectedDefenseLoss.ToString("0.##"), sForecastLbl);
            sForecastLbl.normal.textColor = new Color32(46,204,113,255); // greenish
            AtlasGraphics.Label(new Rect(leftPane.x, leftPane.y + 78, leftPane.width, 24), "Merkez Hedef (+3): Kazanma %" + (forecastS3.AttackerWinRate * 100).ToString("0.0") + " | Beklenen: Saldıran " + forecastS3.ExpectedAttackLoss.ToString("0.##") + " / Savunan " + forecastS3.ExpectedDefenseLoss.ToString("0.##"), sForecastLbl);

            // Right Pane
            Rect rightPane = new Rect(summaryArea.x + 616, summaryArea.y + 10, 580, summaryArea.height - 20);
            AtlasGraphics.Label(new Rect(rightPane.x, rightPane.y, rightPane.width, 22), "STRATEJİK DURUM VE ETKİLER", sPaneTitle);

            string contName = model.Region(target).continent;
            Region[] continentRegions = map.regions.Where(r => r.continent == contName).ToArray();
            int totalCont = continentRegions.Length;
            int ownedCont = continentRegions.Count(r => model.State.owners[r.id] == model.State.player);
            int contBonus = model.Bonus(contName);

            string garrisonAfter = "Kaynak Garnizon: Saldırı sonrası kaynakta en az " + (model.State.troops[source] - chosenAttackDice) + " asker kalacak.";
            string contEffect = (ownedCont == totalCont - 1 && model.State.owners[target] != model.State.player) ? "★ Bu fetih " + contName + " kıtasını (+ " + contBonus + " asker/tur geliri) kazandıracak!" : "Kıta: " + contName + " (" + ownedCont + "/" + totalCont + " bölge senin · +" + contBonus + " asker bonusu)";
            string supplyInfo = "Lojistik: Takviye aşamasında uzak nakil ve müttefik yardımı imkânı hazır.";

            GUIStyle sRightLbl = new GUIStyle(v1Body ?? label) { fontSize=13, clipping=TextClipping.Overflow};
            sRightLbl.normal.textColor = new Color32(245,238,219,255);
            AtlasGraphics.Label(new Rect(rightPane.x, rightPane.y + 26, rightPane.width, 24), garrisonAfter, sRightLbl);
            sRightLbl.normal.textColor = BattleLayout.GoldText;
            AtlasGraphics.Label(new Rect(rightPane.x, rightPane.y + 52, rightPane.width, 24), contEffect, sRightLbl);
            sRightLbl.normal.textColor = new Color32(182,203,208,255);
            AtlasGraphics.Label(new Rect(rightPane.x, rightPane.y + 78, rightPane.width, 24), supplyInfo, sRightLbl);
        }
        else if(battleFlow == BattleFlowState.Rolling)
        {
            GUIStyle sRolling = new GUIStyle(v1Heading ?? heading) { fontSize = 18, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
            sRolling.normal.textColor = BattleLayout.GoldText;
            AtlasGraphics.Label(new Rect(summaryArea.x, summaryArea.y + 45, summaryArea.width, 40), "Zarlar yuvarlanıyor… Karşılaşma ve kayıplar birazdan gösterilecek.", sRolling);
        }
        else
        {
            // Result details
            Rect pane = new Rect(summaryArea.x + 16, summaryArea.y + 10, 580, summaryArea.height - 20);
            GUIStyle sPaneTitle = new GUIStyle(v1Heading ?? heading) { fontSize=15, fontStyle=FontStyle.Bold };
            sPaneTitle.normal.textColor = BattleLayout.GoldText;
            AtlasGraphics.Label(new Rect(pane.x, pane.y, pane.width, 22), "ZAR EŞLEŞMELERİ VE KAYIP SONUCU", sPaneTitle);

            DiceComparison[] rows = BattleComparison.Rows(battle);
            int comparisonFontSize = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);
            GUIStyle sCompLbl = new GUIStyle(v1Body ?? label) { fontSize = comparisonFontSize, clipping = TextClipping.Overflow, wordWrap = false };
            float comparisonLineStep = Mathf.Max(26f, sCompLbl.lineHeight + 6f);
            for(int i=0; i<rows.Length; i++)
            {
                var r = rows[i];
                string res = r.DefenderWins ? (r.attack == r.defense ? "Eşitlikte savunma kazandı (saldıran −1 asker)" : "Savunma kazandı (saldıran −1 asker)") : "Saldıran kazandı (savunan −1 asker)";
                sCompLbl.normal.textColor = r.DefenderWins ? new Color32(228,160,139,255) : BattleLayout.GoldText;
                string comparisonLine = (i+1)+". Eşleşme:   " + r.attack + " " + r.Symbol + " " + r.defense + "   →   " + res;
                if(GameplayLayout.CurrentScale < 0.75f)
                    comparisonLine = r.attack + " " + r.Symbol + " " + r.defense + " · " + (r.DefenderWins ? "Saldıran" : "Savunan") + " −1 asker";
                AtlasGraphics.Label(new Rect(pane.x, pane.y + 26 + i*comparisonLineStep, pane.width, comparisonLineStep), comparisonLine, sCompLbl);
            }
            
            if(battle.attackSkillApplied)
            {
                string skillRes = "★ Saldırı Bonusu: +" + battle.attackBonusEarned + " (Uygulanan: +" + battle.attackBonusApplied + ")";
                if(battle.attackBonusUncompared)
                    skillRes += " · Bonuslu 3. zar eşleşmeye girmedi, kayıpları etkilemedi.";
                else
                    skillRes += (battle.attackBonusAlteredOutcome ? " · Sonucu saldıran lehine değiştirdi!" : " · Kayıp sonucunu değiştirmedi.");
                GUIStyle sSkillRes = new GUIStyle(v1Small ?? small) { fontSize=12, clipping=TextClipping.Overflow };
                sSkillRes.normal.textColor = BattleLayout.SkillBonusGold;
                AtlasGraphics.Label(new Rect(pane.x, pane.y + 26 + rows.Length*comparisonLineStep, pane.width, 24), skillRes, sSkillRes);
            }

            Rect rightPane = new Rect(summaryArea.x + 616, summaryArea.y + 10, 580, summaryArea.height - 20);
            AtlasGraphics.Label(new Rect(rightPane.x, rightPane.y, rightPane.width, 22), "GARNİZON DEĞİŞİMİ", sPaneTitle);

            GUIStyle sGarrison = new GUIStyle(v1Body ?? label) { fontSize=14, clipping=TextClipping.Overflow };
            sGarrison.normal.textColor = new Color32(245,238,219,255);
            string srcChange = model.Region(battle.source).name + ": " + battle.sourceBefore + " → " + battle.sourceAfter + " asker (Kayıp: −" + battle.lostAttack + ")";
            string tgtChange = model.Region(battle.target).name + ": " + battle.targetBefore + " → " + battle.targetAfter + " asker (Kayıp: −" + battle.lostDefense + ")";
            AtlasGraphics.Label(new Rect(rightPane.x, rightPane.y + 26, rightPane.width, 24), srcChange, sGarrison);
            AtlasGraphics.Label(new Rect(rightPane.x, rightPane.y + 52, rightPane.width, 24), tgtChange, sGarrison);
            
            if(battle.captured)
            {
                sGarrison.normal.textColor = BattleLayout.GoldText;
                AtlasGraphics.Label(new Rect(rightPane.x, rightPane.y + 78, rightPane.width, 24), "★ BÖLGE FETHEDİLDİ! " + battle.moved + " asker yeni bölgeye geçti.", sGarrison);
            }
        }

        GUIStyle btnAction = v1BtnCoral ?? button;
        GUIStyle btnMenu = v1BtnDark ?? button;
        GUIStyle btnDisabled = v1BtnDisabled ?? button;

        if(battleFlow == BattleFlowState.PreRoll)
        {
            Rect rollBtn = new Rect(32, 626, 380, 64);
            Rect autoRollBtn = new Rect(432, 626, 380, 64);
            Rect cancelBtn = new Rect(832, 626, 416, 64);

            string timingDesc = attackBonusPreview == 3 ? "(+3 BONUS · MERKEZ)" : (attackBonusPreview == 2 ? "(+2 BONUS · İÇ ALAN)" : (attackBonusPreview == 1 ? "(+1 BONUS · DIŞ ALAN)" : "(0 BONUS)"));
            string mainBtnText = "SALDIRI ZARINI AT\n" + timingDesc;
            GUIStyle sRollBtnStyle = new GUIStyle(btnAction) { fontSize=15, wordWrap=true, alignment=TextAnchor.MiddleCenter, padding=new RectOffset(6,6,4,4) };
            if(V1Button(rollBtn, mainBtnText, sRollBtnStyle)){ timingMeterStopped=true; ExecuteBattleRoll(); }
            if(V1Button(autoRollBtn, "OTOMATİK ZAR AT (0 BONUS)", btnMenu)){ timingMeterStopped=false; ExecuteBattleRoll(); }
            if(V1Button(cancelBtn, "VAZGEÇ / HARİTAYA DÖN", btnMenu)){ CloseModal(); }
        }
        else if(battleFlow == BattleFlowState.DefenderPreRoll)
        {
            Rect rollBtn = new Rect(32, 626, 380, 64);
            Rect autoRollBtn = new Rect(432, 626, 380, 64);
            Rect cancelBtn = new Rect(832, 626, 416, 64);

            string timingDesc = defenseBonusPreview == 3 ? "(+3 BONUS · MERKEZ)" : (defenseBonusPreview == 2 ? "(+2 BONUS · İÇ ALAN)" : (defenseBonusPreview == 1 ? "(+1 BONUS · DIŞ ALAN)" : "(0 BONUS)"));
            string mainBtnText = "SAVUNMA ZARINI AT\n" + timingDesc;
            GUIStyle sRollBtnStyle = new GUIStyle(btnAction) { fontSize=15, wordWrap=true, alignment=TextAnchor.MiddleCenter, padding=new RectOffset(6,6,4,4) };
            if(V1Button(rollBtn, mainBtnText, sRollBtnStyle)){ timingMeterStopped=true; ExecuteBattleRoll(); }
            if(V1Button(autoRollBtn, "OTOMATİK SAVUNMA (0 BONUS)", btnMenu)){ timingMeterStopped=false; ExecuteBattleRoll(); }
            bool canAutoResolve = model != null && model.IsBot(ownerAttacker) && !model.IsBot(ownerDefender);
            string cancelLabel = canAutoResolve ? "OTOMATİK ÇÖZ (0 BONUS)" : "VAZGEÇ / HARİTAYA DÖN";
            if(V1Button(cancelBtn, cancelLabel, btnMenu))
            {
                if(canAutoResolve)
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }
                else
                {
                    CloseModal();
                }
            }
        }
        else if(battleFlow == BattleFlowState.Rolling)
        {
            Rect showResultBtn = BattleLayout.GetOceanSingleActionRect();
            if(V1Button(showResultBtn, "SONUCU GÖSTER", btnMenu)){ battleRevealAt = Time.unscaledTime; battleResultUntil = battleRevealAt + 1.2f; battleFlow = BattleFlowState.Result; }
        }
        else
        {
            float remainingRepeat = Mathf.Max(0f, battleResultUntil - Time.unscaledTime);
            if(remainingRepeat <= 0)
            {
                // Check win first: if the game has a winner, show victory
                if(model.State.winner >= 0)
                {
                    if (lastFeedback != null) lastFeedback.started = Time.unscaledTime;
                    PlayCue(GameCue.Victory);
                    modal = "victory";
                    return;
                }
                if(battle.captured)
                {
                    if(model.State.advanceSource > 0)
                    {
                        CompleteCaptureAdvance(0);
                        return;
                    }
                    else
                    {
                        CloseModal();
                        return;
                    }
                }
                else if(!CanTriggerRepeatAttack())
                {
                    CloseModal();
                    return;
                }
            }
            
            if (model.State.winner >= 0)
            {
                string winLabel = "ZAFERİ GÖR (" + remainingRepeat.ToString("0.0") + "s)";
                Rect winBtn = BattleLayout.GetOceanSingleActionRect();
                if(V1Button(winBtn, winLabel, v1BtnGold ?? button)) { 
                    if (lastFeedback != null) lastFeedback.started = Time.unscaledTime;
                    PlayCue(GameCue.Victory); modal = "victory"; 
                }
            }
            else if(battle.captured)
            {
                if(model.State.advanceSource > 0)
                {
                    Rect rearrangeBtn = BattleLayout.GetOceanLeftActionRect();
                    if(V1Button(rearrangeBtn, "ASKERLERİ DÜZENLE", btnAction))
                    {
                        OpenCaptureAdvance();
                    }
                    string countdownCapture = "BU DAĞILIMLA DEVAM (" + (remainingRepeat).ToString("0.0") + "s)";
                    Rect keepBtn = BattleLayout.GetOceanRightActionRect();
                    if(V1Button(keepBtn, countdownCapture, btnMenu))
                    {
                        CompleteCaptureAdvance(0);
                    }
                }
                else
                {
                    string countdownCapture = "HARİTAYA DÖN (" + (remainingRepeat).ToString("0.0") + "s)";
                    Rect singleBtn = BattleLayout.GetOceanSingleActionRect();
                    if(V1Button(singleBtn, countdownCapture, btnMenu)){ CloseModal(); }
                }
            }
            else
            {
                bool canRepeatNow = CanTriggerRepeatAttack() && remainingRepeat <= 0f;
                string repeatText = remainingRepeat > 0 ? "BEKLEYİN (" + remainingRepeat.ToString("0.0") + "s)" : "TEKRAR ZAR AT";
                Rect leftActionRect = BattleLayout.GetOceanLeftActionRect();
                if(V1Button(leftActionRect, repeatText, canRepeatNow ? btnAction : btnDisabled, canRepeatNow)){ TryTriggerRepeatAttack(); }
                string countdown = "HARİTAYA DÖN (" + remainingRepeat.ToString("0.0") + "s)";
                Rect rightActionRect = BattleLayout.GetOceanRightActionRect();
                if(V1Button(rightActionRect, countdown, btnMenu)){ CloseModal(); }
            }
        }

        // Footer rule label
        GUIStyle sRuleBottom = new GUIStyle(v1Small ?? small) { fontSize=13, alignment=TextAnchor.MiddleCenter};
        sRuleBottom.normal.textColor = new Color32(182,203,208,255);
        AtlasGraphics.Label(BattleLayout.GetOceanFooterRect(), "İyi zamanlama: en düşük zarına +1/+2/+3 bonus (en fazla 6) · Eşitlik savunana aittir · 15s zaman aşımı", sRuleBottom);

        if(Event.current.type == EventType.KeyDown)
        {
            if(Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
            {
                Event.current.Use();
                if(battleFlow == BattleFlowState.PreRoll || battleFlow == BattleFlowState.DefenderPreRoll)
                {
                    timingMeterStopped=true;
                    ExecuteBattleRoll();
                }
                else if(battleFlow == BattleFlowState.Rolling)
                {
                    battleRevealAt = Time.unscaledTime;
                    battleResultUntil = battleRevealAt + 1.2f;
                    battleFlow = BattleFlowState.Result;
                }
                else if(model.State.winner >= 0)
                {
                    if (lastFeedback != null) lastFeedback.started = Time.unscaledTime;
                    PlayCue(GameCue.Victory);
                    modal = "victory";
                }
                else
                {
                    if(battle != null && battle.captured)
                    {
                        if(model.State.advanceSource > 0)
                        {
                            CompleteCaptureAdvance(0);
                        }
                        else
                        {
                            CloseModal();
                        }
                    }
                    else
                    {
                        CloseModal();
                    }
                }
            }
        }
    }
}

}
