/*
 * Two enums for build placement: overlap results, and a per-area status that includes overlay
 * states for valid and invalid positions.
 */
namespace Game
{
    public enum BuildAreaOverlapStatus
    {
        Open,
        Obstructed,
        Overlap,
    }

    public enum BuildAreaStatus
    {
        NonBuildable,
        Buildable,
        Occupied,
        ValidPositionOverlay,
        InvalidPositionOverlay,
        NonBuildableAndWalkable,
    }
}
