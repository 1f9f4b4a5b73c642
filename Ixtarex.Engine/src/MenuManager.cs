using System;
using System.Runtime.InteropServices;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Menu manager, manages menu application
	/// </summary>
	public class MenuManager
	{
		static MenuManager()
		{
			GetFontParamsDelegate = GetFontParams;
			GameSwfRenderDelegate = OnGameSwfRender;
			GetTextureDelegate = GetTexture;

			OnGetFileDelegate = GetFile;
			OnBeginLoadingDelegate = BeginLoading;
			OnEndLoadingDelegate = EndLoading;

			SetGetFontParamsProc(GetFontParamsDelegate);
			SetOnGameSwfRenderEventProc(GameSwfRenderDelegate);
			SetGetTextureProc(GetTextureDelegate);

			SetOnLoading(OnBeginLoadingDelegate, OnEndLoadingDelegate);
			SetPushZip(AssetStream.PushZipDelegate);
			SetPopZip(AssetStream.PopZipDelegate);


			LocalizationManager.OnStringTableChanged += OnStringTableChange;
			LocalizationManager.OnLanguageChanged += OnLanguageChanged;
		}

		#region GetFontParamsDelegate
		/// <summary>
		/// function pointer to pass to Menu Engine to retrieve custom font params
		/// </summary>
		/// <param name="name">name of the font</param>
		/// <param name="size">expected size</param>
		/// <param name="nativeStruct">pointer to a struct fields to fill in</param>
		/// <returns>1 if found, 0 if failed</returns>
		public delegate int GetFontParamProc(string name, int size, IntPtr nativeStruct);

		protected static GetFontParamProc GetFontParamsDelegate;

		[MonoTouch.MonoPInvokeCallback(typeof(GetFontParamProc))]
		static int GetFontParams(string name, int size, IntPtr nativeStruct)
		{
			MenuConfiguratorComponent currentMenuConfig = GameApplication.Instance.GameDefinition.GetComponent<MenuConfiguratorComponent>();

			if (currentMenuConfig != null)
			{
				return currentMenuConfig.GetFontParams(name, size, nativeStruct);
			}

			return 0;
		}
		#endregion // GetFontParamsDelegate

		#region GameSwfRenderDelegate

		/// <summary>
		/// function pointer to pass to Menu Engine to render a customm swf
		/// </summary>
		public delegate void OnGameSwfRenderProc();
		protected static OnGameSwfRenderProc GameSwfRenderDelegate;
		public static OnGameSwfRenderProc RenderEvent;

		[MonoTouch.MonoPInvokeCallback(typeof(OnGameSwfRenderProc))]
		static void OnGameSwfRender()
		{
			OnGameSwfRenderProc handler = RenderEvent;
			if (handler != null)
				handler.Invoke();
		}
		#endregion // GameSwfRenderDelegate

		static void OnStringTableChange(string tableId)
		{
			ResetMenuTexts(tableId);
		}

		static void OnLanguageChanged(string lang)
		{
			ResetMenuTexts();
		}


		#region GetTextureDelegate

		/// <summary>
		/// Delegate for functions that MenuManager may need to get a texture with a given id
		/// </summary>
		/// <param name="exportName">ID of tyhe texture to retrieve</param>
		/// <returns>A pointer to the texture to retrieve; IntPtr.Zero if not found</returns>
		public delegate System.IntPtr GetTextureProc(string exportName);

		/// <summary>
		/// Delegate that will be called by the native engine when a texture is required
		/// </summary>
		protected static GetTextureProc GetTextureDelegate;

		[MonoTouch.MonoPInvokeCallback(typeof(GetTextureProc))]
		static IntPtr GetTexture(string exportName)
		{
			Texture texture = GameApplication.Instance.Scene.SpriteAtlas != null ? GameApplication.Instance.Scene.SpriteAtlas.GetTexture( exportName ) : null;

			if( texture==null )
				return IntPtr.Zero;

			return texture.Handle;
		}
		#endregion // GetTextureDelegate

		#region OnGetFileDelegate

		public delegate bool PushZip(string relativePath, bool needsBuildOnWin);
		public delegate void PopZip();

		public delegate IntPtr OnGetFile(string path);

		protected static OnGetFile OnGetFileDelegate;

		static int pushedZipCount = 0;
		[MonoTouch.MonoPInvokeCallback(typeof(OnGetFile))]
		static IntPtr GetFile(string path)
		{
			// Workaround for a situation where multiple Zip archives are open at the same time
			// The other fix is having all assets in a single zip file
			if (path.EndsWith(".swf", StringComparison.Ordinal))
			{
				AssetStream.PushZip(path, true);
				pushedZipCount++;
				path = System.IO.Path.GetFileName(path);
				return MoreMarshal.CreateNativeString(path);
			}

			return MoreMarshal.CreateNativeString(null);
		}
		#endregion // OnGetFileDelegate

		#region OnLoadingDelegate

		public delegate void OnLoading();

		protected static OnLoading OnBeginLoadingDelegate;
		protected static OnLoading OnEndLoadingDelegate;

		[MonoTouch.MonoPInvokeCallback(typeof(OnLoading))]
		internal static void BeginLoading()
		{
			SetOnGetFile_private(OnGetFileDelegate);
		}
		[MonoTouch.MonoPInvokeCallback(typeof(OnLoading))]
		internal static void EndLoading()
		{
			SetOnGetFile_private(null);
			while (pushedZipCount>0)
			{
				AssetStream.PopZip();
				pushedZipCount--;
			}
		}
		#endregion // OnLoadingDelegate

		/// <summary>
		/// Gets the expiration data of the limited IAP offer (if any)
		/// </summary>
		/// <returns>The IAPD limit expiration</returns>
		public static DateTime GetIAPLimitExpiration()
		{
			return new DateTime( 1970, 1, 1 ) + TimeSpan.FromSeconds( GetIAPTimeLimit_private() );
		}

		#region Imports
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_InitTargets( IntPtr rt1, IntPtr rt2 );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_OverrideText( string id, string text );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_ClearFonts();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_SetGetFontParamsProc( GetFontParamProc getFontParamProc );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_SetOnGameSwfRenderEventProc(OnGameSwfRenderProc onGameSwfRenderProc);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_SetOnGetFile_private(OnGetFile onGetFile);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_SetOnLoading(OnLoading onBeginLoading, OnLoading onEndLoading);

		/// <summary>
		/// Method that sets the texture retrieval delegate in the native engine
		/// Once a delegate to retrieve textures is set in the engine, any call to GameValue* with the 'TEXTURE' type parameter will try using the get texture delegate to retrieve the texture
		/// </summary>
		/// <param name="getTextureProc">delegate that will be passed to the native engine</param>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_SetGetTextureProc(GetTextureProc getTextureProc);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr MenuManager_GetFont(int idx);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int MenuManager_GetFontCount();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_ResetMenuTexts(string tableName);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_ResetMenuTexts0();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int MenuManager_GetIAPTimeLimit_private();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_SetPushZip(PushZip pushZipProc);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_SetPopZip(PopZip popZipProc);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MenuManager_QueryResourceAsync( string assetName, string customEvent );

		#endregion // Imports

		#region In-game Browsers (IGBs)
		// These are Android only, but define them all on all platforms just as a placeholder
		// to avoid having to #if/#endif over and over again
		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_IGBShowNews();

		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_IGBShowForum();

		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_IGBShowCustomerCare( int banType );

		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_IGBShowMoreGames();

		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_IGBOpenURL();

		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_IGBShowRating();

		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_IGBShowPrivacyPolicy();

		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_IGBShowGameUpdate();

		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_IGBShowEula();
		#endregion // In-game Browsers (IGBs)

		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_ExitAppAndroid();

		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_ShowFlashFlatBars();

		[DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
		static extern void MenuManager_HideFlashFlatBars();

		#region Public Methods
		/// <summary>
		/// Method that must be called before initializing or rendering the menu.
		/// This method allows the rendertarget (virtual screen) to be based on your world resolution (depending on your Menu Engine settings).
		/// This way, Menus are scaled to work with the underlaying system. If you opt to not call this method, Menu Engine will be rendered at the underlying system resolution and might be very small (typically where 1280 > screen width > 480)
		/// </summary>
		/// <param name="rt1">screen Option 1.</param>
		/// <param name="rt2">screen Option 2.</param>
		public static void InitTargets( IntPtr rt1, IntPtr rt2 )
		{
			MenuManager_InitTargets( rt1, rt2 );
		}

		/// <summary>
		/// Overrides the font of the specified ID with a flash text field.
		/// Can be used in conjunction with the flash TEXT_SET_AUTO="id" property (to set the natural layout), and this set the layout to a given system font
		/// </summary>
		/// <param name="id">Identifier of the Text Field to override either x,y,font or full</param>
		/// <param name="text">font to match</param>
		public static void OverrideText( string id, string text )
		{
			MenuManager_OverrideText( id, text );
		}

		/// <summary>
		/// Clears the fonts.
		/// </summary>
		public static void ClearFonts()
		{
			MenuManager_ClearFonts();
		}

		/// <summary>
		/// Method used to set the getFontParam delegate in Menu Engine
		/// </summary>
		/// <param name="getFontParamProc">The delegate to pass to the Menu Engine</param>
		public static void SetGetFontParamsProc( GetFontParamProc getFontParamProc )
		{
			MenuManager_SetGetFontParamsProc( getFontParamProc );
		}

		/// <summary>
		/// Method used to set the OnGameSwfRender delegate in Menu Engine
		/// </summary>
		/// <param name="onGameSwfRenderProc">The delegate to pass to the Menu Engine</param>
		public static void SetOnGameSwfRenderEventProc( OnGameSwfRenderProc onGameSwfRenderProc )
		{
			MenuManager_SetOnGameSwfRenderEventProc( onGameSwfRenderProc );
		}
		/// <summary>
		/// Method used to set the get file delegate in Menu Engine
		/// </summary>
		/// <param name="onGetFile">The delegate to pass to the Menu Engine</param>
		protected static void SetOnGetFile_private( OnGetFile onGetFile )
		{
			MenuManager_SetOnGetFile_private( onGetFile );
		}
		/// <summary>
		/// Sets the loading delegates.
		/// </summary>
		/// <param name="onBeginLoading">On begin loading.</param>
		/// <param name="onEndLoading">On end loading.</param>
		public static void SetOnLoading( OnLoading onBeginLoading, OnLoading onEndLoading )
		{
			MenuManager_SetOnLoading( onBeginLoading, onEndLoading );
		}

		/// <summary>
		/// Sets the function that will be called by the native engine when a texture is required
		/// </summary>
		/// <param name="getTextureProc">Delegate to get textures</param>
		public static void SetGetTextureProc( GetTextureProc getTextureProc )
		{
			MenuManager_SetGetTextureProc( getTextureProc );
		}

		public static string GetFont( int idx )
		{
			string s = null;
			IntPtr intPtr = MenuManager_GetFont( idx );
			s = Marshal.PtrToStringAnsi( intPtr );
			return s;
		}

		public static int GetFontCount()
		{
			return MenuManager_GetFontCount();
		}

		public static void ResetMenuTexts( string tableName )
		{
			MenuManager_ResetMenuTexts( tableName );
		}

		public static void ResetMenuTexts()
		{
			MenuManager_ResetMenuTexts0();
		}

		protected static int GetIAPTimeLimit_private()
		{
			int return_value = 0;
			return_value = MenuManager_GetIAPTimeLimit_private();

			return return_value;
		}

		/// <summary>
		/// Set the function used to push zip
		/// </summary>
		/// <param name="pushZipProc">pointer to the function</param>
		public static void SetPushZip(PushZip pushZipProc)
		{
			MenuManager_SetPushZip(pushZipProc);
		}

		/// <summary>
		/// Set the function used to pop zip
		/// </summary>
		/// <param name="popZipProc">pointer to the function</param>
		public static void SetPopZip(PopZip popZipProc)
		{
			MenuManager_SetPopZip(popZipProc);
		}

		public static void QueryResourceAsync( string assetName, string customEvent )
		{
			MenuManager_QueryResourceAsync( assetName, customEvent );
		}

		#region In-game Browsers (IGBs)
		// These are Android only, but define them all on all platforms just as a placeholder
		// to avoid having to #if/#endif over and over again

		/// <summary>
		/// Opens "News" in an In-game Browser.
		/// </summary>
		public static void IGBShowNews()
		{
			MenuManager_IGBShowNews();
		}

		/// <summary>
		/// Opens "Forum" in an In-game Browser.
		/// </summary>
		public static void IGBShowForum()
		{
			MenuManager_IGBShowForum();
		}

		/// <summary>
		/// Opens "Customer Care" in an In-game Browser.
		/// </summary>
		public static void IGBShowCustomerCare( int banType )
		{
			MenuManager_IGBShowCustomerCare( banType );
		}

		/// <summary>
		/// Opens "More Games" in an In-game Browser.
		/// </summary>
		public static void IGBShowMoreGames()
		{
			MenuManager_IGBShowMoreGames();
		}

		/// <summary>
		/// Opens a URL in an In-game Browser.
		/// </summary>
		public static void IGBOpenURL()
		{
			MenuManager_IGBOpenURL();
		}

		/// <summary>
		/// Opens "Rating" in an In-game Browser.
		/// </summary>
		public static void IGBShowRating()
		{
			MenuManager_IGBShowRating();
		}

		/// <summary> 
		/// Opens "Privacy Policy" in an In-game Browser.
		/// </summary>
		public static void IGBShowPrivacyPolicy()
		{
			MenuManager_IGBShowPrivacyPolicy();
		}

		/// <summary>
		/// Opens "Game Update" in an In-game Browser.
		/// </summary>
		public static void IGBShowGameUpdate()
		{
			MenuManager_IGBShowGameUpdate();
		}

		/// <summary>
		/// Opens "Eula" in an In-game Browser.
		/// </summary>
		public static void IGBShowEula()
		{
			MenuManager_IGBShowEula();
		}
		#endregion

		/// <summary>
		/// Sends an exit app command to the MainActivity, used to exit the app
		/// </summary>
		public static void ExitAppAndroid()
		{
			MenuManager_ExitAppAndroid();
		}

		/// <summary>
		/// Sets Flash FlatBars visible
		/// </summary>
		public static void ShowFlashFlatBars()
		{
			MenuManager_ShowFlashFlatBars();
		}

		/// <summary>
		/// Sets Flash FlatBars hidden
		/// </summary>
		public static void HideFlashFlatBars()
		{
			MenuManager_HideFlashFlatBars();
		}

		#endregion // Public methods

		
	}
}
