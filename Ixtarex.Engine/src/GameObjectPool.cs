using System;
using System.Linq;

namespace Ixtarex.Engine
{
    public class GameObjectPool : IDisposable
    {
        public GameObjectPool(Scene scene, BaseTemplate template)
        {
            Scene = scene;
            Parent = null;
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }
            this.template = template;
            // -1 means no upper limit. Objects are created only on demand until MinSize is raised.
            this.maxSize = -1;
            this.minSize = 0;
            this.mandatory = false;
            this.pool = new ObjectPool<GameObject>(CreateGameObject, DestroyGameObject)
            {
                AutoDispose = false,
                MinSize = 0,
                MaxSize = -1,
            };
        }
        
        /// <summary>
        /// Enables or disable the mandatory flag of this pool.
        /// Mandatory means that the pool can't have a size limitation.
        /// </summary>
        public bool Mandatory
        {
            get { return mandatory; }
            set
            {
                if (mandatory != value)
                {
                    mandatory = value;
                    // Turning mandatory off resets the limits to unlimited and no preloading.
                    // Turning it on does not change the limits.
                    if (!mandatory)
                    {
                        // if this pool isn't mandatory anymore, we can reset its constraints
                        MaxSize = -1;
                        MinSize = 0;
                    }
                }
            }
        }
        private bool mandatory;

        /// <summary>
        /// Template instantiated by the pool.
        /// </summary>
        public BaseTemplate Template
        {
            get { return template; }
        }
        private BaseTemplate template;

        /// <summary>
        /// Minimum size of the pool.
        /// </summary>
        public int MinSize
        {
            get { return minSize; }
            set
            {
                if (minSize != value)
                {
                    minSize = value;
                    // Raising the minimum makes the underlying pool create objects to reach it.
                    // That is done through CreateGameObject, so it needs a live scene.
                    Preload();
                }
            }
        }
        private int minSize;

        /// <summary>
        /// Maximum size of the pool.
        /// </summary>
        public int MaxSize
        {
            get { return maxSize; }
            set
            {
                maxSize = value;
                pool.MaxSize = maxSize;
            }
        }
        private int maxSize;

        /// <summary>
        /// How many items are currently used.
        /// </summary>
        public int UsedCount
        {
            get { return pool.UsedCount; }
        }

        public void ResetUsage()
        {
            pool.ResetUsage();
        }

        #region Memory management

        private bool preLoading = false;

        /// <summary>
        /// Instantiates a new template and puts it in the pool of available objects
        /// </summary>
        private void Preload()
        {
            pool.MinSize = minSize;
        }

        /// <summary>
        /// Destroys the game object and pool reset
        /// </summary>
        private void Reset()
        {
            pool.Reset();
        }

        /// <summary>
        /// Clean pool
        /// </summary>
        public void Clean()
        {
            pool.Clean();
        }

        private GameObject CreateGameObject()
        {
            // ForceUnpooled keeps CreateObject from drawing on this pool again. Objects start
            // disabled until they are spawned.
            var result = Scene.CreateObject(Template, null, null, null,
                CreateOptions.Disabled | CreateOptions.ForceUnpooled);
            result.SetFlag(GameObject.FlagsType.Pooled, true);
            return result;
        }

        private void DestroyGameObject(GameObject gameObject)
        {

            // An object may already have been destroyed elsewhere. The Pooled flag is cleared
            // first so that Destroy really destroys it and does not return it to a pool.
            if (!gameObject.IsDisposed())
            {
                gameObject.SetFlag(GameObject.FlagsType.Pooled, false);
                gameObject.Destroy();
            }
        }

        #endregion

        #region Object management

        /// <summary>
        /// Retrieve the first available instance and moves it from the available objects to the used ones
        /// </summary>
        /// <returns> an available gameobject </returns>
        public GameObject Spawn(Vector3 position = default(Vector3))
        {
            return Spawn(position, null);
        }

        /// <summary>
        /// Retrieve the first available instance and moves it from the available objects to the used ones
        /// </summary>
        /// <returns> an available gameobject </returns>
        public GameObject Spawn(Vector3 position, Quaternion? rotation)
        {
            // retrieve the object from the pool
            GameObject result = pool.TakeObject();
            // restore the position
            result.WorldPosition = position;

            // restore the orientation if needed
            if (rotation != null)
            {
                // Only the local rotation is set, while the position is in world space. A spawned
                // object normally has no parent, because UnspawnObject clears it.
                result.LocalRotation = rotation.Value;
            }

            return result;
        }

        private bool UnspawnObject(GameObject gameObject)
        {
            // prevent the object from beeing kept if it's not needed
            gameObject.Enabled = false;
            // The object is detached so that destroying its former parent does not destroy a
            // pooled object.
            gameObject.Parent = null;
            return pool.FreeObject(gameObject);
        }

        /// <summary>
        /// Used gameobjects are returned to the available list 
        /// </summary>
        public void UnspawnAll()
        {
            // Iterates over a copy because FreeObject changes the pool's collections.
            foreach (var obj in pool.AllObjects.ToList())
            {
                UnspawnObject(obj);
            }
        }

        /// <summary>
        /// Dispose the pool
        /// </summary>
        public void Dispose()
        {
            pool.Dispose();
        }
        
        internal static bool Unspawn(GameObject gameObject)
        {
            if (gameObject.Template != null)
            {
                // Returns false when the object has no template or its scene has no pool for that
                // template. The caller must then destroy the object itself.
                GameObjectPool pool = gameObject.Scene.GetGameObjectPool(gameObject.Template);
                if (pool != null)
                {
                    return pool.UnspawnObject(gameObject);
                }
            }
            return false;
        }

        #endregion

        #region Diagnostics

        /// <summary>
        /// Returns some logging information about the pool
        /// </summary>
        public ObjectPoolUsageInfo UsageInfo
        {
            get
            {
                return pool.UsageInfo;
            }
        }
        #endregion
        
        /// <summary>
        /// Gets or sets the parent of the spawned pool.
        /// </summary>
        public GameObject Parent { get; set; }

        /// <summary>
        /// Gets the scene in which the pool is.
        /// </summary>
        public Scene Scene { get; private set; }

        /// <summary>
        /// Actual pool of objects.
        /// </summary>
        ObjectPool<GameObject> pool;

    }
}
