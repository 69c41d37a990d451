/*
 * On clients that aren't dedicated, reacts to deaths and camera events by changing the camera and
 * screen effects. When the local player dies it narrows the field of view, eases vignette,
 * chromatic and saturation toward the death preset, may schedule a laugh, and later clears the
 * camera from a dead target. A kill that leaves only the killer with health, seen on the local
 * host, starts slow motion: time scale and audio pitch drop, then ramp back and are restored.
 * Values captured at camera creation are the preset everything returns to. Each coroutine handle
 * is killed before reuse, so only one effect ease runs at a time.
 */
using System;
using System.Collections.Generic;
using MEC;
using UberAudio;
using UnityEngine;

[DisallowMultipleComponent]
public class DeathScreen : MonoBehaviour
{
    public float deathFieldOfView = 2f;

    public float killerFieldOfView = 6f;

    public float effectsChangeSpeed = 0.05f;

    public float cameraOnKillerMinimumSecs = 2f;

    public bool deathBulletTime = true;

    public float bulletTimeSecs = 1.1f;

    public float bulletTimeScale = 0.3f;

    public string deathSound = "Announcer:Laugh";

    private GameCamera cam;

    private UnityStandardAssets.ImageEffects.VignetteAndChromaticAberration chromatic;

    private UnityStandardAssets.CinematicEffects.TonemappingColorGrading colorGrading;

    /// <summary>
    /// Kept so that a new ease, slow-motion or camera sequence can stop the running one of the same
    /// kind first.
    /// </summary>
    private CoroutineHandle intensifyHandle = default(CoroutineHandle);

    private CoroutineHandle bulletHandle = default(CoroutineHandle);

    private CoroutineHandle camHandle = default(CoroutineHandle);

    /// <summary>
    /// Snapshot of the effect values taken at camera creation; fields stay 0 for a missing
    /// component, which Intensify then skips.
    /// </summary>
    private CameraEffects defaults;

    public CameraEffects death;

    public CameraEffects bullet;

    private Controls killed;

    private Controls killer;

    /// <summary>
    /// Kept apart from killed and killer because slow motion can follow any kill, not only the
    /// local player's death.
    /// </summary>
    private Controls bulletTimeKilled;

    private Controls bulletTimeKiller;

    private bool bulletTimeScreenEffects;

    [Serializable]
    public struct CameraEffects
    {
        public float vignette;

        public float chromaticBlur;

        public float chromaticAberration;

        public float saturation;
    }

    private void Awake()
    {
        // Dedicated servers register no listeners, and OnDestroy removes them only under the same
        // condition.
        if (!Net.IsDedicated)
        {
            EventAggregator.AddListener(EventAggregator.Events.GlobalDie, OnDied);
            EventAggregator.AddListener(EventAggregator.Events.CameraTargetChanged, OnCameraTargetChanged);
            EventAggregator.AddListener(EventAggregator.Events.CameraCreated, OnCameraCreated);
        }
    }

    private void OnDestroy()
    {
        if (!Net.IsDedicated)
        {
            EventAggregator.RemoveListener(EventAggregator.Events.GlobalDie, OnDied);
            EventAggregator.RemoveListener(EventAggregator.Events.CameraTargetChanged, OnCameraTargetChanged);
            EventAggregator.RemoveListener(EventAggregator.Events.CameraCreated, OnCameraCreated);
        }
        // Puts time scale back to 1 even when destroyed in the middle of slow motion.
        UnityEngine.Time.timeScale = 1f;
    }

    private void OnCameraCreated(IGameEvent ev)
    {
        // Unity's overloaded equality reports a destroyed component as null, so events that reach
        // one are ignored.
        if (this == null)
        {
            return;
        }
        cam = GameCamera.instance;
        chromatic = cam.transform.root.GetComponent<UnityStandardAssets.ImageEffects.VignetteAndChromaticAberration>();
        if (chromatic)
        {
            defaults.vignette = chromatic.intensity;
            defaults.chromaticBlur = chromatic.blur;
            defaults.chromaticAberration = chromatic.chromaticAberration;
        }
        colorGrading = cam.transform.root.GetComponent<UnityStandardAssets.CinematicEffects.TonemappingColorGrading>();
        if (colorGrading)
        {
            defaults.saturation = colorGrading.colorGrading.basics.saturation;
        }
    }

    private void OnDied(IGameEvent e)
    {
        GlobalDieEvent globalDieEvent = e as GlobalDieEvent;
        Controls component = globalDieEvent.Sender.GetComponent<Controls>();
        // Returns before any state changes when the HUD is hidden or there is no enabled game
        // camera.
        if (Global.NoHUD || GameCamera.instance == null || !GameCamera.instance.enabled)
        {
            return;
        }
        if (component)
        {
            // Stays true unless the local player is the victim, so slow motion changes screen
            // effects and camera only for other players' deaths.
            bulletTimeScreenEffects = true;
            Player player = component.player;
            if (player && player.IsLocal())
            {
                killed = component;
                if (globalDieEvent.DamagePlayer)
                {
                    killer = globalDieEvent.DamagePlayer.controlled;
                }
                bulletTimeScreenEffects = false;
                cam.SetTargetFOV(deathFieldOfView);
                if (!Global.NoHUD)
                {
                    Timing.KillCoroutines(intensifyHandle);
                    intensifyHandle = Timing.RunCoroutine(Intensify(effectsChangeSpeed, death), "death");
                    Timing.KillCoroutines(camHandle);
                    camHandle = Timing.RunCoroutine(CameraOnKiller(cameraOnKillerMinimumSecs));
                }
                // The laugh is scheduled 0.45 s later only when Maths.Random(2) returns 0.
                if (!string.IsNullOrEmpty(deathSound) && Maths.Random(2) == 0)
                {
                    Invoke("Laugh", 0.45f);
                }
            }
            // Requiring a time scale of at least 1 keeps a second kill from restarting slow motion
            // while one is running.
            if (deathBulletTime && UnityEngine.Time.timeScale >= 1f && IsLastSurvivorKill(globalDieEvent.DamagePlayer))
            {
                if (bulletTimeScreenEffects)
                {
                    Timing.KillCoroutines(intensifyHandle);
                    intensifyHandle = Timing.RunCoroutine(Intensify(effectsChangeSpeed, bullet));
                }
                bulletTimeKilled = component;
                if (globalDieEvent.DamagePlayer)
                {
                    bulletTimeKiller = globalDieEvent.DamagePlayer.controlled;
                }
                Timing.KillCoroutines(bulletHandle);
                bulletHandle = Timing.RunCoroutine(BulletTime(bulletTimeSecs));
            }
        }
    }

    private IEnumerator<float> CameraOnKiller(float waitSecs, bool onKiller = false)
    {
        // Waits 0.5 s, then polls every 0.1 s until the ragdoll has dropped or been dismembered,
        // or waitSecs have passed since the start. It then waits out any remainder of waitSecs
        // plus 0.5 s. With waitSecs 2 and a drop at 1.2 s, the last wait is 0.8 + 0.5, about 2.5 s
        // in total.
        float time = UnityEngine.Time.time;
        yield return Timing.WaitForSeconds(0.5f);
        if (killed)
        {
            GostekHit gh = killed.GetComponent<GostekHit>();
            while (gh && !gh.droppedAfterDeath && !gh.ragdoll.IsDismembered() && UnityEngine.Time.time - time < waitSecs)
            {
                yield return Timing.WaitForSeconds(0.1f);
            }
        }
        float diff = UnityEngine.Time.time - time;
        yield return Timing.WaitForSeconds(Mathf.Max(waitSecs - diff, 0f) + 0.5f);
        if (onKiller)
        {
            if (killer && cam && (!cam.Target || (cam.Target && !cam.Target.IsLocal())))
            {
                cam.Target = killer;
            }
            else
            {
                Controls closestControls = killed;
                float minDistance = float.PositiveInfinity;
                foreach (Player player in Players.instance.players)
                {
                    if (player.controlled)
                    {
                        StandardObject so = player.controlled.GetComponent<StandardObject>();
                        if (!so.Dead)
                        {
                            float distance = (player.controlled.transform.position - new Vector3(cam.transform.position.x, cam.transform.position.y, 0f)).magnitude;
                            if (distance < minDistance)
                            {
                                minDistance = distance;
                                closestControls = player.controlled;
                            }
                        }
                    }
                }
                cam.Target = closestControls;
            }
            cam.SetTargetFOV(killerFieldOfView);
        }
        else if (cam.Target && cam.Target.GetComponent<StandardObject>().Dead)
        {
            // Reached only when the camera still follows a dead target after the wait: the target
            // is cleared and effects ease back to the defaults.
            cam.Target = null;
            Timing.KillCoroutines(intensifyHandle);
            intensifyHandle = Timing.RunCoroutine(Intensify(effectsChangeSpeed, defaults));
        }
    }

    private IEnumerator<float> Intensify(float speed, CameraEffects effects)
    {
        float l = 0f;
        while (l < 0.999f)
        {
            // l moves by speed times the remaining gap each frame. At 0.05 it passes 0.999 after
            // 135 frames, and each effect value has closed the same share of its own gap by then.
            // Speed must be above 0 for the loop to end.
            l = Mathf.Lerp(l, 1f, speed);
            if (chromatic)
            {
                chromatic.intensity = Mathf.Lerp(chromatic.intensity, effects.vignette, speed);
                chromatic.blur = Mathf.Lerp(chromatic.blur, effects.chromaticBlur, speed);
                chromatic.chromaticAberration = Mathf.Lerp(chromatic.chromaticAberration, effects.chromaticAberration, speed);
            }
            if (colorGrading)
            {
                UnityStandardAssets.CinematicEffects.TonemappingColorGrading.ColorGradingSettings settings = colorGrading.colorGrading;
                settings.basics.saturation = Mathf.Lerp(colorGrading.colorGrading.basics.saturation, effects.saturation, speed);
                colorGrading.colorGrading = settings;
            }
            // Negative infinity makes MEC resume on the next frame.
            yield return float.NegativeInfinity;
        }
    }

    private void OnCameraTargetChanged(IGameEvent ev)
    {
        if (this == null)
        {
            return;
        }
        // A local camera target makes the screen effects ease back to the defaults.
        if (cam && cam.Target && cam.Target.IsLocal())
        {
            Timing.KillCoroutines(intensifyHandle);
            intensifyHandle = Timing.RunCoroutine(Intensify(effectsChangeSpeed, defaults));
        }
    }

    private IEnumerator<float> BulletTime(float secs)
    {
        // Example: with bulletTimeScale 0.3 and bulletTimeSecs 1.1, the wait below is given 0.33
        // s.
        UnityEngine.Time.timeScale = bulletTimeScale;
        float oldCamLerp = cam.followLerp;
        cam.followLerp = 0.2f;
        AudioSource[] aSources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
        foreach (AudioSource aSource in aSources)
        {
            // Audio pitch follows the time scale, 0.3 by default, so sound slows with the game.
            aSource.pitch = UnityEngine.Time.timeScale;
        }
        Controls oldTarget = cam.Target;
        // Only when the local player made the kill does the camera move to the victim during the
        // slow phase.
        if (bulletTimeScreenEffects && bulletTimeKilled && bulletTimeKiller && bulletTimeKiller.IsLocal())
        {
            cam.Target = bulletTimeKilled;
        }
        yield return Timing.WaitForSeconds(secs * UnityEngine.Time.timeScale);
        // The earlier target comes back only if the camera has none or follows a non-local one, so
        // a local target is never overridden.
        if (oldTarget && cam && (!cam.Target || (cam.Target && !cam.Target.IsLocal())))
        {
            cam.Target = oldTarget;
        }
        while (UnityEngine.Time.timeScale < 1f)
        {
            // Opening the game menu ends the ramp early. Back still restores effects, pitch and
            // follow speed, but time scale stays where the ramp reached.
            if (GameMenu.instance.IsVisible())
            {
                Back(oldTarget, oldCamLerp);
                yield break;
            }
            // Adds 0.05 per frame, so from 0.3 it reaches 1 in about 14 frames; the assignment
            // after the loop lands it exactly on 1.
            UnityEngine.Time.timeScale += 0.05f;
            yield return float.NegativeInfinity;
        }
        UnityEngine.Time.timeScale = 1f;
        Back(oldTarget, oldCamLerp);
    }

    private void Back(Controls oldTarget, float oldCamLerp)
    {
        // Effects are eased back only when slow motion had set them.
        if (bulletTimeScreenEffects)
        {
            Timing.KillCoroutines(intensifyHandle);
            intensifyHandle = Timing.RunCoroutine(Intensify(effectsChangeSpeed, defaults));
            if (oldTarget && cam && (!cam.Target || (cam.Target && !cam.Target.IsLocal())))
            {
                cam.Target = oldTarget;
            }
        }
        // Pitch returns to 1 on every audio source found at this moment, including any created
        // during slow motion.
        AudioSource[] aSources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
        foreach (AudioSource aSource in aSources)
        {
            aSource.pitch = 1f;
        }
        cam.followLerp = oldCamLerp;
    }

    private bool IsLastSurvivorKill(Player killer)
    {
        // Evaluated only on the local host, and a null killer never counts.
        if (killer == null || !Net.IsLocalhost)
        {
            return false;
        }
        if (Players.instance.players.Count < 2)
        {
            return false;
        }
        // True when every other player has no controlled object or health at or below 0; the
        // killer's own health isn't checked. Example: a killer plus two players at 0 health gives
        // true.
        foreach (Player pl in Players.instance.players)
        {
            if (pl != killer && pl.controlled && (float)pl.controlled.GetComponent<StandardObject>().Health > 0f)
            {
                return false;
            }
        }
        return true;
    }

    private void Laugh()
    {
        AudioManager.Instance.Play(deathSound, null, true);
    }
}
