using System.Collections.Generic;
using Ixtarex;
using Ixtarex.Logs;
using Game;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class GameCoreTests : GameFixture
	{
		HealthComponent NewHealth(float maxHealth)
		{
			return NewObject(build: go => go.AddComponent<HealthComponent>().MaxHealth = maxHealth).GetComponent<HealthComponent>();
		}

		#region Health
		[Theory]
		[InlineData(30f, 1f, 70f)]     // plain hit
		[InlineData(30f, 0.5f, 85f)]   // a shield modifier halves it
		[InlineData(30f, 0f, 100f)]    // a zero modifier (aqua bubble) stops it
		public void DamageIsScaledByTheModifiersAndLowersHealth(float damage, float modifier, float expected)
		{
			var health = NewHealth(100f);
			if (modifier != 1f)
				health.DamageModifiers.AddModifier(DamageModifier.Shield, modifier, null);

			float taken = health.Damage(damage, false, DamageOrigin.Troop);

			Assert.Equal(expected, health.Health);
			Assert.Equal(100f - expected, taken);
		}

		[Fact]
		public void OriginModifierAppliesOnlyToItsOrigin()
		{
			var health = NewHealth(100f);
			health.DamageOriginModifiers.AddModifier(DamageOrigin.Card, 0.5f, null);

			health.Damage(20f, false, DamageOrigin.Card);
			health.Damage(20f, false, DamageOrigin.Troop);

			Assert.Equal(70f, health.Health);
		}

		[Fact]
		public void InvincibleTakesNoDamageButKillStillKills()
		{
			var health = NewHealth(100f);
			health.Invincible = true;
			health.TemporaryInvincibilityCount++;

			Assert.Equal(0f, health.Damage(50f, false));
			Assert.Equal(100f, health.Health);

			health.Kill();
			Assert.False(health.Alive);
		}

		[Fact]
		public void HealIsCappedAtMaxAndTheDeadAreNotHealed()
		{
			var health = NewHealth(100f);
			health.Damage(60f, false);
			health.Heal(25f);
			Assert.Equal(65f, health.Health);
			health.Heal(1000f);
			Assert.True(health.AtMaxHealth);
			Assert.Equal(100f, health.Health);

			health.Kill();
			health.Heal(10f);
			Assert.Equal(0f, health.Health);
		}

		[Fact]
		public void DeathIsRaisedOnceAtZeroAndReviveRestoresFullHealth()
		{
			var health = NewHealth(50f);
			var deaths = new List<HealthComponent.DeathEventArgs>();
			int revives = 0;
			health.OnDeathEvent += (s, e) => deaths.Add(e);
			health.OnReviveEvent += go => revives++;

			health.Damage(30f, false);
			Assert.Empty(deaths);
			health.Damage(30f, false);
			health.Damage(30f, false);
			health.Kill();

			Assert.Single(deaths);
			Assert.False(deaths[0].OnStartDeath);
			Assert.Same(health.GameObject, deaths[0].DeadGo);
			Assert.False(health.Alive);
			Assert.Equal(0f, health.Health);

			health.Revive();
			Assert.True(health.Alive);
			Assert.Equal(50f, health.Health);
			Assert.Equal(1, revives);
		}

		[Theory]
		[InlineData(0.4f, 40f, false)]
		[InlineData(0f, 0f, true)]
		public void PreDamagedBuildingStartsAtItsRatioAndDiesAtStartWhenZero(float ratio, float expectedHealth, bool diesAtStart)
		{
			var health = NewHealth(100f);
			bool startDeath = false;
			health.OnDeathEvent += (s, e) => startDeath = e.OnStartDeath;

			health.StartHealthRatio = ratio;
			health.PreDamageBuilding();

			Assert.Equal(expectedHealth, health.Health);
			Assert.Equal(!diesAtStart, health.Alive);
			Assert.Equal(diesAtStart, startDeath);
		}

		[Fact]
		public void CriticalHealthListenerCanKeepTheObjectAlive()
		{
			var health = NewHealth(100f);
			health.OnCriticalHealth += (s, e) => health.TemporaryInvincibilityCount++;

			health.Damage(500f, false);

			Assert.True(health.Alive);
			Assert.True(health.Health > 0f);
		}
		#endregion

		#region Building footprint and build rules
		/// <summary>
		/// The build area's tile size (its default); positions below are given in tiles.
		/// </summary>
		const float Tile = 5f;

		/// <summary>
		/// The gameplay object as a level holds it: the placement grid (its default 30 x 30
		/// buildable tiles, cells -15..14), the attack grid and the build area status built from them.
		/// </summary>
		Scene NewGameplay()
		{
			NewObject("Gameplay", null, go =>
			{
				go.AddComponent<PlacementGridComponent>();
				go.AddComponent<AttackGridComponent>();
				go.AddComponent<BuildAreaStatusComponent>();
			});
			return Scene;
		}

		/// <summary>
		/// A 2 x 2 building at (x, z) tiles, placed built or as a preview not yet built.
		/// </summary>
		BuildingComponent NewBuilding(Scene scene, float x, float z, bool built)
		{
			return NewObject(null, At(x, z), go =>
			{
				var building = go.AddComponent<BuildingComponent>();
				building.Size = new Vector2(2f, 2f);
				building.IsBuilt = built;
			}).GetComponent<BuildingComponent>();
		}

		[Fact]
		public void FootprintIsSizeTilesCentredOnThePosition()
		{
			var building = NewBuilding(NewGameplay(), 5f, 5f, false);

			Rect rect = building.GetRect(At(3f, 7f));

			Assert.Equal(2f * Tile, rect.X);
			Assert.Equal(6f * Tile, rect.Y);
			Assert.Equal(2f * Tile, rect.Width);
			Assert.Equal(2f * Tile, rect.Height);
		}

		[Theory]
		[InlineData(2f, 2f, true)]    // cells 1..2, free
		[InlineData(15f, 5f, false)]  // runs past the area's edge (cell 15)
		[InlineData(5f, 5f, false)]   // on the built building
		[InlineData(6f, 5f, false)]   // overlaps it by one column
		[InlineData(7f, 5f, true)]    // right next to it
		public void PositionIsValidOnlyOnFreeBuildableCells(float x, float z, bool valid)
		{
			var scene = NewGameplay();
			NewBuilding(scene, 5f, 5f, true);
			var preview = NewBuilding(scene, 1f, 1f, false);

			Assert.Equal(valid, preview.IsPositionValid(At(x, z)));
		}

		[Fact]
		public void BuildingMayMoveOverItsOwnFootprintButNotOntoAnother()
		{
			var scene = NewGameplay();
			var building = NewBuilding(scene, 3f, 3f, true);
			NewBuilding(scene, 7f, 7f, true);

			Assert.True(building.Move(At(4f, 3f)));
			Assert.False(building.Move(At(6f, 7f)));
			Assert.Equal(At(4f, 3f), building.GameObject.WorldPosition);
			Assert.Equal(At(4f, 3f), building.LastValidPosition);

			// The old place is free again once the building has left it.
			var preview = NewBuilding(scene, 1f, 8f, false);
			Assert.True(preview.IsPositionValid(At(2f, 2f)));
		}

		/// <summary>
		/// A blocker lying over a built building, once lifted, leaves the building's cells taken.
		/// </summary>
		[Fact]
		public void ALiftedBlockerLeavesTheCellsOfTheBuildingUnderItTaken()
		{
			var scene = NewGameplay();
			scene.GetGameplay().AddComponent<GamePathfindingComponent>();
			NewBuilding(scene, 5f, 5f, true);
			var blocker = NewObject(null, At(5f, 5f), go => go.AddComponent<BlockerComponent>().Size = new Vector2(2f, 2f)).GetComponent<BlockerComponent>();
			var preview = NewBuilding(scene, 1f, 1f, false);

			blocker.IsBlocking = false;

			Assert.False(preview.IsPositionValid(At(5f, 5f)));
			Assert.True(preview.IsPositionValid(At(8f, 8f)));
		}
		#endregion

		#region Building counts
		/// <summary>
		/// A building whose upgrade table is the one of its name: the keep's rows give per keep
		/// level how many "Building5" may stand (2, then 3).
		/// </summary>
		BuildingUpgradeComponent NewCountedBuilding(string name, int level, bool built, bool keep = false)
		{
			return NewObject(null, null, go =>
			{
				var building = go.AddComponent<BuildingComponent>();
				building.BuildingName = name;
				building.IsBuilt = built;
				if (keep)
					go.AddComponent<KeepComponent>();
				var upgrade = go.AddComponent<BuildingUpgradeComponent>();
				upgrade.Table = name;
				upgrade.Level = level;
			}).GetComponent<BuildingUpgradeComponent>();
		}

		[Theory]
		[InlineData(1, false, 2)]   // keep level 1 allows two: a third waits for keep level 2
		[InlineData(2, true, 2)]    // keep level 2 allows three
		public void ANewBuildingIsLimitedByTheKeepLevelsCount(int keepLevel, bool allowed, int keepLevelForMore)
		{
			NewObject("Gameplay", null, go =>
			{
				go.AddComponent<PlacementGridComponent>();
				go.AddComponent<AttackGridComponent>();
				go.AddComponent<BuildAreaStatusComponent>();
				var constructor = go.AddComponent<ConstructorComponent>();
				constructor.ConstructionTemplates = new List<Template>();
				constructor.WallTemplates = new List<Template>();
			});
			NewCountedBuilding("Keep", keepLevel, true, true);
			NewCountedBuilding("Building5", 1, true);
			NewCountedBuilding("Building5", 1, true);

			var third = NewCountedBuilding("Building5", 0, false);

			Assert.Equal(2, Scene.GetGameplay().GetComponent<ConstructorComponent>().GetBuildingCount("Building5"));
			Assert.Equal(allowed, third.CanUpgrade(UpgradeConditions.BuildingCountLimit));
			Assert.True(third.CanUpgrade(UpgradeConditions.BuildingCountMaxLimit));
			Assert.Equal(keepLevelForMore, third.GetKeepLevelRequiredToAddMore());
		}
		#endregion

		#region Tracking
		class TrackedEvents : ILogger
		{
			public List<string> Names = new List<string>();
			public void EntryAdded(LogEntry entry)
			{
				if (entry.Message.StartsWith("tracked event "))
					Names.Add(entry.Message.Split(' ')[2]);
			}
		}

		/// <summary>
		/// In a campaign battle, an army preview is tracked when it is left even though the event
		/// id kept from the last event details shown matches no active event (e.g. it has ended).
		/// </summary>
		[Fact]
		public void APreviewOfAnEventNoLongerActiveIsTracked()
		{
			var phase = Scene.GetGlobalComponent<PhaseComponent>();
			phase.CurrentPhase = PhaseComponent.Phase.Attack;
			phase.CurrentMissionType = PhaseComponent.MissionType.PvE;
			NewBase(go => go.AddComponent<HUDComponent>());
			var player = Scene.GetPlayer();
			player.GetComponent<PlayerProfileComponent>().SinglePlayerProgression["Scenes/New.scene"] = new PlayerProfileComponent.MapProgression();
			var tracking = player.AddComponent<GameTrackingManagerComponent>();
			tracking.SetPreviewTleId("EndedEvent");
			var tracked = new TrackedEvents();
			Log.Settings.AddLogger(tracked);
			try
			{
				CallHud("NativeGetArmyPreview", 0, new Dictionary<string, object> { ["type"] = "pve", ["mapId"] = 0f, ["chapterId"] = 0f });
				CallHud("ON_ARMY_PREVIEW_RESULT", new Dictionary<string, object> { ["result"] = (float)AttackPhaseComponent.OnArmyPreviewResult.Back });
			}
			finally
			{
				Log.Settings.RemoveLogger(tracked);
			}

			Assert.Equal(GameTrackingManagerComponent.GameMode.PVE, tracking.CurrentGameMode);
			Assert.Contains("SCOUT_PRE_BATTLE_DETAILS", tracked.Names);
		}
		#endregion
	}
}
