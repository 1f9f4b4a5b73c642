/*
 * Treasure chest that rolls its gem count from the PercentChance and NumberOfGems columns of its
 * property table, shows closed or opening effects, and credits gems to the player when Collect
 * runs. A chest is hidden, and cannot be collected, outside the Build phase or once collected.
 * Collect marks it collected, credits gems, plays a sound, disables its collider and sets
 * DestroyDelay. OnConstantUpdate then counts that delay down before destroying the object, while
 * OnUpdate swaps the closed effect for the opening effect when not headless.
 */
using System.Linq;

namespace Game
{
	using Ixtarex.Engine;
	using System;
	using System.Globalization;
	using Ixtarex.Sequences;
	using Ixtarex.Util;
	using System.ComponentModel;

	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Resources/Treasure Chest")]
	public class TreasureChestComponent : PropertyTableComponent
	{
		/// <summary>
		/// Raised from Collect with the gem amount, only when a player object exists.
		/// </summary>
		public static readonly RoutedEvent<TreasureChestCollectedEventArgs> OnTreasureChestCollectedEvent = new RoutedEvent<TreasureChestCollectedEventArgs>();

		[PrePoolBuild(6, 6)]
		public Template GemTemplate { get; set;}
		public float GemSpawnInterval { get; set; } = 0.05f;
		public float OpenStateDuration  { get; set; } = 1.0f;
		public string OpenStateAnim { get; set; }
		public Vector3 BubbleOffset { get; set; }
		public Template ClosedChestVFX{ get; set; }
		public Template OpeningChestVFX{ get; set; }
		[Sound]
		public string CollectSound { get; set; }
		/// <summary>
		/// Closed-chest effect instance owned by this chest; released in OnUpdate after collection
		/// and in OnStop.
		/// </summary>
		private GameObject closedChestVFX = null;
		float DestroyDelay = 0.0f;
		bool hidden = false;
		HUDComponent hud;
		/// <summary>
		/// Keeps the opening effect to a single spawn per chest.
		/// </summary>
		bool opened = false;

		[Browsable(false)]
		public int NumGems { get; set; }
		[Browsable(false)]
		public bool IsCollected { get; set; } = false;

		public TreasureChestComponent()
		{
			DatabasePath = "Design/Siege_Data.xls";
		}

		protected override void OnCreate()
		{
			base.OnCreate();
			PoolHelper.PrePool(this);
		}

		public override void OnStart()
		{
			base.OnStart();

			hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			// A non-zero NumGems is kept as is, and a collected chest is not re-rolled.
			if(NumGems == 0 && !IsCollected)
				NumGems = GetNumGems();

			hidden = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build || IsCollected;
			var sprite = GetComponent<GameSpriteComponent>();
			if(sprite != null)
				sprite.Enabled = !hidden;
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			// The subtraction sits inside the condition, so DestroyDelay only counts down after
			// collection; with OpenStateDuration 1.0 the object is destroyed after about one
			// second of ticks.
			if(IsCollected && (DestroyDelay -= Scene.DeltaTime.Seconds) <= 0)
				GameObject.Destroy();
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			// Effects are skipped in headless mode, while collection and destruction still proceed
			// through OnConstantUpdate.
			if(Scene.Headless)
				return;

			if(IsCollected)
			{
				if(closedChestVFX != null)
				{
					// An effect with an end trigger is allowed to finish on its own; any other
					// effect is destroyed at once.
					var end = closedChestVFX.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
					if(end != null)
						end.TriggerEnd();
					else
						closedChestVFX.Destroy();
					closedChestVFX = null;
				}

				if(!hidden && OpeningChestVFX != null && !opened)
				{
					Scene.Root.AddGameObject(OpeningChestVFX, GameObject.WorldPosition);
					opened = true;
				}
			}
			else
			{
				if(!hidden && closedChestVFX == null && ClosedChestVFX != null)
				{
					closedChestVFX = Scene.Root.AddGameObject(ClosedChestVFX, GameObject.WorldPosition);
				}
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			if(closedChestVFX != null)
			{
				closedChestVFX.Destroy();
				closedChestVFX = null;
			}
		}

		[RPC]
		public bool Collect()
		{
			if(hidden || IsCollected)
			{
				return false;
			}
			// If Command returns false, the method returns before changing any state, so the chest
			// stays collectable.
			if(!this.Command("Collect"))
				return false;

			IsCollected = true;
			if(NumGems > 0)
			{
				if(hud != null)
				{
					hud.AddCollectText(new ResourceCollectTextPopup(hud, NumGems, "", GameObject.WorldPosition + BubbleOffset));
				}

				var playerGO = Scene.GetPlayer();
				if(playerGO != null)
				{
					var profile = playerGO.GetComponent<PlayerProfileComponent>();

					profile.AddGems(NumGems, GameObject);

					this.RaiseEvent(OnTreasureChestCollectedEvent, new TreasureChestCollectedEventArgs { Amount = NumGems });
				}
				// Zeroed after crediting, whether or not a player object was found.
				NumGems = 0;
			}

			if(!string.IsNullOrEmpty(CollectSound))
				VoxManager.PlaySound(CollectSound);

			GetComponent<AxisBoxColliderComponent>().Enabled = false;
			var sprite = GetComponent<GameSpriteComponent>();

			if(sprite != null && !string.IsNullOrEmpty(OpenStateAnim))
				sprite.Animation = OpenStateAnim;

			// Starts the countdown that OnConstantUpdate uses to destroy the chest.
			DestroyDelay = OpenStateDuration;

			return true;
		}

		/// <summary>
		/// Weighted roll: for example, PercentChance values 10, 30 and 60 give max 100; a roll of
		/// 35 accumulates 10, then 40 &gt; 35, so the second row's NumberOfGems is returned. It
		/// returns 0 without a table, or if no row pushes the sum past the roll, as when all
		/// weights are 0.
		/// </summary>
		int GetNumGems()
		{
			if(table != null)
			{
				var r = Scene.Commander.Random;
				double max = 0;

				int probabilityFieldIndex = table.GetFieldIndex("PercentChance");

				foreach(var row in table.Rows)
				{
					max += Convert.ToDouble(row[probabilityFieldIndex], CultureInfo.InvariantCulture);
				}

				// Sorting by weight leaves each row's chance unchanged; it only fixes the order in
				// which the cumulative sum is walked.
				var sorted = ((object[][]) table.Rows).OrderBy(x => Convert.ToDouble(x[probabilityFieldIndex], CultureInfo.InvariantCulture)).ToArray();
				double accumulated = 0;
				double prob = r.NextDouble() * max;

				foreach(var row in sorted)
				{
					accumulated += Convert.ToDouble(row[probabilityFieldIndex], CultureInfo.InvariantCulture);
					if(accumulated > prob)
					{
						return Convert.ToInt32(row[table.GetFieldIndex("NumberOfGems")], CultureInfo.InvariantCulture);
					}
				}
			}
			return 0;
		}
	}
}
