/*
 * Kinds of speed change, passed to ISlowDown to tag a slow-down and later end that same one.
 */
using Ixtarex.Engine;

namespace Game
{
    public enum SpeedModifier
    {
        Tar,
        Acid,
        Frost,
        Haste,
        Frenzy,
        Curse,
        DefenseWaterPet,
        Stun,
        ScriptedFreeze,
        RootCage,
        BloodRage,
        ShadowDustEnhanced,
    }
}
