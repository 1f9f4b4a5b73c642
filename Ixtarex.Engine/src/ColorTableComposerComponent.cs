using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Shares colour lookup tables across the scene. Tables loaded from file and tables composed
	/// from weighted entries are cached under a key and reference counted: every Grab or
	/// GetColorTableFromFile is paired with a release, and the texture is disposed with the last one.
	/// </summary>
	[Component("Global Components/Color Table Composer", true)]
	public class ColorTableComposerComponent : Component
	{
		private class CachedTable
		{
			public Texture Texture;
			public int References;
		}

		/// <summary>
		/// A table read from a file; disposing it releases the composer's reference.
		/// </summary>
		private class FileColorTable : IColorTable
		{
			readonly ColorTableComposerComponent composer;
			readonly string name;
			readonly Texture texture;
			bool disposed;

			public FileColorTable(ColorTableComposerComponent composer, string name, Texture texture)
			{
				this.composer = composer;
				this.name = name;
				this.texture = texture;
			}

			public Texture Texture { get { return texture; } }

			public string Name { get { return name; } }

			public void Dispose()
			{
				if (!disposed)
				{
					disposed = true;
					composer.ReleaseColorTable(name);
				}
			}
		}

		private readonly Dictionary<string, CachedTable> tables = new Dictionary<string, CachedTable>();

		/// <summary>
		/// Loads the table at the given path, or shares the one already loaded. Returns null when
		/// the file is missing or cannot be loaded.
		/// </summary>
		public IColorTable GetColorTableFromFile(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return null;

			CachedTable cached;
			if (!tables.TryGetValue(path, out cached))
			{
				Texture texture;
				try
				{
					texture = Texture.FromFile(path, false);
				}
				catch (System.IO.FileNotFoundException)
				{
					return null;
				}
				catch (GraphicsException)
				{
					return null;
				}
				texture.Filter = TextureFilter.LinearMipNone;
				cached = new CachedTable { Texture = texture };
				tables[path] = cached;
			}
			cached.References++;
			return new FileColorTable(this, path, cached.Texture);
		}

		/// <summary>
		/// Key naming a composition: the name and weight of each entry that has a table and a
		/// weight above zero, in order. Two lists with the same key compose the same texture.
		/// </summary>
		public static string GetCompositionKey(List<IColorTableComposerEntry> entries)
		{
			var key = new StringBuilder();
			foreach (var usable in UsableEntries(entries))
			{
				if (key.Length > 0)
					key.Append('|');
				key.Append(usable.Key.Name);
				key.Append('@');
				key.Append(usable.Value.ToString("R", CultureInfo.InvariantCulture));
			}
			return key.ToString();
		}

		/// <summary>
		/// The table and weight of each entry that has a table with a texture and a weight above zero, in order.
		/// </summary>
		private static IEnumerable<KeyValuePair<IColorTable, float>> UsableEntries(List<IColorTableComposerEntry> entries)
		{
			if (entries == null)
				yield break;
			foreach (var entry in entries)
			{
				if (entry == null)
					continue;
				var table = entry.GetColorTable();
				float weight = entry.GetWeight();
				if (table == null || table.Texture == null || weight <= 0.0f)
					continue;
				yield return new KeyValuePair<IColorTable, float>(table, weight);
			}
		}

		/// <summary>
		/// Returns the texture composed for the key, composing it from the entries when it is not
		/// cached or when forceToReload is set. Each call takes a reference released by
		/// ReleaseColorTable. An empty key (nothing to compose) returns null.
		/// </summary>
		public Texture GrabColorTable(string compositionKey, List<IColorTableComposerEntry> entries, bool forceToReload)
		{
			if (string.IsNullOrEmpty(compositionKey))
				return null;

			CachedTable cached;
			if (tables.TryGetValue(compositionKey, out cached))
			{
				if (forceToReload)
				{
					var texture = Compose(entries);
					if (texture != null)
					{
						cached.Texture.Dispose();
						cached.Texture = texture;
					}
				}
			}
			else
			{
				var texture = Compose(entries);
				if (texture == null)
					return null;
				cached = new CachedTable { Texture = texture };
				tables[compositionKey] = cached;
			}
			cached.References++;
			return cached.Texture;
		}

		/// <summary>
		/// Drops one reference to the table cached under the key and disposes it with the last;
		/// unknown or empty keys are ignored.
		/// </summary>
		public void ReleaseColorTable(string compositionKey)
		{
			if (string.IsNullOrEmpty(compositionKey))
				return;

			CachedTable cached;
			if (tables.TryGetValue(compositionKey, out cached))
			{
				cached.References--;
				if (cached.References <= 0)
				{
					tables.Remove(compositionKey);
					cached.Texture.Dispose();
				}
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			foreach (var cached in tables.Values)
				cached.Texture.Dispose();
			tables.Clear();
		}

		/// <summary>
		/// Blends the entry tables into a new 512x16 table, each weighted by its share of the total
		/// weight. The blend itself is done by the native renderer.
		/// </summary>
		private static Texture Compose(List<IColorTableComposerEntry> entries)
		{
			var sources = new List<IntPtr>();
			var weights = new List<float>();
			foreach (var usable in UsableEntries(entries))
			{
				sources.Add(usable.Key.Texture.Handle);
				weights.Add(usable.Value);
			}
			if (sources.Count == 0)
				return null;

			float total = weights.Sum();
			for (int i = 0; i < weights.Count; i++)
				weights[i] /= total;

			var target = new Texture(512, 16, PixelFormat.B8G8R8A8, false);
			ColorTableComposerComponent_Compose(target.Handle, sources.ToArray(), weights.ToArray(), sources.Count);
			target.Filter = TextureFilter.LinearMipNone;
			return target;
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ColorTableComposerComponent_Compose(IntPtr target, IntPtr[] sources, float[] weights, int count);
	}
}
