/*
 * Holds a preset attack loadout: six troop slots with levels, a hero, a pet with a level, five
 * cards, a friend card and a keep level. Unit ids default to -1 and card types to an empty string,
 * the same values the "None" choice carries. Each slot's Choice attribute names, as a string, one
 * of the *_Values properties. Those properties build a new name-to-value dictionary on every read,
 * either from the gameplay object's TroopsTypeComponent or CardManagerComponent, or from a fixed 1
 * to 20 range, and Browsable(false) hides them from property browsing.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Engine;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/Attack Preset", false)]
	public class AttackPresetComponent : Component
	{
		/// <summary>
		/// Reduces a resource path to a bare file name by first dropping the text from the last '.'
		/// onward, then everything up to and including the last '/'. For "Units/Archer.tmpl" this
		/// gives "Units/Archer" and then "Archer"; a name with neither character comes back
		/// unchanged.
		/// </summary>
		private static string CleanTemplateName(string name)
		{
			int i = name.LastIndexOf('.');
			if (i != -1) name = name.Substring(0, i);
			i = name.LastIndexOf('/');
			if (i != -1) name = name.Substring(i + 1);
			return name;
		}

		[Browsable(false)]
		[DoNotSerialize]
		public Dictionary<string, int> Troop_Values {
			get {
				Dictionary<string, int> ids = new Dictionary<string,int>();
				// "None" maps to -1, the constructor's empty-slot value, and is present even when
				// there is no gameplay object or TroopsTypeComponent.
				ids["None"] = -1;
				GameObject gameplay = Scene.GetGameplay();
				if (gameplay != null)
				{
					TroopsTypeComponent cmp = gameplay.GetComponent<TroopsTypeComponent>();
					if (cmp != null)
					{
						// Called on every read, before SoldierInfos is enumerated, because the
						// dictionary is rebuilt each time.
						cmp.InitializeTroopInfos(false);
						foreach (var ti in cmp.SoldierInfos) {
							string name = "";
							// The localized label is preferred. Units without one fall back to
							// their template's file name, and if that is also empty, to "Unit id"
							// plus the id.
							if (!string.IsNullOrEmpty(ti.NameLabel ) )
							{
								name = LocalizationManager.ResolveStringId(ti.NameLabel);
							}
							else
							{
								name = CleanTemplateName(ti.Template.ResourceName);
							}

							if (string.IsNullOrEmpty(name)) name = "Unit id " + ti.Id;
                            // Keys are display names, so two units with the same name share one
                            // entry and the later id replaces the earlier one.
                            ids[name] = ti.Id;
						}
					}
				}
				return ids;
			}
		}

		[Browsable(false)]
		[DoNotSerialize]
		public Dictionary<string, int> Hero_Values {
			get {
				Dictionary<string, int> ids = new Dictionary<string,int>();
				ids["None"] = -1;
				GameObject gameplay = Scene.GetGameplay();
				if (gameplay != null)
				{
					TroopsTypeComponent cmp = gameplay.GetComponent<TroopsTypeComponent>();
					if (cmp != null)
					{
						cmp.InitializeTroopInfos(false);
						foreach (var ti in cmp.HeroInfos) {
							string name = "";
							if (!string.IsNullOrEmpty(ti.NameLabel ) )
							{
								name = LocalizationManager.ResolveStringId(ti.NameLabel);
							}
							else
							{
								name = CleanTemplateName(ti.Template.ResourceName);
							}

							if (string.IsNullOrEmpty(name)) name = "Unit id " + ti.Id;
                            ids[name] = ti.Id;
						}
					}
				}
				return ids;
			}
		}

		[Browsable(false)]
		[DoNotSerialize]
		public Dictionary<string, int> Pet_Values {
			get {
				Dictionary<string, int> ids = new Dictionary<string,int>();
				ids["None"] = -1;
				GameObject gameplay = Scene.GetGameplay();
				if (gameplay != null)
				{
					TroopsTypeComponent cmp = gameplay.GetComponent<TroopsTypeComponent>();
					if (cmp != null)
					{
						cmp.InitializeTroopInfos(false);
						foreach (var ti in cmp.AttackPetInfos) {
							string name = "";
							if (!string.IsNullOrEmpty(ti.NameLabel ) )
							{
								name = LocalizationManager.ResolveStringId(ti.NameLabel);
							}
							else
							{
								name = CleanTemplateName(ti.Template.ResourceName);
							}

							if (string.IsNullOrEmpty(name)) name = "Unit id " + ti.Id;
							ids[name] = ti.Id;
                        }
					}
				}
				return ids;
			}
		}

		[Browsable(false)]
		[DoNotSerialize]
		public Dictionary<string, string> Card_Values {
			get {
				Dictionary<string, string> ids = new Dictionary<string,string>();
				// An empty string is the unset card value and matches the constructor's defaults.
				ids["None"] = "";
				GameObject gameplay = Scene.GetGameplay();
				if (gameplay != null)
				{
					CardManagerComponent cmp = gameplay.GetComponent<CardManagerComponent>();
					if (cmp != null)
					{
						cmp.InitializeCardInfos(false);
						foreach (var ti in cmp.StandardCardInfos) {
                            // Each card type serves as both the shown name and the stored value,
                            // so a repeated type rewrites the same entry.
                            ids[ti.CardType] = ti.CardType;
						}
					}
				}
				return ids;
			}
		}


		[Browsable(false)]
		[DoNotSerialize]
		public Dictionary<string, string> FriendCard_Values {
			get {
				Dictionary<string, string> ids = new Dictionary<string,string>();
				ids["None"] = "";
				GameObject gameplay = Scene.GetGameplay();
				if (gameplay != null)
				{
					CardManagerComponent cmp = gameplay.GetComponent<CardManagerComponent>();
					if (cmp != null)
					{
						cmp.InitializeCardInfos(false);
						foreach (var ti in cmp.FriendCardInfos) {
							ids[ti.CardType] = ti.CardType;
						}
					}
				}
				return ids;
			}
		}


		[Browsable(false)]
		[DoNotSerialize]
		public Dictionary<string, int> Keep_Values {
			get {
				Dictionary<string, int> ids = new Dictionary<string,int>();
				// Fixed choices 1 through 20, keyed by their decimal text.
				for (int i = 1; i <= 20; ++i)
				{
					ids[i.ToString()] = i;
				}
				return ids;
			}
		}

		[Browsable(false)]
		[DoNotSerialize]
		public Dictionary<string, int> TroopLevel_Values {
			get {
				Dictionary<string, int> ids = new Dictionary<string,int>();
				for (int i = 1; i <= 20; ++i)
				{
					ids[i.ToString()] = i;
				}
				return ids;
			}
		}

		#region Properties
		public string LayoutName { get; set; }

		/// <summary>
		/// The argument is the Troop_Values property name as a string, so it must be changed if
		/// that property is renamed.
		/// </summary>
		[Choice("Troop_Values")]
		public int TroopSlot1 { get; set; }
		[Choice("TroopLevel_Values")]
		public int TroopSlot1Level { get; set; }

		[Choice("Troop_Values")]
		public int TroopSlot2 { get; set; }
		[Choice("TroopLevel_Values")]
		public int TroopSlot2Level { get; set; }

		[Choice("Troop_Values")]
		public int TroopSlot3 { get; set; }
		[Choice("TroopLevel_Values")]
		public int TroopSlot3Level { get; set; }

		[Choice("Troop_Values")]
		public int TroopSlot4 { get; set; }
		[Choice("TroopLevel_Values")]
		public int TroopSlot4Level { get; set; }

		[Choice("Troop_Values")]
		public int TroopSlot5 { get; set; }
		[Choice("TroopLevel_Values")]
		public int TroopSlot5Level { get; set; }

		[Choice("Troop_Values")]
		public int TroopSlot6 { get; set; }
		[Choice("TroopLevel_Values")]
		public int TroopSlot6Level { get; set; }

		[Choice("Hero_Values")]
		public int HeroSlot { get; set; }

		[Choice("Pet_Values")]
		public int PetSlot { get; set; }
		[Choice("TroopLevel_Values")]
		public int PetSlotLevel { get; set; }

		[Choice("Card_Values")]
		public string CardSlot1 { get; set; }
		[Choice("Card_Values")]
		public string CardSlot2 { get; set; }
		[Choice("Card_Values")]
		public string CardSlot3 { get; set; }
		[Choice("Card_Values")]
		public string CardSlot4 { get; set; }
		[Choice("Card_Values")]
		public string CardSlot5 { get; set; }

		[Choice("FriendCard_Values")]
		public string FriendCardSlot { get; set; }

		[Choice("Keep_Values")]
		public int KeepLevel { get; set; }
		#endregion

		/// <summary>
		/// Every slot starts empty (-1 or "") and the keep starts at level 1. Level properties
		/// are not set here, so they stay at 0, which is outside the 1 to 20 choices.
		/// </summary>
		public AttackPresetComponent()
		{
			TroopSlot6 = TroopSlot5 = TroopSlot4 = TroopSlot3 = TroopSlot2 = TroopSlot1 = -1;
			HeroSlot = -1;
			PetSlot = -1;
			CardSlot5 = CardSlot4 = CardSlot3 = CardSlot2 = CardSlot1 = "";
			FriendCardSlot = "";
			KeepLevel = 1;
		}

	}
}
