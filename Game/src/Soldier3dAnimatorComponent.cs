/*
 * Drives a soldier's embedded animator from the state of an IAnimatedSoldier found on this object
 * or a parent. OnStart registers each configured clip as a state id with one bit per state,
 * subscribes to the soldier's attack, idle, intro and victory events, and starts in the fitting
 * idle. Events switch the state directly. OnUpdate polls attacking, moving and clip time each
 * frame to move to idle, to run, or to the next queued attack state. Every change goes through
 * CurrentAnim, which maps the id to a clip index and sets looping and speed.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Game
{
  using Ixtarex.Engine;
  using Ixtarex.Util;

  [Component("Game Specific/Troops/3d Soldier Animator")]
  public class Soldier3dAnimatorComponent : Component
  {
    /// <summary>
    /// Bitmask of the state ids whose clips loop. AddAnim sets the bits; the CurrentAnim setter and
    /// IsLooping test them.
    /// </summary>
    protected int loopingStates = 0;

    protected List<int> AttackNIds = new List<int>();
    protected int AttackAltId = -1;
    protected int IdleId = -1;
    protected int BuildPhaseIdleId = -1;
    protected int RunId = -1;
    protected int BattleIntroIdleId = -1;
    protected int BattleIntroId = -1;
    protected int VictoryId = -1;
    protected int VictoryIdleId = -1;
    /// <summary>
    /// Maps a state id to a clip index in EmbeddedAnimator. It stays empty if there was no animator
    /// when AddAnim ran.
    /// </summary>
    protected Dictionary<int, int> clipIds = new Dictionary<int, int>();
    private int stateIdCounter = 1;

    public string IdleAnim { get; set; }
    public string BuildPhaseIdleAnim { get; set; }
    public string RunAnim { get; set; }
    public List<string> AttackNAnim { get; set; }
    public string AttackAltAnim { get; set; }
    public string BattleIntroIdleAnim { get; set; }
    public string BattleIntroAnim { get; set; }
    public string VictoryAnim { get; set; }
    public string VictoryIdleAnim { get; set; }
    public List<bool> AttackNAnimIsLooping { get; set; }
    public bool AttackAltAnimIsLooping { get; set; }


    public EmbeddedAnimatorComponent EmbeddedAnimator { get; set; }

    private IAnimatedSoldier soldier;
    private bool battleIntroPlayed;
    private bool victoryPlayed;

    [DoNotSerialize]
    [System.ComponentModel.Browsable(false)]
    protected int CurrentAnim
    {
      get
      {
        return _currentAnimId;
      }
      set
      {
        _currentAnimId = value;
        // Switching to any state other than an attack drops the queued states and the queued flag.
        // A queue therefore survives only from one attack state to the next.
        if (!AttackNIds.Contains(value) && (value != AttackAltId))
        {
          animQueue.Clear(); 
          nextAnimQueued = false;
        }
        if (EmbeddedAnimator != null)
        {
          // A state without a registered clip leaves the animator unchanged, but the id is still
          // recorded as current.
          var time = clipIds.GetValueOrDefault(value, -1);
          if (time == -1)
            return;

          EmbeddedAnimator.CurrentClip = time;
          EmbeddedAnimator.Loop = (value & loopingStates) != 0;
          // Speed returns to 1 on every change. OnUpdate applies SpeedHandicap again on its next
          // run.
          EmbeddedAnimator.TimeScale = 1.0f;
        }
      }
    }
    private int _currentAnimId;

    protected readonly List<int> animQueue = new List<int>(4);
    protected bool nextAnimQueued = false;

    [DoNotSerialize]
    [System.ComponentModel.Browsable(false)]
    public float AnimationSpeed
    {
      get { return EmbeddedAnimator != null ? EmbeddedAnimator.TimeScale : 1.0f; }
      set { if (EmbeddedAnimator != null) EmbeddedAnimator.TimeScale = value; }
    }

    protected int AddAnim(string clipName, bool looping)
    {
      // The counter is shifted before it is used, so ids are single bits: 2, 4, 8 and so on.
      // Thirty-one calls use every bit of an int, the last giving int.MinValue; a thirty-second
      // call would give 0.
      int id = stateIdCounter <<= 1;
      if (looping) { loopingStates |= id; }

      if (EmbeddedAnimator != null) { clipIds.Add(id, EmbeddedAnimator.GetClipIndex(clipName)); }
      
      return id;
    }

    PhaseComponent phaseComponent;

    public override void OnStart()
    {
      base.OnStart();
      phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
  
      soldier = GameObject.AllComponents.FirstOrDefault(x => x is IAnimatedSoldier) as IAnimatedSoldier;
      if (soldier == null)
      {
        foreach (var parent in GameObject.Parents)
        {
          soldier = parent.Components.FirstOrDefault(x => x is IAnimatedSoldier) as IAnimatedSoldier;
          if (soldier != null)
            break;
        }
      }
      // The intro counts as played in the build phase, after the battle intro is over, or for a
      // defensive soldier. This keeps SetIdle from choosing the intro idle.
      if ((phaseComponent.CurrentPhase == PhaseComponent.Phase.Build) || Scene.GetGameplay().GetComponent<AttackPhaseComponent>().BattleIntroOver || soldier.IsDefensive)
        battleIntroPlayed = true;
      // Idle, run and attack states are always registered. The other states are registered only
      // when a clip name is given, so their ids otherwise stay -1.
      IdleId = AddAnim(IdleAnim, true);
      RunId = AddAnim(RunAnim, true);
      for (int i = 0; i < AttackNAnim.Count; ++i)
      {
        // If AttackNAnimIsLooping is missing or shorter than AttackNAnim, the extra attacks do not
        // loop.
        var looping = AttackNAnimIsLooping != null && i < AttackNAnimIsLooping.Count ? AttackNAnimIsLooping[i] : false;
        AttackNIds.Add(AddAnim(AttackNAnim[i], looping));
      }

      soldier.DoVisualAttackNEvent += DoVisualAttackN;
      soldier.HintAttackNEvent += HintAttackN;

      if(!string.IsNullOrEmpty(AttackAltAnim))
      {
        AttackAltId = AddAnim(AttackAltAnim, AttackAltAnimIsLooping);

        soldier.DoVisualAttackAltEvent += DoVisualAttackAlt;
        if(AttackAltAnimIsLooping)
          soldier.HintAttackAltEvent += HintAttackAlt;
      }
      if(!string.IsNullOrEmpty(BattleIntroIdleAnim))
      {
        BattleIntroIdleId = AddAnim(BattleIntroIdleAnim, true);
      }

      if (!string.IsNullOrEmpty(BattleIntroAnim))
      {
        BattleIntroId = AddAnim(BattleIntroAnim, false);
        soldier.DoBattleIntroEvent += DoBattleIntro;
      }
      
      if (!string.IsNullOrEmpty(VictoryAnim))
      {
        VictoryId = AddAnim(VictoryAnim, false);
        soldier.DoVictoryEvent += DoVictory;
      }

      if (!string.IsNullOrEmpty(VictoryIdleAnim))
      {
        VictoryIdleId = AddAnim(VictoryIdleAnim, true);
      }
      if (!string.IsNullOrEmpty(BuildPhaseIdleAnim))
      {
        BuildPhaseIdleId = AddAnim(BuildPhaseIdleAnim, true);
      }
      
      soldier.DoIdleEvent += DoIdle;

      SetIdle();
      if (EmbeddedAnimator != null) EmbeddedAnimator.CurrentClip = clipIds[CurrentAnim];
    }

    /// <summary>
    /// Detaches every handler that OnStart may attach, including the optional ones.
    /// </summary>
    public override void OnStop()
    {
      soldier.DoVisualAttackAltEvent -= DoVisualAttackAlt;
      soldier.DoVisualAttackNEvent -= DoVisualAttackN;
      soldier.HintAttackNEvent -= HintAttackN;
      soldier.HintAttackAltEvent -= HintAttackAlt;
      soldier.DoIdleEvent -= DoIdle;
      soldier.DoVictoryEvent -= DoVictory;
      soldier.DoBattleIntroEvent -= DoBattleIntro;

      base.OnStop();
    }

    private void HintAttackN(int n)
    {
    }
    private void HintAttackAlt()
    {
    }

    private void DoVisualAttackN(int n)
    {
      // When the queued flag is set, it takes precedence over this event, which then only clears
      // the flag.
      if (!nextAnimQueued)
        CurrentAnim = AttackNIds[n];
      nextAnimQueued = false;
    }

    public void DoVisualAttackAlt()
    {
      if (!nextAnimQueued)
        CurrentAnim = AttackAltId;
      nextAnimQueued = false;
    }

    public void DoIdle()
    {
      animQueue.Clear();
      SetIdle();
    }

    public void DoBattleIntro()
    {
      if (BattleIntroId != -1)
        CurrentAnim = BattleIntroId;
      battleIntroPlayed = true;
    }

    public void DoVictory()
    {
      if (VictoryId != -1)
        CurrentAnim = VictoryId;
      victoryPlayed = true;
    }

    /// <summary>
    /// Picks the idle state by priority. The build-phase idle comes first in the build phase, then
    /// the intro idle until the intro has played, then the victory idle after victory, and
    /// otherwise the plain idle. Each is used only if its clip was registered.
    /// </summary>
    protected void SetIdle()
    {
      if (phaseComponent.CurrentPhase == PhaseComponent.Phase.Build && BuildPhaseIdleId != -1)
      {
        CurrentAnim = BuildPhaseIdleId;
      }
      else if (!battleIntroPlayed && BattleIntroIdleId != -1)
      {
        CurrentAnim = BattleIntroIdleId;
      }
      else if (victoryPlayed && VictoryIdleId != -1)
      {
        CurrentAnim = VictoryIdleId;
      }
      else
      {
        CurrentAnim = IdleId;
      }
    }

    public override void OnUpdate()
    {
      base.OnUpdate();

      // This runs before any state change below, so a change made in this frame leaves the speed
      // at 1 until the next update.
      AnimationSpeed = soldier.SpeedHandicap;
      if (soldier.Attacking)
      {
        // While the soldier is attacking, an attack clip runs until EmbeddedAnimator.Time reaches
        // 1.0. The front queued state then takes over, or the soldier goes idle. A run clip is cut
        // to idle at once.
        if (IsAttackAnim(CurrentAnim))
        {
          if (EmbeddedAnimator != null && EmbeddedAnimator.Time >= 1.0f)
          {
            if (animQueue.Count > 0)
            {
              CurrentAnim = animQueue[0];
              animQueue.RemoveAt(0);
            }
            else
              SetIdle();
          }
        }
        else if (CurrentAnim == RunId)
          SetIdle();
      }
      else if (soldier.Moving)
      {
        if (CurrentAnim != RunId)
          CurrentAnim = RunId;
      }
      else if (!IsIdleAnim(CurrentAnim))
      {
        // When the soldier is neither attacking nor moving, looping states return to idle at once.
        // One-shot clips such as the intro or victory play until Time reaches 1.0. With no
        // animator, the return to idle is immediate.
        if (IsLooping(CurrentAnim) || EmbeddedAnimator == null || EmbeddedAnimator.Time >= 1.0f)
          SetIdle();
      }
    }

    private bool IsLooping(int StateId)
    {
      return (CurrentAnim & loopingStates) != 0;
    }

    protected bool IsAttackAnim(int anim)
    {
      return AttackNIds.Contains(anim) || (anim == AttackAltId);
    }

    protected bool IsIdleAnim(int anim)
    {
      return (anim == IdleId) || (anim == BuildPhaseIdleId) || (anim == BattleIntroIdleId) || (anim == VictoryIdleId);
    }
  }
}
