using System;
using System.Linq;

namespace Ixtarex.Engine
{
  /// <summary>
  /// Components with this attribute will not be removed from the scene when running the server in headless mode
  /// default is false, please enable it only if you really need to keep it
  /// </summary>
  public class KeepInHeadlessModeAttribute : Attribute
  {
    /// <summary>
    /// Set only by the constructor; the attribute written without an argument keeps the component.
    /// </summary>
    public bool Keep { get; private set; }

    public KeepInHeadlessModeAttribute(bool value = true)
    {
      Keep = value;
    }
  }
}
