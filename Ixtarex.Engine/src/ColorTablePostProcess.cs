/*
 * Applies a color table lookup as a full-screen post-process. The table is loaded through the
 * scene's color table composer, and its texture and a blend amount are passed to the shader. The
 * same table and amount are also handed back to the composer as a weighted entry through
 * GetColorTable and GetWeight.
 */
using Ixtarex.Util;


namespace Ixtarex.Engine
{
  [Component("Graphics/Post Process/Color Table", false)]
  public class ColorTablePostProcess : PostProcessBase, IColorTableComposerEntry
  {
    IColorTable colorTable = null;
    public ColorTablePostProcess() : base("PostProcess/ColorTable.bdae", "ColorTablePostProcess")
    {
      Amount = 1.0f;
      ColorTableName = "3d/Textures/ColorTables/Standard.tga";
    }
    public override bool PostProcessEnabled
    {
      get
      {
        // Reports off when no table is loaded or Amount is exactly zero. UpdateMaterialParameters
        // reads colorTable.Texture, so it only holds while this returns true.
        return base.PostProcessEnabled && (colorTable != null) && (Amount != 0.0f);
      }
    }
    protected override void UpdateMaterialParameters(Material material)
    {
      material.GetParameter("amount").SetValue(Amount);
      material.GetParameter("colorTableTexture").SetValue(colorTable.Texture);
    }

    void UpdateColorTable(string colorTableName)
    {
      bool disableColorTable = false;

      if (PerformanceProfileManager.IsEntryExist("disableColorTablePostProcess"))
      {
        disableColorTable = PerformanceProfileManager.GetBool("disableColorTablePostProcess");
      }

      // Loading is skipped when the performance profile disables it, the name is blank or the
      // scene has no composer. In each of these cases any previously loaded table is kept.
      if (disableColorTable == false && !string.IsNullOrWhiteSpace(colorTableName) && Scene.ColorTableComposer != null)
      {
        colorTable = Scene.ColorTableComposer.GetColorTableFromFile(colorTableName);
      }
    }
    
    public override void Dispose()
    {
      base.Dispose();
    }
    public float Amount { get; set; }
    [FileName("All", "*.*")]
    public string ColorTableName
    {
      get
      {
        // An unloaded table reads back as an empty name rather than the last requested one.
        return (colorTable == null ? string.Empty : colorTable.Name);
      }
      set
      {
        // Setting the name of the table already loaded does nothing, so assigning the same path
        // again costs no reload.
        if (colorTable == null || colorTable.Name != value)
          UpdateColorTable(value);
      }
    }

    public float GetWeight()
    {
      return Amount;
    }

    public IColorTable GetColorTable()
    {
      return colorTable;
    }
  }

}
