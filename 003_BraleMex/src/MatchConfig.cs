/*
 * Holds a lobby setup of six seats split into teams 0 and 1, plus rule options, and turns it into
 * a turn order. Factory methods build fixed presets, callers edit slots and options, and Validate
 * returns the first error message or null. GetOrderedMatchSlots interleaves the two teams' active
 * slots, and the index helpers map between a slot id and its place in that order, so changing
 * slots shifts those indices. Counts and lists skip null entries and treat a null list as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleMex
{
    /// <summary>
    /// One seat in the lobby. Validate holds slotId to 0 to 5 and teamId to 0 or 1, and a negative
    /// colorIndex means the color is derived from the slot id.
    /// </summary>
    [Serializable]
    public class MatchSlot
    {
        public int slotId;
        public int teamId;
        public SlotType slotType;
        public string name = "";
        public int botLevel = 1;         // 0 to 5
        public bool isActive;
        public int colorIndex = -1;      // 0 to 5

        public bool IsBot  => slotType == SlotType.Bot;
        public bool IsHuman => slotType == SlotType.Human;

        /// <summary>
        /// Copies every field into a new slot, so edits to the copy do not reach the original.
        /// </summary>
        public MatchSlot Clone()
        {
            return new MatchSlot
            {
                slotId = slotId,
                teamId = teamId,
                slotType = slotType,
                name = name,
                botLevel = botLevel,
                isActive = isActive,
                colorIndex = colorIndex
            };
        }
    }

    [Serializable]
    public class MatchConfig
    {
        public string   preset = "2v2";
        public List<MatchSlot> slots = new List<MatchSlot>();
        public int      botDifficulty = 1;
        public int      firstPlayerChoice = -1; // -1 = Random, 0/1 teams (1v1), or slotId (0 to 5)
        public string   teamAName = "";
        public string   teamBName = "";

        /// <summary>
        /// These two caps must each equal a value in ConquestLimitOptions or ArmyCapOptions for
        /// Validate to pass; the default 0 is the first entry of both.
        /// </summary>
        public int      maxConquestsPerTurn;
        public int      maxArmyPerTerritory;
        public bool     allowDistantFortify;
        public bool     allowDraftAid;
        public bool     allowSkillDice;
        public bool     isCombatCardPrototype;

        // ==================== DERIVED UTILITIES ====================

        public int ActiveCount =>
            slots == null ? 0 : slots.Count(s => s != null && s.isActive);

        public int HumanCount =>
            slots == null ? 0 : slots.Count(s => s != null && s.isActive && s.IsHuman);

        public int BotCount =>
            slots == null ? 0 : slots.Count(s => s != null && s.isActive && s.IsBot);

        public int TeamCount(int teamId) =>
            slots == null ? 0 : slots.Count(s => s != null && s.isActive && s.teamId == teamId);

        public int TeamHumanCount(int teamId) =>
            slots == null ? 0 : slots.Count(s => s != null && s.isActive && s.teamId == teamId && s.IsHuman);

        public int TeamBotCount(int teamId) =>
            slots == null ? 0 : slots.Count(s => s != null && s.isActive && s.teamId == teamId && s.IsBot);

        /// <summary>
        /// Compares only teams 0 and 1 by active seats, so two against one is unbalanced. Validate
        /// still accepts such a setup.
        /// </summary>
        public bool IsUnbalanced =>
            TeamCount(0) != TeamCount(1);

        public List<MatchSlot> ActiveSlots =>
            slots == null ? new List<MatchSlot>() : slots.Where(s => s != null && s.isActive).ToList();

        /// <summary>
        /// Unlike ActiveTeamSlots, this keeps inactive slots, so a preset's disabled seats on that
        /// team are included.
        /// </summary>
        public List<MatchSlot> TeamSlots(int teamId) =>
            slots == null ? new List<MatchSlot>() : slots.Where(s => s != null && s.teamId == teamId).ToList();

        public List<MatchSlot> ActiveTeamSlots(int teamId) =>
            slots == null ? new List<MatchSlot>() : slots.Where(s => s != null && s.isActive && s.teamId == teamId).ToList();

        // ==================== TEAM NAME AND COLOR SANITIZATION ====================

        public static string SanitizeTeamName(string name)
        {
            // Blank input gives an empty string. Otherwise tags in angle brackets are removed,
            // then control characters, then outer spaces, and the result is cut to 24 characters.
            // For example, "  <b>Kartal</b>" with a trailing newline loses its tags, then the
            // newline, then the spaces, leaving "Kartal".
            if (string.IsNullOrWhiteSpace(name)) return "";
            string sanitized = System.Text.RegularExpressions.Regex.Replace(name, "<[^>]*>", "");
            var sb = new System.Text.StringBuilder();
            foreach (char c in sanitized)
            {
                if (!char.IsControl(c))
                    sb.Append(c);
            }
            string finalName = sb.ToString().Trim();
            // The 24-character cut matches the length check in Validate, so a sanitized name
            // passes it.
            if (finalName.Length > 24)
                finalName = finalName.Substring(0, 24);
            return finalName;
        }

        /// <summary>
        /// A blank name falls back to a default label, and stored names are trimmed. Any other team
        /// id is numbered from one, so team 2 is shown as "Takım 3".
        /// </summary>
        public string GetEffectiveTeamName(int teamId)
        {
            if (teamId == 0)
                return string.IsNullOrWhiteSpace(teamAName) ? "Takım A" : teamAName.Trim();
            if (teamId == 1)
                return string.IsNullOrWhiteSpace(teamBName) ? "Takım B" : teamBName.Trim();
            return "Takım " + (teamId + 1);
        }

        /// <summary>
        /// Uses the slot's own color when it is 0 to 5. Otherwise, or when no slot has that id, the
        /// id modulo 6 is used, so an unknown slotId 7 gets color 1.
        /// </summary>
        public int GetEffectiveColorIndex(int slotId)
        {
            var s = slots != null ? slots.FirstOrDefault(sl => sl != null && sl.slotId == slotId) : null;
            if (s != null && s.colorIndex >= 0 && s.colorIndex <= 5)
                return s.colorIndex;
            return slotId % 6;
        }

        // ==================== DUELLO CONTROL HELPERS ====================

        public static readonly string[] BotDifficultyNames =
            { "Acemi", "Kolay", "Rahat", "Dengeli", "Zor", "Uzman" };

        /// <summary>
        /// Validate accepts only the values listed here, and the Cycle methods step through them in
        /// this order.
        /// </summary>
        public static readonly int[] ConquestLimitOptions =
            { 0, 1, 2, 3, 5, 10 };

        public static readonly int[] ArmyCapOptions =
            { 0, 10, 20, 30, 50, 100 };

        /// <summary>
        /// Moves to the next allowed value and wraps around: 3 goes to 5, and 10 goes back to 0. A
        /// value not in the list counts as index 0, so 4 becomes 1.
        /// </summary>
        public void CycleConquestLimit()
        {
            int idx = Array.IndexOf(ConquestLimitOptions, maxConquestsPerTurn);
            if (idx < 0) idx = 0;
            maxConquestsPerTurn = ConquestLimitOptions[(idx + 1) % ConquestLimitOptions.Length];
        }

        /// <summary>
        /// Steps the same way as CycleConquestLimit: 50 goes to 100, 100 wraps to 0, and an
        /// unlisted 40 becomes 10.
        /// </summary>
        public void CycleArmyCap()
        {
            int idx = Array.IndexOf(ArmyCapOptions, maxArmyPerTerritory);
            if (idx < 0) idx = 0;
            maxArmyPerTerritory = ArmyCapOptions[(idx + 1) % ArmyCapOptions.Length];
        }

        // ==================== CLONE AND FACTORY METHODS ====================

        public MatchConfig Clone()
        {
            // Each slot is copied through MatchSlot.Clone and null entries stay null, so the
            // copy's list can be edited on its own. A null list becomes an empty one.
            return new MatchConfig
            {
                preset = preset,
                botDifficulty = botDifficulty,
                firstPlayerChoice = firstPlayerChoice,
                teamAName = teamAName,
                teamBName = teamBName,
                maxConquestsPerTurn = maxConquestsPerTurn,
                maxArmyPerTerritory = maxArmyPerTerritory,
                allowDistantFortify = allowDistantFortify,
                allowDraftAid = allowDraftAid,
                allowSkillDice = allowSkillDice,
                isCombatCardPrototype = isCombatCardPrototype,
                slots = slots != null ? slots.Select(s => s == null ? null : s.Clone()).ToList() : new List<MatchSlot>()
            };
        }

        /// <summary>
        /// Every preset builds six slots with ids 0 to 5. Ids 0 to 2 are on team 0 and 3 to 5 on
        /// team 1, each with its own color. Only type, name and isActive differ between presets.
        /// Slot 0 is the active human host, which meets the online rule in Validate. Rule flags
        /// stay false and both caps stay 0.
        /// </summary>
        public static MatchConfig CreateDefault(string preset = "2v2", string hostName = "Elif")
        {
            var c = new MatchConfig { preset = preset, botDifficulty = 1, firstPlayerChoice = -1 };
            // A blank host name falls back to the default name, so the name check in Validate does
            // not fail on it.
            string cleanHost = !string.IsNullOrWhiteSpace(hostName) ? hostName.Trim() : "Elif";

            // Only slot 0 (human) and slot 3 (bot) are active, giving one seat per side.
            if (preset == "1v1")
            {
                c.slots = new List<MatchSlot>
                {
                    new MatchSlot { slotId = 0, teamId = 0, slotType = SlotType.Human, name = cleanHost, isActive = true, colorIndex = 0 },
                    new MatchSlot { slotId = 1, teamId = 0, slotType = SlotType.Bot,   name = "Bot Beta", isActive = false, colorIndex = 1 },
                    new MatchSlot { slotId = 2, teamId = 0, slotType = SlotType.Bot,   name = "Bot Delta", isActive = false, colorIndex = 2 },
                    new MatchSlot { slotId = 3, teamId = 1, slotType = SlotType.Bot,   name = "Bot Alfa", isActive = true, colorIndex = 3 },
                    new MatchSlot { slotId = 4, teamId = 1, slotType = SlotType.Bot,   name = "Bot Gama", isActive = false, colorIndex = 4 },
                    new MatchSlot { slotId = 5, teamId = 1, slotType = SlotType.Bot,   name = "Bot Epsilon", isActive = false, colorIndex = 5 }
                };
            }
            else if (preset == "3v3")
            {
                // All six seats are active: three humans on team 0 against three bots on team 1.
                c.slots = new List<MatchSlot>
                {
                    new MatchSlot { slotId = 0, teamId = 0, slotType = SlotType.Human, name = cleanHost, isActive = true, colorIndex = 0 },
                    new MatchSlot { slotId = 1, teamId = 0, slotType = SlotType.Human, name = "Can", isActive = true, colorIndex = 1 },
                    new MatchSlot { slotId = 2, teamId = 0, slotType = SlotType.Human, name = "Zeynep", isActive = true, colorIndex = 2 },
                    new MatchSlot { slotId = 3, teamId = 1, slotType = SlotType.Bot,   name = "Bot Alfa", isActive = true, colorIndex = 3 },
                    new MatchSlot { slotId = 4, teamId = 1, slotType = SlotType.Bot,   name = "Bot Beta", isActive = true, colorIndex = 4 },
                    new MatchSlot { slotId = 5, teamId = 1, slotType = SlotType.Bot,   name = "Bot Gama", isActive = true, colorIndex = 5 }
                };
            }
            else
            {
                // Any unknown preset string ends up here and is rewritten as 2v2, so the stored
                // preset names the layout that was built.
                c.preset = "2v2";
                c.slots = new List<MatchSlot>
                {
                    new MatchSlot { slotId = 0, teamId = 0, slotType = SlotType.Human, name = cleanHost, isActive = true, colorIndex = 0 },
                    new MatchSlot { slotId = 1, teamId = 0, slotType = SlotType.Human, name = "İnsan oyuncu", isActive = true, colorIndex = 1 },
                    new MatchSlot { slotId = 2, teamId = 0, slotType = SlotType.Bot,   name = "Bot Delta", isActive = false, colorIndex = 2 },
                    new MatchSlot { slotId = 3, teamId = 1, slotType = SlotType.Bot,   name = "Bot Alfa", isActive = true, colorIndex = 3 },
                    new MatchSlot { slotId = 4, teamId = 1, slotType = SlotType.Bot,   name = "Bot Beta", isActive = true, colorIndex = 4 },
                    new MatchSlot { slotId = 5, teamId = 1, slotType = SlotType.Bot,   name = "Bot Gama", isActive = false, colorIndex = 5 }
                };
            }

            return c;
        }

        public static MatchConfig Create1v1(int botDifficulty = 1, int firstPlayerChoice = -1, string hostName = "Elif")
        {
            // Starts from the 1v1 layout and copies botDifficulty into every bot slot, inactive
            // ones too, so a bot enabled later keeps the chosen level. It also turns on the three
            // rule flags. The level is not range-checked here; Validate does that.
            MatchConfig c = CreateDefault("1v1", hostName);
            c.botDifficulty = botDifficulty;
            foreach (var s in c.slots) if (s.IsBot) s.botLevel = botDifficulty;
            c.firstPlayerChoice = firstPlayerChoice;
            c.allowDistantFortify = true;
            c.allowDraftAid = true;
            c.allowSkillDice = true;
            return c;
        }

        public static MatchConfig Create2v2(int botDifficulty = 1, int firstPlayerChoice = -1, string hostName = "Elif")
        {
            // Same steps as Create1v1, applied to the 2v2 layout.
            MatchConfig c = CreateDefault("2v2", hostName);
            c.botDifficulty = botDifficulty;
            foreach (var s in c.slots) if (s.IsBot) s.botLevel = botDifficulty;
            c.firstPlayerChoice = firstPlayerChoice;
            c.allowDistantFortify = true;
            c.allowDraftAid = true;
            c.allowSkillDice = true;
            return c;
        }

        public static MatchConfig Create3v3(int botDifficulty = 1, int firstPlayerChoice = -1, string hostName = "Elif")
        {
            // Same steps as Create1v1, applied to the 3v3 layout.
            MatchConfig c = CreateDefault("3v3", hostName);
            c.botDifficulty = botDifficulty;
            foreach (var s in c.slots) if (s.IsBot) s.botLevel = botDifficulty;
            c.firstPlayerChoice = firstPlayerChoice;
            c.allowDistantFortify = true;
            c.allowDraftAid = true;
            c.allowSkillDice = true;
            return c;
        }

        // ==================== STRICT VALIDATION ====================

        public string Validate(bool isOnline = false)
        {
            // Checks run in a fixed order and the first failure's message is returned; null means
            // valid. Later checks rely on earlier ones, since slot fields are read only after null
            // entries are ruled out.
            if (slots == null || slots.Count < 2)
                return "En az 2 yuva tanımlanmalıdır.";

            if (slots.Any(s => s == null))
                return "Yuva listesinde geçersiz boş (null) kayıt var.";

            if (slots.Any(s => s.slotId < 0 || s.slotId > 5))
                return "Yuva kimliği 0 ile 5 arasında olmalıdır.";

            var slotIds = slots.Select(s => s.slotId).ToList();
            if (slotIds.Distinct().Count() != slotIds.Count)
                return "Yuva kimlikleri benzersiz olmalıdır.";

            if (slots.Any(s => s.teamId != 0 && s.teamId != 1))
                return "Takım kimliği geçersiz (yalnızca 0 veya 1 olmalıdır).";

            // Enum.IsDefined catches integers cast to SlotType that name no member.
            if (slots.Any(s => !Enum.IsDefined(typeof(SlotType), s.slotType)))
                return "Yuva türü geçersiz (yalnızca İnsan veya Bot olmalıdır).";

            var active = slots.Where(s => s.isActive).ToList();
            if (active.Count < 2 || active.Count > 6)
                return "Toplam oyuncu sayısı 2 ile 6 arasında olmalıdır.";

            int teamACount = active.Count(s => s.teamId == 0);
            int teamBCount = active.Count(s => s.teamId == 1);

            // Each side needs 1 to 3 active seats, but the sides may differ in size, so 1 against
            // 3 passes.
            if (teamACount < 1 || teamACount > 3)
                return "Takım A'da en az 1, en fazla 3 oyuncu olmalıdır.";

            if (teamBCount < 1 || teamBCount > 3)
                return "Takım B'de en az 1, en fazla 3 oyuncu olmalıdır.";

            if (!active.Any(s => s.IsHuman))
                return "Maçta en az 1 insan oyuncu bulunmalıdır.";

            // Bot levels are checked only on active slots, so an inactive bot may hold any level.
            if (active.Any(s => s.IsBot && (s.botLevel < 0 || s.botLevel > 5)))
                return "Bot seviyesi geçersiz.";

            // Compares the interleaved turn order with the active list, so that every active seat
            // has a place in the order.
            var ordered = GetOrderedMatchSlots();
            if (ordered == null || ordered.Count != active.Count)
                return "Aktif yuva sayısı ile sıra dizilimi sayısı uyuşmuyor.";

            if (isOnline)
            {
                var hostSlot = slots.FirstOrDefault(s => s != null && s.slotId == 0);
                if (hostSlot == null || !hostSlot.isActive || !hostSlot.IsHuman)
                    return "Çevrimiçi modda oda sahibi bir insan yuvasında olmalıdır.";
            }

            foreach (var s in active)
            {
                if (string.IsNullOrWhiteSpace(s.name))
                    return "Bütün oyuncuların geçerli bir adı olmalıdır.";
            }

            if (botDifficulty < 0 || botDifficulty > 5)
                return "Bot zorluk seviyesi geçersiz.";

            // The values 0 and 1 pass without a slot lookup because they may name a team, and any
            // negative value skips the check as well. Any other value must match an active slot,
            // so 4 fails when slot 4 is inactive.
            if (firstPlayerChoice >= 0 && firstPlayerChoice != 0 && firstPlayerChoice != 1)
            {
                if (!active.Any(s => s.slotId == firstPlayerChoice))
                    return "Seçilen ilk oyuncu geçerli bir aktif yuvaya ait olmalıdır.";
            }

            // Lengths are measured on the stored names before any trimming.
            if (teamAName != null && teamAName.Length > 24) return "Takım A adı en fazla 24 karakter olabilir.";
            if (teamBName != null && teamBName.Length > 24) return "Takım B adı en fazla 24 karakter olabilir.";

            if (!ConquestLimitOptions.Contains(maxConquestsPerTurn))
                return "Geçersiz fetih sınırı değeri.";
            if (!ArmyCapOptions.Contains(maxArmyPerTerritory))
                return "Geçersiz bölge asker sınırı değeri.";

            // A negative colorIndex falls back to slotId modulo 6, as in GetEffectiveColorIndex.
            // So slot 4 with -1 takes color 4 and clashes with another active slot set to 4, while
            // a stored 7 fails the range test.
            var activeColors = active.Select(s => s.colorIndex >= 0 ? s.colorIndex : s.slotId % 6).ToList();
            if (activeColors.Any(c => c < 0 || c > 5))
                return "Oyuncu rengi 0 ile 5 arasında olmalıdır.";
            if (activeColors.Distinct().Count() != activeColors.Count)
                return "Aktif oyuncuların renkleri birbirinden farklı olmalıdır.";

            return null;
        }

        /// <summary>
        /// Both wrappers run the full Validate again on each call.
        /// </summary>
        public bool IsValid(bool isOnline = false) => Validate(isOnline) == null;

        public string GetValidationError(bool isOnline = false) => Validate(isOnline);

        // ==================== STRICT INTERLEAVED TURN ORDER ====================

        public List<MatchSlot> GetOrderedMatchSlots()
        {
            // Alternates team 0 and team 1 in slot-list order, then appends what is left of the
            // larger team. For example, team A slots 0, 1 and team B slots 3, 4, 5 give 0, 3, 1,
            // 4, 5. When team 0 has an active seat, it moves first.
            if (slots == null) return new List<MatchSlot>();
            var teamA = slots.Where(s => s != null && s.isActive && s.teamId == 0).ToList();
            var teamB = slots.Where(s => s != null && s.isActive && s.teamId == 1).ToList();

            var ordered = new List<MatchSlot>();
            int maxLen = Math.Max(teamA.Count, teamB.Count);

            for (int i = 0; i < maxLen; i++)
            {
                if (i < teamA.Count) ordered.Add(teamA[i]);
                if (i < teamB.Count) ordered.Add(teamB[i]);
            }

            return ordered;
        }

        /// <summary>Returns the turn-order playerIndex (0 to 5) for a specific slotId.</summary>
        public int GetPlayerIndexForSlot(int slotId)
        {
            // Rebuilds the order on each call, and an inactive or unknown slot gives -1. With the
            // order 0, 3, 1, 4, 5, slot 4 gives index 3.
            var ordered = GetOrderedMatchSlots();
            for (int i = 0; i < ordered.Count; i++)
            {
                if (ordered[i].slotId == slotId) return i;
            }
            return -1;
        }

        /// <summary>Returns the slotId for a specific turn-order playerIndex (0 to 5).</summary>
        public int GetSlotIdForPlayerIndex(int playerIndex)
        {
            // An out-of-range index gives -1. With the order 0, 3, 1, 4, 5, index 4 gives slot 5.
            var ordered = GetOrderedMatchSlots();
            if (playerIndex >= 0 && playerIndex < ordered.Count)
                return ordered[playerIndex].slotId;
            return -1;
        }
    }
}
