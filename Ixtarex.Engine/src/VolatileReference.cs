/*
 * Keeps a holder pointing at the newest object in a chain of replacements: each holder subscribes
 * to its target's ReferenceChanged event and, when it fires, moves to the event's NewValue and
 * subscribes there instead.
 */
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public static class VolatileReference
    {
        public static VolatileReference<T> Create<T>(T reference)
            where T : class, IVolatileObject<T>
        {
            return new VolatileReference<T>(reference);
        }

        public static void ChangeReference<T>(T oldReference, T newReference)
            where T : class, IVolatileObject<T>
        {
            // The holder updates only if OnReferenceChanged leads the old object to raise
            // ReferenceChanged with newReference.
            oldReference.OnReferenceChanged(newReference);
        }
    }

    public class VolatileReference<T>
        where T : class, IVolatileObject<T>
    {
        private T reference = default(T);

        public VolatileReference(T reference)
        {
            this.reference = reference;
            // A null target is never subscribed to, so a holder created with null stays null.
            if (reference != null)
            {
                reference.ReferenceChanged += reference_ReferenceChanged;
            }
        }

        private void reference_ReferenceChanged(object sender, ValueChangedEventArgs<T> e)
        {
            if (reference != null)
            {
                // Unsubscribing first stops the old object's later events from moving this holder.
                reference.ReferenceChanged -= reference_ReferenceChanged;
            }
            reference = e.NewValue;
            if (reference != null)
            {
                reference.ReferenceChanged += reference_ReferenceChanged;
            }
        }

        public T Reference
        {
            get { return reference; }
        }
    }
}
