/*
 * Checks the component that moves the receiver's magazine mount and eject nodes onto alternate
 * nodes when a target magazine type is seated. In this setup TypeA is the target unless the
 * trigger well's type override is on, which makes TypeB the target. The move lands on the third
 * frame after seating. Removing the magazine or disabling the component puts the nodes back.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class SecondaryMagPosTests : HostTest
{
    private static Prefabs.OpenBoltGun Spawn(bool typeOverride)
    {
        Prefabs.OpenBoltGun g = Prefabs.BuildOpenBoltGun();
        g.TriggerWell.UsesTypeOverride = typeOverride;
        // TypeOverride is always set, but only counts when UsesTypeOverride is on.
        g.TriggerWell.TypeOverride = FireArmMagazineType.TypeB;
        g.Root.SetActive(true);
        Frames(1);
        return g;
    }

    private static FVRFireArmMagazine Seat(Prefabs.OpenBoltGun g, FireArmMagazineType type)
    {
        Prefabs.Magazine m = Prefabs.BuildMagazine(type, 1);
        m.Root.SetActive(true);
        // The magazine is assigned straight to the receiver, with no insertion step.
        g.Receiver.Magazine = m.Mag;
        return m.Mag;
    }

    private static bool Overridden(Prefabs.OpenBoltGun g)
    {
        // Mount and eject positions and the mount rotation must all match the alternate nodes.
        return Vector3.Distance(g.Receiver.MagazineMountPos.position, g.AltMountPos.position) < 1e-5f
            && Vector3.Distance(g.Receiver.MagazineEjectPos.position, g.AltEjectPos.position) < 1e-5f
            && Vector3.Distance(g.Receiver.MagazineMountPos.rotation.eulerAngles, g.AltMountPos.rotation.eulerAngles) < 1e-3f;
    }

    [Fact]
    public void TargetMagazineMovesNodesAfterDebounceAndRemovalRestores()
    {
        Prefabs.OpenBoltGun g = Spawn(false);
        Vector3 mountLocal = g.Receiver.MagazineMountPos.localPosition;
        Seat(g, FireArmMagazineType.TypeA);
        // Two frames are not enough; the third completes the wait.
        Frames(2);
        Assert.False(Overridden(g));
        Frames(1);
        Assert.True(Overridden(g));

        g.Receiver.Magazine = null;
        Frames(3);
        // Three frames after removal the mount is back at its earlier local position with identity
        // rotation.
        Assert.Equal(mountLocal, g.Receiver.MagazineMountPos.localPosition);
        Assert.Equal(Quaternion.identity, g.Receiver.MagazineMountPos.localRotation);
    }

    [Fact]
    public void OtherTypeIsLeftWellOverrideIsTargetAndDisablingRestores()
    {
        Prefabs.OpenBoltGun plain = Spawn(false);
        Seat(plain, FireArmMagazineType.TypeB);
        Frames(3);
        Assert.False(Overridden(plain));

        Prefabs.OpenBoltGun g = Spawn(true);
        Seat(g, FireArmMagazineType.TypeA);
        Frames(3);
        Assert.False(Overridden(g));
        Seat(g, FireArmMagazineType.TypeB);
        Frames(3);
        Assert.True(Overridden(g));

        Vector3 ejectLocal = new Vector3(0f, -0.1f, 0.1f);
        // Disabling restores the nodes at once, without a frame passing.
        g.SecondaryMagPos.enabled = false;
        Assert.Equal(ejectLocal, g.Receiver.MagazineEjectPos.localPosition);
        Assert.False(Overridden(g));
    }
}
