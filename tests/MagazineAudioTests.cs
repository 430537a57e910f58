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
