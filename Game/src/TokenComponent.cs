/*
 * Keeps this player's count of each named token. A token gets a slot (starting at zero) only if
 * its name is in PossibleTokens and the matching troop, building or card qualifies during the
 * Build phase. OnStart fetches the related components and subscribes to unlock, level and upgrade
 * events. OnPostStart runs the three slot-opening passes once, and each event handler reruns the
 * passes it affects. Counts change only through AddTokens and RemoveTokens, which touch only names
 * that already have a slot and report each change to Scene.CRM. OnStop unsubscribes the same
 * handlers that OnStart attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Meta/Token")]
    [KeepInHeadlessMode(true)]
    class TokenComponent : Component
    {
        /// <summary>
        /// These references stay null until OnStart assigns them, so any method that reads them
        /// before then would throw.
        /// </summary>
        private VanguardComponent vanguard = null;
        private PlayerProfileComponent playerProfile = null;
        private VIPComponent vip = null;
        private TroopsTypeComponent troopsType = null;
        private ConstructorComponent constructor = null;
        private PhaseComponent phase = null;
        private CardManagerComponent cardManager = null;

        /// <summary>
        /// Maps a token name to its count. Having a key means the token is open to this player.
        /// Count changes for names without a key are ignored.
        /// </summary>
        public Dictionary<string, int> Tokens { get; set; }
        public List<string> PossibleTokens { get; set; }
        /// <summary>
        /// The constructor does not create this list, and OnStart iterates it, so it must be set
        /// before OnStart runs.
        /// </summary>
        public List<string> DefaultTokens { get; set; }

        [Sound]
        public string TokenCollectSFX { get; set; }

        public TokenComponent()
        {
            Tokens = new Dictionary<string, int>();
            PossibleTokens = new List<string>();
        }

        public override void OnStart()
        {
            base.OnStart();

            vanguard = GetComponent<VanguardComponent>();
            vanguard.OnCardUnlock += OnCardUnlock;
            playerProfile = GetComponent<PlayerProfileComponent>();
            playerProfile.LevelChanged += OnPlayerLevelChanged;
            vip = GetComponent<VIPComponent>();
            vip.VIPLevelChanged += OnVIPLevelChanged;
            troopsType = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
            troopsType.OnUnlockTroop += OnUnlockTroop;
            constructor = Scene.GetGameplay().GetComponent<ConstructorComponent>();
            phase = Scene.GetGlobalComponent<PhaseComponent>();
            cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();

            Scene.AddHandler<BuildingUpgradeComponent.UpgradeConfirmedEventArgs>(BuildingUpgradeComponent.UpgradeConfirmedEvent, AnyUpgradeConfirmed);

            // Each default token gets a zero slot. A count already present, for example from
            // loaded data, is kept, and repeated names are skipped.
            foreach (var token in DefaultTokens)
            {
                if(!Tokens.ContainsKey(token))
                    Tokens.Add(token, 0);
            }
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            // This first pass opens slots from the current game state, once every reference has
            // been assigned.
            UpdateValidArmyTokens();
            UpdateValidBuildingTokens();
            UpdateValidCardTokens();
        }

        public override void OnStop()
        {
            base.OnStop();

            vanguard.OnCardUnlock -= OnCardUnlock;
            playerProfile.LevelChanged -= OnPlayerLevelChanged;
            vip.VIPLevelChanged -= OnVIPLevelChanged;
            troopsType.OnUnlockTroop -= OnUnlockTroop;

            Scene.RemoveHandler<BuildingUpgradeComponent.UpgradeConfirmedEventArgs>(BuildingUpgradeComponent.UpgradeConfirmedEvent, AnyUpgradeConfirmed);
        }

        private void UpdateValidArmyTokens()
        {
            // Army tokens open only when the phase is Build and the mission type is Build. In any
            // other state nothing changes, and the next unlock, VIP change or upgrade event tries
            // again.
            if (phase.CurrentPhase == PhaseComponent.Phase.Build && phase.CurrentMissionType == PhaseComponent.MissionType.Build)
            {
                foreach (var troop in troopsType.SoldierInfos.Concat(troopsType.HeroInfos).Concat(troopsType.AttackPetInfos))
                {
                    if (!troop.Locked)
                    {
                        // A unit whose UnitCodeName is X maps to the name "Token_X". That name
                        // must appear in PossibleTokens to get a slot.
                        var tokenName = "Token_" + troop.UnitCodeName;
                        if (PossibleTokens.Contains(tokenName) && !Tokens.ContainsKey(tokenName))
                            Tokens.Add(tokenName, 0);
                    }
                }
            }
        }

        private void UpdateValidBuildingTokens()
        {
            if (phase.CurrentPhase == PhaseComponent.Phase.Build && phase.CurrentMissionType == PhaseComponent.MissionType.Build)
            {
                // These flags are the upgrade requirements passed to CanUpgradeToLevel below when
                // deciding whether a building's token opens.
                var upgradeConditions =
                    UpgradeConditions.KeepLevelRequired |
                    UpgradeConditions.BlacksmithLevelRequired |
                    UpgradeConditions.BarrackLevelRequired |
                    UpgradeConditions.ItemInInventory |
                    UpgradeConditions.PlayerLevelRequired |
                    UpgradeConditions.VIPLevelRequired;

                foreach (var building in constructor.Constructions)
                {
                    var tokenName = "Token_" + building.Name;
                    if (PossibleTokens.Contains(tokenName) && !Tokens.ContainsKey(tokenName))
                    {
                        UpgradeComponent upgrade = building.GetComponent<UpgradeComponent>();
                        // A building's token opens only once an upgrade to level 1 passes those
                        // conditions. No path here ever removes a slot that has been opened.
                        if (upgrade.CanUpgradeToLevel(upgradeConditions, 1, true))
                        {
                            Tokens.Add(tokenName, 0);
                        }
                    }
                }
            }
        }

        private void UpdateValidCardTokens()
        {
            // Card tokens need only the Build phase, unlike army and building tokens, which also
            // check the mission type.
            if (phase.CurrentPhase == PhaseComponent.Phase.Build)
            {
                foreach (var card in vanguard.AlreadyUnlockedCards)
                {
                    var tokenName = "Token_" + card;
                    if (PossibleTokens.Contains(tokenName) && !Tokens.ContainsKey(tokenName))
                        Tokens.Add(tokenName, 0);
                }
            }
        }

        public void AddTokens(IEnumerable<CurrencyAmount> tokens, GameObject origin = null)
        {
            foreach (CurrencyAmount token in tokens)
            {
                AddTokens(token, origin);
            }
        }

        /// <summary>
        /// A currency that has no slot is dropped without any effect. Otherwise the amount is added
        /// as given, and the acquisition is reported before the collect sound plays.
        /// </summary>
        public void AddTokens(CurrencyAmount token, GameObject origin = null)
        {
            if (!Tokens.ContainsKey(token.Currency))
                return;

            Tokens[token.Currency] += token.Amount;
            Scene.CRM.ItemAcquired(token.Currency);

            // The sound plays only when the scene is not headless and a sound name is set.
            if (!Scene.Headless)
            {
                if (!string.IsNullOrEmpty(TokenCollectSFX))
                    VoxManager.PlaySound(TokenCollectSFX);
            }
        }

        /// <summary>
        /// The whole list is checked before anything is removed. If one entry is short, the method
        /// returns false and no count changes.
        /// </summary>
        public bool RemoveTokens(IEnumerable<CurrencyAmount> tokens)
        {
            if (!HasTokens(tokens))
                return false; 

            foreach (CurrencyAmount token in tokens)
            {
                RemoveTokens(token);
            }
            
            return true;
        }

        public bool RemoveTokens(CurrencyAmount token)
        {
            if (!HasTokens(token))
                return false;

            // The report depends on what remains. For example, 5 minus 2 leaves 3 and reports
            // ItemUsed, while 5 minus 5 leaves 0 and reports ItemEmpty. An amount of zero or less
            // reports nothing.
            Tokens[token.Currency] -= token.Amount;
            if (token.Amount > 0)
            {
                if (Tokens[token.Currency] > 0)
                {
                    Scene.CRM.ItemUsed(token.Currency);
                }
                else
                {
                    Scene.CRM.ItemEmpty(token.Currency);
                }
            }

            return true;
        }

        public void ResetTokens(CurrencyAmount token)
        {
            // This uses the dictionary indexer, so a currency without a slot throws
            // KeyNotFoundException.
            int inInventory = Tokens[token.Currency];
            // Moves the count to token.Amount. For a target of 3 and a count of 7, diff is -4 and
            // 4 are removed. For a target of 5 and a count of 2, 3 are added. When diff is 0, a
            // removal of 0 runs, which changes nothing and reports nothing.
            int diff = token.Amount - inInventory;

            if (diff > 0)
                AddTokens(new CurrencyAmount { Amount = diff, Currency = token.Currency });
            else
                RemoveTokens(new CurrencyAmount { Amount = GameMath.Abs(diff), Currency = token.Currency });
        }

        public bool HasTokens(IEnumerable<CurrencyAmount> tokens)
        {
            // Returns true for an empty list. Each entry is checked on its own against the current
            // count.
            return tokens.All(x => HasTokens(x));
        }

        public bool HasTokens(CurrencyAmount token)
        {
            // True when a slot exists and its count is at least the requested amount.
            return Tokens.ContainsKey(token.Currency) && !(Tokens[token.Currency] < token.Amount);
        }

        public int GetTokens(string name)
        {
            if (Tokens.ContainsKey(name))
                return Tokens[name];
            return 0;
        }

        // Warning: This assumes tokens are named by using a naming convention (Token_<buildingName>) !!!
        public string GetTokenNameFromTracking(string trackingName)
        {
            // Compares trackingName with the upper-cased PossibleTokens, so a match needs
            // trackingName already in upper case. On a match it returns the name in its
            // PossibleTokens casing. Otherwise it returns the input unchanged.
            var upperCaseNames = PossibleTokens.Select(x => x.ToUpper()).ToList();
            var index = upperCaseNames.IndexOf(trackingName);
            if (index != -1)
            {
                return PossibleTokens[index];
            }
            return trackingName;
        }

        // Warning: This assumes tokens are named by using a naming convention (Token_<whatever>) !!!
        public string GetTokenDescription(string tokenName)
        {
            //remove the Token_ prefix
            var assetName = tokenName.Substring(tokenName.IndexOf('_') + 1);
            // The text after the first underscore is used to pick a lookup. With no underscore,
            // IndexOf gives -1, so the whole string is used. Troop prefixes are tested first, then
            // card prefixes, then two fixed names, and any other name is treated as a building.
            if (assetName.StartsWith("Hero") || assetName.StartsWith("Unit") || assetName.StartsWith("Pet"))
            {
                var info = troopsType.GetTroopInfos(assetName);
                if (info != null)
                {
                    return LocalizationManager.ResolveStringId(info.NameLabel);
                }
            }
            else if (assetName.StartsWith("AtkCard") || assetName.StartsWith("DefCard"))
            {
                var info = cardManager.GetCardInfos(assetName);
                if (info != null)
                {
                    return LocalizationManager.ResolveStringId(info.CardSpellInfos.CardNameStr);
                }
            }
            else if (assetName == "Gate")
            {
                // The "Gate" token takes its display name from the construction named
                // "WallGate_Stone", not from a construction called "Gate".
                var gateStone = constructor.Constructions.FirstOrDefault(x => x.Name == "WallGate_Stone");
                if (gateStone != null)
                {
                    return LocalizationManager.ResolveStringId(gateStone.GetComponent<BuildingComponent>().DisplayNameId);
                }
            }
            else if (assetName == "Special05")
            {
                //special case
                return LocalizationManager.ResolveStringId("menu.Special05Name");
            }
            // It's a building! XD
            else
            {
                // As a fallback, the name is matched exactly against construction names. Any case
                // without a match ends in the empty string below.
                var constructableBuilding = constructor.Constructions.FirstOrDefault(x => x.Name == assetName);
                if (constructableBuilding != null)
                {
                    return LocalizationManager.ResolveStringId(constructableBuilding.GetComponent<BuildingComponent>().DisplayNameId);
                }
            }

            // Returned whenever the matching lookup finds nothing. The troop and card branches
            // also fall through to this line when their info is null.
            return "";
        }

        [RPC]
        public bool CheatGiveTokens(string tokenType, int amount)
        {
            // Nothing happens unless CheatCommand returns true for these arguments.
            if (!this.CheatCommand("CheatGiveTokens", tokenType, amount))
            {
                return false;
            }

            // This goes through AddTokens, so a token without a slot stays unchanged while the
            // method still returns true.
            AddTokens(new CurrencyAmount { Currency = tokenType, Amount = amount });
            return true;
        }

        [RPC]
        public bool CheatGiveAllTokens(int amountByType)
        {
            if (!this.CheatCommand("CheatGiveAllTokens", amountByType))
            {
                return false;
            }

            // Only names that already have a slot receive the amount. AddTokens skips
            // PossibleTokens entries that are not yet open.
            foreach(var currency in PossibleTokens)
            {
                AddTokens(new CurrencyAmount { Currency = currency, Amount = amountByType });
            }
            return true;
        }

        /// <summary>
        /// After an upgrade, army and building requirements may now be met. Card tokens depend only
        /// on card unlocks, so they are not rechecked here.
        /// </summary>
        private void AnyUpgradeConfirmed(object sender, BuildingUpgradeComponent.UpgradeConfirmedEventArgs args)
        {
            UpdateValidArmyTokens();
            UpdateValidBuildingTokens();
        }

        private void OnCardUnlock(object sender, string e)
        {
            UpdateValidCardTokens();
        }

        /// <summary>
        /// The event arguments are not read. The whole army pass is rerun instead.
        /// </summary>
        private void OnUnlockTroop(object sender, UnlockTroopArgs args)
        {
            UpdateValidArmyTokens();
        }

        private void OnPlayerLevelChanged(object sender, PlayerProfileComponent.LevelUpEventArgs e)
        {
            UpdateValidBuildingTokens();
        }

        /// <summary>
        /// A VIP level change can affect the VIP upgrade condition, so the army and building passes
        /// are rerun.
        /// </summary>
        private void OnVIPLevelChanged(object sender, VIPComponent.VIPLevelUpEventArgs e)
        {
            UpdateValidArmyTokens();
            UpdateValidBuildingTokens();
        }
    }

    /// <summary>
    /// Event data for the OnUnlockTroop event that TokenComponent subscribes to. Its handler here
    /// ignores both properties.
    /// </summary>
    public class UnlockTroopArgs : EventArgs
    {
        public string UnlockedTroopType { get; set; }
        public bool ShowUnlockPopup { get; set; }
    }
}
