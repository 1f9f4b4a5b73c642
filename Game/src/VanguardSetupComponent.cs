/*
 * Spawns the player's stored base and troops into the scene when a Vanguard build or PvP duel
 * mission starts, and serves help-menu data to the HUD. OnStart registers the HUD callback and
 * OnStop removes it under the same name. OnPostStart first places the buildings from the
 * VanguardComponent's saved data, then spawns troops from the training grounds, hero podium and
 * pet den. Building creation finishes only after every building has been added and given its data,
 * and trackers are initialised afterwards.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Meta/Vanguard Setup")]
    class VanguardSetupComponent : Component
    {
        /// <summary>
        /// Help content handed to the HUD as-is; a sequence has a title and an ordered list of
        /// steps, each step holding header, footer, two images and two captions.
        /// </summary>
        public class HelpMenuSequence
        {
            public class HelpMenuStep
            {
                public string headerText { get; set; }
                public string img1 { get; set; }
                public string img2 { get; set; }
                public string caption1 { get; set; }
                public string caption2 { get; set; }
                public string footerText { get; set; }
            }
            public string title { get; set; }
            public List<HelpMenuStep> steps { get; set; }

            public HelpMenuSequence() { steps = new List<HelpMenuStep>(); }
        }
        /// <summary>
        /// Starts empty and is returned by reference from NativeGetVanguardHelpInfo, so later edits
        /// to this list are visible to the HUD.
        /// </summary>
        public List<HelpMenuSequence> HelpMenuSequences { get; set; }

        public VanguardSetupComponent()
        {
            HelpMenuSequences = new List<HelpMenuSequence>();
        }

        public override void OnStart()
        {
            base.OnStart();

            var hud = GetComponent<HUDComponent>();
            // Registers under the same name that OnStop removes; if there is no HUDComponent,
            // nothing is registered.
            if (hud != null) { hud.OverrideNativeFunction("NativeGetVanguardHelpInfo", (System.Func<Dictionary<string, object>>)NativeGetVanguardHelpInfo, true, false); }
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            // Buildings are created before troops.
            CreateVanguardKingdom();
            CreateVanguardTroops();
        }

        public override void OnStop()
        {
            base.OnStop();

            var hud = GetComponent<HUDComponent>();
            if (hud != null) { hud.RemoveNativeFunctionOverride("NativeGetVanguardHelpInfo"); }
        }

        private void CreateVanguardKingdom()
        {
            VanguardComponent vanguard = null;

            // Chooses whose VanguardComponent to load: VanguardBuild calls GetPlayer(Scene),
            // PVPDuel calls GetPlayer(Scene, true), and any other mission type leaves vanguard
            // null so nothing is built.
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
            {
                vanguard = PlayerProfileSceneExtentions.GetPlayer(Scene) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<VanguardComponent>() : null;
            }
            else if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.PVPDuel)
            {
                vanguard = PlayerProfileSceneExtentions.GetPlayer(Scene, true) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene, true).GetComponent<VanguardComponent>() : null;
            }

            if (vanguard != null)
            {
                var buildingArray = new List<GameObject>();
                foreach (var buildingData in vanguard.Buildings)
                {
                    foreach (var buildingInstanceData in buildingData.Instances)
                    {
                        // Each instance is added synchronously at its stored position, and the
                        // object is stored back on the instance data; a null result is skipped and
                        // never finished.
                        buildingInstanceData.GameObject = Scene.Root.AddGameObject(buildingData.Template, buildingInstanceData.Position, default(System.Nullable<Quaternion>), default(string), CreateOptions.Synchronous);
                        if (buildingInstanceData.GameObject != null)
                        {
                            foreach (var vcBuilding in buildingInstanceData.GameObject.Components.OfType<IVanguardDataUser>())
                            {
                                vcBuilding.SetData(buildingInstanceData.Data);
                            }
                            buildingArray.Add(buildingInstanceData.GameObject);
                        }
                    }
                }
                // FinishCreate runs in a second pass, so every building exists and has its data
                // set before any of them completes creation.
                foreach (var building in buildingArray)
                {
                    building.FinishCreate();
                }

                var gate = Scene.EnumerateActiveComponents<GateComponent>().FirstOrDefault();
                if (gate != null) { gate.UpdateIsMovable(); }

                // These initialisations run only after all buildings are finished.
                Scene.GetGameplay().GetComponent<ObjectTrackerComponent>().InitializeBuildings();

                Scene.EnumerateActiveComponents<InfluencedHealthComponent>().ForEach(x => x.InitializeTrackedHealthList());
            }
        }

        private void CreateVanguardTroops()
        {
            VanguardComponent vanguard = null;

            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild ||
                Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.PVPDuel)
            {
                // Both mission types read GetPlayer(Scene) without the extra argument used when
                // building the kingdom.
                vanguard = PlayerProfileSceneExtentions.GetPlayer(Scene) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<VanguardComponent>() : null;
            }

            if (vanguard != null)
            {
                var trooptypecomponent = GetComponent<TroopsTypeComponent>();

                // Builds one sequence from the training grounds plus the hero podium and pet den.
                // Either of the last two may be null, and Union drops duplicate entries.
                foreach (var instance in vanguard.TrainingGrounds.Union(Enumerable.Repeat(vanguard.HeroPodium, 1)).Union(Enumerable.Repeat(vanguard.PetDen, 1)))
                {
                    // A TroopType of -1 means nothing to spawn; null entries are skipped here too.
                    if (instance != null && instance.TroopType != -1)
                    {
                        var troopinfos = trooptypecomponent.GetTroopInfos(instance.TroopType);
                        // Spawns NumberOfTroops copies, e.g. 3 gives three soldiers that share
                        // this instance's node index, level and skin. Only SkinComponent is
                        // null-checked.
                        for (int i = 0; i < instance.NumberOfTroops; i++)
                        {
                            var go = Scene.Root.AddGameObject(troopinfos.Template, default(Vector3?), default(Quaternion?), default(string), CreateOptions.Synchronous);

                            var soldier = go.GetComponent<SoldierComponent>();
                            soldier.NodeIndex = instance.NodeIndex;

                            go.SetValue("TemplateLayer", "ManagedAttack");

                            var upgrade = go.GetComponent<UpgradeComponent>();
                            upgrade.Level = instance.TroopLevel;

                            var skin = go.GetComponent<SkinComponent>();
                            if (skin != null) skin.CurrentSkin = instance.TroopSkin;

                            go.FinishCreate();
                        }

                        //will display the troop at the training ground corresponding to its type and level and skin.
                        if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
                        {
                            var tg = (TrainingGroundComponent)null;
                            // Heroes go to the ground carrying a HeroPodiumComponent, pets to the
                            // one carrying an AttackPetDenComponent, and other troops to the
                            // training ground whose NodeIndex matches.
                            if (trooptypecomponent.IsHero(instance.TroopType))
                                tg = Scene.EnumerateActiveComponents<TrainingGroundComponent>().FirstOrDefault(x => x.GetComponent<HeroPodiumComponent>() != null);
                            else if (trooptypecomponent.IsPet(instance.TroopType))
                                tg = Scene.EnumerateActiveComponents<TrainingGroundComponent>().FirstOrDefault(x => x.GetComponent<AttackPetDenComponent>() != null);
                            else
                                tg = TrainingGroundComponent.GetTroopTrainingGrounds(Scene).FirstOrDefault(x => x.NodeIndex == instance.NodeIndex);

                            if (tg != null)
                            {
                                tg.CurrentSoldierType = instance.TroopType;
                                tg.CurrentSoldierSkin = instance.TroopSkin;
                            }
                        }
                    }
                }

                // Runs once, after every troop has been spawned.
                if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
                {
                    Scene.GetGameplay().GetComponent<AttackPhaseComponent>().InitializeHeroHUD();
                }
            }
        }

        /// <summary>
        /// Wraps the help list under the key "sequences"; an empty list is returned as is.
        /// </summary>
        private Dictionary<string, object> NativeGetVanguardHelpInfo()
        {
            return new Dictionary<string, object>()
            {
                { "sequences", HelpMenuSequences }
            };
        }
    }
}
