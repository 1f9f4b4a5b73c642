/*
 * AI action kinds, with Idle as the default zero value.
 */
namespace Game.Ai
{
    public enum ActionType
    {
        Idle,
        Seek,
        Attack,
        Move,
        Retreat,
        Heal
    }
}
