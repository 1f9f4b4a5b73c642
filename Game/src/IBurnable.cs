/*
 * Lets callers switch an object's burning state; the property is write-only.
 */
namespace Game
{
    public interface IBurnable
    {
        bool Burning { set; }
    }
}
