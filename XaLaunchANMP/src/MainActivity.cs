using Android.App;
using Android.OS;

namespace Com.Ixtarex.Android.ANMP.GloftTHHM
{
	/// <summary>
	/// The app's own activity. XamarinMainActivity derives from it and starts the engine loop from
	/// OnCreate, after this activity's startup has run.
	/// </summary>
	public class MainActivity : Activity
	{
		public override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
		}
	}
}
