/*
 * Configures menu fonts. VirtualFonts maps each virtual font name to concrete font files by
 * language and size range, and FontParams gives the metrics for each virtual font. The editor's
 * choice lists come from the static VirtualFontNames, ConcreteFontNames and LanguagesNames, which
 * are rebuilt on every read from MenuManager, the Menus folder and LocalizationManager. When a
 * FontParam or ConcreteFont property changes value, Apply clears MenuManager's fonts once the
 * entry is complete enough. GetFontParams resolves a virtual font for the current language and a
 * size, and writes the result into a caller-supplied native struct.
 */
namespace Ixtarex.Engine
{
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using Ixtarex.Util;

	[Component("Game Definition/Menu Configurator", false)]
	[KeepInHeadlessModeAttribute( true )]
	public class MenuConfiguratorComponent : Component
	{
		#region VirtualFonts

		/// <summary>
		/// A 256-byte inline buffer. Only its first byte is declared; Size reserves the rest, and
		/// GetFontParams writes the concrete font name into it.
		/// </summary>
		[UnsafeValueType]
		[StructLayout(LayoutKind.Sequential, Size=256)]
		private struct concreteFontName_256 {
			#pragma warning disable 169
			public byte FixedElementField;
			#pragma warning restore 169
		}

		/// <summary>
		/// Mirrors the native font parameter struct field by field, with the name buffer first.
		/// </summary>
		private struct FontParamsMarshall
		{
			public concreteFontName_256 concreteFontName;
			public float height;
			public float ascent;
			public float descent;
			public float size;
			public bool disableEffects;
		}



		/// <summary>
		/// Because this is a struct, an element read from FontParams is a copy. Changes take effect
		/// only after the element is stored back into the list.
		/// </summary>
		public struct FontParam
		{
			private bool				m_enableEffects;
			private float			m_ascent;
			private float			m_descent;
			private float			m_height;
			private float			m_size;
			private string			m_name;

			public void Apply()
			{
				// Clears fonts only once Name is set.
				if ( this.Name != null )
				{
					MenuManager.ClearFonts();
				}
			}

			[Choice("VirtualFontNames_Values")] 
			public string Name
			{
				get
				{
					return m_name;
				}
				set
				{
					if ( m_name != value )
					{
						m_name = value;
						Apply();
					}
				}
			}

			/// <summary>
			/// Stored in m_enableEffects, which GetFontParams passes unchanged as disableEffects.
			/// </summary>
			public bool DisableEffects
			{
				get
				{
					return m_enableEffects;
				}
				set
				{
					if ( m_enableEffects != value )
					{
						m_enableEffects = value;
						Apply();
					}
				}
			}

			public float Ascent
			{
				get
				{
					return m_ascent;
				}
				set
				{
					if ( m_ascent != value )
					{
						m_ascent = value;
						Apply();
					}
				}
			}

			public float Size
			{
				get
				{
					return m_size;
				}
				set
				{
					if ( m_size != value )
					{
						m_size = value;
						Apply();
					}
				}
			}

			public float Descent
			{
				get
				{
					return m_descent;
				}
				set
				{
					if ( m_descent != value )
					{
						m_descent = value;
						Apply();
					}
				}
			}

			public float Height
			{
				get
				{
					return m_height;
				}
				set
				{
					if ( m_height != value )
					{
						m_height = value;
						Apply();
					}
				}
			}

			/// <summary>
			/// Supplies the choice list that the Choice attribute on Name names.
			/// </summary>
			[DoNotSerialize]
			public Dictionary<string, string> VirtualFontNames_Values
			{
				get
				{
					return MenuConfiguratorComponent.VirtualFontNames;
				}
			}
		}

		public struct ConcreteFont
		{
			private string lang;
			private string concreteName;
			private int min;
			private int max;

			[Choice("LanguagesNames_Values")] public string Language
			{ 
				get { return lang; } 
				set { 
					if ( lang != value ) {
						lang = value;
						Apply();
					}
				} 
			}

			public int Min
			{
				get { return min; }
				set { 
					if ( min != value ) {
						min = value;
						Apply();
					}
				}
			}

			public int Max
			{
				get { return max; }
				set { 
					if ( max != value ) {
						max = value;
						Apply();
					}
				}
			}

			public Dictionary<string, string> LanguagesNames_Values
			{
				get
				{
					return MenuConfiguratorComponent.LanguagesNames;
				}
			}



			public Dictionary<string, string> ConcreteFontNames_Values
			{
				get
				{
					return MenuConfiguratorComponent.ConcreteFontNames;
				}
			}

			[Choice("ConcreteFontNames_Values")] 
				public string ConcreteName
			{
				get { 
					return concreteName; 
				}
				set { 
					if ( concreteName != value ) {
						concreteName = value;
						Apply();
					}
				}
			}

			/// <summary>
			/// The language must match exactly, and the size must lie strictly between Min and Max;
			/// a Max of 0 accepts any size. Example: Min 10, Max 20 accepts 15 but rejects both 10
			/// and 20.
			/// </summary>
			public bool IsMatch(string lang, int size)
			{
				return ( lang == Language && ( ( size > Min && size < Max ) || Max==0 ) );
			}

			public void Apply()
			{
				// Clears fonts only when ConcreteName and Language are both set and Min is below
				// Max.
				if ( this.ConcreteName != null && this.lang!=null && this.min<this.max )
				{
					MenuManager.ClearFonts();
				}
			}
		}

		public struct VirtualFont
		{
			[Choice("FontNames_Values")] public string VirtualName { get; set; }
			/// <summary>
			/// May be null; GetFontParams skips the virtual font in that case.
			/// </summary>
			public List<ConcreteFont> ConcreteFonts { get; set; }
			[DoNotSerialize]
			public Dictionary<string, string> FontNames_Values
			{
				get
				{
					return MenuConfiguratorComponent.VirtualFontNames;
				}
			}
		}

		public List<VirtualFont> VirtualFonts
		{
			get;
			private set;
		}

		public List<FontParam>	FontParams
		{
			get;
			private set;
		}

		/// <summary>
		/// Names from MenuManager, rebuilt on each read. Null names are skipped, and repeated names
		/// collapse into one entry.
		/// </summary>
		public static Dictionary<string, string> VirtualFontNames
		{
			get
			{
				var res = new Dictionary<string, string>();
				for ( int i = 0; i < MenuManager.GetFontCount(); ++i )
				{
					var fontName = MenuManager.GetFont( i );
					if ( fontName != null )
						res[ fontName ] = fontName;
				}

				return res;
			}
		}

		/// <summary>
		/// Font files under Menus, keyed by file name without extension. Two files sharing a name,
		/// such as A.ttf and A.otf, make Add throw.
		/// </summary>
		public static Dictionary<string, string> ConcreteFontNames
		{
			get
			{
				var res = new Dictionary<string, string>();
				foreach ( var file in TalrolinStream.EnumerateFiles( "Menus", "*.*tf", false ) )
				{
					string name = System.IO.Path.GetFileNameWithoutExtension( file );
					res.Add( name, name);
				}
				return res;
			}
		}

		/// <summary>
		/// Every language known to LocalizationManager, followed by the "*" wildcard entry.
		/// </summary>
		public static Dictionary<string, string> LanguagesNames
		{
			get
			{
				var res = new Dictionary<string, string>();
				for ( int i = 0; i < LocalizationManager.GetLanguageCount(); ++i )
				{
					var lang = LocalizationManager.GetLanguageName( i );
					res.Add( lang, lang);
				}

				res.Add( WILDCARD_STR, WILDCARD_STR );
				return res;
			}
		}

		/// <summary>
		/// Fills the native font parameter struct for a virtual font: the concrete font chosen for
		/// the current language and the size (a "*" language entry serves any language), and the
		/// metrics of the FontParam of the same name (zero when there is none). Returns 1 when the
		/// virtual font has a matching concrete font, 0 otherwise and nativeStruct is left as is.
		/// </summary>
		public int GetFontParams(string name, int size, System.IntPtr nativeStruct)
		{
			if (name == null || nativeStruct == System.IntPtr.Zero)
				return 0;

			string language = LocalizationManager.GetLanguageName();
			string concreteName = null;
			// Only the first virtual font with this name is searched. An exact language match wins
			// at once; otherwise the first wildcard match is kept. Example: language "fr", entries
			// [* with Max 0 → Base] and [fr, 10–30 → FrFont]: size 20 gives FrFont, and size 40
			// gives Base.
			foreach (var virtualFont in VirtualFonts)
			{
				if (virtualFont.VirtualName != name || virtualFont.ConcreteFonts == null)
					continue;
				foreach (var concreteFont in virtualFont.ConcreteFonts)
				{
					if (concreteFont.IsMatch(language, size))
					{
						concreteName = concreteFont.ConcreteName;
						break;
					}
					if (concreteName == null && concreteFont.IsMatch(WILDCARD_STR, size))
						concreteName = concreteFont.ConcreteName;
				}
				break;
			}
			if (string.IsNullOrEmpty(concreteName))
				return 0;

			// The metrics stay zero unless a FontParam with the same name exists; only the first
			// one found is used.
			var fontParams = new FontParamsMarshall();
			foreach (var fontParam in FontParams)
			{
				if (fontParam.Name == name)
				{
					fontParams.height = fontParam.Height;
					fontParams.ascent = fontParam.Ascent;
					fontParams.descent = fontParam.Descent;
					fontParams.size = fontParam.Size;
					fontParams.disableEffects = fontParam.DisableEffects;
					break;
				}
			}
			// The name is written after this call, so the struct copy cannot overwrite it.
			Marshal.StructureToPtr(fontParams, nativeStruct, false);

			// The name goes into the 256-byte buffer as a zero-terminated ANSI string, cut to 255
			// bytes.
			byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes(concreteName);
			// Example: a 300-byte name is cut to 255 bytes, and the terminator goes into byte 255,
			// the buffer's last byte.
			int length = System.Math.Min(nameBytes.Length, 255);
			System.IntPtr namePointer = nativeStruct + (int)Marshal.OffsetOf(typeof(FontParamsMarshall), "concreteFontName");
			Marshal.Copy(nameBytes, 0, namePointer, length);
			Marshal.WriteByte(namePointer, length, 0);
			return 1;
		}

		#endregion
		
		/// <summary>
		/// Language key in ConcreteFont entries that matches any language.
		/// </summary>
		private static readonly string WILDCARD_STR = "*";
		
		public MenuConfiguratorComponent()
		{
			// The lists start empty so that GetFontParams can loop over them without null checks.
			FontParams = new List<FontParam>();
			VirtualFonts = new List<VirtualFont>();
		}
	}

}
