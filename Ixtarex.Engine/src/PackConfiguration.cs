using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Modeling the PackConfiguration from nativeengine.
	/// </summary>
	public class PackConfiguration
    {
		/// <summary>
		/// COUNT and MIN_VALUE alias 2 and 0, so Enum.GetValues and Count() include them and report
		/// 4 members.
		/// </summary>
		public enum PackOrganization : int
		{
			FULL_DATA_PACKS,
			DATA_VARIANT_PACKS,
			COUNT = 2,
			MIN_VALUE = 0,
		}

		/// <summary>
		/// NOT_FOUND holds 0, so real locations run DATA_DIR = 1 to CACHE_DLC_DIR = 3. COUNT is 4
		/// and MIN_VALUE aliases 0.
		/// </summary>
		public enum MountLocation : int
		{
			/** don't use NOT_FOUND, it will consume 0 index. Always make start from index 1 */
			NOT_FOUND = 0,
			DATA_DIR,
			ON_DEMAND_RESOURCE_FILE,
			CACHE_DLC_DIR,
			COUNT,
			MIN_VALUE = 0,
		}

		/// <summary>
		/// The packOrgId from the MyInfo.xml.
		/// </summary>
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int PackConfiguration_GetPackOrganizationId();

		/// <summary>
		/// The raw int is returned unchecked. Compare it to PackOrganization by casting.
		/// </summary>
		public static int GetPackOrganizationId()
		{
			return PackConfiguration_GetPackOrganizationId();
		}

		/// <summary>
		/// The graphics variant.
		/// </summary>
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr PackConfiguration_GetCurrentGraphicsVariant();

		public static string GetCurrentGraphicsVariant()
		{
			string retData = null;
			// The native buffer is only copied, not freed, and a null pointer yields null.
			retData = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(PackConfiguration_GetCurrentGraphicsVariant());
			return retData;
		}

		/// <summary>
		/// The audio variant.
		/// </summary>
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr PackConfiguration_GetCurrentAudioVariant();

		public static string GetCurrentAudioVariant()
		{
			string retData = null;
			// The native buffer is only copied, not freed, and a null pointer yields null.
			retData = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(PackConfiguration_GetCurrentAudioVariant());
			return retData;
		}
            
		/// <summary>
		/// Whether the DLC download from client server is enabled or not.
		/// </summary>
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool PackConfiguration_IsDataVariantDlcEnabled();

		/// <summary>
		/// MarshalAs U1 above reads the native result as one byte instead of the 4-byte BOOL
		/// default for bool.
		/// </summary>
		public static bool IsDataVariantDlcEnabled()
		{
			return PackConfiguration_IsDataVariantDlcEnabled();
		}

		/// <summary>
		/// Tries and update the data variants.
		/// </summary>
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool PackConfiguration_UpdateDataVariants();

		/// <summary>
		/// Also read as a one-byte bool through MarshalAs U1 on the extern.
		/// </summary>
		public static bool UpdateDataVariants()
		{
			return PackConfiguration_UpdateDataVariants();
		}
          
		/// <summary>
		/// Clears out the list of packs to try and mount.
		/// </summary>
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void PackConfiguration_ResetPacksToMount();

		/// <summary>
		/// The list persists between calls until this clears it. Call it before building a new
		/// list.
		/// </summary>
		public static void ResetPacksToMount()
		{
			PackConfiguration_ResetPacksToMount();
		}

		/// <summary>
		/// Adds a pack to the list of packs that we want to mount.
		/// </summary>
		/// <param name="packName">Pack name.</param>
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void PackConfiguration_AddPackToMount(string packName);

		/// <summary>
		/// Adds to the list cleared by ResetPacksToMount. Nothing is mounted until TryAndMountPacks
		/// runs.
		/// </summary>
		public static void AddPackToMount(string packName)
		{
			PackConfiguration_AddPackToMount(packName);
		}

		/// <summary>
		/// Tries to walk the packs to mount list in priority order to try and mount the pack.
		/// </summary>
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void PackConfiguration_TryAndMountPacks();

		public static void TryAndMountPacks()
		{
			PackConfiguration_TryAndMountPacks();
		}

		/// <summary>
		/// Tries to return which location a particular pack was found in.
		/// </summary>
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern MountLocation PackConfiguration_GetMountLocation(string packName);

		/// <summary>
		/// The enum is marshaled as an int and not validated, so a native value outside
		/// MountLocation comes back unchanged.
		/// </summary>
		public static MountLocation GetMountLocation(string packName)
		{
			return PackConfiguration_GetMountLocation(packName);
		}
	}
}
