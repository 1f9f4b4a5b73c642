/*
 * Marks a component type with a combined category-and-name string and a Hidden flag, which
 * defaults to false.
 */
using System;

namespace Ixtarex.Engine
{
  public class ComponentAttribute : Attribute
  {
    public string CategoryAndName { get; private set; }
    public bool Hidden { get; private set; }
    public string DefaultIcon { get; private set; }

    public ComponentAttribute(string categoryAndName, bool hidden = false)
    {
      CategoryAndName = categoryAndName;
      Hidden = hidden;
    }
  }
}
