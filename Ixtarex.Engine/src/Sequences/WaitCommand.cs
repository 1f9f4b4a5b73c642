namespace Ixtarex
{
    /// <summary>
    /// A wait that a script yields. The game names it only in a using alias, so it has no members.
    /// </summary>
    public class WaitCommand<T>
    {
    }
}
