/*
 * Draws two online menu screens with Unity's immediate-mode GUI: the lobby waiting room and the
 * "connecting" overlay. The waiting room reads `OnlineManager.Instance` and its `CurrentLobby`
 * every time it is drawn, and places everything through `OdaLayout` rects offset by `refX`/`refY`.
 * When the lobby has a `config`, both team panels are built from its team slots. Without one,
 * fixed three-row fallbacks are drawn. Buttons never change lobby data directly: they send
 * requests through the manager (mode toggle, color change or swap, slot switch, ready toggle,
 * start), or they set local fields such as `showLeaveConfirmModal` and `copyFeedbackUntil`. The
 * new state shows up only when the lobby data changes.
 */
using System.Linq;
using BraleMex.Online;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame
    {
        // =====================================================================
        // v6 Waiting Room View
        // =====================================================================
        private void DrawWaitingRoomView(float refX, float refY)
        {
            // Both `om` and `lobby` may be null here. Every later use of `om` is guarded, and a
            // null lobby or config selects the fallback branches below.
            var om = OnlineManager.Instance;
            var lobby = om != null ? om.CurrentLobby : null;

            AtlasGraphics.Label(OdaLayout.GetLobbyBrandHeaderRect(refX, refY), "DÜNYA / BEKLEME ODASI", odaLobbyBrand);
            AtlasGraphics.Label(OdaLayout.GetLobbyTitleRect(refX, refY), "TAKIMIN HAZIR MI?", odaLobbyTitle);

            // The leave button does not leave the room. It only raises `showLeaveConfirmModal`, so
            // the actual exit is handled wherever that modal is drawn.
            if (AtlasGraphics.Button(OdaLayout.GetLobbyLeaveButtonRect(refX, refY), "Odadan ayrıl", odaLeaveBtn))
            {
                PlayCue(GameCue.Select);
                showLeaveConfirmModal = true;
            }

            // Host prototype toggle button (near leave button or in center)
            bool isProtoActive = lobby != null && lobby.config != null && lobby.config.isCombatCardPrototype;
            // Only the host, and only before the match starts, gets a clickable toggle. Everyone
            // else, including the host after the start, sees a read-only mode label. A click sends
            // the negation of the current config value, so the label changes only after the lobby
            // config reflects the new setting.
            if (om != null && om.IsHost && !om.MatchStarted && lobby != null && lobby.config != null)
            {
                Rect protoBtnRect = new Rect(refX + 850, refY + 77, 460, 48);
                string protoLabel = isProtoActive ? "★ Mod: Beceri Kartları (AÇIK)" : "Mod: Beceri Kartları (KAPALI)";
                // A new `GUIStyle` is built from the gold or dark base style on each draw, so the
                // size, bold and centering overrides do not alter the shared base styles.
                GUIStyle protoStyle = new GUIStyle(isProtoActive ? v1BtnGold : v1BtnDark) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                if (AtlasGraphics.Button(protoBtnRect, protoLabel, protoStyle))
                {
                    PlayCue(GameCue.Select);
                    om.HostSetCombatCardPrototype(!isProtoActive);
                }
            }
            else if (lobby != null && lobby.config != null)
            {
                Rect protoIndRect = new Rect(refX + 870, refY + 77, 440, 48);
                string modeLabel = isProtoActive ? "★ MOD: BECERİ KARTLARI DENEMESİ" : "MOD: NORMAL MAÇ";
                GUIStyle modeStyle = new GUIStyle(odaStatusText) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
                modeStyle.normal.textColor = isProtoActive ? MatchSetupLayout.ColorGold : MatchSetupLayout.ColorTextSecondary;
                AtlasGraphics.Label(protoIndRect, modeLabel, modeStyle);
            }

            GUI.Box(OdaLayout.GetLobbyCodePanelRect(refX, refY), GUIContent.none, odaCodePanel);
            AtlasGraphics.Label(OdaLayout.GetLobbyCodeLabelRect(refX, refY), "ODA KODU", odaCodeLabel);
            // An empty string is shown, and later copied, when there is no manager or no room code
            // yet.
            string roomCodeDisplay = om != null ? om.RoomCode ?? "" : "";
            AtlasGraphics.Label(OdaLayout.GetLobbyCodeTextRect(refX, refY), roomCodeDisplay, odaCodeBig);
            string codeDesc = isProtoActive
                ? "Bu kodu arkadaşlarınla paylaş. ★ Oda Modu: Beceri Kartları Denemesi"
                : "Bu kodu arkadaşlarınla paylaş.";
            AtlasGraphics.Label(OdaLayout.GetLobbyCodeDescRect(refX, refY), codeDesc, odaCodeDesc);
            string subLine;
            if (lobby != null && lobby.config != null)
            {
                // A limit of zero or less is shown as unlimited. For example,
                // `maxConquestsPerTurn` 2 gives "2 fetih/tur", while 0 gives "Sınırsız fetih".
                // Army limits follow the same rule.
                string conquestSub = lobby.config.maxConquestsPerTurn > 0 ? $"{lobby.config.maxConquestsPerTurn} fetih/tur" : "Sınırsız fetih";
                string armySub = lobby.config.maxArmyPerTerritory > 0 ? $"{lobby.config.maxArmyPerTerritory} asker/bölge" : "Sınırsız asker";
                string modeSub = isProtoActive ? "★ Beceri Kartları Denemesi (1 Odak + 1 İsabet)" : "Normal Maç (Özel Kart Stoğu Yok)";
                // For example, with the prototype off, 2 humans and 4 bots this yields "Normal Maç
                // (Özel Kart Stoğu Yok) · 2 insan + 4 bot · 6 oyuncu · …", with `ActiveCount`
                // taken straight from the config.
                subLine = $"{modeSub} · {lobby.config.HumanCount} insan + {lobby.config.BotCount} bot · {lobby.config.ActiveCount} oyuncu · {conquestSub} · {armySub}";
            }
            else { subLine = "3 kişilik takım · Dünya haritası"; }
            AtlasGraphics.Label(OdaLayout.GetLobbyCodeSublineRect(refX, refY), subLine, odaCodeSubline);
            // The button reads "Kopyalandı!" for two seconds after a click. `realtimeSinceStartup`
            // is used, so the feedback window is not affected by `Time.timeScale`.
            string copyLabel = Time.realtimeSinceStartup < copyFeedbackUntil ? "Kopyalandı!" : "Kodu kopyala";
            if (AtlasGraphics.Button(OdaLayout.GetLobbyCopyButtonRect(refX, refY), copyLabel, odaCopyBtn))
            {
                PlayCue(GameCue.Select);
                GUIUtility.systemCopyBuffer = roomCodeDisplay;
                copyFeedbackUntil = Time.realtimeSinceStartup + 2f;
            }

            // --- Human team panel (left) ---
            GUI.Box(OdaLayout.GetLobbyHumanPanelRect(refX, refY), GUIContent.none, odaHumanPanel);
            if (lobby != null && lobby.config != null)
            {
                // `ActiveTeamSlots(0)` supplies the left panel's rows. Only the first three are
                // drawn, and with fewer than three the remaining rows are simply left blank.
                var humanMatchSlots = lobby.config.ActiveTeamSlots(0);
                string humanTeamName = lobby.config.GetEffectiveTeamName(0).ToUpperInvariant();
                AtlasGraphics.Label(OdaLayout.GetLobbyHumanHeaderRect(refX, refY), humanTeamName, odaTeamHeaderLeft);
                // The numerator is connected humans on team 0 plus that team's bots, and the
                // denominator is the number of active team-0 slots. For example, 1 connected human
                // plus 2 bots with 3 slots gives "3 / 3 kişi".
                int humanTeamCount = (lobby.humanSlots != null ? lobby.humanSlots.Count(s => s.isConnected && s.teamId == 0) : 0) + lobby.config.TeamBotCount(0);
                AtlasGraphics.Label(OdaLayout.GetLobbyHumanCountRect(refX, refY), $"{humanTeamCount} / {humanMatchSlots.Count} kişi", odaCountText);

                for (int rowIdx = 0; rowIdx < 3; rowIdx++)
                {
                    if (rowIdx >= humanMatchSlots.Count) continue;
                    var cfgSlot = humanMatchSlots[rowIdx];
                    var rowRect = OdaLayout.GetLobbyHumanRowRect(refX, refY, rowIdx);
                    GUI.Box(rowRect, GUIContent.none, odaSlotRow);

                    // The square's color uses the slot's effective color index, which may differ
                    // from a default. The "P" number is the config's player index plus one, so
                    // index 0 is labelled P1.
                    int cIdx = lobby.config.GetEffectiveColorIndex(cfgSlot.slotId);
                    var color = PaletteColor(cIdx);
                    Rect colorSq = new Rect(rowRect.x + 16, rowRect.y + 18, 36, 36);
                    Fill(colorSq, color);
                    DrawRectOutline(colorSq, Color.white, 1.2f);
                    var pLabel = new GUIStyle(v1Body) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                    // Palette indices 2 and 5 get a near-black label and every other index gets
                    // white.
                    pLabel.normal.textColor = cIdx is 2 or 5 ? new Color(0.1f, 0.12f, 0.15f, 1f) : Color.white;
                    int playerNumber = lobby.config.GetPlayerIndexForSlot(cfgSlot.slotId) + 1;
                    AtlasGraphics.Label(colorSq, $"P{playerNumber}", pLabel);

                    // The host may recolor any slot before the match starts. A non-host may
                    // recolor only their own human slot. An invisible button (`GUIStyle.none`) is
                    // laid over the color square to catch the click.
                    if ((om != null && om.IsHost && !om.MatchStarted) || (cfgSlot.IsHuman && om != null && cfgSlot.slotId == om.MySlotIndex && !om.MatchStarted))
                    {
                        if (AtlasGraphics.Button(colorSq, GUIContent.none, GUIStyle.none))
                        {
                            PlayCue(GameCue.Select);
                            // Colors cycle through six palette entries: `(cIdx + 1) % 6`, so 5
                            // wraps to 0. If another active slot already holds that next color,
                            // the host sends a swap request for the two slots. A non-host gets a
                            // notification and nothing is sent. Only the single next color is
                            // tested; no further free color is searched for.
                            var sortedSlots = lobby.config.ActiveSlots.ToList();
                            int nextCand = (cIdx + 1) % 6;
                            var collision = sortedSlots.FirstOrDefault(s => s.slotId != cfgSlot.slotId && lobby.config.GetEffectiveColorIndex(s.slotId) == nextCand);
                            if (collision != null)
                            {
                                if (om != null && om.IsHost)
                                {
                                    om.SendSwapSlotColorsRequest(cfgSlot.slotId, collision.slotId);
                                }
                                else
                                {
                                    Notify("Tüm renkler kullanımda (" + sortedSlots.Count + " oyuncu). Renk değişimi için oda sahibinden takas isteyin.");
                                }
                            }
                            else
                            {
                                // `om` is non-null here because the enclosing condition requires
                                // it in both of its alternatives.
                                om.SendUpdateSlotColorRequest(cfgSlot.slotId, nextCand);
                            }
                        }
                    }

                    if (cfgSlot.IsHuman)
                    {
                        // The config slot is matched to lobby player data by `slotIndex ==
                        // slotId`. A missing entry, or a null `humanSlots`, leaves `pSlot` null,
                        // and the row is then treated as an empty seat.
                        var pSlot = lobby.humanSlots?.FirstOrDefault(s => s.slotIndex == cfgSlot.slotId);
                        bool isConnected = pSlot != null ? pSlot.isConnected : false;
                        // A seat counts as disconnected only while its reservation still has
                        // seconds left. Once the reservation runs out, the row falls through to
                        // the empty-seat cases.
                        bool isDisconnected = pSlot != null ? (!pSlot.isConnected && pSlot.hasReservation && pSlot.remainingReservationSeconds > 0) : false;

                        string playerNameText = isConnected ? pSlot.playerName : (isDisconnected ? pSlot.playerName + " (Kopuk)" : "Oyuncu bekleniyor");
                        AtlasGraphics.Label(new Rect(rowRect.x + 60, rowRect.y + 8, 400, 28), playerNameText, odaSlotName);
                        // Connected rows distinguish the local player (with a host suffix if the
                        // local player is host), the host, and teammates. Unconnected rows show
                        // either the reconnect wait or the share-the-code hint.
                        string roleText = isConnected ? (om != null && pSlot.slotIndex == om.MySlotIndex ? (om.IsHost ? "Sen · Oda sahibi" : "Sen") : (pSlot.isHost ? "Oda sahibi" : "Takım arkadaşın")) : (isDisconnected ? "Yeniden bağlanma bekleniyor" : "Oda kodunu arkadaşınla paylaş");
                        AtlasGraphics.Label(new Rect(rowRect.x + 60, rowRect.y + 36, 400, 22), roleText, odaSlotRole);

                        Rect badge = new Rect(rowRect.x + 480, rowRect.y + 19, 152, 34);
                        if (isConnected)
                        {
                            if (pSlot.isReady) GUI.Box(badge, "HAZIR", odaBadgeReady);
                            else GUI.Box(badge, "HAZIR DEĞİL", odaBadgeNotReady);
                        }
                        else if (isDisconnected)
                        {
                            // The countdown shown is whatever `remainingReservationSeconds` the
                            // lobby currently holds. It changes only as lobby updates arrive.
                            GUI.Box(badge, "Kalan: " + pSlot.remainingReservationSeconds + "s", odaBadgeReconnecting);
                        }
                        else if (om != null && om.MySlotIndex != cfgSlot.slotId && !om.MatchStarted)
                        {
                            if (AtlasGraphics.Button(badge, "Bu yere geç", odaBtnActionCoral))
                            {
                                PlayCue(GameCue.Select);
                                om.SendSwitchSlotRequest(cfgSlot.slotId);
                            }
                        }
                        else
                        {
                            GUI.Box(badge, "BOŞ YER", odaBadgeEmpty);
                        }
                    }
                    else
                    {
                        // Non-human slots show the config name and a fixed "HAZIR" bot badge. They
                        // never get a slot-switch button.
                        AtlasGraphics.Label(new Rect(rowRect.x + 60, rowRect.y + 8, 400, 28), cfgSlot.name, odaSlotName);
                        AtlasGraphics.Label(new Rect(rowRect.x + 60, rowRect.y + 36, 400, 22), "Bilgisayar oyuncusu", odaSlotRole);
                        AtlasGraphics.Label(new Rect(rowRect.x + 488, rowRect.y + 19, 152, 34), "HAZIR", odaBadgeBot);
                    }
                }
            }
            else
            {
                // Online mode fallback
                AtlasGraphics.Label(OdaLayout.GetLobbyHumanHeaderRect(refX, refY), "SİZİN TAKIMINIZ", odaTeamHeaderLeft);
                // The fallback counts every connected slot regardless of team, shows 1 when there
                // is no lobby, and always uses 3 as the denominator.
                int humanTeamCount = lobby != null && lobby.humanSlots != null ? lobby.humanSlots.Count(s => s != null && s.isConnected) : 1;
                AtlasGraphics.Label(OdaLayout.GetLobbyHumanCountRect(refX, refY), $"{humanTeamCount} / 3 kişi", odaCountText);
                for (int rowIndex = 0; rowIndex < 3; rowIndex++)
                {
                    var rowRect = OdaLayout.GetLobbyHumanRowRect(refX, refY, rowIndex);
                    GUI.Box(rowRect, GUIContent.none, odaSlotRow);
                    // The fallback draws a thin bar colored by row index instead of a numbered
                    // square, and matches lobby slots by `slotIndex == rowIndex` for rows 0 to 2.
                    Fill(new Rect(rowRect.x + 16, rowRect.y + 17, 6, 36), PaletteColor(rowIndex));
                    var slotInfo = lobby != null && lobby.humanSlots != null ? lobby.humanSlots.FirstOrDefault(s => s != null && s.slotIndex == rowIndex) : null;
                    bool isConnected = slotInfo != null && slotInfo.isConnected;
                    bool isDisconnected = slotInfo != null && !slotInfo.isConnected && slotInfo.hasReservation && slotInfo.remainingReservationSeconds > 0;
                    string playerName = isConnected ? slotInfo.playerName : (isDisconnected ? slotInfo.playerName + " (Kopuk)" : "Oyuncu bekleniyor");
                    AtlasGraphics.Label(new Rect(rowRect.x + 38, rowRect.y + 8, 420, 28), playerName, odaSlotName);
                    string roleText = isConnected ? (om != null && slotInfo.slotIndex == om.MySlotIndex ? (om.IsHost ? "Sen · Oda sahibi" : "Sen") : (slotInfo.isHost ? "Oda sahibi" : "Takım arkadaşın")) : (isDisconnected ? "Yeniden bağlanma bekleniyor" : "Oda kodunu arkadaşınla paylaş");
                    AtlasGraphics.Label(new Rect(rowRect.x + 38, rowRect.y + 36, 420, 22), roleText, odaSlotRole);
                    Rect badge = new Rect(rowRect.x + 480, rowRect.y + 19, 152, 34);
                    if (isConnected)
                    {
                        if (slotInfo.isReady) GUI.Box(badge, "HAZIR", odaBadgeReady);
                        else GUI.Box(badge, "HAZIR DEĞİL", odaBadgeNotReady);
                    }
                    else if (isDisconnected)
                    {
                        GUI.Box(badge, "Kalan: " + slotInfo.remainingReservationSeconds + "s", odaBadgeReconnecting);
                    }
                    else GUI.Box(badge, "BOŞ YER", odaBadgeEmpty);
                }
            }

            // --- Enemy / AI team panel (right) ---
            GUI.Box(OdaLayout.GetLobbyBotPanelRect(refX, refY), GUIContent.none, odaBotPanel);
            if (lobby != null && lobby.config != null)
            {
                // The right panel mirrors the left one for team 1, with the same color-cycling and
                // slot-switch rules.
                var enemyMatchSlots = lobby.config.ActiveTeamSlots(1);
                string enemyTeamName = lobby.config.GetEffectiveTeamName(1).ToUpperInvariant();
                AtlasGraphics.Label(OdaLayout.GetLobbyBotHeaderRect(refX, refY), enemyTeamName, odaTeamHeaderRight);

                for (int rowIdx = 0; rowIdx < 3; rowIdx++)
                {
                    if (rowIdx >= enemyMatchSlots.Count) continue;
                    var cfgSlot = enemyMatchSlots[rowIdx];
                    var rowRect = OdaLayout.GetLobbyBotRowRect(refX, refY, rowIdx);
                    GUI.Box(rowRect, GUIContent.none, odaSlotRow);

                    int cIdx = lobby.config.GetEffectiveColorIndex(cfgSlot.slotId);
                    var color = PaletteColor(cIdx);
                    Rect colorSq = new Rect(rowRect.x + 16, rowRect.y + 18, 36, 36);
                    Fill(colorSq, color);
                    DrawRectOutline(colorSq, Color.white, 1.2f);
                    var pLabel = new GUIStyle(v1Body) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                    pLabel.normal.textColor = cIdx is 2 or 5 ? new Color(0.1f, 0.12f, 0.15f, 1f) : Color.white;
                    int playerNumber = lobby.config.GetPlayerIndexForSlot(cfgSlot.slotId) + 1;
                    AtlasGraphics.Label(colorSq, $"P{playerNumber}", pLabel);

                    if ((om != null && om.IsHost && !om.MatchStarted) || (cfgSlot.IsHuman && om != null && cfgSlot.slotId == om.MySlotIndex && !om.MatchStarted))
                    {
                        if (AtlasGraphics.Button(colorSq, GUIContent.none, GUIStyle.none))
                        {
                            PlayCue(GameCue.Select);
                            var sortedSlots = lobby.config.ActiveSlots.ToList();
                            int nextCand = (cIdx + 1) % 6;
                            var collision = sortedSlots.FirstOrDefault(s => s.slotId != cfgSlot.slotId && lobby.config.GetEffectiveColorIndex(s.slotId) == nextCand);
                            if (collision != null)
                            {
                                if (om != null && om.IsHost)
                                {
                                    om.SendSwapSlotColorsRequest(cfgSlot.slotId, collision.slotId);
                                }
                                else
                                {
                                    Notify("Tüm renkler kullanımda (" + sortedSlots.Count + " oyuncu). Renk değişimi için oda sahibinden takas isteyin.");
                                }
                            }
                            else
                            {
                                om.SendUpdateSlotColorRequest(cfgSlot.slotId, nextCand);
                            }
                        }
                    }

                    // Here the test is `IsBot` first, the reverse of the left panel. Human rows on
                    // this side are labelled as opponents and never show host or ready-role
                    // wording beyond "Sen".
                    if (cfgSlot.IsBot)
                    {
                        AtlasGraphics.Label(new Rect(rowRect.x + 60, rowRect.y + 8, 400, 28), cfgSlot.name, odaSlotName);
                        AtlasGraphics.Label(new Rect(rowRect.x + 60, rowRect.y + 36, 400, 22), "Bilgisayar oyuncusu", odaSlotRole);
                        AtlasGraphics.Label(new Rect(rowRect.x + 488, rowRect.y + 19, 152, 34), "HAZIR", odaBadgeBot);
                    }
                    else
                    {
                        var pSlot = lobby.humanSlots?.FirstOrDefault(s => s.slotIndex == cfgSlot.slotId);
                        bool isConnected = pSlot != null ? pSlot.isConnected : false;
                        bool isDisconnected = pSlot != null ? (!pSlot.isConnected && pSlot.hasReservation && pSlot.remainingReservationSeconds > 0) : false;
                        string playerNameText = isConnected ? pSlot.playerName : (isDisconnected ? pSlot.playerName + " (Kopuk)" : "Oyuncu bekleniyor");
                        AtlasGraphics.Label(new Rect(rowRect.x + 60, rowRect.y + 8, 400, 28), playerNameText, odaSlotName);
                        // Team-1 humans are shown only as "Sen" or "Rakip oyuncu". Who is host is
                        // not displayed on this side.
                        string roleText = isConnected ? (om != null && pSlot.slotIndex == om.MySlotIndex ? "Sen" : "Rakip oyuncu") : (isDisconnected ? "Yeniden bağlanma bekleniyor" : "Oda kodunu arkadaşınla paylaş");
                        AtlasGraphics.Label(new Rect(rowRect.x + 60, rowRect.y + 36, 400, 22), roleText, odaSlotRole);

                        Rect badge = new Rect(rowRect.x + 480, rowRect.y + 19, 152, 34);
                        if (isConnected)
                        {
                            if (pSlot.isReady) GUI.Box(badge, "HAZIR", odaBadgeReady);
                            else GUI.Box(badge, "HAZIR DEĞİL", odaBadgeNotReady);
                        }
                        else if (isDisconnected)
                        {
                            GUI.Box(badge, "Kalan: " + pSlot.remainingReservationSeconds + "s", odaBadgeReconnecting);
                        }
                        else if (om != null && om.MySlotIndex != cfgSlot.slotId && !om.MatchStarted)
                        {
                            if (AtlasGraphics.Button(badge, "Bu yere geç", odaBtnActionCoral))
                            {
                                PlayCue(GameCue.Select);
                                om.SendSwitchSlotRequest(cfgSlot.slotId);
                            }
                        }
                        else
                        {
                            GUI.Box(badge, "BOŞ YER", odaBadgeEmpty);
                        }
                    }
                }
            }
            else
            {
                // Online mode fallback
                AtlasGraphics.Label(OdaLayout.GetLobbyBotHeaderRect(refX, refY), "RAKİP TAKIM", odaTeamHeaderRight);
                // These default names are used per row unless `lobby.botNames` has an entry at
                // that index. For example, a list with one name fills row 0 and leaves "Bot Beta"
                // and "Bot Gama" on rows 1 and 2.
                string[] botNames = new[] { "Bot Alfa", "Bot Beta", "Bot Gama" };
                for (int rowIndex = 0; rowIndex < 3; rowIndex++)
                {
                    var rowRect = OdaLayout.GetLobbyBotRowRect(refX, refY, rowIndex);
                    GUI.Box(rowRect, GUIContent.none, odaSlotRow);
                    // Fallback enemy rows use palette indices 3 to 5, after the three used by the
                    // fallback human rows.
                    Fill(new Rect(rowRect.x + 16, rowRect.y + 17, 6, 36), PaletteColor(rowIndex + 3));
                    string botName = lobby != null && lobby.botNames != null && rowIndex < lobby.botNames.Count ? lobby.botNames[rowIndex] : botNames[rowIndex];
                    AtlasGraphics.Label(new Rect(rowRect.x + 38, rowRect.y + 8, 420, 28), botName, odaSlotName);
                    AtlasGraphics.Label(new Rect(rowRect.x + 38, rowRect.y + 36, 420, 22), "Bilgisayar oyuncusu", odaSlotRole);
                    AtlasGraphics.Label(new Rect(rowRect.x + 488, rowRect.y + 19, 152, 34), "HAZIR", odaBadgeBot);
                }
            }

            // When `HostCanStartMatch` is false, the status line shows the manager's guard reason.
            // With no manager that reason is empty, so the line is blank.
            string startMatchGuardReason = om != null ? om.GetStartMatchGuardReason() : "";
            bool allReady = (om != null && om.HostCanStartMatch());
            string statusText;
            if (allReady)
            {
                // The all-ready message differs by role: the host is told to start, and clients
                // are told to wait for the host.
                statusText = (om != null && om.IsHost) ? "Herkes hazır. Maçı başlatabilirsin." : "Herkes hazır. Oda sahibinin maçı başlatması bekleniyor.";
            }
            else
            {
                statusText = startMatchGuardReason;
            }
            AtlasGraphics.Label(OdaLayout.GetLobbyStatusTextRect(refX, refY), statusText, odaStatusText);

            Rect mainAction = OdaLayout.GetLobbyMainActionRect(refX, refY);
            if (om != null && om.IsHost)
            {
                // Starting also requires `isStartingMatch` to be false, so repeated clicks while a
                // start is underway do nothing. The button stays visible and only its style
                // signals that it is disabled.
                bool canStart = allReady && !isStartingMatch;
                if (AtlasGraphics.Button(mainAction, "MAÇI BAŞLAT", canStart ? odaBtnActionCoral : odaBtnActionDisabled))
                {
                    if (canStart)
                    {
                        TriggerHostStartMatch();
                    }
                }
                AtlasGraphics.Label(OdaLayout.GetLobbyHelperLine1Rect(refX, refY), "Maçı yalnız oda sahibi başlatabilir.", odaHelperLine1);
                // The helper's expected player count prefers the lobby's `humanSlots` count when
                // non-empty, then the config's `HumanCount`, and falls back to 3.
                int expectedCount = lobby != null && lobby.humanSlots != null && lobby.humanSlots.Count > 0 ? lobby.humanSlots.Count : (lobby != null && lobby.config != null ? lobby.config.HumanCount : 3);
                AtlasGraphics.Label(OdaLayout.GetLobbyHelperLine2Rect(refX, refY), GetLobbyHelperLine2Text(expectedCount), odaHelperLine2);
            }
            else
            {
                // The client's ready state is read from the lobby entry for `MySlotIndex`. It is
                // false when that entry is missing.
                var mySlotInfo = lobby != null && lobby.humanSlots != null && om != null ? lobby.humanSlots.FirstOrDefault(s => s != null && s.slotIndex == om.MySlotIndex) : null;
                bool localReady = mySlotInfo != null && mySlotInfo.isReady;

                // The timeout check runs before `isToggleReadyInFlight` and `toggleReadyTimedOut`
                // are read, so this draw's label and helper text reflect any timeout reached just
                // now.
                CheckToggleReadyTimeout();

                string label;
                GUIStyle style;
                bool canClick;

                // While a ready toggle is awaiting the server, the button is disabled. It shows
                // "BEKLENİYOR..." at first and "DOĞRULANIYOR..." once the timeout has passed.
                if (isToggleReadyInFlight)
                {
                    label = toggleReadyTimedOut ? "DOĞRULANIYOR..." : "BEKLENİYOR...";
                    style = odaBtnActionDisabled;
                    canClick = false;
                }
                else
                {
                    // The label names the action, not the state: a player who is ready sees "HAZIR
                    // DEĞİLİM" to withdraw, and one who is not ready sees "HAZIRIM".
                    label = localReady ? "HAZIR DEĞİLİM" : "HAZIRIM";
                    style = localReady ? odaBackBtn : odaBtnActionCoral;
                    canClick = true;
                }

                if (AtlasGraphics.Button(mainAction, label, style))
                {
                    // A click sends the toggle only when no request is in flight and the manager
                    // reports a live connection. Otherwise the click is ignored.
                    if (canClick)
                        if (om != null && om.IsConnected) TriggerToggleReadyClient();
                }

                // Helper text priority is timed out first, then in flight, then the default
                // prompt.
                string helperLine1Text = toggleReadyTimedOut
                    ? "Hazır durumu doğrulanamadı. Sunucu bekleniyor..."
                    : isToggleReadyInFlight ? "Sunucu yanıtı bekleniyor..." : "Hazır olduğunda takımına haber ver.";
                AtlasGraphics.Label(OdaLayout.GetLobbyHelperLine1Rect(refX, refY), helperLine1Text, odaHelperLine1);
                AtlasGraphics.Label(OdaLayout.GetLobbyHelperLine2Rect(refX, refY), "Maçı oda sahibi başlatacak.", odaHelperLine2);
            }

            AtlasGraphics.Label(OdaLayout.GetBottomSloganRect(refX, refY), "DÜNYA KLASİK", odaBottomSlogan);
        }

        // =====================================================================
        // v6 Online Connecting Overlay
        // =====================================================================
        private void DrawConnectingOverlay(float w, float h, float refX, float refY)
        {
            // A black layer at alpha 200 of 255 covers the whole screen behind the modal.
            Fill(new Rect(0, 0, w, h), new Color32(0, 0, 0, 200));
            Rect modal = OdaLayout.GetConnectingModalRect(refX, refY);
            GUI.Box(modal, GUIContent.none, odaModalPanel);
            // The title falls back to a default text when `onlineConnectingMessage` is null or
            // empty.
            string connMsg = !string.IsNullOrEmpty(onlineConnectingMessage) ? onlineConnectingMessage : "Bağlantı kuruluyor…";
            AtlasGraphics.Label(new Rect(modal.x + 20, modal.y + 36, modal.width - 40, 40), connMsg, odaModalTitle);
            AtlasGraphics.Label(new Rect(modal.x + 20, modal.y + 90, modal.width - 40, 50), "Lütfen bekleyin, sunucu ile bağlantı kuruluyor…", odaModalMsg);
            // Cancel hands off to `CancelOnlineConnecting`. This method sets no state of its own.
            if (AtlasGraphics.Button(OdaLayout.GetConnectingCancelButtonRect(refX, refY), "İptal", odaBackBtn))
            {
                PlayCue(GameCue.Select);
                CancelOnlineConnecting();
            }
        }
    }
}
