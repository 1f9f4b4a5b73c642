/*
 * Keeps a color overlay on each selected game object. Add asks the generator for an overlay only
 * when the object has a ColorOverlayHandlerComponent, Remove fades that overlay out, and
 * UpdateSelection diffs the tracked objects against a new selection. Objects without a handler are
 * still tracked with a null overlay, so Contains reports them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	public class SelectionOverlay
	{
        private Func<IColorOverlay> generator;        
        /// <summary>
        /// Maps each tracked object to its overlay, or to null when the object has no handler.
        /// </summary>
        private readonly Dictionary<GameObject, IColorOverlay> gameObjects = new Dictionary<GameObject, IColorOverlay>(8);

		/// <summary>
		/// May yield null entries for tracked objects that have no handler.
		/// </summary>
		public IEnumerable<IColorOverlay> Overlays { get { return gameObjects.Values; } }

        public SelectionOverlay(Func<IColorOverlay> overlayGenerator)
		{
            generator = overlayGenerator;
		}
        
        public void Add(GameObject go)
        {            
            // Adding an object twice is ignored, so the generator is not called again for it.
            if (!gameObjects.ContainsKey(go))
            {
                IColorOverlay overlay = null;
                ColorOverlayHandlerComponent handler = go.AllComponents.OfType<ColorOverlayHandlerComponent>().FirstOrDefault();
                if (handler != null)
                {
                    overlay = generator();
                    handler.AddOverlay(overlay);
                }
                gameObjects.Add(go, overlay);
            }
        }
		
        public void Remove(GameObject go)
        {
            IColorOverlay overlay;
            // An untracked object leaves overlay null, so removing it does nothing.
            gameObjects.TryGetValue(go, out overlay);
            if (overlay != null)
                overlay.FadeOut();

            gameObjects.Remove(go);
        }

        public bool Contains(GameObject go)
        {
            return gameObjects.ContainsKey(go);
        }

        public void Clear()
        {
            // Removes entries one at a time through Remove so each overlay fades out; the
            // dictionary cannot be changed while it is being enumerated.
            while (gameObjects.Count > 0)
                Remove(gameObjects.First().Key);
        }

        public void UpdateSelection(IEnumerable<GameObject> selectedObjects)
        {
            // Removals are collected first because the dictionary cannot change during its own
            // enumeration. selectedObjects is enumerated once per tracked entry and again for
            // additions, so a lazily computed sequence is evaluated several times.
            List<GameObject> toRemove = new List<GameObject>(4);            

            foreach (KeyValuePair<GameObject, IColorOverlay> kvp in gameObjects)            
                if (!selectedObjects.Contains(kvp.Key))                    
                    toRemove.Add(kvp.Key);


            foreach (GameObject go in toRemove)            
                Remove(go);

            foreach (GameObject go in selectedObjects)            
                if (!gameObjects.ContainsKey(go))                
                    Add(go);            
        }
	}
}
