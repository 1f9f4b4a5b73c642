/*
 * Marks water or not, with NotWater explicitly zero as the default.
 */
namespace Game
{
    public enum WaterStatus
    {
        NotWater = 0,
        Water,
    }
}
