/*
 * Each update, points the assigned sprite's direction along the object's front vector, doing
 * nothing without a sprite.
 */
using Ixtarex.Engine;

namespace Game
{
	[ComponentAttribute("Game Specific/Utils/Aim Sprite Toward Front")]
	public class AimSpriteTowardFrontComponent : Component
	{
		public GameSpriteComponent Sprite { get; set; }

		public override void OnUpdate()
		{
			base.OnUpdate();

			if(Sprite != null)
				Sprite.Direction = this.GameObject.Front;
		}
	}
}
