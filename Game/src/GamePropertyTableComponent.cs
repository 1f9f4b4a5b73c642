/*
 * Loads design properties from the spreadsheet at DatabasePath and copies the first table row onto
 * this component when it starts and whenever the table is refreshed. A missing or empty table
 * leaves the properties unchanged.
 */
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Utils/Game Property Table", false)]
    class GamePropertyTableComponent : PropertyTableComponent
    {
        public GamePropertyTableComponent()
        {
            DatabasePath = "Design/Siege_Data.xls";
        }

        public override void OnStart()
        {
            base.OnStart();

            if (table != null && table.Rows != null)
                if(table.Rows.Length > 0)
                    ApplyPropertiesFromRow(table.Rows[0]);
        }

        protected override void OnTableRefreshed()
        {
            if (table != null && table.Rows != null)
                if (table.Rows.Length > 0)
                    ApplyPropertiesFromRow(table.Rows[0]);
        }
    }
}
