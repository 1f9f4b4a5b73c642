/*
 * On start, spawns each non-null template in TemplatesToSpawn once at the owning object's world
 * position, through that object's AddGameObject. A null list spawns nothing.
 */
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Utils/Spawn/Spawn On Start")]
    public class SpawnOnStart : Component
    {
        List<Template> templatesToSpawn;

		#region Properties

        public List<Template> TemplatesToSpawn
		{
            get { return templatesToSpawn; }
            set { templatesToSpawn = value; }
		}

		#endregion

		#region Methods

        public override void OnStart()
        {
            if (TemplatesToSpawn != null)
            {
                foreach (Template template in TemplatesToSpawn)
                {
                    if(template != null)
                        GameObject.AddGameObject(template, GameObject.WorldPosition);
                }
            }
        }

		#endregion
    }
}
