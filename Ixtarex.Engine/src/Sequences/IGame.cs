namespace Ixtarex.Sequences
{
    /// <summary>
    /// The running game as sequences see it. GameApplication registers itself in
    /// Sequence.GameInterface while it is alive.
    /// </summary>
    public interface IGame
    {
    }
}
