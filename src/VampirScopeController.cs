/*
 * Runs a night-vision scope powered by a battery pack. Each frame, FVRUpdate first calls
 * UpdateTether to keep, drop or pick a VampirBatteryPack within cable range. UpdateVampirSystems
 * then turns the switch mode and the pack's charge into tube power, battery drain, a 0–1 tube
 * charge that ramps over time, the hum loop, the IR spotlight and the PScope gain and reticle
 * brightness. LateUpdate redraws the cable as a curve once the frame's movement is done. The
 * shared state is m_tetheredPack and m_tubeCharge, plus the last-applied caches; setting those
 * caches to -1 forces the next PScope.UpdateMaterials call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using UnityEngine;

public class VampirScopeController : PIPScopeController
{
    /// <summary>
    /// The three values are 0, 1 and 2 in this order, and StepPowerMode depends on that: it wraps
    /// modulo 3 and clamps to 0..2.
    /// </summary>
    public enum VampirPowerMode
    {
        Off,
        TubeOnly,
        TubeAndIR
    }

    /// <summary>
    /// Read again every frame by UpdateVampirSystems. SetPowerMode also clears the gain cache so
    /// the scope material refreshes.
    /// </summary>
    [Header("Vampir Power State")]
    [Tooltip("Current 3-position switch mode: Off, TubeOnly, or TubeAndIR.")]
    public VampirPowerMode CurrentPowerMode = VampirPowerMode.Off;

    /// <summary>
    /// The floor is 0.05 s. Each frame m_tubeCharge moves by dt / WarmUpDuration, so 1.5 s gives
    /// about 0.67 per second from dark to full.
    /// </summary>
    [Tooltip("Time in seconds for the Gen 0 image converter tube to warm up to full brightness.")]
    public float WarmUpDuration = 1.5f;

    [Tooltip("Time in seconds for the phosphor image to fade out when powered off.")]
    public float CoolDownDuration = 0.8f;

    [Tooltip("Target nightVisionManualGainFactor when fully warmed up.")]
    [Range(0.01f, 1f)]
    public float TargetManualGain = 1.0f;

    /// <summary>
    /// Dimming and flicker only apply when RequireBatteryPack is set and this value is above 0.001.
    /// Setting it to 0 turns the effect off.
    /// </summary>
    [Tooltip("Normalized battery level below which tube brightness begins to dip and flicker.")]
    [Range(0f, 0.5f)]
    public float LowBatteryThreshold = 0.15f;

    [Header("Tube Audio")]
    [Tooltip("Optional vibrator buzz / high-voltage capacitor whine played when the converter tube powers on.")]
    public FistVR.AudioEvent TubePowerOnSound;

    [Tooltip("Optional power-down whine played when the converter tube loses power or is switched off.")]
    public FistVR.AudioEvent TubePowerOffSound;

    /// <summary>
    /// Applies only to the tube on/off one-shots. The cable plug and unplug sounds always play at
    /// the scope's cable socket.
    /// </summary>
    [Tooltip("If enabled and tethered to a VampirBatteryPack, plays tube power-on/off one-shots at the backpack canister position instead of the scope.")]
    public bool PlayPowerAudioAtBatteryPack = true;

    [Tooltip("Dedicated looping AudioSource on the scope for the subtle tube hum (Loop = true, Play On Awake = false).")]
    public AudioSource HumAudioSource;

    [Tooltip("Optional AudioEvent providing clip, volume, and pitch range for the scope hum loop.")]
    public FistVR.AudioEvent HumLoopAudio;

    [Tooltip("Maximum volume multiplier for the scope hum loop when fully warmed up.")]
    [Range(0f, 1f)]
    public float HumMaxVolume = 0.25f;

    /// <summary>
    /// Interpolated by tube charge (m_tubeCharge), not by battery level. The hum starts at this
    /// pitch and rises as the tube warms.
    /// </summary>
    [Tooltip("Pitch multiplier for the scope hum loop at minimum charge.")]
    public float HumMinPitch = 0.7f;

    [Tooltip("Pitch multiplier for the scope hum loop at full charge.")]
    public float HumMaxPitch = 1.0f;

    [Header("IR Spotlight")]
    [Tooltip("Native H3VR IRLight component attached to the spotlight Light object.")]
    public IRLight SpotlightIR;

    [Tooltip("Unity Spot Light component for the active IR illuminator.")]
    public Light SpotlightLight;

    [Header("Battery Pack & Cable")]
    [Tooltip("If enabled, the scope requires a VampirBatteryPack within cable range to power the tube and spotlight.")]
    public bool RequireBatteryPack = true;

    [Tooltip("Transform on the scope where the power cable plugs in.")]
    public Transform CableSocket;

    /// <summary>
    /// Kept below CableDetachDistance. The 1.35 m to 1.6 m gap stops a pack sitting near the limit
    /// from plugging and unplugging every frame.
    /// </summary>
    [Tooltip("Maximum distance in meters at which the cable automatically connects to a VampirBatteryPack.")]
    public float CableAttachDistance = 1.35f;

    /// <summary>
    /// Also sets cable slack: UpdateCableVisual sags the cable by how far the current distance is
    /// short of this value.
    /// </summary>
    [Tooltip("Distance in meters beyond which an attached cable automatically disconnects.")]
    public float CableDetachDistance = 1.6f;

    [Tooltip("LineRenderer used to draw the power cable to the tethered VampirBatteryPack.")]
    public LineRenderer CableRenderer;

    [Tooltip("Downward sag factor applied to the cable midpoint when there is slack.")]
    public float CableSag = 0.25f;

    [Tooltip("Number of curve points used by the LineRenderer cable.")]
    [Range(4, 32)]
    public int CableSegments = 12;

    /// <summary>
    /// The two drains add up. With the defaults, TubeAndIR drains 1.25 units per second and
    /// TubeOnly drains 0.25.
    /// </summary>
    [Tooltip("Battery units drained per second while the converter tube is powered on.")]
    public float TubeDrainPerSecond = 0.25f;

    [Tooltip("Additional battery units drained per second while the IR spotlight is powered on.")]
    public float SpotlightDrainPerSecond = 1.0f;

    [Tooltip("Optional sound played when the power cable plugs into a battery pack.")]
    public FistVR.AudioEvent CablePlugSound;

    [Tooltip("Optional sound played when the power cable unplugs from a battery pack.")]
    public FistVR.AudioEvent CableUnplugSound;

    [Header("Misc")]
    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Changed only through SetTetheredPack, which claims the new pack and releases the old one.
    /// </summary>
    private VampirBatteryPack m_tetheredPack;
    /// <summary>
    /// Warm-up level from 0 (dark) to 1 (full). It scales the gain, the reticle colour, and the
    /// hum's volume and pitch.
    /// </summary>
    private float m_tubeCharge = 0f;
    private bool m_spotlightActive = false;
    /// <summary>
    /// -1 is a sentinel. Any real gain differs from it by more than 0.002, so the next frame always
    /// calls UpdateMaterials.
    /// </summary>
    private float m_lastAppliedGain = -1f;
    private float m_lastAppliedCharge = -1f;
    /// <summary>
    /// The previous frame's tube power. Comparing against it plays the on or off sound once per
    /// change, not every frame.
    /// </summary>
    private bool m_wasTubePowered = false;
    /// <summary>
    /// Captured in Awake before ResetPowerOutputsImmediate blacks out the reticle. It is the
    /// fallback colour when ReticleColors is empty.
    /// </summary>
    private Color m_initialReticleColor = Color.white;
    /// <summary>
    /// Reused each frame. It is reallocated only when the segment count changes.
    /// </summary>
    private Vector3[] m_cablePoints;

    // Per-cycle randomized audio values
    private float m_humBaseVolume = 1.0f;
    /// <summary>
    /// Rolled from HumLoopAudio each time the hum starts, then held while it loops.
    /// </summary>
    private float m_humBasePitch = 1.0f;

    public override void Awake()
    {
        base.Awake();
        if (PScope != null)
        {
            // Must run before ResetPowerOutputsImmediate below, which sets reticleIllumination to
            // black.
            m_initialReticleColor = PScope.reticleIllumination;
        }

        if (CableRenderer != null)
        {
            // The cable points are world positions taken from two separate objects.
            CableRenderer.useWorldSpace = true;
            CableRenderer.enabled = false;
        }

        if (HumAudioSource != null)
        {
            HumAudioSource.playOnAwake = false;
            HumAudioSource.loop = true;
            HumAudioSource.Stop();
        }

        // The scope starts dark and decorative until the tube is powered and warms.
        ResetPowerOutputsImmediate();
    }

    public override void Start()
    {
        base.Start();
        if (GM.CurrentAIManager != null && SpotlightLight != null)
        {
            // SetSpotlightActive repeats this deregistration on every state change.
            GM.CurrentAIManager.DeregisterSpotLight(SpotlightLight);
        }
        // Repeated after base.Start so the first frame begins at zero charge with the scope
        // disabled.
        ResetPowerOutputsImmediate();
    }

    private void OnDisable()
    {
        // Release order: silence the hum, switch off the light, drop the pack without sounds, then
        // blank the scope.
        StopHumImmediate();
        SetSpotlightActive(false);
        SetTetheredPack(null, playAudio: false);
        ResetPowerOutputsImmediate();
    }

    public override void OnDestroy()
    {
        StopHumImmediate();
        SetSpotlightActive(false);
        SetTetheredPack(null, playAudio: false);
        base.OnDestroy();
    }

    /// <summary>
    /// Clearing both caches forces a material refresh.
    /// </summary>
    public override void OnAttach()
    {
        base.OnAttach();
        m_lastAppliedGain = -1f;
        m_lastAppliedCharge = -1f;
        // Re-tethers at once. With dt of 0, UpdateVampirSystems applies the current state without
        // draining or moving the charge.
        UpdateTether();
        UpdateVampirSystems(0f);
    }

    public override void OnDetach()
    {
        // The tether is released before base.OnDetach runs.
        StopHumImmediate();
        SetSpotlightActive(false);
        SetTetheredPack(null, playAudio: false);
        ResetPowerOutputsImmediate();
        base.OnDetach();
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();
        // The tether is updated first so this frame's power and drain use the current pack.
        UpdateTether();
        UpdateVampirSystems(Time.deltaTime);
    }

    private void LateUpdate()
    {
        // Runs after Update, so the cable ends follow this frame's final positions of the scope
        // and the pack.
        UpdateCableVisual();
    }

    public void CyclePowerMode()
    {
        // Goes Off → TubeOnly → TubeAndIR → Off.
        StepPowerMode(1, loop: true);
    }

    /// <summary>
    /// Returns true only if the mode actually changed.
    /// </summary>
    public bool StepPowerMode(int delta, bool loop)
    {
        int currentIndex = (int)CurrentPowerMode;
        int nextIndex = currentIndex + delta;
        if (loop)
        {
            // The double modulo handles negative steps. From Off with delta -1: -1 % 3 = -1, +3 =
            // 2, % 3 = 2, which is TubeAndIR.
            nextIndex = ((nextIndex % 3) + 3) % 3;
        }
        else
        {
            // Without looping, a step past either end clamps to the same index and returns false.
            nextIndex = Mathf.Clamp(nextIndex, 0, 2);
        }

        if (nextIndex == currentIndex)
        {
            return false;
        }

        SetPowerMode((VampirPowerMode)nextIndex);
        return true;
    }

    public void SetPowerMode(VampirPowerMode mode)
    {
        if (CurrentPowerMode == mode) return;

        CurrentPowerMode = mode;
        if (EnableDebugLogging)
        {
            Debug.Log("[VampirScopeController] Power mode set to " + CurrentPowerMode.ToString());
        }
        // The new mode changes target brightness, so the next frame must push materials.
        m_lastAppliedGain = -1f;
    }

    public int GetPowerModeIndex()
    {
        return (int)CurrentPowerMode;
    }

    private void ResetPowerOutputsImmediate()
    {
        // Charge drops to zero at once, with no cool-down fade.
        m_tubeCharge = 0f;
        m_lastAppliedGain = -1f;
        m_lastAppliedCharge = -1f;
        // Cleared without playing the off sound. The next power-on will still play the on sound.
        m_wasTubePowered = false;

        StopHumImmediate();
        SetSpotlightActive(false);

        if (PScope != null)
        {
            PScope.isDecorative = true;
            PScope.nightVisionManualGainFactor = 0f;
            PScope.reticleIllumination = Color.black;
            PScope.enabled = false;
        }
    }

    private void UpdateVampirSystems(float dt)
    {
        // With RequireBatteryPack off, the scope is always powered and battery level counts as
        // full, so there is no dimming.
        bool hasPower = true;
        float batteryNorm = 1f;

        if (RequireBatteryPack)
        {
            // A tethered pack with no charge counts the same as no pack.
            if (m_tetheredPack != null && m_tetheredPack.HasCharge())
            {
                batteryNorm = m_tetheredPack.GetChargeNormalized();
            }
            else
            {
                hasPower = false;
                batteryNorm = 0f;
            }
        }

        bool tubePowered = hasPower && (CurrentPowerMode == VampirPowerMode.TubeOnly || CurrentPowerMode == VampirPowerMode.TubeAndIR);
        bool spotlightPowered = hasPower && CurrentPowerMode == VampirPowerMode.TubeAndIR;

        // Runs only on frames where tube power changes. The sound plays at the pack's socket when
        // configured and tethered.
        if (tubePowered != m_wasTubePowered)
        {
            m_wasTubePowered = tubePowered;
            Vector3 soundPos = transform.position;
            if (PlayPowerAudioAtBatteryPack && m_tetheredPack != null)
            {
                soundPos = m_tetheredPack.GetCableSocketPosition();
            }

            if (tubePowered)
            {
                if (TubePowerOnSound != null) SM.PlayGenericSound(TubePowerOnSound, soundPos);
            }
            else
            {
                if (TubePowerOffSound != null) SM.PlayGenericSound(TubePowerOffSound, soundPos);
            }
        }

        // Only with dt above 0. The zero-dt call from OnAttach never drains the pack.
        if (RequireBatteryPack && m_tetheredPack != null && dt > 0f)
        {
            if (hasPower)
            {
                float drainThisFrame = 0f;
                if (tubePowered) drainThisFrame += TubeDrainPerSecond * dt;
                if (spotlightPowered) drainThisFrame += SpotlightDrainPerSecond * dt;
                if (drainThisFrame > 0f)
                {
                    m_tetheredPack.DrainCharge(drainThisFrame);
                }
            }
        }

        // The spotlight turns on or off instantly. It has no warm-up.
        SetSpotlightActive(spotlightPowered);

        float targetLevel = tubePowered ? 1.0f : 0.0f;
        if (dt > 0f)
        {
            // Example: WarmUpDuration 1.5 and dt 0.02 gives a step of about 0.0133, so full
            // warm-up takes about 75 frames. Cool-down at 0.8 s moves 0.025 per frame.
            float transitionTime = tubePowered ? Mathf.Max(0.05f, WarmUpDuration) : Mathf.Max(0.05f, CoolDownDuration);
            m_tubeCharge = Mathf.MoveTowards(m_tubeCharge, targetLevel, dt / transitionTime);
        }

        // Losing power cuts the hum at once. Switching to Off with power still present lets the
        // hum fade out with m_tubeCharge as it cools.
        if (!hasPower)
        {
            StopHumImmediate();
        }
        else
        {
            UpdateHumLoop(m_tubeCharge);
        }

        // Report live hum state to the tethered battery pack
        if (m_tetheredPack != null)
        {
            m_tetheredPack.SetHumState(this, m_tubeCharge, hasPower, spotlightPowered);
        }

        // Audio, drain and spotlight are handled above this line, so they still work without a
        // PScope.
        if (PScope == null) return;

        // Snaps the charge to 0 once it has cooled. Setting the caches to 0 means the next warm-up
        // refreshes as soon as gain passes 0.002.
        if (m_tubeCharge <= 0.001f && !tubePowered)
        {
            m_tubeCharge = 0f;
            // The scope is disabled only once, not every dark frame.
            if (!PScope.isDecorative || PScope.enabled)
            {
                PScope.isDecorative = true;
                PScope.nightVisionManualGainFactor = 0f;
                PScope.reticleIllumination = Color.black;
                PScope.enabled = false;
                m_lastAppliedGain = 0f;
                m_lastAppliedCharge = 0f;
            }
        }
        else
        {
            // Reached while warming, while powered, or while still cooling after power is cut.
            PScope.isDecorative = false;
            if (!PScope.enableNightvision)
            {
                PScope.enableNightvision = true;
            }
            if (!PScope.enabled)
            {
                PScope.enabled = true;
            }

            float brightnessScale = 1.0f;
            // Example: threshold 0.15 and battery 0.075 give ratio 0.5 and a base scale of 0.675.
            // Perlin noise from 0 to 1 multiplies that by 0.75 to 1, so brightness flickers
            // between about 0.51 and 0.675.
            if (RequireBatteryPack && LowBatteryThreshold > 0.001f && batteryNorm < LowBatteryThreshold)
            {
                float ratio = Mathf.Clamp01(batteryNorm / LowBatteryThreshold);
                float noise = Mathf.PerlinNoise(Time.time * 14f, 0.37f);
                brightnessScale = Mathf.Lerp(0.35f, 1.0f, ratio) * Mathf.Lerp(0.75f, 1.0f, noise);
            }

            // Example: charge 0.5, TargetManualGain 1 and no dimming give a gain of 0.5.
            float finalGain = Mathf.Clamp01(m_tubeCharge * TargetManualGain * brightnessScale);
            Color baseReticleCol = m_initialReticleColor;
            if (ReticleColors != null && ReticleColors.Count > 0)
            {
                // The index is clamped so an out-of-range ReticleColorIndex still picks a valid
                // colour.
                int idx = Mathf.Clamp(ReticleColorIndex, 0, ReticleColors.Count - 1);
                baseReticleCol = ReticleColors[idx];
            }
            
            // The fields are assigned every frame, but UpdateMaterials runs only when gain or
            // charge has moved more than 0.002 since it last ran.
            bool needsMaterialUpdate = Mathf.Abs(finalGain - m_lastAppliedGain) > 0.002f ||
                                       Mathf.Abs(m_tubeCharge - m_lastAppliedCharge) > 0.002f;

            PScope.nightVisionManualGainFactor = finalGain;
            PScope.reticleIllumination = baseReticleCol * m_tubeCharge;

            if (needsMaterialUpdate)
            {
                PScope.UpdateMaterials();
                m_lastAppliedGain = finalGain;
                m_lastAppliedCharge = m_tubeCharge;
            }
        }
    }

    private void UpdateHumLoop(float normalizedLevel)
    {
        if (HumAudioSource == null) return;

        // A charge this low counts as dark, and the hum stops.
        if (normalizedLevel <= 0.001f)
        {
            StopHumImmediate();
            return;
        }

        // A clip and random base volume and pitch are chosen only when playback starts. After
        // that, only charge changes the sound.
        if (!HumAudioSource.isPlaying)
        {
            if (HumLoopAudio != null && HumLoopAudio.Clips != null && HumLoopAudio.Clips.Count > 0)
            {
                AudioClip selectedClip = HumLoopAudio.Clips[UnityEngine.Random.Range(0, HumLoopAudio.Clips.Count)];
                // If the chosen clip is null, the clip already on the source is kept.
                if (selectedClip != null)
                {
                    HumAudioSource.clip = selectedClip;
                }
                m_humBaseVolume = UnityEngine.Random.Range(HumLoopAudio.VolumeRange.x, HumLoopAudio.VolumeRange.y);
                m_humBasePitch = UnityEngine.Random.Range(HumLoopAudio.PitchRange.x, HumLoopAudio.PitchRange.y);
            }
            else
            {
                m_humBaseVolume = 1.0f;
                m_humBasePitch = 1.0f;
            }

            // With no clip, nothing plays. Since the source stays stopped, this branch runs again
            // next frame and rolls new values.
            if (HumAudioSource.clip != null)
            {
                HumAudioSource.loop = true;
                HumAudioSource.volume = m_humBaseVolume * HumMaxVolume * normalizedLevel;
                HumAudioSource.pitch = m_humBasePitch * Mathf.Lerp(HumMinPitch, HumMaxPitch, normalizedLevel);
                HumAudioSource.Play();
            }
        }
        else
        {
            // While the loop plays, volume and pitch track the charge. Example: HumMaxVolume 0.25
            // at charge 0.5 gives 0.125 × base volume.
            HumAudioSource.volume = m_humBaseVolume * HumMaxVolume * normalizedLevel;
            HumAudioSource.pitch = m_humBasePitch * Mathf.Lerp(HumMinPitch, HumMaxPitch, normalizedLevel);
        }
    }

    private void StopHumImmediate()
    {
        if (HumAudioSource != null && HumAudioSource.isPlaying)
        {
            HumAudioSource.Stop();
        }
    }

    private void SetSpotlightActive(bool active)
    {
        // Returns early only when both the flag and the light object's active state already match.
        // An object toggled from elsewhere is therefore corrected here.
        if (m_spotlightActive == active && (SpotlightLight == null || SpotlightLight.gameObject.activeSelf == active))
        {
            return;
        }

        m_spotlightActive = active;

        // Deregistration runs on every transition, on and off alike.
        if (GM.CurrentAIManager != null && SpotlightLight != null)
        {
            GM.CurrentAIManager.DeregisterSpotLight(SpotlightLight);
        }

        if (active)
        {
            if (SpotlightLight != null)
            {
                // The light GameObject is activated with its Light component left disabled. The
                // IRLight is enabled with SetLight(false).
                SpotlightLight.gameObject.SetActive(true);
                SpotlightLight.enabled = false;
            }
            if (SpotlightIR != null)
            {
                SpotlightIR.enabled = true;
                SpotlightIR.SetLight(false);
            }
        }
        else
        {
            if (SpotlightIR != null)
            {
                SpotlightIR.enabled = false;
                SpotlightIR.SetLight(false);
            }
            if (SpotlightLight != null)
            {
                SpotlightLight.enabled = false;
                SpotlightLight.gameObject.SetActive(false);
            }
        }
    }

    private void UpdateTether()
    {
        // Without a pack requirement, any tether is dropped silently and no search is done.
        if (!RequireBatteryPack)
        {
            if (m_tetheredPack != null)
            {
                SetTetheredPack(null, playAudio: false);
            }
            return;
        }

        Vector3 scopeSocketPos = CableSocket != null ? CableSocket.position : transform.position;

        if (m_tetheredPack != null)
        {
            // An inactive pack, or one reporting a tether to another scope, is dropped without the
            // unplug sound.
            if (!m_tetheredPack.gameObject.activeInHierarchy || m_tetheredPack.IsTetheredToOther(this))
            {
                SetTetheredPack(null, playAudio: false);
            }
            else
            {
                Vector3 packSocketPos = m_tetheredPack.GetCableSocketPosition();
                float dist = Vector3.Distance(scopeSocketPos, packSocketPos);
                // Pulling past CableDetachDistance unplugs the cable with the unplug sound.
                if (dist > CableDetachDistance)
                {
                    SetTetheredPack(null, playAudio: true);
                }
            }
        }

        // A search runs when there is no pack or the current pack is not worn, so a worn pack can
        // take over from one lying in the world.
        if (m_tetheredPack == null || !m_tetheredPack.IsWornByPlayer())
        {
            VampirBatteryPack best = FindBestPack(scopeSocketPos);
            if (best != null && best != m_tetheredPack)
            {
                // An existing tether is replaced only by a worn pack. With no tether, any pack
                // found is used. Example: a world pack at 1.0 m gives way to a worn pack at 1.2 m.
                if (m_tetheredPack == null || best.IsWornByPlayer())
                {
                    SetTetheredPack(best, playAudio: true);
                }
            }
        }
    }

    /// <summary>
    /// Priority order: worn with charge, worn any, world with charge, world any. Each is the
    /// nearest within CableAttachDistance, and ties go to the later pack in ActivePacks because of
    /// the &lt;= checks.
    /// </summary>
    private VampirBatteryPack FindBestPack(Vector3 scopeSocketPos)
    {
        VampirBatteryPack bestWornWithCharge = null;
        float bestWornChargeDist = CableAttachDistance;

        VampirBatteryPack bestWornAny = null;
        float bestWornAnyDist = CableAttachDistance;

        VampirBatteryPack bestWorldWithCharge = null;
        float bestWorldChargeDist = CableAttachDistance;

        VampirBatteryPack bestWorldAny = null;
        float bestWorldAnyDist = CableAttachDistance;

        List<VampirBatteryPack> activePacks = VampirBatteryPack.ActivePacks;
        for (int i = 0; i < activePacks.Count; i++)
        {
            VampirBatteryPack pack = activePacks[i];
            if (pack == null || !pack.gameObject.activeInHierarchy) continue;

            // Packs reporting a tether to another scope are skipped.
            if (pack.IsTetheredToOther(this)) continue;

            Vector3 packSocketPos = pack.GetCableSocketPosition();
            float dist = Vector3.Distance(scopeSocketPos, packSocketPos);
            if (dist > CableAttachDistance) continue;

            bool hasCharge = pack.HasCharge();

            if (pack.IsWornByPlayer())
            {
                if (hasCharge && dist <= bestWornChargeDist)
                {
                    bestWornChargeDist = dist;
                    bestWornWithCharge = pack;
                }
                if (dist <= bestWornAnyDist)
                {
                    bestWornAnyDist = dist;
                    bestWornAny = pack;
                }
            }
            else
            {
                if (hasCharge && dist <= bestWorldChargeDist)
                {
                    bestWorldChargeDist = dist;
                    bestWorldWithCharge = pack;
                }
                if (dist <= bestWorldAnyDist)
                {
                    bestWorldAnyDist = dist;
                    bestWorldAny = pack;
                }
            }
        }

        if (bestWornWithCharge != null) return bestWornWithCharge;
        if (bestWornAny != null) return bestWornAny;
        if (bestWorldWithCharge != null) return bestWorldWithCharge;
        return bestWorldAny;
    }

    private void SetTetheredPack(VampirBatteryPack pack, bool playAudio)
    {
        // Assigning the current pack again does nothing, with no claim, release or sound.
        if (m_tetheredPack == pack) return;

        if (pack != null)
        {
            // The new pack is claimed first. If the claim fails, the old tether stays untouched.
            if (!pack.TryClaimTether(this))
            {
                return;
            }
        }

        VampirBatteryPack previousPack = m_tetheredPack;
        bool wasConnected = previousPack != null;

        if (previousPack != null)
        {
            // The old pack is released only after the new claim has succeeded.
            previousPack.ReleaseTether(this);
        }

        m_tetheredPack = pack;

        Vector3 soundPos = CableSocket != null ? CableSocket.position : transform.position;

        if (m_tetheredPack != null)
        {
            if (playAudio && CablePlugSound != null)
            {
                SM.PlayGenericSound(CablePlugSound, soundPos);
            }
            if (EnableDebugLogging)
            {
                Debug.Log("[VampirScopeController] Cable connected to pack: " + m_tetheredPack.name);
            }
        }
        else
        {
            // When disconnecting, the hum stops and the cable hides. The unplug sound plays only
            // if a pack was actually connected.
            StopHumImmediate();
            if (wasConnected)
            {
                if (playAudio && CableUnplugSound != null)
                {
                    SM.PlayGenericSound(CableUnplugSound, soundPos);
                }
            }
            if (CableRenderer != null)
            {
                CableRenderer.enabled = false;
            }
            if (EnableDebugLogging && wasConnected)
            {
                Debug.Log("[VampirScopeController] Cable disconnected from pack.");
            }
        }

        // The battery level may differ under the new pack, so the next frame refreshes materials.
        m_lastAppliedGain = -1f;
    }

    private void UpdateCableVisual()
    {
        if (CableRenderer == null) return;

        if (!RequireBatteryPack || m_tetheredPack == null)
        {
            if (CableRenderer.enabled)
            {
                CableRenderer.enabled = false;
            }
            return;
        }

        // Re-clamped here so a value outside 4..32 set at runtime cannot reach the LineRenderer.
        int segments = Mathf.Clamp(CableSegments, 4, 32);
        if (m_cablePoints == null || m_cablePoints.Length != segments)
        {
            m_cablePoints = new Vector3[segments];
            CableRenderer.positionCount = segments;
        }

        Vector3 scopeSocketPos = CableSocket != null ? CableSocket.position : transform.position;
        Vector3 packSocketPos = m_tetheredPack.GetCableSocketPosition();

        float dist = Vector3.Distance(scopeSocketPos, packSocketPos);
        // Example: detach distance 1.6 and distance 1.0 give slack 0.6. At sag 0.25 the control
        // point sits 0.15 m below the midpoint. At full stretch the slack floors at 0.05.
        float slack = Mathf.Max(0.05f, CableDetachDistance - dist);
        Vector3 midControl = ((scopeSocketPos + packSocketPos) * 0.5f) + (Vector3.down * (slack * CableSag));

        for (int i = 0; i < segments; i++)
        {
            float t = (float)i / (segments - 1);
            float invT = 1.0f - t;
            // A quadratic Bezier curve from the scope socket to the pack socket. At t = 0.5 the
            // control weight is 0.5, so the cable dips by half the control offset: 0.075 m in the
            // example above.
            m_cablePoints[i] = (invT * invT * scopeSocketPos) + (2.0f * invT * t * midControl) + (t * t * packSocketPos);
        }

        CableRenderer.useWorldSpace = true;
        CableRenderer.enabled = true;
        CableRenderer.SetPositions(m_cablePoints);
    }

    [ContextMenu("Copy Existing PIPScopeController Component")]
    public void CopyExistingPIPScopeControllerComponent()
    {
        PIPScopeController[] controllers = GetComponents<PIPScopeController>();
        PIPScopeController source = null;
        for (int i = 0; i < controllers.Length; i++)
        {
            if (controllers[i] != null && controllers[i] != this)
            {
                source = controllers[i];
                break;
            }
        }

        if (source == null)
        {
            Debug.LogError("[VampirScopeController] No sibling PIPScopeController component found to copy on " + gameObject.name);
            return;
        }

        Type t = typeof(PIPScopeController);
        // Walks PIPScopeController and its base types up to MonoBehaviour. DeclaredOnly copies
        // each field once, at the level that declares it. Fields declared in VampirScopeController
        // itself are not copied.
        while (t != null && t != typeof(MonoBehaviour))
        {
            FieldInfo[] fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            foreach (FieldInfo field in fields)
            {
                if (!field.IsStatic && !field.IsNotSerialized)
                {
                    // Copies only public or [SerializeField] instance fields that are not marked
                    // NonSerialized.
                    if (field.IsPublic || Attribute.IsDefined(field, typeof(SerializeField)))
                    {
                        field.SetValue(this, field.GetValue(source));
                    }
                }
            }
            t = t.BaseType;
        }

        // Rebind any sibling/child references from the source to self
        Transform root = this.transform.root;

        // PIPScopeInteraction on interactors
        PIPScopeInteraction[] interactions = root.GetComponentsInChildren<PIPScopeInteraction>(true);
        foreach (var ia in interactions)
        {
            // Only interactions that pointed at the source component are repointed.
            if (ia != null && ia.Controller == source)
            {
                ia.Controller = this;
            }
        }

        // VampirSwitchInteraction on power switches
        VampirSwitchInteraction[] switches = root.GetComponentsInChildren<VampirSwitchInteraction>(true);
        foreach (var sw in switches)
        {
            // Unlike the interactions, switches are bound only when they have no controller, so an
            // existing assignment is left alone.
            if (sw != null && sw.Controller == null)
            {
                sw.Controller = this;
            }
        }

        // Attachment interface binding
        FVRFireArmAttachment[] attachments = root.GetComponentsInChildren<FVRFireArmAttachment>(true);
        for (int i = 0; i < attachments.Length; i++)
        {
            // Attachments whose interface was the source component now use this one.
            if (attachments[i] != null && attachments[i].AttachmentInterface == source)
            {
                attachments[i].AttachmentInterface = this;
            }
        }

        Debug.Log("[VampirScopeController] Copied fields and rebound child references from existing PIPScopeController. Please click Apply on the prefab / save the scene and remove the old PIPScopeController component.");
    }
}
