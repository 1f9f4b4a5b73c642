/*
 * A single-frame animation: its frame texture is created from the image path at construction and
 * returned for every time value, facing direction and size query.
 */
namespace Ixtarex.Engine
{
    public class StillAnimation2D : IAnimation2D
    {
        private Animation2DFrame frame;

        public StillAnimation2D(string id, string imagePath)
        {
            Id = id;
            // CreateFrameTexture may first load pending atlases, so this constructor can throw
            // FileNotFoundException for a missing atlas.
            frame = new Animation2DFrame(SpriteManager.CreateFrameTexture(imagePath));
        }

        public override IAnimation2D GetAnimationFromDirection(Vector3 direction, Scene scene)
        {
            return this;
        }

        public override int GetTextureSize()
        {
            return frame.GetFrameTextureSize();
        }

        public override int GetRequiredSpritePartCount()
        {
            return 1;
        }

        public override Animation2DFrame GetFrame(float normalizedTime)
        {
            return frame;
        }
    }
}
