/*
 * The project's start: plays the host's part for every script in src/. It spawns the prefabs from
 * Prefabs.cs, then runs a fixed run of frames in which the player's hands and the game do what each
 * script reacts to, and prints after each step the values the scripts computed.
 */
using System;
using FistVR;
using UnityEngine;

public static class Program
{
    private const float FrameTime = 0.02f;

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.Step(FrameTime);
    }

    private static void Say(string step, string values)
    {
        Console.WriteLine("== " + step + ": " + values);
    }

    public static void Main()
    {
        FVRViveHand[] hands = Prefabs.Hands();
        FVRViveHand left = hands[0];
        FVRViveHand right = hands[1];

        Prefabs.OpenBoltGun gun = Prefabs.BuildOpenBoltGun();
        Prefabs.Magazine mag = Prefabs.BuildMagazine(FireArmMagazineType.TypeA, 10);
        Prefabs.ClosedBoltGun rifle = Prefabs.BuildClosedBoltGun();
        RPMCalculator calc = Prefabs.NewRoot("RPMCalculator").AddComponent<RPMCalculator>();
        calc.ClosedBolt = rifle.Bolt;
        Prefabs.Scope scope = Prefabs.BuildScope(new Vector3(0f, 1.4f, 0.3f));
        FVRQuickBeltSlot backSlot = Prefabs.PlayerSlot("PlayerBackSlot");
        Prefabs.BatteryPack pack = Prefabs.BuildBatteryPack("BatteryPack", new Vector3(0f, 1.0f, -0.2f), 100f, backSlot);
        foreach (GameObject root in new[] { gun.Root, mag.Root, rifle.Root, calc.gameObject, scope.Root, pack.Root })
        {
            root.SetActive(true);
        }
        Frames(1);

        // J1: the magazine's audio profile follows its rounds.
        Say("magazine loaded", "profile " + mag.Mag.ProfileOverride + ", override " + mag.Mag.UsesOverrideInOut);
        mag.Mag.RoundCount = 0;
        Frames(1);
        Say("magazine emptied", "profile " + mag.Mag.ProfileOverride + ", override " + mag.Mag.UsesOverrideInOut);
        mag.Mag.RoundCount = 5;
        Frames(1);
        Say("magazine refilled", "profile " + mag.Mag.ProfileOverride + ", override " + mag.Mag.UsesOverrideInOut);

        // J9: a magazine of the gun's type moves the mount node once it has sat for the debounce.
        Vector3 mountBefore = gun.Receiver.MagazineMountPos.position;
        gun.Receiver.Magazine = mag.Mag;
        Frames(1);
        Say("magazine seated, 1 frame", "mount node " + gun.Receiver.MagazineMountPos.position + " (was " + mountBefore + ")");
        Frames(2);
        Say("magazine seated, 3 frames", "mount node " + gun.Receiver.MagazineMountPos.position + ", MountPos " + gun.AltMountPos.position);

        // J6: the game fires this gun, then waits for the part to come back.
        GM.CurrentSceneSettings.OnShotFired(gun.Receiver);
        Say("shot fired", "hammer angle " + gun.Hammer.localEulerAngles.x.ToString("F1"));
        Frames(10);
        Say("0.2 s after the shot", "hammer angle " + gun.Hammer.localEulerAngles.x.ToString("F1"));

        // J3: the right hand hovers the bolt and taps its trigger, twice.
        gun.Bolt.IsHovered = true;
        right.ClosestPossibleInteractable = gun.Bolt;
        gun.Bolt.Poke(right);
        TapTrigger(right);
        Say("safety tapped", SafetyState(gun));
        Frames(5);
        Say("safety held 0.1 s", SafetyState(gun) + ", visual x " + gun.SafetyVisual.localPosition.x.ToString("F3"));
        TapTrigger(right);
        Say("safety tapped again", SafetyState(gun));
        gun.Bolt.IsHovered = false;
        right.ClosestPossibleInteractable = null;

        // J4: grab the handle, push it along +X into the notch; grab again and pull it out.
        Vector3 grabAt = gun.Bolt.transform.position;
        Gesture(gun.Bolt, right, grabAt, grabAt + gun.Receiver.transform.rotation * new Vector3(0.03f, 0f, 0f));
        Say("handle pushed in", SafetyState(gun));
        Gesture(gun.Bolt, right, grabAt, grabAt - gun.Receiver.transform.rotation * new Vector3(0.025f, 0f, 0f));
        Say("handle pulled out", SafetyState(gun));

        // J2: the closed bolt is caught with the handle at the rear, then the release is pressed.
        rifle.Bolt.Locked = true;
        rifle.Handle.CurPos = ClosedBoltHandle.HandlePos.Rear;
        Frames(1);
        rifle.Bolt.Locked = false;
        Frames(1);
        Say("bolt released", "handle Speed_Forward " + rifle.Handle.Speed_Forward);
        rifle.Handle.CurPos = ClosedBoltHandle.HandlePos.Forward;
        Frames(1);
        Say("handle forward", "handle Speed_Forward " + rifle.Handle.Speed_Forward);

        // J7, J8: the editor's two RPM menu actions.
        calc.Calculate();
        Say("Calculate RPM", "RPM " + calc.Result_RPM.ToString("F1") + ", cycle " + calc.Result_CycleTimeMS.ToString("F2") + " ms (rearward "
            + calc.Result_RearwardTimeMS.ToString("F2") + ", forward " + calc.Result_ForwardTimeMS.ToString("F2") + ")");
        calc.ReverseCalculate();
        Say("Reverse Calculate for " + calc.Reverse_DesiredRPM + " RPM", "Speed_Rearward " + calc.Reverse_Result_SpeedRearward.ToString("F4")
            + ", Speed_Forward " + calc.Reverse_Result_SpeedForward.ToString("F4") + ", SpringStiffness " + calc.Reverse_Result_SpringStiffness.ToString("F4"));

        // J11 to J13: the scope is slid onto a mount, its knob tapped and twisted, the tube warms.
        Say("scope unmounted", "knob interactable " + scope.Knob.IsInteractable());
        scope.Attachment.curMount = Prefabs.NewRoot("ScopeMount").AddComponent<FVRFireArmAttachmentMount>();
        scope.Controller.OnAttach();
        Frames(1);
        Say("scope mounted", "knob interactable " + scope.Knob.IsInteractable() + ", " + ScopeState(scope, pack));
        scope.Knob.SimpleInteraction(left);
        Say("knob tapped", ScopeState(scope, pack));
        scope.Knob.BeginInteraction(left);
        left.Input.FilteredRight = Quaternion.Euler(0f, 35f, 0f) * left.Input.FilteredRight;
        scope.Knob.UpdateInteraction(left);
        scope.Knob.EndInteraction(left);
        Say("knob twisted 35 degrees", ScopeState(scope, pack));
        Frames(80);
        Say("tube warmed 1.6 s", ScopeState(scope, pack) + ", knob mesh y " + scope.KnobMesh.localEulerAngles.y.ToString("F1"));

        // J12: the pack is carried off beyond the cable's reach.
        pack.Root.transform.position = new Vector3(0f, 1.0f, -2.5f);
        Frames(1);
        Say("pack carried away", ScopeState(scope, pack));
        Frames(50);
        Say("1 s later", ScopeState(scope, pack));

        // J14, J15: the editor's two Copy Existing menu actions.
        Prefabs.OldScopePrefab oldScope = Prefabs.BuildOldScopePrefab();
        oldScope.New.CopyExistingPIPScopeControllerComponent();
        Say("Copy Existing PIPScopeController", "PScope copied " + (oldScope.New.PScope == oldScope.Old.PScope)
            + ", interaction now " + oldScope.Interaction.Controller.GetType().Name + ", switch now " + oldScope.UnboundSwitch.Controller.GetType().Name
            + ", attachment now " + oldScope.Attachment.AttachmentInterface.GetType().Name);
        Prefabs.OldPackPrefab oldPack = Prefabs.BuildOldPackPrefab();
        oldPack.New.CopyExistingFVRPhysicalObjectComponent();
        Say("Copy Existing FVRPhysicalObject", "IsSimpleInteract copied " + oldPack.New.IsSimpleInteract
            + ", child slot now on " + oldPack.ChildSlot.GetAffixedTo().GetType().Name);
    }

    private static void TapTrigger(FVRViveHand hand)
    {
        hand.Input.TriggerDown = true;
        Frames(1);
        hand.Input.TriggerDown = false;
        Frames(1);
    }

    private static void Gesture(FVRInteractiveObject handle, FVRViveHand hand, Vector3 from, Vector3 to)
    {
        hand.Input.Pos = from;
        handle.BeginInteraction(hand);
        Frames(1);
        hand.Input.Pos = to;
        handle.UpdateInteraction(hand);
        Frames(1);
        handle.EndInteraction(hand);
        Frames(1);
    }

    private static string SafetyState(Prefabs.OpenBoltGun gun)
    {
        return "safety " + (gun.Bolt.IsSafetyEngaged ? "on" : "off") + ", bolt z " + gun.Bolt.BoltZ.ToString("F3")
            + ", trigger " + (gun.Receiver.HasTriggerButton ? "live" : "blocked") + ", firing pin " + gun.Bolt.FiringPinStrikes;
    }

    private static string ScopeState(Prefabs.Scope scope, Prefabs.BatteryPack pack)
    {
        // The reticle's base colour is white, so its red level is the tube's charge.
        return "mode " + scope.Controller.CurrentPowerMode + ", tube charge " + scope.PScope.reticleIllumination.r.ToString("F3")
            + ", PScope gain " + scope.PScope.nightVisionManualGainFactor.ToString("F3") + " enabled " + scope.PScope.enabled
            + ", spotlight " + (scope.Spotlight.gameObject.activeSelf ? "on" : "off")
            + ", pack charge " + (pack.Pack.GetChargeNormalized() * pack.Pack.MaxCapacity).ToString("F2")
            + ", cable " + (scope.Cable.enabled ? "connected" : "unplugged");
    }
}
