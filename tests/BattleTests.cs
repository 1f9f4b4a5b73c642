using System.Collections.Generic;
using System.Linq;
using Game;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class BattleTests : GameFixture
	{
		/// <summary>
		/// A point given in world units (not in tiles, as the fixture's At).
		/// </summary>
		static new Vector3 At(float x, float z)
		{
			return new Vector3(x, 0f, z);
		}

		GameObject node, hero;

		/// <summary>
		/// A deployed troop of type T, attacking or defending, as a level or a deploy puts it.
		/// </summary>
		T Soldier<T>(Vector3 at, bool defensive, float maxHealth) where T : SoldierComponent
		{
			return NewObject(null, at, go =>
			{
				go.AddComponent<HealthComponent>().MaxHealth = maxHealth;
				go.AddComponent<PathfindingAgentComponent>();
				var soldier = go.AddComponent<T>();
				soldier.IsDefensive = defensive;
				soldier.StartsDeployed = true;
			}).GetComponent<T>();
		}

		/// <summary>
		/// A mission of the first level as the offline start loads it (the profile's mission path
		/// leaves the phase on Attack, a campaign mission), with what its level holds: the keep
		/// and, far off, a farm, each with half the raid score, the gameplay object (default attack
		/// grid: 30 x 30 tiles of 5, so -75..75 on both axes; the level listed as a campaign map; a
		/// healing potion as its card), a deploy node with a hero of its slot, and the local player,
		/// whose army manager hands the troops to the nodes when it starts.
		/// </summary>
		public BattleTests()
		{
			var phase = Scene.GetGlobalComponent<PhaseComponent>();
			phase.CurrentPhase = PhaseComponent.Phase.Attack;
			phase.CurrentMissionType = PhaseComponent.MissionType.PvE;
			NewBase(go =>
			{
				NewObject("Keep", At(20f, 0f), k =>
				{
					k.AddComponent<HealthComponent>().MaxHealth = 100f;
					var building = k.AddComponent<BuildingComponent>();
					building.IsBuilt = true;
					building.IsMainBuilding = true;
					building.RaidScore = 100;
				});
				NewObject("Farm", At(70f, 70f), f =>
				{
					f.AddComponent<HealthComponent>().MaxHealth = 100f;
					var building = f.AddComponent<BuildingComponent>();
					building.IsBuilt = true;
					building.RaidScore = 100;
				});
				go.AddComponent<RaidScoreManagerComponent>();
				go.GetComponent<CardManagerComponent>().CardsTemplate = new List<Template> { PotionCard() };
				var deck = go.AddComponent<DefaultCardsComponent>();
				deck.Cards = new List<string> { "CardHealingPotion" };
				deck.CardsLevel = 1;
				var maps = go.GetComponent<SinglePlayerMapsComponent>();
				maps.Table = "SinglePlayerMaps";
				maps.ChallengeMapsInfo = new List<SinglePlayerMapsComponent.ChallengeMapInfo>();
				maps.NeutralPVEMapsInfo = new List<SinglePlayerMapsComponent.NeutralPVEMapInfo>();
				var events = go.AddComponent<TleMapsInfoComponent>();
				events.TLETable = "TLE";
				events.TLEMapTable = "TLEMaps";
				node = NewObject("Deploy Node", At(-20f, 0f), n => n.AddComponent<DeployNodeComponent>());
				hero = NewObject("Hero", At(-20f, 2f), h =>
				{
					h.AddComponent<HealthComponent>().MaxHealth = 100f;
					h.AddComponent<PathfindingAgentComponent>();
					var soldier = h.AddComponent<SoldierComponent>();
					soldier.AttackRange = 3f;
					soldier.Damage = 50f;
					h.AddComponent<HeroComponent>();
				});
			});
		}

		/// <summary>
		/// The card's template, as a level's template file holds it.
		/// </summary>
		static Template PotionCard()
		{
			return NewTemplate("CardHealingPotion", """{ "Rid": "2", "ComponentType": "HealingPotionSpellComponent", "GameObject": "1", "CardType": "CardHealingPotion" }""");
		}

		AttackPhaseComponent Attack { get { return Scene.GetGameplay().GetComponent<AttackPhaseComponent>(); } }

		/// <summary>
		/// The level's potion card (id 0 of the hand that the card manager deals when the attack
		/// starts) dropped on the deployed, wounded hero: the cast runs in its frame, the potion
		/// heals the hero to full and ends.
		/// </summary>
		[Fact]
		public void ACastPotionHealsTheAttackersUnderIt()
		{
			node.GetComponent<DeployNodeComponent>().SendTroops(At(-10f, 0f));
			Frames(30);
			var health = hero.GetComponent<HealthComponent>();
			health.Damage(80f, false);
			Assert.Equal(20f, health.Health);

			Scene.GetGameplay().GetComponent<CardManagerComponent>().CastCardLocation(0, hero.WorldPosition);
			Frames(300);

			Assert.Equal(100f, health.Health);
			Assert.Empty(Scene.EnumerateActiveComponents<HealingPotionSpellComponent>());
		}

		/// <summary>
		/// Once there, the hero goes on to the buildings by itself.
		/// </summary>
		[Fact]
		public void AHeroGoesWhereItIsSent()
		{
			hero.GetComponent<HeroComponent>().GoTo(At(-20f, 30f));
			for (int i = 0; i < 100 && hero.WorldPosition != At(-20f, 30f); i++)
				Frames(1);

			Assert.Equal(At(-20f, 30f), hero.WorldPosition);
			Assert.True(hero.GetComponent<SoldierComponent>().Deployed);
		}

		/// <summary>
		/// Troops sent and left alone pick the keep, the building nearest to them, and destroy it.
		/// The farm stands, so the win has half the score: one star, and a first win pays that
		/// star's XP alone.
		/// </summary>
		[Fact]
		public void TroopsSentAndLeftAloneDestroyTheKeepAndWinItsStars()
		{
			Frames(5);
			node.GetComponent<DeployNodeComponent>().SendTroops(At(0f, 0f));
			Frames(300);

			int stars;
			Assert.True(Attack.HasWon(out stars));
			Assert.Equal(1, stars);
			var profile = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
			Assert.Equal(1, profile.GetStarsCountForMission(Scene.CurrentLevelPath));
			Assert.Equal(15, profile.XPWonDuringBattle);
		}

		/// <summary>
		/// In a mission won by destroying all buildings, the keep's fall is no win while the farm
		/// stands.
		/// </summary>
		[Fact]
		public void DestroyingAllBuildingsIsNotWonWhileABuildingStands()
		{
			Attack.WinningCondition = AttackPhaseComponent.WinningScenario.DestroyAllBuildings;
			var keep = Scene.Root.GetChildByName("Keep").GetComponent<HealthComponent>();
			var farm = Scene.Root.GetChildByName("Farm").GetComponent<HealthComponent>();
			Frames(5);
			node.GetComponent<DeployNodeComponent>().SendTroops(At(0f, 0f));
			for (int i = 0; i < 300 && keep.Alive; i++)
				Frames(1);
			Frames(5);

			int stars;
			Assert.False(keep.Alive);
			Assert.True(farm.Alive);
			Assert.False(Attack.HasWon(out stars));
		}

		/// <summary>
		/// A captain's frenzy aura speeds up the troops around it. When the captain dies, the aura
		/// ends: the troops lose the unlimited boost and keep only the timed tail (1 s here).
		/// </summary>
		[Fact]
		public void ACaptainsFrenzyEndsWhenTheCaptainDies()
		{
			var captain = Soldier<HeroCaptainComponent>(At(-40f, -40f), false, 100f);
			captain.AltAttackRadius = 20f;
			captain.AltAttackSpeedBoost = 2f;
			captain.AltAttackSpeedDuration = 1f;
			var troop = Soldier<SoldierComponent>(At(-40f, -45f), false, 100f);
			captain.FrenzyTimeRemaining = ConstantTime.FromSeconds(30f);
			Frames(3);
			Assert.Equal(2f, troop.SpeedModifiers.Value);

			captain.GetComponent<HealthComponent>().Kill();
			Frames(60);

			Assert.Equal(1f, troop.SpeedModifiers.Value);
		}

		/// <summary>
		/// An attacking barbarian landing its jump on a defender hits the other defenders within
		/// its damage radius and leaves its own side alone.
		/// </summary>
		[Fact]
		public void ABarbariansJumpHitsTheDefendersAroundItsTarget()
		{
			var barbarian = Soldier<HeroBarbarianComponent>(At(-40f, -40f), false, 1000f);
			var target = Soldier<SoldierComponent>(At(-40f, -50f), true, 1000f);
			var defender = Soldier<SoldierComponent>(At(-50f, -40f), true, 1000f);
			var ally = Soldier<SoldierComponent>(At(-35f, -40f), false, 1000f);
			Frames(1);

			barbarian.JumpHit(new Game.Ai.AttackTarget(target.GameObject));

			Assert.True(defender.GetComponent<HealthComponent>().Health < 1000f);
			Assert.Equal(1000f, ally.GetComponent<HealthComponent>().Health);
		}

		#region Rules the battle jobs rest on
		[Fact]
		public void ModifiersMultiplyAnEqualOneMergesAndFlagsApplyToEveryKindTheyName()
		{
			var stack = new SpeedModifierStack();
			stack.AddModifier(SpeedModifier.Tar, 0.5f);
			stack.AddModifier(SpeedModifier.Frost, 0.8f);
			Assert.Equal(0.4f, stack.Value, 4);

			// Same type and value: merged. Same type, other value: a second modifier.
			stack.AddModifier(SpeedModifier.Tar, 0.5f);
			Assert.Equal(0.4f, stack.Value, 4);
			stack.AddModifier(SpeedModifier.Tar, 0.25f);
			Assert.Equal(0.1f, stack.Value, 4);
			stack.RemoveModifier(SpeedModifier.Tar, 0.5f);
			Assert.Equal(0.2f, stack.Value, 4);

			var flags = new ModifierStack<TrackedObject>();
			flags.AddModifier(TrackedObject.AllSoldiers, 0.5f);
			flags.AddModifier(TrackedObject.DefendingBuilding, 0.1f);
			Assert.Equal(0.5f, flags.GetValueFor(TrackedObject.AttackingSoldier));
			Assert.Equal(0.1f, flags.GetValueFor(TrackedObject.DefendingBuilding));
			Assert.Equal(1f, flags.GetValueFor(TrackedObject.AttackingBuilding));
			Assert.Throws<System.InvalidOperationException>(() => new SpeedModifierStack().GetValueFor(SpeedModifier.Tar));
		}

		[Theory]
		[InlineData(5f, 1f)]     // the longer duration wins: gone after 5 s
		[InlineData(null, 2f)]   // an unlimited one makes the merged modifier unlimited
		public void MergedTimedModifierKeepsTheLongerDurationAndStopsOnce(float? secondSeconds, float valueAfterSixSeconds)
		{
			var stack = new SpeedModifierStack();
			int stopped = 0;
			stack.AddModifier(SpeedModifier.Haste, 2f, ConstantTime.FromSeconds(3f), () => stopped++);
			stack.AddModifier(SpeedModifier.Haste, 2f, secondSeconds.HasValue ? ConstantTime.FromSeconds(secondSeconds.Value) : (ConstantTime?)null);

			stack.Update(ConstantTime.FromSeconds(4f));
			Assert.Equal(2f, stack.Value);
			stack.Update(ConstantTime.FromSeconds(2f));

			Assert.Equal(valueAfterSixSeconds, stack.Value);
			Assert.Equal(valueAfterSixSeconds == 1f ? 1 : 0, stopped);
		}

		/// <summary>
		/// 100 at the centre falling to half at the radius (10): 75 at 5, no less than 50 beyond;
		/// every damage modifier on the target scales it and the dead take nothing.
		/// </summary>
		[Fact]
		public void ExplosionDamageFallsOffToTheRatioAndIsScaledByTheTargetsModifiers()
		{
			HealthComponent Unit(float x, float z) => NewObject(null, At(x, z), go => go.AddComponent<HealthComponent>().MaxHealth = 100f).GetComponent<HealthComponent>();
			var half = Unit(5f, 0f);
			var beyond = Unit(-20f, -20f);
			var shielded = Unit(0f, 5f);
			shielded.DamageModifiers.AddModifier(DamageModifier.Shield, 0.5f);
			shielded.DamageModifiers.AddModifier(DamageModifier.Curse, 1.5f);
			var dead = Unit(0f, -5f);
			dead.Kill();

			new[] { half.GameObject, beyond.GameObject, shielded.GameObject, dead.GameObject }.ExplosionDamage(At(0f, 0f), 100f, 10f, 0.5f, false, DamageOrigin.Card);

			Assert.Equal(25f, half.Health, 3);
			Assert.Equal(50f, beyond.Health, 3);
			Assert.Equal(100f - 56.25f, shielded.Health, 3);
			Assert.Equal(0f, dead.Health);
		}

		[Theory]
		[InlineData(0f, true)]       // on the grid
		[InlineData(100f, true)]     // off it, but the grid's edge (75) is within the 40 radius
		[InlineData(130f, false)]    // the edge is 55 away
		public void ASpellIsValidWhereItsRadiusReachesTheGrid(float x, bool valid)
		{
			var gameplay = Scene.GetGameplay();
			var spell = new CardManagerComponent.CardInfos(PotionCard(), Scene).CardSpellInfos;

			Assert.Equal(valid, spell.IsValid(At(x, 0f), gameplay.GetComponent<ObjectTrackerComponent>(), gameplay.GetComponent<GamePathfindingComponent>()));
		}

		/// <summary>
		/// A defender (attack range 20, walking range 50) takes the deployed hero as its target when
		/// the hero is within its walking range, and leaves it alone beyond.
		/// </summary>
		[Theory]
		[InlineData(10f, true)]    // in attack range
		[InlineData(40f, true)]    // within walking range
		[InlineData(70f, false)]   // beyond it
		public void ADefenderTargetsTheDeployedHeroWithinItsWalkingRange(float distance, bool targeted)
		{
			node.GetComponent<DeployNodeComponent>().SendTroops(At(-20f, 0f));
			Frames(30);
			var defender = NewObject(null, At(-20f, -distance), go =>
			{
				go.AddComponent<HealthComponent>().MaxHealth = 100f;
				go.AddComponent<PathfindingAgentComponent>();
				var soldier = go.AddComponent<SoldierComponent>();
				soldier.IsDefensive = true;
				soldier.StartsDeployed = true;
				soldier.AttackRange = 20f;
				soldier.WalkingRange = 50f;
			}).GetComponent<SoldierComponent>();
			// Its first scan comes at a random point of its first second.
			Frames(30);

			var target = defender.AI.CurrentTarget;
			Assert.Equal(targeted, target != null && target.GameObject == hero);
		}

		/// <summary>
		/// An attacker's wind gust that reaches a defending rock beast, which no push moves, hurts
		/// it once while the gust grows, as it hurts a troop it pushes.
		/// </summary>
		[Fact]
		public void AWindGustHurtsATroopThatItCannotPushOnce()
		{
			var beast = Soldier<PetRockBeastComponent>(At(-20f, -40f), true, 100f).GetComponent<HealthComponent>();
			NewObject(null, At(-20f, -45f), go =>
			{
				var gust = go.AddComponent<WindGustComponent>();
				gust.GustRange = 10f;
				gust.GustSpeed = 10f;
				gust.GustDamage = 10f;
			});
			Frames(60);

			Assert.Equal(90f, beast.Health);
		}
		#endregion

		/// <summary>
		/// A defending drake's flame wall, lit by an attacker on the ground, burns a flyer beside it
		/// only when the drake may target flying units.
		/// </summary>
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ADrakesFlameWallBurnsFlyersOnlyWhenItMayTargetThem(bool canTargetFlying)
		{
			var drake = Soldier<PetDefenseRedDrakeComponent>(At(-40f, -40f), true, 1000f);
			drake.CanTargetFlyingUnits = canTargetFlying;
			drake.AttackRange = 20f;
			drake.Damage = 10f;
			drake.FlameWallDuration = 1f;
			drake.DamageTickDelay = 0.5f;
			drake.CooldownDuration = 10f;
			var walker = Soldier<SoldierComponent>(At(-40f, -45f), false, 1000f);
			var flyer = Soldier<SoldierComponent>(At(-45f, -40f), false, 1000f);
			flyer.Flying = true;
			Frames(10);

			Assert.True(walker.GetComponent<HealthComponent>().Health < 1000f);
			Assert.Equal(canTargetFlying, flyer.GetComponent<HealthComponent>().Health < 1000f);
		}

		/// <summary>
		/// A defending stag able to target flying units turns from the walker it attacks to a flyer
		/// that comes closer.
		/// </summary>
		[Fact]
		public void ADefendingStagThatMayTargetFlyersTurnsToACloserFlyer()
		{
			var stag = Soldier<PetStagComponent>(At(-40f, -40f), true, 1000f);
			stag.CanTargetFlyingUnits = true;
			stag.AttackRange = 30f;
			var walker = Soldier<SoldierComponent>(At(-40f, -65f), false, 100000f);
			walker.WaitOrdersToMove = true;
			// A defender first scans at a random point of its first second, drawn before the fixture's
			// seed applies, so the wait is a whole second.
			Frames(30);
			Assert.Equal(walker.GameObject, stag.AI.CurrentTarget.GameObject);

			var flyer = Soldier<SoldierComponent>(At(-45f, -40f), false, 100000f);
			flyer.Flying = true;
			flyer.WaitOrdersToMove = true;
			Frames(90);

			Assert.Equal(flyer.GameObject, stag.AI.CurrentTarget.GameObject);
		}

		/// <summary>
		/// A defender's order fakes a hold of 1 s on the spawner's waiting command arrow: when the
		/// time is up the hold is complete, so the arrow bumps and its head takes the waiting look.
		/// </summary>
		[Fact]
		public void AFakeHoldOnACommandArrowEndsComplete()
		{
			var part = NewTemplate("Part", """{ "Rid": "2", "ComponentType": "ColorOverlayHandlerComponent", "GameObject": "1" }""");
			var arrow = NewObject(null, At(0f, 0f), go =>
			{
				var c = go.AddComponent<CommandArrowComponent>();
				c.LineTemplate = part;
				c.ArrowHeadTemplate = part;
			}).GetComponent<CommandArrowComponent>();
			Frames(1);
			arrow.SetPosition(At(0f, 0f), At(0f, 40f));
			arrow.Valid = true;
			arrow.Visible = true;
			arrow.SetLowProfile();

			arrow.FakeHoldProgress(Time.FromSeconds(1f));
			Frames(45);

			Assert.True(arrow.HoldProgress >= 1f);
		}

		/// <summary>
		/// An ice blast with 1 s before impact freezes for 1 s: halfway through the freeze its
		/// progress is halfway, and at 2.5 s the freeze is over and the spell is gone.
		/// </summary>
		[Fact]
		public void AnIceBlastEndsWithItsFreeze()
		{
			var blast = NewObject(null, At(-40f, -40f), go =>
			{
				var spell = go.AddComponent<IceBlastSpellComponent>();
				spell.BlastRadius = 10f;
				spell.FreezeDuration = 1f;
				spell.TimeBeforeImpact = ConstantTime.FromSeconds(1f);
			}).GetComponent<IceBlastSpellComponent>();
			Frames(45);
			Assert.InRange(blast.Progress, 0.3f, 0.7f);

			Frames(30);
			Assert.Empty(Scene.EnumerateActiveComponents<IceBlastSpellComponent>());
		}

		/// <summary>
		/// A knight (a special attacker) whose animator is given no sprite starts with the sprite on
		/// its object, playing the idle clip.
		/// </summary>
		[Fact]
		public void AKnightsAnimatorWithNoSpriteGivenFindsItsSprite()
		{
			var knight = Soldier<KnightComponent>(At(-40f, -40f), false, 100f).GameObject;
			var sprite = knight.AddComponent<SpriteComponent>();
			knight.AddComponent<SoldierAnimatorComponent>();
			Frames(1);

			Assert.Same(sprite, knight.GetComponent<SoldierAnimatorComponent>().SoldierSprite);
			Assert.Equal("idle", sprite.Animation);
		}
	}
}
