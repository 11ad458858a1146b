/*
 * Draws the online battle preparation screen with Unity IMGUI and handles its input for both sides
 * of a fight. The attacker and defender each get a party card, a row of dice, dice-count buttons,
 * Focus/Precision card toggles and a timing meter, but only the side the local player controls is
 * interactive. Dice choices, the active combat card, the meter phase and the commit flags live in
 * WorldGame fields, so each OnGUI pass reads them and writes them back. Rolls go through
 * ExecuteBattleRoll, and card changes go through SelectCombatCard. SelectCombatCard either sends
 * the choice online or changes it locally and rebases the meter phase.
 */
using System;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        void DrawBattlePreparation(OnlineBattlePrepareData prep)
        {
            // Without prep data or a model there is nothing to show, so the modal string is
            // cleared and nothing is drawn.
            if (prep == null || model == null)
            {
                modal = "";
                return;
            }

            // When atlas graphics are available, the whole screen is delegated to the atlas
            // presentation and the method returns, so everything below runs only when
            // AtlasGraphics.Available is false.
            if (AtlasGraphics.Available)
            {
                DrawAtlasBattlePresentation(prep.source, prep.target, prep.attacker, prep.defender, prep);
                return;
            }

            // The override wins when it is 0 or more. Otherwise the online manager's index is
            // used, and -1 is used when there is no manager, so the viewer matches neither side
            // unless a side index is also -1.
            int myPlayer = OnlinePlayerIndexOverride >= 0 ? OnlinePlayerIndexOverride : (OnlineManager.Instance != null ? OnlineManager.Instance.MyPlayerIndex : -1);
            bool isMyTurnAttacker = (myPlayer == prep.attacker);
            bool isMyTurnDefender = (myPlayer == prep.defender);

            // 1. Route Description
            GUIStyle routeStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            routeStyle.normal.textColor = new Color32(245, 238, 219, 255);
            string roleSuffix = isMyTurnDefender ? " · Savunma Sırası Sende!" : " · Çevrimiçi Karşılaşma";
            string routeStr = model.Region(prep.source).name + " → " + model.Region(prep.target).name + roleSuffix;
            AtlasGraphics.Label(BattleLayout.GetOceanRouteRect(), routeStr, routeStyle);

            // 2. SAVAŞ Title
            GUIStyle savasStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            savasStyle.normal.textColor = BattleLayout.GoldText;
            // The title rectangle is as wide as the measured title text plus 8 px, so the mode
            // title can be placed 12 px after it whatever the font renders.
            Rect savasRect = new Rect(32f, 20f, savasStyle.CalcSize(new GUIContent("SAVA\u015e")).x + 8f, 48f);
            AtlasGraphics.Label(savasRect, "SAVA\u015e", savasStyle);

            // 3. Mode Title
            string modeTitle = "";
            // The defender title takes precedence, and the attacker title appears only while the
            // local attacker is still in PreRoll. In every other case the string stays empty and
            // no mode label is drawn.
            if (isMyTurnDefender)
                modeTitle = "\u00b7 SAVUNMA HAZIRLI\u011eI";
            else if (isMyTurnAttacker && battleFlow == BattleFlowState.PreRoll)
                modeTitle = "\u00b7 SALDIRI HAZIRLI\u011eI";

            if (!string.IsNullOrEmpty(modeTitle))
            {
                GUIStyle modeStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                modeStyle.normal.textColor = new Color32(245, 238, 219, 255);
                AtlasGraphics.Label(new Rect(savasRect.x + savasRect.width + 12f, 20f, 600f, 48f), modeTitle, modeStyle);
            }

            GUIStyle rulesStyle = new GUIStyle(v1Body ?? label) { fontSize = 14, alignment = TextAnchor.MiddleRight };
            rulesStyle.normal.textColor = new Color32(142, 167, 174, 255);
            // The rules caption depends only on the match's allowSkillDice flag, not on which side
            // the viewer is on.
            string rulesTx = model.State.allowSkillDice ? "BECERİLİ ZAR · EN DÜŞÜK ZARA +1/+2/+3 BONUS" : "KLASİK ZAR MODU";
            AtlasGraphics.Label(BattleLayout.GetOceanTitleRect(), rulesTx, rulesStyle);

            // ==================== ATTACKER PANEL ====================
            string atkLabel = (isMyTurnAttacker && battleFlow == BattleFlowState.Rolling)
                ? "Saldırı zarı iletildi!"
                : (isMyTurnAttacker && battleFlow == BattleFlowState.PreRoll ? "Saldırı zarı ve zamanlama seçimi yapılıyor..." : "Saldırı zarları hazır (" + prep.requestedAttackDice + " zar)");
            // The attacker status text follows the local flow. It shows one message once the local
            // attacker is Rolling, another while the local attacker is in PreRoll, and otherwise
            // the dice count requested in prep.
            DrawBattlePartyCard(BattleLayout.GetOceanAttackerCardRect(), true, prep.attacker, model.PlayerName(prep.attacker), model.TeamName(model.Team(prep.attacker)), model.Region(prep.source).name, prep.sourceTroops, atkLabel);

            // ==================== DEFENDER PANEL ====================
            string defLabel = defenseHasCommitted ? "Savunma zarı iletildi!" : (isMyTurnDefender ? "Savunma zarı ve zamanlama seçimi yapılıyor..." : "Savunma zarı bekleniyor...");
            // The defender status depends first on defenseHasCommitted, so once the defense is
            // sent every viewer sees the same text, whichever side they are on.
            DrawBattlePartyCard(BattleLayout.GetOceanDefenderCardRect(), false, prep.defender, model.PlayerName(prep.defender), model.TeamName(model.Team(prep.defender)), model.Region(prep.target).name, prep.targetTroops, defLabel);

            // One troop must stay behind, so the attack is capped at three dice and at troops
            // minus one. For example, 3 troops give 2 dice, and 1 troop gives 0.
            int maxAtk = Math.Min(3, prep.sourceTroops - 1);
            // Math.Max(1, maxAtk) keeps the clamp's upper bound at or above its lower bound, which
            // Math.Clamp requires. With 1 troop, maxAtk is 0, the bound becomes 1, and the choice
            // stays at 1.
            chosenAttackDice = Math.Clamp(chosenAttackDice, 1, Math.Max(1, maxAtk));
            // Only the local attacker in PreRoll sees its own pending choice. Everyone else sees
            // prep.requestedAttackDice, or maxAtk when nothing was requested, kept within 1 to 3.
            // For example, requested 0 with 5 troops gives min(3, 4) = 3 dice.
            int displayAtkDice = (isMyTurnAttacker && battleFlow == BattleFlowState.PreRoll) ? chosenAttackDice : Mathf.Clamp(prep.requestedAttackDice > 0 ? prep.requestedAttackDice : maxAtk, 1, 3);

            Rect atkArea = BattleLayout.GetOceanAttackerDiceRect();
            // Dice are 80 px wide with 24 px gaps, so three dice take 3·80 + 2·24 = 288 px. That
            // width is centred in the area, and each die steps 104 px (80 + 24) from the start.
            float atkTotalW = (displayAtkDice * 80f) + ((displayAtkDice - 1) * 24f);
            float atkStartX = atkArea.x + (atkArea.width - atkTotalW) * 0.5f;
            for (int i = 0; i < displayAtkDice; i++)
            {
                Rect ar = new Rect(atkStartX + i * 104f, atkArea.y + 12f, 80f, 80f);
                DrawLargeDie(ar, 6, true, false, false, 6, 0);
            }

            // Dice-count and card buttons exist only for the local attacker before rolling. If
            // maxAtk is 0, the loop draws no count buttons.
            if (isMyTurnAttacker && battleFlow == BattleFlowState.PreRoll)
            {
                for (int j = 1; j <= maxAtk; j++)
                {
                    // Buttons are 78 px wide and step 86 px, leaving an 8 px gap, and sit 104 px
                    // below the dice area's top, under the dice.
                    Rect aBtn = new Rect(atkArea.x + 20f + (j - 1) * 86f, atkArea.y + 104f, 78f, 30f);
                    bool aActive = (chosenAttackDice == j);
                    GUIStyle aStyle = new GUIStyle(aActive ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 13, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                    if (V1Button(aBtn, $"{j} ZAR", aStyle))
                    {
                        chosenAttackDice = j;
                    }
                }

                // Toggle Row (Focus & Precision) for Attacker
                if (model != null && model.State != null && model.State.isCombatCardPrototypeMatch)
                {
                    // Stocks are read fresh on each pass, so the labels show the current counts
                    // next to each card.
                    int atkFocusStock = GetPlayerFocusStock(prep.attacker);
                    int atkPrecisionStock = GetPlayerPrecisionStock(prep.attacker);

                    Rect aFocusRect = new Rect(atkArea.x + 285f, atkArea.y + 104f, 145f, 30f);
                    Rect aPrecRect = new Rect(atkArea.x + 440f, atkArea.y + 104f, 155f, 30f);

                    bool isFocusActiveAtk = (activeCombatCard == CombatCardType.Focus);
                    string focusLabelAtk = isFocusActiveAtk ? $"[ODAK AKTİF] ({atkFocusStock})" : $"[ODAK: 0.75x] ({atkFocusStock})";
                    GUIStyle focusStyleAtk = new GUIStyle(isFocusActiveAtk ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };

                    if (V1Button(aFocusRect, focusLabelAtk, focusStyleAtk))
                    {
                        // Clicking an active card turns it off. Clicking an inactive one selects
                        // it only if stock remains, and otherwise keeps the current card. Because
                        // activeCombatCard holds one value, choosing Focus replaces Precision and
                        // the reverse.
                        var targetFocusCardAtk = isFocusActiveAtk ? CombatCardType.None : (atkFocusStock > 0 ? CombatCardType.Focus : activeCombatCard);
                        // SelectCombatCard is called only on a real change, so a click with no
                        // stock sends nothing online and leaves the meter phase alone.
                        if (targetFocusCardAtk != activeCombatCard)
                        {
                            SelectCombatCard(targetFocusCardAtk, prep.attacker);
                        }
                    }

                    bool isPrecisionActiveAtk = (activeCombatCard == CombatCardType.Precision);
                    string precLabelAtk = isPrecisionActiveAtk ? $"[\u0130SABET AKT\u0130F] ({atkPrecisionStock})" : $"[\u0130SABET: 1.25x] ({atkPrecisionStock})";
                    GUIStyle precStyleAtk = new GUIStyle(isPrecisionActiveAtk ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };

                    if (V1Button(aPrecRect, precLabelAtk, precStyleAtk))
                    {
                        // Same toggle rule as Focus: active turns off, otherwise Precision is
                        // taken only when its stock is above 0.
                        var targetPrecCardAtk = isPrecisionActiveAtk ? CombatCardType.None : (atkPrecisionStock > 0 ? CombatCardType.Precision : activeCombatCard);
                        if (targetPrecCardAtk != activeCombatCard)
                        {
                            SelectCombatCard(targetPrecCardAtk, prep.attacker);
                        }
                    }
                }
            }

            // The defender rolls at most two dice and no more than its troops. The Math.Max(1, …)
            // below keeps the clamp valid when targetTroops is 0.
            int maxDef = Math.Min(2, prep.targetTroops);
            chosenDefenseDice = Math.Clamp(chosenDefenseDice, 1, Math.Max(1, maxDef));
            // The defender dice count always comes from the local chosenDefenseDice field, not
            // from prep, for every viewer.
            int displayDefDice = chosenDefenseDice;

            Rect defArea = BattleLayout.GetOceanDefenderDiceRect();
            float defTotalW = (displayDefDice * 80f) + ((displayDefDice - 1) * 24f);
            float defStartX = defArea.x + (defArea.width - defTotalW) * 0.5f;
            for (int i = 0; i < displayDefDice; i++)
            {
                Rect dr = new Rect(defStartX + i * 104f, defArea.y + 12f, 80f, 80f);
                DrawLargeDie(dr, 6, false, !defenseHasCommitted, false, 6, 0);
            }

            // Defender controls appear only for the local defender and only until the defense is
            // committed.
            if (isMyTurnDefender && !defenseHasCommitted)
            {
                for (int j = 1; j <= maxDef; j++)
                {
                    Rect dBtn = new Rect(defArea.x + 20f + (j - 1) * 86f, defArea.y + 104f, 78f, 30f);
                    bool dActive = (chosenDefenseDice == j);
                    GUIStyle dStyle = new GUIStyle(dActive ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 13, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                    if (V1Button(dBtn, $"{j} ZAR", dStyle))
                    {
                        chosenDefenseDice = j;
                    }
                }

                // 2. Toggle Row (Focus & Precision) for Defender
                if (model != null && model.State != null && model.State.isCombatCardPrototypeMatch)
                {
                    int focusStock = GetPlayerFocusStock(prep.defender);
                    int precisionStock = GetPlayerPrecisionStock(prep.defender);

                    Rect dFocusRect = new Rect(defArea.x + 285f, defArea.y + 104f, 145f, 30f);
                    Rect dPrecRect = new Rect(defArea.x + 440f, defArea.y + 104f, 155f, 30f);

                    bool isFocusActiveDef = (activeCombatCard == CombatCardType.Focus);
                    string focusLabelDef = isFocusActiveDef ? $"[ODAK AKTİF] ({focusStock})" : $"[ODAK: 0.75x] ({focusStock})";
                    GUIStyle focusStyleDef = new GUIStyle(isFocusActiveDef ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };

                    if (V1Button(dFocusRect, focusLabelDef, focusStyleDef))
                    {
                        // Same toggle rule as the attacker row, but stock is read for
                        // prep.defender and the change is made for that player.
                        var targetFocusCardDef = isFocusActiveDef ? CombatCardType.None : (focusStock > 0 ? CombatCardType.Focus : activeCombatCard);
                        if (targetFocusCardDef != activeCombatCard)
                        {
                            SelectCombatCard(targetFocusCardDef, prep.defender);
                        }
                    }

                    bool isPrecisionActiveDef = (activeCombatCard == CombatCardType.Precision);
                    string precLabelDef = isPrecisionActiveDef ? $"[\u0130SABET AKT\u0130F] ({precisionStock})" : $"[\u0130SABET: 1.25x] ({precisionStock})";
                    GUIStyle precStyleDef = new GUIStyle(isPrecisionActiveDef ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };

                    if (V1Button(dPrecRect, precLabelDef, precStyleDef))
                    {
                        var targetPrecCardDef = isPrecisionActiveDef ? CombatCardType.None : (precisionStock > 0 ? CombatCardType.Precision : activeCombatCard);
                        if (targetPrecCardDef != activeCombatCard)
                        {
                            SelectCombatCard(targetPrecCardDef, prep.defender);
                        }
                    }
                }
            }

            // These rows host either the live timing meter or a waiting message for each side.
            Rect oceanAtkRow = BattleLayout.GetOceanAttackerSkillRect();
            Rect oceanDefRow = BattleLayout.GetOceanDefenderSkillRect();

            // --- TIMING METER CALCULATION ---
            int timerRemaining = Mathf.Max(0, Mathf.CeilToInt(defenseTimeoutUntil - Time.unscaledTime));
            // Seconds left are rounded up and never negative, so 3.2 s shows 4 and an expired
            // deadline shows 0. The local player's meter speed and zone multiplier come from its
            // live activeCombatCard, and the other side's come from the card number in prep, cast
            // to the enum, with that side's mobile flag.
            float atkFreq = CombatSkillConfig.GetPlatformFrequency(isMyTurnAttacker ? activeCombatCard : (CombatCardType)prep.attackerCard, prep.attackerIsMobile);
            float atkMult = CombatSkillConfig.GetPlatformZoneMultiplier(isMyTurnAttacker ? activeCombatCard : (CombatCardType)prep.attackerCard, prep.attackerIsMobile);
            int chosenAtkBonus = 0;

            if (isMyTurnAttacker && battleFlow == BattleFlowState.PreRoll)
            {
                // At 0 seconds the roll fires automatically with timingMeterStopped false, the
                // same setting as the zero-bonus auto button.
                if (timerRemaining <= 0)
                {
                    // This runs during OnGUI, so it can fire on any event pass while the flow is
                    // still PreRoll; the roll call is expected to move battleFlow out of PreRoll so it
                    // does not repeat.
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }
                else if (!timingMeterStopped)
                {
                    // Phase grows with unscaled time times the card's frequency, starting from
                    // timingInitialPhase, so pausing or slowing Time.timeScale does not change the
                    // meter.
                    float currentPhase = (Time.unscaledTime - timingStartTime) * atkFreq + (isMyTurnAttacker ? timingInitialPhase : prep.attackerInitialPhase);
                    // PingPong turns the phase into a triangle wave between 0 and 1. For example,
                    // phase 1.3 gives 0.7 and phase 2.0 gives 0. Once the meter is stopped, the
                    // last value is kept.
                    timingMeterValue = Mathf.PingPong(currentPhase, 1f);
                }

                string atkMeterLabel = "SALDIRI ZAMANLAMA G\u00d6STERGES\u0130 (+3 Merkez, +2 \u0130\u00e7, +1 D\u0131\u015f)";
                if (activeCombatCard == CombatCardType.Focus) atkMeterLabel += " \u00b7 [ODAK: 0.75x H\u0131z]";
                else if (activeCombatCard == CombatCardType.Precision) atkMeterLabel += " \u00b7 [\u0130SABET: 1.25x Alan]";

                // The meter reports the bonus zone under the current value through chosenAtkBonus,
                // which labels the roll button further down in the same pass.
                DrawTimingMeter(oceanAtkRow, atkMeterLabel, timerRemaining, timingMeterValue, atkMult, out chosenAtkBonus);
            }
            else
            {
                // Non-interactive viewers see a text line instead of the meter. A local attacker
                // that has already rolled gets a different message from other viewers.
                GUIStyle waitLbl = new GUIStyle(v1Small ?? small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                waitLbl.normal.textColor = new Color32(182, 203, 208, 255);
                string waitTxt = (isMyTurnAttacker && battleFlow == BattleFlowState.Rolling) 
                    ? "Saldırı zarı iletildi. Savunma / çözüm bekleniyor..." 
                    : model.PlayerName(prep.attacker) + " saldırı hazırlığını tamamladı.";
                AtlasGraphics.Label(new Rect(oceanAtkRow.x, oceanAtkRow.y + 12f, oceanAtkRow.width, 32f), waitTxt, waitLbl);
            }

            // Mirrors the attacker: the local defender uses its live card, and everyone else uses
            // prep.defenderCard and prep.defenderIsMobile.
            float defFreq = CombatSkillConfig.GetPlatformFrequency(isMyTurnDefender ? activeCombatCard : (CombatCardType)prep.defenderCard, prep.defenderIsMobile);
            float defMult = CombatSkillConfig.GetPlatformZoneMultiplier(isMyTurnDefender ? activeCombatCard : (CombatCardType)prep.defenderCard, prep.defenderIsMobile);
            int chosenDefBonus = 0;

            if (isMyTurnDefender && !defenseHasCommitted)
            {
                // The defender shares defenseTimeoutUntil and the same auto-roll at 0 seconds.
                // timingMeterValue, timingStartTime and timingInitialPhase are also shared with
                // the attacker block.
                if (timerRemaining <= 0)
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }
                else if (!timingMeterStopped)
                {
                    float currentPhase = (Time.unscaledTime - timingStartTime) * defFreq + (isMyTurnDefender ? timingInitialPhase : prep.defenderInitialPhase);
                    timingMeterValue = Mathf.PingPong(currentPhase, 1f);
                }

                string defMeterLabel = "SAVUNMA ZAMANLAMA G\u00d6STERGES\u0130 (+3 Merkez, +2 \u0130\u00e7, +1 D\u0131\u015f)";
                if (activeCombatCard == CombatCardType.Focus) defMeterLabel += " \u00b7 [ODAK: 0.75x H\u0131z]";
                else if (activeCombatCard == CombatCardType.Precision) defMeterLabel += " \u00b7 [\u0130SABET: 1.25x Alan]";

                DrawTimingMeter(oceanDefRow, defMeterLabel, timerRemaining, timingMeterValue, defMult, out chosenDefBonus);
            }
            else
            {
                // Once committed, the defender row says the server result is pending. Otherwise it
                // names the defender and shows the seconds left.
                GUIStyle waitLbl = new GUIStyle(v1Small ?? small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                waitLbl.normal.textColor = new Color32(182, 203, 208, 255);
                string waitTxt = defenseHasCommitted 
                    ? "Savunma zarı iletildi. Sunucu çözümü bekleniyor..." 
                    : model.PlayerName(prep.defender) + " savunma zarını atıyor... (" + timerRemaining + " sn)";
                AtlasGraphics.Label(new Rect(oceanDefRow.x, oceanDefRow.y + 12f, oceanDefRow.width, 32f), waitTxt, waitLbl);
            }

            // 6. Center Status Box (Summary Bar)
            Rect sumBox = BattleLayout.GetOceanSummaryRect();
            // The box is filled and outlined before the text, because IMGUI draws in call order
            // and the status label must sit on top.
            Fill(sumBox, BattleLayout.OceanBoxBg);
            DrawRectOutline(sumBox, BattleLayout.OceanBoxBorder, 1.2f);

            GUIStyle statusStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 17, alignment = TextAnchor.MiddleCenter };
            statusStyle.normal.textColor = BattleLayout.GoldText;
            // Status precedence runs: local attacker in PreRoll, then local defender (committed or
            // not), then local attacker in Rolling. Any other viewer gets the waiting message
            // naming the defender.
            string statusMsg = (isMyTurnAttacker && battleFlow == BattleFlowState.PreRoll) ? ("Saldırı zarı atış sırası sende! (" + timerRemaining + " sn)") : (isMyTurnDefender ? (defenseHasCommitted ? "Savunma zarı sunucuya iletildi. Sonuç çözümleniyor..." : ("Savunma zarı atış sırası sende! (" + timerRemaining + " sn)")) : (isMyTurnAttacker && battleFlow == BattleFlowState.Rolling ? ("Saldırı zarı sunucuya iletildi. Savunma / çözüm bekleniyor... (" + timerRemaining + " sn)") : (model.PlayerName(prep.defender) + " savunma zarını atıyor... (" + timerRemaining + " sn)")));
            AtlasGraphics.Label(new Rect(sumBox.x, sumBox.y + 40f, sumBox.width, 40f), statusMsg, statusStyle);

            // 7. Actions (Bottom Row with cost)
            GUIStyle bCoral = v1BtnCoral ?? button;
            // Fallbacks to the base button style keep buttons drawable when the v1 styles are
            // null.
            GUIStyle bDark = v1BtnDark ?? button;

            if (isMyTurnAttacker && battleFlow == BattleFlowState.PreRoll)
            {
                // The three action buttons use fixed positions at the same height, laid left to
                // right from x 32 to x 1248.
                Rect bRoll = new Rect(32f, 626f, 380f, 64f);
                Rect bAuto = new Rect(432f, 626f, 380f, 64f);
                Rect bBack = new Rect(832f, 626f, 416f, 64f);

                // Bonus 3, 2 and 1 map to the centre, inner and outer zone captions, and any other
                // value shows 0 bonus.
                string rollBonusText = chosenAtkBonus == 3 ? "(+3 BONUS · MERKEZ)" : (chosenAtkBonus == 2 ? "(+2 BONUS · İÇ ALAN)" : (chosenAtkBonus == 1 ? "(+1 BONUS · DIŞ ALAN)" : "(0 BONUS)"));
                string rollBtnText = $"SALDIRI ZARINI AT\n{rollBonusText}";
                
                GUIStyle rollStyle = new GUIStyle(bCoral) { fontSize = 15, wordWrap = true, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 4, 4) };
                // The timed roll sets timingMeterStopped to true, while the auto button and the
                // timeout set it to false. Going by the button labels, true stands for the meter's
                // bonus and false for zero bonus.
                if (V1Button(bRoll, rollBtnText, rollStyle))
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                }

                if (V1Button(bAuto, "OTOMATİK SALDIRI (0 BONUS)", bDark))
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }

                // Watching the map only closes the modal and does not roll.
                if (V1Button(bBack, "HARİTAYI İZLE", bDark))
                {
                    CloseModal();
                }

                // Pressing Space arms the roll and consumes the event so no other control reacts
                // to it.
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Space)
                {
                    isTimingCharging = true;
                    Event.current.Use();
                }

                // Releasing Space rolls with the meter stopped, but only if a press was registered
                // first, so a bare key-up does nothing unless isTimingCharging is already set.
                if (Event.current.type == EventType.KeyUp && Event.current.keyCode == KeyCode.Space && isTimingCharging)
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                    Event.current.Use();
                }
            }
            else if (isMyTurnDefender && !defenseHasCommitted)
            {
                Rect bRoll = new Rect(32f, 626f, 380f, 64f);
                Rect bAuto = new Rect(432f, 626f, 380f, 64f);
                Rect bBack = new Rect(832f, 626f, 416f, 64f);

                string rollBonusText = chosenDefBonus == 3 ? "(+3 BONUS · MERKEZ)" : (chosenDefBonus == 2 ? "(+2 BONUS · İÇ ALAN)" : (chosenDefBonus == 1 ? "(+1 BONUS · DIŞ ALAN)" : "(0 BONUS)"));
                string rollBtnText = $"SAVUNMA ZARINI AT\n{rollBonusText}";
                
                GUIStyle rollStyle = new GUIStyle(bCoral) { fontSize = 15, wordWrap = true, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 4, 4) };
                // Same timed-roll rule as the attacker: the meter stops and its bonus zone
                // applies.
                if (V1Button(bRoll, rollBtnText, rollStyle))
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                }

                if (V1Button(bAuto, "OTOMATİK SAVUNMA (0 BONUS)", bDark))
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }

                if (V1Button(bBack, "HARİTAYI İZLE", bDark))
                {
                    CloseModal();
                }

                // Space key trigger support
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Space)
                {
                    isTimingCharging = true;
                    Event.current.Use();
                }

                if (Event.current.type == EventType.KeyUp && Event.current.keyCode == KeyCode.Space && isTimingCharging)
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                    Event.current.Use();
                }
            }
            else
            {
                // Viewers with nothing to do get only the single map-watching button, in its own
                // layout slot.
                Rect bBack = BattleLayout.GetOceanSingleActionRect();
                if (V1Button(bBack, "HARİTAYI İZLE", bDark))
                {
                    CloseModal();
                }
            }

            GUIStyle cmdSumStyle = new GUIStyle(v1Small ?? small) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            cmdSumStyle.normal.textColor = new Color32(182, 203, 208, 255);
            // The footer text is fixed and is not built from defenseTimeoutUntil or
            // CombatSkillConfig, so it must be edited by hand when those values change.
            AtlasGraphics.Label(BattleLayout.GetOceanFooterRect(), "15 saniye içinde zar atılmazsa otomatik atılacaktır · +3 Merkez (%2), +2 İç (%6), +1 Dış (%14)", cmdSumStyle);
        }

        /// <summary>
        /// Sets the active Focus/Precision card. In an online match with an active prepared battle,
        /// the choice is sent to the server and local state is left untouched. Otherwise the card
        /// is applied locally only if the player has stock, or if the card is None. The meter phase
        /// is rebased to the new card's frequency before the card is switched.
        /// </summary>
        public void SelectCombatCard(CombatCardType card, int playerIndex)
        {
            // Online Sync
            if (isOnlineMatch && OnlineManager.Instance != null && activePrepareBattle != null)
            {
                // The method returns right after sending, so activeCombatCard and
                // timingInitialPhase do not change locally on this path.
                OnlineManager.Instance.SendSelectCombatCard(activePrepareBattle.battleId, card);
                return;
            }

            // Local Mutation
            int stock = card == CombatCardType.Focus ? GetPlayerFocusStock(playerIndex) : (card == CombatCardType.Precision ? GetPlayerPrecisionStock(playerIndex) : 0);
            if (card != CombatCardType.None && stock <= 0)
            {
                return;
            }

            // Frequencies here use this device's Application.isMobilePlatform, while the draw path
            // uses the mobile flag carried in prep.
            float oldFreq = CombatSkillConfig.GetPlatformFrequency(activeCombatCard, Application.isMobilePlatform);
            float newFreq = CombatSkillConfig.GetPlatformFrequency(card, Application.isMobilePlatform);
            float elapsed = Time.unscaledTime - timingStartTime;

            // The new initial phase is computed from the elapsed time since timingStartTime and
            // both frequencies. The draw code's phase formula adds timingInitialPhase to elapsed
            // time times frequency from that same start time.
            timingInitialPhase = CombatSkillConfig.CalculateSmoothPhaseOnFrequencyChange(
                elapsed, oldFreq, newFreq, timingInitialPhase);

            // The card changes only after the phase is rebased, because oldFreq above had to be
            // read from the previous activeCombatCard.
            activeCombatCard = card;
        }
    }
}
