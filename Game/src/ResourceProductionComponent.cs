/*
 * Lets a building accumulate one resource type over time and hands that resource to the player's
 * pool when it is collected. There is one subclass each for gold, wood, stone and iron, and each
 * fixes the type. ResourceProductionComponent relies on ProductionComponent for quantity, capacity
 * and accumulation. In OnStart it finds the ResourcesComponent on the gameplay object, which it
 * then uses to check free space, add collected amounts and loot when the building dies. A HUD
 * bubble is created, refreshed or repositioned in ShowBubble and disposed in HideBubble. Each
 * collection raises a static routed event carrying the amount actually added.
 */
namespace Game
{
    using System;
    using System.Linq;
    using Ixtarex.Engine;
    using Ixtarex.Util;

    [Component("Game Specific/Resources/Resource Production")]
    internal class ResourceProductionComponent : ProductionComponent
    {
        /// <summary>
        /// Payload of AnyResourcesCollected; AmountCollected is the amount the pool accepted, which
        /// can be less than what the building held.
        /// </summary>
        public class ResourceCollectedEventArgs : RoutedEventArgs
        {
            public ResourcesComponent.ResourceType Type { get; set; }
            public int AmountCollected { get; set; }
        }
        
        /// <summary>
        /// Static, so one event definition is raised by every producer of every resource type.
        /// </summary>
        public static readonly RoutedEvent<ResourceCollectedEventArgs> AnyResourcesCollected = new RoutedEvent<ResourceCollectedEventArgs>();

        /// <summary>
        /// Fraction of Capacity that must be filled before collection is allowed, so 0.1 means 10%.
        /// </summary>
        private const float collectableAtDefault = 0.1f;
        
        private ResourcesComponent resources;
        private ResourceStorageComponent storage;

        /// <summary>
        /// A fraction of capacity between 0 and 1, or -1 when collection is turned off; any value
        /// outside that range also counts as not collectable.
        /// </summary>
        private float collectableAt = collectableAtDefault;
        private HUDComponent.FloatingElement bubble;
        /// <summary>
        /// Free capacity that the current bubble data was built for. It is compared in ShowBubble
        /// so the bubble is only rebuilt when fullness changes.
        /// </summary>
        private int bubbleAvailableCapacity = -1;

        /// <summary>
        /// Offset from building pivot to create the VFX, choosed by the designer 
        /// </summary>
        public Vector3 CollectVfxOffset { get; set; }
        public virtual ResourcesComponent.ResourceType ResourceType { get; set; }

        [DoNotSerialize]
        public bool Collectable
        {
            get
            {
                // For example, a CollectableAtPercent of 150 stores 1.5 and makes this false.
                return 0 <= collectableAt && collectableAt <= 1;
            }

            set
            {
                // Turning collection on resets the threshold to the 10% default only if it was
                // off; an existing valid threshold is kept.
                if (value && !this.Collectable)
                {
                    collectableAt = collectableAtDefault;
                }
                else if (!value && this.Collectable)
                {
                    collectableAt = -1;
                }
            }
        }

        public float CollectableAtPercent
        {
            get
            {
                return this.collectableAt * 100;
            }

            set
            {
                this.collectableAt = value * 0.01f;
            }
        }

        /// <summary>
        /// Seconds until the building is full, or -1 when there is no BuildingComponent.
        /// </summary>
        public int TimeUntilFull
        {
            get
            {
                BuildingComponent buildingComponent = GetComponent<BuildingComponent>();
                float result = -1;
                if (buildingComponent != null)
                {
                    if (buildingComponent.DestroyedSinceLastConnection)
                    {
                        // The rate per hour is divided by 3600 to give a rate per second. For
                        // example, capacity 1000, quantity 400 and 3600 per hour give 600 / 1 =
                        // 600 seconds.
                        result = (this.Capacity - this.Quantity) / (this.NumGeneratedResourcesPerHour / 3600);
                    }
                    else
                    {
                        // Without a destruction since the last connection, the estimate is
                        // doubled, so the same example gives 1200 seconds.
                        result = (this.Capacity - this.Quantity) * 2 / (this.NumGeneratedResourcesPerHour / 3600);
                    }
                }

                return (int)result;
            }
        }

        public override float NumGeneratedResourcesPerHour
        {
            get
            {
                // Finds the matching rune by name, so Gold looks for IncreaseGoldProduction. A
                // resource type without such an enum member throws.
                string resType = this.ResourceType.ToString();
                RuneComponent.Type runeType;
                if (Enum.TryParse<RuneComponent.Type>("Increase" + resType + "Production", out runeType))
                {
                    // With no player in the scene, the unboosted base rate is returned.
                    if (this.Scene.GetPlayer() != null)
                    {
                        bool dummy;
                        return this.Scene.GetPlayer().GetComponent<RuneComponent>().GetBoostedValue(runeType, base.NumGeneratedResourcesPerHour, out dummy);
                    }
                }
                else
                {
                    throw new InvalidOperationException("No RuneComponent.Type for this Resource");
                }

                return base.NumGeneratedResourcesPerHour;
            }
        }

        public override bool CanCollect
        {
            // Requires collection to be enabled and the quantity to reach the threshold, for
            // example 50 of capacity 500 at 10%. Once a full production has been acknowledged,
            // collection is blocked while the player's pool has no room.
            get { return this.Collectable && this.Quantity >= this.collectableAt * this.Capacity && (!this.ProductionFullAcknowledged || !this.CollectFull); }
        }

        public override bool CollectFull
        {
            // Refers to the player's pool for this type, not the building itself. It depends on
            // resources being set in OnStart.
            get { return this.resources.GetResource(this.ResourceType).AvailableCapacity == 0; }
        }

        public override bool ShowCollectBubble
        {
            get
            {
                // Unlike CanCollect, this ignores the threshold, so the bubble can show before
                // collection is allowed.
                return this.Collectable && this.Quantity > 0;
            }
        }

        public ResourceProductionComponent()
            : base()
        {
            collectableAt = collectableAtDefault;
        }

        public override void OnStart()
        {
            base.OnStart();

            // Takes the first storage component on this object whose type matches; it is null if
            // there is none.
            this.storage = this.GetComponents<ResourceStorageComponent>().FirstOrDefault(X => X.Type == this.ResourceType);
            
            GameObject gameplay = this.Scene.GetGameplay();
            this.resources = gameplay.GetComponent<ResourcesComponent>();
        }

        public override void OnStop()
        {
            this.HideBubble();
        }

        public override void ShowBubble()
        {
            if (this.hud == null)
                return;

            // The bubble is hidden while the targeted building is being moved.
            if (this.buildControls == null || this.buildControls.Target == null || !this.buildControls.Target.TargetBuildingPlacement.IsMoving)
            {
                // Convert building position to screen projective and create element
                Vector2 position = this.Scene.MainCamera.WorldToScreenRatio(this.GameObject.WorldPosition + this.GetComponent<BuildingComponent>().BubbleOffset);

                float scale = this.hud.GetElementScale(this.hud.ScaleResourceCollectBubble);

                int availableCapacity = this.resources.GetResource(this.ResourceType).AvailableCapacity;

                // The data payload is rebuilt only for a new bubble or when the pool's free space
                // has changed, which updates the full-capacity flag. Otherwise only the position
                // and scale are updated.
                if (this.bubble == null	|| availableCapacity != this.bubbleAvailableCapacity)
                {
                    var data =	new {
                                        IdComponentId	= base.GetComponent<IdComponent>().ComponentId,
                                        ResourceType	= (int)this.ResourceType,
                                        X				= position.X,
                                        Y				= position.Y,
                                        Scale			= scale,
                                        IsCollectHud	= true,
                                        IsCapacityFull	= availableCapacity == 0
                                    };

                    if (this.bubble == null)
                    {
                        this.bubble = this.hud.CreateFloatingElement("SHOW_RESOURCE_BUBBLE", base.GetComponent<IdComponent>().ComponentId, data);
                    }
                    else
                    {
                        this.bubble.Data = data;
                    }
                }
                else
                {
                    this.bubble.Character.ScreenPosition = position;
                    this.bubble.Character.Scale = new Vector2(scale, scale);
                }

                // Stored after both branches so the next call can detect a change in capacity.
                this.bubbleAvailableCapacity = availableCapacity;
                
                base.ShowBubble();
            }
            else
            {
                this.HideBubble();
            }
        }

        public override void HideBubble()
        {
            if (this.bubble != null)
            {
                // Clearing the reference makes the next ShowBubble create a new element.
                this.bubble.Dispose();
                this.bubble = null;
            }
            
            base.HideBubble();
        }

        [RPC]
        public override bool Collect()
        {
            // Rejects a negative quantity before the Collect command is issued.
            if (this.Quantity < 0)
            {
                return false;
            }

            if (!this.Command("Collect"))
            {
                return false;
            }

            // Production is brought up to date before the amount is read, so time elapsed since
            // the last update is included.
            this.AccumulateProduction();
            this.CheckProductionFullAcknowledge();

            // AddResources returns how much the pool accepted. Only that amount is removed, so the
            // overflow stays in the building: 120 accumulated with 80 free space leaves 40.
            int addedResources = this.resources.AddResources(this.ResourceType, this.CumulatedResources, this.GameObject, true);
            this.CumulatedResources -= addedResources;

            this.RaiseEvent(AnyResourcesCollected, new ResourceCollectedEventArgs()
            {
                Type = this.ResourceType,
                AmountCollected = addedResources,
            });

            // The popup shows the accepted amount without a resource label.
            this.DisplayAmountText(addedResources, false);

            base.Collect();

            return true;
        }

        protected override void OnDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            base.OnDeath(sender, args);

            // The floating amount is skipped for the main building, but the loot itself is still
            // granted below.
            if (!this.building.IsMainBuilding) this.DisplayAmountText(this.LootableQuantity, true);
            this.resources.Loot(this.ResourceType, this.LootableQuantity, true, false, this.GameObject.WorldPosition, building.IsMainBuilding);
        }

        private void DisplayAmountText(int amount, bool onDeath)
        {
            // Amounts of zero or less show nothing. The resource name appears as a label only for
            // death loot.
            if (amount > 0 && this.hud != null)
                this.hud.AddCollectText(new ResourceCollectTextPopup(this.hud, amount, onDeath ? this.ResourceType.ToString() : "", this.GameObject.WorldPosition + this.GetComponent<BuildingComponent>().BubbleOffset));
        }
        
        public override int GetHudIconType()
        {
            // The HUD icon is chosen by the integer value of the resource type.
            return (this.ResourceType).ToInt();
        }
    }

    /// <summary>
    /// GoldProducer
    /// </summary>
    [Component("Game Specific/Resources/Gold Production")]
    [KeepInHeadlessMode(true)]
    internal class GoldProductionComponent : ResourceProductionComponent
    {
        /// <summary>
        /// Overridden only to attach a display attribute; the value is passed through to the base.
        /// </summary>
        [DisplayableParameter(ParameterHandlerComponent.Selectors.Capacity)]
        public override int Capacity
        {
            get
            {
                return base.Capacity;
            }

            set
            {
                base.Capacity = value;
            }
        }

        /// <summary>
        /// The attribute exposes the rate under a gold-specific name. The getter still goes through
        /// the rune-boosted base property.
        /// </summary>
        [DisplayableParameter("GoldProduction")]
        public override float NumGeneratedResourcesPerHour
        {
            get
            {
                return base.NumGeneratedResourcesPerHour;
            }

            set
            {
                base.NumGeneratedResourcesPerHour = value;
            }
        }

        /// <summary>
        /// The type is always Gold, and the setter ignores any assigned value.
        /// </summary>
        public override ResourcesComponent.ResourceType ResourceType
        {
            get 
            {
                return ResourcesComponent.ResourceType.Gold;
            }

            set { }
        }
    }

    /// <summary>
    /// WoodProducer
    /// </summary>
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Resources/Wood Production")]
    internal	class WoodProductionComponent : ResourceProductionComponent
    {
        /// <summary>
        /// Overridden only to attach a display attribute; the value is passed through to the base.
        /// </summary>
        [DisplayableParameter(ParameterHandlerComponent.Selectors.Capacity)]
        public override int Capacity
        {
            get
            {
                return base.Capacity;
            }

            set
            {
                base.Capacity = value;
            }
        }

        /// <summary>
        /// The attribute exposes the rate under a wood-specific name, with the rune boost still
        /// applied by the base.
        /// </summary>
        [DisplayableParameter("WoodProduction")]
        public override float NumGeneratedResourcesPerHour
        {
            get
            {
                return base.NumGeneratedResourcesPerHour;
            }

            set
            {
                base.NumGeneratedResourcesPerHour = value;
            }
        }

        /// <summary>
        /// The type is always Wood, and assignments are ignored.
        /// </summary>
        public override ResourcesComponent.ResourceType ResourceType
        {
            get 
            {
                return ResourcesComponent.ResourceType.Wood;
            }

            set { }
        }
    }

    /// <summary>
    /// StoneProducer
    /// </summary>
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Resources/Stone Production")]
    internal class StoneProductionComponent : ResourceProductionComponent
    {
        /// <summary>
        /// Overridden only to attach a display attribute; the value is passed through to the base.
        /// </summary>
        [DisplayableParameter(ParameterHandlerComponent.Selectors.Capacity)]
        public override int Capacity
        {
            get
            {
                return base.Capacity;
            }

            set
            {
                base.Capacity = value;
            }
        }

        /// <summary>
        /// The attribute exposes the rate under a stone-specific name, with the rune boost still
        /// applied by the base.
        /// </summary>
        [DisplayableParameter("StoneProduction")]
        public override float NumGeneratedResourcesPerHour
        {
            get
            {
                return base.NumGeneratedResourcesPerHour;
            }

            set
            {
                base.NumGeneratedResourcesPerHour = value;
            }
        }

        /// <summary>
        /// The type is always Stone, and assignments are ignored.
        /// </summary>
        public override ResourcesComponent.ResourceType ResourceType
        {
            get 
            {
                return ResourcesComponent.ResourceType.Stone;
            }

            set { }
        }
    }

    /// <summary>
    /// IronProducer
    /// </summary>
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Resources/Iron Production")]
    internal class IronProductionComponent : ResourceProductionComponent
    {
        /// <summary>
        /// Overridden only to attach a display attribute; the value is passed through to the base.
        /// </summary>
        [DisplayableParameter(ParameterHandlerComponent.Selectors.Capacity)]
        public override int Capacity
        {
            get
            {
                return base.Capacity;
            }

            set
            {
                base.Capacity = value;
            }
        }

        /// <summary>
        /// The attribute exposes the rate under an iron-specific name, with the rune boost still
        /// applied by the base.
        /// </summary>
        [DisplayableParameter("IronProduction")]
        public override float NumGeneratedResourcesPerHour
        {
            get
            {
                return base.NumGeneratedResourcesPerHour;
            }

            set
            {
                base.NumGeneratedResourcesPerHour = value;
            }
        }

        /// <summary>
        /// The type is always Iron, and assignments are ignored.
        /// </summary>
        public override ResourcesComponent.ResourceType ResourceType
        {
            get 
            {
                return ResourcesComponent.ResourceType.Iron;
            }

            set { }
        }
    }
}
