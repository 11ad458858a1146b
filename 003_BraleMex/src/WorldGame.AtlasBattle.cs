/*
 * Draws two IMGUI modals for the atlas map: the live battle screen and the troop-transfer screen
 * that follows a capture. Both run on every GUI event and keep their choices in fields between
 * frames: advanceAmount for the transfer, chosenAttackDice and chosenDefenseDice for dice counts,
 * the timing-meter fields, and battleFlow with battle for the combat stage. In the battle screen,
 * a timing meter is stopped by key, button or timeout, and each of those paths calls
 * ExecuteBattleRoll. The result view can then call OpenCaptureAdvance, whose modal finishes
 * through CompleteCaptureAdvance. AtlasText and AtlasAction build the shared text and button
 * styles, and DrawAtlas3DDie draws a rendered die texture or reports that the caller must draw a
 * flat die.
 */
using System;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace BraleMex
{
public partial class WorldGame : MonoBehaviour
{
    /// <summary>
    /// Only the capturing player may change the transfer, within the limit given by
    /// model.AdvanceMaximum. The source card shows its troops minus the amount and the captured
    /// card shows its troops plus the amount.
    /// </summary>
    private void DrawAtlasCaptureAdvance()
    {
        float width = atlasModalSize.x;
        float height = atlasModalSize.y;
        float side = 28f;
        int font = IsMobilePlatform ? 30 : 26;
        MatchState state = model?.State;
        AtlasGraphics.Label(new Rect(side, 12f, width - 2 * side, 54f), "Fetih tamamlandı · askerlerini düzenle", AtlasText(font + 14, true));
        // An advanceSource of zero or less means no capture is pending, so the method draws only
        // the waiting notice and a close button, then returns early.
        if (state is null || state.advanceSource <= 0 || !OwnsCaptureAdvance)
        {
            // Until the capture state belongs to this player, the modal stays empty
            // rather than expose another player's distribution choices.
            AtlasGraphics.Label(new Rect(side, 110f, width - 2 * side, 100f), "Asker dağılımını fetheden oyuncu belirler. Güncel durum bekleniyor.", new GUIStyle(AtlasText(font)) { wordWrap = true });
            if (AtlasAction(new Rect(side, height - 112f, width - 2 * side, 88f), "Haritaya dön", true, true, font))
            {
                CloseModal();
            }
            return;
        }
        int attackerRegion = state.advanceSource;
        int defenderRegion = state.advanceTarget;
        // A negative maximum from the model is treated as 0, which disables every increase control
        // below.
        int maximum = Math.Max(0, model.AdvanceMaximum);
        // Clamped again on every frame because the maximum can change between frames while
        // advanceAmount is kept from earlier frames.
        advanceAmount = Mathf.Clamp(advanceAmount, 0, maximum);
        float column = (width - side * 3f) / 2f;
        AtlasGraphics.Label(new Rect(side, 72f, width - 2 * side, 44f), "Bu pencere sen onaylayana kadar açık kalır. Tur sonu takviye hakkın korunur.", AtlasText(font));
        for (int slot = 0; slot < 2; slot++)
        {
            int region = slot == 0 ? attackerRegion : defenderRegion;
            // Slot 0 is the source card and loses the amount, and slot 1 is the captured region
            // and gains it. For example, with 8 source troops, 2 target troops and an amount of 3,
            // the cards read "8 → 5" and "2 → 5".
            int signed = slot == 0 ? -advanceAmount : advanceAmount;
            Rect card = new Rect(side + slot * (column + side), 132f, column, 188f);
            Fill(card, V1Theme.CardBg);
            Fill(new Rect(card.x, card.y, 5f, card.height), slot == 0 ? PlayerColor(state.player) : (Color)BattleLayout.SkillBonusGold);
            AtlasGraphics.Label(new Rect(card.x + 22f, card.y + 8f, column - 44f, 42f), slot == 0 ? "KAYNAK BÖLGE" : "FETHEDİLEN BÖLGE", AtlasText(font - 3, true));
            AtlasGraphics.Label(new Rect(card.x + 22f, card.y + 52f, column - 44f, 50f), model.Region(region).name, AtlasText(font + 6, true));
            string change = state.troops[region] + " → " + (state.troops[region] + signed);
            AtlasGraphics.Label(new Rect(card.x + 22f, card.y + 104f, column - 44f, 70f), change + " asker", AtlasText(font + 14, true));
        }
        // Read once so that every control and the Enter shortcut in this frame use the same
        // permission.
        bool interactive = CanSubmitCaptureAdvance;
        string statusText;
        float middle = width / 2f;
        float selectorY = 348f;
        AtlasGraphics.Label(new Rect(side, selectorY, width - 2 * side, 44f), "Ek aktarım · en fazla " + maximum + " asker", AtlasText(font, true, TextAnchor.MiddleCenter));
        // Each step button is disabled at its bound, so a click can never push the amount below 0
        // or above maximum.
        if (AtlasAction(new Rect(middle - 300f, selectorY + 56f, 96f, 88f), "−", false, interactive && advanceAmount > 0, 42)) advanceAmount--;
        Fill(new Rect(middle - 188f, selectorY + 56f, 240f, 88f), V1Theme.InsetDark);
        AtlasGraphics.Label(new Rect(middle - 188f, selectorY + 56f, 240f, 88f), "+" + advanceAmount, AtlasText(50, true, TextAnchor.MiddleCenter));
        if (AtlasAction(new Rect(middle + 68f, selectorY + 56f, 96f, 88f), "+", false, interactive && advanceAmount < maximum, 42)) advanceAmount++;
        if (AtlasAction(new Rect(middle + 180f, selectorY + 56f, 180f, 88f), "Tümü", false, interactive && maximum > advanceAmount, font + 4))
            advanceAmount = maximum;
        GUIStyle slider = new GUIStyle(GUI.skin.horizontalSlider) { fixedHeight = 24f };
        GUIStyle thumb = new GUIStyle(GUI.skin.horizontalSliderThumb) { fixedHeight = 48f, fixedWidth = 48f };
        // GUI.enabled is global IMGUI state, so it is saved here and restored after the slider so
        // later controls are not disabled too.
        bool enabledBeforeSlider = GUI.enabled;
        GUI.enabled = enabledBeforeSlider && interactive && maximum > 0;
        // The upper bound uses Math.Max(1, maximum) so the slider never gets an empty 0..0 range.
        // With maximum 0 the slider is disabled and the clamp on the next line pulls any rounded
        // value back to 0.
        advanceAmount = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(side + 32f, 520f, width - 2 * side - 64f, 48f), advanceAmount, 0f, Math.Max(1, maximum), slider, thumb));
        advanceAmount = Mathf.Clamp(advanceAmount, 0, maximum);
        GUI.enabled = enabledBeforeSlider;
        // The status text is picked in priority order: a pending server move, then a lost or
        // reconnecting connection, then a zero maximum, and otherwise the default hint.
        statusText = HasPendingOnlineMove
            ? "Aktarım sunucuda onaylanıyor… Seçimin korunuyor."
            : isOnlineDisconnected || isReconnecting
                ? "Bağlantı bekleniyor. Seçimin korunuyor; onay gelmeden asker düşülmez."
                : maximum == 0 ? "Hedef asker sınırında. Mevcut dağılımı onaylayarak devam edebilirsin." : "Kaynakta en az 1 asker kalır. Ek aktarımı yalnızca sen onaylayabilirsin.";
        AtlasGraphics.Label(new Rect(side, 590f, width - 2 * side, 70f), statusText, new GUIStyle(AtlasText(font)) { wordWrap = true, alignment = TextAnchor.MiddleCenter });
        Rect confirm = new Rect(side, height - 112f, column, 88f);
        // The main button sends the selected amount. The second button always sends 0, which keeps
        // the distribution already applied by the capture.
        if (AtlasAction(confirm, HasPendingOnlineMove ? "Onay bekleniyor…" : advanceAmount > 0 ? advanceAmount + " ek asker aktar" : "Dağılımı onayla", true, interactive, font + 4)) CompleteCaptureAdvance(advanceAmount);
        if (AtlasAction(new Rect(side + column + side, height - 112f, column, 88f), "Ek asker taşımadan devam", false, interactive, font))
            CompleteCaptureAdvance(0);
        // Enter submits the current amount only when the controls are interactive. Use() consumes
        // the event so no other control handles the same key press.
        if (interactive && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter))
        {
            Event.current.Use();
            CompleteCaptureAdvance(advanceAmount);
        }
    }

    /// <summary>
    /// Builds a new style on each call from v1Body, or from label when v1Body is null. By default
    /// it has no wrapping and clips overflow with an ellipsis, so callers that need wrapping copy
    /// the style and set wordWrap.
    /// </summary>
    private GUIStyle AtlasText(int size, bool strong = false, TextAnchor anchor = TextAnchor.MiddleLeft)
    {
        return new GUIStyle(v1Body ?? label) { font = strong ? AtlasGraphics.HeadingFont : AtlasGraphics.BodyFont, fontSize = size, fontStyle = FontStyle.Normal, alignment = anchor, wordWrap = false, clipping = TextClipping.Ellipsis, padding = new RectOffset(), normal = { textColor = V1Theme.TextPrimary } };
    }

    /// <summary>
    /// Primary buttons use the coral base style and others use the dark one. The enabled flag and
    /// the click result are passed straight through V1Button.
    /// </summary>
    private bool AtlasAction(Rect rect, string text, bool primary = false, bool enabled = true, int font = 25)
    {
        GUIStyle style = new GUIStyle(primary ? v1BtnCoral : v1BtnDark) { font = AtlasGraphics.HeadingFont, fontStyle = FontStyle.Normal, fontSize = font, wordWrap = true, padding = new RectOffset(10, 10, 4, 4) };
        return V1Button(rect, text, style, enabled);
    }

    /// <summary>
    /// Returns true when this method took charge of the die and false when the caller must draw the
    /// flat fallback texture.
    /// </summary>
    private bool DrawAtlas3DDie(Rect rect, int face, bool attacking, bool rolling, int slot)
    {
        // Once atlasDiceFailed is set, every call returns false at once, so all dice use the flat
        // texture.
        if (atlasDiceFailed || !AtlasDiceStage.Supported) return false;
        // Textures are only requested on Repaint. Other events return true so the caller does not
        // draw a fallback for them.
        if (Event.current.type != EventType.Repaint) return true;
        try
        {
            // The dice stage is created lazily on the first repaint that needs a die.
            atlasDiceStage ??= new AtlasDiceStage();
            // The die shakes while rolling, either before any battle exists or until less than
            // 0.24 seconds remain before battleRevealAt.
            bool shake = rolling && (battle is null || (battleRevealAt - Time.unscaledTime) > 0.24f);
            // Read as (reducedMotion preference set) OR (not rolling), so the reduced-motion
            // setting keeps even rolling dice still.
            bool still = preferences is not null && preferences.reducedMotion || !rolling;
            // In play mode the texture comes from Request, and otherwise from Render. A null
            // texture from either falls back to the flat die.
            Texture texture = Application.isPlaying
                ? atlasDiceStage.Request(slot, attacking, face, shake, still, Time.unscaledTime)
                : atlasDiceStage.Render(slot, attacking, face, shake, still, Time.unscaledTime);
            if (texture == null) return false;
            GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception switches the 3D dice off: the stage is disposed and dropped, a warning
            // is logged, and the call returns false for the flat fallback.
            atlasDiceFailed = true;
            atlasDiceStage?.Dispose();
            atlasDiceStage = null;
            Debug.LogWarning("Atlas 3D dice fallback: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads the attack or defense fields of the battle depending on the attack flag.
    /// </summary>
    public static string BattleBonusDescription(Battle value, bool attack)
    {
        if (value is null) return "Sonuç bekleniyor";
        int reward = attack ? value.attackBonusEarned : value.defenseBonusEarned;
        int applied = attack ? value.attackBonusApplied : value.defenseBonusApplied;
        int raw = attack ? value.attackBoostedDieRaw : value.defenseBoostedDieRaw;
        int final = attack ? value.attackBoostedDieFinal : value.defenseBoostedDieFinal;
        bool used = attack ? value.attackSkillApplied : value.defenseSkillApplied;
        // Reports no bonus when no skill was applied or nothing was earned, even if other bonus
        // fields hold values.
        if (!used || reward <= 0) return "Zamanlama bonusu yok · +0";
        // For example, with 3 earned, 1 applied and a boosted die going from 5 to 6, the text is
        // "BONUS +3 · 5 → 6" plus the cap marker, because the applied amount is below the earned
        // one.
        return "BONUS +" + reward + "  ·  " + raw + " → " + final + (applied < reward ? "  ·  6 sınırı" : "");
    }

    /// <summary>
    /// Picks one explanation line, checked in order: no battle, an attack bonus that was not
    /// compared, an applied attack bonus, and otherwise the general rule. Ties always favour the
    /// defender.
    /// </summary>
    public static string BattleBonusEffect(Battle value)
    {
        if (value is null) return "Eşit zar geldiğinde savunan kazanır.";
        if (value.attackBonusUncompared)
            return "Bonuslu saldırı zarı ilk ikiye girmedi; bu atışın kayıplarını etkilemedi.";
        if (value.attackSkillApplied)
        {
            return value.attackBonusAlteredOutcome
                ? "Saldırı bonusu kayıp sonucunu değiştirdi. Eşitlik savunanın lehinedir."
                : "Saldırı bonusu uygulandı; kayıp sonucunu değiştirmedi. Eşitlik savunana aittir.";
        }
        return "En yüksek zarlar eşleşir. Eşitlik savunanın lehinedir.";
    }

    /// <summary>
    /// A non-null prep switches to online live-sync mode, where the local player's index and the
    /// prep data decide who controls the screen.
    /// </summary>
    private void DrawAtlasBattlePresentation(int src, int tgt, int attacker, int defender, Online.OnlineBattlePrepareData prep = null)
    {
        bool onlineLiveSync = prep != null;
        // The player index comes from OnlinePlayerIndexOverride when it is 0 or more. Otherwise it
        // comes from OnlineManager, or is -1 when no manager exists.
        int myPlayerIndex = OnlinePlayerIndexOverride >= 0 ? OnlinePlayerIndexOverride : BraleMex.Online.OnlineManager.Instance != null ? BraleMex.Online.OnlineManager.Instance.MyPlayerIndex : -1;

        bool isDefendingClient = onlineLiveSync ? myPlayerIndex == defender : battleFlow == BattleFlowState.DefenderPreRoll;
        // Online, the attacker times only in PreRoll before committing, and the defender times
        // while neither the local flag nor prep shows a commit. Offline, timing runs only before
        // any battle exists, in either pre-roll state.
        bool timingActive = onlineLiveSync
            ? (myPlayerIndex == attacker && battleFlow == BattleFlowState.PreRoll && !prep.attackerCommitted) || (myPlayerIndex == defender && !defenseHasCommitted && !prep.defenderCommitted)
            : battle == null && (battleFlow == BattleFlowState.PreRoll || battleFlow == BattleFlowState.DefenderPreRoll);
        bool hasLocalResult = battle != null && battleFlow == BattleFlowState.Result;
        // A battle that exists before the Result state means the dice are still animating.
        bool rollingAnimation = !hasLocalResult && battle != null;
        float now = Time.unscaledTime;
        float timeoutAt = onlineLiveSync ? defenseTimeoutUntil : battleTimeoutAt;
        // Remaining seconds are rounded up, so 2.3 seconds left shows as 3. The value is 0 once
        // the deadline has passed.
        int timeLeft = Mathf.Max(0, Mathf.CeilToInt(timeoutAt - now));

        // Online, the meter frequency and zone size follow the acting side's mobile flag from
        // prep. Offline, they follow the local platform.
        float effectiveFrequency = CombatSkillConfig.GetPlatformFrequency(activeCombatCard, onlineLiveSync ? (isDefendingClient ? prep.defenderIsMobile : prep.attackerIsMobile) : Application.isMobilePlatform);
        float effectiveZoneMultiplier = CombatSkillConfig.GetPlatformZoneMultiplier(activeCombatCard, onlineLiveSync ? (isDefendingClient ? prep.defenderIsMobile : prep.attackerIsMobile) : Application.isMobilePlatform);

        if (timingActive)
        {
            // When time runs out the roll is made with the meter marked not stopped, and the
            // method returns before drawing anything else this frame.
            if (timeLeft == 0)
            {
                timingMeterStopped = false; // no timing bonus on timeout
                ExecuteBattleRoll();
                return;
            }

            if (!timingMeterStopped)
            {
                // PingPong makes the needle sweep 0→1→0. The frequency sets the sweep speed and
                // timingInitialPhase sets the starting offset.
                timingMeterValue = Mathf.PingPong((now - timingStartTime) * effectiveFrequency + timingInitialPhase, 1f);
            }

            // Hold Space to charge
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Space)
            {
                // Pressing Space only arms the confirm, so a Space release with no matching press
                // in this modal is ignored.
                isTimingCharging = true;
                Event.current.Use();
            }

            // Releasing Space confirms.
            if (Event.current.type == EventType.KeyUp && Event.current.keyCode == KeyCode.Space && isTimingCharging)
            {
                timingMeterStopped = true;
                ExecuteBattleRoll();
                Event.current.Use();
                return;
            }

            // Enter or Keypad Enter also confirms
            if (Event.current.type == EventType.KeyDown)
            {
                if (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                    Event.current.Use();
                    return;
                }
            }
        }

        // The layout below uses fixed y positions inside atlasModalSize, with the same two-column
        // split as the capture modal.
        float width = atlasModalSize.x;
        float height = atlasModalSize.y;
        float side = 28f;
        // The body size is scaled for physical size but held between 21 and 32.
        int fontSize = Mathf.Clamp(GameplayLayout.EnsureMinPhysicalFontSize(21, GameplayLayout.CurrentScale, 14f), 21, 32);
        int titleSize = fontSize + 12;
        float column = (width - side * 3f) / 2f;
        // The heading is picked in order: result, then rolling, then whose turn it is to time, and
        // otherwise a watching title.
        string heading = hasLocalResult ? (battle.captured ? "Bölge fethedildi" : "Savaş sonucu") : rollingAnimation ? "Zarlar atılıyor" : timingActive ? (isDefendingClient ? "Savunma sırası sende" : "Saldırı sırası sende") : "Canlı savaş";
        AtlasGraphics.Label(new Rect(side, 6f, width - 2 * side, 58f), heading, AtlasText(titleSize, true));
        GUIStyle secondaryText = AtlasText(fontSize); secondaryText.normal.textColor = V1Theme.TextSecondary;
        AtlasGraphics.Label(new Rect(side, 66f, width - 2 * side, 38f), model.Region(src).name + "  →  " + model.Region(tgt).name, secondaryText);
        // Troop counts come from the battle when it exists, then from prep when online, and then
        // from the live model state.
        int attackerBefore = battle != null ? battle.sourceBefore : onlineLiveSync ? prep.sourceTroops : model.State.troops[src];
        int defenderBefore = battle != null ? battle.targetBefore : onlineLiveSync ? prep.targetTroops : model.State.troops[tgt];
        // The attacker may use at most 3 dice and must leave one troop behind, and the defender
        // may use at most 2. Both get at least 1, so 1 attacking troop still gives 1 die.
        chosenAttackDice = Mathf.Clamp(chosenAttackDice, 1, Math.Max(1, Math.Min(3, attackerBefore - 1)));
        chosenDefenseDice = Mathf.Clamp(chosenDefenseDice, 1, Math.Max(1, Math.Min(2, defenderBefore)));

        for (int slot = 0; slot < 2; slot++)
        {
            bool isAttacker = slot == 0;
            int player = isAttacker ? attacker : defender;
            int region = isAttacker ? src : tgt;
            Rect card = new Rect(side + slot * (column + side), 106f, column, 126f);
            Fill(card, V1Theme.CardBg);
            Texture2D icon = AtlasGraphics.Identity(PlayerColorIndex(player));
            GUI.DrawTexture(new Rect(card.x + 16f, card.y + 16f, 52f, 52f), icon, ScaleMode.ScaleToFit, true);
            AtlasGraphics.Label(new Rect(card.x + 84f, card.y + 4f, column - 250f, 46f), model.PlayerName(player), AtlasText(fontSize + 5, true));
            int stock = isAttacker ? attackerBefore : defenderBefore;
            AtlasGraphics.Label(new Rect(card.x + 84f, card.y + 50f, column - 260f, 38f), model.Region(region).name + " · " + stock + " asker", AtlasText(fontSize));
            AtlasGraphics.Label(new Rect(card.x + 16f, card.y + 90f, column - 194f, 36f), (isAttacker ? "Saldıran" : "Savunan") + " · " + model.TeamName(model.Team(player)), secondaryText);
            int[] shown = battle == null ? null : isAttacker ? battle.attackDice : battle.defenseDice;
            int localSelection = isAttacker ? chosenAttackDice : chosenDefenseDice;
            int count = shown != null ? shown.Length : localSelection;
            // Only the card of the side this client is timing for gets an active dice button.
            bool localControl = timingActive && (isAttacker ? !isDefendingClient : isDefendingClient);
            if (AtlasAction(new Rect(card.xMax - 166f, card.y + 12f, 150f, 96f), count + " zar", localControl, localControl, fontSize))
            {
                // Each click cycles the count from 1 up to the allowed maximum and back to 1. With
                // 5 attacking troops the maximum is 3, so the count goes 1→2→3→1. With 2 troops it
                // stays at 1.
                if (isAttacker) chosenAttackDice = chosenAttackDice % Math.Max(1, Math.Min(3, attackerBefore - 1)) + 1;
                else chosenDefenseDice = chosenDefenseDice % Math.Max(1, Math.Min(2, defenderBefore)) + 1;
            }
            // An online client watching someone else's attack shows the requested attack dice from
            // prep, clamped to 1..3, instead of its own local selection.
            int drawnCount = shown != null ? shown.Length
                : isAttacker
                    ? onlineLiveSync && myPlayerIndex != attacker ? Mathf.Clamp(prep.requestedAttackDice, 1, 3) : chosenAttackDice
                    : chosenDefenseDice;
            float die = 144f;
            float dieGap = 18f;
            // The dice row is centred in the card. For example, 3 dice take 3×144 + 2×18 = 468
            // pixels.
            float dieW = drawnCount * die + (drawnCount - 1) * dieGap;
            float dieX = card.x + (column - dieW) / 2f;
            for (int dieIndex = 0; dieIndex < drawnCount; dieIndex++)
            {
                Rect rect = new Rect(dieX + dieIndex * (die + dieGap), 238f, die, die);
                // Face 6 is drawn until the battle supplies real dice values.
                int face = shown != null ? shown[dieIndex] : 6;
                // Online watchers also see rolling dice until their result arrives.
                bool rollingFace = rollingAnimation || (onlineLiveSync && !timingActive && !hasLocalResult);
                if (!DrawAtlas3DDie(rect, face, isAttacker, rollingFace, dieIndex))
                    GUI.DrawTexture(rect, AtlasGraphics.Die(face, isAttacker), ScaleMode.ScaleToFit, true);
                // Only the die at the recorded bonus index of a side that applied its skill gets
                // the gold outline and badge, and only once results are shown.
                bool highlighted = hasLocalResult &&
                    (isAttacker ? battle.attackSkillApplied : battle.defenseSkillApplied) &&
                    dieIndex == (isAttacker ? battle.attackSkillBonusIndex : battle.defenseSkillBonusIndex);
                if (highlighted)
                {
                    DrawRectOutline(new Rect(rect.x - 4f, rect.y - 4f, rect.width + 8f, rect.height + 8f), BattleLayout.SkillBonusGold, 4f);
                    Rect badge = new Rect(rect.xMax - 72f, rect.y - 18f, 88f, 42f);
                    Fill(badge, BattleLayout.SkillBonusGold);
                    GUIStyle badgeStyle = AtlasText(fontSize, true, TextAnchor.MiddleCenter);
                    badgeStyle.normal.textColor = V1Theme.InsetDark;
                    AtlasGraphics.Label(badge, "+" + (isAttacker ? battle.attackBonusApplied : battle.defenseBonusApplied), badgeStyle);
                }
            }
            // The loss text is picked in order: result losses, then rolling, then a hint for the
            // controlling side, and otherwise a wait notice.
            string lossText = hasLocalResult ? (isAttacker ? battle.lostAttack : battle.lostDefense) + " asker kaybı" : rollingAnimation ? "Atış sürüyor" : localControl ? "Zar sayısını yukarıdan değiştirebilirsin" : "Sonuç atıştan sonra belli olur";
            AtlasGraphics.Label(new Rect(card.x, 384f, column, 40f), lossText, AtlasText(fontSize, false, TextAnchor.MiddleCenter));
            if (hasLocalResult)
            {
                GUIStyle bonusLabel = AtlasText(fontSize, true, TextAnchor.MiddleCenter);
                bool used = isAttacker ? battle.attackSkillApplied : battle.defenseSkillApplied;
                bonusLabel.normal.textColor = used ? (Color)BattleLayout.SkillBonusGold : V1Theme.TextSecondary;
                AtlasGraphics.Label(new Rect(card.x, 423f, column, 40f), BattleBonusDescription(battle, isAttacker), bonusLabel);
            }
        }

        Rect meter = new Rect(side, 470f, width - 2 * side, 128f);
        Fill(meter, V1Theme.InsetDark);
        if (timingActive)
        {
            // The reward shown is worked out live from the current needle position, so it changes
            // as the needle sweeps.
            int displayReward = CombatSkillConfig.EvaluateBonus(timingMeterValue, effectiveZoneMultiplier);
            AtlasGraphics.Label(new Rect(meter.x + 18f, meter.y + 4f, meter.width - 230f, 38f), "İbreyi merkezde durdur · en düşük zarına bonus", AtlasText(fontSize, true));
            AtlasGraphics.Label(new Rect(meter.xMax - 196f, meter.y + 4f, 178f, 38f), timeLeft + " sn", AtlasText(fontSize, true, TextAnchor.MiddleRight));
            Rect bar = new Rect(meter.x + 24f, meter.y + 50f, meter.width - 48f, 36f);
            Fill(bar, V1Theme.BrassEdge);
            float centerHalfWidth, innerHalfWidth, outerHalfWidth;
            CombatSkillConfig.GetHalfWidths(effectiveZoneMultiplier, out centerHalfWidth, out innerHalfWidth, out outerHalfWidth);
            // The outer, inner and centre zones are filled widest first so each narrower band
            // paints over the previous one. The half-widths are fractions of the bar, so 0.1 on an
            // 800-pixel bar gives a 160-pixel band.
            Fill(new Rect(bar.center.x - outerHalfWidth * bar.width, bar.y, outerHalfWidth * 2f * bar.width, bar.height), new Color32(104, 170, 110, 255));
            Fill(new Rect(bar.center.x - innerHalfWidth * bar.width, bar.y, innerHalfWidth * 2f * bar.width, bar.height), new Color32(208, 194, 35, 255));
            Fill(new Rect(bar.center.x - centerHalfWidth * bar.width, bar.y, centerHalfWidth * 2f * bar.width, bar.height), V1Theme.TextPrimary);
            // The meter value from 0 to 1 maps straight onto the bar, from its left edge to its
            // right edge.
            float needleX = bar.x + timingMeterValue * bar.width;
            Fill(new Rect(needleX - 5f, bar.y - 7f, 10f, bar.height + 14f), V1Theme.InsetDark);
            Fill(new Rect(needleX - 2f, bar.y - 6f, 4f, bar.height + 12f), Color.white);
            AtlasGraphics.Label(new Rect(meter.x + 18f, meter.y + 94f, meter.width - 36f,34f), "+1 dış alan   ·   +2 iç alan   ·   +3 merkez   |   Şu an: +" + displayReward + "", secondaryText);
        }
        else
        {
            // Outside timing, this panel shows a capture summary, the losses of the last throw, or
            // a wait message for online or offline play.
            string outcome = hasLocalResult
                ? battle.captured
                    ? model.PlayerName(attacker) + " bölgeyi fethetti · " + battle.moved + " asker geçti"
                    : "Bu atış: saldıran −" + battle.lostAttack + " asker  ·  savunan −" + battle.lostDefense + " asker"
                : onlineLiveSync
                    ? "Oyuncuların atışları bekleniyor. Sonuç herkese birlikte gösterilecek."
                    : "Zarlar yuvarlanıyor. Birazdan karşılaştırılacak.";
            AtlasGraphics.Label(new Rect(meter.x + 20f, meter.y + 18f, meter.width - 40f, 50f), outcome, AtlasText(fontSize, true, TextAnchor.MiddleCenter));
            GUIStyle guide = new GUIStyle(secondaryText) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            AtlasGraphics.Label(new Rect(meter.x + 20f, meter.y + 70f, meter.width - 40f, 48f), hasLocalResult ? BattleBonusEffect(battle) : "Bonus yalnızca en düşük zara eklenir. Zar en fazla 6 olur.", guide);
        }

        // The comparison area fills the space down to the action row but is never shorter than 100
        // pixels.
        Rect comparison = new Rect(side, 610f, width - 2 * side, Mathf.Max(100f, height - 610f - 134f));
        if (hasLocalResult)
        {
            DiceComparison[] rows = BattleComparison.Rows(battle);
            for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                DiceComparison row = rows[rowIndex];
                // Each compared pair costs one troop on the losing side. Equal dice count as a
                // defender win and are labelled as ties.
                string result = row.DefenderWins ? "Saldıran −1 asker" : "Savunan −1 asker";
                AtlasGraphics.Label(new Rect(comparison.x + 8f, comparison.y + rowIndex * 48, column - 16f, 44f), row.attack + " " + row.Symbol + " " + row.defense + "  ·  " + result + (row.attack == row.defense ? " (eşitlik)" : ""), AtlasText(fontSize + 2, true));
            }
            AtlasGraphics.Label(new Rect(comparison.x + column + side, comparison.y, column, 44f), model.Region(src).name + ": " + battle.sourceBefore + " → " + battle.sourceAfter, AtlasText(fontSize));
            AtlasGraphics.Label(new Rect(comparison.x + column + side, comparison.y + 48f, column, 44f), model.Region(tgt).name + ": " + battle.targetBefore + " → " + battle.targetAfter, AtlasText(fontSize));
        }
        else if (timingActive && model.State.isCombatCardPrototypeMatch)
        {
            int localPlayer = isDefendingClient ? defender : attacker;
            int focus = GetPlayerFocusStock(localPlayer);
            int precision = GetPlayerPrecisionStock(localPlayer);
            // A card button stays enabled while its stock is above zero or while it is the active
            // card, so an active card can still be switched off. Clicking the active card clears
            // it to None.
            if (AtlasAction(new Rect(comparison.x, comparison.y, column, 80f), "Odak · ibreyi yavaşlat (" + focus + ")", activeCombatCard == CombatCardType.Focus, focus > 0 || activeCombatCard == CombatCardType.Focus, fontSize))
                SelectCombatCard(activeCombatCard == CombatCardType.Focus ? CombatCardType.None : CombatCardType.Focus, localPlayer);
            if (AtlasAction(new Rect(comparison.x + column + side, comparison.y, column, 80f), "İsabet · alanı genişlet (" + precision + ")", activeCombatCard == CombatCardType.Precision, precision > 0 || activeCombatCard == CombatCardType.Precision, fontSize))
                SelectCombatCard(activeCombatCard == CombatCardType.Precision ? CombatCardType.None : CombatCardType.Precision, localPlayer);
        }
        else
        {
            // The win-rate estimate uses the chosen dice counts with zero bonuses. It is replaced
            // by a watching notice while rolling or when online.
            AttackForecast pairForecast = AttackForecast.ForDice(chosenAttackDice, chosenDefenseDice, 0, 0);
            string info = rollingAnimation || onlineLiveSync
                ? "Savaş canlı izleniyor"
                : "Bu atışta saldıranın üstün gelme olasılığı: %" + (pairForecast.AttackerWinRate * 100d).ToString("0.0");
            AtlasGraphics.Label(new Rect(comparison.x, comparison.y + 12f, comparison.width, 56f), info, AtlasText(fontSize, false, TextAnchor.MiddleCenter));
        }

        Rect action = new Rect(side, height - 112f, width - 2 * side, 88f);
        if (timingActive)
        {
            // This roll marks the meter as stopped, while the automatic button beside it clears
            // the flag. Both return right away so nothing else is drawn after the roll call.
            if (AtlasAction(new Rect(action.x, action.y, action.width * 0.58f - 8f, action.height), isDefendingClient ? "Savunma zarını at" : "Saldırı zarını at", true, true, fontSize + 8))
            {
                timingMeterStopped = true;
                ExecuteBattleRoll();
                return;
            }
            if (AtlasAction(new Rect(action.x + action.width * 0.58f + 8f, action.y, action.width * 0.42f - 8f, action.height), "Otomatik · bonus yok", false, true, fontSize))
            {
                timingMeterStopped = false; // Spend the card but grant no skill reward.
                ExecuteBattleRoll();
                return;
            }
        }
        else if (hasLocalResult)
        {
            // The countdown on the return button never goes below zero.
            float left = Mathf.Max(0f, battleResultUntil - now);
            // Only the capturing player is offered the transfer screen. Everyone else gets only
            // the return-to-map button.
            if (battle.captured && OwnsCaptureAdvance)
            {
                if (AtlasAction(new Rect(action.x, action.y, column, action.height), "Askerleri düzenle", true, true, fontSize + 2))
                {
                    OpenCaptureAdvance();
                    return;
                }
                AtlasGraphics.Label(new Rect(action.x + column + side, action.y, column, action.height), "Birazdan aktarım seçimine geçilecek.\nDağılım sen onaylamadan tamamlanmaz.", new GUIStyle(AtlasText(fontSize)) { wordWrap = true, alignment = TextAnchor.MiddleCenter });
            }
            else
            {
                if (AtlasAction(action, "Haritaya dön · " + left.ToString("0.0") + " sn", true, true, fontSize + 6))
                {
                    CloseModal();
                    return;
                }
            }
        }
        else
        {
            string caption = onlineLiveSync ? "Haritayı izle" : "Sonucu göster";
            if (AtlasAction(action, caption, false, true, fontSize + 4))
            {
                // Online, this button only closes the modal so the map can be watched. Offline, it
                // reveals the result at once and starts the reading period.
                if (onlineLiveSync)
                {
                    CloseModal();
                    return;
                }
                battleRevealAt = now;
                battleResultUntil = now + CombatSkillConfig.PresentationReadingSeconds;
                // Switching to Result makes hasLocalResult true on the next frame once a battle
                // exists, which moves the screen into its result layout.
                battleFlow = BattleFlowState.Result;
            }
        }
    }
}
}
