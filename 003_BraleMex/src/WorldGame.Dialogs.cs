/*
 * Builds the strings and immediate-mode GUI for the game's modal dialogs, all driven by the shared
 * `modal` string field: exit warning, paged help, local two-player setup, new-match options, match
 * overview or victory summary, and fortify route preview. Opener methods set `modal` (and reset
 * any scroll position or page they own), and draw methods are called while that modal is active.
 * `DialogTitle` and `CloseButtonText` map the same `modal` value to header and close-button text,
 * so a new dialog needs entries in both. Dialog buttons either change `modal`, start a match, or
 * call game actions; several are wrapped in `RequestGuardedEntry`.
 */
using System.Linq;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame:MonoBehaviour
    {
        public string DialogTitle()
        {
            // Any `modal` value not listed falls through to the default branch, which produces a
            // battle title.
            switch (modal)
            {
                case "pause":return "Oyun duraklatıldı";case "localSetup":return "Aynı cihazda iki kişi";case "advance":return "FETİH SONRASI ASKERLER";case "saveBusy":return "Maç şu an açılamıyor";case "saveError":return "Kayıt açılamadı";case "exitWarning":return "Son değişiklikler kaydedilemedi";case "overview":return "Maç özeti";case "route":return "Takviye yolu";case "settings":return "Oyun ayarları";case "forecast":return "Saldırmadan önce";case "income":return "Kıtalar ve asker geliri";case "cards":return "Kartların · Takas";case "welcome":return "Birlikte öğrenelim";case "new":return "Yeni maç";case "help":return "Nasıl oynanır?";case "history":return "Maç geçmişi";case "handoff":return "Sıra diğer oyuncuda";case "victory":return "Maç sonu özeti";case "aiError":return "Bilgisayar hamlesi durdu";
                case "updateCheck":return "Sürüm ve Dağıtım Kontrolü";case "startupUpdateDialog":
                    // The startup update dialog title follows the current check result: error,
                    // still checking, or (also when the result is null) a new version.
                    if (activeUpdateCheckResult != null && activeUpdateCheckResult.status == UpdateCheckStatus.Error) return "Güncelleme Kontrol Edilemedi";
                    if (activeUpdateCheckResult != null && activeUpdateCheckResult.status == UpdateCheckStatus.Checking) return "Sürüm Denetleniyor";
                    return "Yeni Bir Sürüm Hazır!";
                case "notificationPermissionInfo":return "Güncelleme Bildirimleri";
                case "notificationDeniedHelp":return "Bildirim İzni Gerekli";
                // A live-battle title is used when the modal is "battle" or a battle object
                // exists; the series wording appears only when more than one round was requested.
                // Otherwise it titles the battle result, which also covers unknown modal names.
                default:return modal=="battle" || battle!=null ? (battle==null || battle.requestedRounds<=1 ? "Canlı Savaş" : "Canlı Seri Savaş") : "Savaş sonucu";
            }
        }
        string CloseButtonText()
        {
            switch (modal)
            {
                // For settings, help and overview, `previousModal` decides the wording: if the
                // dialog was opened from the pause menu the button offers a return to it,
                // otherwise a return to the map.
                case "pause":return "Maça devam et";case "localSetup":return "Yeni maç seçeneklerine dön";case "advance":return "En az askerle devam et";case "saveBusy":return "Oyunu kapat";case "saveError":return "Yeni maç seçenekleri";case "welcome":return "Hazır maçı dene";case "settings":return previousModal=="pause" ? "Duraklatma menüsüne dön" : "Haritaya dön";case "help":return previousModal=="pause" ? "Duraklatma menüsüne dön" : "Haritaya dön";case "overview":return previousModal=="pause" ? "Duraklatma menüsüne dön" : "Haritaya dön";default:return "Haritaya dön";
            }
        }
        /// <summary>
        /// Saves first and quits only when `Save` leaves `saveWarning` empty; any warning switches
        /// to the exit-warning dialog instead of losing changes silently.
        /// </summary>
        void RequestExit(){Save();if(string.IsNullOrEmpty(saveWarning))Application.Quit();else modal="exitWarning";}
        void DrawExitWarning()
        {
            AtlasGraphics.Label(new Rect(28,115,744,184),"Son değişiklikler diske kaydedilemedi.\n\nKaydetmeden çıkarsan yalnız son sağlam kayda dönebilirsin. İstersen önce yeniden kaydetmeyi dene.",v1Body??label);
            // Retrying goes back through `RequestExit`, so a second failed save just keeps this
            // dialog open.
            if(Button(new Rect(28,348,744,58),"Yeniden kaydet ve çık",true))RequestExit();
            if(Button(new Rect(28,428,744,58),"Kaydetmeden çık",true))Application.Quit();
        }
        /// <summary>
        /// Opens help on the page matching the current phase (draft 1, attack 2, fortify 3,
        /// anything else 0) and clears the shared scroll offset so the page starts at its top.
        /// </summary>
        public void OpenHelp(){helpPage=model.State.phase==Phase.Draft?1:model.State.phase==Phase.Attack?2:model.State.phase==Phase.Fortify?3:0;helpScroll=Vector2.zero;modal="help";}
        /// <summary>
        /// Scrollable lesson text: 24 px is kept free for the scrollbar, and the content height is
        /// the larger of the area and the measured text plus 12 px, so short text fills the box and
        /// long text scrolls. It uses the single `helpScroll` field, which is why page changes
        /// reset it.
        /// </summary>
        void LessonText(Rect area,string text){float width=area.width-24f;float height=Mathf.Max(area.height,label.CalcHeight(new GUIContent(text),width)+12f);helpScroll=GUI.BeginScrollView(area,helpScroll,new Rect(0,0,width,height));AtlasGraphics.Label(new Rect(0,0,width,height),text,label);GUI.EndScrollView();}
        void LessonCounter(float x,float y,int troops,int player)
        {
            // Saves and restores `GUI.color` so the player tint on the circle and the white number
            // do not leak into later GUI calls.
            Color old=GUI.color;GUI.color=PlayerColor(player);GUI.DrawTexture(new Rect(x,y,72,72),circle);
            GUI.color=Color.white;AtlasGraphics.Label(new Rect(x,y+13,72,50),troops.ToString(),counter);GUI.color=old;
        }
        void DrawHelp()
        {
            // Page titles; `helpPage` indexes this array, and its length limits the Next button
            // and the page counter.
            string[] pages={"Amaç","Asker yerleştirme","Saldırı ve zarlar","Takviye yolu","Kart takası","Kıta ve bölge geliri"};
            AtlasGraphics.Label(new Rect(28,100,744,48),pages[helpPage],heading);
            if(helpPage==0)
            {
                Fill(new Rect(28,163,744,120),new Color32(11,40,52,255));
                AtlasGraphics.Label(new Rect(54,171,690,105),"42 bölge · 6 kıta\nDünyanın tamamını kontrol eden kazanır.",heading);
                LessonText(new Rect(28,302,744,177),"Her tur üç aşamadan oluşur:\n\n1. Yeni askerleri kendi bölgelerine yerleştir.\n2. İstersen bağlantılı rakip bölgelere saldır.\n3. İstersen bir kez takviye yap; sonra turu bitir.\n\nKırmızı tarafı sen yönetirsin. İki kişilik modda cihaz sırayla kullanılır.");
            }
            else if(helpPage==1)
            {
                AtlasGraphics.Label(new Rect(28,151,744,29),"Örnek: 7 yeni asker yerleştirme",small);
                LessonCounter(114,195,2,0);AtlasGraphics.Label(new Rect(300,213,180,50),"+ 7 asker →",heading);LessonCounter(581,195,9,0);
                LessonText(new Rect(28,306,744,172),"Haritadan kendi bölgeni seç. Sağda miktarı ayarla ve Asker yerleştir'e bas.\n\nKalan askerlerin bitmeden saldırı aşamasına geçemezsin. İstersen tümünü aynı bölgeye, istersen birkaç bölgeye dağıt.\n\nBana göster yalnız öneri seçer; hamleyi sen onaylarsın.");
            }
            else if(helpPage==2)
            {
                AtlasGraphics.Label(new Rect(28,151,350,29),"Örnek saldırı",small);AtlasGraphics.Label(new Rect(435,151,337,29),"Örnek savunma",small);
                // The dice example matches the text below: the highest pair 6 against 6 is a tie,
                // so the attacker loses one; 4 against 3 costs the defender one; the unmatched 2
                // is ignored.
                DrawDice(new[]{6,4,2},32,0,false);DrawDice(new[]{6,3},439,1,false);
                LessonText(new Rect(28,274,744,204),"En çok 3 saldırı ve 2 savunma zarı kullanılır. En yüksek zarlar eşleşir.\n\n6 = 6: eşitlikte saldıran 1 asker kaybeder.\n4 > 3: savunan 1 asker kaybeder.\nEşleşmeyen 2 sonucu değiştirmez.\n\nKaynakta en az 1 asker kalır. Fetihte en az saldırı zarı sayısı kadar asker geçer; ardından ek asker seçebilirsin. Saldırmadan önce Saldırı bilgisi'ne bakabilirsin.");
            }
            else if(helpPage==3)
            {
                AtlasGraphics.Label(new Rect(28,151,744,29),"Örnek: kendi bölgelerin üzerinden 3 asker aktarımı",small);
                // Counters show source 5, middle 2 and target 1; moving 3 gives source 2 and
                // target 4, while the middle stays at 2, as the lesson text explains.
                LessonCounter(90,194,5,0);LessonCounter(363,194,2,0);LessonCounter(636,194,1,0);
                AtlasGraphics.Label(new Rect(230,210,80,50),"→",heading);AtlasGraphics.Label(new Rect(503,210,80,50),"→",heading);
                LessonText(new Rect(28,305,744,175),"Kaynağı ve kendi hedef bölgeni seç. Aralarında tamamen sana ait bir bağlantı yolu olmalı. Rota düğmesi yolu gösterir.\n\nBu örnekte 3 asker aktarınca: kaynak 2, aradaki bölge 2, hedef 4 olur. Aradaki birlikler yerinde kalır.\n\nHer tur yalnız bir aktarım yapabilirsin. Aktarım isteğe bağlıdır; doğrudan Turu bitir'e basabilirsin.");
            }
            else if(helpPage==4)
            {
                // Assumes `cardImages` holds at least three textures, one per card type, laid out
                // 252 px apart.
                for(int i=0;i<3;i++)GUI.DrawTexture(new Rect(64+i*252,157,168,158),cardImages[i],ScaleMode.ScaleToFit,true);
                LessonText(new Rect(28,337,744,143),"Bir turda en az bir bölge fethedersen tur sonunda 1 kart alırsın.\n\nÜç aynı tür ya da her türden bir kart geçerli takastır. Takas yalnız kendi yerleştirme aşamanda yapılır ve ek asker verir.\n\n5 kartın varsa saldırıya geçmeden önce takas yapmalısın.");
            }
            else
            {
                // Index 5 and any other page value not handled above end up on this income page.
                Fill(new Rect(28,164,744,120),new Color32(11,40,52,255));
                // Worked example: 21 regions divided by 3 gives 7, plus the Oceania bonus of 2
                // gives 9.
                AtlasGraphics.Label(new Rect(46,172,708,105),"Örnek: 21 bölge / 3 = 7 asker\nOkyanusya'nın tamamı: +2 → toplam 9 asker",heading);
                LessonText(new Rect(28,298,744,179),"Bölge payı aşağı yuvarlanır ve en az 3 askerdir. Kıta bonusu için o kıtanın tüm bölgelerini korumalısın.\n\nKuzey Amerika +5 · Güney Amerika +2\nAvrupa +5 · Afrika +3 · Asya +7 · Okyanusya +2\n\nKıtalar ekranı iki tarafın güncel hesabını gösterir. Kart takası ayrıca eklenir; kalan yerleştirme hakkı ayrı gösterilir.");
            }
            // Both navigation buttons reset the scroll so a new page does not open partway down;
            // the enabled flags keep `helpPage` within 0 and the last page.
            if(Button(new Rect(28,507,180,48),"Önceki",helpPage>0)){helpPage--;helpScroll=Vector2.zero;}
            AtlasGraphics.Label(new Rect(367,519,110,34),(helpPage+1)+" / "+pages.Length,small);
            if(Button(new Rect(592,507,180,48),"Sonraki",helpPage<pages.Length-1)){helpPage++;helpScroll=Vector2.zero;}
        }
        void DrawLocalSetup()
        {
            AtlasGraphics.Label(new Rect(28,110,744,108),"İki oyuncu aynı cihazı sırayla kullanır.\n\nİlk hamleyi yapacak tarafı seç. Rastgele seçimde iki tarafın da başlama ihtimali eşittir.",label);
            // -1 stands for random, 0 for red and 1 for blue; the button whose value equals
            // `localFirstPlayer` gets the selected suffix.
            string[] names={"Rastgele","Kırmızı","Mavi"};int[] values={-1,0,1};
            for(int i=0;i<3;i++)if(Button(new Rect(28+i*252,267,240,54),names[i]+(localFirstPlayer==values[i]?" · seçili":""),true))localFirstPlayer=values[i];
            AtlasGraphics.Label(new Rect(28,359,744,80),"Her iki taraf da aynı asker ve zar kurallarını kullanır. Kartlar, sırası gelen oyuncu adına açılır.",label);
            if(Button(new Rect(28,492,744,56),"İki kişilik maçı başlat",true))BeginMatch(false,true,0,localFirstPlayer,null,null);
        }
        /// <summary>
        /// The actual opening is deferred through `RequestGuardedEntry`, so it only happens when
        /// that gate runs `PerformOpenNewMatch`.
        /// </summary>
        void OpenNewMatch()
        {
            RequestGuardedEntry(PerformOpenNewMatch, true);
        }
        void PerformOpenNewMatch()
        {
            // Preselects the difficulty of the current match's computer before the new-match
            // dialog opens.
            newMatchLevel=model.State.computerLevel;modal="new";
        }
        void DrawNewMatch()
        {
            AtlasGraphics.Label(new Rect(28,68,744,22),"Kırmızı tarafı sen yönetiyorsun. Mavi tarafı bilgisayar oynar.",label);
            AtlasGraphics.Label(new Rect(28,90,744,22),"Asker yerleştir → istersen saldır → turunu bitir.",label);AtlasGraphics.Label(new Rect(28,114,744,20),"Bilgisayarın seviyesi",label);
            string[] labels=MatchConfig.BotDifficultyNames;
            // Six difficulty buttons in a 3-by-2 grid: column is i % 3 and row is i / 3, so i = 4
            // sits at x 280, y 168. Requires `BotDifficultyNames` to have at least six entries.
            for(int i=0;i<6;i++){int c=i%3,r=i/3;if(Button(new Rect(28+c*252,136+r*32,240,30),labels[i]+(newMatchLevel==i?" · seçili":""),true))newMatchLevel=i;}
            string[] descs={"Acemi: Küçük hedeflere +3, büyük hedeflere +5 üstünlük arar. Turda 1 saldırı, takviyeyi yayar.","Kolay: Küçük hedeflere +2..+3, büyük hedeflere +4 üstünlük arar. Turda en çok 2 saldırı.","Rahat: Küçük hedeflere +2, büyük hedeflere +3 üstünlük arar. Turda en çok 3 saldırı.","Dengeli: En az 2 asker üstünlüğü ve makul kayıp hesabı. Turda en çok 5 saldırı.","Zor: Olasılık ve kıta getirisi analizi. Turda en çok 7 saldırı, cepheye nakil desteği.","Uzman: Çok adımlı plan, kayıp bütçesi ve takım koordinasyonu. Turda en çok 10 saldırı."};
            // The level is clamped to the six description entries so an out-of-range
            // `newMatchLevel` still shows a description.
            int dIdx = Mathf.Clamp(newMatchLevel, 0, 5);
            AtlasGraphics.Label(new Rect(28,200,744,32),descs[dIdx],small);
            if(Button(new Rect(28,236,744,34),"Yönlendirmelerle bilgisayara karşı",true))
            {
                // Guided match: starts right away through `BeginTeamMatch`, with the current
                // player-one name or the fallback name.
                var cfg = MatchConfig.Create1v1(newMatchLevel, 0, model?.State?.player1Name?? "Elif");
                BeginTeamMatch(cfg);
            }
            if(Button(new Rect(28,274,744,34),"Yönlendirmesiz bilgisayara karşı",true))
            {
                var cfg = MatchConfig.Create1v1(newMatchLevel, 0, model?.State?.player1Name?? "Elif");
                // Unguided match: goes through the guarded entry, and the guide is turned off only
                // after `PerformBeginTeamMatch` so the flag is set on the newly created state.
                RequestGuardedEntry(() => {
                    PerformBeginTeamMatch(cfg);
                    if (model?.State != null) model.State.guideEnabled = false;
                }, true);
            }
            if(Button(new Rect(28,312,744,34),"Aynı cihazda iki kişi",true))
            {
                RequestGuardedEntry(() => {
                    // Local play opens the setup dialog with random first player as the default
                    // choice.
                    localFirstPlayer=-1;
                    modal="localSetup";
                }, true);
            }
            if(Button(new Rect(28,350,744,34),"Takım Kurulumu (1v1, 2v2, 3v3)",true))
            {
                RequestGuardedEntry(() => {
                    // Clearing `modal` closes the dialog before the screen switches to team setup
                    // mode 1.
                    modal = "";
                    setupMode = 1;
                    screenState = ScreenState.Setup;
                }, true);
            }
            if(Button(new Rect(28,394,744,42),"★ Beceri Kartları Denemesi (Odak & İsabet Prototipi)",true)) 
            {
                var cfg = MatchConfig.Create1v1(newMatchLevel, 0, model?.State?.player1Name?? "Elif");
                // Same one-versus-one setup as the guided match, with the combat-card prototype
                // flag set before the match begins.
                cfg.isCombatCardPrototype = true;
                BeginTeamMatch(cfg);
            }
            AtlasGraphics.Label(new Rect(28,440,744,34),"Beceri Kartları Denemesi her iki tarafa da 1 Odak ve 1 İsabet kartı tanımlar.\nNormal seçeneklerde kart stoğu verilmez.",small);
            // The overwrite warning shows only while the dialog is the "new" modal.
            if(modal=="new")AtlasGraphics.Label(new Rect(28,480,744,22),"Başlatınca bu sürümün mevcut maç kaydı değişir.",small);
        }

        void DrawOverview(bool victory=false)
        {
            // Victory uses the gold heading colour; the normal overview uses the primary text
            // colour.
            GUIStyle head=new GUIStyle(v1Heading??heading){fontSize=20,alignment=TextAnchor.MiddleCenter};head.normal.textColor=victory?V1Theme.ActiveGold:V1Theme.TextPrimary;
            // Victory text names the winning team or player and the turn count; otherwise it shows
            // turn, active player (with team in team mode) and phase.
            string text=victory?(model.IsTeamMode?model.TeamName(model.State.winner):Player(model.State.winner))+" kazandı! "+model.State.turn+" turda zafer kazanıldı.":"Tur "+model.State.turn+" · "+(model.IsTeamMode?model.PlayerName(model.State.player)+" ("+model.TeamName(model.Team(model.State.player))+")":Player(model.State.player))+" · "+PhaseText();
            AtlasGraphics.Label(new Rect(28,80,744,40),text,head);
            if(model.IsTeamMode){
                for(int t=0;t<2;t++){
                    // Two team panels, 382 px apart. The winning team's border is gold and 2 px,
                    // the others use the team colour at 1.2 px.
                    float ox=28+t*382;TeamOverview d=MatchOverview.ForTeam(model,t);Rect r=new Rect(ox,130,362,350);Fill(r,V1Theme.InsetDark);bool wt=victory&&model.State.winner==t;DrawRectOutline(r,wt?V1Theme.ActiveGold:(t==0?V1Theme.RedTeam:V1Theme.BlueTeam),wt?2f:1.2f);
                    GUIStyle title=new GUIStyle(v1Heading??heading){fontSize=18,fontStyle=FontStyle.Bold};title.normal.textColor=t==0?V1Theme.RedTeam:V1Theme.BlueTeam;AtlasGraphics.Label(new Rect(ox+16,142,330,30),model.TeamName(t).ToUpperInvariant(),title);
                    string membersList="";
                    for(int p=0;p<model.PlayerCount;p++){
                        if(model.Team(p)!=t)continue;
                        // Members are tagged as bot, the perspective player, or an ally.
                        string tag=model.IsBot(p)?"[Bot] ":(p==ActivePerspectivePlayer?"[Sen] ":"[Dost] ");
                        // Eliminated members show only a marker; the others show region count and
                        // a troop total summed over every region whose owner is that player.
                        string st=model.IsEliminated(p)?" (elendi)":" · "+model.Owned(p)+" bölge, "+model.Map.regions.Where(reg=>model.State.owners[reg.id]==p).Sum(reg=>model.State.troops[reg.id])+" asker";
                        membersList+=tag+model.PlayerName(p)+st+"\n";
                    }
                    GUIStyle line=new GUIStyle(v1Small??small){fontSize=13};line.normal.textColor=V1Theme.TextSecondary;AtlasGraphics.Label(new Rect(ox+16,180,330,290),"Takım bölgeleri: "+d.territories+" / "+42+"\nToplam asker: "+d.troops+"\nAktif üye: "+d.activePlayers+" / 3\n\nTakım Üyeleri:\n"+membersList,line);
                }
            }else for(int p=0;p<2;p++){
                float x=28+p*382;PlayerOverview row=MatchOverview.For(model,p);Rect r=new Rect(x,130,362,350);Fill(r,V1Theme.InsetDark);bool win=victory&&model.State.winner==p;DrawRectOutline(r,win?V1Theme.ActiveGold:(p==0?V1Theme.RedTeam:V1Theme.BlueTeam),win?2f:1.2f);
                GUIStyle title=new GUIStyle(v1Heading??heading){fontSize=18,fontStyle=FontStyle.Bold};title.normal.textColor=PlayerColor(p);AtlasGraphics.Label(new Rect(x+16,142,330,30),Player(p).ToUpper(),title);
                // A largest-region id of 0 is treated as none.
                string best=row.largestRegion==0?"Yok":model.Region(row.largestRegion).name+" · "+row.largestTroops+" asker";
                GUIStyle line=new GUIStyle(v1Small??small){fontSize=13};line.normal.textColor=V1Theme.TextSecondary;AtlasGraphics.Label(new Rect(x+16,180,330,290),"Bölge: "+row.territories+" / "+42+"\nAsker toplamı: "+row.troops+"\nTam kıta: "+row.continents+"\nSınır bölgesi: "+row.borders+"\nKart sayısı: "+row.cards+"\n\nEn güçlü bölge:\n"+best,line);
            }
            if(victory){
                // Online victory offers returning to the room or leaving it. Leaving shuts down
                // networking, clears the online flag, returns to the main menu and closes the
                // modal.
                if(isOnlineMatch){
                    if(V1Button(new Rect(28,495,430,50),"Odaya Dön",v1BtnGold??button))
                    {
                        PlayCue(GameCue.Select);
                        BraleMex.Online.OnlineManager.Instance?.RequestReturnToLobby();
                    }
                    if(V1Button(new Rect(474,495,298,50),"Odadan Ayrıl",v1BtnDark??button))
                    {
                        PlayCue(GameCue.Select);
                        BraleMex.Online.OnlineManager.Instance?.ShutdownNetwork();
                        isOnlineMatch = false;
                        screenState = ScreenState.MainMenu;
                        modal = "";
                    }
                } else if(V1Button(new Rect(28,495,744,50),"Yeni maç seçenekleri",v1BtnGold??button))OpenNewMatch();
            }
            else if(V1Button(new Rect(28,495,744,50),"Kıtaları ve asker gelirini gör",v1BtnDark??button))OpenIncome();
        }
        void DrawTransferRoute()
        {
            // When `FortifyError` returns a message, only that message is shown and no route or
            // action button is drawn.
            string err=model.FortifyError(selected,target);if(err!=null){AtlasGraphics.Label(new Rect(28,110,744,300),err,label);return;}
            // Clamps the amount to at least 1 and at most the allowed maximum; when that maximum
            // is 0 the upper bound becomes 1, so e.g. max 0 gives amount 1.
            int[] route=model.OwnedPath(selected,target);amount=Mathf.Clamp(amount,1,Mathf.Max(1,model.MaxFortifyAmount(selected,target)));
            AtlasGraphics.Label(new Rect(28,100,744,68),model.Region(selected).name+" → "+model.Region(target).name+"\n"+amount+" asker aktarılacak.",label);
            // Each route row is 42 px tall, and the content height never drops below the 266 px
            // view: 8 regions give 336 px and scroll, 5 give 210 px and fill the view.
            float h=route.Length*42;routeScroll=GUI.BeginScrollView(new Rect(28,182,744,266),routeScroll,new Rect(0,0,716,Mathf.Max(266,h)));
            // The first entry is marked as source and the last as target; a single-entry route
            // would show only the source mark.
            for(int i=0;i<route.Length;i++){Fill(new Rect(0,i*42,716,37),new Color32(11,40,52,255));AtlasGraphics.Label(new Rect(12,i*42+4,690,32),(i+1)+" · "+model.Region(route[i]).name+(i==0?" · kaynak":i==route.Length-1?" · hedef":""),label);}
            GUI.EndScrollView();AtlasGraphics.Label(new Rect(28,457,744,47),"Dost bölgeler üzerinden aktarım. Yalnız kaynak ve hedefteki asker sayısı değişir; aradaki birlikler yerinde kalır.",small);
            if(Button(new Rect(28,511,744,44),"Bu aktarımı yap",true))
            {
                TryTriggerRouteFortify();
            }
        }

        /// <summary>
        /// Runs only from the open route dialog. `modal` is cleared before `TryTriggerFortify` and
        /// set back to "route" if it fails, so a failed transfer leaves the dialog open; returns
        /// whether the fortify went through.
        /// </summary>
        public bool TryTriggerRouteFortify()
        {
            if (modal != "route") return false;
            modal="";
            if(TryTriggerFortify())
            {
                return true;
            }
            modal="route";
            return false;
        }
        /// <summary>
        /// Resets the route scroll so each preview starts at the source.
        /// </summary>
        void OpenTransferRoute(){routeScroll=Vector2.zero;modal="route";}
    }
}
