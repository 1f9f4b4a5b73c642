using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class RestTests
	{
		[Theory]
		[InlineData(CreateOptions.None, true)]
		[InlineData(CreateOptions.DoNotSave, false)]
		public void DoNotSaveClearsCanSaveOnCreation(CreateOptions options, bool canSave)
		{
			var scene = new Scene(true, false, false);
			var go = scene.Root.AddGameObject(null, null, null, "Effect", options);

			Assert.Equal(canSave, go.CanSave);
		}
	}
}
