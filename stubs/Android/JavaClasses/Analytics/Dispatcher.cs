// Stands in for: the sending side of the Google Analytics library (its network dispatcher) and the Java class
// com.google.android.apps.analytics.GoogleAnalyticsTracker$DispatcherCallbacks. Nothing is sent to any server:
// the dispatcher appends each hit as a line to files/analytics_hits.log in the application's data folder
// (or drops it in a dry run) and reports it dispatched.
using System.Collections.Generic;
using System.IO;
using Android.Runtime;
using JavaClasses.Platform;

namespace JavaClasses.Analytics
{
	[JavaClass("com/google/android/apps/analytics/GoogleAnalyticsTracker$DispatcherCallbacks")]
	internal sealed class DispatcherCallbacks : JavaObject
	{
		readonly GoogleAnalyticsTracker tracker;

		public DispatcherCallbacks(GoogleAnalyticsTracker tracker)
		{
			this.tracker = tracker;
		}

		/// <summary>The hit has been handed on: it leaves the tracker's queue.</summary>
		[JavaMethod("hitDispatched", "(J)V")]
		public void hitDispatched(long hitId)
		{
			tracker.RemoveHit(hitId);
		}

		[JavaMethod("dispatchFinished", "()V")]
		public void dispatchFinished()
		{
			tracker.DispatchFinished();
		}
	}

	internal sealed class LocalDispatcher
	{
		public void dispatchHits(IList<Hit> hits, Context context, bool dryRun, DispatcherCallbacks callbacks)
		{
			if (!dryRun) {
				string path = Path.Combine(context.DataDir, "files", "analytics_hits.log");
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				List<string> lines = new List<string>();
				foreach (Hit hit in hits)
					lines.Add(hit.HitString);
				File.AppendAllLines(path, lines);
			}
			foreach (Hit hit in hits)
				callbacks.hitDispatched(hit.Id);
			callbacks.dispatchFinished();
		}
	}
}
