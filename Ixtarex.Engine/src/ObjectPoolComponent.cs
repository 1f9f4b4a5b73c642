/*
 * Ties a game object to a scene-wide GameObjectPool for one template file. Setting TemplateName
 * loads the template, which in turn fetches the scene's pool for it; the pool is then parented
 * under this game object, marked Mandatory and given InitialSize and MaxSize. Changing the sizes
 * reapplies them to the current pool, or holds them until one exists. DisposePool releases the
 * pool, and either OnStop or Dispose calls it, depending on IsForPreloading.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Ixtarex.Util;
using JsonFx;

namespace Ixtarex.Engine
{
    public class ObjectPoolComponent : Component, IDisposable
    {
        private GameObjectPool pool;
        private int minSize;
        private int maxSize;
        private string templateName;
        private BaseTemplate template;

        public ObjectPoolComponent()
        {
            // DisposePool puts MaxSize back to this same -1 when it releases a pool.
            maxSize = -1;
            minSize = 0;
            IsForPreloading = false;
        }

        [FileName("All", "*.*")]
        public string TemplateName
        {
            get
            {
                return templateName;
            }
            set
            {
                if (templateName != value)
                {
                    templateName = value;
                    // The inequality check above keeps a reassignment of the same name from
                    // reloading the template file.
                    OnTemplateNameChanged();
                }
            }
        }

        public bool IsForPreloading { get; set; }

        public int InitialSize
        {
            get
            {
                return minSize;
            }
            set
            {
                if (minSize != value)
                {
                    minSize = value;
                    OnPoolChanged();
                }
            }
        }

        public int MaxSize
        {
            get
            {
                return maxSize;
            }
            set
            {
                if (maxSize != value)
                {
                    maxSize = value;
                    OnPoolChanged();
                }
            }
        }

        protected virtual void OnTemplateNameChanged()
        {
            var oldTemplate = template;
            template = null;

            // A name that is empty or names no existing stream leaves template null; if a template
            // was loaded before, its pool is then released.
            if (!String.IsNullOrEmpty(templateName) && TalrolinStream.Exists(templateName))
            {
                template = BaseTemplate.FromFile(templateName, null);
            }

            // Compared by reference, so OnTemplateChanged runs whenever the loaded object differs
            // from the previous one.
            if (template != oldTemplate)
            {
                OnTemplateChanged();
            }
        }

        protected virtual void OnTemplateChanged()
        {
            var oldPool = pool;
            pool = null;

            // Without a scene no pool is fetched, so a template set before the game object joins a
            // scene leaves pool null.
            if (template != null && this.GameObject.Scene != null)
            {
                ObjectPoolComponent dontCare = this.GameObject.Scene.Root.AllComponents.OfType<ObjectPoolComponent>().FirstOrDefault(
                    c => c != this && c.Template != null && c.Template == template);

                pool = this.GameObject.Scene.GetGameObjectPool(template);
            }

            if (oldPool != pool)
            {
                if (oldPool != null)
                {
                    // The old pool is only detached and made non-mandatory; its size limits are
                    // left as they were.
                    oldPool.Parent = null;
                    oldPool.Mandatory = false;
                }
                OnPoolChanged();
            }
        }

        protected virtual void OnPoolChanged()
        {
            // Also called from the size setters; while pool is null the values just wait in the
            // fields until a pool is bound.
            if (pool != null)
            {
                pool.Parent = this.GameObject;
                pool.Mandatory = true;
                pool.MaxSize = maxSize;
                pool.MinSize = minSize;
            }
        }

        [InfoText]
        [Browsable(true)]
        public string Usage
        {
            get
            {
                if (pool == null)
                {
                    return "Pool not created.";
                }
                else
                {
                    // Efficiencies are ratios scaled to percent with one decimal, e.g. 0.875 shows
                    // as 87.5%.
                    var info = String.Format("Recycling efficiency = {0:0.0}%\r\n" +
                        "Memory efficiency = {1:0.0}%\r\n" +
                        "Total takes = {2}\r\n" +
                        "Total creates = {3}",
                        pool.UsageInfo.RecyclingEfficiency * 100.0f,
                        pool.UsageInfo.MemoryEfficiency * 100.0f,
                        pool.UsageInfo.TotalTakeCount,
                        pool.UsageInfo.TotalCreateCount);
                    return info;
                }
            }
        }

        [Browsable(false)]
        public BaseTemplate Template
        {
            get
            {
                return template;
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            // Preloading pools are released when the component stops; others are kept until
            // Dispose.
            if(IsForPreloading)
            {
                DisposePool();
            }
        }

        public void DisposePool()
        {
            if(pool != null)
            {
                pool.Parent = null;
                pool.Mandatory = false;
                // Limits go back to the constructor defaults, 0 and -1.
                pool.MinSize = 0;
                pool.MaxSize = -1;
                pool = null;
            }
        }

        public void Dispose()
        {
            if(!IsForPreloading)
            {
                DisposePool ();
            }
        }
    }
}
