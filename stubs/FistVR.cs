/*
 * Stand-in for the game's own types (namespace FistVR), which cannot be had here. It holds only
 * the members that src/ calls, written from those calls, and does just the game's part that the
 * scripts lean on: interactive objects take hands, an open bolt follows the hand along its rail,
 * the scene raises a shot event, and sounds and haptics are printed instead of played. State that
 * the game's own systems would drive (rounds in a magazine, a bolt's lock, a handle's stop) is set
 * by the host.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        public bool IsSimpleInteract;

        /// <summary>
        /// Set by the host while a hand hovers over the object.
        /// </summary>
        public bool IsHovered { get; set; }

        public bool IsHeld { get; private set; }

        protected FVRViveHand m_hand;

        public virtual void Awake() { }
        public virtual void Start() { }
        public virtual void OnDestroy() { }
        public virtual void FVRUpdate() { }
        public virtual void Poke(FVRViveHand hand) { }
        public virtual void SimpleInteraction(FVRViveHand hand) { }
        public virtual void UpdateInteraction(FVRViveHand hand) { }
        public virtual bool IsInteractable() { return true; }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
            IsHeld = true;
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            m_hand = null;
            IsHeld = false;
        }

        private void Update()
        {
            FVRUpdate();
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum InterpStyle
        {
            Translate,
            Rotate
        }

        public enum Axis
        {
            X,
            Y,
            Z
        }

        /// <summary>
        /// The slot the object sits in, or null; set by the host when the player puts it there.
        /// </summary>
        public FVRQuickBeltSlot QuickbeltSlot;
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
        public bool IsPlayer;

        private FVRPhysicalObject m_affixedTo;

        public FVRPhysicalObject GetAffixedTo() { return m_affixedTo; }

        public void SetAffixedTo(FVRPhysicalObject obj) { m_affixedTo = obj; }
    }

    /// <summary>
    /// A player's hand as the host drives it: the host fills Input each frame.
    /// </summary>
    public class FVRViveHand
    {
        public class HandInput
        {
            public Vector3 Pos;
            public Vector3 FilteredRight = Vector3.right;
            public bool TriggerDown;
            public bool TriggerPressed;
            public bool IsGrabDown;
        }

        public class BuzzPattern
        {
            public string Name;
        }

        public class BuzzerPatterns
        {
            public BuzzPattern Buzz_OnHoverInteractive = new BuzzPattern { Name = "OnHoverInteractive" };
        }

        public string Name = "Hand";
        public HandInput Input = new HandInput();
        public BuzzerPatterns Buzzer = new BuzzerPatterns();
        public FVRInteractiveObject ClosestPossibleInteractable;
        public FVRViveHand OtherHand;

        public void Buzz(BuzzPattern pattern)
        {
            Console.WriteLine("[Haptics] " + Name + " buzz " + pattern.Name);
        }
    }

    public enum FireArmMagazineType
    {
        None,
        TypeA,
        TypeB
    }

    public enum FirearmAudioEventType
    {
        Safety
    }

    public class FVRFirearmMagazineAudioSet : UnityEngine.Object
    {
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public FVRFireArmMagazine Magazine;
        public FireArmMagazineType MagazineType;
        public Transform MagazineMountPos;
        public Transform MagazineEjectPos;
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public FireArmMagazineType MagazineType;
        public FVRFirearmMagazineAudioSet ProfileOverride;
        public bool UsesOverrideInOut;

        /// <summary>
        /// Rounds held, set by the host as the game loads and fires them.
        /// </summary>
        public int RoundCount;

        public bool HasARound() { return RoundCount > 0; }
    }

    public class FVRFireArmReloadTriggerWell : MonoBehaviour
    {
        public bool UsesTypeOverride;
        public FireArmMagazineType TypeOverride;
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public ClosedBolt Bolt;
        public bool HasBoltReleaseButton = true;
    }

    public class ClosedBolt : FVRInteractiveObject
    {
        public Transform Point_Bolt_Forward;
        public Transform Point_Bolt_Rear;
        public float Speed_Rearward = -10f;
        public float Speed_Forward = 10f;
        public float SpringStiffness = 100f;

        /// <summary>
        /// Whether the bolt is caught at the rear, set by the host as the game's bolt catch would.
        /// </summary>
        public bool Locked;

        public bool IsBoltLocked() { return Locked; }
    }

    public class ClosedBoltHandle : FVRInteractiveObject
    {
        public enum HandlePos
        {
            Forward,
            Rear
        }

        /// <summary>
        /// Set by the host as the handle reaches its stops.
        /// </summary>
        public HandlePos CurPos = HandlePos.Forward;
        public float Speed_Forward;
    }

    public class HandgunSlide : FVRInteractiveObject
    {
        public Transform Point_Slide_Forward;
        public Transform Point_Slide_Rear;
        public float Speed_Rearward = -10f;
        public float Speed_Forward = 10f;
        public float SpringStiffness = 100f;
    }

    public class OpenBoltReceiver : FVRFireArm
    {
        public bool HasTriggerButton = true;

        /// <summary>
        /// Set by EngageSeer; the host clears it as the game's trigger pull would.
        /// </summary>
        public bool SeerEngaged;

        public void EngageSeer() { SeerEngaged = true; }

        public void PlayAudioEvent(FirearmAudioEventType eventType, float volume)
        {
            Console.WriteLine("[Sound] " + name + " plays " + eventType + " at " + transform.position);
        }
    }

    public class OpenBoltReceiverBolt : FVRInteractiveObject
    {
        public enum BoltPos
        {
            Forward,
            Locked
        }

        public OpenBoltReceiver Receiver;
        public Transform Point_Bolt_Forward;
        public Transform Point_Bolt_Rear;
        /// <summary>
        /// Where the seer catches the bolt, between the forward and rear points.
        /// </summary>
        public Transform Point_Bolt_LockPoint;
        public BoltPos CurPos = BoltPos.Forward;
        public BoltPos LastPos = BoltPos.Forward;
        public bool UseBoltTransformRootOverride;
        public Transform BoltTransformOverride;
        public float BoltSpeed_Rearward = -10f;
        public float BoltSpeed_Forward = 10f;
        public float BoltSpringStiffness = 100f;

        private float m_boltZ_rear;
        private float m_boltZ_forward;
        private float m_boltZ_lock;
        private float m_boltZ_current;
        private float m_curBoltSpeed;
        private bool m_doesFiringPinStrikeOnArrivalAtFore;

        private float m_grabBoltZ;
        private float m_grabHandZ;

        public override void Start()
        {
            base.Start();
            m_boltZ_forward = Point_Bolt_Forward.localPosition.z;
            m_boltZ_rear = Point_Bolt_Rear.localPosition.z;
            m_boltZ_lock = Point_Bolt_LockPoint != null ? Point_Bolt_LockPoint.localPosition.z : m_boltZ_rear;
            m_boltZ_current = transform.localPosition.z;
            m_curBoltSpeed = 0f;
            m_doesFiringPinStrikeOnArrivalAtFore = true;
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            m_grabBoltZ = m_boltZ_current;
            m_grabHandZ = Receiver.transform.InverseTransformPoint(hand.Input.Pos).z;
        }

        /// <summary>
        /// The held bolt slides along its rail with the hand; no other bolt physics.
        /// </summary>
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            float handTravel = Receiver.transform.InverseTransformPoint(hand.Input.Pos).z - m_grabHandZ;
            m_boltZ_current = Mathf.Clamp(m_grabBoltZ + handTravel, m_boltZ_rear, m_boltZ_forward);
            Vector3 localPos = transform.localPosition;
            transform.localPosition = new Vector3(localPos.x, localPos.y, m_boltZ_current);
        }

        /// <summary>
        /// For the host to read the bolt's state as the game would show it.
        /// </summary>
        public float BoltZ { get { return m_boltZ_current; } }
        public bool FiringPinStrikes { get { return m_doesFiringPinStrikeOnArrivalAtFore; } }
    }

    public class FVRSceneSettings
    {
        public delegate void ShotFired(FVRFireArm firearm);

        public event ShotFired ShotFiredEvent;

        /// <summary>
        /// What the game does when a gun fires: every listener hears which firearm it was.
        /// </summary>
        public void OnShotFired(FVRFireArm firearm)
        {
            if (ShotFiredEvent != null) ShotFiredEvent(firearm);
        }
    }

    public class FVRAIManager
    {
        /// <summary>
        /// The game's AI stops seeing the light; there is no AI here.
        /// </summary>
        public void DeregisterSpotLight(Light light) { }
    }

    public static class GM
    {
        public static FVRSceneSettings CurrentSceneSettings = new FVRSceneSettings();
        public static FVRAIManager CurrentAIManager = new FVRAIManager();
    }

    [Serializable]
    public class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();
        public Vector2 VolumeRange = new Vector2(1f, 1f);
        public Vector2 PitchRange = new Vector2(1f, 1f);
    }

    public static class SM
    {
        public static void PlayGenericSound(AudioEvent ev, Vector3 pos)
        {
            string clip = ev.Clips.Count > 0 && ev.Clips[0] != null ? ev.Clips[0].name : "(no clip)";
            Console.WriteLine("[Sound] " + clip + " at " + pos);
        }
    }

    public class IRLight : Behaviour
    {
        /// <summary>
        /// Switches the game's IR light source; nothing renders here.
        /// </summary>
        public void SetLight(bool on) { }
    }

    /// <summary>
    /// The scope's picture-in-picture renderer; nothing renders here, so it only holds its settings.
    /// </summary>
    public class PIPScope : Behaviour
    {
        public bool isDecorative;
        public bool enableNightvision;
        public float nightVisionManualGainFactor;
        public Color reticleIllumination = Color.white;

        public void UpdateMaterials() { }
    }

    public class PIPScopeController : FVRInteractiveObject
    {
        public PIPScope PScope;
        public List<Color> ReticleColors = new List<Color>();
        public int ReticleColorIndex;
        public FVRFireArmAttachment Attachment;
        public FVRFireArm OverrideFireArm;

        public virtual void OnAttach() { }
        public virtual void OnDetach() { }
    }

    public class PIPScopeInteraction : FVRInteractiveObject
    {
        public PIPScopeController Controller;
    }

    public class FVRFireArmAttachmentMount : MonoBehaviour
    {
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;
        public PIPScopeController AttachmentInterface;
    }
}
