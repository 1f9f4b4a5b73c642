using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
    /// <summary>
    /// A building of the base: its kind, names, footprint on the build grid and state. The
    /// footprint is Size tiles centred on the object in the XZ plane; a built building (or one
    /// under construction) obstructs its footprint for building and pathfinding. It is built at
    /// level 1 of its UpgradeComponent and takes damage through its HealthComponent.
    /// </summary>
    [Component("Game Specific/Buildings/Building")]
    [KeepInHeadlessMode(true)]
    public class BuildingComponent : Component
    {
        public enum Category
        {
            Generic,
            Building,
            Resource,
            Defense,
            DefenceTower,
            Academy,
            Trap,
            Wall,
            WallTower,
            Barricade,
            Barrier,
            Prop,
            Statue,
            Decorative,
        }

        /// <summary>
        /// What the building is made of; picks hit marks and hit sounds (used as an index).
        /// </summary>
        public enum StructureType
        {
            Wood,
            Stone,
            Iron,
        }

        /// <summary>
        /// Used when no build area is found (prototype outside a gameplay scene).
        /// </summary>
        private const float DefaultTileSize = 1f;
        private const int AttackLocationSamples = 16;

        private bool isBuilt = true;
        private Rect? obstructedArea;
        private HealthComponent health;
        private UpgradeComponent upgrade;
        private BuildAreaStatusComponent buildArea;
        private GamePathfindingComponent pathfinder;
        private readonly Dictionary<SoldierComponent, Vector3> reservedAttackLocations = new Dictionary<SoldierComponent, Vector3>();

        private ConstantTime? reconstructionTimer;
        private ConstantTime? stunTimer;
        private GameObject stunVfx;
        private IColorOverlay stunOverlay;

        /// <summary>
        /// Raised with the building as sender when it becomes built.
        /// </summary>
        public event Action<object> BuildingBuilt;
        public event EventHandler<BuildingComponent> OnBuildingDestroyed;
        public event EventHandler OnReconstructionFinished;

        public BuildingComponent()
        {
            BuildingType = Category.Building;
            Size = new Vector2(1f, 1f);
            Targetable = true;
            AttackInterest = 1f;
        }

        #region Description
        public string BuildingName { get; set; }
        public Category BuildingType { get; set; }
        public StructureType BuildingStructure { get; set; }
        public string DisplayNameId { get; set; }
        public string DescriptionId { get; set; }
        public string ShortDescriptionId { get; set; }
        public string CategoryNameId { get; set; }
        public string CategoryCrmId { get; set; }
        public string BuildingCrmId { get; set; }
        public string ItemNameTrackingId { get; set; }
        public string ItemCategoryTrackingId { get; set; }
        public string MenuIcon { get; set; }

        public Vector3 BubbleOffset { get; set; }
        public Vector2 OptionTitleDisplacement { get; set; }
        public Vector2 OptionIconsDisplacement { get; set; }
        public bool OptionAlignTitleAndIcons { get; set; }

        public Template AcidBurnVfx { get; set; }
        public Template LightShieldVFX { get; set; }
        #endregion

        #region Gameplay
        /// <summary>
        /// Footprint in tiles (X by Y).
        /// </summary>
        public Vector2 Size { get; set; }

        /// <summary>
        /// Divides the distance at which attackers consider this building; zero or less means it
        /// is not attacked.
        /// </summary>
        public float AttackInterest { get; set; }

        public bool Targetable { get; set; }
        public bool IsMainBuilding { get; set; }
        public bool CanBeDemolished { get; set; }
        public int RaidScore { get; set; }
        public float RingWeight { get; set; }
        public int BuildingRespawnPoint { get; set; }

        /// <summary>
        /// Rank among the buildings of the same kind (1 for the first), for tracking.
        /// </summary>
        [DoNotSerialize]
        public int BuildingIndex { get; set; }

        public bool IsTrap { get { return BuildingType == Category.Trap; } }

        /// <summary>
        /// False for a construction site or a placement preview. Becomes true when the
        /// construction reaches level 1 or through Build(true).
        /// </summary>
        public bool IsBuilt
        {
            get { return isBuilt; }
            set { isBuilt = value; }
        }

        public bool IsDestroyed
        {
            get
            {
                var h = health ?? GetComponent<HealthComponent>();
                return h != null && !h.Alive;
            }
        }

        /// <summary>
        /// True while a live BuildingShieldComponent protects the building.
        /// </summary>
        public bool Shielded
        {
            get
            {
                var shield = GetComponent<BuildingShieldComponent>();
                var h = health ?? GetComponent<HealthComponent>();
                return shield != null && shield.Enabled && h != null && h.Invincible;
            }
        }

        [DoNotSerialize]
        public bool IsFakeRevived { get; set; }

        public DateTime BuildDate { get; set; }
        public DateTime DestructionTimeStamp { get; set; }
        public bool DestroyedSinceLastConnection { get; set; }

        [DoNotSerialize]
        public Vector3 LastValidPosition { get; set; }
        #endregion

        /// <summary>
        /// The objects below the building that show it.
        /// </summary>
        public IEnumerable<GameObject> BuildingObjects
        {
            get { return GameObject.Children; }
        }

        /// <summary>
        /// The renderers of the building (its own and its children's).
        /// </summary>
        public IEnumerable<Component> BuildingMeshes
        {
            get
            {
                return GameObject.AllComponents.Where(x => x is SpriteComponent || x is MeshComponent);
            }
        }

        #region Footprint
        private float TileSizeIn(Scene scene)
        {
            var area = buildArea;
            if (area == null && scene != null)
            {
                var gameplay = scene.GetGameplay();
                if (gameplay != null)
                    area = gameplay.GetComponent<BuildAreaStatusComponent>();
            }
            return area != null ? area.TileSize : DefaultTileSize;
        }

        /// <summary>
        /// The footprint if the building stood at position: Size tiles centred on it in XZ.
        /// </summary>
        public Rect GetRect(Vector3 position, Scene scene = null)
        {
            float tileSize = TileSizeIn(scene ?? Scene);
            float width = Size.X * tileSize;
            float height = Size.Y * tileSize;
            return new Rect(position.X - width * 0.5f, position.Z - height * 0.5f, width, height);
        }

        public Rect AreaAtPosition(Vector3 position)
        {
            return GetRect(position);
        }

        public Rect Area
        {
            get { return GetRect(GameObject.WorldPosition); }
        }

        public Rect GetArea()
        {
            return Area;
        }

        public AxisBox3 FloorAxisBox
        {
            get
            {
                Rect area = Area;
                float y = GameObject.WorldPosition.Y;
                return AxisBox3.FromPoints(new Vector3(area.X, y, area.Y), new Vector3(area.XMax, y, area.YMax));
            }
        }

        /// <summary>
        /// The footprint at position lies on buildable cells and covers no cell occupied by
        /// another building. The building's own obstruction does not count.
        /// </summary>
        public bool IsPositionValid(Vector3 position)
        {
            var area = FindBuildArea();
            if (area == null)
                return false;

            Rect rect = AreaAtPosition(position);
            if (!area.Contains(rect))
                return false;

            GridFieldBounds bounds = area.GetAreaBounds(rect);
            GridFieldBounds own = obstructedArea != null ? area.GetAreaBounds(obstructedArea.Value) : default(GridFieldBounds);
            for (int x = bounds.MinX; x < bounds.MaxX; ++x)
            {
                for (int y = bounds.MinY; y < bounds.MaxY; ++y)
                {
                    if (area.Field[x, y] != BuildAreaStatus.Occupied)
                        continue;
                    bool isOwnCell = obstructedArea != null && x >= own.MinX && x < own.MaxX && y >= own.MinY && y < own.MaxY;
                    if (!isOwnCell)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Moves the building when the new position is valid; otherwise it stays where it was.
        /// </summary>
        public bool Move(Vector3 position)
        {
            if (!IsPositionValid(position))
                return false;

            bool obstructing = obstructedArea != null;
            if (obstructing)
                UpdateObstruction(false);

            GameObject.WorldPosition = position;
            LastValidPosition = position;

            if (obstructing || IsBuilt)
                UpdateObstruction(true);
            return true;
        }

        /// <summary>
        /// Marks (or frees) the footprint in the build area and in pathfinding.
        /// </summary>
        public void UpdateObstruction(bool obstruct)
        {
            var area = FindBuildArea();
            var path = FindPathfinder();

            if (obstructedArea != null)
            {
                if (area != null)
                    area.SetAreaObstruction(obstructedArea.Value, false);
                if (path != null && PathZone != Ai.Zone.Nothing)
                    path.SetZoneArea(obstructedArea.Value, Ai.Zone.Open);
                obstructedArea = null;
            }

            if (obstruct)
            {
                Rect rect = Area;
                if (area != null)
                    area.SetAreaObstruction(rect, true);
                if (path != null && PathZone != Ai.Zone.Nothing)
                    path.SetZoneArea(rect, PathZone);
                obstructedArea = rect;
            }
        }

        /// <summary>
        /// Zone the building puts in pathfinding; traps are walked over.
        /// </summary>
        private Ai.Zone PathZone
        {
            get
            {
                switch (BuildingType)
                {
                    case Category.Trap: return Ai.Zone.Nothing;
                    case Category.Wall: return Ai.Zone.Wall;
                    case Category.WallTower: return Ai.Zone.WallTower;
                    case Category.Barricade: return Ai.Zone.Barricade;
                    case Category.Resource: return Ai.Zone.Resources;
                    default: return Ai.Zone.Building;
                }
            }
        }

        private BuildAreaStatusComponent FindBuildArea()
        {
            if (buildArea == null && Scene != null && Scene.GetGameplay() != null)
                buildArea = Scene.GetGameplay().GetComponent<BuildAreaStatusComponent>();
            return buildArea;
        }

        private GamePathfindingComponent FindPathfinder()
        {
            if (pathfinder == null && Scene != null && Scene.GetGameplay() != null)
                pathfinder = Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
            return pathfinder;
        }
        #endregion

        #region Perimeter
        /// <summary>
        /// The point of the footprint's border nearest to from (at the building's height).
        /// </summary>
        public Vector3 NearestPointOnPerimeterFrom(Vector3 from)
        {
            Rect r = Area;
            float x = GameMath.Clamp(from.X, r.X, r.XMax);
            float z = GameMath.Clamp(from.Z, r.Y, r.YMax);

            // Inside: push out to the closest edge.
            if (x > r.X && x < r.XMax && z > r.Y && z < r.YMax)
            {
                float left = x - r.X, right = r.XMax - x, bottom = z - r.Y, top = r.YMax - z;
                float min = GameMath.Min(GameMath.Min(left, right), GameMath.Min(bottom, top));
                if (min == left) x = r.X;
                else if (min == right) x = r.XMax;
                else if (min == bottom) z = r.Y;
                else z = r.YMax;
            }
            return new Vector3(x, GameObject.WorldPosition.Y, z);
        }

        /// <summary>
        /// The corner of the footprint farthest from from.
        /// </summary>
        public Vector3 FarthestPointOnPerimeterFrom(Vector3 from)
        {
            Rect r = Area;
            float x = GameMath.Abs(from.X - r.X) > GameMath.Abs(from.X - r.XMax) ? r.X : r.XMax;
            float z = GameMath.Abs(from.Z - r.Y) > GameMath.Abs(from.Z - r.YMax) ? r.Y : r.YMax;
            return new Vector3(x, GameObject.WorldPosition.Y, z);
        }

        /// <summary>
        /// The point at ratio t (0..1, wrapping) of the way round the footprint's border, starting
        /// at its min corner.
        /// </summary>
        public Vector3 LerpPerimeter(float t)
        {
            Rect r = Area;
            float perimeter = 2f * (r.Width + r.Height);
            float d = (t - GameMath.Floor(t)) * perimeter;
            float y = GameObject.WorldPosition.Y;

            if (d <= r.Width)
                return new Vector3(r.X + d, y, r.Y);
            d -= r.Width;
            if (d <= r.Height)
                return new Vector3(r.XMax, y, r.Y + d);
            d -= r.Height;
            if (d <= r.Width)
                return new Vector3(r.XMax - d, y, r.YMax);
            d -= r.Width;
            return new Vector3(r.X, y, r.YMax - d);
        }

        /// <summary>
        /// Gives the attacker a spot within range of the border that no other attacker holds,
        /// the nearest to it; it keeps the spot until ReleaseAttackLocation.
        /// </summary>
        internal Vector3 ReserveBestAttackLocation(SoldierComponent attacker, float range)
        {
            ReleaseAttackLocation(attacker);

            Vector3 center = GameObject.WorldPosition;
            Vector3 from = attacker.GameObject.WorldPosition;
            Vector3 best = NearestPointOnPerimeterFrom(from);
            float bestDistance = float.MaxValue;

            for (int i = 0; i < AttackLocationSamples; ++i)
            {
                Vector3 onBorder = LerpPerimeter((float)i / AttackLocationSamples);
                Vector3 outward = onBorder - center;
                outward.Y = 0f;
                Vector3 candidate = outward.IsZero ? onBorder : onBorder + outward.GetNormalized() * (range * 0.5f);

                if (reservedAttackLocations.Values.Any(x => Vector3.DistanceSq(x, candidate) < 0.01f))
                    continue;

                float distance = Vector3.DistanceSq(candidate, from);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            reservedAttackLocations[attacker] = best;
            return best;
        }

        internal void ReleaseAttackLocation(SoldierComponent attacker)
        {
            reservedAttackLocations.Remove(attacker);
        }
        #endregion

        public void GetHealthBarInfos(out Vector3 pos, out int componentId)
        {
            pos = GameObject.WorldPosition;
            var id = GetComponent<IdComponent>();
            componentId = id != null ? id.ComponentId : 0;
        }

        public override void OnStart()
        {
            base.OnStart();

            LastValidPosition = GameObject.WorldPosition;
            health = GetComponent<HealthComponent>();
            upgrade = GetComponent<UpgradeComponent>();

            if (health != null)
            {
                health.OnDeathEvent += OnDeath;
                health.OnReviveEvent += OnRevive;
            }
            if (upgrade != null)
                upgrade.UpgradeCompleted += OnUpgradeCompleted;

            if (IsBuilt || (upgrade != null && upgrade.Upgrading))
                UpdateObstruction(true);

        }

        public override void OnStop()
        {
            base.OnStop();

            if (health != null)
            {
                health.OnDeathEvent -= OnDeath;
                health.OnReviveEvent -= OnRevive;
            }
            if (upgrade != null)
                upgrade.UpgradeCompleted -= OnUpgradeCompleted;

            UpdateObstruction(false);
            EndStun();
            reservedAttackLocations.Clear();
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (stunTimer != null)
            {
                stunTimer -= Scene.ConstantDeltaTime;
                if (stunTimer <= ConstantTime.Zero)
                    EndStun();
            }

            if (reconstructionTimer != null)
            {
                reconstructionTimer -= Scene.ConstantDeltaTime;
                if (reconstructionTimer <= ConstantTime.Zero)
                {
                    reconstructionTimer = null;
                    SetMeshesVisible(true);
                    if (OnReconstructionFinished != null)
                        OnReconstructionFinished(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Builds the building: at once when instant, else by starting its construction (the
        /// upgrade to level 1), paid with gems when useInstantGems. False when the construction
        /// cannot start.
        /// </summary>
        public bool Build(bool instant, bool useInstantGems = false)
        {
            if (instant || upgrade == null && GetComponent<UpgradeComponent>() == null)
            {
                SetBuilt();
                return true;
            }

            var construction = upgrade ?? GetComponent<UpgradeComponent>();
            if (!construction.StartUpgradeImmediately(useInstantGems))
                return false;

            LastValidPosition = GameObject.WorldPosition;
            UpdateObstruction(true);
            return true;
        }

        private void SetBuilt()
        {
            bool wasBuilt = IsBuilt;
            IsBuilt = true;
            LastValidPosition = GameObject.WorldPosition;
            if (Scene != null && Scene.Commander != null)
                BuildDate = Scene.Commander.TimeStamp;
            UpdateObstruction(true);

            if (!wasBuilt && BuildingBuilt != null)
                BuildingBuilt(this);
        }

        private void OnUpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            if (!IsBuilt && upgrade.Level >= 1)
                SetBuilt();
        }

        /// <summary>
        /// Brings a destroyed building back during the battle.
        /// </summary>
        [RPC]
        public bool Revive()
        {
            if (!IsDestroyed)
                return false;

            if (!this.Command("Revive"))
                return false;

            health.Revive();
            return true;
        }

        private void OnDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            DestructionTimeStamp = Scene.Commander.TimeStamp;
            UpdateObstruction(false);
            EndStun();

            if (OnBuildingDestroyed != null)
                OnBuildingDestroyed(this, this);

            // In an attack the raid score counts the building before the attack phase checks for a win.
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
            {
                var raidScoreManager = Scene.GetGameplay().GetComponent<RaidScoreManagerComponent>();
                if (raidScoreManager != null)
                    raidScoreManager.OnBuildingDestroyed(this);
                Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBuildingDestroyed(this);
            }
        }

        private void OnRevive(GameObject go)
        {
            if (IsBuilt)
                UpdateObstruction(true);
        }

        /// <summary>
        /// Stops the building (its ISlowDown parts) for the duration, with an effect and a tint.
        /// </summary>
        public void Stun(ConstantTime duration, Template vfx, IColorOverlay overlay = null)
        {
            if (IsDestroyed)
                return;

            foreach (var slow in GameObject.Components.OfType<ISlowDown>())
                slow.SlowDown(SpeedModifier.Stun, 0f, duration);

            EndStun();
            stunTimer = duration;

            if (!Scene.Headless)
            {
                if (vfx != null)
                    stunVfx = GameObject.AddGameObject(vfx, GameObject.WorldPosition);

                var handler = GameObject.AllComponents.OfType<ColorOverlayHandlerComponent>().FirstOrDefault();
                if (overlay != null && handler != null)
                {
                    stunOverlay = overlay;
                    handler.AddOverlay(overlay);
                }
            }
        }

        private void EndStun()
        {
            stunTimer = null;
            if (stunVfx != null)
            {
                stunVfx.Destroy();
                stunVfx = null;
            }
            if (stunOverlay != null)
            {
                var handler = GameObject.AllComponents.OfType<ColorOverlayHandlerComponent>().FirstOrDefault();
                if (handler != null)
                    handler.RemoveOverlay(stunOverlay);
                stunOverlay = null;
            }
        }

        /// <summary>
        /// Stops the building (its ISlowDown parts) for duration seconds, tinted by the color
        /// table.
        /// </summary>
        public void Freeze(float duration, IColorTable freezeColorTable = null)
        {
            if (IsDestroyed)
                return;

            foreach (var slow in GameObject.Components.OfType<ISlowDown>())
                slow.SlowDown(SpeedModifier.Frost, 0f, ConstantTime.FromSeconds(duration));

            var colorTableHandler = GameObject.AllComponents.OfType<ColorTableHandlerComponent>().FirstOrDefault();
            if (freezeColorTable != null && colorTableHandler != null)
                colorTableHandler.PushColorTable(freezeColorTable, Time.FromSeconds(duration), ColorTableHandlerComponent.TransitionType.Smooth);
        }

        /// <summary>
        /// Stops the building until ScriptedUnfreeze.
        /// </summary>
        public void ScriptedFreeze()
        {
            foreach (var slow in GameObject.Components.OfType<ISlowDown>())
                slow.SlowDown(SpeedModifier.ScriptedFreeze, 0f, null);
        }

        public void ScriptedUnfreeze()
        {
            foreach (var slow in GameObject.Components.OfType<ISlowDown>())
                slow.EndSlowDown(SpeedModifier.ScriptedFreeze, 0f);
        }

        #region Reconstruction
        /// <summary>
        /// Shows the building destroyed (its renderers hidden) until its reconstruction starts.
        /// </summary>
        public void ReconstructionShowDestroyedPhase()
        {
            SetMeshesVisible(false);
        }

        /// <summary>
        /// Starts the reconstruction; the building shows again after duration and
        /// OnReconstructionFinished is raised.
        /// </summary>
        public void ReconstructionShowRebuildPhase(ConstantTime duration)
        {
            reconstructionTimer = duration;
        }

        private void SetMeshesVisible(bool visible)
        {
            foreach (var mesh in BuildingMeshes)
                mesh.Enabled = visible;
        }
        #endregion
    }
}
