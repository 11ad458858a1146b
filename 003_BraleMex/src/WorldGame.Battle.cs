/*
 * Draws the card-trade panel, runs one attack through its skill-timing phases, and sets up
 * scripted preview matches for the forecast and battle screens. DrawCards shows the viewed hand in
 * one of three layouts and keeps chosen hand positions in cardSelection. It checks that selection
 * with model.ValidCardSet, then either sends a TradeCards command online or calls model.TradeCards
 * locally. StartBattle and StartBotAttackAgainstHuman fill shared battle fields (source, target,
 * dice counts, timing meter, battleFlow, modal), which ExecuteBattleRoll reads on later calls.
 * Offline, a battle moves from PreRoll, through DefenderPreRoll when a human defends, to
 * model.Attack and the Rolling presentation. Online, ExecuteBattleRoll only sends inputs or an
 * Attack command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Unity.Netcode;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Draws the hand of the player at cardViewer, which may be someone else's hand.
        /// cardSelection and cardInspectIndex hold positions in the list returned by model.Hand,
        /// not card values, so they only point at the right cards while that list stays in the same
        /// order.
        /// </summary>
        private void DrawCards()
        {
            var cards = model.Hand(cardViewer);
            // Offline every hand counts as the viewer's own. This flag only picks the hint text
            // drawn at the bottom.
            bool viewingOwnHand = !isOnlineMatch || (OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex == cardViewer);
            // Gates the trade button. The viewer must be the current player, the phase must be
            // Draft and there must be no winner yet (winner < 0). Online, it must also be this
            // client's turn, with no move awaiting confirmation and no disconnect or reconnect in
            // progress.
            bool turnReady = model.State.player == cardViewer && model.State.phase == Phase.Draft && model.State.winner < 0 && (!isOnlineMatch || (IsOnlineMyTurn() && !HasPendingOnlineMove && !isOnlineDisconnected && !isReconnecting));

            var headerStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            headerStyle.normal.textColor = V1Theme.ActiveGold;
            string header = $"KARTLARIM ({cards.Count} Kart) · Sonraki Takas: +{model.NextCardBonus} Asker";
            AtlasGraphics.Label(new Rect(28, 80, 744, 28), header, headerStyle);

            var ruleStyle = new GUIStyle(v1Small ?? small) { fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            ruleStyle.normal.textColor = V1Theme.TextSecondary;
            string rule = "Kural: 3 aynı tür (3 Piyade, 3 Süvari veya 3 Topçu) veya her türden bir kart (1 Piyade + 1 Süvari + 1 Topçu) takas edilebilir.";
            // The warning is only appended; nothing here stops the player from leaving the panel
            // without trading.
            if (model.MustTrade) rule += "\n⚠ 5 kartın var! Saldırıya geçmeden önce takas yapmak zorunludur.";
            AtlasGraphics.Label(new Rect(28, 110, 744, 38), rule, ruleStyle);

            // Both arrays are indexed by the card's type value 0..2, and the same index picks the
            // texture in cardImages.
            string[] typeNames = { "PİYADE", "SÜVARİ", "TOPÇU" };
            string[] typeDescs = {
                "Piyade Kartı: 3 Piyade veya her türden 1 kart seçerek takas edebilirsin.",
                "Süvari Kartı: 3 Süvari veya her türden 1 kart seçerek takas edebilirsin.",
                "Topçu Kartı: 3 Topçu veya her türden 1 kart seçerek takas edebilirsin."
            };

            // The detail view replaces the card list whenever cardInspectIndex points inside the
            // hand. An index left over after the hand shrank fails this check, so the list layouts
            // are drawn and the stale index stays as it is.
            if (cardInspectIndex >= 0 && cardInspectIndex < cards.Count)
            {
                var detailRect = new Rect(28, 154, 744, 250);
                Fill(detailRect, new Color32(11, 41, 51, 255));
                DrawRectOutline(detailRect, V1Theme.ActiveGold, 2f);

                int t = cards[cardInspectIndex];
                // Out-of-range types get a generic label instead of an index error. For example, t
                // = 1 gives "SÜVARİ" and t = 5 gives "TÜR 5".
                string typeName = t >= 0 && t < typeNames.Length ? typeNames[t] : "TÜR " + t;

                var detailTitleStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                detailTitleStyle.normal.textColor = V1Theme.ActiveGold;
                AtlasGraphics.Label(new Rect(48, 166, 400, 32), typeName + " · Kart Ayrıntısı", detailTitleStyle);

                // A missing image array, a short array or a null entry just leaves the picture
                // out.
                if (cardImages != null && t >= 0 && t < cardImages.Length && cardImages[t] != null)
                {
                    GUI.DrawTexture(new Rect(48, 206, 150, 180), cardImages[t], ScaleMode.ScaleToFit, true);
                }

                var descStyle = new GUIStyle(v1Body ?? label) { fontSize = 15, alignment = TextAnchor.MiddleLeft, wordWrap = true };
                descStyle.normal.textColor = V1Theme.TextPrimary;
                string desc = t >= 0 && t < typeDescs.Length ? typeDescs[t] : "";
                AtlasGraphics.Label(new Rect(220, 210, 480, 80), desc + "\n\nBir bölge fethettiğinde turun sonunda 1 kart kazanırsın.", descStyle);

                bool isPicked = cardSelection.Contains(cardInspectIndex);
                if (Button(new Rect(220, 310, 200, 46), isPicked ? "✓ Seçildi (Kaldır)" : "Bu Kartı Seç", true))
                {
                    // Toggle logic: Remove returns true if the card was already picked, which
                    // deselects it. Otherwise the card is added only while fewer than three are
                    // picked, so cardSelection never holds more than three positions.
                    if (!cardSelection.Remove(cardInspectIndex))
                    {
                        if (cardSelection.Count >= 3) Notify("Takas için tam 3 kart seç.");
                        else cardSelection.Add(cardInspectIndex);
                    }
                }
                if (Button(new Rect(440, 310, 180, 46), "Geri Dön", true))
                {
                    // Setting the index to -1 sends the next draw back to the grid or strip
                    // layout.
                    cardInspectIndex = -1;
                }
            }
            else if (cards.Count == 0)
            {
                // An empty hand gets a message panel in the same rectangle the card views use.
                var emptyRect = new Rect(28, 154, 744, 250);
                Fill(emptyRect, new Color32(11, 41, 51, 240));
                DrawRectOutline(emptyRect, new Color32(59, 91, 97, 255), 1f);
                var emptyStyle = new GUIStyle(v1Body ?? label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
                emptyStyle.normal.textColor = GameplayLayout.TextMuted;
                AtlasGraphics.Label(emptyRect, "Henüz kartın yok.\nBir veya daha fazla bölge fethettiğin turun sonunda 1 kart kazanırsın.", emptyStyle);
            }
            else if (cards.Count >= 5 || Screen.width < 900 || Application.isMobilePlatform || forceMobileCardLayout)
            {
                // The two-column grid is used for five or more cards, screens narrower than 900,
                // mobile platforms or a forced mobile layout. The strip below therefore only ever
                // sees one to four cards.
                int gridCols = 2;
                float cardW = 356f;
                float touchH = GameplayLayout.EnsureMinPhysicalTouch(48f, GameplayLayout.CurrentScale);
                int cardFontSize = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale);
                // Heights grow with the scaled font and touch sizes. With touchH 48 and a font of
                // 14: titleH = max(22, 14*1.25+4 = 21.5) = 22, and cardH = max(96, 8+22+48+12 =
                // 90) = 96.
                float titleH = Mathf.Max(22f, cardFontSize * 1.25f + 4f);
                float cardH = Mathf.Max(96f, 8f + titleH + touchH + 12f);
                float spacingX = 12f;
                float spacingY = 8f;
                // Ceiling division for the row count. Five cards give (5+1)/2 = 3 rows, so
                // contentH = max(256, 3*(96+8) = 312) = 312, which is taller than the 256 viewport
                // and scrolls.
                int rows = (cards.Count + gridCols - 1) / gridCols;
                float contentH = Mathf.Max(256f, rows * (cardH + spacingY));

                // The last two arguments hide the horizontal scrollbar and always show the
                // vertical one.
                cardScrollPos = GUI.BeginScrollView(new Rect(28, 154, 744, 256), cardScrollPos, new Rect(0, 0, 724, contentH), false, true);
                for (int i = 0; i < cards.Count; i++)
                {
                    int col = i % gridCols;
                    int row = i / gridCols;
                    // Cards fill row by row. With cardH 96, i = 3 gives col 1, row 1, so the card
                    // sits at x = 368, y = 104.
                    var r = new Rect(col * (cardW + spacingX), row * (cardH + spacingY), cardW, cardH);
                    bool isPicked = cardSelection.Contains(i);

                    Fill(r, new Color32(14, 40, 52, 255));
                    if (isPicked)
                    {
                        DrawRectOutline(r, V1Theme.ActiveGold, 2.5f);
                        var badgeRect = new Rect(r.xMax - 28f, r.y + 6f, 22f, 22f);
                        Fill(badgeRect, V1Theme.ActiveGold);
                        var badgeStyle = new GUIStyle(v1Small ?? small) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                        badgeStyle.normal.textColor = Color.black;
                        AtlasGraphics.Label(badgeRect, "✓", badgeStyle);
                    }
                    else
                    {
                        DrawRectOutline(r, new Color32(59, 91, 97, 255), 1.2f);
                    }

                    int t = cards[i];
                    string typeName = t >= 0 && t < typeNames.Length ? typeNames[t] : "Tür " + t;

                    if (cardImages != null && t >= 0 && t < cardImages.Length && cardImages[t] != null)
                    {
                        GUI.DrawTexture(new Rect(r.x + 8, r.y + 8, 54, 80), cardImages[t], ScaleMode.ScaleToFit, true);
                    }

                    var titleStyle = new GUIStyle(v1Heading ?? heading) { fontSize = cardFontSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                    titleStyle.normal.textColor = isPicked ? V1Theme.ActiveGold : V1Theme.TextPrimary;
                    AtlasGraphics.Label(new Rect(r.x + 68, r.y + 6, r.width - 100f, titleH), typeName, titleStyle);

                    // Inspect and pick buttons share a row under the title. The pick button starts
                    // at 174 and fills the card width minus 182, which leaves an 8-pixel right
                    // margin.
                    Rect detailRect = new Rect(r.x + 68, r.y + 8f + titleH, 100f, touchH);
                    if (Button(detailRect, "🔍 İncele", true))
                    {
                        cardInspectIndex = i;
                    }

                    Rect pickRect = new Rect(r.x + 174f, r.y + 8f + titleH, r.width - 182f, touchH);
                    if (Button(pickRect, isPicked ? "✓ Seçili" : "Seç", true))
                    {
                        // Same toggle rule as the detail view, which caps the selection at three.
                        if (!cardSelection.Remove(i))
                        {
                            if (cardSelection.Count >= 3) Notify("Takas için tam 3 kart seç.");
                            else cardSelection.Add(i);
                        }
                    }
                }
                GUI.EndScrollView();
            }
            else
            {
                // Single horizontal strip for desktop. Only one to four cards reach this branch,
                // so cards.Count * 164 is at most 656 and the content width stays at 744.
                int cardW = 148;
                int cardH = 240;
                int spacing = 16;
                float contentW = Mathf.Max(744f, cards.Count * (cardW + spacing));
                // Both "always show" flags are false, so scrollbars appear only if the content
                // overflows.
                cardScrollPos = GUI.BeginScrollView(new Rect(28, 154, 744, 256), cardScrollPos, new Rect(0, 0, contentW, 240), false, false);
                for (int i = 0; i < cards.Count; i++)
                {
                    var r = new Rect(i * (cardW + spacing), 0, cardW, cardH);
                    bool isPicked = cardSelection.Contains(i);

                    Fill(r, new Color32(14, 40, 52, 255));
                    if (isPicked)
                    {
                        DrawRectOutline(r, V1Theme.ActiveGold, 2.5f);
                        var badgeRect = new Rect(r.xMax - 26, r.y + 4, 22, 22);
                        Fill(badgeRect, V1Theme.ActiveGold);
                        var badgeStyle = new GUIStyle(v1Small ?? small) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                        badgeStyle.normal.textColor = Color.black;
                        AtlasGraphics.Label(badgeRect, "✓", badgeStyle);
                    }
                    else
                    {
                        DrawRectOutline(r, new Color32(59, 91, 97, 255), 1.2f);
                    }

                    int t = cards[i];
                    string typeName = t >= 0 && t < typeNames.Length ? typeNames[t] : "Tür " + t;

                    int titleFontSize = GameplayLayout.EnsureMinPhysicalFontSize(13, GameplayLayout.CurrentScale);
                    var titleStyle = new GUIStyle(v1Heading ?? heading) { fontSize = titleFontSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                    titleStyle.normal.textColor = isPicked ? V1Theme.ActiveGold : V1Theme.TextPrimary;
                    AtlasGraphics.Label(new Rect(r.x + 4, r.y + 6, r.width - 32, 20), typeName, titleStyle);

                    if (cardImages != null && t >= 0 && t < cardImages.Length && cardImages[t] != null)
                    {
                        GUI.DrawTexture(new Rect(r.x + 10, r.y + 30, r.width - 20, 116), cardImages[t], ScaleMode.ScaleToFit, true);
                    }

                    Rect detailRect = new Rect(r.x + 6, r.y + 150f, r.width - 12, 34);
                    if (Button(detailRect, "🔍 İncele", true))
                    {
                        cardInspectIndex = i;
                    }

                    Rect pickRect = new Rect(r.x + 6, r.y + 188f, r.width - 12, 46);
                    if (Button(pickRect, isPicked ? "✓ Seçili" : "Seç", true))
                    {
                        if (!cardSelection.Remove(i))
                        {
                            if (cardSelection.Count >= 3) Notify("Takas için tam 3 kart seç.");
                            else cardSelection.Add(i);
                        }
                    }
                }
                GUI.EndScrollView();
            }

            // Recomputed on every draw from the current selection. The colour and text below only
            // use it once exactly three cards are chosen.
            bool validSet = model.ValidCardSet(cardSelection.ToArray(), cardViewer);

            Rect selectionSummaryPanel = new Rect(28, 418, 744, 46);
            Fill(selectionSummaryPanel, new Color32(10, 34, 44, 255));
            DrawRectOutline(selectionSummaryPanel, new Color32(59, 91, 97, 255), 1f);

            int selInfoFontSize = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale);
            var selInfoStyle = new GUIStyle(v1Body ?? label) { fontSize = selInfoFontSize, alignment = TextAnchor.MiddleLeft };
            // Green for a valid set and red for an invalid one, but only at exactly three picks;
            // any other count uses the neutral secondary colour.
            selInfoStyle.normal.textColor = cardSelection.Count == 3 ? (Color)(validSet ? new Color32(100, 230, 150, 255) : new Color32(235, 95, 75, 255)) : V1Theme.TextSecondary;

            string selInfo = $"{cardSelection.Count} / 3 seçildi";
            if (cardSelection.Count == 3)
            {
                selInfo += validSet ? " · ✓ Geçerli üçlü!" : " · ✕ Bu üçlü takas edilemez";
            }
            else
            {
                selInfo += " · Takas için 3 kart seç";
            }
            AtlasGraphics.Label(new Rect(40, 424, 420, 34), selInfo, selInfoStyle);

            // The button is disabled when FindCardSet returns null. Clicking it replaces the
            // current selection instead of merging with it.
            var quickPick = model.FindCardSet(cardViewer);
            if (Button(new Rect(480, 422, 280, 38), "Uygun üçlüyü seç", quickPick != null))
            {
                cardSelection.Clear();
                cardSelection.UnionWith(quickPick);
            }

            string tradeLabel = $"3 kartı takas et · +{model.NextCardBonus} asker";
            if (isOnlineMatch && HasPendingOnlineMove) tradeLabel = "ONAY BEKLENİYOR…";

            // Besides the turn checks in turnReady, the chosen three cards must form a valid set.
            bool canTrade = turnReady && validSet && (!isOnlineMatch || !HasPendingOnlineMove);

            if (Button(new Rect(28, 472, 744, 52), tradeLabel, canTrade))
            {
                // Online, the trade is only requested here. The selection and the modal are kept
                // as they are, and the button is relabelled while the move is pending.
                if (isOnlineMatch)
                {
                    if (OnlineManager.Instance != null)
                    {
                        SendOnlineMove(CommandType.TradeCards, -1, -1, amount: 0, cards: cardSelection.ToArray());
                    }
                    Notify("Takas isteği sunucuya iletildi. Onay bekleniyor…");
                }
                else
                {
                    // Offline, the trade runs inside Action. Only when Action reports success is
                    // the selection cleared, the modal closed and the player prompted to place the
                    // bonus troops.
                    if (Action(() => model.TradeCards(cardSelection.ToArray())))
                    {
                        cardSelection.Clear();
                        modal = "";
                        PlayCue(GameCue.Trade);
                        Notify("Ek asker hakkını kendi bölgelerine yerleştir.");
                    }
                }
            }

            // The hint distinguishes between waiting for your own turn and looking at another
            // player's hand.
            if (!turnReady)
            {
                var tipStyle = new GUIStyle(v1Small ?? small) { fontSize = 12, alignment = TextAnchor.MiddleLeft };
                tipStyle.normal.textColor = GameplayLayout.TextMuted;
                string tip = viewingOwnHand ? "Takas, kendi sıranın yerleştirme aşamasında yapılır." : "Başka oyuncunun kartları görüntüleniyor.";
                AtlasGraphics.Label(new Rect(28, 528, 744, 22), tip, tipStyle);
            }
        }

        /// <summary>
        /// Handles the roll press for the current battle. The source and target are taken in this
        /// order: explicit battleSource and battleTarget, then the active online prepare record,
        /// then the map selection. A region id of 0 or below counts as unset.
        /// </summary>
        public void ExecuteBattleRoll()
        {
            int src = battleSource > 0 ? battleSource : (activePrepareBattle != null ? activePrepareBattle.source : selected);
            int tgt = battleTarget > 0 ? battleTarget : (activePrepareBattle != null ? activePrepareBattle.target : target);

            if (src <= 0 || tgt <= 0 || model == null) return;
            // Offline, an existing battle result blocks another roll until that field is cleared.
            if (!isOnlineMatch && battle != null) return;

            if (isOnlineMatch && OnlineManager.Instance != null)
            {
                // A non-negative override replaces the manager's player index when deciding which
                // side this client plays.
                int localIndex = (OnlinePlayerIndexOverride >= 0) ? OnlinePlayerIndexOverride : OnlineManager.Instance.MyPlayerIndex;

                // While awaiting defense, the defending client sends its dice, meter value and
                // elapsed time for the server to evaluate instead of scoring them locally. A
                // positive test value replaces the measured elapsed time.
                if (isAwaitingDefense && activePrepareBattle != null && localIndex == activePrepareBattle.defender)
                {
                    float dElapsed = DefenderElapsedSecondsForTest > 0
                        ? DefenderElapsedSecondsForTest
                        : Time.unscaledTime - timingStartTime;

                    // The chosen combat card is read and then cleared, so it goes with only this
                    // one input.
                    int bonusCardType = (int)activeCombatCard;
                    activeCombatCard = CombatCardType.None;

                    SendOnlineDefenseInput(
                        activePrepareBattle.battleId,
                        chosenDefenseDice,
                        timingMeterValue,
                        timingMeterStopped,
                        dElapsed,
                        bonusCardType
                    );

                    defenseHasCommitted = true;
                    PlayCue(GameCue.Dice);
                    return;
                }

                // Onaylandıktan sonra Roll tuşu saldırı girdisi yollar.
                if (activePrepareBattle != null && localIndex == activePrepareBattle.attacker)
                {
                    float aElapsed = AttackerElapsedSecondsForTest > 0
                        ? AttackerElapsedSecondsForTest
                        : Time.unscaledTime - timingStartTime;

                    int atkBonusCardType = (int)activeCombatCard;
                    activeCombatCard = CombatCardType.None;

                    SendOnlineAttackInput(
                        activePrepareBattle.battleId,
                        chosenAttackDice,
                        timingMeterValue,
                        timingMeterStopped,
                        aElapsed,
                        atkBonusCardType
                    );

                    // After sending, the attacker starts the rolling presentation locally. The
                    // reveal comes 1.2 seconds later, or at once with reduced motion, and results
                    // stay up for PresentationReadingSeconds after that.
                    battleFlow = BattleFlowState.Rolling;
                    float delay = (preferences != null && preferences.reducedMotion) ? 0 : 1.20f;
                    battleRevealAt = Time.unscaledTime + delay;
                    battleResultUntil = battleRevealAt + CombatSkillConfig.PresentationReadingSeconds;
                    PlayCue(GameCue.Dice);
                    return;
                }

                // A client playing neither side of an active prepared battle checks the attack
                // locally and then asks the server to start it.
                if (model.AttackError(src, tgt) != null) return;

                SendOnlineMove(CommandType.Attack, src, tgt, amount: 0, cards: null);
                return;
            }

            if (model.AttackError(src, tgt) != null) return;

            int attackerCard = 0;
            int defenderCard = 0;

            // First offline pass: scores the attacker's timing meter. An unstopped meter earns 0.
            // For state versions below 8 the bonus is capped at 1, so an evaluated 2 becomes 1.
            if (battleFlow == BattleFlowState.PreRoll)
            {
                float mult = CombatSkillConfig.GetPlatformZoneMultiplier(activeCombatCard, Application.isMobilePlatform);
                int bonus = timingMeterStopped ? CombatSkillConfig.EvaluateBonus(timingMeterValue, mult) : 0;

                if (model.State.version < 8 && bonus > 1)
                {
                    bonus = 1;
                }
                attackerSkillSuccess = bonus > 0;
                attackerBonusEarnedLast = bonus;
                attackerCard = (int)activeCombatCard;

                int atkP = model.State.owners[src];
                // In prototype matches the chosen card uses up one of the attacker's stock. The
                // null, length and positive-stock checks leave the count unchanged otherwise.
                if (model.State.isCombatCardPrototypeMatch)
                {
                    if (activeCombatCard == CombatCardType.Focus)
                    {
                        if (model.State.combatCardFocusStocks != null && atkP < model.State.combatCardFocusStocks.Length && model.State.combatCardFocusStocks[atkP] > 0)
                            model.State.combatCardFocusStocks[atkP]--;
                    }
                    else if (activeCombatCard == CombatCardType.Precision)
                    {
                        if (model.State.combatCardPrecisionStocks != null && atkP < model.State.combatCardPrecisionStocks.Length && model.State.combatCardPrecisionStocks[atkP] > 0)
                            model.State.combatCardPrecisionStocks[atkP]--;
                    }
                }
                activeCombatCard = CombatCardType.None;

                int tgtP = model.State.owners[tgt];
                // A human defender needs a second call. The flow switches to DefenderPreRoll, the
                // meter and timeout are reset, and the method returns without attacking. A bot
                // defender gets an instant skill roll worth 0 or 1 instead.
                if (!model.IsBot(tgtP))
                {
                    battleFlow = BattleFlowState.DefenderPreRoll;
                    timingMeterValue = 0.5f;
                    timingStartTime = Time.unscaledTime;
                    timingInitialPhase = 0f;
                    isTimingCharging = false;
                    timingMeterStopped = false;
                    battleTimeoutAt = Time.unscaledTime + CombatSkillConfig.BaseTimeoutSeconds;
                    // Defense uses at most two dice and never more than the defending troops, so
                    // one troop gives one die.
                    chosenDefenseDice = Math.Min(2, model.State.troops[tgt]);
                    Notify($"Savunma Sırası: {model.PlayerName(tgtP)}! Savunma zarını seç ve zamanlamayı durdur.");
                    return;
                }
                else
                {
                    defenderSkillSuccess = model.BotSkillRoll(tgtP);
                    defenderBonusEarnedLast = defenderSkillSuccess ? 1 : 0;
                }
            }
            else if (battleFlow == BattleFlowState.DefenderPreRoll)
            {
                // Second pass, scored the same way for the defender. The attacker's bonus comes
                // from attackerBonusEarnedLast, stored by the earlier pass or by
                // StartBotAttackAgainstHuman.
                float mult = CombatSkillConfig.GetPlatformZoneMultiplier(activeCombatCard, Application.isMobilePlatform);
                int bonus = timingMeterStopped ? CombatSkillConfig.EvaluateBonus(timingMeterValue, mult) : 0;

                if (model.State.version < 8 && bonus > 1)
                {
                    bonus = 1;
                }
                defenderSkillSuccess = bonus > 0;
                defenderBonusEarnedLast = bonus;
                defenderCard = (int)activeCombatCard;

                int defP = model.State.owners[tgt];
                if (model.State.isCombatCardPrototypeMatch)
                {
                    if (activeCombatCard == CombatCardType.Focus)
                    {
                        if (model.State.combatCardFocusStocks != null && defP < model.State.combatCardFocusStocks.Length && model.State.combatCardFocusStocks[defP] > 0)
                            model.State.combatCardFocusStocks[defP]--;
                    }
                    else if (activeCombatCard == CombatCardType.Precision)
                    {
                        if (model.State.combatCardPrecisionStocks != null && defP < model.State.combatCardPrecisionStocks.Length && model.State.combatCardPrecisionStocks[defP] > 0)
                            model.State.combatCardPrecisionStocks[defP]--;
                    }
                }
                activeCombatCard = CombatCardType.None;
            }

            // Resolves the battle with both bonuses and the card types. A flow state other than
            // the two pre-roll states falls straight through to here with the stored bonuses and
            // card values of 0.
            battle = model.Attack(src, tgt, chosenAttackDice, chosenDefenseDice, attackerBonusEarnedLast, defenderBonusEarnedLast, attackerCard, defenderCard);

            PlayCue(GameCue.Dice);

            if (battle.captured)
            {
                TriggerConquestBanner(tgt, battle.attacker, battle.moved);
                ShowFeedback(src, tgt, battle.moved, battle.attacker, battle.defender, FeedbackKind.Conquest, true);
            }

            // Same reveal timing as the online attacker path. Rolling hands the display over to
            // the reveal and reading timers.
            float dRevealDelay = (preferences != null && preferences.reducedMotion) ? 0 : 1.20f;
            battleRevealAt = Time.unscaledTime + dRevealDelay;
            battleResultUntil = battleRevealAt + CombatSkillConfig.PresentationReadingSeconds;
            battleFlow = BattleFlowState.Rolling;

            // When a bot attacked, its attack count grows by the rounds fought (or 1 if there is
            // no result), and its next action waits until 0.2 seconds after the result display
            // ends.
            if (model.IsBot(model.State.owners[src]))
            {
                aiAttacks += battle != null ? battle.rounds : 1;
                nextAiTime = battleResultUntil + 0.20f;
            }
        }

        /// <summary>
        /// Sets up a bot attack on a human-held region. The bot's skill is rolled here, and the
        /// flow jumps straight to DefenderPreRoll, so the human's next roll press goes to the
        /// defender branch of ExecuteBattleRoll.
        /// </summary>
        private void StartBotAttackAgainstHuman(int src, int tgt)
        {
            if (model == null || model.AttackError(src, tgt) != null) return;

            battleSource = src;
            battleTarget = tgt;
            selected = src;
            target = tgt;

            int atkP = model.State.owners[src];
            int tgtP = model.State.owners[tgt];

            // The attacker must leave one troop behind, so three troops give two dice and a large
            // army gives the maximum of three.
            chosenAttackDice = Math.Min(3, model.State.troops[src] - 1);
            chosenDefenseDice = Math.Min(2, model.State.troops[tgt]);

            attackerSkillSuccess = model.BotSkillRoll(atkP);
            attackerBonusEarnedLast = attackerSkillSuccess ? 1 : 0;
            defenderSkillSuccess = false;
            defenderBonusEarnedLast = 0;
            activeCombatCard = CombatCardType.None;

            timingMeterValue = 0.5f;
            timingStartTime = Time.unscaledTime;
            timingInitialPhase = 0f;
            isTimingCharging = false;
            timingMeterStopped = false;
            battleTimeoutAt = Time.unscaledTime + CombatSkillConfig.BaseTimeoutSeconds;
            battleFlow = BattleFlowState.DefenderPreRoll;
            battle = null;
            // Remembers the modal that was open before the battle, so it can be reopened. An empty
            // modal or one already set to "battle" is not stored, which keeps an earlier saved
            // value from being overwritten.
            if (modal != "" && modal != "battle")
            {
                previousModal = modal;
            }
            modal = "battle";

            PlayCue(GameCue.Dice);
            Notify($"Savunma Sırası: {model.PlayerName(tgtP)}! {model.PlayerName(atkP)} saldırıyor. Savunma zarını seç ve zamanlamayı durdur.");
        }

        /// <summary>
        /// Starts a player-chosen attack. Online it only sends an Attack command. Offline with
        /// skill dice it opens the PreRoll modal for ExecuteBattleRoll. Otherwise it resolves a
        /// plain roll at once.
        /// </summary>
        private void StartBattle(int a, int b)
        {
            if (model == null || model.AttackError(a, b) != null) return;

            if (isOnlineMatch && OnlineManager.Instance != null)
            {
                // Clears any earlier result so nothing old is shown while the server answers.
                battle = null;
                battleSource = a;
                battleTarget = b;
                SendOnlineMove(CommandType.Attack, a, b, amount: 0, cards: null);
                return;
            }

            battleSource = a;
            battleTarget = b;
            chosenAttackDice = Math.Min(3, model.State.troops[a] - 1);
            chosenDefenseDice = Math.Min(2, model.State.troops[b]);

            attackerSkillSuccess = false;
            defenderSkillSuccess = false;
            activeCombatCard = CombatCardType.None;
            attackerBonusEarnedLast = 0;
            defenderBonusEarnedLast = 0;

            timingMeterValue = 0.5f;
            timingStartTime = Time.unscaledTime;
            isTimingCharging = false;
            timingMeterStopped = false;
            battleTimeoutAt = Time.unscaledTime + CombatSkillConfig.BaseTimeoutSeconds;

            if (model.State.allowSkillDice)
            {
                battleFlow = BattleFlowState.PreRoll;
                battle = null;
                if (modal != "" && modal != "battle")
                {
                    previousModal = modal;
                }
                modal = "battle";
            }
            else
            {
                // The lambda assigns the battle field itself, so the captured check below reads
                // the result that Action just produced.
                if (Action(() => battle = model.Attack(a, b)))
                {
                    PlayCue(GameCue.Dice);
                    if (battle.captured) {
                        TriggerConquestBanner(b, battle.attacker, battle.moved);
                        ShowFeedback(a, b, battle.moved, battle.attacker, battle.defender, FeedbackKind.Conquest, true);
                    }
                    float delay = (preferences != null && preferences.reducedMotion) ? 0 : 1.20f;
                    battleRevealAt = Time.unscaledTime + delay;
                    battleResultUntil = battleRevealAt + CombatSkillConfig.PresentationReadingSeconds;
                    battleFlow = BattleFlowState.Rolling;
                    if (modal != "" && modal != "battle")
                    {
                        previousModal = modal;
                    }
                    modal = "battle";
                }
            }
        }

        /// <summary>
        /// Builds a throwaway match with a scripted dice roller: each roll takes the next queued
        /// value and returns 0 once the queue is empty. The current model is replaced, so any match
        /// in progress is dropped.
        /// </summary>
        public void PreviewForecast()
        {
            var rolls = new Queue<int>();
            model = new WorldModel(map, _ => rolls.Count > 0 ? rolls.Dequeue() : 0);
            model.NewMatch(false);
            model.State.phase = Phase.Attack; model.State.reserve = 0;
            // Regions 27 and 22 are set to 10 and 2 troops under players 0 and 1, which lets the
            // forecast screen show an attack that is allowed.
            model.State.owners[27] = 0; model.State.owners[22] = 1;
            model.State.troops[27] = 10; model.State.troops[22] = 2;
            model.State.history.Clear();
            model.Record("Geliştirici örneği: saldırı öncesi 10 / 2 asker.");
            // These values are used in queue order by whatever rolls come first.
            foreach (int d in new[] { 5, 3, 1, 5, 2 }) rolls.Enqueue(d);
            selected = 27; target = 22; modal = "forecast";
        }

        /// <summary>
        /// Shows the odds for a single roll between the selected and target regions. If the attack
        /// is invalid, only the error text is drawn.
        /// </summary>
        private void DrawForecast()
        {
            string error = model.AttackError(selected, target);
            if (error != null) { AtlasGraphics.Label(new Rect(28, 110, 744, 300), error, label); return; }
            var f = model.Forecast(selected, target); var state = model.State;
            AtlasGraphics.Label(new Rect(28, 100, 744, 60), model.Region(selected).name + " → " + model.Region(target).name, heading);
            Fill(new Rect(28, 170, 744, 111), new Color32(11, 40, 52, 255));
            // One troop must stay behind, so 10 troops show 9 that can attack.
            AtlasGraphics.Label(new Rect(42, 180, 350, 98), "Sende: " + state.troops[selected] + " asker\n" + (state.troops[selected] - 1) + " saldırabilir · 1 asker kalır\n" + f.attackDice + " saldırı zarı", label);
            AtlasGraphics.Label(new Rect(420, 180, 338, 98), "Rakipte: " + state.troops[target] + " asker\n" + f.defenseDice + " savunma zarı", label);
            AtlasGraphics.Label(new Rect(28, 289, 744, 49), "Yalnız bir sonraki zar atışının olasılıklarıdır.\nBölgenin tamamını fethetme olasılığı değildir.", small);
            for (int i = 0; i < f.outcomes.Count; i++)
            {
                // Outcome rows are spaced 45 apart from 342, so the third outcome (i = 2) sits at
                // y = 432.
                var o = f.outcomes[i]; float y = 342 + i * 45;
                Fill(new Rect(28, y, 744, 40), new Color32(14, 46, 58, 255));
                AtlasGraphics.Label(new Rect(42, y + 4, 505, 32), "Sen −" + o.attackLoss + " asker  ·  Rakip −" + o.defenseLoss + " asker", label);
                // Formatting with the Turkish culture uses a comma as the decimal mark, so a
                // probability of 0.372 is shown as "%37,2".
                AtlasGraphics.Label(new Rect(605, y + 4, 150, 32), "%" + (f.Probability(o) * 100).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")), label);
            }
            AtlasGraphics.Label(new Rect(28, 479, 744, 29), "Eşitlikte savunma kazanır. Seri en çok 5 atış yapar; kuvvet üstünlüğü azalırsa erken durur.", small);
            if (Button(new Rect(28, 510, 362, 45), "Bir kez zar at", true)) StartBattle(selected, target);
            // The series button needs an attacker at least two troops stronger. 10 against 2
            // enables it, while 4 against 3 leaves it disabled.
            if (Button(new Rect(410, 510, 362, 45), "Seri: en çok 5 atış", state.troops[selected] >= state.troops[target] + 2)) StartSeriesBattle(selected, target);
        }

        /// <summary>
        /// Same scripted setup as the forecast preview, but with a longer dice queue, and it goes
        /// straight into StartBattle. With skill dice on, that opens the PreRoll modal instead of
        /// rolling at once.
        /// </summary>
        public void PreviewBattle()
        {
            var rolls = new Queue<int>();
            model = new WorldModel(map, _ => rolls.Count > 0 ? rolls.Dequeue() : 0);
            model.NewMatch(false);
            model.State.phase = Phase.Attack; model.State.reserve = 0;
            model.State.owners[27] = 0; model.State.owners[22] = 1;
            model.State.troops[27] = 10; model.State.troops[22] = 2;
            foreach (int d in new[] { 5, 3, 1, 5, 2, 5, 3, 1, 0 }) rolls.Enqueue(d);
            selected = 27; target = 22; StartBattle(27, 22);
        }

        /// <summary>
        /// Turns a horizontal position into a side flag: anything left of x = 200 is drawn as the
        /// left side.
        /// </summary>
        private void DrawDice(int[] values, float x, int player, bool rolling)
        {
            DrawDice(values, x < 200, player, rolling);
        }
    }
}
