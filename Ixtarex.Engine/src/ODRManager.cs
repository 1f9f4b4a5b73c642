using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Links the ODRManager used in sa_framework on android with c#.
	/// </summary>
	public class ODRManager
	{
		/// <summary>
		/// Both callbacks become native function pointers. The tag list is marshaled as an ANSI
		/// string.
		/// </summary>
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ODRManager_DotNetRequestResources(string jsonTagList, DownloadProgressCB downloadProgressCB, DownloadCompletedCB downloadCompletedCB);
		public delegate void DownloadProgressCB(int progress);
		public delegate void DownloadCompletedCB(bool success);

		private static readonly List<object> s_pendingCallbacks = new List<object>();
		
		/// <summary>
		/// Sends a request to sa_framework to download some on demand resources.
		/// </summary>
		/// <param name="jsonTagList">An list of tags in the JSON array format.</param>
		/// <param name="downloadProgressCB">
		/// The callback that returns the progress. This will be called sporadically
		/// and you should not depend on it for how quickly you are updating yourself.
		/// You are also guaranteed one last pass after the downloads are complete.
		/// 
		/// Progress is an integer from 0-100.
		/// </param>
		/// <param name="downloadCompletedCB">
		/// The callback that notifies you that the resources are finished downloading.
		/// </param>
		public static void DotNetRequestResources(string jsonTagList, DownloadProgressCB downloadProgressCB, DownloadCompletedCB downloadCompletedCB)
		{
			// Keep both delegates referenced until the completion callback fires. Otherwise they
			// may be collected while native code can still call them.
			DownloadCompletedCB completedWrapper = null;
			completedWrapper = success =>
			{
				lock (s_pendingCallbacks)
				{
					s_pendingCallbacks.Remove(downloadProgressCB);
					s_pendingCallbacks.Remove(completedWrapper);
				}
				if (downloadCompletedCB != null)
					downloadCompletedCB(success);
			};
			lock (s_pendingCallbacks)
			{
				s_pendingCallbacks.Add(downloadProgressCB);
				s_pendingCallbacks.Add(completedWrapper);
			}
			ODRManager_DotNetRequestResources(jsonTagList, downloadProgressCB, completedWrapper);
		}
	}
}
