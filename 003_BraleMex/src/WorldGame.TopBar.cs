/*
 * Draws the in-match top bar, the map toolbar with its action status banner, and two sidebar
 * widgets (a region card and a dice summary) as Unity IMGUI immediate-mode drawing, so every
 * method runs on each GUI event and rebuilds its styles and text from the current model state. The
 * top bar reads the match state, the online connection status and the local perspective player to
 * label each side, the turn and the phase. The toolbar banner picks one message by a fixed
 * priority, from connection problems down to the phase guide. Clicks on player chips and buttons
 * are handled inline during the same pass that draws them.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the whole top bar from scratch on every GUI call, so nothing here is cached
        /// between frames; layout rectangles all come from GameplayLayout, and only the right-hand
        /// pieces take the screen width w.
        /// </summary>
        private void DrawV1TopBar(float w)
        {
            Rect topBar = GameplayLayout.GetTopBarRect(w);
            Fill(topBar, GameplayLayout.PanelDark);
            // This thin divider uses a fixed y and height rather than values taken from topBar, so
            // it does not move if the top bar rectangle changes.
            Fill(new Rect(0, 102.5f, w, 1.5f), new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f));

            MatchState s = model.State;
            Rect brandRect = GameplayLayout.GetBrandRect();
            GUIStyle logoSt = new GUIStyle(v1Title) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            logoSt.normal.textColor = GameplayLayout.MetalGold;
            AtlasGraphics.Label(brandRect, "DÜNYA", logoSt);

            Rect playerStatusRect = GameplayLayout.GetPlayerStatusRect();
            string activeName;
            string statusDesc;
            // Online status is checked in priority order: a lost connection beats reconnecting,
            // which beats connected, and the local flags are tested before the OnlineManager
            // status. If OnlineManager.Instance is null and no local flag is set, every test fails
            // and the text falls back to the still-connecting wording.
            if (isOnlineMatch)
            {
                activeName = OnlineManager.Instance != null && !string.IsNullOrEmpty(OnlineManager.Instance.MyPlayerName) ? OnlineManager.Instance.MyPlayerName : "Sen";
                if (isOnlineDisconnected || (OnlineManager.Instance != null && OnlineManager.Instance.ConnectionStatus == OnlineConnectionStatus.Disconnected))
                {
                    statusDesc = " · Bağlantı kesildi";
                }
                else if (isReconnecting || (OnlineManager.Instance != null && OnlineManager.Instance.ConnectionStatus == OnlineConnectionStatus.Reconnecting))
                {
                    statusDesc = " · Bağlanılıyor…";
                }
                else if (OnlineManager.Instance != null && OnlineManager.Instance.IsConnected)
                {
                    statusDesc = " · Bağlı";
                }
                else
                {
                    statusDesc = " · Bağlanıyor…";
                }
            }
            else
            {
                // Offline, the name shown is that of whichever player the screen is currently seen
                // from. Team mode and a human-versus-human match get the same same-device label,
                // and only a computer opponent changes it.
                activeName = model.PlayerName(ActivePerspectivePlayer);
                if (model.IsTeamMode)
                {
                    statusDesc = " · Aynı cihazda";
                }
                else if (s.computerOpponent)
                {
                    statusDesc = " · Bilgisayara karşı";
                }
                else
                {
                    statusDesc = " · Aynı cihazda";
                }
            }
            GUIStyle playerStatusStyle = new GUIStyle(v1Body) { fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            playerStatusStyle.normal.textColor = GameplayLayout.TextSecondary;
            AtlasGraphics.Label(playerStatusRect, "Sen: " + activeName + statusDesc, playerStatusStyle);

            // Sol Takım Kartı
            Rect leftTeamCardRect = GameplayLayout.GetHumanTeamCardRect();
            // Below full scale the card is made taller so the player chips inside keep a usable
            // touch height. For example, if EnsureMinPhysicalTouch returned 44, the height would
            // be max(72, 42 + 44 + 6) = 92.
            if (GameplayLayout.CurrentScale < 1f)
            {
                leftTeamCardRect.height = Mathf.Max(72f, 42f + GameplayLayout.EnsureMinPhysicalTouch(44f, GameplayLayout.CurrentScale, 44f) + 6f);
            }
            // The left card is outlined as active only while there is no winner and the current
            // player belongs to team 0, or is player 0 outside team mode.
            bool isTeam1ActiveSide = s.winner < 0 && (model.IsTeamMode ? model.Team(s.player) == 0 : s.player == 0);
            Fill(leftTeamCardRect, new Color32(10, 32, 42, 245));
            Fill(new Rect(leftTeamCardRect.x, leftTeamCardRect.y, leftTeamCardRect.width, 3f), new Color32(230, 140, 70, 255));
            DrawRectOutline(leftTeamCardRect, isTeam1ActiveSide ? V1Theme.ActiveGold : new Color32(24, 68, 82, 220), isTeam1ActiveSide ? 2f : 1f);

            Rect leftTeamTitleRect = GameplayLayout.GetHumanTeamTitleRect();
            int leftTeamTitleFontSize = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);
            GUIStyle leftTeamTitleStyle = new GUIStyle(v1Heading) { fontSize = leftTeamTitleFontSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            leftTeamTitleStyle.normal.textColor = GameplayLayout.MetalGold;
            // The title is the team name in team mode, the first player's name in a two-player
            // match, and a generic team label otherwise, always in upper case.
            string team1Label = model.IsTeamMode ? model.TeamName(0).ToUpperInvariant() : model.PlayerCount == 2 ? model.PlayerName(0).ToUpperInvariant() : "TAKIM A";
            AtlasGraphics.Label(leftTeamTitleRect, team1Label, leftTeamTitleStyle);

            Rect leftTeamTotalRect = GameplayLayout.GetHumanTeamTotalRect();
            // Counts the regions whose owner maps to team 0 through model.Team, in any mode. The
            // denominator shown is a fixed 42, not the number of regions in the map.
            int t1Owned = model.Map.regions.Count(r => model.Team(s.owners[r.id]) == 0);
            int teamTotalFontSize = GameplayLayout.EnsureMinPhysicalFontSize(13, GameplayLayout.CurrentScale, 12f);
            GUIStyle teamTotalStyle = new GUIStyle(v1Body) { fontSize = teamTotalFontSize, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleRight, wordWrap = false };
            teamTotalStyle.normal.textColor = GameplayLayout.TextSecondary;
            AtlasGraphics.Label(leftTeamTotalRect, t1Owned + " / 42", teamTotalStyle);

            // Outside team mode only player 0 is listed under the left card; in a two-player
            // match player 1 appears in the right card.
            int[] team1Players = model.IsTeamMode ? Enumerable.Range(0, model.PlayerCount).Where(p => model.Team(p) == 0).ToArray() : new int[] { 0 };
            // At most three chips are drawn per side, so a team with more than three players only
            // shows its first three.
            for (int ci = 0; ci < 3; ci++)
            {
                if (ci < team1Players.Length)
                {
                    int pIdx = team1Players[ci];
                    Rect cardRect = GameplayLayout.GetHumanPlayerChipRect(ci);

                    bool isCurrentTurn = s.player == pIdx && s.winner < 0;
                    // A player counts as eliminated if the model flags them or if they own no
                    // regions at all.
                    bool isEliminated = model.IsEliminated(pIdx) || model.Owned(pIdx) == 0;
                    // Online, "me" is the seat index the server assigned; offline, it is the
                    // current perspective player.
                    bool isMe = isOnlineMatch ? (OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex == pIdx) : (pIdx == ActivePerspectivePlayer);

                    Color pColor = PlayerColor(pIdx);
                    Color bgColor = isCurrentTurn ? new Color32(18, 54, 68, 255) : new Color32(8, 26, 34, 230);

                    Fill(cardRect, bgColor);
                    DrawRectOutline(cardRect, isCurrentTurn ? V1Theme.ActiveGold : new Color(pColor.r, pColor.g, pColor.b, 0.45f), isCurrentTurn ? 2.5f : 1f);

                    float swatchSize = 18f;
                    float swatchY = cardRect.y + (cardRect.height - swatchSize) * 0.5f;
                    Rect swatchRect = new Rect(cardRect.x + 5f, swatchY, swatchSize, swatchSize);
                    Fill(swatchRect, pColor);
                    DrawRectOutline(swatchRect, isCurrentTurn ? Color.white : new Color(0, 0, 0, 0.5f), 1f);

                    string pName = model.PlayerName(pIdx);
                    // An eliminated player's title drops the "you" marker even if it is the local
                    // player, so only live players are tagged as the viewer.
                    string cardTitle = isEliminated ? $"P{pIdx+1} {pName}" : (isMe ? $"P{pIdx+1} Sen · {pName}" : $"P{pIdx+1} {pName}");
                    int pNameLa = GameplayLayout.EnsureMinPhysicalFontSize(12, GameplayLayout.CurrentScale, 13f);
                    // On the left side the name is bold for the current player or for the local
                    // player; the right-side chips only bold the current player.
                    GUIStyle chipNameStyle = new GUIStyle(v1Small) { fontSize = pNameLa, fontStyle = (isCurrentTurn || isMe) ? FontStyle.Bold : FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Ellipsis };
                    chipNameStyle.normal.textColor = isCurrentTurn ? V1Theme.ActiveGold : (isEliminated ? new Color(1, 1, 1, 0.4f) : GameplayLayout.TextPrimary);

                    int pStatusLa = GameplayLayout.EnsureMinPhysicalFontSize(11, GameplayLayout.CurrentScale, 12f);
                    GUIStyle chipStatsStyle = new GUIStyle(v1Small) { fontSize = pStatusLa, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
                    chipStatsStyle.normal.textColor = isEliminated ? new Color(1, 0.4f, 0.4f, 0.8f) : GameplayLayout.TextSecondary;

                    int pOwned = model.Owned(pIdx);
                    int pTroops = PlayerTotalTroops(pIdx);
                    // Text starts 27 px in, clearing the 18 px swatch at x + 5 with a 4 px gap,
                    // and its width leaves 2 px spare on the right.
                    float chipTextX = cardRect.x + 27f;
                    float chipTextW = cardRect.width - 29f;
                    // FormatPlayerChipLine2 gets the available width and the style, so the region
                    // and troop summary can be fitted to the chip.
                    string statusLine = isEliminated ? "(ELENDİ)" : GameplayLayout.FormatPlayerChipLine2(pOwned, pTroops, chipTextW, chipStatsStyle);

                    // Each line takes a share of the chip height with a floor. For example, a 50
                    // px chip gives max(20, 24) = 24 and max(18, 22) = 22, while a 30 px chip
                    // falls back to the 20 and 18 minimums.
                    float pLine1Height = Mathf.Max(20f, cardRect.height * 0.48f);
                    float pLine2Height = Mathf.Max(18f, cardRect.height * 0.44f);
                    AtlasGraphics.Label(new Rect(chipTextX, cardRect.y + 2f, chipTextW, pLine1Height), cardTitle, chipNameStyle);
                    AtlasGraphics.Label(new Rect(chipTextX, cardRect.y + pLine1Height + 1f, chipTextW, pLine2Height), statusLine, chipStatsStyle);

                    // A click on the chip shows a short summary through Notify.
                    // Event.current.Use() marks the mouse-down as used, so controls drawn later in
                    // this pass do not react to the same click.
                    if (Event.current.type == EventType.MouseDown && cardRect.Contains(Event.current.mousePosition))
                    {
                        Notify("P" + (pIdx + 1) + " · " + pName + (isEliminated ? " (Elendi)" : " — " + pOwned + " bölge, " + pTroops + " asker"));
                        Event.current.Use();
                    }
                }
            }

            // Orta Tur ve Faz Üçlüsü
            Rect turnHeaderRect = GameplayLayout.GetTurnHeaderRect();
            int turnFontSize = GameplayLayout.EnsureMinPhysicalFontSize(19, GameplayLayout.CurrentScale, 16f);
            GUIStyle turnStyle = new GUIStyle(v1Heading) { fontSize = turnFontSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            turnStyle.normal.textColor = GameplayLayout.MetalGold;
            string turnText;
            // Turn text priority: a declared winner first, then the online "your turn" check, then
            // an offline human playing on the perspective seat, and otherwise the current player's
            // name with the turn number.
            if (s.winner >= 0)
            {
                // In team mode s.winner is passed to TeamName as a team index; otherwise it goes
                // to Player as a player index.
                turnText = (model.IsTeamMode ? model.TeamName(s.winner).ToUpperInvariant() + " KAZANDI!" : Player(s.winner) + " KAZANDI!");
            }
            else if (isOnlineMatch)
            {
                if (IsOnlineMyTurn())
                {
                    turnText = "TUR " + s.turn + " · SIRA SENDE";
                }
                else
                {
                    turnText = "TUR " + s.turn + " · " + model.PlayerName(s.player);
                }
            }
            else if (!model.IsBot(s.player) && s.player == ActivePerspectivePlayer)
            {
                turnText = "TUR " + s.turn + " · SIRA SENDE";
            }
            else
            {
                turnText = "TUR " + s.turn + " · " + model.PlayerName(s.player);
            }
            AtlasGraphics.Label(turnHeaderRect, turnText, turnStyle);

            // Pill i is lit when (int)s.phase equals i, so these names must stay in the same order
            // as the first three Phase values; once there is a winner no pill is lit.
            string[] phaseNames = { "Yerleştir", "Saldır", "Takviye" };
            int phaseFontSize = GameplayLayout.EnsureMinPhysicalFontSize(15, GameplayLayout.CurrentScale, 14f);
            for (int pi = 0; pi < 3; pi++)
            {
                Rect pillRect = GameplayLayout.GetPhaseIndicatorRect(pi);
                bool isActive = (int)s.phase == pi && s.winner < 0;
                Fill(pillRect, isActive ? new Color32(106, 86, 57, 255) : new Color32(16, 45, 55, 255));
                DrawRectOutline(pillRect, isActive ? GameplayLayout.MetalGold : new Color32(65, 92, 97, 255), isActive ? 1.8f : 1f);
                GUIStyle phaseStyle = new GUIStyle(v1Body) { fontSize = phaseFontSize, fontStyle = isActive ? FontStyle.Bold : FontStyle.Normal, alignment = TextAnchor.MiddleCenter, wordWrap = false };
                phaseStyle.normal.textColor = isActive ? GameplayLayout.TextPrimary : GameplayLayout.TextSecondary;
                AtlasGraphics.Label(pillRect, phaseNames[pi], phaseStyle);
            }

            // Sağ Takım Kartı
            Rect rightTeamCardRect = GameplayLayout.GetBotTeamCardRect(w);
            if (GameplayLayout.CurrentScale < 1f)
            {
                rightTeamCardRect.height = Mathf.Max(72f, 42f + GameplayLayout.EnsureMinPhysicalTouch(44f, GameplayLayout.CurrentScale, 44f) + 6f);
            }
            // This mirrors the left card for team 1, or for player 1 outside team mode.
            bool isTeam2ActiveSide = s.winner < 0 && (model.IsTeamMode ? model.Team(s.player) == 1 : s.player == 1);
            Fill(rightTeamCardRect, new Color32(10, 32, 42, 245));
            Fill(new Rect(rightTeamCardRect.x, rightTeamCardRect.y, rightTeamCardRect.width, 3f), new Color32(52, 152, 219, 255));
            DrawRectOutline(rightTeamCardRect, isTeam2ActiveSide ? V1Theme.ActiveGold : new Color32(24, 68, 82, 220), isTeam2ActiveSide ? 2f : 1f);

            Rect rightTeamTitleRect = GameplayLayout.GetBotTeamTitleRect(w);
            int rightTeamTitleFontSize = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);
            GUIStyle rightTeamTitleStyle = new GUIStyle(v1Heading) { fontSize = rightTeamTitleFontSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            rightTeamTitleStyle.normal.textColor = new Color32(145, 201, 220, 255);
            // The title follows the same rule as the left card but uses team 1 or the second
            // player.
            string team2Label = model.IsTeamMode ? model.TeamName(1).ToUpperInvariant() : model.PlayerCount == 2 ? model.PlayerName(1).ToUpperInvariant() : "TAKIM B";
            AtlasGraphics.Label(rightTeamTitleRect, team2Label, rightTeamTitleStyle);

            Rect rightTeamTotalRect = GameplayLayout.GetBotTeamTotalRect(w);
            // Same count as the left card but for team 1. It reuses teamTotalStyle from the left total, so
            // both totals share one font size and colour.
            int t2Owned = model.Map.regions.Count(r => model.Team(s.owners[r.id]) == 1);
            AtlasGraphics.Label(rightTeamTotalRect, t2Owned + " / 42", teamTotalStyle);

            // Outside team mode the right side lists player 1 only in a two-player match. With
            // more players the array is empty, so the right card shows no chips.
            int[] team2Players = model.IsTeamMode ? Enumerable.Range(0, model.PlayerCount).Where(p => model.Team(p) == 1).ToArray() : (model.PlayerCount == 2 ? new int[] { 1 } : new int[] { });
            for (int ci = 0; ci < 3; ci++)
            {
                if (ci < team2Players.Length)
                {
                    int pIdx = team2Players[ci];
                    Rect cardRect = GameplayLayout.GetBotPlayerChipRect(w, ci);

                    bool isCurrentTurn = s.player == pIdx && s.winner < 0;
                    bool isEliminated = model.IsEliminated(pIdx) || model.Owned(pIdx) == 0;
                    bool isMe = isOnlineMatch ? (OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex == pIdx) : (pIdx == ActivePerspectivePlayer);

                    Color pColor = PlayerColor(pIdx);
                    Color bgColor = isCurrentTurn ? new Color32(18, 54, 68, 255) : new Color32(8, 26, 34, 230);

                    Fill(cardRect, bgColor);
                    DrawRectOutline(cardRect, isCurrentTurn ? V1Theme.ActiveGold : new Color(pColor.r, pColor.g, pColor.b, 0.45f), isCurrentTurn ? 2.5f : 1f);

                    float swatchSize = 18f;
                    float swatchY = cardRect.y + (cardRect.height - swatchSize) * 0.5f;
                    Rect swatchRect = new Rect(cardRect.x + 5f, swatchY, swatchSize, swatchSize);
                    Fill(swatchRect, pColor);
                    DrawRectOutline(swatchRect, isCurrentTurn ? Color.white : new Color(0, 0, 0, 0.5f), 1f);

                    string pName = model.PlayerName(pIdx);
                    string cardTitle = isEliminated ? $"P{pIdx+1} {pName}" : (isMe ? $"P{pIdx+1} Sen · {pName}" : $"P{pIdx+1} {pName}");
                    int pNameLa = GameplayLayout.EnsureMinPhysicalFontSize(12, GameplayLayout.CurrentScale, 13f);
                    // Unlike the left chips, bold here depends only on whose turn it is, and the
                    // idle name colour is the secondary text colour.
                    GUIStyle chipNameStyle = new GUIStyle(v1Small) { fontSize = pNameLa, fontStyle = isCurrentTurn ? FontStyle.Bold : FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Ellipsis };
                    chipNameStyle.normal.textColor = isCurrentTurn ? V1Theme.ActiveGold : (isEliminated ? new Color(1, 1, 1, 0.4f) : GameplayLayout.TextSecondary);

                    int pStatusLa = GameplayLayout.EnsureMinPhysicalFontSize(11, GameplayLayout.CurrentScale, 12f);
                    GUIStyle chipStatsStyle = new GUIStyle(v1Small) { fontSize = pStatusLa, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
                    chipStatsStyle.normal.textColor = isEliminated ? new Color(1, 0.4f, 0.4f, 0.8f) : GameplayLayout.TextSecondary;

                    int pOwned = model.Owned(pIdx);
                    int pTroops = PlayerTotalTroops(pIdx);
                    float chipTextX = cardRect.x + 27f;
                    float chipTextW = cardRect.width - 29f;
                    string statusLine = isEliminated ? "(ELENDİ)" : GameplayLayout.FormatPlayerChipLine2(pOwned, pTroops, chipTextW, chipStatsStyle);

                    float pLine1Height = Mathf.Max(20f, cardRect.height * 0.48f);
                    float pLine2Height = Mathf.Max(18f, cardRect.height * 0.44f);
                    AtlasGraphics.Label(new Rect(chipTextX, cardRect.y + 2f, chipTextW, pLine1Height), cardTitle, chipNameStyle);
                    AtlasGraphics.Label(new Rect(chipTextX, cardRect.y + pLine1Height + 1f, chipTextW, pLine2Height), statusLine, chipStatsStyle);

                    if (Event.current.type == EventType.MouseDown && cardRect.Contains(Event.current.mousePosition))
                    {
                        Notify("P" + (pIdx + 1) + " · " + pName + (isEliminated ? " (Elendi)" : " — " + pOwned + " bölge, " + pTroops + " asker"));
                        Event.current.Use();
                    }
                }
            }

            // Sağ Üstteki Menü Butonu
            Rect menuButtonRect = GameplayLayout.GetMenuButtonRect(w);
            // Opening the pause menu clears previousModal, so the pause screen starts with no
            // modal to return to.
            if (V1Button(menuButtonRect, "Menü", v1BtnDark))
            {
                PlayCue(GameCue.Select);
                previousModal = "";
                modal = "pause";
            }
        }

        private void DrawV1MapToolbar(float w)
        {
            Rect toolbarRect = GameplayLayout.GetToolbarRect(w);
            
            Rect zoomOut = GameplayLayout.GetZoomOutButtonRect();
            if (V1Button(zoomOut, "−", v1BtnDark))
            {
                // Zoom out divides the current zoom by 1.3 around the board centre. ZoomAt writes
                // the new zoom and pan back through the ref arguments; zoom in below multiplies by
                // the same factor.
                MapNavigation.ZoomAt(board, board.size/2, zoom / 1.3f, ref zoom, ref pan);
            }
            Rect btnFit = GameplayLayout.GetFitToMapButtonRect();
            GUIStyle fitStyle = new GUIStyle(v1BtnDark);
            fitStyle.fontSize = 14;
            if (V1Button(btnFit, "HARİTAYI SIĞDIR", fitStyle))
            {
                // Fitting the map resets zoom and pan directly instead of calling ZoomAt.
                zoom = 1f;
                pan = Vector2.zero;
            }
            Rect zoomIn = GameplayLayout.GetZoomInButtonRect();
            if (V1Button(zoomIn, "+", v1BtnDark))
            {
                MapNavigation.ZoomAt(board, board.size/2, zoom * 1.3f, ref zoom, ref pan);
            }

            // The banner starts with teal colours and an empty text, and the chain below picks
            // exactly one message. The guide branch keeps these default colours and only sets the
            // text.
            Rect actionStatusBar = GameplayLayout.GetToolbarStatusRect(w);
            Color32 statusBg = new Color32(18, 59, 57, 255);
            Color32 statusBorder = new Color32(62, 114, 101, 255);
            Color statusTextCol = new Color32(203, 229, 215, 255);
            string actionText = "";

            // The order is: reconnecting, then disconnected, then another player's disconnect
            // countdown, then a move awaiting the server, then a timed local message, then the
            // online your-turn banner, then the phase guide, and finally a plain turn and phase
            // line.
            if (isOnlineMatch && isReconnecting)
            {
                statusBg = new Color32(75, 45, 12, 255);
                statusBorder = new Color32(185, 125, 30, 255);
                statusTextCol = V1Theme.ActiveGold;
                actionText = "● Yeniden bağlanılıyor… Lütfen bekleyin.";
            }
            else if (isOnlineMatch && isOnlineDisconnected)
            {
                statusBg = new Color32(75, 18, 18, 255);
                statusBorder = new Color32(185, 50, 50, 255);
                statusTextCol = new Color(1f, 0.45f, 0.45f);
                actionText = "● Bağlantı kesildi — Çevrimdışı bekleniyor";
            }
            else if (isOnlineMatch && OnlineManager.Instance != null && OnlineManager.Instance.ActiveDisconnect != null)
            {
                DisconnectNoticeData disconnectNotice = OnlineManager.Instance.ActiveDisconnect;
                // Rounds the remaining timeout up and clamps it at zero. For example, 4.2 shows
                // 5s, and -1.2 shows 0s.
                int disconnectSecondsLeft = Mathf.Max(0, Mathf.CeilToInt(disconnectNotice.timeoutSeconds));
                statusBg = new Color32(75, 20, 20, 255);
                statusBorder = new Color32(185, 60, 50, 255);
                statusTextCol = new Color(1f, 0.6f, 0.6f);
                actionText = disconnectNotice.playerName + " bağlantısı koptu! Yeniden bağlanma bekleniyor: " + disconnectSecondsLeft + "s";
            }
            else if (isOnlineMatch && HasPendingOnlineMove)
            {
                statusBg = new Color32(50, 45, 20, 255);
                statusBorder = new Color32(150, 130, 40, 255);
                statusTextCol = V1Theme.ActiveGold;
                // A non-empty pendingCommandId selects the "verifying result" wording; otherwise
                // the move is reported as sent and awaiting confirmation.
                actionText = !string.IsNullOrEmpty(pendingCommandId) ? "Hamlenin sonucu doğrulanıyor… Lütfen bekleyin." : "Hamle sunucuya iletildi, onay bekleniyor…";
            }
            else if (messageUntil > Time.realtimeSinceStartup && !string.IsNullOrEmpty(message))
            {
                statusBg = new Color32(60, 24, 24, 255);
                statusBorder = new Color32(160, 50, 50, 255);
                statusTextCol = GameplayLayout.TextPrimary;
                actionText = message;
            }
            else if (isOnlineMatch && IsOnlineMyTurn() && Time.realtimeSinceStartup < myTurnBannerUntil)
            {
                statusBg = new Color32(18, 65, 40, 255);
                statusBorder = new Color32(50, 160, 90, 255);
                statusTextCol = Color.white;
                string myNameStr = OnlineManager.Instance != null && !string.IsNullOrEmpty(OnlineManager.Instance.MyPlayerName) ? OnlineManager.Instance.MyPlayerName : "Sen";
                actionText = "Sıra sende! (" + myNameStr + ") · Hamleni yap";
            }
            else if (model.State.guideEnabled)
            {
                MatchState gs = model.State;
                if (gs.phase == Phase.Draft)
                {
                    // A region id of 0 or less means nothing is selected. In the draft phase the
                    // selected region must also belong to the current player to get the placement
                    // hint.
                    if (selected > 0 && gs.owners[selected] == gs.player)
                    {
                        actionText = model.Region(selected).name + " seçili · Yerleştirmek istediğin miktarı belirle.";
                    }
                    else
                    {
                        actionText = "Asker eklemek istediğin kendi bölgelerinden birini seç.";
                    }
                }
                else if (gs.phase == Phase.Attack)
                {
                    // A positive advanceSource means a conquest is waiting for troops to be moved
                    // in, and the text names advanceTarget as the conquered region.
                    if (gs.advanceSource > 0)
                    {
                        actionText = model.Region(gs.advanceTarget).name + " fethedildi · Asker dağılımını tamamla.";
                    }
                    else
                    {
                        // A null AttackError means the selected pair is a valid attack, so the
                        // text points the player to the side panel; otherwise only the selection
                        // is mentioned.
                        if (selected > 0 && target > 0 && model.AttackError(selected, target) == null)
                        {
                            actionText = model.Region(selected).name + " → " + model.Region(target).name + " · Saldırıyı sağ panelden başlat.";
                        }
                        else if (selected > 0)
                        {
                            actionText = model.Region(selected).name + " seçili · Saldırmak için komşu bir rakip bölge seç.";
                        }
                        else
                        {
                            actionText = "Saldırı başlatmak için en az 2 askerli bir bölgeni seç.";
                        }
                    }
                }
                else if (gs.phase == Phase.Fortify)
                {
                    // Once fortified is set this turn, the transfer hint is replaced by the
                    // end-turn prompt.
                    if (gs.fortified)
                    {
                        actionText = "Bu tur aktarım hakkını kullandın. Turu bitirebilirsin.";
                    }
                    else
                    {
                        // As with attacks, FortifyError returning null marks a valid transfer
                        // pair.
                        if (selected > 0 && target > 0 && model.FortifyError(selected, target) == null)
                        {
                            actionText = model.Region(selected).name + " → " + model.Region(target).name + " · Asker miktarını belirle ve aktar.";
                        }
                        else if (selected > 0)
                        {
                            actionText = model.Region(selected).name + " seçili · Asker aktarmak için bağlı bir dost bölge seç.";
                        }
                        else
                        {
                            actionText = "Asker aktarımı için en az 2 askerli bir bölgeni seç.";
                        }
                    }
                }
                else
                {
                    // This covers any phase other than Draft, Attack and Fortify.
                    actionText = "Oyun tamamlandı.";
                }
            }
            else
            {
                // With the guide turned off, the banner shows only the current player's name and
                // the phase text in muted colours.
                statusBg = new Color32(10, 38, 49, 255);
                statusBorder = new Color32(40, 75, 85, 255);
                statusTextCol = GameplayLayout.TextSecondary;
                actionText = model.PlayerName(model.State.player) + " turu · " + PhaseText();
            }

            Fill(actionStatusBar, statusBg);
            DrawRectOutline(actionStatusBar, statusBorder, 1.2f);
            GUIStyle bannerStyle = new GUIStyle(v1Body);
            bannerStyle.fontSize = 16;
            bannerStyle.fontStyle = FontStyle.Normal;
            bannerStyle.alignment = TextAnchor.MiddleLeft;
            bannerStyle.wordWrap = false;
            bannerStyle.clipping = TextClipping.Ellipsis;
            bannerStyle.normal.textColor = statusTextCol;
            // The text is inset 18 px on each side and 4 px top and bottom, and long text is cut
            // off with an ellipsis.
            AtlasGraphics.Label(new Rect(actionStatusBar.x + 18f, actionStatusBar.y + 4f, actionStatusBar.width - 36f, actionStatusBar.height - 8f), actionText, bannerStyle);
        }

        /// <summary>
        /// Draws one region card in the sidebar: a role tag on top, the region name, and an
        /// optional troop count in the lower right corner.
        /// </summary>
        private void DrawSidebarRegionCard(Rect cardRect, string roleTag, string regionName, string troopCountStr, Color tagColor, Color borderColor)
        {
            Fill(cardRect, new Color32(10, 38, 48, 255));
            DrawRectOutline(cardRect, borderColor, 1.2f);

            GUIStyle tagStyle = new GUIStyle(v1Small) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            tagStyle.normal.textColor = tagColor;
            AtlasGraphics.Label(new Rect(cardRect.x + 16f, cardRect.y + 6f, cardRect.width - 32f, 18f), roleTag, tagStyle);

            // An empty count or an em dash means there are no troops to show. The name is then
            // centred vertically, spans the full inner width and is drawn in the muted colour.
            bool noTroops = string.IsNullOrEmpty(troopCountStr) || troopCountStr == "—";
            // Font size shrinks with the name length. For example, 16 characters use 19, 20
            // characters use 17 and 25 characters use 15.
            int nameFs = regionName.Length > 24 ? 15 : (regionName.Length > 16 ? 17 : 19);
            GUIStyle nameStyle = new GUIStyle(v1Heading) { fontSize = nameFs, fontStyle = FontStyle.Bold, alignment = noTroops ? TextAnchor.MiddleLeft : TextAnchor.UpperLeft, wordWrap = true, clipping = TextClipping.Overflow };
            nameStyle.normal.textColor = noTroops ? GameplayLayout.TextMuted : GameplayLayout.TextPrimary;
            // With a count, the name stops 110 px from the right edge; the count label sits at
            // xMax - 116 and is 100 px wide, so it ends 16 px in from the edge, matching the left
            // inset.
            float nameW = noTroops ? (cardRect.width - 32f) : (cardRect.width - 110f);
            AtlasGraphics.Label(new Rect(cardRect.x + 16f, cardRect.y + 24f, nameW, 52f), regionName, nameStyle);

            if (!noTroops)
            {
                GUIStyle countStyle = new GUIStyle(v1Body) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, wordWrap = false, clipping = TextClipping.Overflow };
                countStyle.normal.textColor = GameplayLayout.TextSecondary;
                AtlasGraphics.Label(new Rect(cardRect.xMax - 116f, cardRect.yMax - 32f, 100f, 24f), troopCountStr, countStyle);
            }
        }

        /// <summary>
        /// Shows the attacker and defender dice counts side by side, or a target hint when either
        /// count is below one.
        /// </summary>
        private void DrawAttackDiceBox(Rect diceRect, int aDice, int dDice)
        {
            Fill(diceRect, new Color32(11, 41, 51, 240));
            DrawRectOutline(diceRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1f);

            // Both counts must be at least 1; with no valid target a count of zero falls to the
            // hint text.
            if (aDice >= 1 && dDice >= 1)
            {
                GUIStyle myDiceStyle = new GUIStyle(v1Body) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft }; myDiceStyle.normal.textColor = GameplayLayout.TextPrimary;
                GUIStyle enDiceStyle = new GUIStyle(v1Body) { fontSize = 15, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleRight }; enDiceStyle.normal.textColor = GameplayLayout.TextSecondary;
                // The two labels are 140 px wide and sit 14 px in from the left and right edges,
                // so a narrow box can make them overlap.
                AtlasGraphics.Label(new Rect(diceRect.x + 14f, diceRect.y + 12f, 140f, 24f), "Saldıran " + aDice + " zar", myDiceStyle);
                AtlasGraphics.Label(new Rect(diceRect.xMax - 154f, diceRect.y + 12f, 140f, 24f), "Savunan " + dDice + " zar", enDiceStyle);
            }
            else
            {
                GUIStyle hintDiceStyle = new GUIStyle(v1Small) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
                hintDiceStyle.normal.textColor = GameplayLayout.TextMuted;
                AtlasGraphics.Label(diceRect, "Saldırı için hedef belirle", hintDiceStyle);
            }
        }
    }
}
