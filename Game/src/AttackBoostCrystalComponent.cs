/*
 * Attack variant of the boost crystal. When the base class hands it the objects in range, it keeps
 * only those with a powerable component and powers them up by AttackModifier scaled by
 * BonusPercentage. When the base class stops the effect, it powers them down with the same values.
 */
using Ixtarex.Engine;
using System.Linq;


namespace Game
{
	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Buildings/Attack Boost Crystal", false)]
	class AttackBoostCrystalComponent : BoostCrystalComponent
	{
		public AttackModifier AttackModifier { get; set; }

		protected override void StartAffectingObjects()
		{
			// Reassigning AffectedObjects here also narrows the list the base class uses, so the
			// later range-visual count and StopAffectingObjects see only powerable objects.
			this.AffectedObjects = this.AffectedObjects.Where(x => x.AllComponents.Any(y => y is IPowerable && (y as IPowerable).Powerable)).ToList();

			foreach (GameObject go in this.AffectedObjects)
			{
				// Only the first IPowerable component of each object receives the boost.
				IPowerable powerableTarget = go.AllComponents.FirstOrDefault(x => x is IPowerable) as IPowerable;
				if (powerableTarget != null && powerableTarget.Powerable)
				{
					powerableTarget.PowerUp(this.AttackModifier, this.BonusPercentage);
				}
			}
		}

		protected override void StopAffectingObjects()
		{
			foreach (GameObject go in this.AffectedObjects)
			{
				IPowerable powerableTarget = go.AllComponents.FirstOrDefault(x => x is IPowerable) as IPowerable;
				if (powerableTarget != null && powerableTarget.Powerable)
				{
					// PowerDown gets the same modifier and percentage as PowerUp. Powerable is
					// read again here, so an object that is no longer powerable is skipped.
					powerableTarget.PowerDown(this.AttackModifier, this.BonusPercentage);
				}
			}
		}
	}
}
