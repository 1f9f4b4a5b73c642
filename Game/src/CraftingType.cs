namespace Game
{
	/// <summary>
	/// The card pack a card crafter crafts (CardCrafterComponent.CurrentCraftingPack, which holds
	/// None while nothing is crafted).
	/// </summary>
	public enum CraftingType
	{
		None = -1,
		Regular,
		Ultimate,
		Boosted,
	}
}
