using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Ai;
using Game.Ai.Action;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class BattleTests : GameFixture
	{
		static Vector3 At(float x, float z)
		{
			return new Vector3(x, 0f, z);
		}

		/// <summary>
		/// A unit with 100 health at (x, z).
		/// </summary>
		HealthComponent NewUnit(float x, float z)
		{
			return NewObject(null, At(x, z), go => go.AddComponent<HealthComponent>().MaxHealth = 100f).GetComponent<HealthComponent>();
		}

		/// <summary>
		/// A battle in the level's scene: the "Gameplay" object with the default attack grid
		/// (30 x 30 tiles of 5, so -75..75 on both axes), the pathfinding built from it and the
		/// object tracker.
		/// </summary>
		ObjectTrackerComponent NewBattle()
		{
			return NewObject("Gameplay", null, go =>
			{
				go.AddComponent<AttackGridComponent>();
				go.AddComponent<GamePathfindingComponent>();
				go.AddComponent<ObjectTrackerComponent>();
			}).GetComponent<ObjectTrackerComponent>();
		}

		HealthComponent NewAttacker(ObjectTrackerComponent tracker, float x, float z)
		{
			var unit = NewUnit(x, z);
			tracker.RegisterAttackingSoldier(unit.GameObject);
			return unit;
		}

		HealthComponent NewDefender(ObjectTrackerComponent tracker, float x, float z)
		{
			var unit = NewUnit(x, z);
			tracker.RegisterDefendingSoldier(unit.GameObject);
			return unit;
		}

		HealingPotionSpellComponent NewSpell()
		{
			return NewObject(build: go => go.AddComponent<HealingPotionSpellComponent>().HealingRadius = 40f).GetComponent<HealingPotionSpellComponent>();
		}

		#region Modifiers and damage
		[Fact]
		public void ModifiersMultiplyAndAnEqualOneIsMergedNotStacked()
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

		[Fact]
		public void FlagModifiersApplyToEveryKindTheyName()
		{
			var stack = new ModifierStack<TrackedObject>();
			stack.AddModifier(TrackedObject.AllSoldiers, 0.5f);
			stack.AddModifier(TrackedObject.DefendingBuilding, 0.1f);

			Assert.Equal(0.5f, stack.GetValueFor(TrackedObject.AttackingSoldier));
			Assert.Equal(0.1f, stack.GetValueFor(TrackedObject.DefendingBuilding));
			Assert.Equal(1f, stack.GetValueFor(TrackedObject.AttackingBuilding));
			Assert.Throws<System.InvalidOperationException>(() => new SpeedModifierStack().GetValueFor(SpeedModifier.Tar));
		}

		[Theory]
		[InlineData(5f, 75f)]     // half the radius: halfway from 100 to 50
		[InlineData(20f, 50f)]    // beyond the radius: no less than the ratio
		public void ExplosionDamageFallsOffToTheRatioAtTheRadius(float distance, float expectedDamage)
		{
			var unit = NewUnit(distance, 0f);

			new[] { unit.GameObject }.ExplosionDamage(At(0f, 0f), 100f, 10f, 0.5f, false, DamageOrigin.Card);

			Assert.Equal(100f - expectedDamage, unit.Health, 3);
		}

		[Fact]
		public void ExplosionDamageIsScaledByEveryModifierOnTheTarget()
		{
			var shielded = NewUnit(5f, 0f);
			shielded.DamageModifiers.AddModifier(DamageModifier.Shield, 0.5f);
			shielded.DamageModifiers.AddModifier(DamageModifier.Curse, 1.5f);
			var dead = NewUnit(0f, 5f);
			dead.Kill();

			new[] { shielded.GameObject, dead.GameObject }.ExplosionDamage(At(0f, 0f), 100f, 10f, 0.5f, false, DamageOrigin.Card);

			// 75 at that distance, times 0.5 times 1.5; the dead unit takes nothing.
			Assert.Equal(100f - 56.25f, shielded.Health, 3);
			Assert.Equal(0f, dead.Health);
		}
		#endregion

		#region Spells
		[Theory]
		[InlineData(0f, 0f, true)]       // on the grid
		[InlineData(100f, 0f, true)]     // off it, but the grid's edge (75) is within the 40 radius
		[InlineData(130f, 0f, false)]    // the edge is 55 away
		public void SpellIsValidWhereItsRadiusReachesTheGrid(float x, float z, bool valid)
		{
			var tracker = NewBattle();

			Assert.Equal(valid, NewSpell().IsValid(At(x, z), tracker, tracker.GetComponent<GamePathfindingComponent>()));
		}

		[Fact]
		public void SpellAffectsOnlyLiveAttackersWithinItsRadius()
		{
			var tracker = NewBattle();
			var near = NewAttacker(tracker, 10f, 0f);
			var dying = NewAttacker(tracker, 0f, 20f);
			NewAttacker(tracker, 50f, 0f);
			NewDefender(tracker, 5f, 5f);

			dying.Kill();

			Assert.Equal(new[] { near.GameObject }, NewSpell().GetAffectedObjects(At(0f, 0f), tracker).ToArray());
		}
		#endregion

		#region AI
		/// <summary>
		/// Records what the seek action hands to the AI.
		/// </summary>
		class Seeker : ISeeker
		{
			public List<GameObject> Attacked = new List<GameObject>();
			public SoldierComponent Character { get; set; }
			public bool TargetIsInRange(AttackTarget target) { return true; }
			public void Attack(AttackTarget target, bool primaryTarget) { Attacked.Add(target.GameObject); }
			public bool IsControlledByUser { set { } }
		}

		/// <summary>
		/// A defender at the origin that attacks units between 0 and 20 away and walks up to 50.
		/// Its object stays suspended, as a template instance before FinishCreate: the seek action
		/// reads only the soldier's settings and position, while the soldier's own start would
		/// need a whole battle level (attack phase, card manager, CRM), which Data/ does not hold.
		/// </summary>
		Seeker NewDefendingSeeker()
		{
			var soldier = Scene.Root.AddGameObject(null, null, null, null, CreateOptions.SuspendCreate).AddComponent<SoldierComponent>();
			soldier.IsDefensive = true;
			soldier.AttackUnits = true;
			soldier.AttackRange = 20f;
			soldier.WalkingRange = 50f;
			return new Seeker { Character = soldier };
		}

		[Theory]
		[InlineData(new[] { 30f, 15f, 10f }, 10f)]   // the closest attacker in attack range
		[InlineData(new[] { 45f, 30f }, 30f)]        // none in range: the closest within walking range
		[InlineData(new[] { 60f }, null)]            // none within walking range: no attack
		public void DefenderSeeksTheClosestAttackerItCanReach(float[] attackersAt, float? attacked)
		{
			var tracker = NewBattle();
			var attackers = attackersAt.Select(x => NewAttacker(tracker, x, 0f).GameObject).ToList();
			var seeker = NewDefendingSeeker();

			new Seek(seeker, false).Update(ConstantTime.FromFrames(1));

			Assert.Equal(attacked.HasValue ? new[] { attackers[System.Array.IndexOf(attackersAt, attacked.Value)] } : new GameObject[0], seeker.Attacked);
		}

		/// <summary>
		/// Puts a unit on the attacking side for a forced target.
		/// </summary>
		[KeepInHeadlessMode]
		class AttackingSide : Component, ITeam
		{
			public bool IsDefensive { get { return false; } }
		}

		[Fact]
		public void ForcedTargetGoesFirstWhileItLives()
		{
			var tracker = NewBattle();
			var near = NewAttacker(tracker, 5f, 0f);
			var forced = NewAttacker(tracker, 15f, 0f);
			forced.GameObject.AddComponent<AttackingSide>();
			var seeker = NewDefendingSeeker();
			seeker.Character.ForcedTarget.Set(forced.GameObject);
			var seek = new Seek(seeker, false);

			seek.Update(ConstantTime.FromFrames(1));
			forced.Kill();
			seek.Update(ConstantTime.FromFrames(1));

			Assert.Equal(new[] { forced.GameObject, near.GameObject }, seeker.Attacked);
		}
		#endregion
	}
}
