using Ixtarex.Engine;
using Ixtarex.SNS.ClientLib.Payment;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx.Json;
using System;
using Game.Components.Actions;
using Game.Components.HUD.Collath;
using Game.Components.Actions.City;
using Game.Components.HUD.Shop;
using Game.Components.City;
using Game.Components.City.Walls;
using Game.Components.City.Walls.WallCollapseRecover;
using Game.Components.HUD.Utils;
using Game.Components.City.Economy;
using Game.Components.Material;
using Game.Components.Infos;
using Game.Components.Utils;
using Game.Components.Bot;
using Game.Components.City.TroopLab;
using Game.Components.Gacha;
using Game.Components.HUD.Shop.FTUE;
using Game.Components.GameLogic;
using Game.Components.Investments;
using Game.Kingdom;
using Game.Components.HeroesMenu2;
using Game.Components.Monetization;
using Game.Components.Monetization.Store;

namespace Game
{
	partial class HUDComponent : MenuComponent
	{
		public delegate void OnReloadSceneFromSocialFunction(System.Object sender, ReloadSceneFromSocialArgs args);

		/// <summary>
		/// Timer categories that can be skipped, covering build, upgrade, troop training and
		/// crafting.
		/// </summary>
		public enum SkipTimerType
		{
			Build,
			Upgrade,
			TrainTroops,
			Craft
        }
		enum SNSDenominationType
		{
			IndefiniteExpression,
			DefiniteExpression
		}
		/// <summary>
		/// Values from Upgrade to Collect are 0 to 2, then the count jumps to 7, so CardCrafting is
		/// 7, SelectConnected 8 and so on. Reordering or inserting members shifts every number
		/// after the inserted one.
		/// </summary>
		enum Interactions
		{
			Upgrade,
			Infos,
			Collect,
			/// <summary>
			/// Explicitly set to 7; each member below takes the next integer, so Vanguard is 28 and
			/// VanguardCardCrafting 29.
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
