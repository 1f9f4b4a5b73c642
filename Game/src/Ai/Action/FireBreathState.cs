/*
 * Lists the fire breath stages, from CanFlameBreath through FlameBreath to Cooldown.
 */
namespace Game.Ai.Action
{
    enum FireBreathState
    {
        CanFlameBreath,
        WillFlameBreath,
        FlameBreath,
        Cooldown
    }
}
