/*
 * Sprite component that keeps its own unscaled Scale and passes the engine a scale multiplied by a
 * texture-size factor. Assigning a new animation set re-applies the stored scale, because the new
 * set can change that factor. When RandomizeTimeOnStart is set, which the constructor does by
 * default, each sprite starts its animation at a random normalized time.
 */
using System;
using Ixtarex.Engine;
using Random = System.Random;
using Ixtarex.Sequences;
using JsonFx.Json;
using Ixtarex.Util;

namespace Game
{
  [Component("Game Specific/Game Sprite", false)]
  public class GameSpriteComponent : SpriteComponent
  {
    private static Random random = new Random();
    private float scale;
    private bool randomizeTimeOnStart;

    public GameSpriteComponent()
    {
      this.scale = base.Scale;
      base.CameraDistanceOffset = -11f;
      RandomizeTimeOnStart = true;
    }

    [FileName("Animation Set", "*.json")]
    public new string Animation2DSet
    {
      get
      {
        return base.Animation2DSet;
      }
      set
      {
        base.Animation2DSet = value;
        // Recomputes the base scale with the new set's texture size.
        this.Scale = this.scale;
      }
    }

    public float GetTextureSizeScaleFactor()
    {
      if (this.animation2DSet != null)
      {
        int textureSize = this.animation2DSet.GetTextureSize();
        float factor = 1f;
        // For example, a size of 512 halves twice to 128, giving a factor of 4; a size of 128 or
        // less keeps 1.
        while (textureSize > 128)
        {
          textureSize >>= 1;
          factor *= 2f;
        }
        return factor;
      }
      return 1f;
    }

    public float Scale
    {
      get
      {
        return this.scale;
      }
      set
      {
        this.scale = value;
        // The getter still returns the unmultiplied value.
        base.Scale = this.scale * this.GetTextureSizeScaleFactor();
      }
    }

    public bool RandomizeTimeOnStart { get => randomizeTimeOnStart; set => randomizeTimeOnStart = value; }

    public override void OnStart()
    {
      base.OnStart();
      // NextDouble gives a value in [0, 1) from a single static Random shared by all instances.
      this.NormalizedTime = (this.RandomizeTimeOnStart ? (float) GameSpriteComponent.random.NextDouble() : 0.0f);
    }
  }
}
