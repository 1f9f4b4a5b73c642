using Ixtarex.Engine;
using System.Collections.Generic;

namespace Game
{
	/// <summary>
	/// This component needs to be used if scouting or raiding will overwrite the deck with the one from this component
	/// </summary>
	[Ixtarex.Engine.Component("Game Specific/Meta/Default Cards")]
	[KeepInHeadlessMode]
	public class DefaultCardsComponent : Component
	{
		public int CardsLevel { get; set; }
		public List<string> Cards { get; set; }

		public int DefensiveCardsLevel { get; set; }
		public List<string> DefensiveCards { get; set; }
		/// <summary>
		/// True whenever the component is enabled, since the constructor sets Cards to a list; only
		/// assigning null to Cards turns the override off.
		/// </summary>
		public bool OverridesCardDeck { get { return Enabled && Cards != null; } }

		public DefaultCardsComponent()
		{
			Cards = new List<string>();
			DefensiveCards = new List<string>();

			// Starts attacks at level 1; DefensiveCardsLevel keeps the int default of 0.
			CardsLevel = 1;
		}
	}
}
