/*
 * Picks live PvP rewards from database tables, extending RewardTableComponent over the
 * "LivePvPReward" table. Its rows are filtered by the base conditions plus the player's winning
 * streak, and each row's Weight column is its chance. Victories add one random vanguard chest
 * while the chest store is not full. Winning-streak rewards come from the WinningStreak table row
 * with the largest counter not above the streak. Streak-breaker settings come from row ID 1 of an
 * optional StreakBreaker table.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Game
{
	[ComponentAttribute( "Game Specific/Meta/Live PVP Rewards Distributor", false )]
	[KeepInHeadlessMode( true )]
	internal class LivePVPRewardsDistributorComponent : RewardTableComponent
	{
		/// <summary>
		/// Holds the star count only while GetRewardsForPlayer picks a chest, and -1 at other
		/// times.
		/// </summary>
		int currentNumberOfStars = -1;
		/// <summary>
		/// These column indices are looked up on first use from the table passed in, then reused;
		/// -1 means not looked up yet.
		/// </summary>
		int weightFieldIndex = -1;
		int minWinningStreakFieldIndex = -1;
		int maxWinningStreakFieldIndex = -1;

		public string StreakBreakerRewardType
		{
			get; set;
		}

		public int StreakBreakerRewardAmount
		{
			get; set;
		}

		public int NumberOfWinsToCreateAStreakBreak
		{
			get; set;
		}

		public override void OnStart()
		{
			base.OnStart();
			Init( "LivePvPReward" );

			Database.Table table;
			if ( database.Tables.TryGetValue( "StreakBreaker", out table ) )
			{
				// If the StreakBreaker table is absent, the properties keep null and 0, and
				// GetStreakBreakerRewards returns an empty list.
				StreakBreakerRewardType = Convert.ToString( table.GetCellByFieldValue<int>( "ID", 1, "RewardType" ) );
				StreakBreakerRewardAmount = Convert.ToInt32( table.GetCellByFieldValue<int>( "ID", 1, "Amount" ), CultureInfo.InvariantCulture );

				NumberOfWinsToCreateAStreakBreak = Convert.ToInt32( table.GetCellByFieldValue<int>( "ID", 1, "NumberOfWinsToCreateAStreakBreak" ), CultureInfo.InvariantCulture );
			}
		}

		#region implemented abstract members of RewardTableComponent
		protected override int GetChance( object[] reward, Database.Table table )
		{
			if ( weightFieldIndex == -1 )
				weightFieldIndex = table.GetFieldIndex( "Weight" );

			int weight = 0;
			// A weight that fails to convert stays 0.
			Database.TryConvert<int>( reward[weightFieldIndex], ref weight );
			return weight;
		}

		protected override IEnumerable<object[]> CheckSpecificValidityConditions( IEnumerable<object[]> validRows, Database.Table table, GameObject currentPlayer )
		{
			if ( minWinningStreakFieldIndex == -1 )
				minWinningStreakFieldIndex = table.GetFieldIndex( "MinWinningStreak" );
			if ( maxWinningStreakFieldIndex == -1 )
				maxWinningStreakFieldIndex = table.GetFieldIndex( "MaxWinningStreak" );

			PlayerProfileComponent currentPlayerProfile = currentPlayer != null ? currentPlayer.GetComponent<PlayerProfileComponent>() : null;

			// The filter is lazy and runs when the caller enumerates the rows.
			return base.CheckSpecificValidityConditions( validRows, table, currentPlayer )
				.Where( x =>
				{
					int minWinningStreak = Convert.ToInt32( x[minWinningStreakFieldIndex], CultureInfo.InvariantCulture );
					int maxWinningStreak = Convert.ToInt32( x[maxWinningStreakFieldIndex], CultureInfo.InvariantCulture );

					// The range is inclusive at both ends, and with no player profile every row is
					// rejected.
					return currentPlayerProfile != null && currentPlayerProfile.LivePvPWinningStreak >= minWinningStreak && currentPlayerProfile.LivePvPWinningStreak <= maxWinningStreak;
				} );
		}
		#endregion

		public List<Reward> GetRewardsForPlayer( GameObject player, bool victory, int numberOfStars )
		{
			List<Reward> rewards = new List<Reward>();

			// standard rewards
			if ( victory )
			{
				currentNumberOfStars = numberOfStars;
				VanguardChestsComponent chests = player.GetComponent<VanguardChestsComponent>();
				// add one chest
				if ( !chests.Full )
				{
					rewards.AddRange( chests.SelectRandomVanguardChestReward( true ) );
				}
				// Reset so the star count only applies during this selection.
				currentNumberOfStars = -1;
			}

			return rewards;
		}

		public List<Reward> GetWinningStreakReward( int winningStreak, GameObject player )
		{
			List<Reward> playerRewards = new List<Reward>();

			Database.Table counterAchievementTable;

			if ( database.Tables.TryGetValue( "WinningStreak", out counterAchievementTable ) )
			{
				var counterAchievementfieldIndex = counterAchievementTable.GetFieldIndex( "Counter" );

				// BinarySearch below requires the Counter column to be in ascending order.
				var counterSequence = ( (object[][])counterAchievementTable.Rows ).Select( x => Convert.ToInt32( x[counterAchievementfieldIndex], CultureInfo.InvariantCulture ) ).ToList();

				int nextRewardCounterIndex = counterSequence.BinarySearch( winningStreak );
				// Picks the largest counter not above the streak: with counters 3, 5 and 10, a
				// streak of 7 gives ~(-3) - 1 = 1 (counter 5), 12 gives 2, and 2 gives -1, so no
				// reward.
				if ( nextRewardCounterIndex < 0 )
					nextRewardCounterIndex = ~nextRewardCounterIndex - 1;

				if ( nextRewardCounterIndex >= 0 && nextRewardCounterIndex < counterSequence.Count )
				{
					var nextRewardToUnlockString = Convert.ToString(counterAchievementTable.Rows[nextRewardCounterIndex][counterAchievementTable.GetFieldIndex( "WinningStreakRewardType" )] );
					int rewardAmount = Convert.ToInt32(counterAchievementTable.Rows[nextRewardCounterIndex][counterAchievementTable.GetFieldIndex( "WinningStreakRewardAmount" )], CultureInfo.InvariantCulture );

					playerRewards.AddRange( Reward.CreateRewards( rewardAmount, nextRewardToUnlockString, "WinningStreak", Reward.FromType.Loot, Scene, player ) );
				}
			}

			return playerRewards;
		}

		public List<Reward> GetStreakBreakerRewards( GameObject player )
		{
			List<Reward> rewards = new List<Reward>();

			// A reward is made only when a type is set and the amount is positive.
			if ( !string.IsNullOrEmpty( StreakBreakerRewardType ) && StreakBreakerRewardAmount > 0 )
				rewards.AddRange( Reward.CreateRewards( StreakBreakerRewardAmount, StreakBreakerRewardType, "StreakBreaker", Reward.FromType.Loot, Scene, player ) );

			return rewards;
		}

		public int GetMinWinningStreakForStreakBreakerRewards()
		{
			return NumberOfWinsToCreateAStreakBreak;
		}
	}
}
