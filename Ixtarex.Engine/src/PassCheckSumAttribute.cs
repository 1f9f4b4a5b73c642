using System;
namespace Ixtarex.Engine
{
  /// <summary>
  /// This attribute suggest that this class or property should  be added to checksums
  /// </summary>
  public class PassCheckSumAttribute : Attribute
  {
    /// <summary>
    /// Carries no data; only its presence on a class or property matters.
    /// </summary>
    public PassCheckSumAttribute()
    {
    }
  }
}
