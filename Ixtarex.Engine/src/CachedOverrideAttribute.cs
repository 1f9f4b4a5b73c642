using System;

namespace Ixtarex.Engine
{
  /// <summary>
  /// This method is interface override for isntance methods and should be added to cached method arrays
  /// </summary>
  public class CachedOverrideAttribute : Attribute
  {
    /// <summary>
    /// Marker only. InterfaceTable looks for it on methods, including through inheritance.
    /// </summary>
    public CachedOverrideAttribute()
    {
    }
  }
}
