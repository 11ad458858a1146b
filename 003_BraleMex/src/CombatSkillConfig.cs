/*
 * Constants and pure functions for a timing challenge. A needle ping-pongs between 0 and 1, and
 * its distance from 0.5 decides a bonus of 0 to 3. Cards and mobile play scale the needle speed or
 * the zone width through multipliers. EvaluateTimingBonus combines these: it checks the elapsed
 * time against the timeout and the host's time, works out the needle position, then scores it with
 * EvaluateBonus.
 */
using UnityEngine;

namespace BraleMex
{
    /// <summary>Passive combat-skill contract; no input device or container API is used here.</summary>
    public static class CombatSkillConfig
    {
        public const float BaseFrequency = 1.5f;
        public const float CenterTarget = 0.5f;
        public const float BaseTimeoutSeconds = 15f;
        public const float ClockDriftToleranceSec = 0.5f;
        public const float PresentationReadingSeconds = 3.5f;
        public const float FocusSpeedMultiplier = 0.75f;
        public const float PrecisionZoneMultiplier = 1.25f;
        public const float MobileZoneMultiplier = 1.35f;
        public const float MobileFrequencyMultiplier = 0.82f;
        /// <summary>
        /// Half-widths around CenterTarget for bonuses 3, 2 and 1. Each zone contains the narrower
        /// ones.
        /// </summary>
        public const float BaseHalfWidth3 = 0.01f;
        public const float BaseHalfWidth2 = 0.04f;
        public const float BaseHalfWidth1 = 0.11f;

        public const string CardFocusName = "ODAK";
        public const string CardFocusDesc = "İbre hızını %25 yavaşlatır (0.75x hız). Tek atışlık.";
        public const string CardPrecisionName = "İSABET";
        public const string CardPrecisionDesc = "Bonus bölgelerini %25 genişletir (1.25x alan). Tek atışlık.";

        public static void GetHalfWidths(float zoneMultiplier, out float hw3, out float hw2, out float hw1)
        {
            // A zero or negative multiplier falls back to 1, so the zones never collapse or
            // invert.
            float multiplier = zoneMultiplier > 0f ? zoneMultiplier : 1f;
            hw3 = BaseHalfWidth3 * multiplier;
            hw2 = BaseHalfWidth2 * multiplier;
            hw1 = BaseHalfWidth1 * multiplier;
        }

        public static int EvaluateBonus(float needle, float zoneMultiplier = 1f)
        {
            float error = Mathf.Abs(needle - CenterTarget);
            GetHalfWidths(zoneMultiplier, out var hw3, out var hw2, out var hw1);
            // The 0.00001 slack lets a needle exactly on a boundary count. With multiplier 1, a
            // needle at 0.54 (error 0.04) scores 2, and one at 0.7 (error 0.2) scores 0.
            if (error <= hw3 + 0.00001f) return 3;
            if (error <= hw2 + 0.00001f) return 2;
            if (error <= hw1 + 0.00001f) return 1;
            return 0;
        }

        public static float GetEffectiveFrequency(CombatCardType card)
        {
            return card == CombatCardType.Focus ? BaseFrequency * FocusSpeedMultiplier : BaseFrequency;
        }

        /// <summary>
        /// The multipliers compound: Focus on mobile gives 1.5 × 0.75 × 0.82 = 0.9225 cycles per
        /// second.
        /// </summary>
        public static float GetPlatformFrequency(CombatCardType card, bool isMobile)
        {
            float freq = GetEffectiveFrequency(card);
            if (isMobile) freq *= MobileFrequencyMultiplier;
            return freq;
        }

        public static float GetEffectiveZoneMultiplier(CombatCardType card)
        {
            return card == CombatCardType.Precision ? PrecisionZoneMultiplier : 1f;
        }

        /// <summary>
        /// Precision on mobile gives 1.25 × 1.35 = 1.6875, which widens the 3-bonus half-width to
        /// 0.016875.
        /// </summary>
        public static float GetPlatformZoneMultiplier(CombatCardType card, bool isMobile)
        {
            float zoneMult = GetEffectiveZoneMultiplier(card);
            if (isMobile) zoneMult *= MobileZoneMultiplier;
            return zoneMult;
        }

        public static float CalculateSmoothPhaseOnFrequencyChange(
            float elapsedSeconds,
            float oldFrequency,
            float newFrequency,
            float oldPhase)
        {
            if (elapsedSeconds <= 0f) return oldPhase;
            // Chooses a new phase that keeps the position elapsed·frequency + phase unchanged at
            // the switch. At 2 s, going from 1.5 to 1.125 with phase 0 gives 3 − 2.25 = 0.75, and
            // 2·1.125 + 0.75 = 3, the same position.
            return (elapsedSeconds * oldFrequency) + oldPhase - (elapsedSeconds * newFrequency);
        }

        public static int EvaluateTimingBonus(
            float elapsedSeconds,
            float frequency,
            float initialPhase,
            float hostElapsedSeconds,
            float zoneMultiplier = 1f,
            bool validateHostElapsed = true,
            float jitterTolerance = CombatSkillConfig.ClockDriftToleranceSec)
        {
            // Times at or below zero, or past the 15-second timeout, score 0.
            if (elapsedSeconds <= 0f || elapsedSeconds > BaseTimeoutSeconds) return 0;
            if (validateHostElapsed)
            {
                // The host time may run up to jitterTolerance past the timeout, but it must match
                // the local elapsed time within that tolerance; otherwise the result is 0.
                if (hostElapsedSeconds > BaseTimeoutSeconds + jitterTolerance) return 0;
                if (Mathf.Abs(elapsedSeconds - hostElapsedSeconds) > jitterTolerance) return 0;
            }
            // PingPong folds the position into 0..1. At 1 s with frequency 1.5 and phase 0, 1.5
            // folds to 0.5, a centre hit worth 3.
            float phase = Mathf.PingPong((elapsedSeconds * frequency) + initialPhase, 1f);
            return EvaluateBonus(phase, zoneMultiplier);
        }
    }
}
