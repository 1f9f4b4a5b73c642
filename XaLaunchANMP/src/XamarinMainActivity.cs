/*
 * Extends the base activity's creation step so the engine's main loop starts once base setup has
 * run.
 */
using Android;
using Android.App;
using Android.OS;

using Com.Ixtarex.Android.ANMP.GloftTHHM;

using Ixtarex.Engine;

namespace XaLaunchANMP
{
	public class XamarinMainActivity : MainActivity
	{
		public override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			MainLoop.Start(MainLoop.ModeType.JAVA, null, false);
		}
	}
}
