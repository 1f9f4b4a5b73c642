/*
 * Applies a color-table lookup as a post-process. The material is loaded from a post-process
 * asset, and the current table's texture and an amount of 1 are written into its parameters;
 * PostProcess then blits the source through it into the target. The nested ComposedColorTable gets
 * its texture from the scene's composer by composition key and releases it by that key on Dispose.
 * The post-process owns its table: replacing it or disposing the post-process disposes the old
 * one.
 */
using System;
using System.Collections.Generic;
using glitch;

namespace Ixtarex.Engine
{
	public class ComposedColorTablePostProcess : IPostProcess, IDisposable
	{		
		/// <summary>
		/// Reloaded by UpdateMaterial whenever its data changes, so its parameters are written
		/// again after each reload.
		/// </summary>
		private Material material;
		
		private IColorTable colorTable;
		
		public IColorTable ColorTable
		{
			get
			{
				return colorTable;
			}
			set
			{
				// The previous table is disposed before the new one is stored, so a caller must
				// not keep using a table after replacing it.
				if (colorTable != null)
				{
					colorTable.Dispose();
					colorTable = null;
				}
				colorTable = value;
				material.GetParameter("amount").SetValue(1.0f);
				if (colorTable != null)
				{
					material.GetParameter("colorTableTexture").SetValue(colorTable.Texture);
				}
			}
		}

		public class ComposedColorTable : IColorTable
		{
			Texture texture;

			string name;

			public ComposedColorTable(string compositionKey, List<IColorTableComposerEntry> entries)
			{
				// If the scene has no composer, name and texture stay null, and Dispose has no
				// name to release.
				ColorTableComposerComponent ctc = GameApplication.Instance.Scene.ColorTableComposer;

				if (ctc != null)
				{
               		this.name = compositionKey;
					this.texture = ctc.GrabColorTable(compositionKey, entries, false);
				}
			}

			public Texture Texture
			{
				get { return this.texture; }
			}

			public string Name
			{
				get { return this.name; }
			}

			public void Dispose()
			{
				ColorTableComposerComponent ctc = GameApplication.Instance.Scene != null ? GameApplication.Instance.Scene.ColorTableComposer : null;

				if (ctc != null)
					ctc.ReleaseColorTable(this.Name);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ComposedColorTablePostProcess"/> class.
		/// </summary>
		/// <param name="colorTable">Color table.</param>
		public ComposedColorTablePostProcess(IColorTable colorTable)
		{
			// The material must exist before the ColorTable setter runs, because the setter writes
			// its parameters.
			this.UpdateMaterial();
			this.ColorTable = colorTable;
		}
		
		private void material_DataChanged()
		{
			this.UpdateMaterial();
		}
		
		private void UpdateMaterial()
		{
			if (material != null)
			{
				material.Dispose();
				material = null;
			}
			material = Material.FromFile(
				"PostProcess/ColorTable.bdae",
				"ColorTablePostProcess",
				true,
				""
			);
			material.DataChanged +=
			new Action(material_DataChanged);
			// Writes the same parameters as the setter, so a reloaded material also carries the
			// current table.
			if (colorTable != null)
			{
				material.GetParameter("amount").SetValue(1.0f);
				material.GetParameter("colorTableTexture").SetValue(colorTable.Texture);
			}
		}

		/// <summary>
		/// Posts the process.
		/// </summary>
		/// <param name='source'>
		/// Source.
		/// </param>
		/// <param name='target'>
		/// Target.
		/// </param>
		public void PostProcess(Texture source, RenderTarget target)
		{
			target.BlitTexture(source, material);
		}

		/// <summary>
		/// False until a non-null color table is set, and false again after Dispose.
		/// </summary>
		public virtual bool PostProcessEnabled { get { return this.material != null && this.colorTable != null;} }

		public virtual void Dispose()
		{
			if (this.material != null)
			{
				this.material.Dispose();
				this.material = null;
			}

			if (this.colorTable != null)
			{
				this.colorTable.Dispose();
				this.colorTable = null;
			}
		}
	}
}
