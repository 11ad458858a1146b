/*
 * Draws the battle screen's dice, the two sides' party cards and the combat timing meter using
 * immediate-mode GUI calls, so these methods only work inside a GUI pass such as OnGUI. While a
 * roll is in progress, DrawDice and DrawLargeDie show a cycling face derived from
 * Time.unscaledTime, and they show the real value once rolling is false. DrawBattlePartyCard
 * renders a full summary card for one side, or hands off to a compact atlas version at small
 * scales. DrawTimingMeter draws nested scoring bands from CombatSkillConfig half-widths and places
 * the needle. It returns the bonus through an out parameter, capped at +1 for older state
 * versions.
 */
using System;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame
    {
        // Zarları panel koordinatlarına çizer
        private void DrawDice(int[] values, bool isAttacker, int player, bool rolling, float customY = -1f, float customSize = -1f)
        {
            // A null array draws nothing; an empty array also draws nothing because the loop never
            // runs.
            if (values == null) return;

            for (int i = 0; i < values.Length; i++)
            {
                Rect r;
                // A customY of 0 or more switches to a manual row layout; the default -1 uses
                // BattleLayout's fixed rects. Example: size 48 gives gap 60, so attacker die i=2
                // sits at x = 52 + 120 = 172.
                if (customY >= 0f)
                {
                    // A customSize of zero or less falls back to 48.
                    float size = customSize > 0f ? customSize : 48f;
                    float px = isAttacker ? 52f : 434f;
                    float gap = size + 12f;
                    r = new Rect(px + i * gap, customY, size, size);
                }
                else
                {
                    r = isAttacker ? BattleLayout.GetAttackerDieRect(i) : BattleLayout.GetDefenderDieRect(i);
                }
                
                // Dice bob by up to 3 px while rolling, with phase offset i so they don't move in
                // lockstep. This is skipped when reducedMotion is set or preferences is null.
                if (rolling && preferences != null && !preferences.reducedMotion)
                {
                    r.y += Mathf.Sin(Time.unscaledTime * 35f + i) * 3f;
                }

                // Arka plan
                Color32 bgColor = isAttacker ? BattleLayout.AttackerDieBg : BattleLayout.DefenderDieBg;
                Fill(r, bgColor);
                DrawRectOutline(r, BattleLayout.DieBorder, 1.5f);

                // The rolling face advances about 18 times per second. Example: unscaledTime 1.0,
                // i=1 gives floor(18) + 2 = 20, 20 % 6 = 2, so face 3. The clamp keeps real values
                // in 1–6 so displayValue - 1 is a valid diceImages index.
                int displayValue = rolling ? (Mathf.FloorToInt(Time.unscaledTime * 18f) + i * 2) % 6 + 1 : values[i];
                displayValue = Mathf.Clamp(displayValue, 1, 6);

                // This texture branch runs only when diceImages has a non-null entry for this
                // face. Even then the atlas die is preferred, and diceImages serves as the
                // fallback.
                if (diceImages != null && displayValue - 1 < diceImages.Length && diceImages[displayValue - 1] != null)
                {
                    Texture2D dieTexture = AtlasGraphics.Die(displayValue, isAttacker) ?? diceImages[displayValue - 1];
                    GUI.DrawTexture(new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f), dieTexture, ScaleMode.ScaleToFit, true);
                }
                else
                {
                    // When no image is available, the face is drawn as a number, using a style
                    // built fresh for each die on each call.
                    GUIStyle diceStyle = new GUIStyle(v1Heading ?? heading)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontSize = 24,
                        fontStyle = FontStyle.Bold
                    };
                    
                    diceStyle.normal.textColor = Color.white;
                    AtlasGraphics.Label(r, displayValue.ToString(), diceStyle);
                }
            }
        }

        // Geniş ölçekli zar kutusu (bonus gösterimli)
        private void DrawLargeDie(Rect rect, int face, bool isAttacker, bool isRolling, bool hasBonus, int baseFace, int bonusAmount = 0)
        {
            // Gölge
            Rect shadow = new Rect(rect.x + 3f, rect.y + 4f, rect.width, rect.height);
            // The shadow is filled before the die and offset by 3 and 4 px, so only its right and
            // bottom edges stay visible.
            Fill(shadow, new Color(0f, 0f, 0f, 0.45f));

            // Zar arka plan
            Color32 bgColor = isAttacker ? BattleLayout.AttackerDieBg : BattleLayout.DefenderDieBg;
            Fill(rect, bgColor);
            // A gold, thicker outline marks a die that received a skill bonus.
            DrawRectOutline(rect, hasBonus ? BattleLayout.SkillBonusGold : BattleLayout.DieBorder, hasBonus ? 2.5f : 1.2f);

            // The rolling face mixes in rect.x, so large dice placed side by side show different
            // faces. Example: time 2.0, x 100 gives 28 + 10 = 38, 38 % 6 = 2, so face 3. When not
            // rolling, face is used without clamping.
            int displayValue = isRolling ? ((int)(Time.unscaledTime * 14f + rect.x * 0.1f)) % 6 + 1 : face;

            GUIStyle diceStyle = new GUIStyle(v1Heading ?? heading)
            {
                fontSize = 38,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            
            diceStyle.normal.textColor = hasBonus ? BattleLayout.SkillBonusGold : Color.white;
            // The atlas texture is used when present; diceStyle only matters for the text
            // fallback.
            Texture2D largeDieTexture = AtlasGraphics.Die(displayValue, isAttacker);
            if (largeDieTexture != null)
            {
                GUI.DrawTexture(rect, largeDieTexture, ScaleMode.ScaleToFit, true);
            }
            else
            {
                AtlasGraphics.Label(rect, displayValue.ToString(), diceStyle);
            }

            // Bonus etiketi
            if (hasBonus && !isRolling)
            {
                // An explicit bonusAmount wins. Otherwise the bonus is face minus baseFace but at
                // least 1, e.g. base 4, face 6 gives +2, and base 6, face 6 gives +1.
                int bonusVal = bonusAmount > 0 ? bonusAmount : Math.Max(1, face - baseFace);
                // The badge overlaps the die's top-right corner, sticking out 6 px past the right
                // edge and 7 px above.
                Rect badgeRect = new Rect(rect.x + rect.width - 28f, rect.y - 7f, 34f, 22f);
                Fill(badgeRect, BattleLayout.SkillBonusGold);
                DrawRectOutline(badgeRect, Color.black, 1f);

                GUIStyle badgeStyle = new GUIStyle(v1Heading ?? heading)
                {
                    fontSize = 13,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                
                badgeStyle.normal.textColor = Color.black;
                AtlasGraphics.Label(badgeRect, "+" + bonusVal, badgeStyle);

                // Altına yazı ekle
                Rect subRect = new Rect(rect.x - 10f, rect.y + rect.height + 2f, rect.width + 20f, 18f);
                // The caption is drawn 10 px wider than the die on each side, just below it.
                GUIStyle subStyle = new GUIStyle(v1Small ?? small)
                {
                    fontSize = 12,
                    alignment = TextAnchor.MiddleCenter
                };
                
                subStyle.normal.textColor = BattleLayout.SkillBonusGold;
                // When baseFace and face are both 6, a fixed capped label replaces the sum.
                // Otherwise the caption reads e.g. "4 + 2 = 6".
                string bonusLabel = baseFace == 6 && face == 6 ? "6 (Tavan)" : (baseFace + " + " + bonusVal + " = " + face);
                AtlasGraphics.Label(subRect, bonusLabel, subStyle);
            }
        }

        // Saldıran/Savunan kart alanlarını çizer
        private void DrawBattlePartyCard(Rect cardRect, bool isAttacker, int playerIndex, string playerName, string teamName, string regionName, int troopsCount, string lossText)
        {
            // Below 0.75 scale with the atlas available, the compact variant replaces the whole
            // card. teamName is not passed to it.
            if (AtlasGraphics.Available && GameplayLayout.CurrentScale < 0.75f)
            {
                DrawAtlasCompactBattleParty(cardRect, isAttacker, playerIndex, playerName, regionName, troopsCount, lossText);
                return;
            }

            Color32 bgColor = isAttacker ? BattleLayout.OceanWarmCardBg : BattleLayout.OceanCoolCardBg;
            Color32 borderColor = isAttacker ? BattleLayout.AttackerCardBorder : BattleLayout.DefenderCardBorder;

            Fill(cardRect, bgColor);
            DrawRectOutline(cardRect, borderColor, 1.2f);

            // Oyuncu rengi
            Rect colRect = new Rect(cardRect.x + 14f, cardRect.y + 10f, 16f, 16f);
            Fill(colRect, PlayerColor(playerIndex));
            DrawRectOutline(colRect, Color.white, 1f);

            // Rol adı
            int rolePhysicalSize = GameplayLayout.EnsureMinPhysicalFontSize(13, GameplayLayout.CurrentScale, 13f);
            // The role font size comes from GameplayLayout for the current scale, as do the
            // country and loss sizes below; the name style uses a fixed 14.
            GUIStyle roleStyle = new GUIStyle(v1Heading ?? heading)
            {
                fontSize = rolePhysicalSize,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Overflow
            };
            
            roleStyle.normal.textColor = isAttacker ? new Color32(0xE4, 0xA0, 0x8B, 255) : new Color32(0x91, 0xC9, 0xDC, 255);
            string teamLabel = string.IsNullOrEmpty(teamName) ? "" : " · " + teamName;
            // The player number is 1-based, so playerIndex 0 shows "P1". The team suffix is added
            // only when teamName is non-empty.
            string roleLabel = (isAttacker ? "SALDIRAN · P" : "SAVUNAN · P") + (playerIndex + 1) + teamLabel;
            AtlasGraphics.Label(new Rect(cardRect.x + 36f, cardRect.y + 6f, cardRect.width - 48f, 22f), roleLabel, roleStyle);

            // Oyuncu adı
            GUIStyle nameStyle = new GUIStyle(v1Heading ?? heading)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Overflow
            };
            
            nameStyle.normal.textColor = Color.white;
            AtlasGraphics.Label(new Rect(cardRect.x + 14f, cardRect.y + 28f, cardRect.width - 28f, 24f), playerName, nameStyle);

            // Ülke + asker
            int countryPhysicalSize = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);
            GUIStyle countryStyle = new GUIStyle(v1Heading ?? heading)
            {
                fontSize = countryPhysicalSize,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Overflow
            };
            
            countryStyle.normal.textColor = new Color32(0xF5, 0xEE, 0xDB, 255);
            // The region name is followed by the troop count in parentheses on one line.
            AtlasGraphics.Label(new Rect(cardRect.x + 14f, cardRect.y + 50f, cardRect.width - 28f, 24f), regionName + " (" + troopsCount + " asker)", countryStyle);

            // Kayıplar
            int lossPhysicalSize = GameplayLayout.EnsureMinPhysicalFontSize(12, GameplayLayout.CurrentScale, 12f);
            GUIStyle lossStyle = new GUIStyle(v1Body ?? label)
            {
                fontSize = lossPhysicalSize,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Overflow
            };
            
            lossStyle.normal.textColor = isAttacker ? new Color32(0xE5, 0xA6, 0x8B, 255) : new Color32(0xB6, 0xCB, 0xD0, 255);
            // lossText is drawn exactly as the caller formats it.
            AtlasGraphics.Label(new Rect(cardRect.x + 14f, cardRect.y + 72f, cardRect.width - 28f, 22f), lossText, lossStyle);
        }

        // Kombinasyon savaş skill metre çizimi
        private void DrawTimingMeter(Rect skillArea, string titleText, int remainSec, float meterValue, float zoneMultiplier, out int evaluatedBonus)
        {
            GUIStyle titleStyle = new GUIStyle(v1Small ?? small)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Overflow
            };
            
            titleStyle.normal.textColor = BattleLayout.GoldText;
            // The title line shows the given text followed by the remaining seconds.
            AtlasGraphics.Label(new Rect(skillArea.x, skillArea.y, skillArea.width, 22f), titleText + " · " + remainSec + "s Zaman Aşımı", titleStyle);

            // Ölçüm barı arka planı
            Rect barRect = new Rect(skillArea.x, skillArea.y + 20f, skillArea.width, 26f);
            Fill(barRect, new Color32(11, 41, 51, 255));
            DrawRectOutline(barRect, BattleLayout.OceanBoxBorder, 1.2f);

            // Half-widths are fractions of the bar width measured outward from CenterTarget,
            // scaled by zoneMultiplier inside CombatSkillConfig.
            CombatSkillConfig.GetHalfWidths(zoneMultiplier, out float perfectHalf, out float goodHalf, out float okayHalf);

            // Bölgeleri çiz (Orta merkeze göre)
            float okayPixelWidth = barRect.width * (2f * okayHalf);
            // The bands are drawn widest first, so good and perfect paint over okay and leave
            // nested rings. Example, if CenterTarget were 0.5: bar 400, okayHalf 0.2 gives x
            // offset 0.3 × 400 = 120 and width 160.
            Rect okayZone = new Rect(barRect.x + barRect.width * (CombatSkillConfig.CenterTarget - okayHalf), barRect.y, okayPixelWidth, barRect.height);
            Fill(okayZone, new Color32(26, 92, 70, 255)); // Yeşil (+1)
            DrawRectOutline(okayZone, new Color32(39, 174, 96, 200), 1f);

            float goodPixelWidth = barRect.width * (2f * goodHalf);
            Rect goodZone = new Rect(barRect.x + barRect.width * (CombatSkillConfig.CenterTarget - goodHalf), barRect.y, goodPixelWidth, barRect.height);
            Fill(goodZone, new Color32(41, 128, 185, 255)); // Mavi (+2)
            DrawRectOutline(goodZone, new Color32(52, 152, 219, 255), 1f);

            float perfectPixelWidth = barRect.width * (2f * perfectHalf);
            Rect perfectZone = new Rect(barRect.x + barRect.width * (CombatSkillConfig.CenterTarget - perfectHalf), barRect.y, perfectPixelWidth, barRect.height);
            Fill(perfectZone, new Color32(241, 196, 15, 255)); // Altın (+3)
            DrawRectOutline(perfectZone, Color.white, 1.2f);

            GUIStyle valStyle = new GUIStyle(v1Small ?? small)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            
            valStyle.normal.textColor = Color.black;
            // The +3 label is widened by 10 px on each side so it still fits when the perfect band
            // is very narrow.
            AtlasGraphics.Label(new Rect(perfectZone.x - 10f, perfectZone.y, perfectZone.width + 20f, perfectZone.height), "+3", valStyle);

            GUIStyle goodStyle = new GUIStyle(v1Small ?? small)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            
            goodStyle.normal.textColor = Color.white;
            // This is the width of the good ring visible on one side of the perfect band. Its
            // labels are skipped when it is 12 px or less; e.g. bar 400 with halves 0.1 and 0.05
            // gives 20 px, so the labels show.
            float sideGoodWidth = barRect.width * (goodHalf - perfectHalf);
            if (sideGoodWidth > 12f)
            {
                AtlasGraphics.Label(new Rect(goodZone.x, goodZone.y, sideGoodWidth, goodZone.height), "+2", goodStyle);
                AtlasGraphics.Label(new Rect(perfectZone.x + perfectZone.width, goodZone.y, sideGoodWidth, goodZone.height), "+2", goodStyle);
            }

            float sideOkayWidth = barRect.width * (okayHalf - goodHalf);
            if (sideOkayWidth > 12f)
            {
                // The +1 labels reuse goodStyle and follow the same 12 px rule for the okay ring.
                AtlasGraphics.Label(new Rect(okayZone.x, okayZone.y, sideOkayWidth, okayZone.height), "+1", goodStyle);
                AtlasGraphics.Label(new Rect(goodZone.x + goodZone.width, okayZone.y, sideOkayWidth, okayZone.height), "+1", goodStyle);
            }

            GUIStyle edgeStyle = new GUIStyle(v1Small ?? small)
            {
                fontSize = 10,
                alignment = TextAnchor.MiddleCenter
            };
            
            edgeStyle.normal.textColor = new Color32(142, 167, 174, 255);
            // A "0" is drawn at each end of the bar, outside the scored bands.
            AtlasGraphics.Label(new Rect(barRect.x + 8f, barRect.y, 30f, barRect.height), "0", edgeStyle);
            AtlasGraphics.Label(new Rect(barRect.x + barRect.width - 38f, barRect.y, 30f, barRect.height), "0", edgeStyle);

            // İbre iğnesi
            float needleValue = Mathf.Clamp01(meterValue);
            // The needle position is clamped to 0–1 so it stays on the bar. The needle is 8 px
            // wide, centred on the value, and extends 4 px above and below the bar; e.g. width
            // 400, value 0.25 puts it at bar.x + 96.
            Rect needleRect = new Rect(barRect.x + barRect.width * needleValue - 4f, barRect.y - 4f, 8f, 34f);
            Fill(needleRect, BattleLayout.NeedleColor);
            DrawRectOutline(needleRect, Color.black, 1.2f);

            // The bonus is scored from the same clamped value that is drawn, so the needle and the
            // result agree. The out value is set on every call.
            evaluatedBonus = CombatSkillConfig.EvaluateBonus(needleValue, zoneMultiplier);

            // Eski sürümlü durumlarda bonus en fazla +1
            if (model != null && model.State != null && model.State.version < 8)
            {
                // The cap applies only when the state version is below 8; a null model or state
                // leaves the bonus uncapped.
                if (evaluatedBonus > 1) evaluatedBonus = 1;
            }
        }
    }
}
