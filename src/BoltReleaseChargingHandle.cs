/*
 * Pushes a closed-bolt rifle's charging handle forward when the bolt unlocks. Each Update compares
 * the bolt's locked state with the previous frame's. On a locked-to-unlocked edge, with the handle
 * at its rear stop, it sets the handle's forward speed to LaunchSpeed, and it clears that speed
 * once the handle reaches the front. Unless HandleReturnsManually is set, it also relaunches a
 * released handle left at the rear while the bolt is unlocked. The stored state is written last,
 * so the next frame compares against this frame's value.
 */
using UnityEngine;
using FistVR;

/// <summary>
/// Automatically launches the charging handle forward when the weapon's
/// bolt-release button is pressed and the bolt exits its locked state.
/// Attach to the root weapon GameObject.
/// </summary>
public class BoltReleaseChargingHandle : MonoBehaviour
{
    // ------------------------------------------------------------------
    // References
    // ------------------------------------------------------------------
    public ClosedBoltWeapon Weapon;
    public ClosedBoltHandle Handle;

    // ------------------------------------------------------------------
    // Forward speed given to the handle when it is launched
    // ------------------------------------------------------------------
    public float LaunchSpeed = 5f;

    // ------------------------------------------------------------------
    // If true, the handle stays at Rear until bolt release is pressed again.
    // If false, it returns forward when pulled back manually.
    // ------------------------------------------------------------------
    [Tooltip("If true, the handle stays at Rear until bolt release is pressed again. If false, it returns forward when pulled back manually.")]
    public bool HandleReturnsManually = false;

    // ------------------------------------------------------------------
    // Private state — bolt lock state from the previous frame
    // ------------------------------------------------------------------
    private bool m_wasLocked;

    // ------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------
    void Start()
    {
        // Both references are required. Once they pass, the bolt's starting lock state becomes the
        // baseline, so a bolt that starts unlocked is not read as a release on the first frame.
        if (Weapon == null || Handle == null)
        {
            Debug.LogWarning("[BoltReleaseChargingHandle] Weapon or Handle " +
                             "reference is missing.", this);
            enabled = false;
            return;
        }

        // Capture the initial locked state
        m_wasLocked = Weapon.Bolt.IsBoltLocked();
    }

    void Update()
    {
       
		// Transition: locked → unlocked
        // Both conditions are checked together so the impulse is a single
        // clean event and not exposed as two independent checks per frame.
		
        bool isLocked = Weapon.Bolt.IsBoltLocked();

        if (m_wasLocked && !isLocked)
        {
            // The launch needs a bolt release button on the weapon and the handle at its rear
            // stop; otherwise the unlock edge is ignored.
            if (Weapon.HasBoltReleaseButton &&
                Handle.CurPos == ClosedBoltHandle.HandlePos.Rear)
            {
                Handle.Speed_Forward = LaunchSpeed;
            }
        }
		
		// Stop handle when it reaches the forward position
        if (Handle.CurPos == ClosedBoltHandle.HandlePos.Forward && Handle.Speed_Forward > 0f)
        {
            // Zeroing the speed at the front leaves a value that the auto-return check below can
            // compare against 0.
            Handle.Speed_Forward = 0f;
        }
		
		// --- AUTO RETURN LOGIC ---
        // If manual return is disabled, the bolt is unlocked, the handle is free, 
        // and it is stuck at the Rear position, launch it forward automatically.
        if (!HandleReturnsManually && 
            !isLocked && 
            !Handle.IsHeld && 
            Handle.CurPos == ClosedBoltHandle.HandlePos.Rear &&
            Handle.Speed_Forward == 0f)
        {
            // The Speed_Forward == 0 condition above keeps this from firing again while a launch
            // is already under way, and the IsHeld check leaves a gripped handle alone.
            Handle.Speed_Forward = LaunchSpeed;
        }

        // Written after all checks so the unlock edge is seen on exactly one frame.
        m_wasLocked = isLocked;
    }
}
