/*
 * Holds one resource type's capacity and stored quantity for a building, and reports changes to
 * the gameplay ResourcesComponent through StorageCapacityChanged and StorageQuantityChanged. The
 * setters notify only once OnStart has looked up ResourcesComponent, so OnStart reports the whole
 * state as a change from zero. OnStop sets Capacity to zero, which clamps the quantity and reports
 * the drop. On each non-headless frame the fill ratio picks a sprite animation and turns glitter
 * on or off. When the building dies after being set up in the attack phase, LootableQuantity is
 * looted and shown as floating text.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;

namespace Game
{
    [Component("Game Specific/Resources/Resource Storage")]
    [KeepInHeadlessMode(true)]
    class ResourceStorageComponent : Component
    {
        ResourcesComponent resources;
        BuildingComponent building;
        BuildingUpgradeComponent upgrade;
        HealthComponent health;
        protected HUDComponent hud;

        /* The capacity of the storage place */
        int capacity;

        /* Define the type of ressource stored by this resource storage
         * There is only one type per resoruce storage object 
         */

        Game.Components.Utils.ProtectedInt quantity = (Game.Components.Utils.ProtectedInt)0;

        public virtual ResourcesComponent.ResourceType Type { get; set; }

        /// <summary>
        /// The Quantity setter does not clamp against Capacity, so this value is not bounded below
        /// by zero.
        /// </summary>
        public int AvailableCapacity { get { return Capacity - Quantity; } }

        // capacity of the resource storage
        public virtual int Capacity
        {
            get { return capacity; }
            // Clamps before it notifies. For example, lowering capacity from 1000 to 500 with 800
            // stored first sets Quantity to 500 and reports 800 to 500, then reports capacity 1000
            // to 500.
            set
            {
                int oldCapacity = capacity;
                capacity = value;
                if (quantity > capacity)
                {
                    Quantity = capacity;
                }

                if (resources != null)
                {
                    resources.StorageCapacityChanged(this, oldCapacity, capacity);
                }
            }
        }

        // Quantity of resorce currently stored 
        public int Quantity
        {
            get
            {
                return quantity;
            }
            set
            {
                // Reports the old and new values to ResourcesComponent once it is known; nothing
                // here clamps against Capacity.
                int oldQuantity = quantity;
                quantity = (Game.Components.Utils.ProtectedInt)value;
				
				if (resources != null)
				{
					resources.StorageQuantityChanged(this, oldQuantity, quantity);
				}
			}
        }

        // Protection on player's base against pillage
        [DoNotSerialize]
        public bool PvEProtectedAgainstPillageDistribution { get; set; }
        [DoNotSerialize]
        public bool PvPProtectedAgainstPillageDistribution { get; set; }

        [DoNotSerialize]
        public int StealingPriority { get; set; }

        [DoNotSerialize]
        public float ProtectedCapactityPercentage { get; set; }
        /// <summary>
        /// Truncates toward zero: a percentage of 0.25 on a capacity of 999 gives 249.75, which is
        /// stored as 249.
        /// </summary>
        public int CapacityProtected { get { return (int)(ProtectedCapactityPercentage * Capacity); } }
        /// <summary>
        /// Never exceeds what is actually stored: with 249 protected but only 100 held, 100 is
        /// protected.
        /// </summary>
        public int QuantityProtected { get { return Math.Min(CapacityProtected, quantity); } }

        [Browsable(false)]
        [DoNotSerialize]
        public int LootableQuantity { get; set; }
        
        // The different graphical states
        public List<float> VisualFramesPercent { get; set; }
        public GameSpriteComponent SwitchableSprite { get; set; }
        public GameObject GlitterFX { get; set; }

        public ResourceStorageComponent()
        {
            // Default thresholds for the three animations. A storage under 25% full uses frame 0,
            // from 25% up to 75% uses frame 1, and 75% and above uses frame 2.
            VisualFramesPercent = new List<float>() { 0.0f, 0.25f, 0.75f };
        }

        /// <summary>
        /// Animation names, indexed by the frame chosen in OnUpdate. A frame index past the end
        /// leaves the sprite unchanged.
        /// </summary>
        static readonly string[] storageStates = { "Empty", "Half", "Full" };

        public override void OnStart()
        {
            base.OnStart();

            var phase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;

            health = GetComponent<HealthComponent>();
            // Only storages started in the attack phase subscribe to death, so only they loot on
            // death.
            if (phase == PhaseComponent.Phase.Attack)
                health.OnDeathEvent += OnDeath;

            GameObject gameplay = Scene.GetGameplay();
            
            upgrade = GetComponent<BuildingUpgradeComponent>();

            hud = gameplay.GetComponent<HUDComponent>();
            resources = gameplay.GetComponent<ResourcesComponent>();
            // Clamps the field directly and skips the setter's notification. The next two calls
            // then report the full state as a change from zero.
            quantity = (Game.Components.Utils.ProtectedInt)Math.Min(quantity, this.Capacity);
            resources.StorageCapacityChanged(this, 0, Capacity);
            resources.StorageQuantityChanged(this, 0, Quantity);
            building = GetComponent<BuildingComponent>();
            building.BuildingBuilt += building_BuildingBuilt;
        }

        /// <summary>
        /// Re-sends the current capacity and quantity, with identical old and new values, when the
        /// building finishes.
        /// </summary>
        void building_BuildingBuilt(object sender)
        {
            if(resources != null)
            {
                resources.StorageCapacityChanged(this, capacity, capacity) ;
                resources.StorageQuantityChanged(this, this.quantity, this.quantity);
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            building.BuildingBuilt -= building_BuildingBuilt;
            health.OnDeathEvent -= OnDeath;
            // Setting Capacity to zero clamps any stored quantity to zero and reports both drops
            // to ResourcesComponent.
            Capacity = 0;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (Scene.Headless)
                return;


            if (VisualFramesPercent != null)
            {
                // This is float division: with a Capacity of 0 the ratio is NaN, or infinity if
                // anything is stored.
                float percent = (float)Quantity / Capacity;
                // Scans from the highest threshold down and stops at the first one the ratio
                // reaches, falling back to index 0. A NaN ratio fails every comparison and lands
                // at 0. With the defaults, 300 of 1000 (ratio 0.3) stops at index 1, "Half".
                int index = VisualFramesPercent.Count - 1;
                for (; index > 0; index--)
                {
                    if (VisualFramesPercent[index] <= percent)
                    {
                        break;
                    }
                }
                if (GlitterFX != null)
                {
                    // Glitter shows for any frame above the emptiest one, but not once the
                    // building is dead.
                    GlitterFX.Enabled = (index > 0) && health.Alive;
                }

                if (SwitchableSprite != null)
                {
                    var animation = index < (storageStates.Length) ? storageStates[index] : null;
                    if (animation != null && SwitchableSprite.Animation != animation)
                    {
                        SwitchableSprite.Animation = animation;
                    }
                }
            }
        }

        /// <summary>
        /// Loots LootableQuantity of this storage's Type at the building's world position.
        /// </summary>
        void OnDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            //We want to display the amount collected to the resources, as long as its not the this is the main building
            //If its the main building, the amount gets collected into the townhalls meter instead
            if(!building.IsMainBuilding)
                DisplayAmountText(LootableQuantity, true);

            resources.Loot(Type, LootableQuantity, true, true, GameObject.WorldPosition, building.IsMainBuilding);
        }

        void DisplayAmountText(int amount, bool onDeath)
        {
            // Skipped for a zero or negative amount or when no HUD was found. The resource name
            // label appears only for death loot.
            if (amount > 0 && hud != null)
                hud.AddCollectText(new ResourceCollectTextPopup(hud,
                    amount,
                    onDeath ? Type.ToString() : "",
                    GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset));
        }
    }
}
