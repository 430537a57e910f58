/*
 * Checks that a shot from its own firearm kicks each recoil part, which then eases back to rest,
 * while a shot from another firearm moves nothing. Shots are raised only through the scene
 * settings' shot event, never by calling the component.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class RecoilTests : HostTest
{
    [Fact]
    public void ParentShotKicksPartWhichReturnsAtReturnSpeed()
    {
        Prefabs.OpenBoltGun g = Prefabs.BuildOpenBoltGun();
        g.Root.SetActive(true);
        Frames(1);
        GM.CurrentSceneSettings.OnShotFired(g.Receiver);
        // Strength 0.5 sets the hammer at 22.5 degrees in the shot itself, before any frame
        // passes.
        Assert.Equal(22.5f, g.Hammer.localEulerAngles.x, 3);
        // Strength 0.5 at ReturnSpeed 5 is back in 0.1 s.
        Frames(2);
        // 22.5 drops by 9 over two frames, 4.5 a frame, so three more frames bring it to 0.
        Assert.Equal(13.5f, g.Hammer.localEulerAngles.x, 3);
        Frames(3);
        Assert.Equal(0f, g.Hammer.localEulerAngles.x, 3);
    }

    [Fact]
    public void OtherShotsMoveNothingStrengthCapsAtFullTravelAndNoFirearmWarns()
    {
        Prefabs.OpenBoltGun g = Prefabs.BuildOpenBoltGun();
        PartRecoilImpulse.RecoilPart slide = new PartRecoilImpulse.RecoilPart
        {
            Piece = Prefabs.Child("Slide", g.Root, Vector3.zero).transform,
            Mode = PartRecoilImpulse.ImpulseMode.Translation,
            Axis = PartRecoilImpulse.ImpulseAxis.Z,
            Range = new Vector2(0f, -0.05f),
            ImpulseStrength = 3f
        };
        g.Recoil.Parts.Add(slide);
        FVRFireArm other = Prefabs.NewRoot("OtherGun").AddComponent<FVRFireArm>();
        g.Root.SetActive(true);
        other.gameObject.SetActive(true);
        Frames(1);

        // Another firearm's shot must leave both the hammer and the added slide untouched.
        GM.CurrentSceneSettings.OnShotFired(other);
        Assert.Equal(0f, g.Hammer.localEulerAngles.x, 3);
        Assert.Equal(0f, slide.Piece.localPosition.z, 4);

        GM.CurrentSceneSettings.OnShotFired(g.Receiver);
        // Strength 3 would overshoot, so the slide stops at the far end of its range, -0.05.
        Assert.Equal(-0.05f, slide.Piece.localPosition.z, 4);
        // Capped at full travel, it is back at rest after 1/ReturnSpeed, as a strength-1 part is.
        Frames(10);
        Assert.Equal(0f, slide.Piece.localPosition.z, 4);

        // A part component on a root with no firearm only warns.
        PartRecoilImpulse loose = Prefabs.NewRoot("Loose").AddComponent<PartRecoilImpulse>();
        string log = Console(() =>
        {
            loose.gameObject.SetActive(true);
            Frames(1);
        });
        Assert.Contains("[Warning] [PartRecoilImpulse] No FVRFireArm", log);
    }
}
