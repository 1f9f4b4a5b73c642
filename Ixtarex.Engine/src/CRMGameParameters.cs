/*
 * Applies a block of game parameters, tagged with an etag, to the ad flags of the instance and to
 * one table-override changer that every instance shares through a static field. An unchanged etag
 * makes the call do nothing. Otherwise the flags are read with false as their default, the
 * overrides are rebuilt, and the change event is raised.
 */
namespace Ixtarex.Engine
{
	public class CRMGameParameters
	{
		private static string databasePath = "Design/Siege_Data.xls";
		private static CRMDatabaseChanger databaseChanger = new CRMDatabaseChanger(databasePath);
		public static CRMDatabaseChanger DatabaseChanger 
        {
            get 
            {
                return databaseChanger;
            }
        }
		private string etag;
		public bool AdsActive { get; private set; }
		public bool AdsDisabledForPAU { get; private set; }

		public CRMGameParameters() {
			etag = "";          
			AdsActive = false;
            
		}

		internal void SetGameParameters(JsonValue crmGameParams, string newEtag)
		{
			// The etag starts empty, so a first call with an empty etag is skipped.
			if(newEtag != etag)
			{
				etag = newEtag;

				JsonValue jsonOverrideTables = crmGameParams["_OverrideTables"];

                if (crmGameParams.TryGetValue<bool>(out bool adsActive, "_AdsActive"))
				{
					AdsActive = adsActive;
				}
				else {
					AdsActive = false;
				}

                if (crmGameParams.TryGetValue<bool>(out bool adsDisabledForPAU, "_AdsDisabledForPAU"))
				{
					AdsDisabledForPAU = adsDisabledForPAU;
				}
				else {
					AdsDisabledForPAU = false;
				}
				databaseChanger.Clear ();

				if(!jsonOverrideTables.IsNull()) 
				{
					if(!databaseChanger.Parse(jsonOverrideTables))
					{
						databaseChanger.Clear();
					}
				}
                
				// This is raised even when no tables parsed, so listeners also see overrides being
				// removed.
				databaseChanger.TriggerDataBaseChange();

			}
		}
		
		
	}
}
