/*
 * Holds a battery charge that loses charge through DrainCharge calls and refills at a fixed rate
 * once no drain has happened for RechargeDelay seconds. One scope at a time claims the pack with
 * TryClaimTether, reports its hum level and load through SetHumState, and gives it up with
 * ReleaseTether; the pack also drops the claim itself when that scope's object goes inactive. Each
 * FVRUpdate advances the recharge, eases the needle toward the charge level, and starts, adjusts
 * or stops the hum loop from the state the claiming scope last reported. A pack drained to zero
 * stays locked out of HasCharge until recharge lifts it back to ResumeChargeThreshold.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

public class VampirBatteryPack : FVRPhysicalObject
{
	[Header("Vampir Battery Pack")]
	[Tooltip("Transform on the battery pack where the power cable attaches.")]
	public Transform CableSocket;

	[Tooltip("Enables verbose console logging for debugging.")]
	public bool EnableDebugLogging = false;

	/// <summary>
	/// Shared by all instances: Awake adds a pack without duplicates and OnDestroy removes it, so
	/// the list holds every pack that has woken and not yet been destroyed.
	/// </summary>
	public static List<VampirBatteryPack> ActivePacks = new List<VampirBatteryPack>();

	[Tooltip("Maximum battery capacity in charge units (e.g., 1200 = 20 minutes at 1 unit/sec).")]
	public float MaxCapacity = 1200f;

	[Tooltip("Initial battery charge when spawned.")]
	public float StartingCharge = 1200f;

	[Tooltip("If enabled, the battery pack never runs out of power.")]
	public bool InfiniteBattery = false;

	[Header("Passive Recharge")]
	[Tooltip("Charge units restored per second when not actively draining. Set to 0 to disable passive recharge.")]
	public float PassiveRechargeRate = 4f;

	[Tooltip("Seconds after power stops draining before passive recharge begins.")]
	public float RechargeDelay = 2f;

	/// <summary>
	/// With MaxCapacity 1200 and threshold 0.1, a drained pack must climb back to 120 units; at 4
	/// units/sec after the 2 s delay, that takes 30 seconds.
	/// </summary>
	[Tooltip("Normalized battery level (0 to 1) a depleted pack must reach before it can power the scope again.")]
	[Range(0.01f, 1f)]
	public float ResumeChargeThreshold = 0.1f;

	[Header("Vibrator Power Supply Audio")]
	[Tooltip("Dedicated looping AudioSource on the backpack canister for the electromechanical vibrator hum (Loop = true, Play On Awake = false).")]
	public AudioSource HumAudioSource;

	[Tooltip("Optional AudioEvent providing clip, volume, and pitch range for the backpack hum loop.")]
	public AudioEvent HumLoopAudio;

	[Tooltip("Maximum volume multiplier for the backpack hum loop when fully warmed up.")]
	[Range(0f, 1f)]
	public float HumMaxVolume = 0.4f;

	[Tooltip("Pitch multiplier for the backpack hum loop at minimum charge.")]
	public float HumMinPitch = 0.75f;

	[Tooltip("Pitch multiplier for the backpack hum loop at full charge.")]
	public float HumMaxPitch = 1f;

	[Tooltip("Extra volume multiplier applied while the IR spotlight load is active.")]
	public float SpotlightHumVolumeMult = 1.15f;

	[Tooltip("Extra pitch multiplier applied while the IR spotlight load is active.")]
	public float SpotlightHumPitchMult = 1.05f;

	/// <summary>
	/// Rolled from the HumLoopAudio ranges only when the loop starts, then held while it keeps
	/// playing, so per-frame updates scale a fixed base.
	/// </summary>
	private float m_humBaseVolume = 1f;
	private float m_humBasePitch = 1f;

	[Header("Analog Battery Needle")]
	[Tooltip("Optional transform for an analog voltmeter needle rotating from 0% to 100%.")]
	public Transform NeedleTransform;

	[Tooltip("Local rotation axis of the analog battery needle.")]
	public FVRPhysicalObject.Axis NeedleAxis = FVRPhysicalObject.Axis.Z;

	[Tooltip("Local rotation angle in degrees when battery is at 0%.")]
	public float NeedleAngleEmpty = -60f;

	[Tooltip("Local rotation angle in degrees when battery is at 100%.")]
	public float NeedleAngleFull = 60f;

	[Tooltip("Smoothing speed for the analog needle rotation.")]
	public float NeedleLerpSpeed = 8f;

	private float m_currentCharge;
	private float m_currentNeedleAngle;

	private VampirScopeController m_tetheredScope;
	private float m_externalHumLevel;
	private bool m_externalHumPowerActive;
	private bool m_isSpotlightLoad;

	// Passive recharge state
	private float m_timeSinceLastDrain;
	/// <summary>
	/// Set only when a drain reaches zero and cleared only by recharge passing
	/// ResumeChargeThreshold; while it is set, HasCharge is false even though charge is above zero.
	/// </summary>
	private bool m_isDepleted;

	public override void Awake()
	{
		base.Awake();

		// The Max guards the clamp's upper bound against a zero or negative capacity.
		m_currentCharge = Mathf.Clamp(StartingCharge, 0f, Mathf.Max(0.01f, MaxCapacity));
		// A pack that spawns empty starts locked and must recover past the threshold first.
		m_isDepleted = m_currentCharge <= 0f;
		// Starting the counter at the delay lets recharge begin on the first frame.
		m_timeSinceLastDrain = RechargeDelay; // allow immediate recharge on spawn
		// The needle starts at its target, so it does not sweep on spawn; for example, 600/1200
		// gives 0.5, which is 0° with the default -60/60 angles.
		m_currentNeedleAngle = Mathf.Lerp(NeedleAngleEmpty, NeedleAngleFull, GetChargeNormalized());

		if (!ActivePacks.Contains(this))
		{
			ActivePacks.Add(this);
		}

		if (HumAudioSource != null)
		{
			HumAudioSource.playOnAwake = false;
			HumAudioSource.loop = true;
			HumAudioSource.Stop();
		}

		ApplyNeedleRotation(m_currentNeedleAngle);

		if (EnableDebugLogging)
			Debug.Log("[VampirBatteryPack] Registered battery pack with charge " + m_currentCharge.ToString("F1"));
	}

	/// <summary>
	/// Clears the reported hum state but keeps the tether claim itself.
	/// </summary>
	private void OnDisable()
	{
		m_externalHumPowerActive = false;
		m_externalHumLevel = 0f;
		m_isSpotlightLoad = false;
		StopHumImmediate();
	}

	public override void OnDestroy()
	{
		StopHumImmediate();
		m_tetheredScope = null;

		if (ActivePacks.Contains(this))
		{
			ActivePacks.Remove(this);
		}
		base.OnDestroy();
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();

		// Passive recharge — restores charge slowly when not draining
		m_timeSinceLastDrain += Time.deltaTime;

		// Skipped for an infinite battery or a zero rate; the delay counter keeps growing
		// regardless.
		if (!InfiniteBattery && PassiveRechargeRate > 0f && m_timeSinceLastDrain >= RechargeDelay)
		{
			if (m_currentCharge < MaxCapacity)
			{
				// Min stops at capacity. Example: 119.9 + 4 × 0.05 = 120.1, which is 0.1001 of
				// 1200, so the unlock check below passes.
				m_currentCharge = Mathf.Min(MaxCapacity, m_currentCharge + PassiveRechargeRate * Time.deltaTime);

				// Unlocks once charge rises above the resume threshold (10% by default)
				if (m_isDepleted && GetChargeNormalized() >= ResumeChargeThreshold)
				{
					m_isDepleted = false;
					if (EnableDebugLogging)
						Debug.Log("[VampirBatteryPack] Battery recovered above resume threshold on " + gameObject.name);
				}
			}
		}

		if (NeedleTransform != null)
		{
			float targetAngle = Mathf.Lerp(NeedleAngleEmpty, NeedleAngleFull, GetChargeNormalized());
			// Each frame closes deltaTime × NeedleLerpSpeed of the remaining gap, about 9% at 90
			// fps and speed 8; Lerp clamps t at 1, so a long frame snaps straight to target.
			m_currentNeedleAngle = Mathf.Lerp(m_currentNeedleAngle, targetAngle, Time.deltaTime * NeedleLerpSpeed);
			ApplyNeedleRotation(m_currentNeedleAngle);
		}

		// A scope deactivated without calling ReleaseTether loses its claim here, which frees the
		// pack for another scope.
		if (m_tetheredScope != null && !m_tetheredScope.gameObject.activeInHierarchy)
		{
			m_tetheredScope = null;
			m_externalHumPowerActive = false;
			m_externalHumLevel = 0f;
			m_isSpotlightLoad = false;
		}

		// The hum needs a claiming scope that reports power on and a pack that HasCharge; a locked
		// pack stays silent whatever the scope reports.
		if (m_tetheredScope == null || !m_externalHumPowerActive || !HasCharge())
			StopHumImmediate();
		else
			UpdateHumLoop(m_externalHumLevel, m_isSpotlightLoad);
	}

	/// <summary>
	/// False when the pack is unclaimed or claimed by this same scope.
	/// </summary>
	public bool IsTetheredToOther(VampirScopeController scope)
	{
		return m_tetheredScope != null && m_tetheredScope != scope;
	}

	/// <summary>
	/// The claim is exclusive; the current holder claiming again succeeds without change.
	/// </summary>
	public bool TryClaimTether(VampirScopeController scope)
	{
		if (scope == null)
			return false;
		if (m_tetheredScope != null && m_tetheredScope != scope)
			return false;
		m_tetheredScope = scope;
		return true;
	}

	/// <summary>
	/// Ignored unless the caller holds the claim, so a stale scope cannot clear another's tether.
	/// </summary>
	public void ReleaseTether(VampirScopeController scope)
	{
		if (m_tetheredScope == scope)
		{
			m_tetheredScope = null;
			m_externalHumPowerActive = false;
			m_externalHumLevel = 0f;
			m_isSpotlightLoad = false;
			StopHumImmediate();
		}
	}

	/// <summary>
	/// Reports from any scope other than the holder are dropped; level is clamped to 0..1.
	/// </summary>
	public void SetHumState(VampirScopeController scope, float level, bool powerActive, bool spotlightLoad)
	{
		if (m_tetheredScope != scope)
			return;
		m_externalHumPowerActive = powerActive;
		m_externalHumLevel = Mathf.Clamp01(level);
		m_isSpotlightLoad = spotlightLoad;
	}

	public bool IsWornByPlayer()
	{
		// True only while the pack sits in a quickbelt slot whose IsPlayer is set.
		return QuickbeltSlot != null && QuickbeltSlot.IsPlayer;
	}

	public Vector3 GetCableSocketPosition()
	{
		// Falls back to the pack's own origin when no socket is assigned.
		return CableSocket != null ? CableSocket.position : transform.position;
	}

	public bool HasCharge()
	{
		return InfiniteBattery || (!m_isDepleted && m_currentCharge > 0f);
	}

	public float GetChargeNormalized()
	{
		if (InfiniteBattery)
			return 1f;
		// Avoids dividing by a zero or negative capacity.
		if (MaxCapacity <= 0f)
			return 0f;
		return Mathf.Clamp01(m_currentCharge / MaxCapacity);
	}

	/// <summary>
	/// Any positive drain resets the recharge delay, so steady draining, even while locked, keeps
	/// recharge from starting.
	/// </summary>
	public void DrainCharge(float amount)
	{
		if (InfiniteBattery || amount <= 0f)
			return;

		m_timeSinceLastDrain = 0f;

		float wasCharge = m_currentCharge;
		m_currentCharge = Mathf.Max(0f, m_currentCharge - amount);

		if (m_currentCharge <= 0f)
		{
			m_isDepleted = true;
			// Logs only on the step from positive charge to zero, not on repeated drains at zero.
			if (EnableDebugLogging && wasCharge > 0f)
				Debug.Log("[VampirBatteryPack] Battery depleted on " + gameObject.name);
		}
	}

	private void UpdateHumLoop(float normalizedLevel, bool spotlightLoad)
	{
		if (HumAudioSource == null)
			return;

		// A near-zero level is treated as off rather than as an inaudible loop.
		if (normalizedLevel <= 0.001f)
		{
			StopHumImmediate();
			return;
		}

		float volumeMult = spotlightLoad ? SpotlightHumVolumeMult : 1f;
		float pitchMult = spotlightLoad ? SpotlightHumPitchMult : 1f;

		if (!HumAudioSource.isPlaying)
		{
			// Without a usable AudioEvent, whatever clip is already on the source plays at base
			// volume and pitch 1.
			if (HumLoopAudio != null && HumLoopAudio.Clips != null && HumLoopAudio.Clips.Count > 0)
			{
				AudioClip clip = HumLoopAudio.Clips[Random.Range(0, HumLoopAudio.Clips.Count)];
				if (clip != null)
				{
					HumAudioSource.clip = clip;
				}
				m_humBaseVolume = Random.Range(HumLoopAudio.VolumeRange.x, HumLoopAudio.VolumeRange.y);
				m_humBasePitch = Random.Range(HumLoopAudio.PitchRange.x, HumLoopAudio.PitchRange.y);
			}
			else
			{
				m_humBaseVolume = 1f;
				m_humBasePitch = 1f;
			}

			// With no clip nothing plays, and this branch runs again next frame.
			if (HumAudioSource.clip != null)
			{
				HumAudioSource.loop = true;
				// Example: base 1, HumMaxVolume 0.4, level 0.5 and spotlight 1.15 give volume
				// 0.23; pitch is 1 × Lerp(0.75, 1, 0.5) × 1.05 ≈ 0.919.
				HumAudioSource.volume = m_humBaseVolume * HumMaxVolume * normalizedLevel * volumeMult;
				HumAudioSource.pitch = m_humBasePitch * Mathf.Lerp(HumMinPitch, HumMaxPitch, normalizedLevel) * pitchMult;
				HumAudioSource.Play();
			}
		}
		else
		{
			HumAudioSource.volume = m_humBaseVolume * HumMaxVolume * normalizedLevel * volumeMult;
			HumAudioSource.pitch = m_humBasePitch * Mathf.Lerp(HumMinPitch, HumMaxPitch, normalizedLevel) * pitchMult;
		}
	}

	private void StopHumImmediate()
	{
		if (HumAudioSource != null && HumAudioSource.isPlaying)
		{
			HumAudioSource.Stop();
		}
	}

	private void ApplyNeedleRotation(float angle)
	{
		if (NeedleTransform == null)
			return;

		Vector3 euler = Vector3.zero;
		// Any axis other than X or Y uses Z; the other two angles are set to zero.
		if (NeedleAxis == FVRPhysicalObject.Axis.X)
			euler.x = angle;
		else if (NeedleAxis == FVRPhysicalObject.Axis.Y)
			euler.y = angle;
		else
			euler.z = angle;

		NeedleTransform.localEulerAngles = euler;
	}

	/// <summary>
	/// Editor menu action that moves serialized FVRPhysicalObject state from another such component
	/// on the same GameObject onto this one.
	/// </summary>
	[ContextMenu("Copy Existing FVRPhysicalObject Component")]
	public void CopyExistingFVRPhysicalObjectComponent()
	{
		FVRPhysicalObject[] physicalObjects = GetComponents<FVRPhysicalObject>();
		FVRPhysicalObject sibling = null;
		// Takes the first other FVRPhysicalObject found.
		for (int i = 0; i < physicalObjects.Length; i++)
		{
			if (physicalObjects[i] != null && physicalObjects[i] != this)
			{
				sibling = physicalObjects[i];
				break;
			}
		}

		if (sibling == null)
		{
			Debug.LogError("[VampirBatteryPack] No sibling FVRPhysicalObject component found to copy on " + gameObject.name);
			return;
		}

		// Walk the FVRPhysicalObject hierarchy and copy each field
		System.Type t = typeof(FVRPhysicalObject);
		// Starts at FVRPhysicalObject, so fields declared on this class are not copied, and stops
		// before MonoBehaviour, so Unity's own base fields are left alone.
		while (t != null && t != typeof(MonoBehaviour))
		{
			System.Reflection.FieldInfo[] fields = t.GetFields(
				System.Reflection.BindingFlags.Public |
				System.Reflection.BindingFlags.NonPublic |
				System.Reflection.BindingFlags.Instance |
				System.Reflection.BindingFlags.DeclaredOnly);

			for (int i = 0; i < fields.Length; i++)
			{
				System.Reflection.FieldInfo field = fields[i];
				// Same filter Unity serialization uses: public or [SerializeField] instance fields
				// that are not [NonSerialized].
				if (field.IsStatic || field.IsNotSerialized)
					continue;

				if (field.IsPublic || System.Attribute.IsDefined(field, typeof(SerializeField)))
				{
					field.SetValue(this, field.GetValue(sibling));
				}
			}

			t = t.BaseType;
		}

		// Rebind any child FVRQuickBeltSlot.AffixedTo references only (do NOT touch the object's own parent slot).
		FVRQuickBeltSlot[] allSlots = GetComponentsInChildren<FVRQuickBeltSlot>(true);
		for (int i = 0; i < allSlots.Length; i++)
		{
			// Only slots affixed to the old component are retargeted; other slots keep their
			// links.
			if (allSlots[i] != null && allSlots[i].GetAffixedTo() == sibling)
			{
				allSlots[i].SetAffixedTo(this);
			}
		}

		Debug.Log("[VampirBatteryPack] Copied fields and rebound child slots from existing FVRPhysicalObject. Please click Apply on the prefab / save the scene and remove the old FVRPhysicalObject component.");
	}
}
