using System;
using System.Collections.Generic;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Supplies the menu engine with textures by export name: the texture for a name is the file
	/// "&lt;Folder&gt;/&lt;name&gt;&lt;Extension&gt;". Textures are loaded on first request and kept until the
	/// component stops or Folder changes; a name without a file gives null.
	/// </summary>
	[Component("Global Components/Sprite Atlas", true)]
	public class SpriteAtlasComponent : Component
	{
		private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
		private string folder = "";

		public SpriteAtlasComponent()
		{
			Extension = ".png";
		}

		public string Folder
		{
			get { return folder; }
			set
			{
				if (folder != value)
				{
					folder = value ?? "";
					Clear();
				}
			}
		}

		public string Extension { get; set; }

		public Texture GetTexture(string exportName)
		{
			if (string.IsNullOrEmpty(exportName))
				return null;

			Texture texture;
			if (!textures.TryGetValue(exportName, out texture))
			{
				string path = string.IsNullOrEmpty(folder) ? exportName + Extension : folder.TrimEnd('/', '\\') + "/" + exportName + Extension;
				texture = TalrolinStream.Exists(path) ? Texture.FromFile(path, false) : null;
				// A missing texture is remembered too, so the file system is asked once per name.
				textures[exportName] = texture;
			}
			return texture;
		}

		public override void OnStop()
		{
			base.OnStop();
			Clear();
		}

		private void Clear()
		{
			foreach (var texture in textures.Values)
			{
				if (texture != null)
					texture.Dispose();
			}
			textures.Clear();
		}
	}
}
