namespace Game
{
	using Ixtarex.Engine;
	using System;
	using System.Linq;
	using Game;
	using Ixtarex.Sequences;

	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Skins", false)]
	class SkinComponent : TemplateInstancerComponent
	{
		SoldierComponent soldier;

		SoldierComponent Soldier
		{
			get
			{
				if(soldier == null)
					soldier = GetComponent<SoldierComponent>();
				return soldier;
			}
		}

		public override void OnStart()
		{
			base.OnStart();
		}

		/// <summary>
		/// Current Skin is a proeprty that chanegs which of the Available skins is currently currentLevel
		/// </summary>
		[DoNotSerialize]
		public string CurrentSkin
		{
			get
			{
				// CurrentLevel is used as an index into the soldier's skin list.
				return Soldier != null ? Soldier.Skins[CurrentLevel].SkinID : null;
			}
			set
			{
				// An unknown skin ID leaves the current skin unchanged.
				var skinIndex = Soldier.Skins.IndexOf(Soldier.Skins.FirstOrDefault(x => x.SkinID == value));
				if(skinIndex != -1)
					CurrentLevel = skinIndex;
			}
		}
	}
}
