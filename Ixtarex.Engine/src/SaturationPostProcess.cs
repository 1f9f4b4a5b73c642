
/*
 * Full-screen saturation adjustment, where a value of 1.0 means no change and turns the effect
 * off.
 */
namespace Ixtarex.Engine
{
  [Component("Graphics/Post Process/Saturation", false)]
  public class SaturationPostProcess : PostProcessBase
  {
    public SaturationPostProcess() : base("PostProcess/Saturation.bdae", "SaturationPostProcess")
    {
      Saturation = 1.0f;
    }
    public override bool PostProcessEnabled
    {
      get
      {
        // With the default of 1.0 the pass is reported disabled, so it only runs once Saturation
        // is changed.
        return base.PostProcessEnabled && (Saturation != 1.0f);
      }
    }
    protected override void UpdateMaterialParameters(Material material)
    {
      material.GetParameter("saturation").SetValue(Saturation);
    }
    public float Saturation { get; set; }
  }
}
