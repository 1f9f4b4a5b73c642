/*
 * Holds one training-ground slot's troop assignment, with Reset restoring the empty state that the
 * constructor also starts from.
 */
namespace Game
{
	using Ixtarex.Engine;

	public class TrainingGroundInstanceData
	{
		public TrainingGroundInstanceData()
		{
			Reset();
		}

		public int NodeIndex { get; set; }
		public int TroopType { get; set; }
		public string TroopSkin { get; set; }
		public int NumberOfTroops { get; set; }
		public int TroopLevel { get; set; }

		public bool Donated { get; set; }

		/// <summary>
		/// Not serialized and not touched by Reset, so it keeps whatever value was last assigned.
		/// </summary>
		[DoNotSerialize]
		public int MaxNumberOfTroops { get; set; }

		public void Reset()
		{
			// An index and type of -1, zero troops, level 1 and the default skin mark an
			// unassigned slot.
			NodeIndex = -1;
			TroopType = -1;
			TroopSkin = "Default";
			NumberOfTroops = 0;
			TroopLevel = 1;
			Donated = false;
		}
	}
}
