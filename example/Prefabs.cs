/*
 * Builds the mod's objects as their prefabs would: each one under a root that stays inactive until
 * every reference is wired, so the scripts see a finished prefab when they wake. The caller
 * activates the root (Spawn), as the game does when it instantiates the prefab.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

public static class Prefabs
{
    /// <summary>
    /// Every Build method starts here. Unity holds back Awake, OnEnable and Start of components
    /// added to an inactive object until it is first activated, so everything added under this root
    /// waits for the caller's SetActive(true).
    /// </summary>
    public static GameObject NewRoot(string name)
    {
        GameObject root = new GameObject(name);
        root.SetActive(false);
        return root;
    }

    public static GameObject Child(string name, GameObject parent, Vector3 localPos)
    {
        GameObject go = new GameObject(name);
        // SetParent keeps the world position, so the local position is set afterwards. For
        // example, (0,0,0.1) under a root at (0,1.4,0.3) lands at (0,1.4,0.4) when the root is
        // unrotated and unscaled.
        go.transform.SetParent(parent.transform);
        go.transform.localPosition = localPos;
        return go;
    }

    /// <summary>
    /// Each call makes its own AudioEvent holding one clip. SM.PlayGenericSound prints only that
    /// clip's name, so clipName is what tells the sounds apart in the output.
    /// </summary>
    public static AudioEvent Sound(string clipName)
    {
        AudioEvent ev = new AudioEvent();
        ev.Clips.Add(new AudioClip { name = clipName });
        return ev;
    }

    /// <summary>
    /// Index 0 is the left hand and 1 the right, which is the order the host reads them in. Each
    /// OtherHand points to the other hand, so either one can reach its pair.
    /// </summary>
    public static FVRViveHand[] Hands()
    {
        FVRViveHand left = new FVRViveHand { Name = "LeftHand" };
        FVRViveHand right = new FVRViveHand { Name = "RightHand" };
        left.OtherHand = right;
        right.OtherHand = left;
        return new[] { left, right };
    }

    /// <summary>
    /// Returned so the host can compare the magazine's ProfileOverride with the two profiles by
    /// reference.
    /// </summary>
    public class Magazine
    {
        public GameObject Root;
        public FVRFireArmMagazine Mag;
        public AdvanceMagazineAudioProfile AudioProfile;
        public FVRFirearmMagazineAudioSet OriginalProfile;
        public FVRFirearmMagazineAudioSet EmptyProfile;
    }

    /// <summary>
    /// A magazine holding rounds, with the designer's own profile and an empty-magazine one.
    /// </summary>
    public static Magazine BuildMagazine(FireArmMagazineType type, int rounds)
    {
        Magazine m = new Magazine();
        m.Root = NewRoot("Magazine_" + type);
        m.Mag = m.Root.AddComponent<FVRFireArmMagazine>();
        m.Mag.MagazineType = type;
        // Rounds are set before activation, so the magazine wakes loaded. A count of zero would
        // make HasARound false from the first frame.
        m.Mag.RoundCount = rounds;
        // The designer and empty profiles are separate named objects, so a printed ProfileOverride
        // shows which one is applied.
        m.OriginalProfile = new FVRFirearmMagazineAudioSet { name = "DesignerProfile" };
        m.Mag.ProfileOverride = m.OriginalProfile;
        m.Mag.UsesOverrideInOut = false;
        m.AudioProfile = m.Root.AddComponent<AdvanceMagazineAudioProfile>();
        m.EmptyProfile = new FVRFirearmMagazineAudioSet { name = "EmptyProfile" };
        m.AudioProfile.EmptyProfile = m.EmptyProfile;
        return m;
    }

    public class OpenBoltGun
    {
        public GameObject Root;
        public OpenBoltReceiver Receiver;
        public OpenBoltSafetyHandle Bolt;
        public Transform PointForward;
        public Transform PointRear;
        public Transform PointLock;
        public Transform SafetyVisual;
        public FVRFireArmReloadTriggerWell TriggerWell;
        public SecondaryMagPos SecondaryMagPos;
        public Transform AltMountPos;
        public Transform AltEjectPos;
        public PartRecoilImpulse Recoil;
        public Transform Hammer;
    }

    /// <summary>
    /// Open-bolt gun: bolt rail from z 0 (forward) back to -0.1 (rear), seer catch at -0.08.
    /// </summary>
    public static OpenBoltGun BuildOpenBoltGun()
    {
        OpenBoltGun g = new OpenBoltGun();
        g.Root = NewRoot("OpenBoltGun");
        g.Receiver = g.Root.AddComponent<OpenBoltReceiver>();
        g.Receiver.MagazineType = FireArmMagazineType.TypeA;
        // The mount and eject points hang from the root, not the bolt, so bolt travel leaves them
        // in place.
        g.Receiver.MagazineMountPos = Child("MagazineMountPos", g.Root, new Vector3(0f, -0.05f, 0.1f)).transform;
        g.Receiver.MagazineEjectPos = Child("MagazineEjectPos", g.Root, new Vector3(0f, -0.1f, 0.1f)).transform;

        // The rail points and the bolt are all direct children of the root, so their local z
        // values share one frame. Forward is at 0, rear at -0.1, and the catch sits 20 mm ahead of
        // the rear at -0.08.
        g.PointForward = Child("Point_Bolt_Forward", g.Root, new Vector3(0f, 0f, 0f)).transform;
        g.PointRear = Child("Point_Bolt_Rear", g.Root, new Vector3(0f, 0f, -0.1f)).transform;
        g.PointLock = Child("Point_Bolt_Lock", g.Root, new Vector3(0f, 0f, -0.08f)).transform;

        // The bolt starts at local zero, level with the forward point.
        GameObject boltGo = Child("Bolt", g.Root, Vector3.zero);
        // The safety visual is a child of the bolt, so it travels with it.
        g.SafetyVisual = Child("SafetyVisual", boltGo, Vector3.zero).transform;
        g.Bolt = boltGo.AddComponent<OpenBoltSafetyHandle>();
        g.Bolt.Receiver = g.Receiver;
        g.Bolt.Point_Bolt_Forward = g.PointForward;
        g.Bolt.Point_Bolt_Rear = g.PointRear;
        g.Bolt.Point_Bolt_LockPoint = g.PointLock;
        g.Bolt.SafetyVisualTransform = g.SafetyVisual;

        GameObject well = Child("TriggerWell", g.Root, new Vector3(0f, -0.04f, 0.1f));
        g.TriggerWell = well.AddComponent<FVRFireArmReloadTriggerWell>();
        // The alternate points sit 0.04 further forward and 0.02 higher than the receiver's own:
        // mount (0,-0.03,0.14) against (0,-0.05,0.1), and eject (0,-0.08,0.14) against
        // (0,-0.1,0.1).
        g.AltMountPos = Child("AltMountPos", g.Root, new Vector3(0f, -0.03f, 0.14f)).transform;
        // Only the alternate mount is tilted, 10 degrees about X. The alternate eject keeps the
        // root's rotation.
        g.AltMountPos.localRotation = Quaternion.Euler(10f, 0f, 0f);
        g.AltEjectPos = Child("AltEjectPos", g.Root, new Vector3(0f, -0.08f, 0.14f)).transform;
        // SecondaryMagPos shares the trigger well's object and is given the receiver, the well and
        // both alternate points.
        g.SecondaryMagPos = well.AddComponent<SecondaryMagPos>();
        g.SecondaryMagPos.FireArm = g.Receiver;
        g.SecondaryMagPos.TriggerWell = g.TriggerWell;
        g.SecondaryMagPos.MountPos = g.AltMountPos;
        g.SecondaryMagPos.EjectPos = g.AltEjectPos;

        // The hammer sits at z -0.12, behind the rail's rear point, and carries its own recoil
        // component.
        GameObject hammer = Child("Hammer", g.Root, new Vector3(0f, 0.02f, -0.12f));
        g.Hammer = hammer.transform;
        g.Recoil = hammer.AddComponent<PartRecoilImpulse>();
        // A single part, the hammer itself, with range 0 to 45 and strength 0.5. The host prints
        // the hammer's local x angle after the shot.
        g.Recoil.Parts.Add(new PartRecoilImpulse.RecoilPart { Piece = g.Hammer, Range = new Vector2(0f, 45f), ImpulseStrength = 0.5f });
        return g;
    }

    public class ClosedBoltGun
    {
        public GameObject Root;
        public ClosedBoltWeapon Weapon;
        public ClosedBolt Bolt;
        public ClosedBoltHandle Handle;
        public BoltReleaseChargingHandle Release;
    }

    public static ClosedBoltGun BuildClosedBoltGun()
    {
        ClosedBoltGun g = new ClosedBoltGun();
        g.Root = NewRoot("ClosedBoltGun");
        g.Weapon = g.Root.AddComponent<ClosedBoltWeapon>();
        GameObject bolt = Child("Bolt", g.Root, Vector3.zero);
        g.Bolt = bolt.AddComponent<ClosedBolt>();
        // Both rail points are on the root, giving 70 mm of travel from 0 to -0.07.
        g.Bolt.Point_Bolt_Forward = Child("Point_Bolt_Forward", g.Root, new Vector3(0f, 0f, 0f)).transform;
        g.Bolt.Point_Bolt_Rear = Child("Point_Bolt_Rear", g.Root, new Vector3(0f, 0f, -0.07f)).transform;
        // These replace the stub's defaults of -10, 10 and 100. They are the values the RPM
        // calculator reads from this bolt.
        g.Bolt.Speed_Rearward = -2f;
        g.Bolt.Speed_Forward = 10f;
        g.Bolt.SpringStiffness = 100f;
        g.Weapon.Bolt = g.Bolt;
        // The handle is its own child, 0.03 above the root. The release component sits on the root
        // and holds both the weapon and this handle.
        g.Handle = Child("ChargingHandle", g.Root, new Vector3(0f, 0.03f, 0f)).AddComponent<ClosedBoltHandle>();
        g.Release = g.Root.AddComponent<BoltReleaseChargingHandle>();
        g.Release.Weapon = g.Weapon;
        g.Release.Handle = g.Handle;
        return g;
    }

    public class Scope
    {
        public GameObject Root;
        public FVRFireArmAttachment Attachment;
        public VampirScopeController Controller;
        public PIPScope PScope;
        public Light Spotlight;
        public IRLight SpotlightIR;
        public LineRenderer Cable;
        public Transform CableSocket;
        public VampirSwitchInteraction Knob;
        public Transform KnobMesh;
    }

    /// <summary>
    /// The night-vision scope: attachment, controller with its PIP scope, IR spotlight, hum, cable
    /// and a rotary knob wired to the controller.
    /// </summary>
    public static Scope BuildScope(Vector3 position)
    {
        Scope s = new Scope();
        s.Root = NewRoot("VampirScope");
        // The root is placed before its children are added, so each child's offset is measured
        // from this point.
        s.Root.transform.position = position;
        s.Attachment = s.Root.AddComponent<FVRFireArmAttachment>();

        // The controller lives on a child object, with the PIP scope, spotlight, cable and socket
        // all beneath it.
        GameObject ctrl = Child("Controller", s.Root, Vector3.zero);
        s.PScope = Child("PIPScope", ctrl, new Vector3(0f, 0f, 0.1f)).AddComponent<PIPScope>();
        GameObject spot = Child("Spotlight", ctrl, new Vector3(0f, -0.05f, 0.1f));
        s.Spotlight = spot.AddComponent<Light>();
        // Light and IRLight share one object, so switching that object covers both. The host reads
        // the spotlight's activeSelf.
        s.SpotlightIR = spot.AddComponent<IRLight>();
        s.Cable = Child("Cable", ctrl, Vector3.zero).AddComponent<LineRenderer>();
        s.CableSocket = Child("CableSocket", ctrl, new Vector3(0f, -0.03f, -0.1f)).transform;

        s.Controller = ctrl.AddComponent<VampirScopeController>();
        s.Controller.PScope = s.PScope;
        s.Controller.Attachment = s.Attachment;
        s.Controller.SpotlightLight = s.Spotlight;
        s.Controller.SpotlightIR = s.SpotlightIR;
        s.Controller.HumAudioSource = ctrl.AddComponent<AudioSource>();
        s.Controller.HumLoopAudio = Sound("ScopeHum");
        s.Controller.CableRenderer = s.Cable;
        s.Controller.CableSocket = s.CableSocket;
        s.Controller.TubePowerOnSound = Sound("TubePowerOn");
        s.Controller.TubePowerOffSound = Sound("TubePowerOff");
        s.Controller.CablePlugSound = Sound("CablePlug");
        s.Controller.CableUnplugSound = Sound("CableUnplug");
        // AttachmentInterface is typed PIPScopeController, so this assignment compiles only
        // because VampirScopeController is one. The same holds for the knob's Controller.
        s.Attachment.AttachmentInterface = s.Controller;

        // The knob hangs from the root beside the controller, 0.03 along X. Its mesh child is the
        // transform it turns.
        GameObject knob = Child("Knob", s.Root, new Vector3(0.03f, 0f, 0f));
        s.KnobMesh = Child("KnobMesh", knob, Vector3.zero).transform;
        s.Knob = knob.AddComponent<VampirSwitchInteraction>();
        s.Knob.Controller = s.Controller;
        s.Knob.SwitchTransform = s.KnobMesh;
        s.Knob.SwitchClickSound = Sound("KnobClick");
        return s;
    }

    public class BatteryPack
    {
        public GameObject Root;
        public VampirBatteryPack Pack;
        public Transform Needle;
        public AudioSource Hum;
    }

    /// <summary>
    /// A battery pack of the given capacity, full; worn when a player slot is given.
    /// </summary>
    public static BatteryPack BuildBatteryPack(string name, Vector3 position, float capacity, FVRQuickBeltSlot wornIn)
    {
        BatteryPack b = new BatteryPack();
        b.Root = NewRoot(name);
        b.Root.transform.position = position;
        b.Pack = b.Root.AddComponent<VampirBatteryPack>();
        b.Pack.MaxCapacity = capacity;
        // The starting charge equals the capacity, so a pack of 100 starts at 100, full.
        b.Pack.StartingCharge = capacity;
        b.Pack.CableSocket = Child("CableSocket", b.Root, new Vector3(0f, 0.1f, 0f)).transform;
        b.Needle = Child("Needle", b.Root, new Vector3(0f, 0.05f, 0.05f)).transform;
        b.Pack.NeedleTransform = b.Needle;
        b.Hum = b.Root.AddComponent<AudioSource>();
        b.Hum.clip = new AudioClip { name = "PackHum" };
        b.Pack.HumAudioSource = b.Hum;
        // wornIn may be null for a loose pack. Here it is set before activation, so the pack wakes
        // already in the slot.
        b.Pack.QuickbeltSlot = wornIn;
        return b;
    }

    /// <summary>
    /// Built without NewRoot, so the slot is active at once. Nothing on it waits for wiring.
    /// </summary>
    public static FVRQuickBeltSlot PlayerSlot(string name)
    {
        GameObject go = new GameObject(name);
        FVRQuickBeltSlot slot = go.AddComponent<FVRQuickBeltSlot>();
        // Marked as the player's own slot, unlike the child slot in BuildOldPackPrefab.
        slot.IsPlayer = true;
        return slot;
    }

    public class OldScopePrefab
    {
        public GameObject Root;
        public PIPScopeController Old;
        public VampirScopeController New;
        public PIPScopeInteraction Interaction;
        public VampirSwitchInteraction UnboundSwitch;
        public FVRFireArmAttachment Attachment;
    }

    /// <summary>
    /// A scope prefab, not playing, whose controller is still the old PIPScopeController, with a
    /// VampirScopeController added beside it, as the editor holds it before Copy Existing.
    /// </summary>
    public static OldScopePrefab BuildOldScopePrefab()
    {
        OldScopePrefab p = new OldScopePrefab();
        p.Root = NewRoot("OldScopePrefab");
        p.Attachment = p.Root.AddComponent<FVRFireArmAttachment>();
        GameObject ctrl = Child("Controller", p.Root, Vector3.zero);
        p.Old = ctrl.AddComponent<PIPScopeController>();
        p.Old.PScope = Child("PIPScope", ctrl, Vector3.zero).AddComponent<PIPScope>();
        // One reticle colour with the index pointing at it, giving the copy a value to carry over.
        p.Old.ReticleColors = new List<Color> { new Color(1f, 0.2f, 0.2f, 1f) };
        p.Old.ReticleColorIndex = 0;
        p.Old.Attachment = p.Attachment;
        p.Attachment.AttachmentInterface = p.Old;
        p.Interaction = Child("Interaction", p.Root, Vector3.zero).AddComponent<PIPScopeInteraction>();
        p.Interaction.Controller = p.Old;
        // The switch is given no controller, so its Controller stays null until the copy fills it.
        p.UnboundSwitch = Child("Knob", p.Root, Vector3.zero).AddComponent<VampirSwitchInteraction>();
        // Added last, after every old reference is set. Its fields start empty, and the
        // interaction and attachment still point at Old. The root stays inactive, so nothing wakes
        // before the copy runs.
        p.New = ctrl.AddComponent<VampirScopeController>();
        return p;
    }

    public class OldPackPrefab
    {
        public GameObject Root;
        public FVRPhysicalObject Old;
        public VampirBatteryPack New;
        public FVRQuickBeltSlot ChildSlot;
    }

    /// <summary>
    /// A pack prefab, not playing, still on a plain FVRPhysicalObject with a child slot affixed to
    /// it, and a VampirBatteryPack added beside it.
    /// </summary>
    public static OldPackPrefab BuildOldPackPrefab()
    {
        OldPackPrefab p = new OldPackPrefab();
        p.Root = NewRoot("OldPackPrefab");
        p.Old = p.Root.AddComponent<FVRPhysicalObject>();
        // IsSimpleInteract is true on the old object and left false on the new one, so reading the
        // new pack's value shows whether the copy moved it.
        p.Old.IsSimpleInteract = true;
        p.ChildSlot = Child("PouchSlot", p.Root, Vector3.zero).AddComponent<FVRQuickBeltSlot>();
        // Until the copy changes it, the child slot reports the old object as the one it is
        // affixed to.
        p.ChildSlot.SetAffixedTo(p.Old);
        // Added after the old object is fully set up. As with the scope prefab, the root is never
        // activated here.
        p.New = p.Root.AddComponent<VampirBatteryPack>();
        return p;
    }
}
