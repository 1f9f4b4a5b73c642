/*
 * Interfaces through which soldiers raise animation events and report their movement and attack
 * state. Attack events carry an int, while the Alt variants take none. Heroes add a special-attack
 * visual event, and special attackers signal start and stop.
 */
using System;
using Ixtarex.Engine;

namespace Game
{
    interface IAnimatedSoldier
    {
        event Action<int> DoVisualAttackNEvent;
        event Action DoVisualAttackAltEvent;
        event Action<int> HintAttackNEvent;
        event Action HintAttackAltEvent;
        event Action DoIdleEvent;
        event Action DoBattleIntroEvent;
        event Action DoVictoryEvent;

        float SpeedHandicap { get; }
        bool Moving { get; }
        bool Attacking { get; }
        bool IsDefensive { get; }
    }

    interface IAnimatedHero : IAnimatedSoldier
    {
        event Action DoVisualSpecialAttackEvent;
    }

    interface IAnimatedSpecialAttacker
    {
        event Action StartSpecialAttackEvent;
        event Action StopSpecialAttackEvent;
    }
}
