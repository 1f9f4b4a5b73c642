/*
 * Reads a setting from XML that may hold it either as element text or in a value attribute.
 */
using System;
using System.Xml.Linq;

namespace Ixtarex.Engine
{
    public static class XElementExtension
    {
        public static string GetValue(this XElement e)
        {
            if (e.Value != null && e.Value != "")
            {
                return e.Value;
            }
            else
            {
                var attr = e.Attribute("value");
                if (attr == null)
                {
                    // When there is neither text nor a value attribute, the result is an empty
                    // string, never null.
                    return "";
                }
                return attr.Value;

            }
        }
    }
}
