/*
 * Base for full-screen post-process effects that blit a source texture into a render target
 * through a material loaded from file. The material is reloaded whenever it signals a data change.
 * Subclasses push their shader parameters through UpdateMaterialParameters and can narrow
 * PostProcessEnabled.
 */
using System;

namespace Ixtarex.Engine
{
  public class PostProcessBase : Component, IPostProcess, IDisposable
  { 
    private Material material;
    private string materialFileName;
    private string materialEffectName;
    protected PostProcessBase(string materialFileName, string materialEffectName)
    {
      this.materialFileName = materialFileName;
      this.materialEffectName = materialEffectName;
      UpdateMaterial();
    }
    private void material_DataChanged()
    {
      UpdateMaterial();
    }
    private void UpdateMaterial()
    {
      if (material != null)
      {
        material.Dispose();
        material = null;
      }
      // Subscribing to DataChanged makes each newly loaded material trigger a reload of itself
      // when its data changes.
      material = Material.FromFile(materialFileName, materialEffectName, true, "");
      material.DataChanged += material_DataChanged;
    }

    public void PostProcess(Texture source, RenderTarget target)
    {
      // Parameters are refreshed immediately before each blit, so property changes take effect on
      // the next PostProcess call.
      UpdateMaterialParameters(material);
      target.BlitTexture(source, material);
    }
    public virtual bool PostProcessEnabled
    {
      get
      {
        return (material != null);
      }
    }
    protected virtual void UpdateMaterialParameters(Material material)
    {
    }
    public virtual void Dispose()
    {
      if (material != null)
      {
        material.Dispose();
        material = null;
      }
    }
  }
}
