namespace Game
{
    /// <summary>
    /// Outer radius used by touch range display.
    /// </summary>
    interface IOuterRange
    {
        float OuterRange { get; }
    }
}
