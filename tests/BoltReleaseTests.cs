/*
 * Checks that a closed-bolt gun's release script sends the charging handle forward at LaunchSpeed,
 * and that it stops doing so when asked. Each gun is built, given its handle-return mode and
 * release-button flag, then activated and run for one frame so its scripts have woken and started.
 * Each case then sets the bolt lock or handle position, or grabs and lets go of the handle. It
 * runs one more frame and reads Speed_Forward.
 */
using FistVR;
using Xunit;

public class BoltReleaseTests : HostTest
{
    private static Prefabs.ClosedBoltGun Spawn(bool returnsManually, bool releaseButton)
    {
        Prefabs.ClosedBoltGun g = Prefabs.BuildClosedBoltGun();
        g.Release.HandleReturnsManually = returnsManually;
        g.Weapon.HasBoltReleaseButton = releaseButton;
        g.Root.SetActive(true);
        Frames(1);
        return g;
    }

    [Fact]
    public void UnlockWithHandleAtRearLaunchesItAndForwardStopsIt()
    {
        Prefabs.ClosedBoltGun g = Spawn(true, true);
        g.Bolt.Locked = true;
        g.Handle.CurPos = ClosedBoltHandle.HandlePos.Rear;
        Frames(1);
        Assert.Equal(0f, g.Handle.Speed_Forward);

        g.Bolt.Locked = false;
        Frames(1);
        Assert.Equal(g.Release.LaunchSpeed, g.Handle.Speed_Forward);

        g.Handle.CurPos = ClosedBoltHandle.HandlePos.Forward;
        Frames(1);
        Assert.Equal(0f, g.Handle.Speed_Forward);
    }

    [Fact]
    public void ReleasedHandleAtRearIsRelaunchedUnlessItReturnsManually()
    {
        FVRViveHand hand = Prefabs.Hands()[1];
        // Each pass spawns a new gun and grabs it with the same hand, while the gun from the
        // earlier pass stays in the scene.
        foreach (bool manual in new[] { false, true })
        {
            Prefabs.ClosedBoltGun g = Spawn(manual, true);
            g.Handle.BeginInteraction(hand);
            g.Handle.CurPos = ClosedBoltHandle.HandlePos.Rear;
            Frames(1);
            Assert.Equal(0f, g.Handle.Speed_Forward);
            g.Handle.EndInteraction(hand);
            Frames(1);
            Assert.Equal(manual ? 0f : g.Release.LaunchSpeed, g.Handle.Speed_Forward);
        }
    }

    [Fact]
    public void NoReleaseButtonMeansNoLaunchAndMissingReferenceDisables()
    {
        Prefabs.ClosedBoltGun g = Spawn(true, false);
        g.Bolt.Locked = true;
        g.Handle.CurPos = ClosedBoltHandle.HandlePos.Rear;
        Frames(1);
        g.Bolt.Locked = false;
        Frames(1);
        Assert.Equal(0f, g.Handle.Speed_Forward);

        // This gun is left inactive so that Handle is already null when its scripts wake on
        // activation, which logs the warning and turns the release off.
        Prefabs.ClosedBoltGun broken = Prefabs.BuildClosedBoltGun();
        broken.Release.Handle = null;
        string log = Console(() =>
        {
            broken.Root.SetActive(true);
            Frames(1);
        });
        Assert.Contains("[Warning] [BoltReleaseChargingHandle]", log);
        Assert.False(broken.Release.enabled);
    }
}
