/*
 * Keeps the player's unlocked pets and a count per orb currency, and unlocks pets by paying the
 * level-1 upgrade cost of the pet's attack troop. Orb changes are reported to the scene's CRM and
 * raise OnOrbsCollected when added. Outside headless mode they also play a sound and spawn a
 * collection effect. On start it sets up the "RandomOrb" reward table and gives the HUD two native
 * functions that read orb counts. Those functions are removed again on stop, so HUD lookups only
 * reach this component while it runs. Reward chances come from each row's Weight field.
 */
namespace Game
{
    using Ixtarex.Engine;
    using Ixtarex.Util;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [Component("Game Specific/Meta/Pet Manager", false), KeepInHeadlessMode]
    class PetManagerComponent : RewardTableComponent
    {
        private HUDComponent hud;
        private TroopsTypeComponent troopsType;
        private CurrencyManagerComponent currencyManager;
        /// <summary>
        /// Built lazily on the first orb gain outside headless mode, keyed by the six orb currency
        /// names used throughout this class.
        /// </summary>
        private Dictionary<string, BaseTemplate> CollectingTemplates;

        /// <summary>
        /// UnlockPet fills Cost and Paid with the same list.
        /// </summary>
        public class PetBoughtArgs : EventArgs
        {
            private string petName;
            private List<CurrencyAmount> cost;
            private List<CurrencyAmount> paid;

            public string PetName
            {
                get
                {
                    return petName;
                }
                set
                {
                    petName = value;
                }
            }

            public List<CurrencyAmount> Cost
            {
                get
                {
                    return cost;
                }
                set
                {
                    cost = value;
                }
            }

            public List<CurrencyAmount> Paid
            {
                get
                {
                    return paid;
                }
                set
                {
                    paid = value;
                }
            }
        }

        public event EventHandler<PetBoughtArgs> OnPetBought;
        public event EventHandler OnOrbsCollected;

        private List<string> unlockedPets;
        private Dictionary<string, int> orbs;
        /// <summary>
        /// Running sum of every amount passed to AddOrbs; RemoveOrbs never lowers it, and only this
        /// class can set it.
        /// </summary>
        private int totalNumberOfOrbsCollected;
        private string orbCollectSFX;

        public PetManagerComponent()
        {
            UnlockedPets = new List<string>();
            Orbs = new Dictionary<string, int>();
        }

        public List<string> UnlockedPets
        {
            get
            {
                return unlockedPets;
            }
            set
            {
                unlockedPets = value;
            }
        }

        public Dictionary<string, int> Orbs
        {
            get
            {
                return orbs;
            }
            set
            {
                orbs = value;
            }
        }

        public int NumberOfUnlockedPets
        {
            get
            {
                return UnlockedPets.Count;
            }
        }

        public int TotalNumberOfOrbsCollected
        {
            get
            {
                return totalNumberOfOrbsCollected;
            }
            private set
            {
                totalNumberOfOrbsCollected = value;
            }
        }

        [Sound]
        public string OrbCollectSFX
        {
            get
            {
                return orbCollectSFX;
            }
            set
            {
                orbCollectSFX = value;
            }
        }

        public override void OnStart()
        {
            base.OnStart();

            // The table name must match a reward table known to the base class.
            Init("RandomOrb");


            hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            troopsType = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
            currencyManager = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();

            if (hud != null)
            {
                hud.OverrideNativeFunction("NativeGetAllOrbsCount", new Func<object>(NativeGetAllOrbsCount), true, false);
                hud.OverrideNativeFunction("NativeGetOrbsCount", new Func<string, int>(NativeGetOrbsCount), true, false);
            }
            // Runs after any Orbs dictionary assigned before start, filling in only the currencies
            // that dictionary lacks.
            InitOrbNumbers();
        }

        public override void OnStop()
        {
            base.OnStop();

            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeGetAllOrbsCount");
                hud.RemoveNativeFunctionOverride("NativeGetOrbsCount");
            }
        }

        private void InitCollectingTemplates()
        {
            if (CollectingTemplates == null)
            {
                CollectingTemplates = new Dictionary<string, BaseTemplate>();
                CollectingTemplates.Add("FireOrb", BaseTemplate.FromFile("Templates/VFX/Pets/Orb_Fire_Collecting2D_FX_00.template"));
                CollectingTemplates.Add("WaterOrb", BaseTemplate.FromFile("Templates/VFX/Pets/Orb_Water_Collecting2D_FX_00.template"));
                CollectingTemplates.Add("RockOrb", BaseTemplate.FromFile("Templates/VFX/Pets/Orb_Earth_Collecting2D_FX_00.template"));
                CollectingTemplates.Add("WindOrb", BaseTemplate.FromFile("Templates/VFX/Pets/Orb_Wind_Collecting2D_FX_00.template"));
                CollectingTemplates.Add("LightOrb", BaseTemplate.FromFile("Templates/VFX/Pets/Orb_Light_Collecting2D_FX_00.template"));
                CollectingTemplates.Add("DarkOrb", BaseTemplate.FromFile("Templates/VFX/Pets/Orb_Dark_Collecting2D_FX_00.template"));
            }
        }

        /// <summary>
        /// Existing counts are kept; each of the six orb currencies is only added at zero when
        /// missing.
        /// </summary>
        private void InitOrbNumbers()
        {
            if (!Orbs.ContainsKey("FireOrb"))
                Orbs.Add("FireOrb", 0);

            if (!Orbs.ContainsKey("WaterOrb"))
                Orbs.Add("WaterOrb", 0);

            if (!Orbs.ContainsKey("RockOrb"))
                Orbs.Add("RockOrb", 0);

            if (!Orbs.ContainsKey("WindOrb"))
                Orbs.Add("WindOrb", 0);

            if (!Orbs.ContainsKey("LightOrb"))
                Orbs.Add("LightOrb", 0);

            if (!Orbs.ContainsKey("DarkOrb"))
                Orbs.Add("DarkOrb", 0);
        }

        public bool IsPetUnlocked(string petName)
        {
            return UnlockedPets.Contains(petName);
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so the caller's dictionary must not already
        /// hold "SpiritCount".
        /// </summary>
        public void GetPetTrackers(Dictionary<string, object> obj)
        {
            obj.Add("SpiritCount", NumberOfUnlockedPets);
        }

        [RPC]
        public bool UnlockPet(string petName)
        {
            // Pets are looked up through their attack troop, whose name is the pet name with
            // "_Attack" appended.
            var troopInfo = troopsType.GetTroopInfos(petName + "_Attack");

            if (troopInfo == null)
            {
                return false;
            }
            if (IsPetUnlocked(petName))
            {
                return false;
            }

            var go = troopInfo.Template.GetExampleInstance().RootObject;
            var upgradeComp = go.GetComponent<TroopsUpgradeComponent>();
            // The price of a pet is the level-1 cost from the upgrade component on an example
            // instance of that troop's template.
            var cost = upgradeComp.CostForLevel(1);

            if (!currencyManager.HasCurrency(cost))
                return false;

            // The command gate comes after every local check but before any change, so a refused
            // command leaves currency and the unlocked list untouched.
            if (!this.Command("UnlockPet", petName))
            {
                return false;
            }

            currencyManager.RemoveCurrency(cost, null, false);
            UnlockedPets.Add(petName);

            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invoke.
            var handler = OnPetBought;
            if (handler != null)
            {
                handler.Invoke(this, new PetBoughtArgs()
                    {
                        PetName = petName,
                        Cost = cost,
                        Paid = cost
                    });
            }
            
            return true;
        }

        /// <summary>
        /// Each entry goes through the single-orb overload, so every entry plays its own sound,
        /// spawns its own effect and raises OnOrbsCollected once.
        /// </summary>
        public void AddOrbs(IEnumerable<CurrencyAmount> orbs, GameObject origin = null)
        {
            foreach (var item in orbs)
            {
                AddOrbs(item, origin);
            }
        }

        public void AddOrbs(CurrencyAmount orb, GameObject origin = null)
        {
            // An unknown currency gets its own entry at zero, so gains are never lost to a missing
            // key.
            if (!Orbs.ContainsKey(orb.Currency))
                Orbs.Add(orb.Currency, 0);
            Orbs[orb.Currency] += orb.Amount;
            this.Scene.CRM.ItemAcquired("Orb_" + orb.Currency);
            TotalNumberOfOrbsCollected += orb.Amount;

            if (!Scene.Headless)
            {
                if (!string.IsNullOrEmpty(OrbCollectSFX))
                    VoxManager.PlaySound(OrbCollectSFX);

                InitCollectingTemplates();
                // With an origin, the currency must be one of the six template keys, because the
                // dictionary indexer throws for any other name.
                if (origin != null)
                {
                    var template = CollectingTemplates[orb.Currency];
                    this.Scene.Root.AddGameObject(template, origin.WorldPosition);
                }
            }

            // Raised in headless mode too, since only sound and effects are skipped there.
            if (OnOrbsCollected != null)
                OnOrbsCollected(this, EventArgs.Empty);
        }

        public bool RemoveOrbs(IEnumerable<CurrencyAmount> orbs)
        {
            // Every entry is checked against current counts first, so when any single entry
            // exceeds its count nothing is removed.
            if (!HasOrbs(orbs))
                return false;
            foreach (var item in orbs)
            {
                 RemoveOrbs(item);
            }
            return true;
        }

        public bool RemoveOrbs(CurrencyAmount orb)
        {
            if (!HasOrbs(orb))
                return false;

            Orbs[orb.Currency] -= orb.Amount;

            // Only positive removals are reported; for example a count of 3 minus 3 reaches 0 and
            // reports ItemEmpty, while minus 2 leaves 1 and reports ItemUsed.
            if (orb.Amount > 0)
            {
                if (Orbs[orb.Currency] > 0)
                {
                    this.Scene.CRM.ItemUsed("Orb_" + orb.Currency);
                }
                else
                {
                    this.Scene.CRM.ItemEmpty("Orb_" + orb.Currency);
                }
            }

            return true;
        }

        /// <summary>
        /// Sets a count to orb.Amount by adding or removing the difference, so CRM reports and
        /// events fire as for normal changes. For example, 7 held with a target of 4 gives delta -3
        /// and removes 3. A target of 10 adds 3 and also raises the collected total by 3. The
        /// currency must already have an entry, since the indexer throws otherwise.
        /// </summary>
        public void ResetOrbs(CurrencyAmount orb)
        {
            int oldAmount = Orbs[orb.Currency];
            int delta = orb.Amount - oldAmount;

            if (delta > 0)
                AddOrbs(new CurrencyAmount { Amount = delta, Currency = orb.Currency });
            else
                RemoveOrbs(new CurrencyAmount { Amount = GameMath.Abs(delta), Currency = orb.Currency });
        }

        public bool HasOrbs(IEnumerable<CurrencyAmount> orbs)
        {
            return orbs.All(x => HasOrbs(x));
        }

        public bool HasOrbs(CurrencyAmount orb)
        {
            // An unknown currency yields false even for an amount of 0; otherwise the count must
            // be at least the amount.
            return Orbs.ContainsKey(orb.Currency) && !(Orbs[orb.Currency] < orb.Amount);
        }

        public int GetOrbs(string name)
        {
            if (Orbs.ContainsKey(name))
                return Orbs[name];
            return 0;
        }

        [RPC]
        public bool CheatGiveOrbs(string orbType, int amount)
        {
            // The developer check and the command both sit inside CheatCommand; no origin is
            // passed below, so no effect is spawned.
            if (!this.CheatCommand("CheatGiveOrbs", orbType, amount))
            {
                return false;
            }

            AddOrbs(new CurrencyAmount { Currency = orbType, Amount = amount });
            return true;
        }

        public bool NativeBuyPet(int petId)
        {
            var troopInfo = troopsType.GetTroopInfos(petId);

            // An ID that resolves to a pet entry is redirected to that pet's attack troop, so the
            // cost and name below come from the attack troop.
            if (troopInfo != null && troopInfo is TroopsTypeComponent.PetInfo)
                troopInfo = troopsType.GetTroopInfos((troopInfo as TroopsTypeComponent.PetInfo).AttackId);


            if (troopInfo == null)
            {
                return false;
            }
            var go = troopInfo.Template.GetExampleInstance().RootObject;
            var upgradeComp = go.GetComponent<TroopsUpgradeComponent>();
            var cost = upgradeComp.CostForLevel(1);
            List<CurrencyAmount> amounts;
            // Unlike UnlockPet, this path tells the player about a shortfall through a HUD error
            // and reports the missing amounts.
            if (!currencyManager.HasCurrency(cost, out amounts))
            {
                hud.ShowErrorMessage("menu.NotEnoughResourceMsg");
                currencyManager.CRMCurrencyNotEnough(amounts);
                return false;
            }

            // The pet name is the code name up to the first underscore, for example "X_Attack"
            // gives "X", which UnlockPet turns back into "X_Attack". The code name must contain an
            // underscore, because Substring throws on an index of -1.
            UnlockPet(troopInfo.UnitCodeName.Substring(0, troopInfo.UnitCodeName.IndexOf('_')));

            // Returns true whenever the currency check passes, whatever UnlockPet reports.
            return true;
        }

        protected override int GetChance(object[] reward, Ixtarex.Engine.Database.Table table)
        {
            int weight = 0;
            Ixtarex.Engine.Database.TryConvert(reward[table.GetFieldIndex("Weight")], ref weight);
            return weight;
        }

        public int NativeGetOrbsCount(string name)
        {
            return GetOrbs(name);
        }

        public object NativeGetAllOrbsCount()
        {
            // The six pairs always come in this fixed order, and currencies without an entry
            // report 0 through GetOrbs.
            return new List<object>() { new Pair<string, int>("RockOrb", GetOrbs("RockOrb"))
            ,new Pair<string, int>("WaterOrb", GetOrbs("WaterOrb"))
            ,new Pair<string, int>("FireOrb", GetOrbs("FireOrb"))
            ,new Pair<string, int>("WindOrb", GetOrbs("WindOrb"))
            ,new Pair<string, int>("LightOrb", GetOrbs("LightOrb"))
            ,new Pair<string, int>("DarkOrb", GetOrbs("DarkOrb"))};
        }
    }
}
