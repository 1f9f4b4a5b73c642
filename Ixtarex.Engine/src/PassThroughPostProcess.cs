/*
 * Copies a source texture into a render target through a pass-through material loaded from a
 * post-process asset, and reloads that material whenever its data changes.
 */
using System;
using glitch;

namespace Ixtarex.Engine
{

	public class PassThroughPostProcess : IPostProcess, IDisposable
	{
		private Material material;

		public PassThroughPostProcess()
		{
			this.UpdateMaterial();
		}

		private void material_DataChanged()
		{
			this.UpdateMaterial();
		}

		private void UpdateMaterial()
		{
			if (this.material != null)
			{
				this.material.Dispose();
				this.material = null;
			}
			this.material = Material.FromFile("PostProcess/PassThrough.bdae", "PassThroughPostProcess", true, "");
			this.material.DataChanged += new Action(this.material_DataChanged);
		}

		public void PostProcess(Texture source, RenderTarget target)
		{
			// Point filtering without mipmaps is forced for the blit, and the caller's filter is
			// put back afterward, so the texture's setting is unchanged on return.
			TextureFilter filter = source.Filter;
			source.Filter = TextureFilter.PointMipNone;
			target.BlitTexture(source, this.material);
			source.Filter = filter;
		}

		public virtual bool PostProcessEnabled { get { return this.material != null; } }

		public virtual void Dispose()
		{
			if (this.material != null)
			{
				this.material.Dispose();
				this.material = null;
			}
		}
	}
}
