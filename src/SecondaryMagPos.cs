/*
 * Moves a firearm's magazine mount and eject points onto alternate transforms while the inserted
 * magazine's type matches a target type, and restores them otherwise. The target is the trigger
 * well's override type when the well uses one, or the firearm's own type. Start records the nodes'
 * original local poses. Update waits until the same magazine has been seen for a set number of
 * consecutive frames, then decides whether the override is on. LateUpdate copies the world pose of
 * MountPos and EjectPos onto the firearm's own nodes while the override is on. RestoreDefaults
 * writes the recorded poses back when the override ends or the component is disabled or destroyed.
 */
using UnityEngine;
using FistVR;

/// <summary>
/// Forces a firearm's magazine mount and eject positions to a custom
/// transform while the currently inserted magazine matches a specified
/// FireArmMagazineType. Attach to the root CustomFirearm GameObject.
///
/// When the target magazine is inserted, the stock MagazineMountPos and
/// MagazineEjectPos transforms are hijacked — every frame their world
/// position and rotation are copied from the specified MountPos / EjectPos
/// transforms. While any magazine is loaded that does NOT match the
/// target type, the script idles entirely so the stock positions stay
/// untouched.
/// </summary>
public class SecondaryMagPos : MonoBehaviour
{
    // ------------------------------------------------------------------
    // References
    // ------------------------------------------------------------------
    [Header("References")]
    public FVRFireArm FireArm;
    public FVRFireArmReloadTriggerWell TriggerWell;

    [Header("Mount Override")]
    public Transform MountPos;
    /// <summary>
    /// Optional; without it, only the mount point is moved.
    /// </summary>
    public Transform EjectPos;
    // ------------------------------------------------------------------
    // Cached defaults — original local position/rotation for each hijacked
    // node, captured once at Start so we can put everything back exactly
    // as it was the moment we stop forcing.
    // ------------------------------------------------------------------
    private Transform m_defaultMountPos;
    /// <summary>
    /// These are the firearm's own nodes, moved in place rather than replaced, so anything reading
    /// them sees the override.
    /// </summary>
    private Transform m_defaultEjectPos;

    /// <summary>
    /// Captured once in Start, before any override can move the nodes.
    /// </summary>
    private Vector3 m_defaultMountLocalPos;
    private Quaternion m_defaultMountLocalRot;
    private Vector3 m_defaultEjectLocalPos;
    private Quaternion m_defaultEjectLocalRot;

    // ------------------------------------------------------------------
    // Debounce state — new magazines are queued rather than applied
    // immediately so rapid hot-swaps don't thrash the mount/eject
    // transforms. Any mag must stay in the well for kStableFramesRequired
    // consecutive frames before we commit to it.
    // ------------------------------------------------------------------
    private FVRFireArmMagazine m_pendingMag;
    private int m_pendingStableFrames;
    /// <summary>
    /// With 2, a new magazine is acted on at the third update after it appears: the change frame
    /// resets the count to 0, and two matching frames bring it to 2.
    /// </summary>
    private const int kStableFramesRequired = 2;

    // The single mag currently driving the firearm's effective mount/
    // eject positions. Tracked separately from m_pendingMag because a
    // mag can be "valid type" but not yet stable — we only act on a
    // mag once it's both valid AND stable.
    private FVRFireArmMagazine m_appliedMag;

    /// <summary>
    /// Stays false if Start bails out. Disabling in Start then runs OnDisable without restoring,
    /// and Update and LateUpdate never touch the unset nodes.
    /// </summary>
    private bool m_initialized = false;
    private bool m_overrideActive = false;

    // ------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------
    void Start()
    {
        if (FireArm == null || TriggerWell == null)
        {
            enabled = false;
            return;
        }

        // The mount override is required; EjectPos may be left empty.
        if (MountPos == null)
        {
            enabled = false;
            return;
        }

        // Capture the original local position/rotation for each hijacked
        // node once, before we start moving anything.
        m_defaultMountPos = FireArm.MagazineMountPos;
        m_defaultEjectPos = FireArm.MagazineEjectPos;

        // The firearm must have a mount node to move; its eject node is optional.
        if (m_defaultMountPos == null)
        {
            enabled = false;
            return;
        }

        m_defaultMountLocalPos = m_defaultMountPos.localPosition;
        m_defaultMountLocalRot = m_defaultMountPos.localRotation;
        
		// The eject pose is cached only when the node exists, and RestoreDefaults checks for the
		// same node before using it.
		if (m_defaultEjectPos != null)
        {
            m_defaultEjectLocalPos = m_defaultEjectPos.localPosition;
            m_defaultEjectLocalRot = m_defaultEjectPos.localRotation;
        }

        m_initialized = true;
        m_pendingMag = null;
        m_pendingStableFrames = 0;
        m_appliedMag = null;
    }

    void Update()
    {
        if (!m_initialized) return;

        FVRFireArmMagazine currentMag = FireArm.Magazine;

        // ---- Stability tracking ----------------------------------------
        // Count consecutive frames the same mag sits in the well; reset on
        // any change, including going from a mag to no mag.
        if (currentMag == m_pendingMag)
        {
            // The counter stops at the requirement, so it cannot grow while a magazine stays
            // seated.
            if (m_pendingStableFrames < kStableFramesRequired)
                m_pendingStableFrames++;
        }
        else
        {
            // Removing a magazine is also a change, so an empty well must be stable for the same
            // number of frames before the defaults return.
            m_pendingMag = currentMag;
            m_pendingStableFrames = 0;
        }

        // Not stable yet — keep whatever state we're currently in.
        if (m_pendingStableFrames < kStableFramesRequired)
            return;

        // Already running on this exact mag — nothing to do.
        if (m_pendingMag == m_appliedMag)
            return;

        // ---- Size-group check ------------------------------------------
        // The trigger well's TypeOverride takes priority over the firearm's
        // native MagazineType when the firearm opts to use it.
        FireArmMagazineType targetType = TriggerWell.UsesTypeOverride
            ? TriggerWell.TypeOverride
            : FireArm.MagazineType;

        // A match needs a seated magazine whose type equals the target. Otherwise m_appliedMag
        // becomes null, so a stable empty well then compares equal to it and returns early above.
        // A stable wrong-type magazine reaches this branch each update but changes nothing once
        // the override is off.
        if (m_pendingMag != null && m_pendingMag.MagazineType == targetType)
        {
            // Qualifying mag — hand the mount/eject transforms over.
            m_overrideActive = true;
            // Recording the applied magazine stops this block from running again until the well
            // changes.
            m_appliedMag = m_pendingMag;
        }
        else
        {
            // Either no mag loaded, or a mag of the wrong size — restore
            // the stock transforms if we were overriding anything.
            if (m_overrideActive)
            {
                // Restores only on the on-to-off transition, so the nodes are not rewritten every
                // frame.
                m_overrideActive = false;
                RestoreDefaults();
            }
            m_appliedMag = null;
        }
    }
    void LateUpdate()
    {
        // Runs after Update each frame, so a decision made this frame takes effect in the same
        // frame.
        if (!m_initialized || !m_overrideActive) return;

        // Mirror the custom transforms' world pose onto the hijacked
        // default nodes every frame.
        m_defaultMountPos.position = MountPos.position;
        // World pose is copied, so the nodes follow MountPos even when it has a different parent
        // or is animated.
        m_defaultMountPos.rotation = MountPos.rotation;

        if (m_defaultEjectPos != null && EjectPos != null)
        {
            m_defaultEjectPos.position = EjectPos.position;
            m_defaultEjectPos.rotation = EjectPos.rotation;
        }
    }
    /// <summary>
    /// Writes local values, so the nodes return to their recorded place relative to their parents.
    /// </summary>
    private void RestoreDefaults()
    {
        m_defaultMountPos.localPosition = m_defaultMountLocalPos;
        m_defaultMountPos.localRotation = m_defaultMountLocalRot;

        if (m_defaultEjectPos != null)
        {
            m_defaultEjectPos.localPosition = m_defaultEjectLocalPos;
            m_defaultEjectPos.localRotation = m_defaultEjectLocalRot;
        }
    }
    void OnDisable()
    {
        // Don't leave the firearm stuck with stolen transforms if something
        // toggles this component off mid-override.
        if (m_initialized)
            RestoreDefaults();
    }

    /// <summary>
    /// Destroy gets the same restore, so the firearm outlives this component with its nodes back in
    /// place.
    /// </summary>
    void OnDestroy()
    {
        if (m_initialized)
            RestoreDefaults();
    }
}
