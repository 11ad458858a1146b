/*
 * Builds the match-setup team panels and the gameplay screen for an immediate-mode GUI, and gates
 * every player action before it runs. On the setup screen, each team panel reads and edits
 * `setupConfig` directly. Any change there also sets its preset to "custom". In gameplay, each
 * action comes as a pair: a `CanTrigger…` check and a `TryTrigger…` call that runs the same check
 * first. The pair shares the `selected`, `target` and `amount` fields and the `modal` string,
 * where an empty string means no modal is open. Online matches send the move through
 * `SendOnlineMove`, while local matches apply it through `Action` on `model` and then show
 * feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Draws one team's box of three player rows. Team 0 uses slots 0–2 and team 1 uses slots
        /// 3–5. Because this runs on every GUI pass, each button press changes `setupConfig` at
        /// once and the next pass draws the new state.
        /// </summary>
        private void DrawSetupTeamPanel(float refX, float refY, int teamId)
        {
            Rect panel = MatchSetupLayout.GetTeamPanelRect(refX, refY, teamId);
            Fill(panel, MatchSetupLayout.ColorPanelBg);
            Color teamColor = teamId == 0 ? MatchSetupLayout.ColorGold : MatchSetupLayout.ColorCoolBlue;
            DrawRectOutline(panel, teamColor, 1.4f);

            Rect titleRect = MatchSetupLayout.GetTeamTitleRect(refX, refY, teamId);
            // A null team name is treated as empty for both the text field and the placeholder
            // test below.
            string currentName = teamId == 0 ? setupConfig.teamAName : setupConfig.teamBName;
            string nameNow = currentName ?? "";
            string nameUpdated = GUI.TextField(titleRect, nameNow, 24, v1InputBox);
            // The name is only sanitized, stored and marked as a custom preset when the text field
            // actually returned different text. Unchanged passes leave the config alone.
            if (nameUpdated != nameNow)
            {
                string normalized = MatchConfig.SanitizeTeamName(nameUpdated);
                if (teamId == 0)
                    setupConfig.teamAName = normalized;
                else
                    setupConfig.teamBName = normalized;
                setupConfig.preset = "custom";
            }
            
            // Placeholder hint if empty
            if (string.IsNullOrEmpty(nameNow))
            {
                GUIStyle hintStyle = new GUIStyle(v1Body) { fontSize = 17, fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleLeft };
                hintStyle.normal.textColor = new Color(teamColor.r, teamColor.g, teamColor.b, 0.45f);
                AtlasGraphics.Label(new Rect(titleRect.x + 8, titleRect.y, titleRect.width - 16, titleRect.height),
                    teamId == 0 ? "TAKIM A (Adı Değiştir)" : "TAKIM B (Adı Değiştir)", hintStyle);
            }

            Rect countRect = MatchSetupLayout.GetTeamCountRect(refX, refY, teamId);
            // This count is read once before the loop and then used for both the add and remove
            // limits on every row in this pass.
            int activeCount = setupConfig.TeamCount(teamId);
            GUIStyle countStyle = new GUIStyle(v1Body) { fontSize = 16, alignment = TextAnchor.MiddleRight };
            countStyle.normal.textColor = MatchSetupLayout.ColorTextSecondary;
            AtlasGraphics.Label(countRect, $"{activeCount} / 3 Oyuncu", countStyle);

            for (int p = 0; p < 3; p++)
            {
                // Maps a row to a global slot id; for example, team 1, row 2 gives slot 5. A
                // missing slot and an inactive slot both fall through to the empty-row branch.
                int slotId = teamId == 0 ? p : p + 3;
                MatchSlot slot = setupConfig.slots.FirstOrDefault(s => s.slotId == slotId);
                Rect rowRect = MatchSetupLayout.GetSlotRowRect(refX, refY, teamId, p);

                if (slot != null && slot.isActive)
                {
                    Fill(rowRect, MatchSetupLayout.ColorSlotActiveBg);
                    DrawRectOutline(rowRect, MatchSetupLayout.ColorSlotBorder, 1.0f);

                    Rect colorBtn = MatchSetupLayout.GetSlotColorButtonRect(rowRect);
                    // The swatch shows the effective colour from `setupConfig`, which may differ
                    // from `slot.colorIndex`.
                    int colorIdx = setupConfig.GetEffectiveColorIndex(slot.slotId);
                    Color swatchColor = PaletteColor(colorIdx);
                    Fill(colorBtn, swatchColor);
                    DrawRectOutline(colorBtn, Color.white, 1.5f);

                    GUIStyle numLabel = new GUIStyle(v1Body) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                    numLabel.normal.textColor = colorIdx == 2 || colorIdx == 5
                        ? new Color(0.1f, 0.12f, 0.15f, 1f)
                        : Color.white;
                    // The label number comes from the slot's player index plus one, not from its
                    // slot id. So it can differ from the row position.
                    int playerOrder = setupConfig.GetPlayerIndexForSlot(slot.slotId) + 1;
                    AtlasGraphics.Label(colorBtn, $"P{playerOrder}", numLabel);

                    // The transparent button sits over the swatch, so clicking the colour cycles
                    // it.
                    if (AtlasGraphics.Button(colorBtn, GUIContent.none, GUIStyle.none))
                    {
                        PlayCue(GameCue.Select);
                        // Colour cycling wraps at 6. For example, index 5 moves to 0. If another
                        // active slot already shows colour 0, that slot takes this slot's old
                        // colour 5, so the two swap instead of sharing.
                        int nextCand = (colorIdx + 1) % 6;
                        MatchSlot occupying = setupConfig.ActiveSlots.FirstOrDefault(s => s.slotId != slot.slotId && setupConfig.GetEffectiveColorIndex(s.slotId) == nextCand);
                        if (occupying != null) occupying.colorIndex = colorIdx;
                        slot.colorIndex = nextCand;
                        setupConfig.preset = "custom";
                    }

                    Rect nameRect = MatchSetupLayout.GetSlotNameRect(rowRect);
                    // In online setup, slot 0 belongs to the host. Its name is read-only and
                    // marked with a host suffix, and the type toggle and remove button below are
                    // locked for it.
                    if (slot.slotId == 0 && isOnlineSetup)
                    {
                        GUIStyle titleStyle = new GUIStyle(v1Body) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                        titleStyle.normal.textColor = MatchSetupLayout.ColorTextPrimary;
                        AtlasGraphics.Label(nameRect, slot.name + " (Sen / Host)", titleStyle);
                    }
                    else if (slot.IsHuman && !isOnlineSetup)
                    {
                        slot.name = GUI.TextField(nameRect, slot.name, 14, v1InputBox);
                    }
                    else
                    {
                        GUIStyle titleStyle = new GUIStyle(v1Body) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                        titleStyle.normal.textColor = MatchSetupLayout.ColorTextPrimary;
                        AtlasGraphics.Label(nameRect, slot.name, titleStyle);
                    }

                    Rect subtitleRect = MatchSetupLayout.GetSlotSubtitleRect(rowRect);
                    if (slot.slotId == 0 && isOnlineSetup)
                    {
                        GUIStyle subStyle = new GUIStyle(v1Small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                        subStyle.normal.textColor = MatchSetupLayout.ColorTextMuted;
                        AtlasGraphics.Label(subtitleRect, "1. İnsan (Oda Kurucusu)", subStyle);
                    }
                    else if (slot.IsHuman)
                    {
                        GUIStyle subStyle = new GUIStyle(v1Small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                        subStyle.normal.textColor = MatchSetupLayout.ColorTextMuted;
                        string humanSubtitle = isOnlineSetup
                            ? "İnsan oyuncu / Kodla bağlanacak"
                            : $"İnsan ({slot.slotId + 1}. Oyuncu)";
                        AtlasGraphics.Label(subtitleRect, humanSubtitle, subStyle);
                    }
                    else
                    {
                        // The level is clamped only to index the names table. The stored value
                        // wraps through 0–5 on each click, so level 5 goes back to 0.
                        int curLevel = Mathf.Clamp(slot.botLevel, 0, 5);
                        string diffName = MatchConfig.BotDifficultyNames[curLevel];
                        GUIStyle subStyle = new GUIStyle(v1Small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                        subStyle.normal.textColor = GameplayLayout.MetalGold;
                        if (AtlasGraphics.Button(subtitleRect, new GUIContent($"Bot ({diffName}) · değiştir", "Bu botun zorluk seviyesini değiştir"), subStyle))
                        {
                            PlayCue(GameCue.Select);
                            slot.botLevel = (slot.botLevel + 1) % 6;
                            setupConfig.preset = "custom";
                        }
                    }

                    Rect typeBtn = MatchSetupLayout.GetSlotTypeButtonRect(refX, refY, teamId, p);
                    if (slot.slotId == 0 && isOnlineSetup)
                    {
                        // The host's type button is drawn with the disabled style, and its return
                        // value is ignored.
                        GUIStyle disableStyle = new GUIStyle(v1BtnDisabled) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
                        V1Button(typeBtn, "İnsan", disableStyle);
                    }
                    else
                    {
                        string toggleName = slot.IsHuman ? "İnsan" : "Bot";
                        GUIStyle toggleStyle = new GUIStyle(v1BtnDark) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
                        if (V1Button(typeBtn, toggleName, toggleStyle))
                        {
                            PlayCue(GameCue.Select);
                            slot.slotType = slot.IsHuman ? SlotType.Bot : SlotType.Human;
                            // When a slot turns into a bot and still has an empty or default
                            // human-style name, it gets a preset bot name by slot id. For example,
                            // slot 4 becomes "Bot Epsilon". Custom names are kept.
                            if (slot.IsBot && (string.IsNullOrEmpty(slot.name) || slot.name.StartsWith("Oyuncu") || slot.name.StartsWith("İnsan")))
                            {
                                string[] presetNames = new[] { "Bot Alfa", "Bot Beta", "Bot Gama", "Bot Delta", "Bot Epsilon", "Bot Zeta" };
                                slot.name = presetNames[slot.slotId % presetNames.Length];
                            }
                            else if (slot.IsHuman && slot.name.StartsWith("Bot"))
                            {
                                slot.name = "Oyuncu " + (slot.slotId + 1);
                            }
                            setupConfig.preset = "custom";
                        }
                    }

                    // The remove button only appears while the team has more than one active
                    // player, so this control can never empty a team. It is also hidden for the
                    // online host slot.
                    if (activeCount > 1 && (slot.slotId != 0 || !isOnlineSetup))
                    {
                        Rect remBtn = MatchSetupLayout.GetSlotRemoveButtonRect(refX, refY, teamId, p);
                        GUIStyle removeStyle = new GUIStyle(v1BtnDark) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
                        if (V1Button(remBtn, "✕", removeStyle))
                        {
                            PlayCue(GameCue.Select);
                            // Removing only deactivates the slot and keeps it in
                            // `setupConfig.slots`. Its name, type and colour stay there for when
                            // it is added back.
                            slot.isActive = false;
                            setupConfig.preset = "custom";
                        }
                    }
                }
                else
                {
                    Fill(rowRect, MatchSetupLayout.ColorSlotInactiveBg);
                    DrawRectOutline(rowRect, new Color(0.12f, 0.20f, 0.22f, 0.6f), 1.0f);

                    // The add button only appears while the team has fewer than three active
                    // players.
                    if (activeCount < 3)
                    {
                        Rect addBtn = new Rect(rowRect.x + 16, rowRect.y + 24, rowRect.width - 32, 44);
                        GUIStyle addStyle = new GUIStyle(v1BtnDark) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
                        if (V1Button(addBtn, "+ Oyuncu Ekle", addStyle))
                        {
                            PlayCue(GameCue.Select);
                            // A slot id with no entry gets a new bot slot appended. An existing
                            // inactive slot is reused as a bot, keeping its name and colour unless
                            // they are unset.
                            if (slot == null)
                            {
                                string[] presetNames = new[] { "Bot Alfa", "Bot Beta", "Bot Gama", "Bot Delta", "Bot Epsilon", "Bot Zeta" };
                                slot = new MatchSlot { slotId = slotId, teamId = teamId, slotType = SlotType.Bot, name = presetNames[slotId % presetNames.Length], isActive = true, colorIndex = slotId % 6 };
                                setupConfig.slots.Add(slot);
                            }
                            else
                            {
                                slot.isActive = true;
                                slot.slotType = SlotType.Bot;
                                // A negative colour index counts as unset and falls back to the
                                // slot id mod 6.
                                if (slot.colorIndex < 0) slot.colorIndex = slotId % 6;
                                if (string.IsNullOrEmpty(slot.name))
                                {
                                    string[] presetNames = new[] { "Bot Alfa", "Bot Beta", "Bot Gama", "Bot Delta", "Bot Epsilon", "Bot Zeta" };
                                    slot.name = presetNames[slotId % presetNames.Length];
                                }
                            }
                            // After activation, a colour clash is resolved by taking the lowest
                            // free index. For example, if the other active slots use {0, 1, 3} and
                            // this slot's effective colour is 1, it gets 2. If all six are taken,
                            // it keeps its colour.
                            HashSet<int> alreadyTaken = new HashSet<int>(setupConfig.ActiveSlots.Where(s => s.slotId != slot.slotId).Select(s => setupConfig.GetEffectiveColorIndex(s.slotId)));
                            if (alreadyTaken.Contains(setupConfig.GetEffectiveColorIndex(slot.slotId)))
                            {
                                for (int c = 0; c < 6; c++)
                                {
                                    if (!alreadyTaken.Contains(c))
                                    {
                                        slot.colorIndex = c;
                                        break;
                                    }
                                }
                            }
                            setupConfig.preset = "custom";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// These properties expose the selection fields shared by the map and the action checks
        /// below. They set the raw values without validation.
        /// </summary>
        public int SelectedRegion { get => selected; set => selected = value; }
        public int TargetRegion { get => target; set => target = value; }
        public int MoveAmount { get => amount; set => amount = value; }

        /// <summary>
        /// Reports whether the current player may place `amount` reserve troops on `selected` right
        /// now. Every UI and keyboard path checks this before placing.
        /// </summary>
        public bool CanTriggerPlace()
        {
            // The checks start with screen-level gates. No modal may be open, and in an online
            // match it must be this client's turn, with no move awaiting reply and no broken or
            // reconnecting connection.
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            MatchState state = model?.State;
            if (state == null || state.phase != Phase.Draft || state.winner >= 0) return false;
            // A selection of zero or less means nothing is selected. The region must also belong
            // to the player whose turn it is.
            if (selected <= 0 || state.owners[selected] != state.player) return false;
            if (state.reserve <= 0) return false;
            // The upper bound is the smaller of the reserve and the room left under the army cap.
            // For example, with a reserve of 5 and a region two below `WorldModel.MaximumArmy`,
            // `max` is 2, so an amount of 3 is rejected.
            int max = Math.Min(state.reserve, WorldModel.MaximumArmy - state.troops[selected]);
            if (amount < 1 || amount > max) return false;
            if (state.troops[selected] >= WorldModel.MaximumArmy) return false;
            return true;
        }

        /// <summary>
        /// Returns true once the checks pass, whether the move went online or was applied locally.
        /// Reinforcement feedback only appears for a local placement that `Action` reports as done.
        /// </summary>
        public bool TryTriggerPlace()
        {
            if (!CanTriggerPlace()) return false;
            if (isOnlineMatch && OnlineManager.Instance != null)
            {
                // Online, the move is only sent, and local state is not changed or announced here.
                SendOnlineMove(CommandType.Place, selected, -1, amount, null);
            }
            else if (Action(() => model.Place(selected, amount)))
            {
                ShowFeedback(selected, selected, amount, model.State.player, model.State.player, FeedbackKind.Reinforcement, false);
            }
            return true;
        }

        /// <summary>
        /// Unlike placing, this does not require the region to belong to the current player.
        /// Whether the aid is allowed is left entirely to `model.DonateAidError`, where a null
        /// result means no error.
        /// </summary>
        public bool CanTriggerDraftAid()
        {
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            MatchState state = model?.State;
            if (state == null || state.phase != Phase.Draft || state.winner >= 0) return false;
            if (selected <= 0) return false;
            return model.DonateAidError(selected, amount) == null;
        }

        public bool TryTriggerDraftAid()
        {
            if (!CanTriggerDraftAid()) return false;
            // The recipient is read before the donation so the feedback can name the region's
            // owner as the receiving side.
            int player = model.State.owners[selected];
            if (isOnlineMatch && OnlineManager.Instance != null)
            {
                // The online command carries the region as the target with no source, unlike
                // Place, which sends it as the source.
                SendOnlineMove(CommandType.DonateAid, -1, selected, amount, null);
            }
            else if (Action(() => model.DonateAid(selected, amount)))
            {
                ShowFeedback(selected, selected, amount, model.State.player, player, FeedbackKind.Reinforcement, false);
            }
            return true;
        }

        /// <summary>
        /// An attack needs both a selected own region and a target held by someone else, and the
        /// model must report no error for that pair.
        /// </summary>
        public bool CanTriggerAttack()
        {
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            MatchState state = model?.State;
            if (state == null || state.phase != Phase.Attack || state.winner >= 0) return false;
            if (selected <= 0 || target <= 0) return false;
            if (state.owners[selected] != state.player || state.owners[target] == state.player) return false;
            if (model.AttackError(selected, target) != null) return false;
            return true;
        }

        /// <summary>
        /// The check only opens the battle through `StartBattle`. The outcome is settled there, not
        /// here.
        /// </summary>
        public bool TryTriggerAttack()
        {
            if (!CanTriggerAttack()) return false;
            StartBattle(selected, target);
            return true;
        }

        /// <summary>
        /// Allows attacking again from the battle modal with the same source and target. It needs
        /// the modal to be "battle", the region not yet captured, and the result display time in
        /// `battleResultUntil` to have passed.
        /// </summary>
        public bool CanTriggerRepeatAttack()
        {
            if (modal != "battle" || screenState != ScreenState.Gameplay) return false;
            if (battle == null || battle.captured) return false;
            if (Time.unscaledTime < battleResultUntil) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            MatchState state = model?.State;
            if (state == null || state.phase != Phase.Attack || state.winner >= 0) return false;
            // Source and target come from the current battle, not from the map selection, so a
            // repeat works even if the selection changed.
            int src = battle.source, tgt = battle.target;
            if (src <= 0 || tgt <= 0) return false;
            if (state.owners[src] != state.player || state.owners[tgt] == state.player) return false;
            if (model.AttackError(src, tgt) != null) return false;
            return true;
        }

        public bool TryTriggerRepeatAttack()
        {
            if (!CanTriggerRepeatAttack()) return false;
            int src = battle.source, tgt = battle.target;
            StartBattle(src, tgt);
            return true;
        }

        /// <summary>
        /// Besides the modal and screen gates, every fortify rule lives in `FortifyBlockReason`,
        /// where null means allowed. The same text is then used to tell the player why fortifying
        /// is blocked.
        /// </summary>
        public bool CanTriggerFortify()
        {
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            return FortifyBlockReason() == null;
        }

        public bool TryTriggerFortify()
        {
            if (!CanTriggerFortify())
            {
                Notify(FortifyBlockReason());
                return false;
            }
            // The target's owner is read before the move so the transfer feedback names the
            // receiving side.
            int targetOwner = model.State.owners[target];
            if (isOnlineMatch && OnlineManager.Instance != null)
            {
                SendOnlineMove(CommandType.Fortify, selected, target, amount, null);
            }
            else
            {
                // Unlike Place and Aid, a local fortify that `Action` rejects makes this return
                // false.
                if (!Action(() => model.Fortify(selected, target, amount))) return false;
                ShowFeedback(selected, target, amount, model.State.player, targetOwner, FeedbackKind.Transfer, false);
            }
            return true;
        }

        /// <summary>
        /// Throwing away reserve troops is only offered in Draft when troops remain, no trade is
        /// forced, and the model reports zero room to place them on any of the player's regions.
        /// </summary>
        public bool CanTriggerDiscardReserve()
        {
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            MatchState state = model?.State;
            if (state == null || state.phase != Phase.Draft || state.winner >= 0) return false;
            if (model.MustTrade) return false;
            if (state.reserve <= 0) return false;
            return model.TotalRemainingDraftCapacity(state.player) == 0;
        }

        public bool TryTriggerDiscardReserve()
        {
            if (!CanTriggerDiscardReserve()) return false;
            if (isOnlineMatch && OnlineManager.Instance != null)
            {
                // The discard command needs no region or amount, so it sends zeros.
                SendOnlineMove(CommandType.DiscardReserve, 0, 0, 0, null);
            }
            else if (Action(() => model.DiscardUnusableReserve()))
            {
                PlayCue(GameCue.Turn);
            }
            return true;
        }

        /// <summary>
        /// Draft can only be left once the reserve is empty and no trade is forced. Attack and
        /// Fortify can always be ended on the player's own turn.
        /// </summary>
        public bool CanTriggerAdvancePhase()
        {
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            MatchState state = model?.State;
            if (state == null || state.winner >= 0) return false;
            if (state.phase == Phase.Draft && state.reserve == 0 && !model.MustTrade) return true;
            if (state.phase == Phase.Attack) return true;
            if (state.phase == Phase.Fortify) return true;
            return false;
        }

        public bool TryTriggerAdvancePhase()
        {
            if (!CanTriggerAdvancePhase()) return false;
            MatchState state = model.State;
            // Draft and Attack move to the next phase, while Fortify ends the whole turn. The
            // selection is cleared in both cases so the next phase starts with nothing picked.
            if (state.phase == Phase.Draft || state.phase == Phase.Attack)
            {
                if (isOnlineMatch && OnlineManager.Instance != null)
                {
                    SendOnlineMove(CommandType.NextPhase, -1, -1, 0, null);
                    selected = target = -1;
                    PlayCue(GameCue.Select);
                }
                else if (Action(() => model.NextPhase()))
                {
                    selected = target = -1;
                    PlayCue(GameCue.Select);
                }
                return true;
            }
            if (state.phase == Phase.Fortify)
            {
                // Ending the turn also clears the region inspected by touch.
                touchInspectedRegion = -1;
                if (isOnlineMatch && OnlineManager.Instance != null)
                {
                    SendOnlineMove(CommandType.EndTurn, -1, -1, 0, null);
                    selected = target = -1;
                    PlayCue(GameCue.Turn);
                }
                else if (Action(() => model.EndTurn()))
                {
                    selected = target = -1;
                    PlayCue(GameCue.Turn);
                    // After a local end of turn, a handoff modal appears when the next player is
                    // human. It is skipped when that player is a bot, or in a non-team game played
                    // against the computer. The computer-opponent flag is read from the state
                    // taken before `EndTurn` ran.
                    if (!model.IsBot(model.State.player) && !(!model.IsTeamMode && state.computerOpponent))
                        modal = "handoff";
                }
                return true;
            }
            return false;
        }

        // ─── Conquest banner ─────────────────────────────────────────

        private void DrawConquestBanner(Rect board)
        {
            // The banner shows only while no modal is open and until `conquestBannerUntil`,
            // measured in unscaled time so pausing time scale does not freeze it.
            if (modal != "" || Time.unscaledTime >= conquestBannerUntil) return;

            Rect banner = BattleLayout.GetConquestBannerRect(board);
            // Without a stored attacker name, the banner falls back to a player label numbered
            // from the zero-based attacker index plus one.
            string primary = (!string.IsNullOrEmpty(conquestBannerAttackerName)
                                  ? conquestBannerAttackerName
                                  : "Oyuncu " + (conquestBannerAttacker + 1)) + " → " + conquestBannerRegionName;
            string secondary = conquestBannerMoved + " asker bölgeye geçti.";

            // The font size is raised as needed to stay readable at the current UI scale.
            int primaryFont = GameplayLayout.EnsureMinPhysicalFontSize(24, GameplayLayout.CurrentScale, 18f);
            GUIStyle style = new GUIStyle(v1Title ?? heading)
            {
                fontSize = primaryFont,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true
            };
            style.normal.textColor = V1Theme.TextPrimary;

            // Both text heights are measured against the width left inside a 36-pixel margin on
            // each side. Each is held to at least 32 pixels.
            const float bannerPadding = 36f;
            float textWidth = banner.width - bannerPadding * 2f;
            float primaryH = style.CalcHeight(new GUIContent(primary), textWidth);
            primaryH = Mathf.Max(32f, primaryH);

            int secondaryFontPx = GameplayLayout.EnsureMinPhysicalFontSize(16, GameplayLayout.CurrentScale, 13f);
            GUIStyle secondaryStyle = new GUIStyle(v1Body ?? label)
            {
                fontSize = secondaryFontPx,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Overflow
            };
            secondaryStyle.normal.textColor = new Color32(182, 203, 208, 255);
            float secondaryH = Mathf.Max(32f, secondaryStyle.CalcHeight(new GUIContent(secondary), textWidth));

            // The banner grows but never shrinks. Header space, the two text blocks, a 6-pixel gap
            // and bottom padding add up to 128 pixels when both texts are at their minimum height.
            float bannerH = 42f + primaryH + 6f + secondaryH + 16f;
            if (bannerH > banner.height) banner.height = bannerH;

            Event eb = Event.current;
            // A mouse press inside the banner is marked used, so controls handled after the banner
            // in this pass don't receive it.
            if (eb.isMouse && banner.Contains(eb.mousePosition) && eb.type == EventType.MouseDown)
                Event.current.Use();

            Fill(banner, BattleLayout.BannerBg);
            DrawRectOutline(banner, BattleLayout.BannerBorder, 1.5f);

            int headerF = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);
            GUIStyle headerStyle = new GUIStyle(v1Heading ?? heading)
            {
                fontSize = headerF,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            headerStyle.normal.textColor = BattleLayout.BannerBorder;
            AtlasGraphics.Label(new Rect(banner.x + 36f, banner.y + 16f, textWidth, 20f),
                "BÖLGE FETHEDİLDİ", headerStyle);
            AtlasGraphics.Label(new Rect(banner.x + 36f, banner.y + 40f, textWidth, primaryH),
                primary, style);
            AtlasGraphics.Label(new Rect(banner.x + 36f, banner.y + 44f + primaryH, textWidth, secondaryH),
                secondary, secondaryStyle);
        }

        /// <summary>
        /// Draws the whole gameplay screen. On mobile with the atlas renderer available, it hands
        /// everything to the mobile layout and returns early.
        /// </summary>
        private void DrawV1Gameplay(float w, float h)
        {
            if (AtlasGraphics.Available && IsMobilePlatform) { DrawAtlasMobileGameplay(w, h); return; }

            Fill(new Rect(0, 0, w, h), GameplayLayout.DeepBg);
            bool modalOpen = modal != "";
            bool oldGui = GUI.enabled;
            // While a modal is open, every control drawn before it is disabled. The earlier
            // enabled state is restored before the modal is drawn, so the modal itself stays
            // usable.
            GUI.enabled = oldGui && !modalOpen;
            // Enter runs the main action for the current phase: place in Draft, attack in Attack,
            // fortify in Fortify. The key event is only consumed when that action is allowed, so
            // otherwise it stays free for other controls.
            if (!modalOpen && Event.current.type == EventType.KeyDown)
            {
                bool enterKey = Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter;
                if (enterKey)
                {
                    Phase curPhase = model.State.phase;
                    if (curPhase == Phase.Draft && CanTriggerPlace())
                    {
                        Event.current.Use();
                        TryTriggerPlace();
                    }
                    else if (curPhase == Phase.Attack && CanTriggerAttack())
                    {
                        Event.current.Use();
                        TryTriggerAttack();
                    }
                    else if (curPhase == Phase.Fortify && CanTriggerFortify())
                    {
                        Event.current.Use();
                        TryTriggerFortify();
                    }
                }
            }

            if (AtlasGraphics.Available) DrawAtlasTopBar(w); else DrawV1TopBar(w);
            DrawV1MapToolbar(w);

            // The board rectangle is saved in a field on every pass, and the conquest banner below
            // is positioned from it.
            board = GameplayLayout.GetBoardRect(w, h);
            Fill(board, GameplayLayout.OceanBg);
            DrawRectOutline(board, GameplayLayout.BoardBorder, 1.5f);
            if (V1Theme.OceanMapTex != null)
                GUI.DrawTexture(board, V1Theme.OceanMapTex, ScaleMode.StretchToFill);
            // The board only accepts input while no modal is open. The banner is drawn after it so
            // it appears above the map.
            DrawBoard(board, !modalOpen);
            DrawConquestBanner(board);

            // The compass is only drawn by the non-atlas renderer.
            if (V1Theme.CompassRoseTex != null && !AtlasGraphics.Available)
            {
                float compassSize = 96f;
                GUI.DrawTexture(new Rect(board.x + 16f, board.y + board.height - compassSize - 16f, compassSize, compassSize),
                    V1Theme.CompassRoseTex, ScaleMode.ScaleToFit, true);
            }

            DrawV1ActionSidebar(GameplayLayout.GetSidebarRect(w, h), w, h);
            DrawV1BottomStrip(w, h);
            GUI.enabled = oldGui;
            // The modal is drawn last among the main parts, centred at a fixed 800 by 650 size.
            if (modalOpen) DrawModal(new Rect((w - 800) / 2f, (h - 650) / 2f, 800, 650), w, h);

            // Draw Online Disconnection overlay on top of EVERYTHING
            if (isOnlineDisconnected)
            {
                // The disconnect overlay comes after the modal, so it covers everything on screen,
                // including any open modal.
                DrawOnlineDisconnectModal(w, h);
            }
        }
    }
}
