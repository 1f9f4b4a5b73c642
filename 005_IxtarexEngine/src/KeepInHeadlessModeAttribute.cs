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
    /// Set only by the constructor, so every use states its choice explicitly.
    /// </summary>
    public bool Keep { get; private set; }

    public KeepInHeadlessModeAttribute(bool keep)
    {
      Keep = keep;
    }
  }
}
