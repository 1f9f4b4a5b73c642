namespace Game
{
	/// <summary>
	/// The answer of the popup shown when rewarded cards don't fit in the card storage
	/// (EXTRA_CARD_SPACE_POPUP_RESULT).
	/// </summary>
	public enum ExtraCardSpacePopupType
	{
		OpenCardStorage,
		BuyTemporaryStorage,
		CollectWithoutTemporaryStorage,
	}
}
