/*
 * Keeps one of three feedback objects enabled to show the training ground's state, checking the
 * TrainingGroundComponent on the same GameObject every update. Training takes precedence over
 * Full, and anything else counts as NotFull. The objects are switched only when the state changes,
 * and the starting Nothing state means the first update always sets them. Without a
 * TrainingGroundComponent, nothing changes.
 */
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Buildings/Training Ground Feedback Switcher")]
    public class TrainingGroundFeedbackSwitcherComponent : Component
    {
        public enum TrainingState
        {
            Nothing,
            Full,
            NotFull,
            Training
        }

        public GameObject NotFullFeedback { get; set; }
        public GameObject FullFeedback    { get; set; }
        public GameObject TrainingFeedback{ get; set; }
        TrainingGroundComponent trainingGround = null;
        TrainingState state = TrainingState.Nothing;

        public override void OnStart()
        {
            trainingGround = GameObject.GetComponent<TrainingGroundComponent>();
        }

        public override void OnUpdate()
        {
            if (trainingGround != null)
            {
                TrainingState newState = TrainingState.NotFull;
                if(trainingGround.InTraining)
                {
                    newState = TrainingState.Training;
                }
                else if (trainingGround.Full)
                {
                    newState = TrainingState.Full;
                }

                if (newState != state)
                {
                    state = newState;
                    // All three feedback objects must be assigned by the time the state first
                    // changes.
                    NotFullFeedback.Enabled = (state == TrainingState.NotFull);
                    FullFeedback.Enabled = (state == TrainingState.Full);
                    TrainingFeedback.Enabled = (state == TrainingState.Training);
                }
            }
        }
    }
}
