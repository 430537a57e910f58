/*
 * Checks the open-bolt safety handle: which inputs engage or release it, where the bolt must be
 * for it to engage, and what an engaged safety does to the gun. A shared hand drives two input
 * paths: a hover with a trigger tap, and a grab that is begun, moved and ended. The tests cross
 * these paths, including both in one frame. Asserts cover the receiver's trigger, the firing pin,
 * the bolt's rear stop point and the sliding safety visual. Setup faults must log and disable the
 * handle.
 */
using System;
using FistVR;
using UnityEngine;
using Xunit;

public class SafetyHandleTests : HostTest
{
    /// <summary>
    /// One hand serves every test; the helpers reset the inputs they set, so state does not carry
    /// between calls.
    /// </summary>
    private readonly FVRViveHand m_hand = Prefabs.Hands()[1];

    /// <summary>
    /// An open-bolt gun whose bolt rests at boltZ, set up by configure before it wakes.
    /// </summary>
    private static Prefabs.OpenBoltGun Spawn(float boltZ, Action<OpenBoltSafetyHandle> configure = null)
    {
        Prefabs.OpenBoltGun g = Prefabs.BuildOpenBoltGun();
        // Placed before activation, so the handle wakes with the bolt already at boltZ.
        g.Bolt.transform.localPosition = new Vector3(0f, 0f, boltZ);
        if (configure != null) configure(g.Bolt);
        g.Root.SetActive(true);
        Frames(1);
        return g;
    }

    /// <summary>
    /// A hovering hand taps the trigger; alsoThisFrame runs in the frame the tap is seen.
    /// </summary>
    private void HoverTap(Prefabs.OpenBoltGun g, Action alsoThisFrame = null)
    {
        // Hover, closest interactable and the poke make the hand hover; the tap is the
        // trigger-down seen on the next frame.
        g.Bolt.IsHovered = true;
        m_hand.ClosestPossibleInteractable = g.Bolt;
        g.Bolt.Poke(m_hand);
        m_hand.Input.TriggerDown = true;
        Frames(1);
        // Runs before the trigger is released, so a second input lands in the same frame as the
        // tap.
        if (alsoThisFrame != null) alsoThisFrame();
        m_hand.Input.TriggerDown = false;
        g.Bolt.IsHovered = false;
        // The extra frame lets the handle see the release before the next call.
        Frames(1);
    }

    /// <summary>
    /// Grabs the handle, moves the hand by move (receiver space) after holdFrames, and lets go.
    /// </summary>
    private void Grab(Prefabs.OpenBoltGun g, Vector3 move, bool trigger, int holdFrames = 1)
    {
        // The hand starts on the handle, so only move counts as hand travel.
        m_hand.Input.Pos = g.Bolt.transform.position;
        m_hand.Input.TriggerPressed = trigger;
        g.Bolt.BeginInteraction(m_hand);
        Frames(holdFrames);
        // The move is applied in one update right before the release, so a zero move is a still
        // grab.
        m_hand.Input.Pos = m_hand.Input.Pos + move;
        g.Bolt.UpdateInteraction(m_hand);
        g.Bolt.EndInteraction(m_hand);
        m_hand.Input.TriggerPressed = false;
    }

    [Fact]
    public void HoverTriggerTapEngagesAtForwardAndNextTapReleases()
    {
        Prefabs.OpenBoltGun g = Spawn(0f);
        string log = Console(() => HoverTap(g));
        Assert.True(g.Bolt.IsSafetyEngaged);
        // Engaging plays the Safety sound, which shows in the log.
        Assert.Contains("plays Safety", log);
        HoverTap(g);
        Assert.False(g.Bolt.IsSafetyEngaged);
    }

    [Fact]
    public void TapEngagesOnlyAtANotchAndAtTheLockUsesTheLockPoint()
    {
        // -0.04 lies between the forward notch at 0 and the lock at -0.08, so a tap does nothing.
        Prefabs.OpenBoltGun between = Spawn(-0.04f);
        HoverTap(between);
        Assert.False(between.Bolt.IsSafetyEngaged);

        // -0.09 is behind the lock, yet the tap still engages there: it pulls the bolt to -0.08,
        // swaps in a runtime stop point at the lock and engages the seer.
        Prefabs.OpenBoltGun behind = Spawn(-0.09f);
        HoverTap(behind);
        Assert.True(behind.Bolt.IsSafetyEngaged);
        Assert.Equal("RuntimeLockedStopPoint", behind.Bolt.Point_Bolt_Rear.name);
        Assert.Equal(-0.08f, behind.Bolt.Point_Bolt_Rear.localPosition.z, 4);
        Assert.Equal(-0.08f, behind.Bolt.BoltZ, 4);
        Assert.True(behind.Receiver.SeerEngaged);
    }

    [Fact]
    public void ShortStillGrabWithTriggerTogglesLongOrMovingOneDoesNot()
    {
        Prefabs.OpenBoltGun g = Spawn(0f);
        Grab(g, Vector3.zero, trigger: true);
        Assert.True(g.Bolt.IsSafetyEngaged);
        Frames(1);
        // A 15-frame hold is too long to count, so the safety stays engaged rather than toggling
        // off.
        Grab(g, Vector3.zero, trigger: true, holdFrames: 15);
        Assert.True(g.Bolt.IsSafetyEngaged);

        Prefabs.OpenBoltGun moved = Spawn(0f);
        // Moving the hand 0.01 back during the grab also cancels the toggle.
        Grab(moved, new Vector3(0f, 0f, -0.01f), trigger: true);
        Assert.False(moved.Bolt.IsSafetyEngaged);
    }

    [Fact]
    public void TwoInputsInOneFrameToggleOnce()
    {
        Prefabs.OpenBoltGun g = Spawn(0f);
        // With no hold frames the grab finishes inside the tap's frame; the two inputs must toggle
        // once, not engage and then release.
        HoverTap(g, () => Grab(g, Vector3.zero, trigger: true, holdFrames: 0));
        Assert.True(g.Bolt.IsSafetyEngaged);
    }

    [Fact]
    public void TapModeLetsSimpleInteractionRelease()
    {
        Prefabs.OpenBoltGun g = Spawn(0f, b => b.InputMode = OpenBoltSafetyHandle.SafetyInputMode.TriggerTapBoop);
        HoverTap(g);
        // In this mode the tap leaves the handle in simple interaction, and the next simple
        // interaction releases it.
        Assert.True(g.Bolt.IsSimpleInteract);
        g.Bolt.SimpleInteraction(m_hand);
        Assert.False(g.Bolt.IsSafetyEngaged);
        Assert.False(g.Bolt.IsSimpleInteract);
    }

    [Fact]
    public void PushInEngagesAndPullOutReleases()
    {
        Prefabs.OpenBoltGun g = Spawn(0f);
        // Pushing the hand 0.03 along x engages; pulling it 0.025 the other way releases.
        Grab(g, new Vector3(0.03f, 0f, 0f), trigger: false);
        Assert.True(g.Bolt.IsSafetyEngaged);
        Frames(1);
        Grab(g, new Vector3(-0.025f, 0f, 0f), trigger: false);
        Assert.False(g.Bolt.IsSafetyEngaged);
    }

    [Fact]
    public void PushWhileTheBoltTravelsIsIgnored()
    {
        Prefabs.OpenBoltGun g = Spawn(0f, b => b.MaxBoltZMoveForPush = 0.002f);
        // The hand also moves 0.004 in z, twice MaxBoltZMoveForPush, so the push is ignored.
        Grab(g, new Vector3(0.03f, 0f, -0.004f), trigger: false);
        Assert.False(g.Bolt.IsSafetyEngaged);
    }

    [Fact]
    public void EngagedSafetyBlocksFiringHoldsTheBoltAndReleaseRestores()
    {
        // The visual travels 0.01; at this speed it moves 0.005 a frame, so release takes two
        // frames to reach rest.
        Prefabs.OpenBoltGun g = Spawn(0f, b => b.VisualMoveSpeed = 0.25f);
        HoverTap(g);
        Assert.False(g.Receiver.HasTriggerButton);
        Assert.False(g.Bolt.FiringPinStrikes);
        // Engaged, the rear stop point is the forward point, so the bolt has no travel.
        Assert.Same(g.PointForward, g.Bolt.Point_Bolt_Rear);
        Frames(1);
        Assert.Equal(0.01f, g.SafetyVisual.localPosition.x, 4);

        m_hand.Input.Pos = g.Bolt.transform.position;
        g.Bolt.BeginInteraction(m_hand);
        // Dragging the bolt 0.05 back shows at once, but the next frame snaps both BoltZ and the
        // transform to 0.
        m_hand.Input.Pos = m_hand.Input.Pos + new Vector3(0f, 0f, -0.05f);
        g.Bolt.UpdateInteraction(m_hand);
        Assert.Equal(-0.05f, g.Bolt.BoltZ, 4);
        Frames(1);
        Assert.Equal(0f, g.Bolt.BoltZ, 4);
        Assert.Equal(0f, g.Bolt.transform.localPosition.z, 4);
        g.Bolt.EndInteraction(m_hand);

        // A still trigger grab releases, restoring the trigger, firing pin and rear point.
        Grab(g, Vector3.zero, trigger: true);
        Assert.True(g.Receiver.HasTriggerButton);
        Assert.True(g.Bolt.FiringPinStrikes);
        Assert.Same(g.PointRear, g.Bolt.Point_Bolt_Rear);
        Frames(1);
        Assert.Equal(0.005f, g.SafetyVisual.localPosition.x, 4);
        Frames(1);
        Assert.Equal(0f, g.SafetyVisual.localPosition.x, 4);
    }

    [Fact]
    public void StartOnSafeStartsEngagedAndNoReceiverDisables()
    {
        Prefabs.OpenBoltGun g = Spawn(0f, b => b.StartOnSafe = true);
        Assert.True(g.Bolt.IsSafetyEngaged);
        Assert.False(g.Receiver.HasTriggerButton);

        Prefabs.OpenBoltGun loose = null;
        // Clearing Receiver before waking must log the mandatory-field error and disable the
        // handle.
        string log = Console(() => loose = Spawn(0f, b => b.Receiver = null));
        Assert.Contains("[Error] [OpenBoltSafetyHandle] Mandatory Receiver", log);
        Assert.False(loose.Bolt.enabled);
    }
}
