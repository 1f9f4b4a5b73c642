namespace Game
{
	using System.Linq;
	using Ixtarex.Engine;

	/// <summary>
	/// Finds player game objects by the opponent flag on active PlayerProfileComponents. The client
	/// helpers choose which side is this client's own side from the room type.
	/// </summary>
	public static class PlayerProfileSceneExtentions
	{
		public static GameObject GetPlayer(this Scene scene, bool opponent = false)
		{
            PlayerProfileComponent playerPC;
            if (opponent)
            {
                // Takes the first active profile that matches; the result is null when none
                // matches.
                playerPC = scene.EnumerateActiveComponents<PlayerProfileComponent>().FirstOrDefault(x => x.IsOpponent());
            }
            else
            {
                playerPC = scene.EnumerateActiveComponents<PlayerProfileComponent>().FirstOrDefault(x => !x.IsOpponent());
            }

			return (playerPC != null) ? playerPC.GameObject : null;
		}

		public static GameObject GetClientPlayer(this Scene scene)
		{
			// In an attacking room, the attacking client's own player is the non-opponent profile
			// and a defending client's is the opponent profile, so the flag is inverted.
			if (scene.RoomClient.RoomCurrentType == RoomClientComponent.RoomType.AttackingRoom)
			{
                return scene.GetPlayer(!scene.Synchronization.IsAttackingClient);
			}
			// Outside attacking rooms the client always counts as the non-opponent profile.
			return scene.GetPlayer();
		}
		
		public static GameObject GetClientOpposingPlayer(this Scene scene)
		{
			if (scene.RoomClient.RoomCurrentType == RoomClientComponent.RoomType.AttackingRoom)
			{
				// This mirrors GetClientPlayer, so the two always return opposite profiles.
				return scene.GetPlayer(scene.Synchronization.IsAttackingClient);
            }
			return scene.GetPlayer(true);
		}
	}
}
