/*
 * Tracks a timed daily gem reward: a GemsPerDayItem holds the day count, the per-day amount and
 * the start date, and the component measures progress against LastDateChecked, the date gems were
 * last paid out. AddGemsPerDayItem pays the first day at once and starts the item. Each constant
 * update in the Build phase computes the days elapsed since LastDateChecked and parks the owed
 * gems in m_numGemsProcessing, which are paid only when the HUD calls NativeOnClaimsGems. OnStart
 * exposes the counters and the claim action to the HUD by name, and OnStop removes them.
 */
using System;
using Ixtarex.Engine;
using Ixtarex.Sequences;
namespace Game
{
    [Component("Game Specific/Meta/Gems Per Day")]
    [Scriptable]
    [KeepInHeadlessMode(true)]
    class GemsPerDayComponent : Component
    {
        /// <summary>
        /// Counts use TimeSpan.Days, the whole days of the gap from startDate, truncated.
        /// </summary>
        public class GemsPerDayItem
        {
            public int numDays {get; set;}
            public int numGemsPerDay { get; private set; }
            public DateTime startDate { get; private set; }
            public GemsPerDayItem()
            {
                numGemsPerDay = 0;
                numDays = 0;
                startDate = DateTime.MinValue;
            }
            public GemsPerDayItem(int numDays, int numGemsPerDay, DateTime startedDate)
            {
                this.numGemsPerDay = numGemsPerDay;
                this.numDays = numDays;
                this.startDate = startedDate;
            }

            /// <summary>
            /// An item with zero days or zero gems per day, such as the default one, is never
            /// valid.
            /// </summary>
            public bool IsValid(DateTime dateTime)
            {            
                if (GetRemaingGemsCount(dateTime) < 1)
                    return false;
                return true;
            }

            public int GetRemaingGemsCount(DateTime dateTime)
            {
                int remaingDays = GetRemainingDaysCount(dateTime);
                return numGemsPerDay * remaingDays;
            }
            public int GetRemainingDaysCount(DateTime dateTime)
            {
                TimeSpan timeSpan = dateTime - startDate;
                // The start day counts as already used, hence the -1: with numDays 7 started on
                // day D, the result is 6 on day D, 3 on D+3 and 0 from D+6 on.
                int remaingDays = numDays - timeSpan.Days -1;
                return remaingDays > 0 ? remaingDays : 0;
            }
            /// <summary>
            /// The numDays parameter hides the property here. The requested days are capped at the
            /// remaining ones: with 6 days left at 10 gems, asking for 3 gives 30 and asking for 9
            /// gives 60.
            /// </summary>
            public int GetGemsToGiveCount(DateTime dateTime, int numDays)
            {
                int remaingDays = GetRemainingDaysCount(dateTime);
                if (numDays > remaingDays)
                {
                    return remaingDays * numGemsPerDay;
                }
                return numDays * numGemsPerDay;
            }
        }
        /// <summary>
        /// Date of the last payout. Every count below is measured from it rather than from today,
        /// so progress only advances when gems are paid.
        /// </summary>
        public DateTime LastDateChecked
        {
            get;
            set;
        }
        public GemsPerDayItem CurrentGemsPerDayItem
        {
            get;
            set;
        }

        HUDComponent m_hud;
        /// <summary>
        /// Gems owed but not yet claimed. Each Build-phase update overwrites it with the full
        /// amount owed since LastDateChecked rather than adding to it.
        /// </summary>
        int m_numGemsProcessing;

        public GemsPerDayComponent()
        {
            // MaxValue keeps today minus LastDateChecked negative, so no gems are owed before the
            // first payout sets a real date.
            LastDateChecked = DateTime.MaxValue;
            CurrentGemsPerDayItem = new GemsPerDayItem();
            m_numGemsProcessing = 0;
        }
        public override void OnStart()
        {
            base.OnStart();
            m_numGemsProcessing = 0;
            // When the HUD is missing, no native overrides are installed, and OnStop skips their
            // removal too.
            m_hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (m_hud != null)
            {
                m_hud.OverrideNativeFunction("NativeGetRemainingDaysCount", new Func<int>(NativeGetRemainingDaysCount));
                m_hud.OverrideNativeFunction("NativeGetRemainingGemsCount", new Func<int>(NativeGetRemainingGemsCount));
                m_hud.OverrideNativeFunction("NativeExtractInfosFromItemName", new Func<string, object>(NativeExtractInfosFromItemName));
                m_hud.OverrideNativeFunction("NativeGetGivenGemsCount", new Func<int>(NativeGetGivenGemsCount));
                m_hud.OverrideNativeFunction("NativeGetPassedDaysCount", new Func<int>(NativeGetPassedDaysCount));
                m_hud.OverrideNativeFunction("NativeOnClaimsGems", new Action(NativeOnClaimsGems));
                m_hud.OverrideNativeFunction("NativeIsGemsPerDayActive", new Func<bool>(NativeIsGemsPerDayActive));
            }
        }
        public override void OnStop()
        {
            base.OnStop();
            if (m_hud != null)
            {
                // Removes exactly the names registered in OnStart, so a name added there needs a
                // matching removal here.
                m_hud.RemoveNativeFunctionOverride("NativeGetRemainingDaysCount");
                m_hud.RemoveNativeFunctionOverride("NativeGetRemainingGemsCount");
                m_hud.RemoveNativeFunctionOverride("NativeExtractInfosFromItemName");
                m_hud.RemoveNativeFunctionOverride("NativeGetGivenGemsCount");
                m_hud.RemoveNativeFunctionOverride("NativeGetPassedDaysCount");
                m_hud.RemoveNativeFunctionOverride("NativeOnClaimsGems");
                m_hud.RemoveNativeFunctionOverride("NativeIsGemsPerDayActive");
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            // IsActive reads LastDateChecked, so an item stays active until claims consume its
            // days, even after the calendar has passed its end.
            if (IsActive() && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                int numGemsToGive = GetNewGemsToGiveCount();
                if(numGemsToGive > 0)
                {
                    TryGiveGemsToPlayer(numGemsToGive);
                }                
            }
        }

        public int GetRemainingDaysCount()
        {
            return CurrentGemsPerDayItem.GetRemainingDaysCount(LastDateChecked);
        }
        public int GetPassedDaysCount()
        {
            // With 7 days started today, 6 remain, so 1 day counts as passed: the day paid at the
            // start.
            int passedDaysCount = CurrentGemsPerDayItem.numDays - CurrentGemsPerDayItem.GetRemainingDaysCount(LastDateChecked);
            return passedDaysCount;
        }
        public int GetRemainingGemsCount()
        {
            return CurrentGemsPerDayItem.GetRemaingGemsCount(LastDateChecked);
        }
        public int GetGivenGemsCount()
        {
            // Total promised minus the gems still to come: 7 days at 10 gems with 6 days left
            // gives 70 - 60 = 10.
            int givenGemsCount = CurrentGemsPerDayItem.numDays * CurrentGemsPerDayItem.numGemsPerDay - CurrentGemsPerDayItem.GetRemaingGemsCount(LastDateChecked);
            return givenGemsCount;
        }
        /// <summary>
        /// Parses names like GemsPerDay_d007_g010 into 7 days and 10 gems per day. The day and gem
        /// parts need at least four characters, so d7 is rejected, and parts after the third are
        /// ignored. Both outputs are 0 whenever false is returned.
        /// </summary>
        public static bool ExtractInfosFromItemName(string itemName, out int numDays, out int numGemsPerDay)
        {
            string[] splittedItemName = itemName.Split('_');
            numDays = 0;
            numGemsPerDay = 0;
            if (splittedItemName.Length < 3 || splittedItemName[0] != "GemsPerDay" || 
                splittedItemName[1].Length < 4 || splittedItemName[1].StartsWith("d") == false || 
                splittedItemName[2].Length < 4 || splittedItemName[2].StartsWith("g") == false)
                return false;
            
            string numDaysAsString = splittedItemName[1].Substring(1);
            string numGemsAsString = splittedItemName[2].Substring(1);
            if(int.TryParse(numDaysAsString,out numDays) == false || int.TryParse(numGemsAsString, out numGemsPerDay) == false)
            {
                numDays = 0;
                numGemsPerDay = 0;
                return false;
            }
            return true;
        }
        public bool IsActive()
        {
            return CurrentGemsPerDayItem.IsValid(LastDateChecked);
        }
        public bool AddGemsPerDayItem(int numDays, int numGemsPerDay)
        {
            // A running item blocks a new one.
            if(numGemsPerDay == 0 || numDays == 0 || IsActive())
            {
                return false;
            }
            // Pays the first day immediately, which also sets LastDateChecked to today, the same
            // date the new item starts from.
            GiveGemsToPlayer(numGemsPerDay);
            if(numDays > 0)
            {
                CurrentGemsPerDayItem = new GemsPerDayItem(numDays, numGemsPerDay, Scene.Commander.TimeStamp.Date);
            }
            return true;
        }

        int GetNewGemsToGiveCount()
        {
            // With LastDateChecked on day D and today D+3, 3 days are owed; at 10 gems a day with
            // 6 days left at D, that gives 30.
            TimeSpan timeSpanDiff = Scene.Commander.TimeStamp.Date - LastDateChecked;
            int newGemsToGiveCount = 0;
            if(timeSpanDiff.Days > 0)
            {
                newGemsToGiveCount = CurrentGemsPerDayItem.GetGemsToGiveCount(LastDateChecked, timeSpanDiff.Days);
            }
            return newGemsToGiveCount;
        }
        void TryGiveGemsToPlayer(int gemsCount)
        {
            m_numGemsProcessing = gemsCount;            
        }
        void GiveGemsToPlayer(int numGems)
        {
            
            GameObject player = Scene.GetPlayer(false);            
            PlayerProfileComponent playerProfileComponent = player.GetComponent<PlayerProfileComponent>();
            playerProfileComponent.AddGems(numGems,GameObject);
            // Advancing LastDateChecked here is what consumes days: every payout, including the
            // claim path, resets the window to today.
            LastDateChecked = Scene.Commander.TimeStamp.Date;
        }
        void OnClaimsGems()
        {
            GiveGemsToPlayer(m_numGemsProcessing);
            m_numGemsProcessing = 0;
            // After a claim on D+3 for a 7-day item, 3 days remain. Once none remain, the item is
            // replaced by the inactive default, which zeroes the HUD counters and lets
            // AddGemsPerDayItem accept a new item.
            if(1 > CurrentGemsPerDayItem.GetRemainingDaysCount(LastDateChecked))            
            {
                CurrentGemsPerDayItem = new GemsPerDayItem();
            }
        }
        public int NativeGetRemainingDaysCount()
        {
            return GetRemainingDaysCount();
        }
        public int NativeGetPassedDaysCount()
        {
            return GetPassedDaysCount();
        }
        public int NativeGetRemainingGemsCount()
        {
            return GetRemainingGemsCount();
        }
        public int NativeGetGivenGemsCount()
        {
            return GetGivenGemsCount();
        }
        public void NativeOnClaimsGems()
        {
            OnClaimsGems();
        }
        public bool NativeIsGemsPerDayActive()
        {
            return IsActive();
        }
        public object NativeExtractInfosFromItemName(string itemName)
        {
            int numDays,numGemsPerDay;
            bool result = ExtractInfosFromItemName(itemName, out numDays, out numGemsPerDay);
            // The HUD receives an anonymous object with both values, which are 0 when the name
            // does not parse.
            return new
            {
                numDays = numDays,
                numGemsPerDay = numGemsPerDay
            };
        }
    }
}
