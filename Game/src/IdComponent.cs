namespace Game
{
	using Ixtarex.Engine;
	using System.ComponentModel;
	using Component = Ixtarex.Engine.Component;

	[ComponentAttribute("Game Specific/Id", false)]
	public class IdComponent : Component
	{
		[DoNotSerializeAttribute]
		[Browsable(false)]
		public int ComponentId { get; private set; }

		/// <summary>
		/// Shared by every instance and holds the next id to hand out, starting at 0.
		/// </summary>
		public static int currentComponentId = 0;

		public override void OnStart()
		{
			// Ids follow OnStart call order: the first started gets 0, the next gets 1.
			this.ComponentId = currentComponentId;
			currentComponentId++;
		}
	}
}
