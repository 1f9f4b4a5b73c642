using System;

using Ixtarex.Engine;

namespace Game.Ai.Action
{
    /// <summary>
    /// Orders a move to the retreat point once and flags the AI as retreated when within 5 units.
    /// It never finishes on its own.
    /// </summary>
    class Retreat : ITargetAction
    {
        private readonly AttackTarget target;
        private readonly IRetreater ai;

        public AttackTarget Target { get { return this.target; } }

        public Retreat(AttackTarget target, IRetreater ai)
        {
            //! \note it's the caller's responsibility to make sure that target is not null
            this.target = target;
            this.ai = ai;
        }

        public void Start()
        {
            this.ai.GoToOrder(this.target);
        }

        public void Update(ConstantTime dt)
        {
            if ((ai.Character.GameObject.WorldPosition - this.target.Position).Length <= 5f) this.ai.IsRetreated = true;
        }

        public void Stop()
        {
        }

        public bool IsDone { get { return false; /*never stops through its own actions*/} }

        public bool IsBlocking { get { return true; } }
        public bool IsBlocked { get; set; }
    }
}
