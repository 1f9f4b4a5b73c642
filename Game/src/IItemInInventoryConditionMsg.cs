/*
 * Supplies a read-only message string for an item-in-inventory condition.
 */
namespace Game
{
    interface IItemInInventoryConditionMsg
    {
        string ItemInInventoryConditionMsg { get; }
    }
}
