/*
 * Declares nested types for the HUD class: a callback signature for reloading a scene from social
 * features, and enums naming skip-timer kinds, two expression forms, and HUD interaction buttons.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx.Json;
using System;
using Game.Components.Utils;

namespace Game
{
	partial class HUDComponent : MenuComponent
	{
		public delegate void OnReloadSceneFromSocialFunction(System.Object sender, ReloadSceneFromSocialArgs args);

		public enum SkipTimerType
		{
			Build,
			Upgrade,
			TrainTroops,
			Craft,
			Construct
        }
		enum SNSDenominationType
		{
			IndefiniteExpression,
			DefiniteExpression
		}
		enum Interactions
		{
			Upgrade,
			Infos,
			Collect,
			/// <summary>
			/// Members before this are 0 to 2; 3 to 6 are left unused, and later members count up
			/// from 7, so SelectConnected is 8 and Interactions.Skip is 18.
			/// </summary>
			CardCrafting = 7,
			SelectConnected,
			KingSpecialization,
			Heroes,
			Potion,
			ImproveUnits,
			CollectRewards,
			Rotate,
			TrainUnits,
			Cancel,
			ReinforceUnits,
			AddWall,
			RemoveWall,
			Salvage,
			Skip,
			CardMenu,
			ManageHeroes,
			Leaderboards,
			Events,
            HireArchers,
			GuildBoat,
            BoostedSkip,
            RuneShop,
            DonateTroops,
			Pets,
			Vanguard,
			VanguardCardCrafting
	    }
	}
}
