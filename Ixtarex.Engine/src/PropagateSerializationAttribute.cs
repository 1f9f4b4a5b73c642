/*
 * Attribute that stores one property name, given to its constructor and read-only from outside
 * afterwards.
 */
using System;

namespace Ixtarex.Engine
{
    public class PropagateSerializationAttribute : Attribute
    {
        public PropagateSerializationAttribute(string name)
            : base()
        {
            PropertyName = name;
        }
        public string PropertyName
        {
            get;
            // Only the constructor assigns this, so the name cannot change after the attribute is
            // built.
            private set;
        }
    }
}
