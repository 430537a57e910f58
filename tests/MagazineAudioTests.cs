/*
 * Checks that the magazine audio component switches the magazine's ProfileOverride to EmptyProfile
 * at zero rounds and back to OriginalProfile on refill. It also checks that it keeps
 * OriginalProfile when no empty profile is set, and that it warns and disables itself when there
 * is no magazine. Each change is read one frame later.
 */
using FistVR;
using Xunit;

public class MagazineAudioTests : HostTest
{
    [Fact]
    public void EmptyMagazineTakesEmptyProfileAndRefillRestoresOriginals()
    {
        Prefabs.Magazine m = Prefabs.BuildMagazine(FireArmMagazineType.TypeA, 3);
        m.Root.SetActive(true);
        Frames(1);
        Assert.Same(m.OriginalProfile, m.Mag.ProfileOverride);

        // Emptying the magazine must also turn UsesOverrideInOut on, and a single round turns it
        // off again.
        m.Mag.RoundCount = 0;
        Frames(1);
        Assert.Same(m.EmptyProfile, m.Mag.ProfileOverride);
        Assert.True(m.Mag.UsesOverrideInOut);

        m.Mag.RoundCount = 1;
        Frames(1);
        Assert.Same(m.OriginalProfile, m.Mag.ProfileOverride);
        Assert.False(m.Mag.UsesOverrideInOut);
    }
}

public class MagazineAudioRuleTests : HostTest
{
    [Fact]
    public void NoEmptyProfileKeepsOriginalsAndNoMagazineDisables()
    {
        Prefabs.Magazine m = Prefabs.BuildMagazine(FireArmMagazineType.TypeA, 0);
        // Cleared before activation, so the rule is checked with zero rounds from the first frame.
        m.AudioProfile.EmptyProfile = null;
        m.Root.SetActive(true);
        Frames(1);
        Assert.Same(m.OriginalProfile, m.Mag.ProfileOverride);
        Assert.False(m.Mag.UsesOverrideInOut);

        // A bare root has no magazine, so waking the component must log the warning and leave it
        // disabled.
        AdvanceMagazineAudioProfile lone = Prefabs.NewRoot("NoMagazine").AddComponent<AdvanceMagazineAudioProfile>();
        string log = Console(() =>
        {
            lone.gameObject.SetActive(true);
            Frames(1);
        });
        Assert.Contains("[Warning] [AdvanceMagazineAudioProfile]", log);
        Assert.False(lone.enabled);
    }
}
