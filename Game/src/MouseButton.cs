namespace Game
{
	/// <summary>
	/// Mouse button ids as InputManager's mouse calls take them (0 left, 1 right).
	/// </summary>
	public static class MouseButton
	{
		public const int Right = 1;
	}
}
