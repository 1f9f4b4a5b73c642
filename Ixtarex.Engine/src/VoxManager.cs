/*
 * Exposes the native audio system as static methods. They cover one-shot playback, creation of
 * SoundEmitter and SoundAmbience objects, listener placement, previews, interactive music, sound
 * packs and named groups. Apart from the two Create methods, each public method ends in one native
 * call, made directly or through a protected *_private helper, and returns the native bool where
 * there is one. Vector3 arguments are passed as pointers to the method's own parameter copies,
 * valid only for the duration of the call. The AllGroups variants address the group named
 * "master".
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	public class VoxManager
	{
		private const string masterGroupName = "master_game";

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool VoxManager_Init();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VoxManager_InitializeVolumes();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool VoxManager_PlaySound_private(
			string label,
			IntPtr position,
			float refDistance,
			float maxDistance,
			string group,
			string debugStr);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VoxManager_UpdateListener(IntPtr position, IntPtr front, IntPtr up);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VoxManager_PlayPreview(string label);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VoxManager_StopAllPreviews();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VoxManager_StopMusic();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool VoxManager_PlayInteractiveMusic(string label, string state);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VoxManager_SetInteractiveMusicState (string state);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool VoxManager_LoadPack_private(string packName);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool VoxManager_UnloadPack_private(string packName);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VoxManager_SetGroupVolume_private(string label, float volume, float fadeTime);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VoxManager_StopGroup_private(string groupName, float fadeoutTime);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VoxManager_PauseGroup_private(string groupName, float fadeTime);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VoxManager_ResumeGroup_private(string groupName, float fadeTime);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool VoxManager_SetGroupSnapshot(string name);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool VoxManager_ResetGroupSnapshot(string name);

		/// <summary>
		/// Create a non playing Emitter at the given position with group control disabled
		/// </summary>
		public static SoundEmitter CreateEmitter(string label, Vector3 position, float refDistance = -1, float maxDistance = -1)
		{
			// The caller owns the returned object and should dispose it; otherwise its native
			// object is released only by the finalizer. The same holds for CreateAmbience.
			return new SoundEmitter(label, position, refDistance, maxDistance);
		}

		public static SoundAmbience CreateAmbience(string label, Vector3 position)
		{
			return new SoundAmbience(label, position);
		}


		/// <summary>
		/// Play Sound with no group control
		/// </summary>
		public static void PlaySound(string label)
		{
			// Plays at the origin (0,0,0) with -1 for both distances and a null group and debug
			// string. The native success flag is discarded.
			PlaySound_private (label, new Vector3(0,0,0), -1, -1, null, null);
		}

		public static void PlaySound(string label, Vector3 position)
		{
			// Uses the same defaults as the overload above but at the given position; the bool
			// from the native call is not returned to the caller.
			PlaySound_private(label, position, -1, -1, null, null);

		}

		/// <summary>
		/// Stops group
		/// </summary>
		/// <param name="groupName">Group name</param>
		/// <param name="fadeoutTime">Fade out time</param>
		public static void StopGroup(string groupName, float fadeoutTime = 0.1f)
		{
			StopGroup_private (groupName, fadeoutTime);
		}

		/// <summary>
		/// Pauses group
		/// </summary>
		/// <param name="groupName">Group name</param>
		/// <param name="fadeTime">Fade time</param>
		public static void PauseGroup(string groupName, float fadeTime = 0.1f)
		{
			PauseGroup_private (groupName, fadeTime);
		}

		/// <summary>
		/// Resumes a group
		/// </summary>
		/// <param name="groupName">Group name</param>
		/// <param name="fadeTime">Fade time</param>
		public static void ResumeGroup(string groupName, float fadeTime = 0.1f)
		{
			ResumeGroup_private (groupName, fadeTime);
		}

		public static void StopAllGroups(float fadeoutTime= 0.1f)
		{
			// Each AllGroups method targets the group name "master"; for example, StopAllGroups()
			// becomes StopGroup("master", 0.1f).
			StopGroup("master", fadeoutTime);
		}

		public static void PauseAllGroups(float fadeTime = 0.1f)
		{
			PauseGroup("master", fadeTime);
		}

		public static void ResumeAllGroups(float fadeTime = 0.1f)
		{
			ResumeGroup("master", fadeTime);
		}

		public static void SetGroupVolume(string label, float volume, float fadeTime = 0.5f)
		{
			// The default fade here is 0.5, longer than the 0.1 used by the stop, pause and resume
			// group methods.
			SetGroupVolume_private(label, volume, fadeTime);
		}

		public static bool UnloadPack(string packName)
		{
			return UnloadPack_private(packName);
		}

		public static bool LoadPack(string packName)
		{
			// The result comes straight from the native loader; nothing on the managed side
			// records which packs are loaded.
			bool _ret = LoadPack_private(packName);
			return _ret;
		}

		public static bool Init()
		{
			// Returns the native initialization result unchanged.
			return VoxManager_Init();
		}

		public static void InitializeVolumes()
		{
			VoxManager_InitializeVolumes ();	
		}

		protected static unsafe bool PlaySound_private(
			string label,
			Vector3 position,
			float refDistance,
			float maxDistance,
			string group,
			string debugStr)
		{
			// position is this method's parameter copy, so the pointer stays valid only until
			// VoxManager_PlaySound_private returns.
			var IntPtr_position = (IntPtr)(void*)&position;
			return VoxManager_PlaySound_private(label, IntPtr_position, refDistance, maxDistance, group, debugStr);
		}
		public static unsafe void UpdateListener(Vector3 position, Vector3 front, Vector3 up)
		{
			// All three pointers address parameter copies on this call's stack and are passed in
			// the order position, front, up.
			var IntPtr_position = (IntPtr)(void*)&position;
			var IntPtr_front = (IntPtr)(void*)&front;
			var IntPtr_up = (IntPtr)(void*)&up;
			VoxManager_UpdateListener(IntPtr_position, IntPtr_front, IntPtr_up);
		}
		public static void PlayPreview(string label)
		{
			// Previews and music are controlled only through label and state strings and no handle
			// is returned, so StopAllPreviews and StopMusic are the only shown ways to end them.
			VoxManager_PlayPreview(label);
		}
		public static void StopAllPreviews()
		{
			VoxManager_StopAllPreviews();
		}
		public static void StopMusic()
		{
			VoxManager_StopMusic();
		}
		public static bool PlayInteractiveMusic(string label, string state)
		{
			// Returns the native result unchanged.
			return VoxManager_PlayInteractiveMusic(label, state);
		}
		public static void SetInteractiveMusicState(string state)
		{
			VoxManager_SetInteractiveMusicState(state);
		}

		protected static bool LoadPack_private(string packName)
		{
			return VoxManager_LoadPack_private(packName);
		}

		protected static bool UnloadPack_private(string packName)
		{
			// Returns the native result unchanged, the same way LoadPack_private does.
			return VoxManager_UnloadPack_private(packName);
		}
		protected static void SetGroupVolume_private(string label, float volume, float fadeTime)
		{
			VoxManager_SetGroupVolume_private(label, volume, fadeTime);
		}
		protected static void StopGroup_private(string groupName, float fadeoutTime)
		{
			VoxManager_StopGroup_private(groupName, fadeoutTime);
		}
		protected static void PauseGroup_private(string groupName, float fadeTime)
		{
			VoxManager_PauseGroup_private(groupName, fadeTime);
		}
		protected static void ResumeGroup_private(string groupName, float fadeTime)
		{
			VoxManager_ResumeGroup_private(groupName, fadeTime);
		}
		public static bool SetGroupSnapshot(string name)
		{
			// Set and Reset each pass the snapshot name to native code and return its bool result.
			return VoxManager_SetGroupSnapshot(name);
		}
		public static bool ResetGroupSnapshot(string name)
		{
			return VoxManager_ResetGroupSnapshot(name);
		}
	}
	
}
