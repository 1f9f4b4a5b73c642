using System.Linq;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public static class EvenMoreType
    {
        /// <summary>
        /// Search the target type for a valid PropertySetter under this name.
        /// </summary>
        public static BasePropertySetter GetPropertySetter(this System.Type type, string name)
        {
            // A dedicated setter wins; the first one whose name matches exactly, case-sensitively,
            // is used.
            BasePropertySetter tag = Template.GetValidSetters(type).FirstOrDefault(x => x.Name == name);
            // With no dedicated setter, wrap the plain property; null if neither exists.
            if (tag == null)
            {
                var prop = type.GetBaseProperty(name);
                if (prop != null)
                    tag = new PropertySetter(prop);
            }
            return tag;
        }
    }
}
