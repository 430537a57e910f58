/*
 * Exercises a scope's power knob and two editor commands that copy an old component's settings
 * onto a new one. The knob tests spawn a fresh scope, set LoopKnob, and drive the knob through tap
 * and twist interactions. They then read the mode from the scope controller and count the
 * "KnobClick" and "buzz" lines the knob prints. The copy tests build a prefab holding the old and
 * new components, run the copy command, and check with Assert.Same that the new component shares
 * the old one's references. They also check that the scripts bound to the old component now point
 * at the new one, and that a component with no sibling to copy from logs an error.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class KnobTests : HostTest
{
    /// <summary>
    /// One hand serves every knob test; Twist resets its FilteredRight before each grab, so no
    /// earlier turn carries over.
    /// </summary>
    private readonly FVRViveHand m_hand = Prefabs.Hands()[0];

    private Prefabs.Scope SpawnScope(bool loop)
    {
        Prefabs.Scope s = Prefabs.BuildScope(Vector3.zero);
        s.Knob.LoopKnob = loop;
        s.Root.SetActive(true);
        Frames(1);
        return s;
    }

    /// <summary>
    /// Grabs the knob and turns the hand's right vector about the knob's up axis.
    /// </summary>
    /// <returns>What the knob printed: its click sound and the hand's buzz.</returns>
    private string Twist(Prefabs.Scope s, float degrees)
    {
        return Console(() =>
        {
            m_hand.Input.FilteredRight = Vector3.right;
            s.Knob.BeginInteraction(m_hand);
            // Euler(0, 35, 0) turns Vector3.right to about (0.819, 0, -0.574), so a positive angle
            // swings the hand from +X toward -Z about +Y.
            m_hand.Input.FilteredRight = Quaternion.Euler(0f, degrees, 0f) * Vector3.right;
            s.Knob.UpdateInteraction(m_hand);
            s.Knob.EndInteraction(m_hand);
        });
    }

    private static void AssertFeedback(string log, int times)
    {
        Assert.Equal(times, Count(log, "KnobClick"));
        Assert.Equal(times, Count(log, "buzz"));
    }

    private static int Mode(Prefabs.Scope s)
    {
        return s.Controller.GetPowerModeIndex();
    }

    [Fact]
    public void TapsCycleTwistsStepAndTheMeshFollows()
    {
        Prefabs.Scope s = SpawnScope(false);
        // The knob starts out not interactable and becomes interactable once its attachment has a
        // mount.
        Assert.False(s.Knob.IsInteractable());
        s.Attachment.curMount = Prefabs.NewRoot("Mount").AddComponent<FVRFireArmAttachmentMount>();
        Assert.True(s.Knob.IsInteractable());

        int[] cycle = new int[4];
        cycle[0] = Mode(s);
        string taps = "";
        for (int i = 1; i < 4; i++)
        {
            taps += Console(() => s.Knob.SimpleInteraction(m_hand));
            cycle[i] = Mode(s);
        }
        // Three taps from mode 0 give 1, then 2, then wrap back to 0, even though LoopKnob is off
        // for this scope.
        Assert.Equal(new[] { 0, 1, 2, 0 }, cycle);
        AssertFeedback(taps, 3);

        // A twist about +Y steps up and the opposite steps down, so the mesh turns with the hand.
        AssertFeedback(Twist(s, 35f), 1);
        Assert.Equal(1, Mode(s));
        AssertFeedback(Twist(s, -35f), 1);
        Assert.Equal(0, Mode(s));
        // A 25-degree turn leaves the mode at 0 here, unlike the 35-degree turns above.
        Twist(s, 25f);
        Assert.Equal(0, Mode(s));
        Frames(10);
        // After ten frames the mesh has settled, and its Y angle is read back in the 0..360 range
        // that eulerAngles gives, to two decimal places.
        Assert.Equal(330f, s.KnobMesh.localEulerAngles.y, 2);
    }

    [Fact]
    public void TwistClampsAtTheEndsUnlessLoopingAndHoldingMakesItInteractable()
    {
        Prefabs.Scope clamped = SpawnScope(false);
        // At mode 0 a downward twist on a clamped knob changes nothing and gives neither click nor
        // buzz, while a looping knob wraps to the last mode, 2.
        AssertFeedback(Twist(clamped, -35f), 0);
        Assert.Equal(0, Mode(clamped));
        Prefabs.Scope looping = SpawnScope(true);
        Twist(looping, -35f);
        Assert.Equal(2, Mode(looping));

        // Holding the attachment, or holding the firearm set as OverrideFireArm, also makes the
        // unmounted knob interactable.
        looping.Attachment.BeginInteraction(m_hand);
        Assert.True(looping.Knob.IsInteractable());
        looping.Attachment.EndInteraction(m_hand);
        looping.Controller.OverrideFireArm = new GameObject("Gun").AddComponent<FVRFireArm>();
        looping.Controller.OverrideFireArm.BeginInteraction(m_hand);
        Assert.True(looping.Knob.IsInteractable());
    }
}

public class CopyExistingTests : HostTest
{
    [Fact]
    public void CopyPipScopeControllerTakesItsFieldsAndReferences()
    {
        Prefabs.OldScopePrefab p = Prefabs.BuildOldScopePrefab();
        // A controller on another object stands for a binding a knob already has; the copy must
        // leave that knob pointing where it was.
        VampirScopeController elsewhere = new GameObject("Elsewhere").AddComponent<VampirScopeController>();
        VampirSwitchInteraction bound = Prefabs.Child("BoundKnob", p.Root, Vector3.zero).AddComponent<VampirSwitchInteraction>();
        bound.Controller = elsewhere;
        p.New.CopyExistingPIPScopeControllerComponent();
        Assert.Same(p.Old.PScope, p.New.PScope);
        Assert.Same(p.Old.ReticleColors, p.New.ReticleColors);
        Assert.Same(p.Attachment, p.New.Attachment);
        Assert.Same(p.New, p.Interaction.Controller);
        Assert.Same(p.New, p.UnboundSwitch.Controller);
        Assert.Same(p.New, p.Attachment.AttachmentInterface);
        Assert.Same(elsewhere, bound.Controller);

        // Elsewhere's object has no sibling component to copy from, so the command logs an error
        // tagged with its class name.
        Assert.Contains("[Error] [VampirScopeController] No sibling", Console(elsewhere.CopyExistingPIPScopeControllerComponent));
    }

    [Fact]
    public void CopyPhysicalObjectTakesItsFieldsAndChildSlots()
    {
        Prefabs.OldPackPrefab p = Prefabs.BuildOldPackPrefab();
        // The slot is set on the old component first, so the copy can be seen to carry that
        // reference across.
        p.Old.QuickbeltSlot = Prefabs.PlayerSlot("Back");
        p.New.CopyExistingFVRPhysicalObjectComponent();
        Assert.True(p.New.IsSimpleInteract);
        Assert.Same(p.Old.QuickbeltSlot, p.New.QuickbeltSlot);
        // The child slot now reports the new component as the one it is affixed to.
        Assert.Same(p.New, p.ChildSlot.GetAffixedTo());

        VampirBatteryPack lone = new GameObject("Lone").AddComponent<VampirBatteryPack>();
        // A lone component with no sibling to copy from fails the same way and logs an error.
        Assert.Contains("[Error] [VampirBatteryPack] No sibling", Console(lone.CopyExistingFVRPhysicalObjectComponent));
    }
}
