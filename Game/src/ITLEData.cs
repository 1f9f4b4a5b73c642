/*
 * Contract with one method, SaveTLEData, which takes no arguments and returns nothing.
 */
namespace Game
{
    public interface ITLEData
    {
        void SaveTLEData();
    }
}
