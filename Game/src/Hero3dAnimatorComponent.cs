/*
 * Adds one optional special-attack clip to the soldier animator for a hero. OnStart finds an
 * IAnimatedHero on this object or its parents, registers the clip after the base states and
 * switches to it on the hero's special-attack event.
 */
using System.Linq;

namespace Game
{
  using Ixtarex.Engine;
  
  [Component("Game Specific/Troops/3d Hero Animator")]
  public class Hero3dAnimatorComponent : Soldier3dAnimatorComponent
  {
    protected int SpecialAttackId = -1;

    public string SpecialAttackAnim { get; set; }
    public bool SpecialAttackAnimIsLooping { get; set; }
    
    IAnimatedHero hero;

    public override void OnStart()
    {
      base.OnStart();
  
      hero = GameObject.AllComponents.FirstOrDefault(x => x is IAnimatedHero) as IAnimatedHero;
      if (hero == null)
      {
        foreach (var parent in GameObject.Parents)
        {
          hero = parent.Components.FirstOrDefault(x => x is IAnimatedHero) as IAnimatedHero;
          if (hero != null)
            break;
        }
      }

      if(!string.IsNullOrEmpty(SpecialAttackAnim))
      {
        SpecialAttackId = AddAnim(SpecialAttackAnim, SpecialAttackAnimIsLooping);

        hero.DoVisualSpecialAttackEvent += DoVisualSpecialAttack;
      }
    }

    public override void OnUpdate()
    {
      // The base class does not count the special clip as an attack, so its update would leave the
      // clip running. This check returns to idle as soon as attacking stops, even in the middle of
      // the clip.
      if (CurrentAnim == SpecialAttackId && !hero.Attacking)
        SetIdle();

      base.OnUpdate();
    }

    public void DoVisualSpecialAttack()
    {
      CurrentAnim = SpecialAttackId;
    }
  }
}
