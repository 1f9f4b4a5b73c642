using Game;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class SceneComponentsTests : GameFixture
	{
		/// <summary>
		/// Offline, a mission's load is the synchronization's own frame 0 (SetNextPhase,
		/// SetCurrentMissionType, LoadLevel); the phase kept across the load enters the attack.
		/// </summary>
		[Fact]
		public void AMissionLoadedOfflineStartsInItsPhase()
		{
			NewBase();

			Scene.GetGlobalComponent<ProfileComponent>().LoadMission("Scenes/New.scene", PhaseComponent.Phase.Attack, PhaseComponent.MissionType.PvE);
			Frames(3);

			Assert.Equal(PhaseComponent.Phase.Attack, Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase);
			Assert.Equal(PhaseComponent.MissionType.PvE, Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType);
		}
	
		/// <summary>
		/// A level's HUD starts with the scene's social, replay, CRM and room components.
		/// </summary>
		[Fact]
		public void TheHUDStartsInALevel()
		{
			Assert.True(NewBase(go => go.AddComponent<HUDComponent>()).GetComponent<HUDComponent>().Active);
		}
	}
}
