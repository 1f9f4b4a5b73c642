using Ixtarex.Engine;

namespace Game.Ai.Action
{
    /// <summary>
    /// Lets the beam action report its state to the AI.
    /// </summary>
    interface IBeamCastAi
    {
        ActionType CurrentAction { set; }
    }

    /// <summary>
    /// Beam caster API. It is started, updated with the target, then ended.
    /// </summary>
    interface IBeamCaster
    {
        Vector2 BeamCastingRange { get; } // Range of beam defined in xml
        Vector2 RealBeamDamagePerTickMinMax { get; } // Min/Max is needed for the change tower     
        ConstantTime BeamDamageTickIntervalTime { get; }
        /// <summary>
        /// Time for damage to rise from the minimum to the maximum per tick.
        /// </summary>
        float BeamTimeToMaxDamage { get; }

        void StartBeamCast(Vector3 target);
        void UpdateBeamCast(Vector3 target);
        void EndBeamCast();

        bool IsDefensive { get; }
        float AttackRange { get; }
        GameObject GameObject { get; }
        DamageOrigin DamageOrigin { get; }
    }
}
