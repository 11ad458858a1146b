/*
 * Holds the serializable data for a turn-based territory game: a region graph (WorldMap of Region
 * records linked by neighbor ids), a full match snapshot (MatchState), one battle's dice and
 * outcome (Battle), and continent and income tallies. These classes only hold state; PixelAccess
 * and the two computed properties are the only logic here, so filling and updating the fields is
 * left to callers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraleMex
{
    public static class PixelAccess
    {
        /// <summary>
        /// Scales the red channel from 0..1 to 0..255 and rounds it; a red value of 0.2 gives 51. A
        /// null texture returns 0, which looks the same as a black pixel.
        /// </summary>
        public static int GetRedByteSafe(this Texture2D texture, int x, int y)
        {
            if (texture == null) return 0;
            Color c = texture.GetPixel(x, y);
            return (int)Mathf.Round(c.r * 255f);
        }
    }

    [Serializable]
    public class Region
    {
        public int id;
        public string name;
        public string continent;
        public float x, y, w, h, cx, cy;
        /// <summary>
        /// Holds the ids of adjacent regions, in the same id space as the id field.
        /// </summary>
        public int[] neighbors;
    }

    [Serializable]
    public class WorldMap
    {
        public Region[] regions;
    }

    [Serializable]
    public class CardHand
    {
        public List<int> cards = new List<int>();
    }

    [Serializable]
    public class MatchState
    {
        public int version = 3;
        public int player, reserve = 0;
        public Phase phase;
        public bool fortified;
        public bool capturedThisTurn;
        public int trades;
        /// <summary>
        /// Both arrays have a fixed length of 43 and are indexed per territory, whatever the map's
        /// region count.
        /// </summary>
        public int[] owners = new int[43];
        public int[] troops = new int[43];
        public List<int> redCards = new List<int>();
        public List<int> blueCards = new List<int>();
        public int turn = 1;
        public bool computerOpponent = true;
        public int computerLevel;
        public bool guideEnabled = true;
        /// <summary>
        /// A value of -1 means the match has no winner yet.
        /// </summary>
        public int winner = -1;
        public List<string> history = new List<string>();
        public uint randomState;
        public int advanceSource, advanceTarget;
        public string player1Name = "Elif", player2Name = "Kerem";
        public string gameMode = "standard";
        public int playerCount = 2;
        /// <summary>
        /// The per-player arrays start empty, and code outside these classes must size them to
        /// playerCount.
        /// </summary>
        public CardHand[] hands = new CardHand[0];
        public string[] playerNames = new string[0];
        public int[] playerTeams = new int[0];
        public bool[] playerIsBot = new bool[0];
        public bool[] eliminated = new bool[0];
        public bool isTeamMode;
        public string teamAName = "", teamBName = "";
        public int[] playerColors = new int[0];
        public int maxConquestsPerTurn;
        public int[] conquestCountThisTurn = new int[0];
        public int[] playerBotLevels = new int[0];
        public int maxArmyPerTerritory;
        public int draftTotalGranted;
        public int draftAidUsed;
        public bool allowDistantFortify;
        public bool allowDraftAid;
        public bool allowSkillDice;
        public bool isCombatCardPrototypeMatch;
        public int[] combatCardFocusStocks = new int[0];
        public int[] combatCardPrecisionStocks = new int[0];
    }

    public class Battle
    {
        public int source, target, lostAttack, lostDefense;
        public int rounds = 1, requestedRounds = 1;
        public int moved;
        public int attacker, defender;
        public int sourceBefore, targetBefore;
        public int sourceAfter, targetAfter;
        public bool captured;
        public int[] attackDice;
        public int[] defenseDice;
        public int[] baseAttackDice;
        public int[] baseDefenseDice;
        public int[] skillAttackDice;
        public int[] skillDefenseDice;
        public bool attackSkillApplied;
        public bool defenseSkillApplied;
        public int attackBonusEarned;
        public int defenseBonusEarned;
        public int attackBonusApplied;
        public int defenseBonusApplied;
        public int attackerActiveCard;
        public int defenderActiveCard;
        public bool attackBonusAlteredOutcome;
        public bool attackBonusUncompared;
        /// <summary>
        /// A value of -1 in these indexes and raw or final die values means no die was boosted on
        /// that side.
        /// </summary>
        public int attackSkillBonusIndex = -1;
        public int defenseSkillBonusIndex = -1;
        public int attackBoostedDieRaw = -1;
        public int defenseBoostedDieRaw = -1;
        public int attackBoostedDieFinal = -1;
        public int defenseBoostedDieFinal = -1;
    }

    public class ContinentControl
    {
        public string name;
        public int total, red, blue, bonus;
        public int owner = -1;
        /// <summary>
        /// An explicit owner of 0 or more wins; otherwise red holding every region gives 0 and blue
        /// gives 1. For example, with total 4, red 4 gives 0, while red 2 and blue 2 give -1. With
        /// total 0, red 0 also gives 0.
        /// </summary>
        public int Owner => owner >= 0 ? owner : (red == total ? 0 : blue == total ? 1 : -1);
    }

    public class ArmyIncome
    {
        public int owned, territory, continents;
        /// <summary>
        /// The sum leaves out owned, so territory 3 and continents 5 give 8.
        /// </summary>
        public int Total => territory + continents;
    }
}
