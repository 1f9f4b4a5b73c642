/*
 * An Attack that ends as soon as the pathfinding component raises its obstruction change event.
 * Start subscribes to that event and Stop unsubscribes, so Stop must follow every Start or the
 * handler stays registered.
 */
using System;
using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class DestroyObstacle : Attack
    {
        private readonly GamePathfindingComponent pathfinder;

        public DestroyObstacle(AttackTarget target, IAttacker ai) : base(target, ai)
        {
            var gameplay = ai.Character.Scene.GetGameplay();
            pathfinder = gameplay.GetComponent<GamePathfindingComponent>();
        }

        public override void Start()
        {
            base.Start();
            pathfinder.ObstructionChangeEvent += OnObstructionChanged;
        }

        public override void Stop()
        {
            base.Stop();
            pathfinder.ObstructionChangeEvent -= OnObstructionChanged;
        }

        void OnObstructionChanged()
        {
            isDone = true;
        }
    }
}
