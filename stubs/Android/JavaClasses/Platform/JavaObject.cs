// Stands in for: the Java class java.lang.Object (replacement run by the Java VM stand-in).
using Android.Runtime;

namespace JavaClasses.Platform
{
	[JavaClass("java/lang/Object")]
	internal class JavaObject
	{
		[JavaMethod("<init>", "()V")]
		public JavaObject()
		{
		}
	}
}
