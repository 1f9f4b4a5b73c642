using System;

namespace Ixtarex.Engine
{
  /// <summary>
  /// Instantiate component only in Editor mode
  /// </summary>
  public class EditorOnlyAttribute : Attribute
  {
  }
}
