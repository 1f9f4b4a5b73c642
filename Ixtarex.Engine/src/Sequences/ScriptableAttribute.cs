using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Marks a type or a member that sequences may reach. SequenceReflection finds marked members by
    /// name, public or not, on the type and its bases; marking a class does not mark its members.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public class ScriptableAttribute : Attribute
    {
    }
}
