/*
 * Runs the rules of a turn-based territory-conquest match over one MatchState. It builds that
 * state for a two-player game, a configured team game or a fixed 3v3 lineup, then drives each
 * player through Draft, Attack and Fortify until EndTurn hands over. Each action first checks the
 * phase, ownership and amounts, either through Require, which throws, or through an *Error method
 * that returns a message or null. It then changes owners, troops, reserve and card hands and adds
 * a line to the newest-first history. All randomness goes through one function: an injected one,
 * or a generator whose state is kept inside MatchState. Restore checks a loaded state according to
 * its version, fills in fields that older versions lack, and only then adopts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleMex {
	/// <summary>
	/// State stays null until NewMatch, NewTeamMatch, NewTeamMatch3v3 or Restore assigns it. Most
	/// members read State without a null check, so one of those must run first; only the
	/// player-metadata helpers and a few properties fall back to defaults when State is null.
	/// </summary>
	public class WorldModel {
		/// <summary>
		/// Troop ceiling per region when the match sets no per-territory cap. EffectiveArmyCap
		/// falls back to it, and Restore uses it to bound stored troop counts.
		/// </summary>
		public const int MaximumArmy = 1000000;
		/// <summary>
		/// TradeCards refuses a trade whose bonus would push the reserve past this value, and
		/// Restore rejects any larger stored reserve.
		/// </summary>
		public const int MaximumReserve = 99999;
		/// <summary>
		/// EndTurn refuses to advance once the turn counter reaches this value, and Restore rejects
		/// a larger stored turn.
		/// </summary>
		public const int MaximumTurn = 1000000;
		/// <summary>
		/// Ceiling on completed card trades, checked both by TradeCards and by Restore.
		/// </summary>
		public const int MaximumTrades = 9999;
		/// <summary>
		/// Region ids index State.owners and State.troops directly. Restore requires both arrays to
		/// have 43 entries, so every id must fit within 0..42.
		/// </summary>
		public readonly WorldMap Map;
		/// <summary>
		/// Callers treat random(bound) as returning a value from 0 to bound-1: random(i + 1) picks
		/// a shuffle slot, random(6) + 1 gives a die face and random(3) gives a card kind.
		/// </summary>
		Func<int, int> random;
		/// <summary>
		/// True only when the constructor received no generator. PrepareSavedRandom uses it so that
		/// it never seeds an injected generator.
		/// </summary>
		bool savedRandom;
		/// <summary>
		/// Built once from the map. ContainsKey calls on it are how actions reject unknown region
		/// ids before indexing the arrays.
		/// </summary>
		Dictionary<int, Region> regions;
		public MatchState State { get; private set; }
		/// <summary>
		/// The default generator is a method group that reads State only when it is called. State
		/// must therefore exist before the first draw, which is why every New* method assigns State
		/// before shuffling. ToDictionary throws if the map repeats a region id.
		/// </summary>
		public WorldModel(WorldMap map, Func<int, int> rng = null) { Map = map; regions = map.regions.ToDictionary(r => r.id); savedRandom = rng == null; random = rng ?? NextSavedRandom; }
		/// <summary>
		/// Passes randomState by ref, so each draw advances the value stored in the match state
		/// itself.
		/// </summary>
		int NextSavedRandom(int bound) { return MatchRandom.Next(ref State.randomState, bound); }
		/// <summary>
		/// Seeds only when the built-in generator is in use and the stored state is still zero. A
		/// restored non-zero state is therefore kept.
		/// </summary>
		public void PrepareSavedRandom() { if (savedRandom && State.randomState == 0) { State.randomState = MatchRandom.Seed(); } }
		/// <summary>
		/// Falls back to 2 both when there is no state and when the stored count is zero or
		/// negative, so Income's player range check still works for the two-player layout.
		/// </summary>
		public int PlayerCount { get { return State == null || State.playerCount <= 0 ? 2 : State.playerCount; } }
		public bool IsTeamMode { get { return State != null && State.isTeamMode; } }
		/// <summary>
		/// Zero means no per-turn conquest limit. AttackError applies the limit only when this is
		/// positive.
		/// </summary>
		public int MaxConquestsPerTurn { get { return State == null ? 0 : State.maxConquestsPerTurn; } }
		public int MaxArmyPerTerritory { get { return State == null ? 0 : State.maxArmyPerTerritory; } }
		/// <summary>
		/// Maps "no cap" to MaximumArmy: a configured cap of 0 gives 1000000, while a cap of 10
		/// stays 10.
		/// </summary>
		public int EffectiveArmyCap { get { return MaxArmyPerTerritory <= 0 ? MaximumArmy : MaxArmyPerTerritory; } }
		/// <summary>
		/// Any missing array or out-of-range current player yields 0 instead of throwing.
		/// </summary>
		public int ConquestCountThisTurn { get { return State == null || State.conquestCountThisTurn == null || State.player < 0 || State.player >= State.conquestCountThisTurn.Length ? 0 : State.conquestCountThisTurn[State.player]; } }
		/// <summary>
		/// Without a team table each player forms a one-member team with its own index as the
		/// number. Team comparisons then reduce to comparing owners.
		/// </summary>
		public int Team(int player) { return State != null && State.playerTeams != null && player >= 0 && player < State.playerTeams.Length ? State.playerTeams[player] : player; }
		/// <summary>
		/// Without a per-player bot table, only player 1 can be a bot, and only when the legacy
		/// computerOpponent flag is set.
		/// </summary>
		public bool IsBot(int player) { return State != null && State.playerIsBot != null && player >= 0 && player < State.playerIsBot.Length ? State.playerIsBot[player] : player == 1 && State != null && State.computerOpponent; }
		/// <summary>
		/// Saves up to version 6 store a single level in the 0..2 range, which is translated onto
		/// the 0..5 scale: 0 becomes 3, 1 stays 1 and 2 becomes 4. For example, an old save with
		/// computerLevel 2 reports level 4. Later versions use the per-player level when it is
		/// within 0..5, then the shared level, then 1.
		/// </summary>
		public int BotLevel(int player) {
			if (State == null) return 1;
			if (State.version <= 6) {
				switch (State.computerLevel) { case 0: return 3;
				  case 1: return 1;
				  case 2: return 4;
				  default: return 1; }
			}
			if (State.playerBotLevels != null && player >= 0 && player < State.playerBotLevels.Length) {
				var b = State.playerBotLevels[player];
				if (b >= 0 && b <= 5) return b;
			}
			return State.computerLevel >= 0 && State.computerLevel <= 5 ? State.computerLevel : 1;
		}
		/// <summary>
		/// When an elimination table exists, only its flag counts. Otherwise a player counts as
		/// eliminated when it owns no region.
		/// </summary>
		public bool IsEliminated(int player) { return State != null && State.eliminated != null && player >= 0 && player < State.eliminated.Length ? State.eliminated[player] : Owned(player) == 0; }
		/// <summary>
		/// Looks for a name in three places in turn: the per-player name table, then the two legacy
		/// name fields for players 0 and 1, then a generic label numbered from one. For example,
		/// player index 3 with no stored name gets label number 4.
		/// </summary>
		public string PlayerName(int player) { if (State != null && State.playerNames != null && player >= 0 && player < State.playerNames.Length && !string.IsNullOrEmpty(State.playerNames[player])) return State.playerNames[player]; if (player == 0) return State == null || string.IsNullOrEmpty(State.player1Name) ? "Elif" : State.player1Name; if (player == 1) return State == null || string.IsNullOrEmpty(State.player2Name) ? "Kerem" : State.player2Name; return "Oyuncu " + (player + 1); }
		/// <summary>
		/// Custom team names win once trimmed. In a six-player match where no team-0 slot is a bot
		/// and no team-1 slot is human, the two special labels are used; every other case gets the
		/// generic A/B labels. The loop indexes playerIsBot with playerTeams' length, so both
		/// tables must be equally long.
		/// </summary>
		public string TeamName(int team) { if (team == 0 && State != null && !string.IsNullOrWhiteSpace(State.teamAName)) return State.teamAName.Trim(); if (team == 1 && State != null && !string.IsNullOrWhiteSpace(State.teamBName)) return State.teamBName.Trim(); if (State != null && State.playerTeams != null && State.playerIsBot != null) { bool aAllBots = true, aHasSlot = false, bAllHumans = true, bHasSlot = false; for (int i = 0; i < State.playerTeams.Length; i++) { if (State.playerTeams[i] == 0) { aHasSlot = true; if (State.playerIsBot[i]) aAllBots = false; } if (State.playerTeams[i] == 1) { bHasSlot = true; if (!State.playerIsBot[i]) bAllHumans = false; } } if (aHasSlot && bHasSlot && aAllBots && bAllHumans && State.playerCount == 6) return team == 0 ? "İnsan Takımı" : "Bot Takımı"; } return team == 0 ? "Takım A" : "Takım B"; }
		/// <summary>
		/// Indexes owners without a range check, so targetRegionId must already be a valid region
		/// id.
		/// </summary>
		public bool IsEnemy(int targetRegionId) { var owner = State.owners[targetRegionId]; return IsTeamMode ? Team(owner) != Team(State.player) : owner != State.player; }
		/// <summary>
		/// Sets up the version-3 two-player layout, with players 0 and 1 on teams 0 and 1 and a bot
		/// flag only for player 1.
		/// </summary>
		public void NewMatch(bool computerOpponent = true, bool guideEnabled = true, int computerLevel = 0, int firstPlayer = 0, string p1 = null, string p2 = null) {
			// A firstPlayer of -1 asks for a random starting player. The computer level uses the
			// old 0..2 scale that BotLevel translates for versions up to 6.
			Require(computerLevel >= 0 && computerLevel <= 2, "Bilgisayar seviyesi geçersiz."); Require(firstPlayer >= -1 && firstPlayer <= 1, "İlk oyuncu seçimi geçersiz.");
			string n1 = string.IsNullOrEmpty(p1) ? "Elif" : p1; string n2 = string.IsNullOrEmpty(p2) ? "Kerem" : p2;
			State = new MatchState { version = 3, gameMode = "standard", playerCount = 2, isTeamMode = false, computerOpponent = computerOpponent, guideEnabled = guideEnabled, computerLevel = computerLevel, player1Name = n1, player2Name = n2, playerNames = new string[] { n1, n2 }, playerTeams = new int[] { 0, 1 }, playerIsBot = new bool[] { false, computerOpponent }, eliminated = new bool[2], playerColors = new int[] { 0, 1 }, conquestCountThisTurn = new int[2], teamAName = "", teamBName = "", maxConquestsPerTurn = 0, maxArmyPerTerritory = 0, combatCardFocusStocks = new int[2], combatCardPrecisionStocks = new int[2], isCombatCardPrototypeMatch = false };
			// The two hands wrap the legacy redCards and blueCards lists themselves, so Hand(0)
			// and State.redCards refer to the same list object.
			State.hands = new CardHand[] { new CardHand { cards = State.redCards }, new CardHand { cards = State.blueCards } };
			var ids = Map.regions.Select(r => r.id).ToArray();
			// Fisher–Yates shuffle: walking from the last index down to 1, each slot swaps with a
			// random slot from 0..i, which gives every ordering the same chance if random is
			// uniform.
			for (int i = ids.Length - 1; i > 0; i--) { int k = random(i + 1); var tmp = ids[i]; ids[i] = ids[k]; ids[k] = tmp; }
			// Deals the shuffled regions alternately, so each player gets half of an even region
			// count. Each region starts with 2 troops.
			for (int i = 0; i < ids.Length; i++) { State.owners[ids[i]] = i % 2; State.troops[ids[i]] = 2; }
			// The starting player is chosen after the deal, and reinforcements are computed after
			// it, so Income counts the regions just dealt.
			State.player = firstPlayer < 0 ? random(2) : firstPlayer;
			State.reserve = Reinforcements(State.player);
			Record("Yeni maç. " + (State.player == 0 ? "Kırmızı" : "Mavi") + " oyuncunun sırası. " + IncomeNote(State.player));
		}
		/// <summary>
		/// Builds a team match from a validated MatchConfig. The order of GetOrderedMatchSlots
		/// fixes every player index used later for turn order, names, colors and hands.
		/// </summary>
		public void NewTeamMatch(MatchConfig config) {
			Require(config != null, "Maç konfigürasyonu boş olamaz.");
			var err = config.Validate(false);
			Require(err == null, err);
			// Every region starts with 2 troops, so a nonzero cap of 1 or 2 would leave dealt
			// regions at or over the cap with nowhere to draft. Only 0 (no cap) or values above 2
			// are accepted.
			Require(config.maxArmyPerTerritory == 0 || config.maxArmyPerTerritory > 2, "Bölge asker sınırı başlangıç dağılımından (2 asker) küçük olamaz.");
			var slots = config.GetOrderedMatchSlots();
			int n = slots.Count;
			var names = slots.Select(s => s.name).ToArray();
			var teams = slots.Select(s => s.teamId).ToArray();
			var isBot = slots.Select(s => s.IsBot).ToArray();
			var colors = slots.Select(s => config.GetEffectiveColorIndex(s.slotId)).ToArray();
			var hands = Enumerable.Range(0, n).Select(_ => new CardHand()).ToArray();
			// The legacy two-name fields mirror the first two slots, so code that reads them still
			// sees real names.
			string n1 = names.Length > 0 ? names[0] : "Elif";
			string n2 = names.Length > 1 ? names[1] : "Kerem";
			// Humans get -1. Restore from version 7 on only checks the levels of bot slots.
			var botLevels = slots.Select(s => s.IsBot ? s.botLevel : -1).ToArray();
			// The save version records which rules this match uses. Skill dice or the combat-card
			// prototype give version 8, distant fortify or draft aid without those give 7, and
			// plain rules give 6. For example, allowDraftAid alone yields 7.
			bool skillMode = config.allowSkillDice || config.isCombatCardPrototype;
			bool hasMatchV7Rules = !skillMode && (config.allowDistantFortify || config.allowDraftAid);
			// In the combat-card prototype each player starts with one Focus and one Precision
			// card in stock; otherwise both stocks are zero.
			State = new MatchState { version = skillMode ? 8 : (hasMatchV7Rules ? 7 : 6), gameMode = "team", playerCount = n, isTeamMode = true, computerOpponent = isBot.Any(b => b), guideEnabled = true, computerLevel = config.botDifficulty, player1Name = n1, player2Name = n2, playerNames = names, playerTeams = teams, playerIsBot = isBot, playerBotLevels = botLevels, eliminated = new bool[n], hands = hands, redCards = hands[0].cards, blueCards = hands.Length > 1 ? hands[1].cards : hands[0].cards, teamAName = MatchConfig.SanitizeTeamName(config.teamAName), teamBName = MatchConfig.SanitizeTeamName(config.teamBName), playerColors = colors, maxConquestsPerTurn = config.maxConquestsPerTurn, maxArmyPerTerritory = config.maxArmyPerTerritory, conquestCountThisTurn = new int[n], draftTotalGranted = 0, draftAidUsed = 0, allowDistantFortify = config.allowDistantFortify, allowDraftAid = config.allowDraftAid, allowSkillDice = config.allowSkillDice, combatCardFocusStocks = config.isCombatCardPrototype ? Enumerable.Repeat(1, n).ToArray() : new int[n], combatCardPrecisionStocks = config.isCombatCardPrototype ? Enumerable.Repeat(1, n).ToArray() : new int[n], isCombatCardPrototypeMatch = config.isCombatCardPrototype };
			var ids = Map.regions.Select(r => r.id).ToArray();
			for (int i = ids.Length - 1; i > 0; i--) { int k = random(i + 1); var tmp = ids[i]; ids[i] = ids[k]; ids[k] = tmp; }
			// Round-robin deal over n players, so counts differ by at most one. For example, 10
			// regions over 3 players give 4, 3 and 3.
			for (int i = 0; i < ids.Length; i++) { State.owners[ids[i]] = i % n; State.troops[ids[i]] = 2; }
			// firstPlayerChoice 0 and 1 pick those player indices directly. Values from 2 up are
			// treated as slot ids and mapped to a player index through the config, falling back to
			// the raw number when no mapping exists. A negative value means random.
			int fp = -1;
			if (config.firstPlayerChoice == 0) fp = 0;
			else if (config.firstPlayerChoice == 1) fp = 1;
			else if (config.firstPlayerChoice >= 2) { int pIdx = config.GetPlayerIndexForSlot(config.firstPlayerChoice); fp = pIdx >= 0 ? pIdx : config.firstPlayerChoice; }
			// A choice that is not negative but still out of range falls back to player 0. For
			// example, an unmapped choice of 5 in a four-player match starts with player 0.
			State.player = (fp >= 0 && fp < n) ? fp : (fp < 0 ? random(n) : 0);
			State.reserve = Reinforcements(State.player);
			// draftTotalGranted is the base for the draft-aid budget this turn, which is half of
			// what was granted.
			State.draftTotalGranted = State.reserve;
			State.draftAidUsed = 0;
			Record("Yeni maç. " + PlayerName(State.player) + " (" + TeamName(Team(State.player)) + ") sırası. " + IncomeNote(State.player));
		}
		/// <summary>
		/// Fixed six-player match with humans and bots alternating by index, so even indices are
		/// human team 0 and odd indices are bot team 1. EndTurn's index order then alternates
		/// between the teams.
		/// </summary>
		public void NewTeamMatch3v3(int computerLevel = 0, int firstPlayer = -1, string[] humanNames = null, string[] botNames = null) {
			// Insan takimi: Elif, Can, Zeynep ; Bot takimi: Bot Alfa, Bot Beta, Bot Gama.
			Require(computerLevel >= 0 && computerLevel <= 2, "Bilgisayar seviyesi geçersiz.");
			// Player indices here run 0..5, and -1 means random.
			Require(firstPlayer >= -1 && firstPlayer <= 5, "İlk oyuncu seçimi geçersiz.");
			// Each name falls back on its own, so a two-element array still fills in the third
			// human.
			string h1 = (humanNames != null && humanNames.Length > 0 && !string.IsNullOrEmpty(humanNames[0])) ? humanNames[0] : "Elif";
			string h2 = (humanNames != null && humanNames.Length > 1 && !string.IsNullOrEmpty(humanNames[1])) ? humanNames[1] : "Can";
			string h3 = (humanNames != null && humanNames.Length > 2 && !string.IsNullOrEmpty(humanNames[2])) ? humanNames[2] : "Zeynep";
			string b1 = (botNames != null && botNames.Length > 0 && !string.IsNullOrEmpty(botNames[0])) ? botNames[0] : "Bot Alfa";
			string b2 = (botNames != null && botNames.Length > 1 && !string.IsNullOrEmpty(botNames[1])) ? botNames[1] : "Bot Beta";
			string b3 = (botNames != null && botNames.Length > 2 && !string.IsNullOrEmpty(botNames[2])) ? botNames[2] : "Bot Gama";
			// The name order must match the team and bot tables below, since all three are indexed
			// by player.
			var names = new string[] { h1, /*bot*/ b1, h2, /*bot*/ b2, h3, /*bot*/ b3 };
			var hands = Enumerable.Range(0, 6).Select(_ => new CardHand()).ToArray();
			// Saved as version 4, so BotLevel translates computerLevel with the old mapping and
			// does not read the per-player levels.
			State = new MatchState { version = 4, gameMode = "team3v3", playerCount = 6, isTeamMode = true, computerOpponent = true, guideEnabled = true, computerLevel = computerLevel, player1Name = h1, player2Name = b1, playerNames = names, playerTeams = new int[] { 0, 1, 0, 1, 0, 1 }, playerIsBot = new bool[] { false, true, false, true, false, true }, eliminated = new bool[6], hands = hands, redCards = hands[0].cards, blueCards = hands[1].cards, playerColors = new int[] { 0, 1, 2, 3, 4, 5 }, conquestCountThisTurn = new int[6], teamAName = "", teamBName = "", maxConquestsPerTurn = 0, maxArmyPerTerritory = 0, combatCardFocusStocks = new int[6], combatCardPrecisionStocks = new int[6], isCombatCardPrototypeMatch = false };
			var ids = Map.regions.Select(r => r.id).ToArray();
			for (int i = ids.Length - 1; i > 0; i--) { int k = random(i + 1); var tmp = ids[i]; ids[i] = ids[k]; ids[k] = tmp; }
			// Six-way round-robin deal; each region again starts with 2 troops.
			for (int i = 0; i < ids.Length; i++) { State.owners[ids[i]] = i % 6; State.troops[ids[i]] = 2; }
			State.player = firstPlayer < 0 ? random(6) : firstPlayer;
			State.reserve = Reinforcements(State.player);
			State.draftTotalGranted = State.reserve;
			State.draftAidUsed = 0;
			State.draftTotalGranted = State.reserve;
			State.draftAidUsed = 0;
			// Only bot slots get a level. BotSkillRoll reads these entries directly, even though
			// BotLevel ignores them for this version.
			State.playerBotLevels = new int[] { -1, computerLevel, -1, computerLevel, -1, computerLevel };
			Record("Yeni 3v3 maç. " + PlayerName(State.player) + " (" + TeamName(Team(State.player)) + ") sırası. " + IncomeNote(State.player));
		}
		/// <summary>
		/// Throws KeyNotFoundException for an id the map does not contain, so callers check
		/// regions.ContainsKey first where the id comes from input.
		/// </summary>
		public Region Region(int id) { return regions[id]; }
		/// <summary>
		/// Counts regions by scanning all owners, so the cost grows with map size on every call.
		/// </summary>
		public int Owned(int player) { return Map.regions.Count(r => State.owners[r.id] == player); }
		/// <summary>
		/// Fixed bonus per continent key; any key not listed here is worth 2.
		/// </summary>
		public int Bonus(string continent) { switch (continent) { case "Kuzey Amerika": case "Avrupa": return 5; case "Asya": return 7; case "Afrika": return 3; default: return 2; } }
		/// <summary>
		/// A continent's owner is the owner of its first region when every region shares that
		/// owner, and -1 when the continent is split. The red and blue counts only cover players 0
		/// and 1, for the two-player display.
		/// </summary>
		public ContinentControl[] Continents() { return Map.regions.GroupBy(r => r.continent).Select(c => { int firstOwner = State.owners[c.First().id]; bool allSame = c.All(r => State.owners[r.id] == firstOwner); return new ContinentControl { name = c.Key, total = c.Count(), red = c.Count(r => State.owners[r.id] == 0), blue = c.Count(r => State.owners[r.id] == 1), bonus = Bonus(c.Key), owner = allSame ? firstOwner : -1 }; }).ToArray(); }
		/// <summary>
		/// Throws for an index outside 0..PlayerCount-1. An eliminated player receives an income
		/// with every part set to zero.
		/// </summary>
		public ArmyIncome Income(int player) {
			Require(player >= 0 && player < PlayerCount, "Oyuncu geçersiz.");
			if (IsEliminated(player)) return new ArmyIncome { owned = 0, territory = 0, continents = 0 };
			int owned = Owned(player);
			// Dokümantasyon kuralı: toplam/3, alt sınır 3.
			int territory = Math.Max(3, owned / 3);
			// Adds the bonus of every continent whose Owner equals this player. In team mode, a
			// continent held jointly by teammates gives nothing to either of them.
			int continents = Continents().Where(c => c.Owner == player).Sum(c => c.bonus);
			return new ArmyIncome { owned = owned, territory = territory, continents = continents };
		}
		public int Reinforcements(int player) { return Income(player).Total; }
		/// <summary>
		/// Builds the income line used in the turn-change history entries.
		/// </summary>
		string IncomeNote(int player) { var i = Income(player); return "+" + i.Total + " asker: " + i.territory + " bölge payı + " + i.continents + " kıta bonusu."; }
		/// <summary>
		/// Every rule violation reaches the caller as an InvalidOperationException carrying the
		/// player-facing message. The *Error methods feed their message in here so that both paths
		/// fail the same way.
		/// </summary>
		void Require(bool condition, string text) { if (!condition) throw new InvalidOperationException(text); }
		/// <summary>
		/// Blocks every action once a winner exists, and otherwise requires the exact phase.
		/// </summary>
		void Active(Phase phase) { Require(State.winner < 0, "Maç sona erdi."); Require(State.phase == phase, "Bu işlem için uygun aşamada değilsin."); }
		void Source(int id) { Require(regions.ContainsKey(id) && State.owners[id] == State.player, "Kendi bölgeni seç."); }
		/// <summary>
		/// Accepts 1..max. When max is below 1 no amount passes, which is how a full region or an
		/// empty reserve blocks placement.
		/// </summary>
		void Amount(int n, int max) { Require(n >= 1 && n <= max, "Geçerli bir asker miktarı seç."); }
		/// <summary>
		/// Newest entries go first; after the insert, the 61st entry is dropped so the list holds
		/// at most 60, which is the limit Restore enforces.
		/// </summary>
		public void Record(string text) { State.history.Insert(0, "Tur " + State.turn + " · " + text); if (State.history.Count > 60) State.history.RemoveAt(60); }
		/// <summary>
		/// Adds up the free room under the cap across the player's regions. Math.Max keeps a region
		/// above the cap from subtracting. For example, with a cap of 10 and regions holding 7 and
		/// 10 troops, the result is 3.
		/// </summary>
		public int TotalRemainingDraftCapacity(int player) { if (State == null || State.owners == null || State.troops == null) return 0; int cap = EffectiveArmyCap; int total = 0; foreach (var r in Map.regions) { if (State.owners[r.id] == player) total += Math.Max(0, cap - State.troops[r.id]); } return total; }
		/// <summary>
		/// The only way to leave Draft with reserve left over: it is allowed only when no owned
		/// region has room, and it ends the draft exactly as NextPhase does.
		/// </summary>
		public void DiscardUnusableReserve() { Active(Phase.Draft); Require(!MustTrade, "Önce 5 kartından geçerli bir üçlü takas et."); Require(State.reserve > 0, "Kullanılamayan takviye bulunmuyor."); Require(TotalRemainingDraftCapacity(State.player) == 0, "Bölgelerinde hala boş kapasite bulunuyor."); int dropped = State.reserve; State.reserve = 0; Record("Tüm bölgeler asker sınırında (" + EffectiveArmyCap + "). Yerleştirilemeyen " + dropped + " takviye bırakıldı."); ClearAdvance(); State.phase = Phase.Attack; Record("Saldırı aşaması."); }
		/// <summary>
		/// The amount is bounded by both the reserve and the room left in the region. For example,
		/// with a cap of 10, 8 troops present and a reserve of 5, the most that can be placed is 2.
		/// </summary>
		public void Place(int id, int n) { Active(Phase.Draft); Source(id); Require(State.troops[id] < EffectiveArmyCap, "Bu bölge asker sınırına (" + EffectiveArmyCap + ") ulaştı."); Amount(n, Math.Min(State.reserve, EffectiveArmyCap - State.troops[id])); State.troops[id] += n; State.reserve -= n; Record(Region(id).name + ": +" + n + " asker."); }
		/// <summary>
		/// Draft can only end with no pending forced trade and an empty reserve. Leaving Attack
		/// clears any pending capture advance, and Fortify can only be left through EndTurn.
		/// </summary>
		public void NextPhase() { Require(State.winner < 0, "Maç sona erdi."); if (State.phase == Phase.Draft) { Require(!MustTrade, "Önce 5 kartından geçerli bir üçlü takas et."); Require(State.reserve == 0, "Önce kalan askerlerini yerleştir."); ClearAdvance(); State.phase = Phase.Attack; Record("Saldırı aşaması."); } else if (State.phase == Phase.Attack) { ClearAdvance(); State.phase = Phase.Fortify; Record("Takviye aşaması."); } else throw new InvalidOperationException("Turu bitir düğmesini kullan."); }
		/// <summary>
		/// Returns the first failing rule's message, or null when the attack is allowed. The
		/// per-turn conquest limit is checked before the regions, so once it is reached every
		/// attack is refused.
		/// </summary>
		public string AttackError(int a, int b) { if (State.winner >= 0) return "Maç sona erdi."; if (State.phase != Phase.Attack) return "Saldırı aşamasına geç."; if (MaxConquestsPerTurn > 0 && State.conquestCountThisTurn != null && State.player < State.conquestCountThisTurn.Length && State.conquestCountThisTurn[State.player] >= MaxConquestsPerTurn) return "Bu tur fetih sınırına (" + MaxConquestsPerTurn + ") ulaştın."; if (!regions.ContainsKey(a) || State.owners[a] != State.player) return "Kendi bölgeni kaynak seç."; if (!regions.ContainsKey(b)) return "Bir hedef seç."; if (State.owners[b] == State.player) return "Rakibin bölgesini hedef seç."; if (IsTeamMode && Team(State.owners[b]) == Team(State.player)) return "Takım arkadaşının bölgesine saldıramazsın."; if (!Region(a).neighbors.Contains(b)) return "Yalnız bağlantılı bölgeye saldırabilirsin."; if (State.troops[a] < 2) return "Kaynakta en az iki asker olmalı."; return null; }
		/// <summary>
		/// Uses default dice counts: the attacker rolls up to 3 but must leave one troop behind,
		/// and the defender rolls up to 2. For example, a source with 3 troops against a target
		/// with 5 gives 2 dice against 2.
		/// </summary>
		public AttackForecast Forecast(int a, int b) { var err = AttackError(a, b); Require(err == null, err); return AttackForecast.ForDice(Math.Min(3, State.troops[a] - 1), Math.Min(2, State.troops[b])); }
		/// <summary>
		/// Chance that a bot gets a +1 skill bonus in a battle. Any value outside the listed levels
		/// falls back to the same rate as Kolay.
		/// </summary>
		public static float BotSkillRate(BotDifficulty diff)
		{
			switch (diff)
			{
				case BotDifficulty.Acemi:     return 0.00f; // %0 — hic bonus yok
				case BotDifficulty.Kolay:     return 0.10f; // %10
				case BotDifficulty.Rahat:     return 0.20f; // %20
				case BotDifficulty.Dengeli:   return 0.35f; // %35
				case BotDifficulty.Zor:       return 0.50f; // %50
				case BotDifficulty.Uzman:     return 0.65f; // %65
				default:                      return 0.10f;
			}
		}
		/// <summary>
		/// Only works when the match allows skill dice. The level comes from playerBotLevels when
		/// the index fits, otherwise from the shared level. With rate 0.35 the threshold is 350, so
		/// draws 0..349 out of 1000 succeed, a 35% chance.
		/// </summary>
		public bool BotSkillRoll(int playerIndex) { if (State == null || !State.allowSkillDice) return false; var diff = (BotDifficulty)(State.playerBotLevels != null && playerIndex < State.playerBotLevels.Length ? State.playerBotLevels[playerIndex] : State.computerLevel); float rate = BotSkillRate(diff); if (rate <= 0.0f) return false; return random(1000) < (int)(rate * 1000f); }
		/// <summary>
		/// Dice are sorted from high to low so that pairwise comparison matches the highest
		/// attacker die against the highest defender die.
		/// </summary>
		int[] Roll(int count) { return Enumerable.Range(0, count).Select(_ => random(6) + 1).OrderByDescending(x => x).ToArray(); }
		/// <summary>
		/// Automatic attack: each side's bonus is rolled only when its owner is a bot, and -1 dice
		/// requests mean the maximum allowed.
		/// </summary>
		public Battle Attack(int a, int b) {
			int attackBonus = IsBot(State.owners[a]) && BotSkillRoll(State.owners[a]) ? 1 : 0;
			int defenseBonus = IsBot(State.owners[b]) && BotSkillRoll(State.owners[b]) ? 1 : 0;
			return Attack(a, b, -1, -1, attackBonus, defenseBonus, 0, 0); }
		/// <summary>
		/// Variant for callers that already decided the skill outcome: each success becomes a bonus
		/// of 1.
		/// </summary>
		public Battle Attack(int a, int b, int requestedAttackDice, int requestedDefenseDice, bool attackSkillSuccess, bool defenseSkillSuccess) {
			return Attack(a, b, requestedAttackDice, requestedDefenseDice, attackSkillSuccess ? 1 : 0, defenseSkillSuccess ? 1 : 0, 0, 0);
		}
		/// <summary>
		/// Full battle resolution. It rolls base dice, optionally raises each side's lowest die by
		/// its bonus, compares the effective dice pair by pair, applies losses, then handles
		/// capture, elimination and victory.
		/// </summary>
		public Battle Attack(int a, int b, int requestedAttackDice, int requestedDefenseDice, int attackBonus, int defenseBonus, int attackerCard = 0, int defenderCard = 0) {
			// Any earlier capture's pending advance is cleared before this battle, so it cannot be
			// applied once another attack has happened.
			var err = AttackError(a, b); Require(err == null, err); ClearAdvance();
			// Backward compat: eski maclarda bonus 0-1 araligina sinirlanir, kart yok say.
			if (State != null && State.version < 8) { attackBonus = Math.Min(1, Math.Max(0, attackBonus)); defenseBonus = Math.Min(1, Math.Max(0, defenseBonus)); attackerCard = 0; defenderCard = 0; }
			// A positive request is clamped into 1..max, and zero or negative means the maximum.
			// For example, with a source of 4 troops against a target of 1 and a request for 5
			// attack dice, the result is 3 dice against 1.
			int maxA = Math.Min(3, State.troops[a] - 1), dA = requestedAttackDice > 0 ? Math.Clamp(requestedAttackDice, 1, maxA) : maxA, maxB = Math.Min(2, State.troops[b]), dB = requestedDefenseDice > 0 ? Math.Clamp(requestedDefenseDice, 1, maxB) : maxB;
			// The before-counts are captured before any loss, so the returned Battle can show the
			// full change.
			var battle = new Battle { source = a, target = b, attacker = State.owners[a], defender = State.owners[b], sourceBefore = State.troops[a], targetBefore = State.troops[b],
				attackerActiveCard = attackerCard, defenderActiveCard = defenderCard, attackBonusEarned = attackBonus, defenseBonusEarned = defenseBonus,
				baseAttackDice = Roll(dA), baseDefenseDice = Roll(dB) };
			// The outcome without any bonus is computed first so it can be compared later. Ties go
			// to the defender. For example, attack 6,3 against defense 5,3 costs each side one
			// troop.
			int baseLostAttack = 0, baseLostDefense = 0, scorePairs = Math.Min(battle.baseAttackDice.Length, battle.baseDefenseDice.Length);
			for (int offset = 0; offset < scorePairs; offset++) { if (battle.baseAttackDice[offset] > battle.baseDefenseDice[offset]) baseLostDefense++; else baseLostAttack++; }
			// --- Saldiri zar modifiertoru ---
			if (State.allowSkillDice && attackBonus > 0 && battle.baseAttackDice.Length > 0) {
				// Only the lowest die is raised, and never above 6. For example, 5,4,2 with a
				// bonus of 1 becomes 5,4,3, and a lowest die of 6 stays 6 with zero bonus applied.
				var skillA = (int[])battle.baseAttackDice.Clone(); int lowIdx = skillA.Length - 1; int rawLowest = skillA[lowIdx]; int boostedLowest = Math.Min(6, rawLowest + attackBonus);
				battle.attackBoostedDieRaw = rawLowest; battle.attackBoostedDieFinal = boostedLowest; battle.attackBonusApplied = boostedLowest - rawLowest; battle.attackSkillApplied = true;
				// The dice are re-sorted after the raise because the raised die can overtake
				// others. IndexOf finds the first die with the raised value, so 5,4,3 plus 1 gives
				// 5,4,4 with index 1.
				skillA[lowIdx] = boostedLowest; battle.skillAttackDice = skillA.OrderByDescending(x => x).ToArray();
				battle.attackSkillBonusIndex = Array.IndexOf(battle.skillAttackDice, boostedLowest);
			} else { battle.skillAttackDice = (int[])battle.baseAttackDice.Clone(); battle.attackSkillApplied = false; battle.attackSkillBonusIndex = -1; battle.attackBonusApplied = 0;
				if (battle.baseAttackDice.Length > 0) { battle.attackBoostedDieRaw = battle.baseAttackDice[battle.baseAttackDice.Length - 1]; battle.attackBoostedDieFinal = battle.attackBoostedDieRaw; } }
			// --- Savunma zar modifiertoru ---
			if (State.allowSkillDice && defenseBonus > 0 && battle.baseDefenseDice.Length > 0) {
				// Mirrors the attack side: the defender's lowest die is raised by the defense
				// bonus, capped at 6, and then re-sorted.
				var skillD = (int[])battle.baseDefenseDice.Clone(); int lowIdx = skillD.Length - 1; int rawLowest = skillD[lowIdx]; int boostedLowest = Math.Min(6, rawLowest + defenseBonus);
				battle.defenseBoostedDieRaw = rawLowest; battle.defenseBoostedDieFinal = boostedLowest; battle.defenseBonusApplied = boostedLowest - rawLowest; battle.defenseSkillApplied = true;
				skillD[lowIdx] = boostedLowest; battle.skillDefenseDice = skillD.OrderByDescending(x => x).ToArray();
				battle.defenseSkillBonusIndex = Array.IndexOf(battle.skillDefenseDice, boostedLowest);
			} else { battle.skillDefenseDice = (int[])battle.baseDefenseDice.Clone(); battle.defenseSkillApplied = false; battle.defenseSkillBonusIndex = -1; battle.defenseBonusApplied = 0;
				if (battle.baseDefenseDice.Length > 0) { battle.defenseBoostedDieRaw = battle.baseDefenseDice[battle.baseDefenseDice.Length - 1]; battle.defenseBoostedDieFinal = battle.defenseBoostedDieRaw; } }
			// Effective dice
			battle.attackDice = State.allowSkillDice && battle.attackSkillApplied ? battle.skillAttackDice : battle.baseAttackDice;
			battle.defenseDice = State.allowSkillDice && battle.defenseSkillApplied ? battle.skillDefenseDice : battle.baseDefenseDice;
			// The final losses always add up to the number of compared pairs, the same total as
			// the base outcome.
			for (int i = 0; i < Math.Min(battle.attackDice.Length, battle.defenseDice.Length); i++) { if (battle.attackDice[i] > battle.defenseDice[i]) battle.lostDefense++; else battle.lostAttack++; }
			// True only when the bonus changed who lost which pair.
			battle.attackBonusAlteredOutcome = (battle.lostAttack != baseLostAttack || battle.lostDefense != baseLostDefense);
			// Check if attack bonus was uncompared (saldiri zar sayisi az geldiyse)
			if (battle.attackSkillApplied && battle.attackSkillBonusIndex >= scorePairs) { battle.attackBonusUncompared = true; }
			State.troops[a] -= battle.lostAttack; State.troops[b] -= battle.lostDefense;
			// Only an empty target is captured. That requires the defender to lose every troop, so
			// the attacker lost none in this roll and keeps at least 2 troops; at least one troop
			// therefore moves in. The move is the number of dice used, limited by the troops that
			// can leave and by the cap. For example, 3 dice from a source of 6 move 3 troops and
			// leave 3. If the loser now owns no region, it is marked eliminated and its cards go
			// to the conqueror.
			if (State.troops[b] == 0) { battle.captured = true; State.capturedThisTurn = true; if (State.conquestCountThisTurn != null && State.player < State.conquestCountThisTurn.Length) State.conquestCountThisTurn[State.player]++; int lost = battle.defender; State.owners[b] = State.player; battle.moved = Math.Min(Math.Min(battle.attackDice.Length, State.troops[a] - 1), EffectiveArmyCap); State.troops[a] -= battle.moved; State.troops[b] = battle.moved; if (Owned(lost) == 0) { if (State.eliminated != null && lost < State.eliminated.Length) State.eliminated[lost] = true; var lh = Hand(lost); int count = lh.Count; if (count > 0) { Hand(State.player).AddRange(lh); lh.Clear(); Record(PlayerName(lost) + " elendi! " + count + " kartı " + PlayerName(State.player) + " oyuncusuna devredildi."); } else { Record(PlayerName(lost) + " elendi!"); } } }
			battle.sourceAfter = State.troops[a]; battle.targetAfter = State.troops[b];
			// A follow-up advance is offered only when the source still has troops to spare.
			// FinishCaptureAdvance reads these two ids.
			if (battle.captured && State.troops[a] > 1) { State.advanceSource = a; State.advanceTarget = b; }
			Record(Region(a).name + " → " + Region(b).name + ": kayıp " + battle.lostAttack + " / " + battle.lostDefense + (battle.captured ? " · Fetih!" : ""));
			// In team mode, victory means every region is held by some member of the current
			// player's team, not only by the player.
			if (IsTeamMode) { int myTeam = Team(State.player); if (Map.regions.Count(r => Team(State.owners[r.id]) == myTeam) == Map.regions.Length) { ClearAdvance(); State.winner = myTeam; State.phase = Phase.Finished; Record(TeamName(myTeam) + " tüm dünyayı ele geçirdi. Zafer!"); } }
			else if (Owned(State.player) == Map.regions.Length) { ClearAdvance(); State.winner = State.player; State.phase = Phase.Finished; Record("42 bölge ele geçirildi. Zafer!"); }
			return battle;
		}
		/// <summary>
		/// Zero marks "no pending advance", and both AdvanceMaximum and FinishCaptureAdvance test
		/// for it.
		/// </summary>
		void ClearAdvance() { State.advanceSource = State.advanceTarget = 0; }
		/// <summary>
		/// The maximum is limited by the troops that can leave the source and by the room left in
		/// the target. For example, a source of 7 and a target of 3 under a cap of 10 give min(6,
		/// 7) = 6.
		/// </summary>
		public int AdvanceMaximum { get { return State.advanceSource <= 0 ? 0 : Math.Min(State.troops[State.advanceSource] - 1, EffectiveArmyCap - State.troops[State.advanceTarget]); } }
		/// <summary>
		/// An extra of 0 is allowed and simply closes the pending advance; in every case the
		/// advance is cleared afterwards.
		/// </summary>
		public void FinishCaptureAdvance(int extra) { Active(Phase.Attack); Require(State.advanceSource > 0 && State.advanceTarget > 0, "Ek asker aktarımı yalnız son fetihte yapılabilir."); Require(extra >= 0 && extra <= AdvanceMaximum, "Kaynakta en az bir asker bırak."); int a = State.advanceSource, b = State.advanceTarget; if (extra > 0) { State.troops[a] -= extra; State.troops[b] += extra; Record(Region(a).name + " → " + Region(b).name + ": fetih sonrası +" + extra + " asker."); } ClearAdvance(); }
		public bool Connected(int a, int b) { return OwnedPath(a, b).Length > 0; }
		/// <summary>
		/// Breadth-first search from a through regions held by the player or a teammate, returning
		/// the shortest chain of ids from a to b inclusive, or an empty array. The start must be
		/// the player's own region, and the end the player's own region or that of a teammate who
		/// is not eliminated. prev serves both as the visited set and as the back-links, with -1
		/// marking the start.
		/// </summary>
		public int[] OwnedPath(int a, int b) { if (!regions.ContainsKey(a) || !regions.ContainsKey(b)) return Array.Empty<int>(); if (State.owners[a] != State.player) return Array.Empty<int>(); if (!(State.owners[b] == State.player || (IsTeamMode && Team(State.owners[b]) == Team(State.player) && !IsEliminated(State.owners[b])))) return Array.Empty<int>(); var prev = new Dictionary<int, int>(); prev.Add(a, -1); var q = new Queue<int>(); q.Enqueue(a); while (q.Count > 0) { int cur = q.Dequeue(); if (cur == b) { var path = new List<int>(); int node = b; while (node != -1) { path.Add(node); node = prev[node]; } path.Reverse(); return path.ToArray(); } foreach (int next in Region(cur).neighbors) { if ((State.owners[next] == State.player || (IsTeamMode && Team(State.owners[next]) == Team(State.player))) && !prev.ContainsKey(next)) { prev.Add(next, cur); q.Enqueue(next); } } } return Array.Empty<int>(); }
		/// <summary>
		/// Distant fortify means the rule is enabled and no friendly path exists. Ids outside 1..42
		/// give false.
		/// </summary>
		public bool IsDistantFortify(int a, int b) { if (State == null || a <= 0 || a > 42 || b <= 0 || b > 42) return false; if (!State.allowDistantFortify) return false; return !Connected(a, b); }
		/// <summary>
		/// A source can send everything but one troop, limited by the target's room. A distant move
		/// halves the movable troops, rounding up. For example, 8 troops give 7 movable, or 4 when
		/// the move is distant.
		/// </summary>
		public int MaxFortifyAmount(int a, int b) { if (State == null || a <= 0 || a > 42 || b <= 0 || b > 42) return 0; int movable = State.troops[a] - 1; if (movable <= 0) return 0; int roomLimit = EffectiveArmyCap - State.troops[b]; if (roomLimit <= 0) return 0; return IsDistantFortify(a, b) ? Math.Min((movable + 1) / 2, roomLimit) : Math.Min(movable, roomLimit); }
		/// <summary>
		/// Half of the troops granted this turn, with a minimum of 1 once anything was granted. For
		/// example, 7 granted gives 3 and 1 granted gives 1.
		/// </summary>
		public int DraftAidBudget { get { return State == null || State.draftTotalGranted <= 0 ? 0 : Math.Max(1, State.draftTotalGranted / 2); } }
		/// <summary>
		/// Never negative, even if the recorded aid exceeds the budget.
		/// </summary>
		public int RemainingDraftAidBudget { get { return State == null ? 0 : Math.Max(0, DraftAidBudget - State.draftAidUsed); } }
		/// <summary>
		/// Returns the first failing rule's message, or null. Aid may go only from the current
		/// player's draft reserve to a living teammate's region, within both the turn's aid budget
		/// and the target's room.
		/// </summary>
		public string DonateAidError(int targetRegion, int amount) {
			if (State.winner >= 0) return "Maç sona erdi.";
			if (State.phase != Phase.Draft) return "Yerleştirme aşamasına geç.";
			if (!IsTeamMode) return "Takviye yardımı yalnızca takım modunda kullanılabilir.";
			if (!State.allowDraftAid) return "Takviye yardımı bu maçın kurallarında etkin değil.";
			if (!regions.ContainsKey(targetRegion)) return "Geçerli bir hedef bölge seç.";
			int owner = State.owners[targetRegion];
			if (owner == State.player) return "Kendi bölgene doğrudan yerleştirme yap.";
			if (Team(owner) != Team(State.player)) return "Takviye yardımı yalnızca müttefikine yapılabilir.";
			if (IsEliminated(owner)) return "Elenmiş müttefike yardım gönderilemez.";
			if (amount <= 0) return "En az 1 asker bağışlamalısın.";
			if (amount > State.reserve) return "Yeterli yerleştirme rezervin yok.";
			if (amount > RemainingDraftAidBudget) return "Bu tur kalan müttefik yardım bütçeni (" + RemainingDraftAidBudget + ") aşıyorsun.";
			if (State.troops[targetRegion] >= EffectiveArmyCap) return "Hedef bölge asker sınırına (" + EffectiveArmyCap + ") ulaştı.";
			if (State.troops[targetRegion] + amount > EffectiveArmyCap) return "Hedef bölge en fazla " + (EffectiveArmyCap - State.troops[targetRegion]) + " asker kabul edebilir.";
			return null;
		}
		/// <summary>
		/// The donation spends reserve and counts against the aid budget. It does not change
		/// draftTotalGranted, so the budget itself stays fixed for the turn.
		/// </summary>
		public void DonateAid(int targetRegion, int amount) {
			var err = DonateAidError(targetRegion, amount);
			Require(err == null, err);
			State.troops[targetRegion] += amount;
			State.reserve -= amount;
			State.draftAidUsed += amount;
			int targetOwner = State.owners[targetRegion];
			Record(Region(targetRegion).name + " (" + PlayerName(targetOwner) + "): " + amount + " müttefik takviye yardımı yapıldı.");
		}
		/// <summary>
		/// One fortify per turn. A friendly path is required only when distant fortify is off. A
		/// living ally's region is a valid target in team mode.
		/// </summary>
		public string FortifyError(int a, int b) { if (State.winner >= 0) return "Maç sona erdi."; if (State.phase != Phase.Fortify) return "Takviye aşamasına geç."; if (State.fortified) return "Bu tur aktarım hakkını kullandın."; if (a == b) return "Farklı hedef seç."; if (!regions.ContainsKey(a) || State.owners[a] != State.player) return "Kendi bölgeni kaynak seç."; if (!regions.ContainsKey(b)) return "Bir hedef seç."; int targetOwner = State.owners[b]; bool isSelf = targetOwner == State.player; bool isAlly = IsTeamMode && Team(targetOwner) == Team(State.player); if (!isSelf && !isAlly) return "Hedef bölge sana veya müttefikine ait olmalı."; if (isAlly && IsEliminated(targetOwner)) return "Elenmiş müttefike takviye gönderilemez."; if (!State.allowDistantFortify && !Connected(a, b)) return isAlly ? "Müttefikine kesintisiz dost bölge hattı bulunmuyor." : "Kendi bağlı bölgelerin arasında aktarım yap."; if (State.troops[a] < 2) return "Kaynakta en az iki asker olmalı."; if (State.troops[b] >= EffectiveArmyCap) return "Hedef bölge asker sınırına (" + EffectiveArmyCap + ") ulaştı."; return null; }
		/// <summary>
		/// The limit is taken before any troops move. The distant flag is read afterwards, but it
		/// depends only on ownership, which moving troops does not change, so the log matches the
		/// rule that was applied.
		/// </summary>
		public void Fortify(int a, int b, int n) { var err = FortifyError(a, b); Require(err == null, err); int maxMove = MaxFortifyAmount(a, b); Amount(n, maxMove); State.troops[a] -= n; State.troops[b] += n; State.fortified = true; int targetOwner = State.owners[b]; bool distant = IsDistantFortify(a, b); if (targetOwner != State.player) Record(Region(a).name + " → " + Region(b).name + " (" + PlayerName(targetOwner) + "): " + n + (distant ? " uzak nakil ile müttefik desteği aktarıldı." : " müttefik desteği aktarıldı.")); else Record(Region(a).name + " → " + Region(b).name + ": " + n + (distant ? " asker uzak nakil ile aktarıldı." : " asker aktarıldı.")); }
		/// <summary>
		/// A capture this turn earns one card of kind 0..2. The next player is the first one after
		/// the current index, wrapping around, who is neither eliminated nor landless; if none is
		/// found, the turn stays with the same player. The conquest counters are reset for both the
		/// outgoing and the incoming player, and the new player's reserve also resets the aid
		/// budget base.
		/// </summary>
		public void EndTurn() { Active(Phase.Fortify); Require(State.turn < MaximumTurn, "Bu maçın tur sınırına ulaşıldı."); if (State.capturedThisTurn) { Hand(State.player).Add(random(3)); Record("Bu tur fetih yaptığın için 1 kart kazandın."); } if (State.conquestCountThisTurn != null && State.player < State.conquestCountThisTurn.Length) State.conquestCountThisTurn[State.player] = 0; State.capturedThisTurn = false; State.fortified = false; int from = State.player, next = from; int pC = PlayerCount; for (int i = 1; i <= pC; i++) { int candidate = (from + i) % pC; if (!IsEliminated(candidate) && Owned(candidate) > 0) { next = candidate; break; } } State.player = next; State.turn++; State.phase = Phase.Draft; if (State.conquestCountThisTurn != null && State.player < State.conquestCountThisTurn.Length) State.conquestCountThisTurn[State.player] = 0; State.reserve = Reinforcements(State.player); State.draftTotalGranted = State.reserve; State.draftAidUsed = 0; Record(IsTeamMode ? (PlayerName(State.player) + " (" + TeamName(Team(State.player)) + ") sırası. " + IncomeNote(State.player)) : (State.player == 0 ? "Kırmızı" : "Mavi") + " oyuncunun sırası. " + IncomeNote(State.player)); }
		/// <summary>
		/// Uses the per-player hands when present; otherwise index 0 maps to redCards and every
		/// other index to blueCards.
		/// </summary>
		public List<int> Hand(int player) { if (State.hands != null && player >= 0 && player < State.hands.Length && State.hands[player] != null) return State.hands[player].cards; return player == 0 ? State.redCards : State.blueCards; }
		/// <summary>
		/// At five or more cards, Draft cannot end until a trade is made. When every card is 0, 1
		/// or 2, any five cards contain a valid set, because either one kind appears three times or
		/// all three kinds appear.
		/// </summary>
		public bool MustTrade { get { return Hand(State.player).Count >= 5; } }
		/// <summary>
		/// Bonuses rise through the table, then by 5 per further trade: the sixth trade (trades 5)
		/// gives 15, the next gives 20 and then 25.
		/// </summary>
		public int NextCardBonus { get { int[] values = new int[] { 4, 6, 8, 10, 12, 15 }; if (State.trades >= values.Length) return 15 + (State.trades - 5) * 5; return values[State.trades]; } }
		/// <summary>
		/// Needs three distinct in-range indices. The cards must be all of one kind or one of each
		/// kind; two of a kind plus one other is rejected.
		/// </summary>
		public bool ValidCardSet(int[] indices, int player) { var hand = Hand(player); if (indices == null || indices.Length != 3 || indices.Distinct().Count() != 3 || indices.Any(i => i < 0 || i >= hand.Count)) return false; int kinds = indices.Select(i => hand[i]).Distinct().Count(); return kinds == 1 || kinds == 3; }
		/// <summary>
		/// Returns the first valid triple in ascending index order, or null when none exists. The
		/// player defaults to the current one.
		/// </summary>
		public int[] FindCardSet(int player = -1) { if (player < 0) player = State.player; int c = Hand(player).Count; for (int a = 0; a < c; a++) { for (int b = a + 1; b < c; b++) { for (int d = b + 1; d < c; d++) { int[] s = new int[] { a, b, d }; if (ValidCardSet(s, player)) return s; } } } return null; }
		/// <summary>
		/// Cards are removed from the highest index down, so the lower indices still point at the
		/// chosen cards. The bonus also raises draftTotalGranted, which enlarges this turn's aid
		/// budget.
		/// </summary>
		public int TradeCards(int[] indices) { Active(Phase.Draft); Require(ValidCardSet(indices, State.player), "Üç aynı türden veya her türden bir kart seç."); Require(State.trades < MaximumTrades, "Bu maçın kart takası sınırına ulaşıldı."); int bonus = NextCardBonus; Require(State.reserve <= MaximumReserve - bonus, "Önce elindeki asker hakkını yerleştir."); foreach (int i in indices.OrderByDescending(i => i)) Hand(State.player).RemoveAt(i); State.reserve += bonus; State.draftTotalGranted += bonus; State.trades++; Record("3 kart takas edildi: +" + bonus + " asker hakkı."); return bonus; }
		/// <summary>
		/// Checks common to every version come first: the version range, turn and reserve limits, a
		/// defined phase, region arrays sized 43 and at most 60 history lines.
		/// </summary>
		public void Restore(MatchState s) { Require(s != null && s.version >= 3 && s.version <= 8 && s.turn >= 1 && s.turn <= MaximumTurn && s.winner >= -1 && s.winner <= 5 && Enum.IsDefined(typeof(Phase), s.phase) && s.reserve >= 0 && s.reserve <= MaximumReserve, "Kayıt biçimi geçersiz."); Require(s.owners != null && s.troops != null && s.owners.Length == 43 && s.troops.Length == 43 && s.history != null && s.history.Count <= 60, "Kayıt eksik.");
			// Version 3 is the two-player format with only the legacy card lists. After the checks
			// it is expanded into the per-player tables used by the rest of the engine.
			if (s.version == 3) {
				Require(s.player >= 0 && s.player <= 1 && s.winner >= -1 && s.winner <= 1, "Kayıt oyuncu/zafer geçersiz.");
				foreach (var r in Map.regions) Require(s.owners[r.id] >= 0 && s.owners[r.id] <= 1 && s.troops[r.id] >= 1 && s.troops[r.id] <= MaximumArmy, "Bölge kaydı geçersiz.");
				// A hand above five cards is accepted only in a finished match; otherwise that
				// state could never have been reached through MustTrade.
				Require(s.redCards != null && s.blueCards != null && (s.winner >= 0 || s.redCards.Count <= 5 && s.blueCards.Count <= 5) && s.redCards.Concat(s.blueCards).All(c => c >= 0 && c <= 2), "Kart kaydı geçersiz.");
				// The wrapped hands share the legacy card lists, just as NewMatch sets them up.
				s.playerCount = 2; s.isTeamMode = false; s.gameMode = "standard"; if (string.IsNullOrEmpty(s.player1Name)) s.player1Name = "Elif"; if (string.IsNullOrEmpty(s.player2Name)) s.player2Name = "Kerem"; s.playerNames = new string[] { s.player1Name, s.player2Name }; s.playerTeams = new int[] { 0, 1 }; s.playerIsBot = new bool[] { false, s.computerOpponent }; s.eliminated = new bool[2]; s.hands = new CardHand[] { new CardHand { cards = s.redCards }, new CardHand { cards = s.blueCards } };
				// A two-player win requires the winner to be the current player and to own every
				// region.
				if (s.winner >= 0) Require(s.winner == s.player && Map.regions.All(r => s.owners[r.id] == s.winner), "Zafer kaydı geçersiz.");
				s.teamAName = ""; s.teamBName = ""; s.maxConquestsPerTurn = 0; s.maxArmyPerTerritory = 0; s.playerColors = new int[] { 0, 1 }; s.conquestCountThisTurn = new int[2];
			} else if (s.version == 4) {
				// Version 4 allows only the two-player and six-player layouts, and the active
				// player must be one of them.
				Require(s.playerCount == 2 || s.playerCount == 6, "Oyuncu sayısı geçersiz."); Require(s.player >= 0 && s.player < s.playerCount, "Aktif oyuncu geçersiz.");
				foreach (var r in Map.regions) Require(s.owners[r.id] >= 0 && s.owners[r.id] < s.playerCount && s.troops[r.id] >= 1 && s.troops[r.id] <= MaximumArmy, "Bölge kaydı geçersiz.");
				Require(s.hands != null && s.hands.Length == s.playerCount && s.hands.All(h => h != null && h.cards != null && h.cards.All(c => c >= 0 && c <= 2)), "Kart kaydı geçersiz.");
				Require(s.playerTeams != null && s.playerTeams.Length == s.playerCount && s.playerIsBot != null && s.playerIsBot.Length == s.playerCount && s.eliminated != null && s.eliminated.Length == s.playerCount, "Oyuncu meta kaydı eksik.");
				// A team win requires every region to belong to a member of the winning team.
				if (s.isTeamMode) { Require(s.playerCount == 6, "Takım modu için 6 oyuncu gerekir."); if (s.winner >= 0) Require(s.winner >= 0 && s.winner <= 1 && Map.regions.All(r => s.playerTeams[s.owners[r.id]] == s.winner), "Takım zafer kaydı geçersiz."); } else if (s.winner >= 0) { Require(s.winner == s.player && Map.regions.All(r => s.owners[r.id] == s.winner), "Zafer kaydı geçersiz."); }
				if (s.playerNames == null || s.playerNames.Length < s.playerCount) s.playerNames = Enumerable.Range(0, s.playerCount).Select(i => "Oyuncu " + (i + 1)).ToArray();
				if (string.IsNullOrEmpty(s.player1Name)) s.player1Name = s.playerNames[0];
				if (string.IsNullOrEmpty(s.player2Name) && s.playerNames.Length > 1) s.player2Name = s.playerNames[1];
				if (s.redCards == null) s.redCards = s.hands[0].cards;
				if (s.blueCards == null && s.hands.Length > 1) s.blueCards = s.hands[1].cards;
				// Fields introduced after version 4 get neutral defaults: no custom team names, no
				// limits, colors by index and zeroed conquest counters.
				s.teamAName = ""; s.teamBName = ""; s.maxConquestsPerTurn = 0; s.maxArmyPerTerritory = 0; s.playerColors = Enumerable.Range(0, s.playerCount).Select(i => i % 6).ToArray(); s.conquestCountThisTurn = new int[s.playerCount];
			} else if (s.version == 5) {
				// Version 5 allows 2 to 6 players split 1 to 3 per team, with at least one human.
				Require(s.playerCount >= 2 && s.playerCount <= 6, "Oyuncu sayısı geçersiz."); Require(s.player >= 0 && s.player < s.playerCount, "Aktif oyuncu geçersiz.");
				foreach (var r in Map.regions) Require(s.owners[r.id] >= 0 && s.owners[r.id] < s.playerCount && s.troops[r.id] >= 1 && s.troops[r.id] <= MaximumArmy, "Bölge kaydı geçersiz.");
				Require(s.hands != null && s.hands.Length == s.playerCount && s.hands.All(h => h != null && h.cards != null && h.cards.All(c => c >= 0 && c <= 2)), "Kart kaydı geçersiz.");
				Require(s.playerTeams != null && s.playerTeams.Length == s.playerCount && s.playerIsBot != null && s.playerIsBot.Length == s.playerCount && s.eliminated != null && s.eliminated.Length == s.playerCount, "Oyuncu meta kaydı eksik.");
				{
					int team0Count = s.playerTeams.Count(t => t == 0);
					int team1Count = s.playerTeams.Count(t => t == 1);
					Require(team0Count >= 1 && team0Count <= 3 && team1Count >= 1 && team1Count <= 3 && (team0Count + team1Count) == s.playerCount, "Takım dağılımı geçersiz.");
					Require(s.playerIsBot.Any(b => !b), "En az bir insan oyuncu bulunmalıdır.");
					if (s.isTeamMode) { if (s.winner >= 0) Require(s.winner >= 0 && s.winner <= 1 && Map.regions.All(r => s.playerTeams[s.owners[r.id]] == s.winner), "Takım zafer kaydı geçersiz."); } else if (s.winner >= 0) { Require(s.winner == s.player && Map.regions.All(r => s.owners[r.id] == s.winner), "Zafer kaydı geçersiz."); }
					if (s.playerNames == null || s.playerNames.Length < s.playerCount) s.playerNames = Enumerable.Range(0, s.playerCount).Select(i => "Oyuncu " + (i + 1)).ToArray();
					if (string.IsNullOrEmpty(s.player1Name)) s.player1Name = s.playerNames[0];
					if (string.IsNullOrEmpty(s.player2Name) && s.playerNames.Length > 1) s.player2Name = s.playerNames[1];
					if (s.redCards == null && s.hands.Length > 0) s.redCards = s.hands[0].cards;
					if (s.blueCards == null && s.hands.Length > 1) s.blueCards = s.hands[1].cards;
					s.teamAName = ""; s.teamBName = ""; s.maxConquestsPerTurn = 0; s.maxArmyPerTerritory = 0; s.playerColors = Enumerable.Range(0, s.playerCount).Select(i => i % 6).ToArray(); s.conquestCountThisTurn = new int[s.playerCount];
				}
			} else if (s.version == 6) {
				// Version 6 adds rule options, which must come from the configured choices. Stored
				// troops are bounded by the match's own cap when it sets one.
				Require(s.playerCount >= 2 && s.playerCount <= 6, "Oyuncu sayısı geçersiz."); Require(s.player >= 0 && s.player < s.playerCount, "Aktif oyuncu geçersiz.");
				Require(MatchConfig.ConquestLimitOptions.Contains(s.maxConquestsPerTurn), "Geçersiz fetih sınırı kaydı."); Require(MatchConfig.ArmyCapOptions.Contains(s.maxArmyPerTerritory), "Geçersiz bölge asker sınırı kaydı.");
				int armyCapForValidation = s.maxArmyPerTerritory > 0 ? s.maxArmyPerTerritory : MaximumArmy;
				foreach (var r in Map.regions) Require(s.owners[r.id] >= 0 && s.owners[r.id] < s.playerCount && s.troops[r.id] >= 1 && s.troops[r.id] <= armyCapForValidation, "Bölge kaydı geçersiz.");
				// Each player needs a distinct color index in 0..5.
				Require(s.playerColors != null && s.playerColors.Length == s.playerCount, "Oyuncu renk kaydı eksik."); Require(s.playerColors.All(c => c >= 0 && c <= 5), "Oyuncu rengi geçersiz."); Require(s.playerColors.Distinct().Count() == s.playerCount, "Oyuncu renkleri benzersiz olmalıdır.");
				// The current player's conquest counter may not exceed the active limit, and
				// custom team names may have at most 24 characters.
				Require(s.conquestCountThisTurn != null && s.conquestCountThisTurn.Length == s.playerCount, "Fetih sayacı kaydı eksik."); Require(s.conquestCountThisTurn.All(c => c >= 0), "Fetih sayacı negatif olamaz."); if (s.maxConquestsPerTurn > 0) Require(s.conquestCountThisTurn[s.player] <= s.maxConquestsPerTurn, "Fetih sayacı sınırı aşamaz."); Require(s.teamAName == null || s.teamAName.Length <= 24, "Takım A adı çok uzun."); Require(s.teamBName == null || s.teamBName.Length <= 24, "Takım B adı çok uzun."); Require(s.hands != null && s.hands.Length == s.playerCount && s.hands.All(h => h != null && h.cards != null && h.cards.All(c => c >= 0 && c <= 2)), "Kart kaydı geçersiz.");
				Require(s.playerTeams != null && s.playerTeams.Length == s.playerCount && s.playerIsBot != null && s.playerIsBot.Length == s.playerCount && s.eliminated != null && s.eliminated.Length == s.playerCount, "Oyuncu meta kaydı eksik.");
				{
					int team0Count = s.playerTeams.Count(t => t == 0);
					int team1Count = s.playerTeams.Count(t => t == 1);
					Require(team0Count >= 1 && team0Count <= 3 && team1Count >= 1 && team1Count <= 3 && (team0Count + team1Count) == s.playerCount, "Takım dağılımı geçersiz.");
					Require(s.playerIsBot.Any(b => !b), "En az bir insan oyuncu bulunmalıdır.");
					if (s.isTeamMode) { if (s.winner >= 0) Require(s.winner >= 0 && s.winner <= 1 && Map.regions.All(r => s.playerTeams[s.owners[r.id]] == s.winner), "Takım zafer kaydı geçersiz."); } else if (s.winner >= 0) { Require(s.winner == s.player && Map.regions.All(r => s.owners[r.id] == s.winner), "Zafer kaydı geçersiz."); }
					if (s.playerNames == null || s.playerNames.Length < s.playerCount) s.playerNames = Enumerable.Range(0, s.playerCount).Select(i => "Oyuncu " + (i + 1)).ToArray();
					if (string.IsNullOrEmpty(s.player1Name)) s.player1Name = s.playerNames[0];
					if (string.IsNullOrEmpty(s.player2Name) && s.playerNames.Length > 1) s.player2Name = s.playerNames[1];
					if (s.redCards == null && s.hands.Length > 0) s.redCards = s.hands[0].cards;
					if (s.blueCards == null && s.hands.Length > 1) s.blueCards = s.hands[1].cards;
				}
			} else {
				// Versions 7 and 8 get the same structural checks as version 6 and keep their
				// stored colors, limits and team names unchanged.
				Require(s.playerCount >= 2 && s.playerCount <= 6, "Oyuncu sayısı geçersiz."); Require(s.player >= 0 && s.player < s.playerCount, "Aktif oyuncu geçersiz.");
				Require(MatchConfig.ConquestLimitOptions.Contains(s.maxConquestsPerTurn), "Geçersiz fetih sınırı kaydı."); Require(MatchConfig.ArmyCapOptions.Contains(s.maxArmyPerTerritory), "Geçersiz bölge asker sınırı kaydı.");
				int armyCapForValidation = s.maxArmyPerTerritory > 0 ? s.maxArmyPerTerritory : MaximumArmy;
				foreach (var r in Map.regions) Require(s.owners[r.id] >= 0 && s.owners[r.id] < s.playerCount && s.troops[r.id] >= 1 && s.troops[r.id] <= armyCapForValidation, "Bölge kaydı geçersiz.");
				Require(s.playerColors != null && s.playerColors.Length == s.playerCount, "Oyuncu renk kaydı eksik."); Require(s.playerColors.All(c => c >= 0 && c <= 5), "Oyuncu rengi geçersiz."); Require(s.playerColors.Distinct().Count() == s.playerCount, "Oyuncu renkleri benzersiz olmalıdır.");
				Require(s.conquestCountThisTurn != null && s.conquestCountThisTurn.Length == s.playerCount, "Fetih sayacı kaydı eksik."); Require(s.conquestCountThisTurn.All(c => c >= 0), "Fetih sayacı negatif olamaz."); if (s.maxConquestsPerTurn > 0) Require(s.conquestCountThisTurn[s.player] <= s.maxConquestsPerTurn, "Fetih sayacı sınırı aşamaz."); Require(s.teamAName == null || s.teamAName.Length <= 24, "Takım A adı çok uzun."); Require(s.teamBName == null || s.teamBName.Length <= 24, "Takım B adı çok uzun."); Require(s.hands != null && s.hands.Length == s.playerCount && s.hands.All(h => h != null && h.cards != null && h.cards.All(c => c >= 0 && c <= 2)), "Kart kaydı geçersiz.");
				Require(s.playerTeams != null && s.playerTeams.Length == s.playerCount && s.playerIsBot != null && s.playerIsBot.Length == s.playerCount && s.eliminated != null && s.eliminated.Length == s.playerCount, "Oyuncu meta kaydı eksik.");
				{
					int team0Count = s.playerTeams.Count(t => t == 0);
					int team1Count = s.playerTeams.Count(t => t == 1);
					Require(team0Count >= 1 && team0Count <= 3 && team1Count >= 1 && team1Count <= 3 && (team0Count + team1Count) == s.playerCount, "Takım dağılımı geçersiz.");
					Require(s.playerIsBot.Any(b => !b), "En az bir insan oyuncu bulunmalıdır.");
					if (s.isTeamMode) { if (s.winner >= 0) Require(s.winner >= 0 && s.winner <= 1 && Map.regions.All(r => s.playerTeams[s.owners[r.id]] == s.winner), "Takım zafer kaydı geçersiz."); } else if (s.winner >= 0) { Require(s.winner == s.player && Map.regions.All(r => s.owners[r.id] == s.winner), "Zafer kaydı geçersiz."); }
					if (s.playerNames == null || s.playerNames.Length < s.playerCount) s.playerNames = Enumerable.Range(0, s.playerCount).Select(i => "Oyuncu " + (i + 1)).ToArray();
					if (string.IsNullOrEmpty(s.player1Name)) s.player1Name = s.playerNames[0];
					if (string.IsNullOrEmpty(s.player2Name) && s.playerNames.Length > 1) s.player2Name = s.playerNames[1];
					if (s.redCards == null && s.hands.Length > 0) s.redCards = s.hands[0].cards;
					if (s.blueCards == null && s.hands.Length > 1) s.blueCards = s.hands[1].cards;
				}
			}
			// Levels in versions up to 6 use the 0..2 scale. Later versions use 0..5 and also
			// store per-player levels, which are checked only for bot slots.
			if (s.version <= 6) { Require(s.computerLevel >= 0 && s.computerLevel <= 2, "Bilgisayar seviyesi kaydı geçersiz."); }
			else { Require(s.computerLevel >= 0 && s.computerLevel <= 5, "Bilgisayar seviyesi kaydı geçersiz."); Require(s.playerBotLevels != null && s.playerBotLevels.Length == s.playerCount, "Bot seviyeleri kaydı eksik."); Require(s.playerBotLevels.Select((lvl, idx) => !s.playerIsBot[idx] || (lvl >= 0 && lvl <= 5)).All(x => x), "Bot seviyesi kaydı geçersiz."); Require(s.draftTotalGranted >= 0, "Toplam takviye kaydı geçersiz."); Require(s.draftAidUsed >= 0, "Takviye yardımı kaydı geçersiz."); }
			// Saves older than version 8 have no combat cards, so their stocks are zeroed.
			if (s.version < 8) { s.combatCardFocusStocks = new int[s.playerCount]; s.combatCardPrecisionStocks = new int[s.playerCount]; s.isCombatCardPrototypeMatch = false; }
			else { Require(s.combatCardFocusStocks != null && s.combatCardFocusStocks.Length == s.playerCount, "Odak kartı stok kaydı geçersiz."); Require(s.combatCardPrecisionStocks != null && s.combatCardPrecisionStocks.Length == s.playerCount, "İsabet kartı stok kaydı geçersiz."); }
// Cross-field rules: reserve can remain only during Draft, Finished goes with a winner, and a
// stored advance is either empty or a real pending advance between two adjacent regions of the
// current player during Attack. State is replaced only after every check passes, so a rejected
// save leaves the current match as it was, though the back-filled fields of s may already be
// changed.
Require(s.phase == Phase.Draft || s.reserve == 0, "Kayıt aşaması geçersiz."); Require((s.phase == Phase.Finished) == (s.winner >= 0), "Kayıt sonucu geçersiz."); Require(s.trades >= 0 && s.trades <= MaximumTrades, "Kart takası sınır kaydı geçersiz."); Require(s.history.All(x => x != null && x.Length < 1000), "Kayıt geçmişi geçersiz."); Require(s.computerLevel >= 0 && (s.version <= 6 ? s.computerLevel <= 2 : s.computerLevel <= 5), "Bilgisayar seviyesi kaydı geçersiz."); bool emptyAdvance = s.advanceSource == 0 && s.advanceTarget == 0; bool validAdvance = regions.ContainsKey(s.advanceSource) && regions.ContainsKey(s.advanceTarget) && s.advanceSource != s.advanceTarget; Require(emptyAdvance || (validAdvance && s.phase == Phase.Attack && s.winner < 0 && s.owners[s.advanceSource] == s.player && s.owners[s.advanceTarget] == s.player && s.troops[s.advanceSource] > 1 && Region(s.advanceSource).neighbors.Contains(s.advanceTarget)), "Fetih aktarımı kaydı geçersiz."); State = s; }
	}
}
