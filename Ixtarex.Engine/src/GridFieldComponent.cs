/*
 * Shows a grid field of values of type T as meshes. Every change to the owned GridField raises
 * Changed, which leads to UpdateMesh. That call rebuilds the meshes at once, unless a bulk update
 * is open or the component is disabled; in those cases it only sets dirty, and OnActivate catches
 * up later. SerializationData writes the bounds and cells as run-length text. Its setter also
 * reads two other bracketed formats, GridFieldInt and GridField. All three formats refill the
 * field inside BeginUpdate/EndUpdate, so the meshes are rebuilt once. Per-value materials exist
 * only when the scene is not headless, and they are disposed when the component is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Ixtarex.Engine
{
	using Ixtarex.Util;

	public partial class GridFieldComponent<T> : MeshComponent
	{
		/// <summary>
		/// Null in headless mode or when no scene is known at construction, so every use checks for
		/// null first.
		/// </summary>
		private Dictionary<T, Material> meshMaterials;
		private float _alpha = 1.0f;

		private bool showEmptyCells;

		private GridField<T> field;

		/// <summary>
		/// Set when a change arrives during a bulk update or while the component is disabled.
		/// </summary>
		private bool dirty;
		private bool updating;

		public GridFieldComponent()
		{
			field = new GridField<T>();
			field.Changed += field_Changed;

			// Size of one cell in world units, as used by SnapPosition.
			this.TileSize = 5;

			if (this.Scene!=null && !this.Scene.Headless)
				meshMaterials = new Dictionary<T, Material>();

			Disposing += GridFieldComponent_Disposing;
		}

		public override void OnActivate()
		{
			base.OnActivate();
			// Rebuilds the meshes for changes that were made while the component was disabled.
			if (this.dirty)
				RebuildMeshes();
		}

		void GridFieldComponent_Disposing()
		{
			if (meshMaterials!=null)
			{
				foreach (var m in meshMaterials.Values)
					m.Dispose();
				meshMaterials.Clear();
			}
		}

		public virtual T[] Editables
		{
			// Works only when T is an enum; otherwise Enum.GetValues throws.
			get { return (T[])Enum.GetValues(typeof(T)); }
		}

		void field_Changed(object sender, EventArgs e)
		{
			UpdateMesh();
		}

		protected virtual Color GetValueColor(T value)
		{
			return Color.Grey;
		}

		protected virtual string GetValueTexture(T value)
		{
			return null;
		}

		public bool ShowEmptyCells
		{
			get { return showEmptyCells; }
			set
			{
				if (showEmptyCells != value)
				{
					showEmptyCells = value;
					UpdateMesh();
				}
			}
		}

		[DoNotSerialize, Browsable(false)]
		public int TileSize { get; private set; }

		private void UpdateMesh()
		{
			if (updating || !this.Enabled)
			{
				this.dirty = true;
				return;
			}
			
			RebuildMeshes();
		}

		[DoNotSerialize, Browsable(false)]
		public virtual bool Editable
		{
			get { return true; }
		}

		[Browsable(false)]
		public string SerializationData
		{
			get
			{
				// Example: bounds (0,0)-(2,0) holding A, A, B, with T named Tile, give
				// "[GridFieldRLE (0, 0, 2, 0) Tile[A*2,B*1]]". The setter reads cells back row by
				// row with x varying fastest.
				var dataField = Field.Select(X => StringConvert.ToString(X)).RunLengthEncode();
				var str = "[GridFieldRLE ({1}, {2}, {3}, {4}) {0}[{5}]]";

				var rleStrings = dataField.Select(tuple => tuple.Item1 + "*" + tuple.Item2.ToString());
				var rleString = string.Join(",", rleStrings);

				return string.Format(str, typeof(T).Name, 
				                     Field.Bounds.MinX, Field.Bounds.MinY, Field.Bounds.MaxX, Field.Bounds.MaxY, 
				                     rleString);
			}
			set
			{
				System.Text.RegularExpressions.Regex r;
				System.Text.RegularExpressions.Match m;
				
				r = new Regex("\\s*\\[\\s*GridFieldRLE\\s+\\(\\s*(?<MinX>-?[0-9]+)\\s*,\\s*(?<MinY>-?[0-9]+)\\s*,\\s*(?<MaxX>-?[0-9]+)\\s*,\\s*(?<MaxY>-?[0-9]+)\\s*\\)\\s+(?<Type>[a-zA-Z_][a-zA-Z_0-9]*)\\s*\\[(?<Data>.*)\\]\\s*\\]\\s*");
				m = r.Match(value);
				if (m.Success)
				{
					var rlestr = m.Groups["Data"].Value.Split(',');
					// Each "value*count" pair is split on '*' and expanded back into one string
					// per cell.
					var data = rlestr.Select(X => X.Split('*')).Select(X => Tuple.Create(X[0], Int32.Parse(X[1]))).RunLengthDecode().ToArray();
					
					int minx = Int32.Parse(m.Groups["MinX"].Value, CultureInfo.InvariantCulture);
					int miny = Int32.Parse(m.Groups["MinY"].Value, CultureInfo.InvariantCulture);
					int maxx = Int32.Parse(m.Groups["MaxX"].Value, CultureInfo.InvariantCulture);
					int maxy = Int32.Parse(m.Groups["MaxY"].Value, CultureInfo.InvariantCulture);
					
					// The clear and the refill happen inside one bulk update, so the meshes are
					// rebuilt once. The finally block closes the update even when parsing throws.
					BeginUpdate();
					Field.Clear();
					
					try
					{
						Field.Reserve(new GridFieldBounds { MinX = minx, MaxX = maxx, MinY = miny, MaxY = maxy });
						for (int y = 0; y <= maxy - miny; y++)
							for (int x = 0; x <= maxx - minx; x++)
						{
							T cel = default(T);
							// Cell index is x + y * width. Example: minx -1, maxx 1 gives width 3,
							// so x 0, y 1 reads data[3] and writes Field[-1, miny + 1].
							StringConvert.TryParseString(data[x + y * (maxx - minx + 1)], out cel);
							Field[x + minx, y + miny] = cel;
						}
					}
					finally
					{
						EndUpdate();
					}
					return;
				}
				
				// GridFieldInt format: one integer per cell, comma-separated and trimmed. Each
				// integer is cast to T through object, so this works only when T unboxes from a
				// boxed int.
				var regexGridFieldDeprecated_CategoryName_int = new System.Text.RegularExpressions.Regex( "\\s*\\[\\s*GridFieldInt\\s+\\(\\s*(?<MinX>-?[0-9]+)\\s*,\\s*(?<MinY>-?[0-9]+)\\s*,\\s*(?<MaxX>-?[0-9]+)\\s*,\\s*(?<MaxY>-?[0-9]+)\\s*\\)\\s+(?<Type>[a-zA-Z_][a-zA-Z_0-9]*)\\s*\\[(?<Data>.*)\\]\\s*\\]\\s*" );
				r = regexGridFieldDeprecated_CategoryName_int;
				m = r.Match(value);
				if (m.Success)
				{
					var data = ((string)m.Groups["Data"].Value).Split(',').Select(s => s.Trim()).ToArray();
					
					int minx = Int32.Parse(m.Groups["MinX"].Value, CultureInfo.InvariantCulture);
					int miny = Int32.Parse(m.Groups["MinY"].Value, CultureInfo.InvariantCulture);
					int maxx = Int32.Parse(m.Groups["MaxX"].Value, CultureInfo.InvariantCulture);
					int maxy = Int32.Parse(m.Groups["MaxY"].Value, CultureInfo.InvariantCulture);
					
					BeginUpdate();
					Field.Clear();
					
					try
					{
						Field.Reserve(new GridFieldBounds { MinX = minx, MaxX = maxx, MinY = miny, MaxY = maxy });
						for (int y = 0; y <= maxy - miny; y++)
							for (int x = 0; x <= maxx - minx; x++)
						{
							var cell = Int32.Parse(data[x + y * (maxx - minx + 1)], CultureInfo.InvariantCulture);
							Field[x + minx, y + miny] = (T)(object)cell;
						}
					}
					finally
					{
						EndUpdate();
					}
					return;
				}

				// GridField format: one value string per cell, with no counts, parsed the same way
				// as the run-length format. If none of the three patterns matches, the field keeps
				// its contents.
				var regexGridFieldDeprecated_CategoryName_string = new System.Text.RegularExpressions.Regex( "\\s*\\[\\s*GridField\\s+\\(\\s*(?<MinX>-?[0-9]+)\\s*,\\s*(?<MinY>-?[0-9]+)\\s*,\\s*(?<MaxX>-?[0-9]+)\\s*,\\s*(?<MaxY>-?[0-9]+)\\s*\\)\\s+(?<Type>[a-zA-Z_][a-zA-Z_0-9]*)\\s*\\[(?<Data>.*)\\]\\s*\\]\\s*" );
				r = regexGridFieldDeprecated_CategoryName_string;
				m = r.Match(value);
				if (m.Success)
				{
					var data = ((string)m.Groups["Data"].Value).Split(',').Select(s => s.Trim()).ToArray();
					
					int minx = Int32.Parse(m.Groups["MinX"].Value, CultureInfo.InvariantCulture);
					int miny = Int32.Parse(m.Groups["MinY"].Value, CultureInfo.InvariantCulture);
					int maxx = Int32.Parse(m.Groups["MaxX"].Value, CultureInfo.InvariantCulture);
					int maxy = Int32.Parse(m.Groups["MaxY"].Value, CultureInfo.InvariantCulture);
					
					BeginUpdate();
					Field.Clear();
					
					try
					{
						Field.Reserve(new GridFieldBounds { MinX = minx, MaxX = maxx, MinY = miny, MaxY = maxy });
						for (int y = 0; y <= maxy - miny; y++)
							for (int x = 0; x <= maxx - minx; x++)
						{
							T cel = default(T);
							StringConvert.TryParseString(data[x + y * (maxx - minx + 1)], out cel);
							Field[x + minx, y + miny] = cel;
						}
					}
					finally
					{
						EndUpdate();
					}
				}
			}
		}

		/// <summary>
		/// Use BeginUpdate() and EndUpdate() to wrap around a large number
		/// of Field changes. This will postpone regeneration of the mesh
		/// until EndUpdate() is called.
		/// </summary>
		public void BeginUpdate()
		{
			// While updating is set, UpdateMesh only marks the component dirty.
			updating = true;
			Field.BeginUpdate();
		}

		/// <summary>
		/// Use EndUpdate() to mark the end of a large number of Field changes. 
		/// This will immediatly trigger the regeneration of the mesh.
		/// </summary>
		public void EndUpdate()
		{
			// Calls do not nest: the first EndUpdate closes the update, and any extra call does
			// nothing. updating is cleared before Field.EndUpdate, so a Changed event raised there
			// rebuilds the meshes instead of only marking them dirty.
			if (updating)
			{
				updating = false;
				Field.EndUpdate();
			}
		}

		public GridField<T> Field
		{
			get { return this.field; }
		}

		/// <summary>
		/// Snaps a given position to the current cell resolution.
		/// </summary>
		public Vector3 SnapPosition(Vector3 v)
		{
			// Offsets by the grid origin so that snap lines fall on cell edges. Example: MinX -3,
			// TileSize 5 give an offset of -15, and X 7 becomes 22, then 4.4, rounds to 4, scales
			// to 20, and ends at 5. Y is left unchanged.
			Vector3 span = new Vector3(Field.Bounds.MinX * TileSize, 0, Field.Bounds.MinY * TileSize);
			
			v -= span;
			v.X = GameMath.Round(v.X / TileSize) * TileSize;
			v.Z = GameMath.Round(v.Z / TileSize) * TileSize;
			v += span;

			return v;
		}

		public float Alpha
		{
			set
			{
				// Write-only. The value is pushed to every current material that has an Alpha_Mult
				// parameter.
				if (_alpha != value)
				{
					_alpha = value;
					// Skipped in headless mode, where meshMaterials is null.
					if (meshMaterials != null)
					foreach (var material in meshMaterials.Values)
					{
						var p = material.GetParameter("Alpha_Mult");
						if (p != null)
							p.SetValue(value);
					}
				}
			}
		}
	}
}
