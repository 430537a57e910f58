/*
 * Checks the night-vision scope controller with its cabled battery packs. Each test builds a scope
 * at a fixed spot and packs a given distance behind its cable socket, then advances frames. It
 * reads the pack's charge, hum and needle, the cable line, the scope's night-vision fields and the
 * spotlights. Warm-up, cool-down, drain, recharge, tether range and which pack a scope claims are
 * all checked by counting frames. One frame is 0.02 s: one frame of the 1.5 s warm-up gives
 * 0.02/1.5.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class ScopeTests : HostTest
{
    private static readonly Vector3 ScopeAt = new Vector3(0f, 1.4f, 0.3f);
    private Prefabs.Scope m_scope;

    private Prefabs.Scope SpawnScope(bool requirePack = true)
    {
        m_scope = Prefabs.BuildScope(ScopeAt);
        m_scope.Controller.RequireBatteryPack = requirePack;
        m_scope.Root.SetActive(true);
        return m_scope;
    }

    /// <summary>
    /// A full pack of 100 units whose cable socket sits distance metres behind the scope's.
    /// </summary>
    private static Prefabs.BatteryPack SpawnPack(float distance, bool worn = false, float charge = 100f)
    {
        // The socket point is 0.03 below and 0.1 behind ScopeAt, then distance further back; the
        // root goes 0.1 below it.
        Vector3 socket = ScopeAt + new Vector3(0f, -0.03f, -0.1f) + new Vector3(0f, 0f, -distance);
        // A worn pack is put in the player's back slot; otherwise it lies loose.
        Prefabs.BatteryPack b = Prefabs.BuildBatteryPack("Pack", socket - new Vector3(0f, 0.1f, 0f), 100f, worn ? Prefabs.PlayerSlot("Back") : null);
        b.Pack.StartingCharge = charge;
        b.Root.SetActive(true);
        return b;
    }

    private static float Charge(Prefabs.BatteryPack b)
    {
        return b.Pack.GetChargeNormalized() * 100f;
    }

    private static bool Tethered(Prefabs.BatteryPack b)
    {
        // IsTetheredToOther(c) is true when the pack is tethered to a scope other than c, so null
        // asks whether it is tethered at all.
        return b.Pack.IsTetheredToOther(null);
    }

    private float Tube()
    {
        // The reticle's base colour is white, so its level is the tube's charge.
        return m_scope.PScope.reticleIllumination.r;
    }

    [Fact]
    public void PackDrainsThroughTetheredScope()
    {
        SpawnScope().Controller.SetPowerMode(VampirScopeController.VampirPowerMode.TubeAndIR);
        Prefabs.BatteryPack b = SpawnPack(0.5f, worn: true);
        Frames(50);
        // 50 frames is 1 s; with tube and IR on, the pack loses 1.25 units, 0.25 of which is the
        // tube rate the warm-up test checks.
        Assert.Equal(100f - 1.25f, Charge(b), 0.005f);
    }

    [Fact]
    public void DrainedPackStaysLockedUntilRechargePassesThreshold()
    {
        Prefabs.BatteryPack b = SpawnPack(5f);
        Frames(1);
        b.Pack.DrainCharge(100f);
        Assert.False(b.Pack.HasCharge());
        // No recharge happens in the first 100 frames, 2 s.
        Frames(99);
        Assert.Equal(0f, Charge(b));
        Frames(120);
        // 120 frames of recharge reach 9 to 10 units, still under the threshold that unlocks; 10
        // more frames pass it.
        Assert.InRange(Charge(b), 9f, 10f);
        Assert.False(b.Pack.HasCharge());
        Frames(10);
        Assert.True(b.Pack.HasCharge());

        Prefabs.BatteryPack infinite = SpawnPack(5f);
        // Drain made while InfiniteBattery is set is lost, so turning it off again still shows
        // full charge.
        infinite.Pack.InfiniteBattery = true;
        infinite.Pack.DrainCharge(50f);
        infinite.Pack.InfiniteBattery = false;
        Assert.Equal(100f, Charge(infinite));
    }

    [Fact]
    public void NeedleFollowsCharge()
    {
        Prefabs.BatteryPack b = SpawnPack(5f);
        Frames(1);
        // Full charge reads 60 degrees; a quarter reads 330, which is -30, so 75 units move the
        // needle 90 degrees.
        Assert.Equal(60f, b.Needle.localEulerAngles.z, 2);
        b.Pack.DrainCharge(75f);
        Frames(50);
        Assert.Equal(330f, b.Needle.localEulerAngles.z, 1);
    }

    [Fact]
    public void PackHumsOnlyWhileItsScopeIsPoweredAndChargedAndDetachDropsTheTether()
    {
        Prefabs.Scope s = SpawnScope();
        Prefabs.BatteryPack b = SpawnPack(0.5f);
        // The pack is in range but the scope is off, so no hum.
        Frames(5);
        Assert.False(b.Hum.isPlaying);
        s.Controller.SetPowerMode(VampirScopeController.VampirPowerMode.TubeOnly);
        Frames(5);
        Assert.True(b.Hum.isPlaying);
        Assert.True(s.PScope.enabled);
        // Detaching drops the tether and turns night vision off at once, and attaching tethers
        // again at once, without waiting a frame.
        s.Controller.OnDetach();
        Assert.False(b.Hum.isPlaying);
        Assert.False(Tethered(b));
        Assert.False(s.PScope.enabled);
        s.Controller.OnAttach();
        Assert.True(Tethered(b));
        Frames(5);
        Assert.True(b.Hum.isPlaying);
        // Drained far past empty, the pack stops humming by the next frame.
        b.Pack.DrainCharge(1000f);
        Frames(1);
        Assert.False(b.Hum.isPlaying);
    }

    [Fact]
    public void TubeWarmsOverWarmUpDurationAndDrainsTheTubeRate()
    {
        Prefabs.Scope s = SpawnScope();
        s.Controller.TargetManualGain = 0.8f;
        s.Controller.SetPowerMode(VampirScopeController.VampirPowerMode.TubeOnly);
        Prefabs.BatteryPack b = SpawnPack(0.5f);
        Frames(1);
        Assert.Equal(0.02f / 1.5f, Tube(), 4);
        Assert.True(s.PScope.enabled);
        Assert.False(s.PScope.isDecorative);
        Frames(74);
        // 74 more frames make 75, 1.5 s, so the tube is full and the gain reaches its 0.8 target,
        // while TubeOnly keeps the spotlight off.
        Assert.Equal(1f, Tube(), 4);
        Assert.Equal(0.8f, s.PScope.nightVisionManualGainFactor, 4);
        Assert.False(s.Spotlight.gameObject.activeSelf);
        // The tube drains 0.25 a second over those 1.5 s.
        Assert.Equal(100f - 0.25f * 1.5f, Charge(b), 0.005f);
    }

    [Fact]
    public void SpotlightAddsItsDrainAndOffCoolsTheTubeToDark()
    {
        Prefabs.Scope s = SpawnScope();
        s.Controller.SetPowerMode(VampirScopeController.VampirPowerMode.TubeAndIR);
        SpawnPack(0.5f);
        // The power-on sound plays once over 80 frames, not once per frame.
        Assert.Equal(1, Count(Console(() => Frames(80)), "TubePowerOn"));
        Assert.True(s.Spotlight.gameObject.activeSelf);
        Assert.True(s.SpotlightIR.enabled);

        s.Controller.SetPowerMode(VampirScopeController.VampirPowerMode.Off);
        Assert.Equal(1, Count(Console(() => Frames(20)), "TubePowerOff"));
        // 20 frames, 0.4 s, cool the tube from full to half; night vision stays on until it is
        // dark.
        Assert.Equal(0.5f, Tube(), 3);
        Assert.True(s.PScope.enabled);
        Assert.False(s.Spotlight.gameObject.activeSelf);
        Assert.False(s.SpotlightIR.enabled);
        // 21 more frames take it to dark with a frame to spare, and only then does the scope turn
        // decorative with zero gain.
        Frames(21);
        Assert.True(s.PScope.isDecorative);
        Assert.False(s.PScope.enabled);
        Assert.Equal(0f, s.PScope.nightVisionManualGainFactor);
    }

    [Fact]
    public void PowerNeedsAPackUnlessNotRequiredAndLowBatteryDims()
    {
        SpawnScope().Controller.SetPowerMode(VampirScopeController.VampirPowerMode.TubeAndIR);
        Frames(20);
        Assert.False(m_scope.PScope.enabled);
        Assert.False(m_scope.Spotlight.gameObject.activeSelf);
        Assert.False(m_scope.SpotlightIR.enabled);
        // Clear empties the engine loop, so the next scope starts alone.
        EngineLoop.Clear();

        // With RequireBatteryPack false the tube warms fully without any pack.
        SpawnScope(requirePack: false).Controller.SetPowerMode(VampirScopeController.VampirPowerMode.TubeOnly);
        Frames(80);
        Assert.Equal(1f, m_scope.PScope.nightVisionManualGainFactor, 4);
        EngineLoop.Clear();

        SpawnScope().Controller.SetPowerMode(VampirScopeController.VampirPowerMode.TubeOnly);
        // Almost no drain, so only the flicker moves the gain from frame to frame.
        m_scope.Controller.TubeDrainPerSecond = 0.0001f;
        Prefabs.BatteryPack low = SpawnPack(0.5f, charge: 5f);
        Frames(80);
        Assert.True(m_scope.PScope.enabled);
        float lowest = 1f;
        float highest = 0f;
        for (int i = 0; i < 10; i++)
        {
            Frames(1);
            float gain = m_scope.PScope.nightVisionManualGainFactor;
            // At charge 0.05 the ratio is 1/3, so dimmed is the tube times 0.35 + 0.65/3, about
            // 0.567; below 0.15 charge the gain scales toward 0.35.
            float dimmed = Tube() * Mathf.Lerp(0.35f, 1f, low.Pack.GetChargeNormalized() / 0.15f);
            // The flicker may take up to a quarter off the dimmed gain but never adds to it.
            Assert.InRange(gain, dimmed * 0.75f - 0.0001f, dimmed + 0.0001f);
            lowest = Mathf.Min(lowest, gain);
            highest = Mathf.Max(highest, gain);
        }
        // Over ten frames the gain must change, which shows the flicker runs.
        Assert.True(highest - lowest > 0.005f);
    }

    [Fact]
    public void NearPackConnectsAndCableSagsBetweenSockets()
    {
        Prefabs.Scope s = SpawnScope();
        Prefabs.BatteryPack b = SpawnPack(0.5f);
        // The plug sound shows the tether formed in the first frame.
        Assert.Contains("CablePlug", Console(() => Frames(1)));
        Assert.True(Tethered(b));
        Assert.True(s.Cable.enabled);
        Vector3 first = s.Cable.GetPosition(0);
        Vector3 last = s.Cable.GetPosition(s.Cable.positionCount - 1);
        Assert.Equal(0f, Vector3.Distance(first, s.CableSocket.position), 4);
        Assert.Equal(0f, Vector3.Distance(last, b.Pack.CableSocket.position), 4);
        Vector3 middle = s.Cable.GetPosition(s.Cable.positionCount / 2);
        // The midpoint sits more than 0.05 below the straight line between the ends, so the cable
        // sags.
        Assert.True(middle.y < (first.y + last.y) * 0.5f - 0.05f);
    }

    [Fact]
    public void FarPackStaysUnpluggedAndMovingAwayUnplugs()
    {
        SpawnScope();
        // At 1.4 the pack is out of reach.
        Prefabs.BatteryPack far = SpawnPack(1.4f);
        Frames(1);
        Assert.False(Tethered(far));
        EngineLoop.Clear();

        Prefabs.Scope s = SpawnScope();
        // At 1.3 it plugs in; moved to 1.55 it stays plugged, and at 1.65 it unplugs, so the hold
        // range is longer than the plug range.
        Prefabs.BatteryPack b = SpawnPack(1.3f);
        Frames(1);
        b.Root.transform.position += new Vector3(0f, 0f, -0.25f);
        Frames(1);
        Assert.True(Tethered(b));
        b.Root.transform.position += new Vector3(0f, 0f, -0.1f);
        Assert.Contains("CableUnplug", Console(() => Frames(1)));
        Assert.False(Tethered(b));
        Assert.False(s.Cable.enabled);
    }

    [Fact]
    public void ChargedThenWornPackWinsAClaimedPackIsNotSharedAndPuttingAScopeAwayFreesIt()
    {
        SpawnScope().Controller.SetPowerMode(VampirScopeController.VampirPowerMode.TubeAndIR);
        // The dead pack is nearest but has no charge, so the charged ground pack at 0.3 is chosen.
        Prefabs.BatteryPack dead = SpawnPack(0.1f, charge: 0f);
        Prefabs.BatteryPack ground = SpawnPack(0.3f);
        Frames(1);
        Assert.True(Tethered(ground));
        Assert.False(Tethered(dead));
        Prefabs.BatteryPack worn = SpawnPack(1.2f, worn: true);
        Frames(1);
        // A worn pack wins over a nearer ground pack.
        Assert.True(Tethered(worn));
        Assert.False(Tethered(ground));

        Prefabs.Scope first = m_scope;
        Prefabs.Scope second = SpawnScope();
        Frames(1);
        // The worn pack stays with the first scope, so the second scope takes the ground pack
        // instead.
        Assert.True(worn.Pack.IsTetheredToOther(second.Controller));
        Assert.False(worn.Pack.IsTetheredToOther(first.Controller));
        Assert.True(Tethered(ground));
        Assert.False(ground.Pack.IsTetheredToOther(second.Controller));

        // Deactivating the first scope frees the worn pack at once; on the next frame the second
        // scope claims it.
        first.Root.SetActive(false);
        Assert.False(Tethered(worn));
        Frames(1);
        Assert.True(Tethered(worn));
        Assert.False(worn.Pack.IsTetheredToOther(second.Controller));
    }
}
