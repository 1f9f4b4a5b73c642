using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Used to mark a property for the Template not to serialize it
    /// </summary>
    public class DoNotSerializeAttribute : Attribute
    {
        /// <summary>
        /// Takes no arguments; the marker's presence alone excludes the property.
        /// </summary>
        public DoNotSerializeAttribute()
            : base()
        {

        }
    }
}
