/*
 * Plays online matches with the host in-process and the other players as separate game processes.
 * The host is driven by clicks on a GameSession, and each client is fed text commands on stdin and
 * read back from its "screen" dumps. HostRoom, built on OpenOnlineForm and ChooseLan, opens a
 * room; Join and StartWithClient bring a client process into it. HostPlaces and HostAttacks make
 * moves whose history lines are then awaited on the client. Player.ShowsLine keeps the host
 * running while it polls a client, so both sides progress. The -qaOnline* tests instead start the
 * game's own QA modes as parallel processes and read their log files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BraleMex.Online;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests;

/// <summary>
/// Online play between two running games on this machine (and the game's -qaOnline* QA flags).
/// The host is the game in-process on the player loop; the other players are
/// DunyaKlasik.exe processes under Mono driven by typed commands on their standard input, or the
/// game's own QA host and client processes. Rooms are LAN rooms on a free loopback port, or
/// session rooms found through the session stand-in's registry.
/// </summary>
public class OnlineTests : IDisposable
{
    static readonly string PlayerExe = Path.Combine(Install.GameDir, "DunyaKlasik.exe");

    readonly string root = Path.Combine(Path.GetTempPath(), "bralemex-online-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every started player is kept here so Dispose kills it even when an assertion fails halfway.
    /// </summary>
    readonly List<Player> players = new List<Player>();
    /// <summary>
    /// This stays null until OpenOnlineForm creates it, hence the ?. in Dispose.
    /// </summary>
    GameSession game;

    public OnlineTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        foreach (Player p in players) p.Dispose();
        game?.Dispose();
        ManifestServer.Use(false);
        // Environment variables some tests set on this process are cleared so they don't reach
        // later tests.
        Environment.SetEnvironmentVariable("DUNYAKLASIK_CLOUD_PROJECT_ID", null);
        Environment.SetEnvironmentVariable("DUNYAKLASIK_LAN_HOST", null);
        Install.Delete(root);
    }

    // ---- the in-process host ----

    WorldGame World => game.World;
    /// <summary>
    /// This is null until the online manager exists; HostRoom and the form test check for that.
    /// </summary>
    OnlineManager Om => OnlineManager.Instance;

    /// <summary>
    /// game.Do is expected to answer "" for a click that worked; any other answer fails the test
    /// with that text.
    /// </summary>
    void Click(string text) => Assert.Equal("", game.Do("click " + text));

    // Opens the connection form from the main menu once the update check has cleared the build.
    void OpenOnlineForm()
    {
        game = new GameSession(Path.Combine(root, "host"));
        game.WaitForMenu();
        Click("Oyna");
        game.Until(() => World.showPlayOptions);
        Click("Arkadaşlarınla çevrimiçi");
        game.Until(() => game.Screen.Contains("TAKIMINI TOPLA"));
    }

    // A free loopback port from 7100-7999 (see ChooseLan).
    static int FreeLanPort()
    {
        var random = new Random();
        while (true)
        {
            // random.Next(900) gives 0 to 899, so ports run from 7100 to 7999 and always start
            // with 7, which ChooseLan depends on.
            int port = 7100 + random.Next(900);
            // Starting and stopping a loopback listener shows the port is free right now; a
            // SocketException means it is taken, and another one is drawn.
            try { var probe = new TcpListener(IPAddress.Loopback, port); probe.Start(); probe.Stop(); return port; }
            catch (SocketException) { }
        }
    }

    // The port field of "Gelişmiş bağlantı" is rebuilt from the port each frame: three backspaces
    // from 7777 leave "7", and the port's other digits are typed on from there.
    void ChooseLan(int port)
    {
        Click("Gelişmiş bağlantı");
        Click("Yerel Ağ (LAN)");
        // Finds the 140x36 field in the screen dump by its coordinates and taps inside it.
        game.TapInside(@"TextField \((\d+),(\d+) 140x36\)", 10);
        for (int i = 0; i < 3; i++) game.Do("key Backspace");
        // For example, port 7345 types "345" after the "7" left by the backspaces.
        game.Do("type " + port.ToString().Substring(1));
        Click("Tamam");
    }

    // The host's room: by default a 2v2 of two humans and two bots, team A (the host's player 0) first.
    string HostRoom(int lanPort = 0, string preset = null, string first = "Takım A")
    {
        OpenOnlineForm();
        // With port 0 the LAN option isn't picked; the session room test relies on that.
        if (lanPort > 0) ChooseLan(lanPort);
        Click("ODAYI OLUŞTUR");
        game.Until(() => World.screenState == ScreenState.Setup);
        if (preset != null) Click(preset);
        while (!game.Screen.Contains("\"İlk Hamle: " + first + "\"")) Click("İlk Hamle");
        // This second click, made on the setup screen, opens the room.
        Click("ODAYI OLUŞTUR");
        // Waits until this game hosts an existing lobby and shows the waiting room.
        game.Until(() => Om != null && Om.IsHost && Om.CurrentLobby != null && game.Screen.Contains("BEKLEME ODASI"));
        return Om.RoomCode;
    }

    /// <summary>
    /// First throws when no human slot has that index.
    /// </summary>
    OnlinePlayerSlotInfo Seat(int slot) => Om.CurrentLobby.humanSlots.First(s => s.slotIndex == slot);

    // The last line of the match history, under "SON HAMLE".
    string LastMove
    {
        get
        {
            string[] lines = game.Screen.Split('\n');
            // Finds the heading's line; an index of -1 (no heading) gives "" below.
            int at = Array.FindIndex(lines, l => l.Contains("\"SON HAMLE\""));
            // Takes the first Label line after the heading and returns its quoted text; the greedy
            // group runs to the last quote on that line.
            return at < 0 ? "" : Regex.Match(lines.Skip(at + 1).First(l => l.StartsWith("Label")), "\"(.*)\"").Groups[1].Value;
        }
    }

    // The host places its whole reserve on one of its regions that borders an enemy: the move,
    // which the host's history shows as its last line.
    Region HostPlaces()
    {
        MatchState s = World.Model.State;
        // Picks the first region of seat 0 with a neighbour on another team; comparing teams keeps
        // allied neighbours from counting.
        Region from = World.Model.Map.regions.First(r => s.owners[r.id] == 0 && r.neighbors.Any(n => World.Model.Team(s.owners[n]) != World.Model.Team(0)));
        game.TapRegion(from.id);
        Click("Tümü");
        Click("ASKER YERLEŞTİR");
        // s is the state object read at the start; the wait ends when its reserve is spent and the
        // host's revision counter has reached 2.
        game.Until(() => s.reserve == 0 && Om.CurrentRevision == 2);
        return from;
    }

    // Then it attacks a neighbouring enemy from there: the battle.
    Region HostAttacks(Region from)
    {
        MatchState s = World.Model.State;
        // HostPlaces chose from because it has such a neighbour, so First finds one when called on
        // that result.
        Region to = World.Model.Map.regions.First(r => from.neighbors.Contains(r.id) && World.Model.Team(s.owners[r.id]) != World.Model.Team(0));
        Click("SALDIRIYA GEÇ");
        game.Until(() => s.phase == Phase.Attack);
        game.TapRegion(from.id);
        game.TapRegion(to.id);
        Click("ZAR AT");
        // The history line with "from → to" shows that the dice were thrown.
        game.Until(() => LastMove.Contains(from.name + " → " + to.name));
        return to;
    }

    // ---- players in other processes ----

    Player Start(string name, bool session = false)
    {
        // Every player process is pointed at the manifest server; session players also get the
        // cloud project setting.
        var env = new Dictionary<string, string> { ["DUNYAKLASIK_UPDATE_HOST"] = ManifestServer.BaseUrl };
        if (session) env["DUNYAKLASIK_CLOUD_PROJECT_ID"] = "bralemex-tests";
        // The profile folder is named after the player, so starting the same name again reuses it.
        var player = new Player(Path.Combine(root, name), env);
        players.Add(player);
        return player;
    }

    // A player that opens the connection form, names itself and joins the room by its code (the
    // name field is at (112,290), the code field at (112,482) on the 1600x900 screen).
    Player Join(string name, string code, bool lan, bool session = false, Player player = null)
    {
        // A player passed in is reused, so the same process can join again.
        player ??= Start(name, session);
        player.When("\"Oyna\"", "click Oyna");
        player.When("\"Arkadaşlarınla çevrimiçi\"", "click Arkadaşlarınla çevrimiçi");
        // The tap lands 10 px inside the name field, and four backspaces clear the default name
        // "Elif" before the new one is typed.
        player.When("\"Koda katıl\"", "tap 122 300", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "type " + name, "click Koda katıl");
        if (lan) player.When("\"ODAYA KATIL\"", "click Gelişmiş bağlantı", "click Yerel Ağ (LAN)", "click Tamam");
        // Sixteen backspaces empty the code field before the code is typed and the join is
        // clicked.
        player.When("\"ODAYA KATIL\"", new[] { "tap 122 492" }.Concat(Enumerable.Repeat("key Backspace", 16)).Concat(new[] { "type " + code, "click ODAYA KATIL" }).ToArray());
        return player;
    }

    // A client ("Can") joins the room by its code and says it is ready; the host starts the match.
    Player StartWithClient(string code, bool lan, bool session = false)
    {
        Player client = Join("Can", code, lan, session);
        // The client is expected in seat 1, with the host holding seat 0.
        game.Until(() => Seat(1).isConnected && Seat(1).playerName == "Can");
        client.When("\"HAZIRIM\"", "click HAZIRIM");
        // Waits for HostCanStartMatch to agree once the client is ready.
        game.Until(() => Om.HostCanStartMatch());
        Click("MAÇI BAŞLAT");
        game.Until(() => Om.MatchStarted && World.screenState == ScreenState.Gameplay);
        return client;
    }

    /// <summary>A DunyaKlasik.exe process (its own -profile) fed typed commands; its output is kept.</summary>
    sealed class Player : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// This buffer is filled from two async event threads, so every access takes the lock.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();

        public Player(string profile, Dictionary<string, string> env)
        {
            Directory.CreateDirectory(profile);
            var psi = Install.StartInfo(PlayerExe, ["-profile", profile]);
            foreach (var pair in env) psi.Environment[pair.Key] = pair.Value;
            process = Process.Start(psi);
            // Both streams go into one buffer in arrival order; a null Data marks the end of a
            // stream and is skipped.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Do(params string[] commands)
        {
            foreach (string c in commands) process.StandardInput.WriteLine(c);
            // Flushing makes the process get the commands at once rather than when the buffer
            // fills.
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Asks for the screen until a line ends with the text (an enabled control when the text
        /// is a quoted caption, unless disabled ones count too), pumping the in-process host meanwhile.
        /// </summary>
        public bool Shows(string lineEnd, bool orDisabled = false) =>
            ShowsLine(l => l.EndsWith(lineEnd) || orDisabled && l.EndsWith(lineEnd + " [disabled]"));

        public bool ShowsLine(Func<string, bool> match)
        {
            // Only output written after this call counts, so a screen dump that matched earlier
            // won't satisfy a new wait.
            int from = Output.Length;
            float next = 0f;
            // PlayerHost.RunUntil gets 20f as its limit and keeps the in-process host running
            // while this check is polled; its result is returned.
            return PlayerHost.RunUntil(() =>
            {
                // next starts at 0, so the first poll asks for the screen at once; later requests
                // follow every 0.4 s of real time.
                if (Time.realtimeSinceStartup >= next) { Do("screen"); next = Time.realtimeSinceStartup + 0.4f; }
                // TrimEnd drops the \r that Windows-style line ends leave after splitting on \n.
                return Output.Substring(from).Split('\n').Any(l => match(l.TrimEnd()));
            }, 20f);
        }

        // Sends the commands once the screen shows the line.
        public void When(string lineEnd, params string[] commands)
        {
            // On failure, the whole output so far goes into the message.
            Assert.True(Shows(lineEnd), "no " + lineEnd + " on the player's screen:\n" + Output);
            Do(commands);
        }

        public void Kill()
        {
            // Kill(true) also ends child processes; the InvalidOperationException is swallowed so
            // a second Kill, such as Dispose after an explicit Kill, doesn't fail.
            try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { }
        }

        public void Dispose() { Kill(); process.Dispose(); }
    }

    // ---- the jobs ----

    [Fact]
    public void LanRoom_ClientJoinsByCode_BothReady_HostStarts_MoveAndBattleReachTheClient()
    {
        int port = FreeLanPort();
        string code = HostRoom(port);
        // The LAN room code is "RK" followed by the port, for example "RK7345" for port 7345.
        Assert.Equal("RK" + port, code);

        Player client = StartWithClient(code, lan: true);
        Assert.True(client.Shows("\"Tur 1 · Elif\""));

        Region from = HostPlaces();
        string move = LastMove;
        // A placement's history line reads "Tur <n> · <region>: +".
        Assert.StartsWith("Tur 1 · " + from.name + ": +", move);
        Assert.True(client.Shows("\"" + move + "\""), client.Output);

        Region to = HostAttacks(from);
        // orDisabled is set because the client may show this caption as a disabled control.
        Assert.True(client.Shows("\"" + LastMove + "\"", orDisabled: true), client.Output);
        // The battle caption has two spaces around the arrow, unlike the history line.
        Assert.True(client.Shows("\"" + from.name + "  →  " + to.name + "\""));
    }

    [Fact]
    public void Reconnect_ClientStoppedAndStartedAgainWithin60s_ResumesFromMainMenuIntoItsSeat()
    {
        string code = HostRoom(FreeLanPort());
        Player client = StartWithClient(code, lan: true);
        Assert.True(client.Shows("\"Tur 1 · Elif\""));

        client.Kill();
        // The host must notice the lost connection before the process is started again.
        game.Until(() => !Seat(1).isConnected);
        Assert.Contains("Can bağlantısı koptu!", game.Screen);

        // The same name gives the new process the same profile folder as the killed one.
        Player again = Start("Can");
        again.When("\"Çevrimiçi maçına dön\"", "click Çevrimiçi maçına dön");
        // Reconnected means seat 1 is connected again and no disconnect is pending on the host.
        game.Until(() => Seat(1).isConnected && Om.ActiveDisconnect == null);
        Assert.True(again.Shows("\"Tur 1 · Elif\""));
        Assert.DoesNotContain("bağlantısı koptu", game.Screen);
    }

    [Fact]
    public void SessionRoom_WithCloudProjectSetting_ClientJoinsBySixCharacterCode_AndSeesTheMove()
    {
        // The setting goes on this process, where the host runs; HostRoom is then called without a
        // LAN port.
        Environment.SetEnvironmentVariable("DUNYAKLASIK_CLOUD_PROJECT_ID", "bralemex-tests");
        string code = HostRoom();
        Assert.Matches("^[A-Z0-9]{6}$", code);
        Assert.True(Om.IsRelaySession);

        Player client = StartWithClient(code, lan: false, session: true);
        HostAttacks(HostPlaces());
        Assert.True(client.Shows("\"" + LastMove + "\"", orDisabled: true), client.Output);
    }

    [Fact]
    public void Bots_HostRunsTheBotsTurn_TheHumanDefends_ThenItIsTheHostsTurn()
    {
        // A 1v1 preset with team B moving first, so the bot's turn comes before the host's.
        HostRoom(FreeLanPort(), "1v1", "Takım B");
        // Short bot delays keep the bot's turn quick.
        Om.BotTurnStepDelay = Om.BotTurnBattleDelay = 0.05f;
        Click("MAÇI BAŞLAT");
        game.Until(() => Om.MatchStarted && World.Model.State.player == 1);

        int defended = 0;
        // Each pass waits for the bot to finish or to attack the host; at most 40 defence throws
        // are made, so the loop is bounded.
        while (World.Model.State.player == 1 && defended < 40)
        {
            game.RunUntil(() => World.Model.State.player != 1 || game.Screen.Contains("\"Savunma zarını at\""), 20f);
            if (game.Screen.Contains("\"Savunma zarını at\"")) { Click("Savunma zarını at"); defended++; }
        }

        MatchState s = World.Model.State;
        Assert.Equal(0, s.player);
        Assert.Equal(Phase.Draft, s.phase);
        Assert.Contains("Tur 2 · Bot Alfa · Turunu tamamladı.", s.history);
        // The bot's first turn must include a placement line.
        Assert.Contains(s.history, h => h.StartsWith("Tur 1 · Bot Alfa · ") && h.EndsWith("yerleştirdi."));
        Assert.Contains("SIRA SENDE!", game.Screen);
    }

    [Fact]
    public void ConnectionForm_RefusesEmptyName_EmptyShortOrNonAlphanumericCodes_AndSessionRoomWithoutCloudProject()
    {
        OpenOnlineForm();
        // The returned tap command is kept so the test can get back into the name field later.
        string tapName = game.TapInside(@"TextField \((\d+),(\d+) 592x60\) ""Elif""", 10).Tap;
        // Four backspaces erase "Elif" and leave the name empty.
        for (int i = 0; i < 4; i++) game.Do("key Backspace");
        Click("ODAYI OLUŞTUR");
        // The empty name keeps the form open and shows its error.
        Assert.Equal(ScreenState.OnlineLobby, World.screenState);
        Assert.Contains("\"Oyuncu adını yaz.\"", game.Screen);
        game.Do(tapName);
        game.Do("type Elif");

        Click("Koda katıl");
        Click("ODAYA KATIL");
        Assert.Contains("\"Arkadaşının paylaştığı kodu yaz.\"", game.Screen);
        (Match code, string tapCode) = game.TapInside(@"TextField \((\d+),(\d+) 456x64\)", 10);
        // "ab 12" shows up as "AB12": letters are uppercased and the space is dropped, giving 4 of
        // the 6 characters.
        game.Do("type ab 12");
        Click("ODAYA KATIL");
        Assert.Contains("TextField (" + code.Groups[1].Value + "," + code.Groups[2].Value + " 456x64) \"AB12\"", game.Screen);
        Assert.Contains("\"Oda kodu 6 karakter olmalıdır (4/6).\"", game.Screen);
        game.Do(tapCode);
        // Adding # and - makes the code's characters invalid, which brings a different error from
        // the length one.
        game.Do("type #-");
        Click("ODAYA KATIL");
        game.Until(() => game.Screen.Contains("\"Girilen oda kodu geçersiz: Kod yalnızca harf ve rakamlardan oluşmalıdır.\""));
        // A refused code must not have opened a connection.
        Assert.True(Om == null || !Om.IsConnected);

        // A session room needs the cloud project setting.
        Click("Kapat");
        // The test sets no cloud project setting, so creating a session room must fail.
        Click("Oda kur");
        Click("ODAYI OLUŞTUR");
        Click("ODAYI OLUŞTUR");
        game.Until(() => game.Screen.Contains("\"Bulut sunucusuna erişilemedi: Unity Cloud Proje Kimliği tanımlanmamış."));
        Assert.False(Om.IsConnected);
    }

    [Fact]
    public void HostAnswers_ProtocolMismatch_RoomFull_AndMatchInProgress()
    {
        int port = FreeLanPort();
        HostRoom(port);
        var answers = new List<string>();

        // Clients that speak the game's join protocol over the Netcode stand-in, as another build would.
        NetworkManager Client(int protocolVersion, string name)
        {
            // Each test client is its own GameObject, with a NetworkManager and a transport
            // pointed at the host's loopback port.
            var go = new GameObject("TestClient_" + name);
            NetworkManager manager = go.AddComponent<NetworkManager>();
            UnityTransport transport = go.AddComponent<UnityTransport>();
            manager.NetworkConfig = new NetworkConfig { NetworkTransport = transport };
            transport.SetConnectionData("127.0.0.1", (ushort)port);
            // Once connected, the client registers for the join response before it sends its
            // request, so an early answer is handled.
            manager.OnClientConnectedCallback += _ =>
            {
                manager.CustomMessagingManager.RegisterNamedMessageHandler("Risk_JoinResp", (id, reader) =>
                {
                    reader.ReadValueSafe(out string json);
                    JoinResponseData resp = JsonUtility.FromJson<JoinResponseData>(json);
                    // Each answer is recorded as "name:ok" or "name:<error>".
                    answers.Add(name + ":" + (resp.success ? "ok" : resp.errorMessage));
                });
                string req = JsonUtility.ToJson(new JoinRequestData { protocolVersion = protocolVersion, playerName = name, reconnectToken = "" });
                // Allocates room for the string at two bytes per character plus 256, growing to at
                // most 65536 bytes.
                var writer = new FastBufferWriter(req.Length * 2 + 256, Unity.Collections.Allocator.Temp, 65536);
                writer.WriteValueSafe(req);
                // The request goes to client id 0, the host, reliably and in fragments if it is
                // long.
                manager.CustomMessagingManager.SendNamedMessage("Risk_JoinReq", 0, writer, NetworkDelivery.ReliableFragmentedSequenced);
                writer.Dispose();
            };
            Assert.True(manager.StartClient());
            return manager;
        }

        // This client is one version below the host's and must be refused; the expected text shows
        // the host at v5.
        Client(OnlineProtocol.ProtocolVersion - 1, "Eski");
        game.Until(() => answers.Count == 1);
        Client(OnlineProtocol.ProtocolVersion, "Can");
        // Can is accepted and takes seat 1.
        game.Until(() => answers.Count == 2 && Seat(1).isConnected);
        Client(OnlineProtocol.ProtocolVersion, "Zeynep");
        // The room already holds two humans, so Zeynep is refused.
        game.Until(() => answers.Count == 3);
        // This raw client can't click HAZIRIM, so the host marks seat 1 ready itself.
        Om.HostToggleSlotReady(1);
        Click("MAÇI BAŞLAT");
        game.Until(() => Om.MatchStarted);
        Client(OnlineProtocol.ProtocolVersion, "Geç");
        // Once the match has started, no one may join.
        game.Until(() => answers.Count == 4);

        Assert.StartsWith("Eski:Sürüm uyuşmazlığı: Sunucu protokol sürümü (v5) ile istemci sürümü (v4) eşleşmiyor.", answers[0]);
        Assert.Equal("Can:ok", answers[1]);
        Assert.Equal("Zeynep:Oda dolu (2 oyuncu sınırına ulaşıldı).", answers[2]);
        Assert.Equal("Geç:Maç devam ediyor. Yeni oyuncu katılamaz.", answers[3]);
    }

    [Fact]
    public void Lobby_ReadySeatsColoursSkillModeCopyCode_JoinRefusedWhenFull_ClientLeaves_HostEndsSession()
    {
        string code = HostRoom(FreeLanPort());
        Click("Mod: Beceri Kartları (KAPALI)");
        // Waits for the lobby config to show the skill card mode switched on.
        game.Until(() => Om.CurrentLobby.config.isCombatCardPrototype);
        Click("Kodu kopyala");
        // The copied text must be exactly the room code.
        Assert.Equal(code, GUIUtility.systemCopyBuffer);
        Click("P1");
        // Clicking P1 is expected to set seat 0's colour to index 1.
        game.Until(() => Om.CurrentLobby.config.GetEffectiveColorIndex(0) == 1);

        Player client = Join("Can", code, lan: true);
        game.Until(() => Seat(1).isConnected);
        // The client's lobby summary reflects the mode and the default 2v2 of two humans and two
        // bots.
        Assert.True(client.Shows("\"★ Beceri Kartları Denemesi (1 Odak + 1 İsabet) · 2 insan + 2 bot · 4 oyuncu · Sınırsız fetih · Sınırsız asker\""));
        client.When("\"HAZIRIM\"", "click HAZIRIM");
        game.Until(() => Seat(1).isReady);
        // The ready button flips to its undo caption.
        Assert.True(client.Shows("\"HAZIR DEĞİLİM\""));

        // A third player finds the room full.
        Player late = Join("Zeynep", code, lan: true);
        Assert.True(late.Shows("\"Oda dolu (2 oyuncu sınırına ulaşıldı).\""), late.Output);
        // The late player is killed at once and takes no further part.
        late.Kill();

        // The client leaves: its seat is free again.
        client.When("\"Odadan ayrıl\"", "click Odadan ayrıl");
        // Leaving needs this confirmation before the host frees the seat.
        client.When("\"Ayrıl\"", "click Ayrıl");
        game.Until(() => !Seat(1).isConnected);

        // The host takes the free seat (P3); the client joining again gets the one it left (P1).
        Click("Bu yere geç");
        game.Until(() => Om.MySlotIndex == 1 && Seat(1).isHost && !Seat(0).isConnected);
        Join("Can", code, lan: true, player: client);
        // Join waited for "Oyna", so the client was back on its main menu; it is expected in seat
        // 0, which the host left free.
        game.Until(() => Seat(0).isConnected && Seat(0).playerName == "Can");

        // The host ends the session: the client is back on the main menu.
        Click("Odadan ayrıl");
        Click("Ayrıl");
        game.Until(() => World.screenState == ScreenState.MainMenu);
        // Contains is used instead of an end match, because the message goes on after this text.
        Assert.True(client.ShowsLine(l => l.Contains("\"Oda sahibi oturumu kapattı.")), client.Output);
        Assert.True(client.Shows("\"Yeni bir sefer başlat\""));
    }

    // ---- the game's own QA scenarios for online play (processes, as the QA runs them) ----

    string Dir(string name) { string d = Path.Combine(root, name); Directory.CreateDirectory(d); return d; }

    /// <summary>
    /// Each run is a batch-mode game on its own profile, started on a worker task so several can
    /// run at once; 120000 is passed through to Install.Run.
    /// </summary>
    Task<(int ExitCode, string Stdout, string Stderr)> Qa(string name, params string[] args) =>
        Task.Run(() => Install.Run(PlayerExe, new[] { "-batchmode", "-profile", Dir(name) }.Concat(args).ToArray(), 120000));

    static void Succeeded((int ExitCode, string Stdout, string Stderr) run, string log, string line)
    {
        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr + File.ReadAllText(log));
        // The added "\n" requires the line to end there, so a longer line with the same start
        // doesn't count.
        Assert.Contains(line + "\n", File.ReadAllText(log));
    }

    [Fact]
    public void QaOnlineHostAndClient_StartedTogether_ExitZeroWithTheirSuccessLines()
    {
        ManifestServer.Use(true);
        string port = FreeLanPort().ToString();
        string hostLog = Path.Combine(root, "host.log"), clientLog = Path.Combine(root, "client.log");
        var host = Qa("qa-host", "-qaOnlineHost", "-port", port, "-expectedClients", "1", "-qaLogName", hostLog);
        // Both tasks start before either is awaited, so host and client run together; .Result then
        // blocks for each.
        var client = Qa("qa-client", "-qaOnlineClient", "-port", port, "-expectMatch", "false", "-qaLogName", clientLog);

        Succeeded(host.Result, hostLog, "TWO_PROCESS_TEST_SUCCESS");
        Succeeded(client.Result, clientLog, "TWO_PROCESS_CLIENT_SUCCESS");
        Assert.Contains("CLIENT_CONNECTED_AND_READY slot=1 name=Can", File.ReadAllText(hostLog));
    }

    [Fact]
    public void QaOnlineMatchFlow_HostAndTwoClients_VictoryReturnToLobbyAndSecondMatch()
    {
        ManifestServer.Use(true);
        string port = FreeLanPort().ToString();
        string[] logs = { Path.Combine(root, "host.log"), Path.Combine(root, "can.log"), Path.Combine(root, "zeynep.log") };
        var host = Qa("qa-host", "-qaOnlineHost", "-port", port, "-qaMatchFlowTest", "-qaLogName", logs[0]);
        var can = Qa("qa-can", "-qaOnlineClient", "-port", port, "-playerName", "Can", "-qaMatchFlowTest", "-qaLogName", logs[1]);
        var zeynep = Qa("qa-zeynep", "-qaOnlineClient", "-port", port, "-playerName", "Zeynep", "-qaMatchFlowTest", "-qaLogName", logs[2]);

        // The expected stale-return line names the match id the host logged for its second match,
        // read back from the same log.
        Succeeded(host.Result, logs[0], "HOST_STALE_RETURN_REJECTED_VERIFIED matchId=" + Regex.Match(File.ReadAllText(logs[0]), "HOST_SECOND_MATCH_STARTED matchId=(\\w+)").Groups[1].Value + " revision=1");
        Succeeded(can.Result, logs[1], "CLIENT_TEST_SUCCESS");
        Succeeded(zeynep.Result, logs[2], "CLIENT_TEST_SUCCESS");
        Assert.Contains("CAN_RETURNED_TO_LOBBY screen=OnlineLobby matchStarted=False", File.ReadAllText(logs[1]));
    }

    [Fact]
    public void QaOnlineWorkflow_WithCloudProjectSetting_PassesAllStepsAndExits0()
    {
        ManifestServer.Use(true);
        // Both settings go on this process before the run starts.
        Environment.SetEnvironmentVariable("DUNYAKLASIK_CLOUD_PROJECT_ID", "bralemex-tests");
        Environment.SetEnvironmentVariable("DUNYAKLASIK_LAN_HOST", "127.0.0.1");
        var run = Qa("qa-workflow", "-qaOnlineWorkflow").Result;

        // The report is read from Reports/Online-Kanitlar, two folders above the game folder,
        // before the exit check so it can serve as the failure message.
        string report = File.ReadAllText(Path.Combine(Install.GameDir, "..", "..", "Reports", "Online-Kanitlar", "Online-QA-Sonuc.txt"));
        Assert.True(run.ExitCode == 0, report);
        Assert.DoesNotContain("[FAIL]", report);
    }
}
