/*
 * Lets the player turn a three-position scope knob either by tapping it or by gripping it and
 * twisting the wrist. While the knob is held, each update measures how far the hand's right vector
 * has turned about the knob's up axis since the previous update and adds that to an accumulator.
 * Whenever the total passes the per-option threshold, it asks the controller to step the power
 * mode one position. Separately, every update reads the controller's current mode index and eases
 * the knob mesh toward that index's detent rotation, so the mesh always follows the controller
 * rather than the hand. BeginInteraction must seed the reference hand vector before twisting is
 * measured.
 */
using System;
using UnityEngine;
using FistVR;
using OtherLoader;

/// <summary>
/// Specialized FVRInteractiveObject designed for the Vampir rotary knob.
/// Implements continuous wrist twisting (pronation/supination) around the local knob axis (transform.up).
/// When the wrist twists past threshold limits, it steps Off ➔ TubeOnly ➔ TubeAndIR or vice versa.
/// </summary>
public class VampirSwitchInteraction : FVRInteractiveObject
{
    [Tooltip("Reference to the VampirScopeController on this scope.")]
    public VampirScopeController Controller;

    [Tooltip("Optional transform of the physical 3-position rotary knob mesh.")]
    public Transform SwitchTransform;

    [Tooltip("Sound played when the rotary knob clicks into a new position.")]
    public AudioEvent SwitchClickSound;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Needs at least three entries: FVRUpdate and SnapSwitchVisual skip posing the mesh when it is
    /// shorter, and the mode index is clamped to 0..2, so extra entries are never used.
    /// </summary>
    [Tooltip("Local Euler angles for the rotary knob mesh at Off (0), TubeOnly (1), and TubeAndIR (2).")]
    public Vector3[] PositionRotations = new Vector3[]
    {
        new Vector3(0f, -30f, 0f),    // Index 0: Off
        new Vector3(0f, 0f, 0f),      // Index 1: TubeOnly (Center)
        new Vector3(0f, 30f, 0f)      // Index 2: TubeAndIR
    };

    [Tooltip("Degrees of wrist twist around local +Y (transform.up) required to click between switch positions. Use negative value to invert twist direction.")]
    public float RotationMagnitudePerOption = 30f;

    [Tooltip("If enabled, twisting past TubeAndIR or Off wraps around instead of clamping.")]
    public bool LoopKnob = false;

    [Tooltip("Speed at which the knob mesh interpolates between detent angles.")]
    public float InterpSpeed = 20f;

    /// <summary>
    /// Accumulated twist in degrees since the last step. It is reset to zero on grab and release
    /// and reduced by one threshold each time a step fires, so leftover twist carries over to the
    /// next step.
    /// </summary>
    private float m_curRot = 0f;
    /// <summary>
    /// Hand right vector from the previous update, flattened onto the knob's rotation plane; each
    /// update measures its twist against this vector.
    /// </summary>
    private Vector3 m_lastHandRight = Vector3.zero;
    /// <summary>
    /// Lets the first FVRUpdate snap the mesh straight to its detent instead of easing in from
    /// identity when Awake could not pose it.
    /// </summary>
    private bool m_initializedVisualRot = false;
    private Quaternion m_currentVisualRot = Quaternion.identity;

    // ==============================================================
    // OBJECT LIFECYCLE & INTERACTIONS
    // ==============================================================
    public override void Awake()
    {
        base.Awake();
        // Poses the mesh at once if the references are already assigned; otherwise FVRUpdate does
        // it later.
        SnapSwitchVisual();
    }

    public override bool IsInteractable()
    {
        // Only interactable when slid onto or gripped to a compatible firearm containing the scope
        if (Controller == null)
        {
            return false;
        }

        // Interactable if the attached optic receiver is seated on a mount or gripped
        bool opticActive = Controller.Attachment != null && 
            (Controller.Attachment.curMount != null || Controller.Attachment.IsHeld);

        // Or if the delegated fallback optic is gripped in hand
        bool fallbackActive = Controller.OverrideFireArm != null && Controller.OverrideFireArm.IsHeld;

        // Either condition is enough: the scope seated on a mount or held directly, or the
        // fallback firearm held.
        return opticActive || fallbackActive;
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        if (Controller == null)
        {
            Debug.LogError("[VampirSwitchInteraction] Controller reference is missing on " + gameObject.name);
            return;
        }

        // Retain a primary tactical tap-to-cycle fallback
        Controller.CyclePowerMode();
        // Unlike twist steps, a tap plays the click and buzz whether or not the mode index
        // changed.
        PlaySwitchFeedback(hand);
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        // Each grab starts with no accumulated twist, so leftover degrees from an earlier grab
        // cannot trigger a step.
        m_curRot = 0f;

        if (hand != null)
        {
            // Seeds the reference so the first UpdateInteraction measures twist from the grab pose
            // rather than from a zero vector.
            m_lastHandRight = Vector3.ProjectOnPlane(hand.Input.FilteredRight, transform.up);
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (IsHeld && m_hand != null && Controller != null)
        {
            // Project the hand's right vector onto the plane perpendicular to the knob's local Y-axis (transform.up)
            Vector3 currentHandRight = Vector3.ProjectOnPlane(m_hand.Input.FilteredRight, transform.up);
            // The stored vector is projected again so the measurement stays in the current plane
            // if the knob itself has turned. Atan2 of the up-axis dot with the cross product (sine
            // term) over the plain dot (cosine term) gives a signed angle in (-180, 180] degrees:
            // the cross runs from the last vector to the current one, so a 10 degree twist about
            // +Y yields +10, the same sense as the detent angles, and the opposite twist -10.
            Vector3 lastHandRightProjected = Vector3.ProjectOnPlane(m_lastHandRight, transform.up);

            // Calculate signed angle difference around the transform.up axis to capture wrist twisting (pronation/supination)
            float signedAngle = Mathf.Atan2(
                Vector3.Dot(transform.up, Vector3.Cross(lastHandRightProjected, currentHandRight)),
                Vector3.Dot(currentHandRight, lastHandRightProjected)) * Mathf.Rad2Deg;

            // A negative setting flips which twist direction counts as positive; only its
            // magnitude is used as the threshold below.
            if (RotationMagnitudePerOption < 0f)
            {
                signedAngle = -signedAngle;
            }

            m_curRot += signedAngle;

            float absThreshold = Mathf.Abs(RotationMagnitudePerOption);
            // A threshold at or below 0.01 degrees disables twist stepping entirely.
            if (absThreshold > 0.01f)
            {
                // At most one step fires per update, and the remainder stays in m_curRot. With
                // threshold 30 and 47 accumulated degrees, one step fires and 17 degrees carry
                // over toward the next.
                if (m_curRot > absThreshold)
                {
                    m_curRot -= absThreshold;
                    // Feedback plays only when StepPowerMode returns true.
                    if (Controller.StepPowerMode(1, LoopKnob))
                    {
                        PlaySwitchFeedback(hand);
                    }
                }
                else if (m_curRot < -absThreshold)
                {
                    m_curRot += absThreshold;
                    if (Controller.StepPowerMode(-1, LoopKnob))
                    {
                        PlaySwitchFeedback(hand);
                    }
                }
            }

            // Stored as the new reference whether or not a step fired, so the next update measures
            // only fresh twist.
            m_lastHandRight = currentHandRight;
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // Clears the accumulator so partial twist never survives a release.
        m_curRot = 0f;
        base.EndInteraction(hand);
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();
        if (SwitchTransform == null || Controller == null)
        {
            return;
        }

        if (PositionRotations == null || PositionRotations.Length < 3)
        {
            return;
        }

        // The mesh follows only the controller's reported index, clamped to the three detents, so
        // tap cycling and twist stepping move it the same way.
        int modeIdx = Mathf.Clamp(Controller.GetPowerModeIndex(), 0, 2);
        Quaternion targetRot = Quaternion.Euler(PositionRotations[modeIdx]);

        if (!m_initializedVisualRot)
        {
            m_currentVisualRot = targetRot;
            SwitchTransform.localRotation = targetRot;
            m_initializedVisualRot = true;
        }
        else
        {
            // Slerp by deltaTime times InterpSpeed is an exponential ease. At 20 and a 60 fps
            // frame, each update closes about a third of the remaining angle, and at a factor of 1
            // or more the mesh lands on the detent.
            m_currentVisualRot = Quaternion.Slerp(m_currentVisualRot, targetRot, Time.deltaTime * InterpSpeed);
            SwitchTransform.localRotation = m_currentVisualRot;
        }
    }

    private void PlaySwitchFeedback(FVRViveHand hand)
    {
        if (SwitchClickSound != null)
        {
            SM.PlayGenericSound(SwitchClickSound, transform.position);
        }

        if (hand != null)
        {
            // Haptic pulse reuses the hand's hover-interactive buzz pattern.
            hand.Buzz(hand.Buzzer.Buzz_OnHoverInteractive);
        }

        if (EnableDebugLogging && Controller != null)
        {
            Debug.Log("[VampirSwitchInteraction] Knob rotated to mode index " + Controller.GetPowerModeIndex());
        }
    }

    /// <summary>
    /// Does the same as the first FVRUpdate pass but can be called from Awake; setting the flag
    /// stops FVRUpdate from snapping again.
    /// </summary>
    private void SnapSwitchVisual()
    {
        if (SwitchTransform == null || Controller == null)
        {
            return;
        }

        if (PositionRotations == null || PositionRotations.Length < 3)
        {
            return;
        }

        int modeIdx = Mathf.Clamp(Controller.GetPowerModeIndex(), 0, 2);
        m_currentVisualRot = Quaternion.Euler(PositionRotations[modeIdx]);
        SwitchTransform.localRotation = m_currentVisualRot;
        m_initializedVisualRot = true;
    }
}
