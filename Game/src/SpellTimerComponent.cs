/*
 * Shows the Progress of the SpellComponent on the same object as a HUD timer and plays an end
 * sound once. Each update passes the clamped progress to UpdateProgress. That method creates the
 * HUD item when progress first enters the open range 0 to 1 and updates its percent while progress
 * stays inside. When progress leaves the range, it sends a final update and disposes the item. A
 * results battle phase hides the timer and keeps it from showing again. OnStop forces progress to
 * 1 to hide the timer, then unhooks the phase event.
 */
namespace Game {
[Ixtarex.Engine.ComponentAttribute("Game Specific/Spells/Spell Timer", false)]
internal class SpellTimerComponent : Ixtarex.Engine.Component
{
    private bool endSoundPlayed = false;
    private HUDComponent hud = null;
    private SpellComponent spell = null;
    private int timerId = -1;
    /// <summary>
    /// Shared by all instances, so each started timer gets a distinct id: 1 for the first, 2 for
    /// the next.
    /// </summary>
    private static int idCounter = 0;
    private bool canDisplayTimer = true;
    /// <summary>
    /// Last progress sent to the HUD; -1 means nothing has been sent yet.
    /// </summary>
    private float spellTimerProgress = -1f;
    private Ixtarex.Engine.ASCharacter spellTimer;

    [Ixtarex.Util.FileNameAttribute("All", "*.*")]
    public string TimerImage { get; set; }

    [Ixtarex.Util.SoundAttribute]
    public string TimerEndSfx { get; set; }

    public override void OnStart()
    {
        base.OnStart();
        Ixtarex.Engine.GameObject gameplay = Scene.GetGameplay();
        hud = gameplay.GetComponent<HUDComponent>();
        spell = GetComponent<SpellComponent>();
        timerId = ++idCounter;
        endSoundPlayed = false;
        gameplay.GetComponent<AttackPhaseComponent>().OnBattlePhaseChange += OnBattlePhaseChanged;
    }

    public override void OnUpdate()
    {
        base.OnUpdate();
        UpdateProgress(Ixtarex.Engine.GameMath.Clamp01(spell.Progress));
        if (spell.Progress >= 1f) PlayEndSound();
    }

    public override void OnStop()
    {
        base.OnStop();
        UpdateProgress(1f);
        if (spell.Progress >= 1f) PlayEndSound();
        Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattlePhaseChange -= OnBattlePhaseChanged;
        if (spellTimer != null)
        {
            spellTimer.Dispose();
            spellTimer = null;
        }
    }

    private void UpdateProgress(float progress)
    {
        if (hud != null && !string.IsNullOrEmpty(TimerImage) && canDisplayTimer)
        {
            // Only values strictly between 0 and 1 show the timer; 0 and 1 both count as not
            // running.
            if (0f < progress && progress < 1f)
            {
                if (spellTimer == null)
                {
                    hud.DispatchEvent("UPDATE_SPELL_TIMERS", new { id = timerId, image = TimerImage, progress });
                    if (spellTimer == null)
                    {
                        // The HUD item is fetched with the same id that the event carried.
                        spellTimer = hud.InvokeStaticMethod<Ixtarex.Engine.ASCharacter>("managers", "SpellTimerManager", "getItem", timerId);
                    }
                }
                else if (spellTimerProgress != progress)
                {
                    // The warning fires only on an upward crossing of 0.83, for example 0.80 then
                    // 0.85, and does not repeat on later frames.
                    if (spellTimerProgress < 0.83f && progress >= 0.83f)
                    {
                        spellTimer.InvokeMethod("startWarning");
                    }
                    spellTimer.SetMember("percent", progress);
                }
            }
            else if (0f < spellTimerProgress && spellTimerProgress < 1f)
            {
                // This runs only when the previous value was shown, so the HUD gets a single
                // closing update carrying the out-of-range progress.
                hud.DispatchEvent("UPDATE_SPELL_TIMERS", new { id = timerId, image = TimerImage, progress });
                if (spellTimer != null)
                {
                    spellTimer.Dispose();
                    spellTimer = null;
                }
            }
            spellTimerProgress = progress;
        }
    }

    private void PlayEndSound()
    {
        if (!endSoundPlayed && !string.IsNullOrEmpty(TimerEndSfx))
        {
            Ixtarex.Engine.VoxManager.PlaySound(TimerEndSfx);
            endSoundPlayed = true;
        }
    }

    private void OnBattlePhaseChanged(AttackPhaseComponent.BattlePhase newPhase)
    {
        if (newPhase == AttackPhaseComponent.BattlePhase.Results || newPhase == AttackPhaseComponent.BattlePhase.DuelResults)
        {
            // Passing 0 closes a visible timer before canDisplayTimer blocks all later updates.
            UpdateProgress(0f);
            canDisplayTimer = false;
        }
    }
}
}
