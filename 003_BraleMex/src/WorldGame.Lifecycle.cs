/*
 * Sets up the game component when it wakes and drives it every frame. Awake resolves a data
 * directory, loads preferences, map data and textures, opens the save session and hooks into the
 * update-notification service. The public match-start methods go through RequestGuardedEntry, and
 * their Perform counterparts reset view and selection state only when the model's Action wrapper
 * reports success. Update ticks the dice stage, the update gates, touch input and online play,
 * then on computer turns asks WorldAi for a move and spaces moves apart with nextAiTime. The rest
 * builds the guide text, move suggestions, and the history, income and cards modals, plus preview
 * helpers that seed sample state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraleMex.Online;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BraleMex {
public partial class WorldGame : MonoBehaviour
    {
        void Awake() { Application.targetFrameRate = 60; Screen.sleepTimeout = SleepTimeout.NeverSleep; Input.simulateMouseWithTouches = true;
            var cmdArgs = Environment.GetCommandLineArgs();
            // With QA flags present, any logged exception quits the process with code 198, so an
            // automated run fails at once instead of carrying on in a broken state.
            if (HasQaFlags(cmdArgs))
            {
                Application.logMessageReceived += (string condition, string stackTrace, LogType type) => {
                    if (type == LogType.Exception) {
                        Debug.LogError("FATAL_QA_UNHANDLED_EXCEPTION: " + condition + "\n" + stackTrace);
                        Application.Quit(198);
                    }
                };
            }
            string dir;
            // An override directory is created directly; otherwise ResolveDataDirectory chooses
            // one from the arguments and persistentDataPath. If either path throws, the app quits
            // with code 1, the component is disabled so Update never runs, and the early return
            // skips all loading.
            try {
                if (!string.IsNullOrEmpty(WorldGame.DataDirectoryOverride)) {
                    dir = WorldGame.DataDirectoryOverride;
                    Directory.CreateDirectory(dir);
                    WorldGame.ActiveDataDirectory = dir;
                } else {
                    dir = WorldGame.ResolveDataDirectory(cmdArgs, Application.persistentDataPath);
                    WorldGame.ActiveDataDirectory = dir;
                }
            } catch (Exception ex) {
                Debug.LogError("FATAL_QA_PROFILE_REJECTED: " + ex.Message);
                Application.Quit(1);
                enabled = false;
                return;
            }
            // Both file paths depend on dir, so they must be built after the directory is
            // resolved.
            preferencesPath=Path.Combine(dir,"world-preferences.json");savePath=Path.Combine(dir,"world-match-v3.json");
            // Preview runs use default preferences instead of reading the file from disk.
            preferences=Preview?new GamePreferences():PreferencesFile.Load(preferencesPath);
            gameAudio=gameObject.AddComponent<GameAudio>();
            // The model starts a fresh match here, so model.State exists before any save is opened
            // or anything is drawn.
            map=JsonUtility.FromJson<WorldMap>(Resources.Load<TextAsset>("World/Map").text);model=new WorldModel(map);model.NewMatch(true,true);
            // Both arrays are indexed by region id, so every id in the map must be below 43. Asset
            // names use the id padded to two digits, for example id 7 loads "World/Regions/07".
            textures=new Texture2D[43];outlines=new Texture2D[43];foreach(var r in map.regions){textures[r.id]=Resources.Load<Texture2D>("World/Regions/"+r.id.ToString("00"));outlines[r.id]=Resources.Load<Texture2D>("World/Outlines/"+r.id.ToString("00"));}
            // Each of the six faces first tries the atlas path and falls back to the second path
            // when the first load returns null.
            diceImages=Enumerable.Range(1,6).Select(i=>Resources.Load<Texture2D>("Atlas/Dice/dice_light_"+i)??Resources.Load<Texture2D>("World/Dice/zar-"+i)).ToArray();
            cardImages=new[]{"infantry","cavalry","artillery"}.Select(x=>Resources.Load<Texture2D>("Atlas/Cards/art_"+x)).ToArray();
            hit=Resources.Load<Texture2D>("World/HitMap");seaLinks=Resources.Load<Texture2D>("World/SeaLinks");
            bool menuPreview=Array.IndexOf(cmdArgs,"-menuPreview")>=0;
            bool setupPreview=Array.IndexOf(cmdArgs,"-setupPreview")>=0;
            bool gameplayPreview=Array.IndexOf(cmdArgs,"-gameplayPreview")>=0;
            // Any preview flag clears the modal. Without one, the Preview mode opens the welcome
            // modal.
            modal=(menuPreview||setupPreview||gameplayPreview)?"":(Preview?"welcome":"");
            // Flags are checked in order: -menuPreview shows MainMenu, -setupPreview shows Setup,
            // then Preview alone shows Gameplay, and every other case shows MainMenu.
            screenState=menuPreview?ScreenState.MainMenu:setupPreview?ScreenState.Setup:Preview?ScreenState.Gameplay:ScreenState.MainMenu;
            // The saved session is opened only outside preview, and the saved random state is
            // prepared only if that session is not busy.
            if(!Preview){OpenSaveSession();}
            if(!Preview && !saveBusy){model.PrepareSavedRandom();}
            // Builds a 64×64 white disc whose alpha is clamp(32 − d), where d is each pixel
            // centre's distance from (32,32). The centre pixel has d≈0.71 and alpha 1, a pixel at
            // d=31.6 gets alpha 0.4, and anything past 32 is transparent, giving a one-pixel soft
            // edge.
            pixel=Texture2D.whiteTexture;circle=new Texture2D(64,64,TextureFormat.RGBA32,false);var px=new Color[4096];for(int y=0;y<64;y++)for(int x=0;x<64;x++){float d=Vector2.Distance(new Vector2(x+.5f,y+.5f),new Vector2(32,32));px[y*64+x]=new Color(1,1,1,Mathf.Clamp01(32.0f-d));}circle.SetPixels(px);circle.Apply();
            // Copies the stored guide preference onto the match state that was just created or
            // loaded.
            if(preferences!=null && model!=null && model.State!=null) {
                model.State.guideEnabled=preferences.guideEnabled;
            }
            // Saves first and then refreshes the cache, so the menu caption reflects the file as
            // it now is on disk.
            Save();
            RefreshSaveCache();
            // The service is created once and kept across scene loads. When it already exists, the
            // handler is removed before it is added again, so a second WorldGame does not get
            // duplicate callbacks; removing a handler that is not attached does nothing.
            if (UpdateNotificationService.Instance == null)
            {
                var notifGo = new GameObject("UpdateNotificationService");
                if (Application.isPlaying) DontDestroyOnLoad(notifGo);
                var service = notifGo.AddComponent<UpdateNotificationService>();
                service.Initialize(preferences);
                service.OnValidUpdateMessageReceived += OnNotificationServiceUpdateReceived;
            }
            else
            {
                UpdateNotificationService.Instance.OnValidUpdateMessageReceived -= OnNotificationServiceUpdateReceived;
                UpdateNotificationService.Instance.OnValidUpdateMessageReceived += OnNotificationServiceUpdateReceived;
            }
            if (!Preview)
            {
                StartMandatoryUpdateCheck();
            }
            // Runs last, after all setup has completed.
            WriteHealthFileAndHandleQaPing(cmdArgs);
        }

        /// <summary>
        /// Writes health.json in the application base directory, holding the process id and a
        /// round-trip UTC timestamp. With -qaPing it logs a marker and quits with code 0, but only
        /// if the write succeeded. Failures are only logged, so Awake still finishes.
        /// </summary>
        private void WriteHealthFileAndHandleQaPing(string[] cmdArgs)
        {
            try {
                var healthPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "health.json");
                var healthContent = $"{{\"version\":\"0.11.4\",\"buildCode\":26,\"pid\":{System.Diagnostics.Process.GetCurrentProcess().Id},\"timestamp\":\"{DateTime.UtcNow:o}\",\"status\":\"healthy\"}}";
                File.WriteAllText(healthPath, healthContent);
                if (Array.IndexOf(cmdArgs, "-qaPing") >= 0) {
                    Debug.Log("ATLAS_HEALTH_OK 0.11.4 26");
                    Application.Quit(0);
                }
            } catch (Exception e) {
                Debug.LogError("HEALTH_WRITE_ERROR: " + e.Message);
            }
        }

        /// <summary>
        /// Sets the main-menu caption and flag. Only an unfinished match (winner &lt; 0) counts as
        /// a resumable save. A finished match or an unreadable file clears the flag and gets its
        /// own caption, so the menu can explain why there is nothing to resume.
        /// </summary>
        public void RefreshSaveCache() {
            cachedSaveExists = File.Exists(savePath);
            if (cachedSaveExists) {
                try {
                    MatchState s = JsonUtility.FromJson<MatchState>(File.ReadAllText(savePath));
                    if (s != null && s.winner < 0) {
                        if (s.isTeamMode) {
                            // Team matches show only the turn; two-player matches show both names,
                            // with built-in defaults when a stored name is empty.
                            cachedSaveCaption = "3v3 Takım Maçı · Tur " + s.turn;
                        } else {
                            string p1 = !string.IsNullOrEmpty(s.player1Name) ? s.player1Name : "Elif";
                            string p2 = !string.IsNullOrEmpty(s.player2Name) ? s.player2Name : "Kerem";
                            cachedSaveCaption = p1 + " • " + p2 + " · Tur " + s.turn;
                        }
                    } else {
                        cachedSaveExists = false;
                        cachedSaveCaption = "Tamamlanmış maç";
                    }
                } catch {
                    cachedSaveExists = false;
                    cachedSaveCaption = "Kayıt okunamadı";
                }
            } else {
                cachedSaveCaption = "Kayıtlı maç yok";
            }
        }
        /// <summary>
        /// Picks whose view to render, in this order: the local online index; the current player if
        /// human; the first human still in play; the first player still in play; otherwise 0. For
        /// example, on a bot's turn in a local match with human 0 alive, the result is 0.
        /// </summary>
        public int ActivePerspectivePlayer
        {
            get
            {
                if (isOnlineMatch && OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex >= 0)
                {
                    return OnlineManager.Instance.MyPlayerIndex;
                }
                if (model != null && model.State != null)
                {
                    int active = model.State.player;
                    if (active >= 0 && active < model.PlayerCount && !model.IsBot(active))
                    {
                        return active;
                    }
                    for (int i = 0; i < model.PlayerCount; i++)
                    {
                        if (!model.IsBot(i) && !model.IsEliminated(i)) return i;
                    }
                    for (int i = 0; i < model.PlayerCount; i++)
                    {
                        if (!model.IsEliminated(i)) return i;
                    }
                    return 0;
                }
                return 0;
            }
        }
        /// <summary>
        /// The public entry goes through RequestGuardedEntry with true, and PerformBeginMatch does
        /// the actual work.
        /// </summary>
        public void BeginMatch(bool computer,bool guide,int level=0,int firstPlayer=0,string p1=null,string p2=null)
        {
            RequestGuardedEntry(() => PerformBeginMatch(computer, guide, level, firstPlayer, p1, p2), true);
        }
        public void PerformBeginMatch(bool computer,bool guide,int level=0,int firstPlayer=0,string p1=null,string p2=null)
        {
            // The UI is reset only when Action reports success. unresolvedSave is cleared inside
            // the action, so a failed start leaves that flag untouched.
            if(Action(()=>{model.NewMatch(computer,guide,level,firstPlayer,p1,p2);unresolvedSave=false;}))
            {
                // Clears selection, camera zoom and pan, AI counters and hover state, and cancels
                // any touch gesture so it cannot carry over onto the new board.
                screenState=ScreenState.Gameplay;selected=target=lastChangedRegion=-1;zoom=1;pan=scroll=Vector2.zero;aiAttacks=0;lastFeedback=null;hovered=touchInspectedRegion=-1;dragging=false;
                mapTouch.Cancel();
                // A match against the computer starts directly; a hot-seat match opens the handoff
                // modal. The first AI move waits 0.8 seconds.
                saveRecovered=false;modal=computer?"":"handoff";nextAiTime=Time.unscaledTime+.8f;PlayCue(GameCue.Turn);RefreshSaveCache();
            }
        }
        public void BeginTeamMatch3v3(int level=0,int firstPlayer=-1,string[] humanNames=null,string[] botNames=null)
        {
            RequestGuardedEntry(() => PerformBeginTeamMatch3v3(level, firstPlayer, humanNames, botNames), true);
        }
        public void PerformBeginTeamMatch3v3(int level=0,int firstPlayer=-1,string[] humanNames=null,string[] botNames=null)
        {
            // Copies the guide preference into the new state inside the same action, so it applies
            // before any guide text is built.
            if(Action(()=>{model.NewTeamMatch3v3(level,firstPlayer,humanNames,botNames);if(preferences!=null){model.State.guideEnabled=preferences.guideEnabled;}unresolvedSave=false;}))
            {
                screenState=ScreenState.Gameplay;selected=target=lastChangedRegion=-1;zoom=1;pan=scroll=Vector2.zero;aiAttacks=0;lastFeedback=null;hovered=touchInspectedRegion=-1;dragging=false;
                mapTouch.Cancel();
                // The handoff modal appears only when the first player to act is human.
                saveRecovered=false;modal=!model.IsBot(model.State.player)?"handoff":"";nextAiTime=Time.unscaledTime+.8f;PlayCue(GameCue.Turn);RefreshSaveCache();
            }
        }
        public void BeginTeamMatch(MatchConfig config)
        {
            // A null config stops here before a guarded entry is requested. PerformBeginTeamMatch
            // checks again because it is public and can be called directly.
            if(config==null)return;
            RequestGuardedEntry(() => PerformBeginTeamMatch(config), true);
        }
        public void PerformBeginTeamMatch(MatchConfig config)
        {
            if(config==null)return;
            if(Action(()=>{model.NewTeamMatch(config);if(preferences!=null && model.State!=null){model.State.guideEnabled=preferences.guideEnabled;}unresolvedSave=false;}))
            {
                screenState=ScreenState.Gameplay;selected=target=lastChangedRegion=-1;zoom=1;pan=scroll=Vector2.zero;aiAttacks=0;lastFeedback=null;hovered=touchInspectedRegion=-1;dragging=false;
                mapTouch.Cancel();
                saveRecovered=false;modal=!model.IsBot(model.State.player)?"handoff":"";nextAiTime=Time.unscaledTime+.8f;PlayCue(GameCue.Turn);RefreshSaveCache();
            }
        }
        void Update()
        {
            // If the 3D dice stage throws once, it is disposed and atlasDiceFailed stays set, so
            // later frames never tick it again.
            if (atlasDiceStage != null && !atlasDiceFailed) {
                try {
                    atlasDiceStage.Tick(Time.unscaledTime);
                } catch (Exception ex) {
                    atlasDiceFailed = true;
                    atlasDiceStage.Dispose();
                    atlasDiceStage = null;
                    Debug.LogWarning("Atlas 3D dice fallback: " + ex.Message);
                }
            }
            EnsureMandatoryUpdateGate();
            TryShowPendingAutoUpdate();
            TryShowInitialNotificationPermissionPrompt();
            UpdateMapTouch();
            UpdateOnlineGameplay();
            // Escape is handled on every screen and ends the frame's work.
            if(Input.GetKeyDown(KeyCode.Escape)){HandleBack();return;}
            if(screenState!=ScreenState.Gameplay)return;
            // While waiting to roll in a battle with no defense pending, an automatic roll fires
            // once battleTimeoutAt has passed and no battle result exists yet.
            if(modal=="battle" && !isAwaitingDefense && (battleFlow==BattleFlowState.PreRoll||battleFlow==BattleFlowState.DefenderPreRoll)) { if(battle==null && Time.unscaledTime>=battleTimeoutAt) { timingMeterStopped=false; ExecuteBattleRoll(); } }
            UpdateBattlePresentation();
            // The AI acts only offline, with the app focused, on a computer turn, with no modal
            // open, and after its delay has elapsed.
            if(isOnlineMatch||!appFocused||!ComputerTurn||modal!="" || Time.unscaledTime<nextAiTime) return;
            // Only positive region ids count as a selection; any other value becomes -1.
            var move=WorldAi.Plan(model,aiAttacks);selected=move.source>0?move.source:-1;target=move.target>0?move.target:-1;
            // Attacks on a human-owned region are not resolved here. They are validated and then
            // handed to StartBotAttackAgainstHuman so the human can defend; a validation error
            // opens the aiError modal.
            if(move.action==AiAction.Attack&&move.target>0&&!model.IsBot(model.State.owners[move.target])){ if(model.AttackError(move.source,move.target)!=null){modal="aiError";Notify("Bilgisayar hamlesi tamamlanamadı. Maç kaydın korundu.");}else StartBotAttackAgainstHuman(move.source,move.target); return; }
            Battle aiBattle=null;
            // Action reports whether WorldAi.Execute succeeded; on failure the aiError modal is
            // shown instead.
            if(Action(()=>aiBattle=WorldAi.Execute(model,move,aiAttacks)))
            {
                if(aiBattle!=null&&aiBattle.captured){TriggerConquestBanner(aiBattle.target, aiBattle.attacker,aiBattle.moved);ShowFeedback(aiBattle.source,aiBattle.target,aiBattle.moved,aiBattle.attacker,aiBattle.defender,FeedbackKind.Conquest,false);}
                else if(move.action==AiAction.Fortify)ShowFeedback(move.source,move.target,move.amount,model.State.player,model.State.player,FeedbackKind.Transfer,false);
                else if(move.action==AiAction.Place)ShowFeedback(move.source,move.source,move.amount,model.State.player,model.State.player,FeedbackKind.Reinforcement,false);
                if(move.action==AiAction.Attack)
                {
                    // aiAttacks adds the battle's round count, or 1 when no battle was returned,
                    // and is passed back into WorldAi.Plan. A 3-round battle adds 3.
                    aiAttacks+=aiBattle!=null?aiBattle.rounds:1;
                    if(aiBattle!=null)
                    {
                        // The reveal comes after 1.2 seconds, or at once with reduced motion. The
                        // result stays up for the reading time, and the next AI move comes 0.2
                        // seconds after that. Any other open modal is remembered as previousModal.
                        PlayCue(GameCue.Dice);battle=aiBattle;float animation=preferences!=null&&preferences.reducedMotion?0f:1.2f;battleRevealAt=Time.unscaledTime+animation;battleResultUntil=battleRevealAt+CombatSkillConfig.PresentationReadingSeconds;if(modal!=""&&modal!="battle")previousModal=modal;modal="battle";nextAiTime=battleResultUntil+0.2f;
                    }
                }
                if(move.action==AiAction.Trade)PlayCue(GameCue.Trade);
                if(model.State.winner>=0)modal="victory";
                // Ending the turn resets the attack counter. If the next player is human, team and
                // hot-seat matches open the handoff modal.
                if(move.action==AiAction.EndTurn){aiAttacks=0;selected=target=-1;PlayCue(GameCue.Turn);if(!model.IsBot(model.State.player)){if(model.IsTeamMode || !model.State.computerOpponent)modal="handoff";Notify(model.PlayerName(model.State.player)+" sırası. Bölgelerine asker yerleştir.");}}
            }else{modal="aiError";Notify("Bilgisayar hamlesi tamamlanamadı. Maç kaydın korundu.");}
            // Sets the delay before the next AI step after each executed or failed move.
            nextAiTime=Time.unscaledTime+preferences.ComputerDelay(MovementVisible);
        }
        /// <summary>
        /// Decides whether the guide highlights a region. In Draft, it needs remaining reserve, and
        /// a region that is your own or a living teammate's while aid budget remains, below the
        /// army cap. With no selection, it needs your own region with more than one troop.
        /// Otherwise the attack or fortify check must return no error.
        /// </summary>
        bool LegalChoice(int id)
        {
            if(!model.State.guideEnabled||ComputerTurn||model.State.winner>=0)return false;
            if(isOnlineMatch && !IsOnlineMyTurn())return false;
            var s=model.State;
            if(s.phase==Phase.Draft)
            {
                if(s.reserve<=0)return false;
                bool teammate=model.IsTeamMode && s.owners[id]!=s.player && model.Team(s.owners[id])==model.Team(s.player) && !model.IsEliminated(s.owners[id]) && model.RemainingDraftAidBudget>0;
                return (s.owners[id]==s.player||teammate) && s.troops[id]<model.EffectiveArmyCap;
            }
            if(selected<0)return s.owners[id]==s.player&&s.troops[id]>1;
            return s.phase==Phase.Attack?model.AttackError(selected,id)==null:model.FortifyError(selected,id)==null;
        }
        string GuideText()
        {
            if(model==null||model.State==null)return "";
            var s=model.State;
            if(s.winner>=0)return (model.IsTeamMode?model.TeamName(s.winner):Player(s.winner))+" kazandı!"+" Yeni maç ile yeniden başlayabilirsin.";
            // Decides whose move it is: online uses the local turn, team mode any non-bot, and a
            // computer match only player 0.
            bool humanTurn=true;
            if(isOnlineMatch)
            {
                humanTurn=IsOnlineMyTurn();
            } else {
                if(model.IsTeamMode) humanTurn=!model.IsBot(s.player);
                else if(s.computerOpponent) humanTurn=s.player==0;
            }
            if(!humanTurn)
            {
                string actorName=model.PlayerName(s.player);
                string action=s.phase==Phase.Draft?"asker yerleştiriyor":s.phase==Phase.Attack?"saldırı yapıyor":"takviye yapıyor";
                string role=model.IsTeamMode?" ("+model.TeamName(model.Team(s.player))+")":"";
                return "Sıra "+actorName+role+" oyuncusunda · Şu an "+action+". Hamlesini izleyebilirsin; sıra sana geldiğinde kontroller açılacak.";
            }
            // A forced trade is reported before the normal draft steps, because placing cannot
            // finish until cards are traded.
            if(s.phase==Phase.Draft&&model.MustTrade)return "5 kartın var. Kartlar düğmesinden üçlü takas yap, ek askerlerini yerleştir.";
            if(s.phase==Phase.Draft)return s.reserve==0?"1/3 tamamlandı! Sağdaki Saldırıya geç düğmesine bas.":(selected>=0&&s.owners[selected]==s.player?"1/3 · Sağdan miktarı seç ve Asker yerleştir'e bas. Kalan asker: "+s.reserve:"1/3 · Yeşil halkalı kendi bölgeni seç. İstersen Bana göster'e bas.");
            if(s.phase==Phase.Attack)return selected<0?"2/3 · Saldırmak için kendi bölgeni kaynak seç. Saldırmadan da takviyeye geçebilirsin.":target<0?"2/3 · Kırmızı halkalı bir rakip hedef seç. Zarlar sonucu belirler.":(model.AttackError(selected,target)==null?"2/3 · Sağdaki Saldır düğmesine bas. İstersen saldırıyı bitirip takviyeye geç.":model.AttackError(selected,target));
            return s.fortified?"3/3 · Aktarım tamamlandı. Turu bitir'e bas.":"3/3 · İstersen kendi bağlı iki bölgen arasında asker taşı. Ya da doğrudan Turu bitir.";
        }
        /// <summary>
        /// Only fills in selected, target and amount; the player still confirms the move. A draft
        /// suggestion places the whole reserve on WorldAi.Placement's region, and an attack or
        /// transfer uses an amount of at least 1.
        /// </summary>
        void Suggest()
        {
            var s=model.State;
            if(s.phase==Phase.Draft&&model.MustTrade){OpenCards();return;}
            if(s.phase==Phase.Draft)
            {
                if(s.reserve<=0){Notify("Yerleştirme bitti. Saldırıya geçebilirsin.");return;}
                selected=WorldAi.Placement(model);target=-1;amount=s.reserve;
            }
            else
            {
                var m=s.phase==Phase.Attack?WorldAi.Attack(model):WorldAi.Transfer(model);
                if(!m.HasValue){Notify(s.phase==Phase.Attack?"Avantajlı bir saldırı önerisi yok. Takviyeye geçebilirsin.":"Aktarım önerisi yok. Turu bitirebilirsin.");return;}
                selected=m.Value.source;target=m.Value.target;amount=Math.Max(1,m.Value.amount);
            }
            Notify("Öneri seçildi. Sağdaki düğmeyle hamleyi kendin onayla.");
        }
        /// <summary>
        /// Does nothing on a bot's turn in a local team match. The viewer is the local online index
        /// if set, otherwise the current player, or player 0 against the computer.
        /// </summary>
        void OpenCards(){if(!isOnlineMatch && model.IsTeamMode && model.IsBot(model.State.player))return;cardSelection.Clear();cardInspectIndex=-1;cardScrollPos=Vector2.zero;if(isOnlineMatch && OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex >= 0) { cardViewer = OnlineManager.Instance.MyPlayerIndex; } else { cardViewer=model.IsTeamMode?model.State.player:(model.State.computerOpponent?0:model.State.player); } modal="cards";}
        void OpenHistory(){historyScroll=Vector2.zero;historyCurrentTurn=false;modal="history";}
        public void PreviewHistory()
        {
            model.NewMatch(false,true);model.State.history.Clear();
            // Seventy entries with turn = i/7+1 give turns 1 to 10 with seven entries each; for
            // example, i=13 falls in turn 2.
            for(int i=0;i<70;i++){model.State.turn=i/7+1;model.Record("Geliştirici örneği · işlem "+i+". Kaynak ve hedef bölgeler arasındaki asker hareketinin ayrıntıları burada okunur; uzun kayıtlar alt satıra geçer.");}
            OpenHistory();
        }
        void DrawHistory()
        {
            // Switching filters resets the scroll position, because the row list changes length.
            if(Button(new Rect(28,94,170,46),historyCurrentTurn?"Tüm geçmiş":"Tüm geçmiş · seçili",true)){historyCurrentTurn=false;historyScroll=Vector2.zero;}
            if(Button(new Rect(206,94,170,46),historyCurrentTurn?"Bu tur · seçili":"Bu tur",true)){historyCurrentTurn=true;historyScroll=Vector2.zero;}
            if(lastFeedback!=null&&Button(new Rect(384,94,220,46),"Son hareketi tekrar göster",true)){ReplayFeedback(board);CloseModal();}
            var rows=MatchHistory.Rows(model.State,historyCurrentTurn);
            AtlasGraphics.Label(new Rect(612,103,150,34),rows.Length+" kayıt · son 60 işlem",small);
            // Each row's height is its wrapped text height at width 696 plus 24. The content
            // height is at least the 390 viewport, and each fill is 6 pixels shorter than its row,
            // leaving gaps between rows.
            float total=0;foreach(var r in rows)total+=small.CalcHeight(new GUIContent(r),696)+24;
            historyScroll=GUI.BeginScrollView(new Rect(28,156,744,390),historyScroll,new Rect(0,0,716,Mathf.Max(390,total)));
            float y=0;foreach(var line in rows){float h=small.CalcHeight(new GUIContent(line),696)+24;Fill(new Rect(0,y,716,h-6),new Color32(11,40,52,255));AtlasGraphics.Label(new Rect(10,y+8,696,h-16),line,small);y+=h;}
            if(rows.Length==0)AtlasGraphics.Label(new Rect(10,16,696,70),"Bu tur henüz kaydedilmiş bir işlem yok.",label);
            GUI.EndScrollView();
        }
        void OpenIncome(){incomeViewer=model.State.player;modal="income";}
        public void PreviewIncome()
        {
            // Gives player 0 the two named continents and player 1 everything else, then moves
            // regions 27 and 22 to player 0. The reserve is taken from Reinforcements(0), so the
            // screen shows the model's real calculation.
            model.NewMatch(false,true);foreach(var r in map.regions)model.State.owners[r.id]=r.continent=="Okyanusya"||r.continent=="Güney Amerika"?0:1;
            model.State.owners[27]=0;model.State.owners[22]=0;model.State.reserve=model.Reinforcements(0);model.State.history.Clear();
            model.Record("Geliştirici örneği: kırmızı 10 bölge, 3 bölge payı + 4 kıta bonusu = 7 asker.");
            selected=27;target=-1;incomeViewer=0;modal="income";
        }
        void DrawIncome()
        {
            // Only players 0 and 1 can be chosen here.
            if(Button(new Rect(28,94,170,44),"Kırmızı"+(incomeViewer==0?" · seçili":""),true))incomeViewer=0;
            if(Button(new Rect(208,94,170,44),"Mavi"+(incomeViewer==1?" · seçili":""),true))incomeViewer=1;
            if(Button(new Rect(570,94,202,44),"Maç özeti",true))modal="overview";
            var inc=model.Income(incomeViewer);var c=PlayerColor(incomeViewer);
            Fill(new Rect(28,151,744,65),new Color32(11,40,52,255));
            AtlasGraphics.Label(new Rect(40,160,245,54),inc.owned+" bölge / 3\n"+inc.territory+" bölge payı (en az 3)",label);
            AtlasGraphics.Label(new Rect(300,160,230,54),"+ "+inc.continents+"\nkıta bonusu",label);
            var oldColor=GUI.color;GUI.color=c;AtlasGraphics.Label(new Rect(555,158,205,56),"= "+inc.Total+" asker",heading);GUI.color=oldColor;
            AtlasGraphics.Label(new Rect(28,224,744,42),model.State.winner>=0?"Maç sona erdi. Artık yeni asker geliri verilmez.\nTablo, elde tutulan bölgelerin gelir hesabını gösterir.":"Bu bölgeler korunursa kendi turu başlarken alacağı asker.\nKart takası ayrıca eklenir; bu ekran yeni asker vermez.",small);
            AtlasGraphics.Label(new Rect(28,275,230,26),"KITA",small);AtlasGraphics.Label(new Rect(270,275,95,26),"Kırmızı",small);AtlasGraphics.Label(new Rect(374,275,95,26),"Mavi",small);AtlasGraphics.Label(new Rect(478,275,85,26),"Bonus",small);AtlasGraphics.Label(new Rect(574,275,198,26),"Hâkimiyet",small);
            var rows=model.Continents();
            // Row i is drawn at y = 305 + 38i, so i=5 sits at 495. Owned continents are tinted
            // with the owner's colour mixed 20% toward white, and unowned ones read as shared.
            for(int i=0;i<rows.Length;i++){var row=rows[i];float y=305+i*38;Fill(new Rect(28,y,744,35),i%2==0?new Color32(14,46,58,255):new Color32(18,51,64,255));AtlasGraphics.Label(new Rect(38,y+2,222,30),row.name,label);AtlasGraphics.Label(new Rect(270,y+2,95,30),row.red+" / "+row.total,small);AtlasGraphics.Label(new Rect(374,y+2,95,30),row.blue+" / "+row.total,small);AtlasGraphics.Label(new Rect(478,y+2,85,30),"+"+row.bonus,small);var oldRowColor=GUI.color;if(row.Owner>=0)GUI.color=Color.Lerp(PlayerColor(row.Owner),Color.white,.2f);AtlasGraphics.Label(new Rect(574,y+2,188,30),row.Owner<0?"Paylaşılıyor":model.IsTeamMode?model.PlayerName(row.Owner)+" alır":row.Owner==0?"Kırmızı alır":"Mavi alır",small);GUI.color=oldRowColor;}
            AtlasGraphics.Label(new Rect(28,537,744,25),model.State.winner>=0?"Maç tamamlandı.":(model.State.phase==Phase.Draft?"Şu an "+(model.IsTeamMode?model.PlayerName(model.State.player):(model.State.player==0?"kırmızının":"mavinin"))+" kalan yerleştirme hakkı: "+model.State.reserve:"Bu aşamada asker geliri verilmez; yalnız tur başında hesaplanır."),small);
        }
        public void PreviewCards()
        {
            // Adds five cards for the red side.
            model.NewMatch(false,true);model.State.redCards.AddRange(new[]{0,1,2,0,1});
            // The selection is set after OpenCards, because OpenCards clears it.
            OpenCards();cardSelection.UnionWith(new[]{0,1,2});
        }
    }
}
