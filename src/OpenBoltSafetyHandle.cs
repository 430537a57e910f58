/*
 * Lets the player pin an open bolt at its forward stop or at its lock position, and blocks firing
 * while it is pinned. Start reads the base class's private bolt Z values and flags by reflection,
 * caches the originals, and builds an extra stop point at the lock distance. Every toggle goes
 * through SetSafetyState, which rewrites those fields, swaps the rear stop point, clears the
 * receiver's trigger flag, and restores them all on release. Toggles come from quick trigger taps
 * (hovering, or a short held grab), from pushing or pulling the hand along a chosen axis during a
 * grab, or from SimpleInteraction. m_lastToggleFrame allows at most one toggle per frame, and
 * while engaged EnforceSafetyLock snaps the bolt back in both FVRUpdate and LateUpdate.
 */
using System;
using System.Reflection;
using UnityEngine;
using FistVR;

/// <summary>
/// Adds a manual safety lock to a charging handle or open-bolt receiver.
/// Engaging the safety freezes the bolt at the rear (locked) or forward position,
/// blocks firing behaviors, and mechanically holds the bolt in place every frame.
/// </summary>
public class OpenBoltSafetyHandle : OpenBoltReceiverBolt
{
    [Header("Debug Settings")]
    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;
    [Header("Visual Handle Animation")]
    [Tooltip("Child transform of the charging handle mesh that visually pushes in or rotates when locked.")]
    public Transform SafetyVisualTransform;

    /// <summary>
    /// GetPushDirectionVector turns each value into a unit vector in receiver (or override) space,
    /// so the gesture projection in UpdateInteraction measures in meters along that axis.
    /// </summary>
    public enum PushAxisDirection
    {
        PositiveX,
        NegativeX,
        PositiveY,
        NegativeY,
        PositiveZ,
        NegativeZ
    }

    /// <summary>
    /// TriggerTapBoop enables taps and lets SimpleInteraction release the lock, and PushPullGesture
    /// enables only the grab gesture. Both enables taps and the gesture, but SetSafetyState turns
    /// IsSimpleInteract on only in TriggerTapBoop.
    /// </summary>
    public enum SafetyInputMode
    {
        TriggerTapBoop,
        PushPullGesture,
        Both
    }

    [Header("MKb 42(H) Safety Mode")]
    [Tooltip("Select how the player toggles the charging handle safety: TriggerTapBoop (press/tap trigger), PushPullGesture (push in / pull out), or Both.")]
    public SafetyInputMode InputMode = SafetyInputMode.Both;

    [Tooltip("If true, the bolt spawns with the charging handle safety engaged at the forward position.")]
    public bool StartOnSafe = false;

    /// <summary>
    /// Used by CanEngageSafetyAtZ and by SetSafetyState's rear-or-forward choice. Near the forward
    /// stop it is a two-sided window. Near the lock it is one-sided, so any Z at or below lock plus
    /// tolerance qualifies.
    /// </summary>
    [Tooltip("Distance tolerance in meters from Forward or Locked position where the safety notch is allowed to engage.")]
    public float NotchPositionTolerance = 0.006f;

    [Header("Trigger Tap / Boop Settings")]
    [Tooltip("Maximum hold duration in seconds for a trigger press-and-release to count as a safety tap instead of a grab.")]
    public float TapMaxDuration = 0.25f;
    [Tooltip("Maximum Z travel in meters allowed during a quick tap to still count as a safety toggle.")]
    public float TapMaxBoltTravel = 0.005f;

    [Header("Push / Pull Gesture Settings")]
    [Tooltip("Local direction relative to Receiver (or BoltTransformOverride) that pushes the charging handle INTO the safety notch.")]
    public PushAxisDirection PushInDirection = PushAxisDirection.PositiveX;

    /// <summary>
    /// Measured as the hand's displacement since grab start, projected onto the push axis in
    /// receiver space. It applies only while the safety is off.
    /// </summary>
    [Tooltip("Distance in meters the hand must push inward after grabbing to engage the safety.")]
    public float PushInDistance = 0.025f;

    /// <summary>
    /// The same projection with its sign flipped, checked only while the safety is on.
    /// </summary>
    [Tooltip("Distance in meters the hand must pull outward after grabbing to disengage the safety.")]
    public float PullOutDistance = 0.020f;

    /// <summary>
    /// Bolt Z travel since grab start, checked only on the engage path.
    /// </summary>
    [Tooltip("Maximum Z movement in meters allowed before push-in gesture is ignored so racking does not trigger safety.")]
    public float MaxBoltZMoveForPush = 0.005f;

    [Tooltip("Interpolation style for the safety visual transform.")]
    public FVRPhysicalObject.InterpStyle VisualInterpStyle = FVRPhysicalObject.InterpStyle.Translate;

    [Tooltip("Local axis along which the safety visual transform moves or rotates.")]
    public FVRPhysicalObject.Axis VisualAxis = FVRPhysicalObject.Axis.X;

    [Tooltip("Local position or Euler angle along VisualAxis when unlocked (Fire).")]
    public float VisualValue_Unlocked = 0f;

    [Tooltip("Local position or Euler angle along VisualAxis when locked (Safe).")]
    public float VisualValue_Locked = 0.01f;

    /// <summary>
    /// Used as the MoveTowards step per second. For example, with speed 1 and a 0.01 gap between
    /// the unlocked and locked values, the visual part settles in 0.01 s.
    /// </summary>
    [Tooltip("Speed in units or degrees per second for the visual handle transition.")]
    public float VisualMoveSpeed = 1.0f;

    // Reflection fields for private parent class variables
    private FieldInfo m_fieldBoltZRear;
    private FieldInfo m_fieldBoltZForward;
    private FieldInfo m_fieldBoltZLock;
    private FieldInfo m_fieldBoltZCurrent;
    private FieldInfo m_fieldCurBoltSpeed;
    private FieldInfo m_fieldDoesFiringPinStrike;

    // Original cached states
    private float m_originalRearZ;
    private float m_originalForwardZ;
    private float m_originalLockZ;
    private bool m_originalHasTriggerButton;
    private Transform m_originalPointBoltRear;

    // Runtime states
    private Transform m_runtimeLockedStopPoint;
    private bool m_isInitialized = false;
    private bool m_isSafetyOn = false;
    private bool m_isLockedAtRear = false;
    /// <summary>
    /// Frame number of the last SetSafetyState call, with -1 meaning none yet. Every input path
    /// compares against it so that two paths firing in one frame cannot toggle twice.
    /// </summary>
    private int m_lastToggleFrame = -1;

    // Grab tracking for push/pull and tap detection
    private FVRViveHand m_lastHoveringHand;
    /// <summary>
    /// Zero until the first grab. SetSafetyState relies on that to tell whether a grab snapshot
    /// exists.
    /// </summary>
    private float m_grabStartTime;
    private float m_grabStartBoltZ;
    private Vector3 m_grabStartLocalHandPos;
    private bool m_grabStartedWithTrigger;
    private bool m_toggledThisGrab;

    // Visual interpolation current state
    private float m_currentVisualVal;

    public bool IsSafetyEngaged => m_isSafetyOn;

    public override void Start()
    {
        // base.Start runs first, so the reflected values cached below are whatever the base set up
        // there.
        base.Start();

        if (Receiver == null)
        {
            Debug.LogError("[OpenBoltSafetyHandle] Mandatory Receiver reference is missing on " + gameObject.name);
            enabled = false;
            return;
        }

        // Retrieve internal private fields via Reflection
        BindingFlags bindingAttr = BindingFlags.Instance | BindingFlags.NonPublic;
        Type boltType = typeof(OpenBoltReceiverBolt);

        m_fieldBoltZRear = boltType.GetField("m_boltZ_rear", bindingAttr);
        m_fieldBoltZForward = boltType.GetField("m_boltZ_forward", bindingAttr);
        m_fieldBoltZLock = boltType.GetField("m_boltZ_lock", bindingAttr);
        m_fieldBoltZCurrent = boltType.GetField("m_boltZ_current", bindingAttr);
        m_fieldCurBoltSpeed = boltType.GetField("m_curBoltSpeed", bindingAttr);
        m_fieldDoesFiringPinStrike = boltType.GetField("m_doesFiringPinStrikeOnArrivalAtFore", bindingAttr);

        if (m_fieldBoltZRear == null || m_fieldBoltZForward == null || m_fieldBoltZLock == null || 
            m_fieldBoltZCurrent == null || m_fieldCurBoltSpeed == null || m_fieldDoesFiringPinStrike == null)
        {
            Debug.LogError("[OpenBoltSafetyHandle] Failed to reflect internal fields from OpenBoltReceiverBolt.");
            enabled = false;
            return;
        }

        // Cache original values
        m_originalRearZ = (float)m_fieldBoltZRear.GetValue(this);
        m_originalForwardZ = (float)m_fieldBoltZForward.GetValue(this);
        m_originalLockZ = (float)m_fieldBoltZLock.GetValue(this);
        m_originalPointBoltRear = Point_Bolt_Rear;
        m_originalHasTriggerButton = Receiver.HasTriggerButton;

        // Create a runtime locked point along the exact lock distance
        float distFraction = Mathf.InverseLerp(m_originalForwardZ, m_originalRearZ, m_originalLockZ);

        GameObject dummyGo = new GameObject("RuntimeLockedStopPoint");
        dummyGo.transform.SetParent(m_originalPointBoltRear.parent);
        dummyGo.transform.position = Vector3.Lerp(Point_Bolt_Forward.position, m_originalPointBoltRear.position, distFraction);
        dummyGo.transform.rotation = m_originalPointBoltRear.rotation;

        m_runtimeLockedStopPoint = dummyGo.transform;
        m_isInitialized = true;

        // Apply start state
        if (StartOnSafe)
        {
            SetSafetyState(true, playSound: false);
            m_currentVisualVal = VisualValue_Locked;
        }
        else
        {
            SetSafetyState(false, playSound: false);
            m_currentVisualVal = VisualValue_Unlocked;
        }

        ApplyVisualTransform(m_currentVisualVal);

        if (EnableDebugLogging)
        {
            Debug.Log($"[OpenBoltSafetyHandle] Initialized. Rear: {m_originalRearZ} | Lock: {m_originalLockZ} | Fore: {m_originalForwardZ}");
        }
    }

    public override void OnDestroy()
    {
        // Only the generated stop point is destroyed here. The original rear point belongs to the
        // prefab.
        if (m_runtimeLockedStopPoint != null)
        {
            UnityEngine.Object.Destroy(m_runtimeLockedStopPoint.gameObject);
        }
        base.OnDestroy();
    }

    public override void Poke(FVRViveHand hand)
    {
        base.Poke(hand);
        // Remembers the hand for GetActiveHoveringHand, which has no other way to learn which hand
        // is near.
        m_lastHoveringHand = hand;
    }

    // ========================================================================
    // INTERACTION EVENT OVERRIDES
    // ========================================================================

    public override void SimpleInteraction(FVRViveHand hand)
    {
        // Reached only when IsSimpleInteract is on, which SetSafetyState allows only while engaged
        // in TriggerTapBoop mode. It can only release the safety, never engage it.
        base.SimpleInteraction(hand);

        if (!m_isInitialized || Time.frameCount == m_lastToggleFrame)
            return;

        if (m_isSafetyOn)
        {
            if (InputMode == SafetyInputMode.TriggerTapBoop || InputMode == SafetyInputMode.Both)
            {
                SetSafetyState(false, playSound: true);
            }
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);

        if (!m_isInitialized || hand == null)
            return;

        // Snapshot compared later by UpdateInteraction (hand and bolt movement) and EndInteraction
        // (tap duration and travel). Holding or pressing the trigger at grab time marks the grab
        // as a possible tap.
        m_grabStartTime = Time.time;
        m_grabStartBoltZ = (float)m_fieldBoltZCurrent.GetValue(this);
        m_grabStartLocalHandPos = GetReceiverSpacePos(hand.Input.Pos);
        m_grabStartedWithTrigger = hand.Input.TriggerDown || hand.Input.TriggerPressed;
        m_toggledThisGrab = false;
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        // m_toggledThisGrab limits a grab to one gesture toggle and also suppresses the tap check
        // on release.
        if (!m_isInitialized || hand == null || m_toggledThisGrab)
            return;

        if (InputMode == SafetyInputMode.PushPullGesture || InputMode == SafetyInputMode.Both)
        {
            Vector3 currentLocalHandPos = GetReceiverSpacePos(hand.Input.Pos);
            Vector3 handDelta = currentLocalHandPos - m_grabStartLocalHandPos;
            Vector3 pushDir = GetPushDirectionVector();

            // Projection onto the unit axis. For example, with PositiveX and a hand delta of
            // (0.03, 0, 0.01), pushMovement is 0.03, which meets the default 0.025.
            float pushMovement = Vector3.Dot(handDelta, pushDir);

            if (!m_isSafetyOn)
            {
                float currentBoltZ = (float)m_fieldBoltZCurrent.GetValue(this);
                float boltMove = Mathf.Abs(currentBoltZ - m_grabStartBoltZ);

                // All three conditions must hold: the bolt has barely moved (not racking), the
                // push is far enough, and the bolt sits at a notch.
                if (boltMove <= MaxBoltZMoveForPush && pushMovement >= PushInDistance && CanEngageSafetyAtZ(currentBoltZ))
                {
                    m_toggledThisGrab = true;
                    SetSafetyState(true, playSound: true);
                }
            }
            else
            {
                // Pulling back along the push axis gives a positive value. Release has no
                // bolt-travel or notch check.
                float pullMovement = -pushMovement;

                if (pullMovement >= PullOutDistance)
                {
                    m_toggledThisGrab = true;
                    SetSafetyState(false, playSound: true);
                }
            }
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // A tap means a grab that began with the trigger, lasted at most TapMaxDuration, moved the
        // bolt at most TapMaxBoltTravel, and caused no gesture toggle this grab.
        if (m_isInitialized && !m_toggledThisGrab && m_grabStartedWithTrigger && Time.frameCount != m_lastToggleFrame)
        {
            if (InputMode == SafetyInputMode.TriggerTapBoop || InputMode == SafetyInputMode.Both)
            {
                float grabDuration = Time.time - m_grabStartTime;
                float currentBoltZ = (float)m_fieldBoltZCurrent.GetValue(this);
                float boltTravel = Mathf.Abs(currentBoltZ - m_grabStartBoltZ);

                if (grabDuration <= TapMaxDuration && boltTravel <= TapMaxBoltTravel)
                {
                    if (!m_isSafetyOn)
                    {
                        // Uses the grab-start Z, the same position SetSafetyState targets while
                        // held, so the notch check and the snap agree.
                        if (CanEngageSafetyAtZ(m_grabStartBoltZ))
                        {
                            SetSafetyState(true, playSound: true);
                        }
                    }
                    else
                    {
                        SetSafetyState(false, playSound: true);
                    }
                }
            }
        }

        // Flags are cleared before base.EndInteraction so the next grab starts fresh.
        m_grabStartedWithTrigger = false;
        m_toggledThisGrab = false;
        base.EndInteraction(hand);
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        if (!m_isInitialized)
            return;

        // Tap detection while the handle is hovered but not held
        if (!IsHeld && IsHovered && Time.frameCount != m_lastToggleFrame)
        {
            if (InputMode == SafetyInputMode.TriggerTapBoop || InputMode == SafetyInputMode.Both)
            {
                FVRViveHand activeHand = GetActiveHoveringHand();
                if (activeHand != null && activeHand.Input.TriggerDown && !activeHand.Input.IsGrabDown)
                {
                    if (!m_isSafetyOn)
                    {
                        float currentBoltZ = (float)m_fieldBoltZCurrent.GetValue(this);
                        if (CanEngageSafetyAtZ(currentBoltZ))
                        {
                            SetSafetyState(true, playSound: true);
                        }
                    }
                    else
                    {
                        SetSafetyState(false, playSound: true);
                    }
                }
            }
        }

        // Enforce state mechanically every frame
        if (m_isSafetyOn)
        {
            EnforceSafetyLock();
        }

        // Smoothly interpolate the visual transform
        float targetVisualVal = m_isSafetyOn ? VisualValue_Locked : VisualValue_Unlocked;
        // The 0.0001 threshold stops the transform from being rewritten once the visual has
        // settled.
        if (Mathf.Abs(m_currentVisualVal - targetVisualVal) > 0.0001f)
        {
            m_currentVisualVal = Mathf.MoveTowards(m_currentVisualVal, targetVisualVal, Time.deltaTime * VisualMoveSpeed);
            ApplyVisualTransform(m_currentVisualVal);
        }
    }

    private void LateUpdate()
    {
        // Unity runs LateUpdate after every Update, so this is the last correction before
        // rendering.
        if (!m_isInitialized || !m_isSafetyOn)
            return;

        EnforceSafetyLock();
    }

    // ========================================================================
    // LOGIC & HELPER METHODS
    // ========================================================================

    private FVRViveHand GetActiveHoveringHand()
    {
        // Returns the recorded hand if it is the closest to this object. Otherwise it checks the
        // other hand and re-points the cache to it. It returns null if neither hand is closest.
        if (m_lastHoveringHand != null)
        {
            if (m_lastHoveringHand.ClosestPossibleInteractable == this)
                return m_lastHoveringHand;

            if (m_lastHoveringHand.OtherHand != null && m_lastHoveringHand.OtherHand.ClosestPossibleInteractable == this)
            {
                m_lastHoveringHand = m_lastHoveringHand.OtherHand;
                return m_lastHoveringHand;
            }
        }
        return null;
    }

    private bool CanEngageSafetyAtZ(float zPos)
    {
        // For example, with forward 0, lock -0.08 and tolerance 0.006, Z -0.003 and Z -0.09
        // qualify, but -0.04 does not.
        bool atForward = Mathf.Abs(zPos - m_originalForwardZ) <= NotchPositionTolerance;
        bool atLock = zPos <= (m_originalLockZ + NotchPositionTolerance);
        return atForward || atLock;
    }

    /// <summary>
    /// The only place the state flips. Engaging at rear or at forward rewrites the base bolt
    /// fields, stop point and flags. Disengaging restores the cached originals. The frame stamp is
    /// taken before any work, so re-entry on the same frame returns at once.
    /// </summary>
    private void SetSafetyState(bool engage, bool playSound)
    {
        if (Time.frameCount == m_lastToggleFrame)
            return;

        m_lastToggleFrame = Time.frameCount;

        if (engage)
        {
            // Firing is blocked before the bolt is moved, so a forward snap cannot strike the
            // firing pin.
            m_fieldDoesFiringPinStrike.SetValue(this, false);
            Receiver.HasTriggerButton = false;

            // While held after a grab, the grab-start Z is used, because the hand may have moved
            // the bolt during the gesture. Otherwise the live Z is used.
            float targetBoltZ = (IsHeld && m_grabStartTime > 0) ? m_grabStartBoltZ : (float)m_fieldBoltZCurrent.GetValue(this);
            bool isAtLocked = targetBoltZ <= (m_originalLockZ + NotchPositionTolerance);

            m_isSafetyOn = true;

            // The rear stop becomes the generated lock point, so the bolt's rear travel ends at
            // the lock. Z, speed, both position enums and the local transform are all set together
            // so the base class sees a consistent resting bolt.
            if (isAtLocked)
            {
                m_isLockedAtRear = true;
                Receiver.EngageSeer();

                Point_Bolt_Rear = m_runtimeLockedStopPoint;
                m_fieldBoltZCurrent.SetValue(this, m_originalLockZ);
                m_fieldCurBoltSpeed.SetValue(this, 0f);
                CurPos = BoltPos.Locked;
                LastPos = BoltPos.Locked;

                Vector3 localPos = transform.localPosition;
                transform.localPosition = new Vector3(localPos.x, localPos.y, m_originalLockZ);

                if (EnableDebugLogging)
                {
                    Debug.Log("[OpenBoltSafetyHandle] Safety engaged at Locked position.");
                }
            }
            else
            {
                m_isLockedAtRear = false;
                // Making the rear stop equal to the forward stop collapses the bolt's travel range
                // to one point.
                Point_Bolt_Rear = Point_Bolt_Forward;
                m_fieldBoltZCurrent.SetValue(this, m_originalForwardZ);
                m_fieldCurBoltSpeed.SetValue(this, 0f);
                CurPos = BoltPos.Forward;
                LastPos = BoltPos.Forward;

                Vector3 localPos = transform.localPosition;
                transform.localPosition = new Vector3(localPos.x, localPos.y, m_originalForwardZ);

                if (EnableDebugLogging)
                {
                    Debug.Log("[OpenBoltSafetyHandle] Safety engaged at Forward position.");
                }
            }

            // Make it a simple/clickable trigger interaction while locked
            if (InputMode == SafetyInputMode.TriggerTapBoop)
            {
                // Only pure tap mode routes trigger presses through SimpleInteraction. Other modes
                // keep normal grabbing so the push/pull gesture can work.
                IsSimpleInteract = true;
            }
            else
            {
                IsSimpleInteract = false;
            }
        }
        else
        {
            if (m_isLockedAtRear)
            {
                // When leaving a rear lock, the seer is engaged and the bolt is placed at the lock
                // Z before the original rear point returns.
                Receiver.EngageSeer();

                m_fieldBoltZCurrent.SetValue(this, m_originalLockZ);
                m_fieldCurBoltSpeed.SetValue(this, 0f);
                
                Vector3 localPos = transform.localPosition;
                transform.localPosition = new Vector3(localPos.x, localPos.y, m_originalLockZ);
            }

            m_isSafetyOn = false;
            m_isLockedAtRear = false;
            IsSimpleInteract = false;
            Point_Bolt_Rear = m_originalPointBoltRear;
            Receiver.HasTriggerButton = m_originalHasTriggerButton;
            // Always set to true here rather than to a cached original value.
            m_fieldDoesFiringPinStrike.SetValue(this, true);

            if (EnableDebugLogging)
            {
                Debug.Log("[OpenBoltSafetyHandle] Safety disengaged.");
            }
        }

        if (playSound && Receiver != null)
        {
            // Played only when a Receiver exists, and Start has already disabled the component if
            // it does not.
            Receiver.PlayAudioEvent(FirearmAudioEventType.Safety, 1f);
        }
    }

    private void EnforceSafetyLock()
    {
        // The firing blocks are reasserted every frame, and the seer as well when locked at rear.
        Receiver.HasTriggerButton = false;
        m_fieldDoesFiringPinStrike.SetValue(this, false);

        float targetZ;
        if (m_isLockedAtRear)
        {
            Receiver.EngageSeer();
            Point_Bolt_Rear = m_runtimeLockedStopPoint;
            targetZ = m_originalLockZ;
        }
        else
        {
            Point_Bolt_Rear = Point_Bolt_Forward;
            targetZ = m_originalForwardZ;
        }

        float currentZ = (float)m_fieldBoltZCurrent.GetValue(this);
        // Z and speed are written only when the bolt has drifted more than 0.0001, so a resting
        // bolt is left alone.
        if (Mathf.Abs(currentZ - targetZ) > 0.0001f)
        {
            m_fieldBoltZCurrent.SetValue(this, targetZ);
            m_fieldCurBoltSpeed.SetValue(this, 0f);

            Vector3 localPos = transform.localPosition;
            transform.localPosition = new Vector3(localPos.x, localPos.y, targetZ);
        }
    }

    private Vector3 GetReceiverSpacePos(Vector3 worldPos)
    {
        // Returns the point in the same local space as GetPushDirectionVector's axes, so hand
        // deltas and the push axis can be dot-multiplied directly.
        if (UseBoltTransformRootOverride && BoltTransformOverride != null)
        {
            return BoltTransformOverride.InverseTransformPoint(worldPos);
        }
        return Receiver.transform.InverseTransformPoint(worldPos);
    }

    private Vector3 GetPushDirectionVector()
    {
        switch (PushInDirection)
        {
            case PushAxisDirection.PositiveX: return Vector3.right;
            case PushAxisDirection.NegativeX: return Vector3.left;
            case PushAxisDirection.PositiveY: return Vector3.up;
            case PushAxisDirection.NegativeY: return Vector3.down;
            case PushAxisDirection.PositiveZ: return Vector3.forward;
            case PushAxisDirection.NegativeZ: return Vector3.back;
            // Reached only by a value outside the declared enum.
            default: return Vector3.back;
        }
    }

    private void ApplyVisualTransform(float val)
    {
        // A null visual makes this a no-op, and the safety still works without it.
        if (SafetyVisualTransform == null)
            return;

        // Rotate writes one local Euler component, and any other style translates. An axis that is
        // neither X nor Y is treated as Z.
        if (VisualInterpStyle == FVRPhysicalObject.InterpStyle.Rotate)
        {
            Vector3 euler = SafetyVisualTransform.localEulerAngles;
            if (VisualAxis == FVRPhysicalObject.Axis.X) euler.x = val;
            else if (VisualAxis == FVRPhysicalObject.Axis.Y) euler.y = val;
            else euler.z = val;
            SafetyVisualTransform.localEulerAngles = euler;
        }
        else
        {
            Vector3 pos = SafetyVisualTransform.localPosition;
            if (VisualAxis == FVRPhysicalObject.Axis.X) pos.x = val;
            else if (VisualAxis == FVRPhysicalObject.Axis.Y) pos.y = val;
            else pos.z = val;
            SafetyVisualTransform.localPosition = pos;
        }
    }
}
