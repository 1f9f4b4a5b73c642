/*
 * Revives a building on release only when the touch ends on that same building and it isn't
 * fake-revived; updates do nothing.
 */
namespace Game.Controls
{
	internal class ReviveControl : AttackControl
	{
		private readonly BuildingComponent building;

		public ReviveControl(BuildingComponent building, AttackPhaseControlsComponent manager)
			: base(manager)
		{
			this.building = building;

			needsTargetable = false;
		}

		protected override void OnUpdate() { }

		public override void OnTouchEnd()
		{
			if (GetTouchedBuilding() == building && !building.IsFakeRevived)
				building.Revive();

			IsDone = true;
		}
	}
}
