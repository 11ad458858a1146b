/*
 * Draws the match screen's map overlays and side panel, and shows whichever full-screen dialog the
 * string in `modal` names. DrawSidebar reads the model's match state on each GUI pass and works
 * out a troop-amount limit and a blocking reason. It runs player commands through Action, and on
 * success clears the selection and may switch `modal` to "handoff". DrawModal picks a frame and
 * layout from the modal name, draws a title for plain dialogs, dispatches to one drawing method,
 * and adds a shared close button for most dialogs. The fields below are the UI state these methods
 * share, and MainMenuLayout holds fixed menu rectangles.
 */
#pragma warning disable 618
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BraleMex {
    public partial class WorldGame : MonoBehaviour {
/// <summary>
/// Runs only on Repaint while MovementVisible is true. When the feedback moves between two regions,
/// the route is unwrapped into a continuous polyline and up to five troop dots are drawn along it.
/// Each dot samples the path 0.07 s behind the previous one, and its position is wrapped back into
/// map space before being scaled into the view.
/// </summary>
void DrawFeedback(Rect view,float scale,Rect area){if(Event.current.type!=EventType.Repaint||!MovementVisible)return;MapFeedback f=lastFeedback;Region t=model.Region(f.target);Vector2 ct=new Vector2(view.x+t.cx*scale,view.y+t.cy*scale),origin,source;float p;if(f.source!=f.target){Vector2[] pts=MapTopology.Unwrap(RoutePoints(f.Route));DrawRoute(f.Route,view,scale,new Color(1f,.92f,.6f,.6f),2f);for(int i=0;i<Mathf.Min(5,f.count);i++){Vector2 local=MapTopology.Wrap(f.PositionOnPath(pts,Time.unscaledTime-i*.07f,12f/scale));Vector2 at=view.position+local*scale;GUI.color=PlayerColor(f.owner);DrawMapTexture(new Rect(at.x-7,at.y-7,14,14),circle);}GUI.color=Color.white;}
 // The pulse around the target grows and fades with progress p: radius is 20 + p*28 and alpha is
 // (1-p)*0.45. For example, p = 0.5 gives a radius of 34 and an alpha of 0.225.
 p=f.Progress(Time.unscaledTime);float r=20f+p*28f;GUI.color=new Color(1f,.93f,.55f,(1-p)*.45f);DrawMapTexture(new Rect(ct.x-r,ct.y-r,r*2,r*2),circle);GUI.color=Color.white;
 // The 300x66 bubble is centred 150 px left of and 82 px above the target, then clamped into the
 // area. Math.Max keeps each clamp's upper bound at or above its lower bound. For example, an area
 // 300 wide gives Max(8, -8) = 8, which pins x at 8. The verb comes from the feedback kind, with
 // every kind other than Conquest or Transfer using the last text.
 Rect bubble=new Rect(Mathf.Clamp(ct.x-150f,8f,Mathf.Max(8f,area.width-308f)),Mathf.Clamp(ct.y-82f,98f,Mathf.Max(98f,area.height-100f)),300,66);Fill(bubble,new Color32(13,43,53,245));string verb=f.kind==FeedbackKind.Conquest?"fethedildi":f.kind==FeedbackKind.Transfer?"takviye aldı":"asker aldı";AtlasGraphics.Label(new Rect(bubble.x+10,bubble.y+6,280,58),t.name+"\n+"+f.count+" asker · "+verb,small);}

        void ClampPan(Rect r) { pan = MapNavigation.ClampPan(r, zoom, pan); }

        /// <summary>
        /// Draws nothing outside Repaint, or when ClipLine reports that the segment misses the
        /// board rectangle. ClipLine also trims a and b to the board's edges.
        /// </summary>
        void DrawLine(Vector2 a, Vector2 b, Color color, float width) {
            if (Event.current.type != EventType.Repaint || !MapCoordinates.ClipLine(ref a, ref b, new Rect(0f, 0f, board.width, board.height))) return;
            // The line is stamped as circles spaced about max(6, width*2.8) apart. For example, a
            // 100 px segment of width 2 gives 100/6 rounded up to 17 steps, which is 18 dots. The
            // Max(1, …) keeps a zero-length segment at one step, so it still draws.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / Mathf.Max(6f, width * 2.8f)));
            // The caller's GUI.color is saved and restored so the tint stays local to this line.
            Color old = GUI.color; GUI.color = color;
            for (int i = 0; i <= steps; i++) { Vector2 p = Vector2.Lerp(a, b, i / (float)steps); DrawMapTexture(new Rect(p.x - width / 2f, p.y - width / 2f, width, width), circle); }
            GUI.color = old;
        }

        void DrawSidebar(Rect area) {
            Fill(area, panel); GUI.BeginGroup(area); MatchState s = model.State; AtlasGraphics.Label(new Rect(16, 12, 340, 35), "MAÇ DURUMU", heading);
            AtlasGraphics.Label(new Rect(16, 58, 340, 35), "Kırmızı " + model.Owned(0) + "    /    Mavi " + model.Owned(1), label);
            // A computer turn overrides the phase text. Any phase other than Draft, Attack or
            // Fortify falls through to the world-conquered message.
            string guidance = ComputerTurn ? "Bilgisayar kendi turunu oynuyor. Hamlelerini haritadan izleyebilirsin." : s.phase == Phase.Draft ? "Kalan asker: " + s.reserve + "\nKendi bölgelerine yerleştir." : s.phase == Phase.Attack ? "Saldırmak isteğe bağlıdır. Kaynak ve rakip hedef seç ya da takviyeye geç." : s.phase == Phase.Fortify ? (s.fortified ? "Aktarım yapıldı. Şimdi turu bitir." : "İstersen bir kez asker taşı; sonra turu bitir.") : "Dünyanın tamamı ele geçirildi!"; AtlasGraphics.Label(new Rect(16, 108, 340, 85), guidance, label);
            if (Button(new Rect(16, 196, 162, 58), "Bana göster", s.winner < 0)) Suggest();
            // This button is enabled only when nobody has won. In Draft it also needs the reserve
            // spent and no card trade pending. `end` is captured before Action runs, so the code
            // after it still knows whether a turn ended rather than a phase. After a turn ends,
            // the AI attack counter resets and the next AI move waits 0.7 s. The handoff dialog
            // opens when s.player is not a bot and the match is team mode or has no computer
            // opponent.
            if (Button(new Rect(190, 196, 164, 58), s.phase == Phase.Draft ? "Saldırıya geç" : s.phase == Phase.Attack ? "Takviyeye geç" : s.phase == Phase.Fortify ? "Turu bitir" : "Maç bitti", s.winner < 0 && (s.phase != Phase.Draft || (s.reserve == 0 && !model.MustTrade)))) { bool end = s.phase == Phase.Fortify; if (Action(()=>{if(end)model.EndTurn();else model.NextPhase();})){ selected = target = -1; if(end){ PlayCue(GameCue.Turn); aiAttacks=0; nextAiTime=Time.unscaledTime+.7f; if(!model.IsBot(s.player)&&(model.IsTeamMode||!s.computerOpponent))modal="handoff"; }}}
            // The scroll content is 650 tall when a region is selected and 120 otherwise. Index 0
            // counts as a selection here, matching the branch below, which tests for a negative index.
            scroll = GUI.BeginScrollView(new Rect(8, 270, 354, area.height - 278), scroll, new Rect(0, 0, 330, selected >= 0 ? 650 : 120));
            if (selected < 0) AtlasGraphics.Label(new Rect(10, 10, 310, 100), "Haritadan kendi rengindeki bir bölgeyi seç.", label);
            else {
                // The name, owner and troop count are read from the same state snapshot `s` that
                // the limits below use.
                Region r = model.Region(selected); AtlasGraphics.Label(new Rect(10, 8, 310, 75), r.name, heading); AtlasGraphics.Label(new Rect(10, 88, 310, 60), Player(s.owners[selected]) + " · " + s.troops[selected] + " asker", label);
                // In Draft, the limit is the lower of the reserve and the room left under
                // MaximumArmy. Otherwise one troop must stay behind, so the limit is troops - 1
                // and never below 0. For example, a region with 4 troops can send 3.
                int max = s.phase == Phase.Draft ? Math.Min(s.reserve, WorldModel.MaximumArmy - s.troops[selected]) : Math.Max(0, s.troops[selected] - 1);
                // When fortifying to a target index above zero, the limit is further capped by the
                // room the target has left under MaximumArmy.
                if(s.phase==Phase.Fortify&&target>0) max=Math.Min(max,WorldModel.MaximumArmy-s.troops[target]);
                // The clamp keeps amount at least 1 even when max is 0. Its upper bound is max(1,
                // max), so the stored value stays valid across phase changes.
                amount = Mathf.Clamp(amount, 1, Math.Max(1, max));
                if (target > 0) AtlasGraphics.Label(new Rect(10, 143, 310, 70), "Hedef: " + model.Region(target).name + " · " + s.troops[target], label);
                // Draft and Fortify get the amount controls. Attack instead offers the forecast
                // dialog, which is enabled only when AttackError returns null.
                if (s.phase!=Phase.Attack) DrawAmountControls(s, max);
                else if (Button(new Rect(10,235,310,58),"Saldırı bilgisi",model.AttackError(selected,target)==null)) modal="forecast";
                // A null reason means the action is allowed. It enables the button below, and any
                // non-null text is shown under it. After the game is won, this reason takes
                // priority over every phase check.
                string reason = s.winner >= 0 ? "Maç sona erdi." : s.phase == Phase.Draft ? (s.owners[selected] != s.player ? "Kendi bölgeni seç." : s.reserve == 0 ? "Yerleştirme tamamlandı." : s.troops[selected] >= WorldModel.MaximumArmy ? "Bu bölge daha fazla asker alamıyor." : null) : s.phase == Phase.Attack ? model.AttackError(selected, target) : model.FortifyError(selected, target);
                if (Button(new Rect(10, 328, 310, 58), s.phase == Phase.Draft ? "Asker yerleştir" : s.phase == Phase.Attack ? "Saldır · Zar at" : "Asker aktar", reason == null)) {
                    // Placement passes the same region as both source and target, so DrawFeedback
                    // skips the route and draws only the pulse. Attack does not run through Action
                    // here; it goes to StartBattle instead. Feedback is shown only when Action
                    // reports success.
                    if (s.phase == Phase.Draft) {if(Action(()=>model.Place(selected,amount)))ShowFeedback(selected,selected,amount,s.player,s.player,FeedbackKind.Reinforcement,false);} else if(s.phase==Phase.Attack)StartBattle(selected,target); else if(Action(()=>model.Fortify(selected,target,amount)))ShowFeedback(selected,target,amount,s.player,s.player,FeedbackKind.Transfer,false);
                }
                // Clearing both indices returns the panel to the "select a region" prompt and
                // shrinks the scroll content to 120.
                AtlasGraphics.Label(new Rect(10, 397, 310, 70), reason ?? "", small); if (Button(new Rect(10, 473, 310, 50), "Başka kaynak seç", true)) selected = target = -1;
                AtlasGraphics.Label(new Rect(10, 540, 310, 95), "Açık halkalar: seçili kaynak ve hedef. Yakınlaştırmak için + / − veya fare tekerleği.", small);
            }
            GUI.EndScrollView(); GUI.EndGroup();
        }

        void DrawModal(Rect r,float w,float h) {
            bool battle = modal == "battle";
            // Only these six dialogs use the full-window atlas layout, and only when AtlasGraphics
            // is available. Every other dialog keeps the caller's rect.
            bool atlas = AtlasGraphics.Available && (battle || modal=="cards" || modal=="atlasTeams" || modal=="advance" || modal=="victory" || modal=="overview");
            // An atlas dialog fills the window with a 16 px margin on all sides. A battle without
            // atlas graphics uses the ocean layout rectangle.
            Rect modalRect = atlas ? new Rect(16,16,w-32,h-32) : battle ? BattleLayout.GetOceanModalRect(w, h) : r;
            // The current atlas dialog size is stored so it can be read outside this method.
            if(atlas) atlasModalSize = modalRect.size;
            // A translucent dark wash covers the whole screen behind the dialog.
            Fill(new Rect(0,0,w,h),new Color(.02f,.08f,.12f,.82f));
            if (battle) {
                Fill(modalRect, BattleLayout.OceanBg);
                DrawRectOutline(modalRect, BattleLayout.OceanBorder, 1.5f);
            } else if (v1Panel != null) {
                GUI.Box(modalRect,GUIContent.none,v1Panel);
            } else {
                Fill(modalRect,panel);
            }
            GUI.BeginGroup(modalRect);
            // Battle and atlas dialogs draw their own headings, so the shared title and divider
            // appear only for plain dialogs. "advance" reaches this branch only without atlas
            // graphics, and gets a gold title.
            if (!battle && !atlas) {
                string titleText = DialogTitle();
                // When v1Heading exists, a fresh copy is made on each draw, so the text color set
                // next does not change v1Heading itself. Without it, the shared `title` style is
                // recoloured in place.
                GUIStyle titleStyle = v1Heading == null ? title : new GUIStyle(v1Heading) { fontSize = 26, alignment = TextAnchor.MiddleLeft };
                titleStyle.normal.textColor = modal == "advance" ? BattleLayout.GoldText : V1Theme.TextPrimary;
                AtlasGraphics.Label(BattleLayout.GetTitleRect(), titleText,titleStyle);
                Fill(new Rect(28,BattleLayout.GetDividerLineY(),744,1.5f),new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, .45f));
            }
            // Exactly one drawing method runs for the current modal name. A name with no match,
            // including the empty string, draws only the frame and the close button.
            if (modal == "pause") DrawPauseMenu();
            else if (modal == "exitWarning") DrawExitWarning();
            else if (modal == "localSetup") DrawLocalSetup();
            else if (modal == "advance") DrawCaptureAdvance();
            else if (modal == "saveBusy") DrawSaveBusy();
            else if (modal=="overview") { if(AtlasGraphics.Available)DrawAtlasOverview(false); else DrawOverview(false); }
            else if (modal=="route") DrawTransferRoute();
            else if(modal=="settings")DrawSettings();
            else if (modal == "updateCheck") DrawUpdateCheckModal();
            else if (modal == "startupUpdateDialog") DrawStartupUpdateModal();
            else if (modal == "notificationPermissionInfo") DrawNotificationPermissionInfoModal();
            else if (modal == "notificationDeniedHelp") DrawNotificationDeniedHelpModal();
            else if (modal == "saveError") AtlasGraphics.Label(new Rect(28, 115,744,330), "Ana kayıt ve yedek okunamadı. Mevcut dosyalarına dokunulmadı.\n\nYeni maç başlatırsan okunamayan kayıtların bir kopyası saklanır; yeni maç kaydedilir.", v1Body??label);
            else if (modal=="forecast")DrawForecast();
            else if (modal=="income")DrawIncome();
            else if (modal=="cards") { if(AtlasGraphics.Available)DrawAtlasCards(); else DrawCards(); }
            else if (modal == "atlasTeams") DrawAtlasTeams();
            else if (modal == "new" || modal == "welcome") DrawNewMatch();
            else if (modal == "help") DrawHelp();
            else if (modal == "aiError") AtlasGraphics.Label(new Rect(28, 150, 730, 260), "Bilgisayar hamlesinde hata oluştu. Geçmişteki son hamle ve kayıt korundu. Yeni maç açabilir veya bu ekranı kapatıp yeniden deneyebilirsin.", v1Body??label);
            else if (modal == "handoff") AtlasGraphics.Label(new Rect(28, 150, 730, 250), (model.IsTeamMode?model.PlayerName(model.State.player)+" ("+model.TeamName(model.Team(model.State.player))+")":Player(model.State.player))+" oyuncu\n\nCihazı bu oyuncuya ver.\n\n"+(model.State.phase==Phase.Draft?"Kalan yerleştirme hakkı: "+model.State.reserve+" asker.":"Devam edilen aşama: "+PhaseText()+"."), v1Heading??heading);
            else if (modal == "victory") { if(AtlasGraphics.Available)DrawAtlasOverview(true); else DrawOverview(true); }
            else if(modal=="history")DrawHistory();
            else if(modal=="battle")DrawBattle();
            // The shared close button is left out for atlas dialogs and the listed names. It is
            // disabled on the new-match dialog while unresolvedSave is set.
            if(!atlas&&modal!="pause"&&modal!="battle"&&modal!="advance"&&modal!="updateCheck"&&modal!="startupUpdateDialog"&&modal!="notificationPermissionInfo"&&modal!="notificationDeniedHelp") if(Button(new Rect(28,565,744,58),CloseButtonText(),!unresolvedSave||modal!="new"))CloseModal();
            GUI.EndGroup();
            // Consuming the mouse event after drawing keeps controls drawn later in the same GUI
            // pass from also receiving the click.
            if(Event.current.isMouse)Event.current.Use();
        }

        OnlineConnectSubState onlineSubState = OnlineConnectSubState.CreateRoom;
        string inlineFormError = "";

        public string lastProcessedBattleId = "";

        /// <summary>
        /// A value of -1 marks that no override is set.
        /// </summary>
        public int OnlinePlayerIndexOverride { get; set; } = -1;

        string onlinePlayerName = "Elif"; string onlineRoomCodeInput = ""; string onlineHostIp = "127.0.0.1"; ushort onlineHostPort = 7777;
        string onlineConnectingMessage = ""; string onlineErrorMessage = "";
        
        public string lastOnlineActionText = ""; 

        /// <summary>
        /// These revision and player fields start at -1, which marks that no value has been
        /// recorded yet.
        /// </summary>
        public int lastInFlightExpectedRevision = -1;

        public int pendingCommandExpectedRevision = -1;
        public int lastObservedTurnPlayer = -1;
        public string reconnectErrorMessage = "";
        public string onlineDisconnectReason = "";
        /// <summary>
        /// DateTime.MinValue marks that no online pause has been recorded.
        /// </summary>
        DateTime lastOnlinePauseUtc = DateTime.MinValue;
        readonly HashSet<GUIStyle> atlasStyled = new HashSet<GUIStyle>();
        /// <summary>
        /// Reflection over every public and non-public instance field of WorldGame runs once per
        /// type, because the array is static and readonly.
        /// </summary>
        static readonly FieldInfo[] atlasStyleFields = typeof(WorldGame).GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
        static readonly Color AtlasAccent = new Color32(120, 139, 255, 255);
        /// <summary>
        /// This default is replaced by the size DrawModal records whenever an atlas dialog is
        /// drawn.
        /// </summary>
        Vector2 atlasModalSize = new Vector2(1280f, 756f);
        public string previousModal = "";
        int localFirstPlayer = -1;
        public GamePreferences preferences = new GamePreferences();
        string settingsError = "";
        string saveWarning = "";
        readonly MapTouchGesture mapTouch = new MapTouchGesture();
        string setupPlayer1Name = "Elif";
        string setupPlayer2Name = "Kerem";
        int setupFirstPlayer = -1;
        string setupH1Name = "Elif";
        string setupH2Name = "Can";
        string setupH3Name = "Zeynep";
        string setupB1Name = "Bot Alfa";
        string setupB2Name = "Bot Beta";
        string setupB3Name = "Bot Gama";
        int setup3v3First = -1;
        public Vector2 startupUpdateNotesScroll = Vector2.zero;
        public string inAppUpdateStatusText = "";
        public string inAppUpdateErrorMessage = "";
        public static bool s_ForceAndroidLayoutForTest = false;
        public static int s_DismissedUpdateBuildCode = 0;

        /// <summary>
        /// A null value leaves this coroutine factory unset. Assigning a delegate supplies a
        /// replacement update-check coroutine.
        /// </summary>
        public static Func<string, bool, Action<UpdateCheckResult>, int, System.Collections.IEnumerator> s_CustomCheckForUpdatesCoroutine = null;

        /// <summary>
        /// The card indices chosen in the card dialog. -1 means no card is being inspected.
        /// </summary>
        readonly HashSet<int> cardSelection = new HashSet<int>(); int cardInspectIndex = -1;
        Vector2 cardScrollPos=Vector2.zero;
        /// <summary>
        /// Here -1 means no source or target region is selected. DrawSidebar clamps amount against
        /// the current limit on every draw.
        /// </summary>
        int selected = -1, target = -1, amount = 1;
        float zoom = 1f;
        bool appFocused = true;
        /// <summary>
        /// DrawModal dispatches on this string.
        /// </summary>
        public string modal = ""; string message = ""; int hovered = -1;
        int touchInspectedRegion = -1,lastChangedRegion=-1;
        readonly int[] counterValues=new int[43];
        readonly string[] counterLabels=new string[43];
        string conquestBannerRegionName = ""; string conquestBannerAttackerName = ""; int conquestBannerAttacker = -1;
        /// <summary>
        /// There are six player colors, indexed by player number through PlayerColor and players.
        /// </summary>
        public static readonly Color[] PaletteColors = new Color[]{new Color32(195,59,31,255),new Color32(81,94,227,255),new Color32(208,194,35,255),new Color32(181,123,194,255),new Color32(104,170,110,255),new Color32(7,215,225,255)};
        Color sea=new Color32(15,48,62,255), panel=new Color32(21,57,71,255);
        /// <summary>
        /// `players` refers to the same array as PaletteColors, so writing an element through
        /// either name changes both.
        /// </summary>
        Color[] players = PaletteColors;
        public int battleSource = -1, battleTarget = -1;
        /// <summary>
        /// The default dice choices are 3 for attack and 2 for defence.
        /// </summary>
        public int chosenAttackDice = 3, chosenDefenseDice = 2;
        public float timingMeterValue = 0.5f;
        public string cachedSaveCaption = "Kayıtlı maç yok";

        /// <summary>
        /// Each rectangle is offset from a reference corner (refX, refY), so the whole menu moves
        /// as one block.
        /// </summary>
        public static class MainMenuLayout {
            public static Rect GetOynaRect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 88f, refY + 335f, 440f, 88f);
            }
            public static Rect GetResumeRect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 88f, refY + 439f, 440f, 80f);
            }
            public static Rect GetLocalLinkRect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 88f, refY + 523f, 440f, 44f);
            }
            /// <summary>
            /// When bothExist is true, the help, settings, exit and version-check row moves 32 px
            /// lower, from 549 to 581 (and 627 to 659 for the bottom row).
            /// </summary>
            public static Rect GetHelpRect(float refX = 0f, float refY = 0f, bool bothExist = false) {
                return new Rect(refX + 88f, refY + (bothExist ? 581f : 549f), 214f, 56f);
            }
            public static Rect GetSettingsRect(float refX = 0f, float refY = 0f, bool bothExist = false) {
                return new Rect(refX + 314f, refY + (bothExist ? 581f : 549f), 214f, 56f);
            }
            public static Rect GetExitRect(float refX = 0f, float refY = 0f, bool bothExist = false) {
                return new Rect(refX + 88f, refY + (bothExist ? 659f : 627f), 120f, 48f);
            }
            /// <summary>
            /// On desktop, the version check sits right of the exit button: exit spans x 88–208 and
            /// the check spans 220–528. On Android, the check takes the full 440 px width starting
            /// at x 88.
            /// </summary>
            public static Rect GetVersionCheckRect(float refX = 0f, float refY = 0f, bool bothExist = false, bool isAndroid = false) {
                float y = refY + (bothExist ? 659f : 627f);
                if (!isAndroid) return new Rect(refX + 220f, y, 308f, 48f);
                else return new Rect(refX + 88f, y, 440f, 48f);
            }
            public static Rect GetNotificationRect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 88f, refY + 720f, 440f, 56f);
            }

            public static Rect GetBottomSloganRect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 88f, refY + 840f, 600f, 22f);
            }
            public static Rect GetVersionInfoRect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 88f, refY + 865f, 600f, 22f);
            }
            /// <summary>
            /// The choice panel spans x 64–552, which encloses the 440 px option buttons at 88–528
            /// with a 24 px margin on each side.
            /// </summary>
            public static Rect GetChoicePanelRect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 64f, refY + 294f, 488f, 375f);
            }
            public static Rect GetChoiceTitleRect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 88f, refY + 315f, 440f, 34f);
            }
            public static Rect GetChoiceSubtitleRect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 88f, refY + 351f, 440f, 26f);
            }
            public static Rect GetChoiceOption1Rect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 88f, refY + 393f, 440f, 94f);
            }
            public static Rect GetChoiceOption2Rect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 88f, refY + 501f, 440f, 94f);
            }
            public static Rect GetChoiceBackRect(float refX = 0f, float refY = 0f) {
                return new Rect(refX + 88f, refY + 611f, 440f, 48f);
            }
        }
    }
}
