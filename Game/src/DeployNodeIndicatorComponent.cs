using Ixtarex.Engine;

namespace Game
{
    /// <summary>
    /// The marker under a deploy node or hero: shows whether it is selected and whether the
    /// order being drawn from it is valid. Only visual.
    /// </summary>
    [Component("Game Specific/Troops/Deploy Node Indicator")]
    public class DeployNodeIndicatorComponent : Component
    {
        private bool isSelected;
        private bool isValid = true;

        /// <summary>
        /// Shown while the node is selected and the order is valid.
        /// </summary>
        public GameObject SelectedObject { get; set; }

        /// <summary>
        /// Shown while the node is selected and the order is not valid.
        /// </summary>
        public GameObject InvalidObject { get; set; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                Refresh();
            }
        }

        public bool IsValid
        {
            get { return isValid; }
            set
            {
                isValid = value;
                Refresh();
            }
        }

        public override void OnStart()
        {
            base.OnStart();
            Refresh();
        }

        /// <summary>
        /// Plays the wiggle of the indicator, if it has one, to draw the eye to the node.
        /// </summary>
        public void Wiggle()
        {
            var wiggle = GetComponent<PrototypeWiggle>();
            if (wiggle != null)
                wiggle.Enabled = true;
        }

        private void Refresh()
        {
            if (SelectedObject != null)
                SelectedObject.Enabled = isSelected && isValid;
            if (InvalidObject != null)
                InvalidObject.Enabled = isSelected && !isValid;
        }
    }
}
