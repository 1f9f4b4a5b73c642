using System;

namespace Game
{
    /// <summary>
    /// !! WARNING !!
    ///
    /// The order of the enum should not be changed since it's used in the XML Scripts.
    /// We should add new modifiers to the bottom of the enum
    /// </summary>
    [Serializable]
    public enum DamageModifier
    {
        Shield,
        Curse,
        AquaBubble,
        LightShield,
        BloodPactEnhanced,
        Pierce,
    }
}
