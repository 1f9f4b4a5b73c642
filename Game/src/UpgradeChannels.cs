namespace Game
{
	/// <summary>
	/// UpgradeComponent.UpgradeChannel values: one upgrade at a time runs on each channel.
	/// 0 is the default channel and 1 the buildings' (BuildingUpgradeComponent).
	/// </summary>
	public enum UpgradeChannels
	{
		WeaponUpgrade = 2,
		HeroUpgrade,
		WallUpgrade,
	}
}
