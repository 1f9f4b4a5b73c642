/*
 * Holds the settings for selection overlays: a colour and multiplier for a valid selection,
 * another pair for an invalid one, and fade-in and fade-out durations. It is registered as an
 * editor component under the given menu path.
 */
using Ixtarex.Engine;

namespace Game
{
	[ComponentAttribute("Game Specific/Meta/Selection Options", false)]
	public class SelectionOptionsComponent : Component
	{
        private Color m_OverlayValidColor;
        private float m_OverlayValidMultiply;
        private Color m_OverlayInvalidColor;
        private float m_OverlayInvalidMultiply;
        

        private float m_FadeInDuration;
        private float m_FadeOutDuration;

        public Color OverlayValidColor { get { return m_OverlayValidColor; } set { m_OverlayValidColor = value; } }
        public float OverlayValidMultiply { get { return m_OverlayValidMultiply; } set { m_OverlayValidMultiply = value; } }
        public Color OverlayInvalidColor { get { return m_OverlayInvalidColor; } set { m_OverlayInvalidColor = value; } }
        public float OverlayInvalidMultiply { get { return m_OverlayInvalidMultiply; } set { m_OverlayInvalidMultiply = value; } }

        public float FadeInDuration { get { return m_FadeInDuration; } set { m_FadeInDuration = value; } }
        public float FadeOutDuration { get { return m_FadeOutDuration; } set { m_FadeOutDuration = value; } }

        /// <summary>
        /// By default the valid overlay is green and the invalid one red, both with a multiplier of
        /// 1, and both fades last 0.25.
        /// </summary>
        public SelectionOptionsComponent()
        {
            OverlayValidColor = Color.Green;
            OverlayValidMultiply = 1.0f;
            OverlayInvalidColor = Color.Red;
            OverlayInvalidMultiply = 1.0f;

            FadeInDuration = 0.25f;
            FadeOutDuration = 0.25f;
        }

    }
}
