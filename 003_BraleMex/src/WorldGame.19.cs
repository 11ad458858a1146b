using System;
using UnityEngine;

namespace BraleMex
{
public partial class WorldGame : MonoBehaviour
{
  private void DrawAttackForecastBox(Rect boxRect, int aDice, int dDice)
  {
    Fill(boxRect, new Color32((byte) 11, (byte) 41, (byte) 51, (byte) 240));
    DrawRectOutline(boxRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1f);
    GUIStyle guiStyle1 = new GUIStyle(this.v1Small) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
    guiStyle1.normal.textColor = GameplayLayout.MetalGold;
    AtlasGraphics.Label(new Rect(boxRect.x + 14f, boxRect.y + 6f, boxRect.width - 28f, 18f), "BU ATIŞIN OLASILIKLARI", guiStyle1);
    // Both dice counts must be at least one before a forecast is built; otherwise the hint text is
    // shown instead.
    if (aDice >= 1 && dDice >= 1)
    {
      AttackForecast attackForecast = AttackForecast.ForDice(aDice, dDice);
      GUIStyle guiStyle2 = new GUIStyle(this.v1Small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
      guiStyle2.normal.textColor = GameplayLayout.TextPrimary;
      GUIStyle guiStyle3 = new GUIStyle(this.v1Small) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
      guiStyle3.normal.textColor = GameplayLayout.TextSecondary;
      // Only the first three outcomes in the forecast's list are drawn, one 22-pixel row each from
      // 26 below the box top; any further outcomes are left out.
      int num = Mathf.Min(3, attackForecast.outcomes.Count);
      float num2 = boxRect.y + 26f;
      for (int index = 0; index < num; ++index)
      {
        ForecastOutcome outcome = attackForecast.outcomes[index];
        string str;
        // Rows with no losses on either side fall through to the attacker wording, as do
        // attacker-only losses.
        if (outcome.attackLoss == 0 && outcome.defenseLoss > 0)
          str = "Savunan " + outcome.defenseLoss.ToString() + " kayıp";
        else if (outcome.attackLoss > 0 && outcome.defenseLoss > 0)
          str = "İki taraf " + outcome.attackLoss.ToString() + " kayıp";
        else
          str = "Saldıran " + outcome.attackLoss.ToString() + " kayıp";
        // The percentage is formatted with the invariant culture and then the dot becomes a comma,
        // so 0.3715 shows as "%37,2" whatever the device locale is.
        string text = "%" + (attackForecast.Probability(outcome) * 100.0).ToString("F1", (IFormatProvider) System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        AtlasGraphics.Label(new Rect(boxRect.x + 14f, num2, boxRect.width - 80f, 20f), str, guiStyle2);
        AtlasGraphics.Label(new Rect(boxRect.xMax - 70f, num2, 56f, 20f), text, guiStyle3);
        num2 += 22f;
      }
    }
    else
    {
      GUIStyle guiStyle4 = new GUIStyle(this.v1Small) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
      guiStyle4.normal.textColor = GameplayLayout.TextMuted;
      AtlasGraphics.Label(new Rect(boxRect.x + 10f, boxRect.y + 36f, boxRect.width - 20f, 40f), "Hedef seçildiğinde tek atış olasılıkları hesaplanır.", guiStyle4);
    }
  }

  public bool IsMatchFinishedSidebarActive
  {
    get
    {
      if (this.model == null || this.model.State == null)
        return false;
      // A non-negative winner counts as finished even before the phase reaches Finished.
      return this.model.State.phase == Phase.Finished || this.model.State.winner >= 0;
    }
  }

  public bool IsSpectatorSidebarActive
  {
    get
    {
      // The finished view takes priority, so the two sidebars are never active together.
      if (this.IsMatchFinishedSidebarActive)
        return false;
      // Online, the spectator view follows whose turn it is; offline, it shows only while the
      // computer moves.
      return this.isOnlineMatch && !this.IsOnlineMyTurn() || !this.isOnlineMatch && this.ComputerTurn;
    }
  }
}
}
