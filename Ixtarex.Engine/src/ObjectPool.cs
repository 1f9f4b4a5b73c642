using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Usage statistics of an object pool since its last ResetUsage.
    /// </summary>
    public class ObjectPoolUsageInfo
    {
        /// <summary>
        /// Number of objects taken from the pool.
        /// </summary>
        public int TotalTakeCount { get; internal set; }

        /// <summary>
        /// Number of objects the pool had to create.
        /// </summary>
        public int TotalCreateCount { get; internal set; }

        /// <summary>
        /// Highest number of objects in use at the same time.
        /// </summary>
        public int PeakUsedCount { get; internal set; }

        /// <summary>
        /// Highest number of objects held by the pool (used and available) at the same time.
        /// </summary>
        public int PeakTotalCount { get; internal set; }

        /// <summary>
        /// Share of takes served by a recycled object rather than a new one: 1 when every take
        /// was recycled, 0 when every take created an object (or nothing was taken).
        /// </summary>
        public float RecyclingEfficiency
        {
            get
            {
                if (TotalTakeCount == 0)
                    return 0f;
                return Math.Max(0, TotalTakeCount - TotalCreateCount) / (float)TotalTakeCount;
            }
        }

        /// <summary>
        /// Share of the objects held that were needed at the busiest moment: 1 when the pool never
        /// held more objects than were in use at once.
        /// </summary>
        public float MemoryEfficiency
        {
            get
            {
                if (PeakTotalCount == 0)
                    return 1f;
                return PeakUsedCount / (float)PeakTotalCount;
            }
        }
    }

    /// <summary>
    /// Keeps created objects for reuse. TakeObject hands out an available object, or creates one;
    /// FreeObject makes a used object available again. MinSize objects are kept created in
    /// advance; with MaxSize at 0 or more, no more than MaxSize objects are kept available and the
    /// extra freed ones are destroyed. -1 means no limit.
    /// </summary>
    public class ObjectPool<T> : IDisposable
        where T : class
    {
        private readonly Func<T> create;
        private readonly Action<T> destroy;
        private readonly Stack<T> available = new Stack<T>();
        private readonly HashSet<T> used = new HashSet<T>();
        private int minSize;
        private int maxSize = -1;

        public ObjectPool(Func<T> create, Action<T> destroy)
        {
            if (create == null)
                throw new ArgumentNullException(nameof(create));
            this.create = create;
            this.destroy = destroy;
            UsageInfo = new ObjectPoolUsageInfo();
        }

        /// <summary>
        /// When set, Dispose also destroys the objects still in use; otherwise only the available
        /// ones are destroyed and the used ones are left to their owners.
        /// </summary>
        public bool AutoDispose { get; set; }

        public int MinSize
        {
            get { return minSize; }
            set
            {
                minSize = Math.Max(0, value);
                Preload();
            }
        }

        public int MaxSize
        {
            get { return maxSize; }
            set
            {
                maxSize = value;
                TrimAvailable(maxSize);
            }
        }

        public int UsedCount { get { return used.Count; } }

        /// <summary>
        /// The objects in use.
        /// </summary>
        public IEnumerable<T> AllObjects { get { return used; } }

        public ObjectPoolUsageInfo UsageInfo { get; private set; }

        public void ResetUsage()
        {
            UsageInfo = new ObjectPoolUsageInfo
            {
                PeakUsedCount = used.Count,
                PeakTotalCount = used.Count + available.Count,
            };
        }

        public T TakeObject()
        {
            T item = available.Count > 0 ? available.Pop() : CreateObject();
            used.Add(item);
            UsageInfo.TotalTakeCount++;
            UpdatePeaks();
            return item;
        }

        /// <summary>
        /// Makes a used object available again. Returns false when the object is not in use from
        /// this pool. When MaxSize objects are already available the object is destroyed instead.
        /// </summary>
        public bool FreeObject(T item)
        {
            if (item == null || !used.Remove(item))
                return false;

            if (maxSize >= 0 && available.Count >= maxSize)
                DestroyObject(item);
            else
                available.Push(item);
            return true;
        }

        /// <summary>
        /// Destroys the available objects beyond MinSize.
        /// </summary>
        public void Clean()
        {
            TrimAvailable(minSize);
        }

        /// <summary>
        /// Destroys every object, used or available, then creates MinSize objects again.
        /// </summary>
        public void Reset()
        {
            foreach (var item in used.ToList())
                DestroyObject(item);
            used.Clear();
            TrimAvailable(0);
            Preload();
        }

        public void Dispose()
        {
            if (AutoDispose)
            {
                foreach (var item in used.ToList())
                    DestroyObject(item);
            }
            used.Clear();
            TrimAvailable(0);
        }

        private void Preload()
        {
            while (used.Count + available.Count < minSize)
                available.Push(CreateObject());
            UpdatePeaks();
        }

        private void TrimAvailable(int keep)
        {
            if (keep < 0)
                return;
            while (available.Count > keep)
                DestroyObject(available.Pop());
        }

        private T CreateObject()
        {
            UsageInfo.TotalCreateCount++;
            return create();
        }

        private void DestroyObject(T item)
        {
            if (destroy != null)
                destroy(item);
        }

        private void UpdatePeaks()
        {
            UsageInfo.PeakUsedCount = Math.Max(UsageInfo.PeakUsedCount, used.Count);
            UsageInfo.PeakTotalCount = Math.Max(UsageInfo.PeakTotalCount, used.Count + available.Count);
        }
    }
}
