using System;
using System.Diagnostics;
using System.Threading;

namespace Ixtarex.Util
{
	/// <summary>
	/// One file to download and its progress: where it comes from (RemotePath), where it is
	/// written (LocalPath), the data-relative name it is known by (RelPath), and the byte counts.
	/// The same object may be downloaded again after a failure: Init resets the counts, while a
	/// cancellation stays in force.
	/// </summary>
	public class DownloadedFile
	{
		private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
		private readonly Stopwatch stopwatch = new Stopwatch();

		public event EventHandler DownloadStarted;

		public event EventHandler DownloadEnded;

		public string RemotePath { get; private set; }

		public string LocalPath { get; private set; }

		public string RelPath { get; private set; }

		/// <summary>
		/// Size announced by the server, or 0 when it did not announce one.
		/// </summary>
		public long TotalSize { get; private set; }

		public long DownloadedSize { get; private set; }

		/// <summary>
		/// Average speed of the current or last download in bytes per second; 0 before any data.
		/// </summary>
		public double DownloadSpeed
		{
			get
			{
				var seconds = stopwatch.Elapsed.TotalSeconds;
				return seconds > 0 ? DownloadedSize / seconds : 0;
			}
		}

		public CancellationToken CancellationToken
		{
			get { return cancellation.Token; }
		}

		public void Init(string remotePath, string localPath, string relPath)
		{
			RemotePath = remotePath;
			LocalPath = localPath;
			RelPath = relPath;
			TotalSize = 0;
			DownloadedSize = 0;
			stopwatch.Reset();
		}

		public void Cancel()
		{
			cancellation.Cancel();
		}

		internal void OnDownloadStarted(long totalSize)
		{
			TotalSize = totalSize;
			DownloadedSize = 0;
			stopwatch.Restart();
			var handler = DownloadStarted;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		internal void OnBytesReceived(long count)
		{
			DownloadedSize += count;
		}

		internal void OnDownloadEnded()
		{
			stopwatch.Stop();
			var handler = DownloadEnded;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
