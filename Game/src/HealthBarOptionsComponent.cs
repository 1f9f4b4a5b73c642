/*
 * Maps a health ratio to a health bar colour for buildings, soldiers or shields, using a separate
 * threshold list for each. GetHealthColor selects the list for the type, then walks it in order
 * and takes the first colour whose threshold is above the ratio. The constructor seeds default
 * lists, which can be replaced through the properties.
 */
using System.Collections.Generic;
using Ixtarex.Engine;
using Color = Ixtarex.Engine.Color;

namespace Game
{
  [Component("Game Specific/Utils/Health Bar Options", false)]
  public class HealthBarOptionsComponent : Component
  {
    public enum HealthType
    {
      Building,
      Soldier,
      Shield
    }

    /// <summary>
    /// One band of a colour scale: ratios below HealthRatio use RatioColor, unless an earlier band
    /// in the list already matched.
    /// </summary>
    public class HealthColor
    {
      public float HealthRatio { get; set; }

      public Color RatioColor { get; set; }
    }

    public List<HealthColor> BuildingHealthBarColors { get; set; }

    public List<HealthColor> SoldierHealthBarColors { get; set; }

    public List<HealthColor> ShieldHealthBarColors { get; set; }

    public Vector2 HealthBarScaleRange { get; set; }

    public HealthBarOptionsComponent()
    {
      BuildingHealthBarColors = new List<HealthColor>
      {
                new HealthColor { HealthRatio = 1.0f, RatioColor = Color.Cyan}
      };

      SoldierHealthBarColors = new List<HealthColor>
      {
                new HealthColor { HealthRatio = 0.45f, RatioColor = Color.Red },
                new HealthColor { HealthRatio = 0.6f, RatioColor = Color.Yellow },
                new HealthColor { HealthRatio = 1.0f, RatioColor = Color.Green }
      };

      ShieldHealthBarColors = new List<HealthColor>
      {
                new HealthColor { HealthRatio = 1.0f, RatioColor = Color.Cyan}
      };
    }

    /// <summary>
    /// The thresholds must be in ascending order, because the first match wins. With the default
    /// soldier list, a ratio of 0.3 returns Red, 0.5 returns Yellow and 0.8 returns Green.
    /// </summary>
    public Color GetHealthColor(HealthType type, float healthRatio)
    {
      List<HealthColor> list = new List<HealthColor>();
      switch (type)
      {
        case HealthType.Soldier: list = SoldierHealthBarColors; break;
        case HealthType.Building: list = BuildingHealthBarColors; break;
        case HealthType.Shield: list = ShieldHealthBarColors; break;
      }
      for (int i = 0; i < list.Count; i++)
      {
        // The comparison is strict, so a ratio of exactly 0.6 skips Yellow and returns Green.
        if (healthRatio < list[i].HealthRatio)
        {
          return list[i].RatioColor;
        }
      }
      // A ratio that is not below any threshold, such as 1.0, falls back to the last entry. An
      // empty list gives an index of -1 here, and the indexer throws.
      return list[list.Count - 1].RatioColor;
    }
  }
}
