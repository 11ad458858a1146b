/*
 * Draws the attack-odds panel and exposes two sidebar-state flags. The panel fills a dark box and
 * adds a title. When both dice counts are at least one, it lists up to three outcomes from
 * AttackForecast with their probabilities; otherwise it shows a hint. The spectator flag is false
 * whenever the finished flag is true.
 */
using System;
using UnityEngine;

namespace BraleMex
{
public partial class WorldGame : MonoBehaviour
{
  private void DrawAttackForecastBox(Rect boxRect, int aDice, int dDice)
  {
    Fill(boxRect, new Color32(11, 41, 51, 240));
    DrawRectOutline(boxRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1f);
    GUIStyle titleStyle = new GUIStyle(this.v1Small) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
    titleStyle.normal.textColor = GameplayLayout.MetalGold;
    AtlasGraphics.Label(new Rect(boxRect.x + 14f, boxRect.y + 6f, boxRect.width - 28f, 18f), "BU ATIŞIN OLASILIKLARI", titleStyle);
    // A dice count below one means there is nothing to forecast, so the hint branch runs instead
    // of calling AttackForecast.
    if (aDice >= 1 && dDice >= 1)
    {
      AttackForecast attackForecast = AttackForecast.ForDice(aDice, dDice);
      GUIStyle outcomeStyle = new GUIStyle(this.v1Small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
      outcomeStyle.normal.textColor = GameplayLayout.TextPrimary;
      GUIStyle percentStyle = new GUIStyle(this.v1Small) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
      percentStyle.normal.textColor = GameplayLayout.TextSecondary;
      // Rows start 26 below the top and step by 22, so only three are drawn and any further
      // outcomes are dropped.
      int rowCount = Mathf.Min(3, attackForecast.outcomes.Count);
      float rowY = boxRect.y + 26f;
      for (int index = 0; index < rowCount; ++index)
      {
        ForecastOutcome outcome = attackForecast.outcomes[index];
        string outcomeText;
        // An outcome where both losses are zero falls to the last branch and reads as an attacker
        // loss of 0.
        if (outcome.attackLoss == 0 && outcome.defenseLoss > 0)
          outcomeText = "Savunan " + outcome.defenseLoss.ToString() + " kayıp";
        else if (outcome.attackLoss > 0 && outcome.defenseLoss > 0)
          outcomeText = "İki taraf " + outcome.attackLoss.ToString() + " kayıp";
        else
          outcomeText = "Saldıran " + outcome.attackLoss.ToString() + " kayıp";
        // Formats with the invariant culture, then swaps the point for a comma, so 0.4213 becomes
        // "%42,1".
        string text = "%" + (attackForecast.Probability(outcome) * 100.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        AtlasGraphics.Label(new Rect(boxRect.x + 14f, rowY, boxRect.width - 80f, 20f), outcomeText, outcomeStyle);
        AtlasGraphics.Label(new Rect(boxRect.xMax - 70f, rowY, 56f, 20f), text, percentStyle);
        rowY += 22f;
      }
    }
    else
    {
      GUIStyle hintStyle = new GUIStyle(this.v1Small) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
      hintStyle.normal.textColor = GameplayLayout.TextMuted;
      AtlasGraphics.Label(new Rect(boxRect.x + 10f, boxRect.y + 36f, boxRect.width - 20f, 40f), "Hedef seçildiğinde tek atış olasılıkları hesaplanır.", hintStyle);
    }
  }

  public bool IsMatchFinishedSidebarActive
  {
    get
    {
      // A missing model or state counts as not finished.
      if (this.model == null || this.model.State == null)
        return false;
      return this.model.State.phase == Phase.Finished || this.model.State.winner >= 0;
    }
  }

  public bool IsSpectatorSidebarActive
  {
    get
    {
      if (this.IsMatchFinishedSidebarActive)
        return false;
      // Online, the flag is set when it is not the local player's turn; offline, it is set on the
      // computer's turn.
      return this.isOnlineMatch && !this.IsOnlineMyTurn() || !this.isOnlineMatch && this.ComputerTurn;
    }
  }
}
}
