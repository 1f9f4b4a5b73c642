/*
 * Lets callers ask whether a game feature is under maintenance. It does this by looking for an
 * in-progress maintenance event whose AppliesTo list names that feature. Initialize fills
 * AppliesTo from the "applies_to" array, and both static checks go through the private lookup.
 * CheckForMaintenance also clears the HUD and shows a maintenance popup built from the matching
 * event's title and description.
 */
namespace Game
{
    using System.Linq;
    using Ixtarex.Engine;
    using System.Collections.Generic;

    public class MaintenanceEvent : TimeLimitedEvent
    {
        public static readonly string TemplateType = "MAINTENANCE";

        public enum Maintenancable
        {
            Vanguard,
            PVP,
            Tavern,
            TLEHUB,
            GuildRaid,
            RuneTemple,
            IAPShop
        };

        public override string GetTemplateType()
        {
            return TemplateType;
        }

        public override bool IsPlayable()
        {
            return false;
        }

        public List<string> AppliesTo
        {
            get; set;
        }

        /// <summary>
        /// Returns true whenever a matching event exists, even when there is no gameplay or HUD to
        /// show the popup on. Callers therefore get the maintenance answer regardless of whether
        /// anything was displayed.
        /// </summary>
        public static bool CheckForMaintenance(Scene scene, Maintenancable feature)
        {
            var maintenanceEvent = GetMaintenanceEvent(scene, feature.ToString());
            if (maintenanceEvent != null)
            {
                var gameplay = scene.GetGameplay();
                if (gameplay != null)
                {
                    HUDComponent hud = gameplay.GetComponent<HUDComponent>();
                    if (hud != null)
                    {
                        hud.DispatchEvent("POP_ALL", null);
                        hud.DispatchEvent("SHOW_COMING_SOON_POPUP", new Dictionary<string, object>()
                        {
                            { "title", "menu.Error_MaintenanceTitle" },
                            { "img", "Menus/textures/SD/ShieldXSwords.png" },
                            { "name", maintenanceEvent.Title },
                            { "desc", maintenanceEvent.Description }
                        });
                    }
                }

                return true;
            }
            return false;
        }

        public static bool IsInMaintenance(Scene scene, Maintenancable feature)
        {
            return GetMaintenanceEvent(scene, feature.ToString()) != null;
        }

        private static MaintenanceEvent GetMaintenanceEvent(Scene scene, string feature)
        {
            var maintenanceInProgress = scene.TimeLimitedEvents.GetInProgressEvents<MaintenanceEvent>();

            // The feature is the enum member's name, compared ignoring case under the current
            // culture, so Maintenancable.PVP matches an entry "pvp". When several events match,
            // the first one returned by GetInProgressEvents wins.
            return (from x in maintenanceInProgress
                    where x.AppliesTo.Any(inMaintenance => string.Equals(feature, inMaintenance, System.StringComparison.CurrentCultureIgnoreCase))
                    select x).FirstOrDefault();
        }

        public override bool Initialize(JsonValue data, Scene scene)
        {
            bool ret = base.Initialize(data, scene);

            var appliesTo = data.GetValue("applies_to");
            // A missing "applies_to" leaves an empty list rather than null, so the event then
            // matches no feature at all.
            if (appliesTo != null)
            {
                AppliesTo = new List<string>(from x in appliesTo select x.AsString());
            }
            else
            {
                AppliesTo = new List<string>();
            }

            return ret;
        }
    }
}
