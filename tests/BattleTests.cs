using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Ai;
using Game.Ai.Action;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class BattleTests
	{
		static Vector3 At(float x, float z)
		{
			return new Vector3(x, 0f, z);
		}

		static GameObject NewObject(Scene scene, string name = null)
		{
			return scene.Root.AddGameObject(null, null, null, name);
		}

		/// <summary>
		/// A unit with 100 health at (x, z).
		/// </summary>
		static HealthComponent NewUnit(Scene scene, float x, float z)
		{
			var go = NewObject(scene);
			go.WorldPosition = At(x, z);
			var health = go.AddComponent<HealthComponent>();
			health.MaxHealth = 100f;
			return health;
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
		[InlineData(0f, 100f)]    // full damage at the centre
		[InlineData(5f, 75f)]     // halfway: halfway between 100 and 50
		[InlineData(10f, 50f)]    // the ratio at the radius
		[InlineData(20f, 50f)]    // and no less beyond it
		public void ExplosionDamageFallsOffToTheRatioAtTheRadius(float distance, float expectedDamage)
		{
			var unit = NewUnit(new Scene(true), distance, 0f);

			new[] { unit.GameObject }.ExplosionDamage(At(0f, 0f), 100f, 10f, 0.5f, false, DamageOrigin.Card);

			Assert.Equal(100f - expectedDamage, unit.Health, 3);
		}

		[Fact]
		public void ExplosionDamageIsScaledByEveryModifierOnTheTarget()
		{
			var scene = new Scene(true);
			var shielded = NewUnit(scene, 5f, 0f);
			shielded.DamageModifiers.AddModifier(DamageModifier.Shield, 0.5f);
			shielded.DamageModifiers.AddModifier(DamageModifier.Curse, 1.5f);
			var dead = NewUnit(scene, 0f, 5f);
			dead.Kill();

			new[] { shielded.GameObject, dead.GameObject }.ExplosionDamage(At(0f, 0f), 100f, 10f, 0.5f, false, DamageOrigin.Card);

			// 75 at that distance, times 0.5 times 1.5; the dead unit takes nothing.
			Assert.Equal(100f - 56.25f, shielded.Health, 3);
			Assert.Equal(0f, dead.Health);
		}
		#endregion
	}
}
