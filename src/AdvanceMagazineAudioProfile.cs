/*
 * Swaps a magazine's insert and remove sound profile to an alternate set whenever the magazine
 * holds no rounds, and puts the original settings back once it holds at least one. Start caches
 * the magazine's own override flag and profile. Update then polls HasARound each frame and
 * rewrites the two fields only when the empty state flips.
 */
using UnityEngine;
using FistVR;

/// <summary>
/// Applies an alternative audio profile to a magazine while it is empty.
/// Attach to the magazine prefab alongside FVRFireArmMagazine.
/// Shared pattern — use the same script on every magazine type.
/// </summary>
public class AdvanceMagazineAudioProfile : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Auto-populated from this GameObject if left empty.")]
    public FVRFireArmMagazine Magazine;

    [Header("Audio — Empty Magazine")]
    [Tooltip("Profile used for MagazineIn / MagazineOut when the magazine is empty.")]
    public FVRFirearmMagazineAudioSet EmptyProfile;

    // Original values cached at Start so we can restore them once the magazine is no longer empty.
    private FVRFirearmMagazineAudioSet _originalProfileOverride;
    private bool _originalUsesOverrideInOut;

    // Tracks the last empty state to avoid writing every frame unnecessarily.
    private bool _wasEmpty;

    private void Start()
    {
        if (Magazine == null) Magazine = GetComponent<FVRFireArmMagazine>();

        if (Magazine == null)
        {
            Debug.LogWarning("[AdvanceMagazineAudioProfile] No FVRFireArmMagazine found on this GameObject.", this);
            // Disabling stops Update from running, so later code can rely on Magazine being set.
            enabled = false;
            return;
        }

        // Cache whatever the original values were in case the designer set them.
        _originalProfileOverride = Magazine.ProfileOverride;
        _originalUsesOverrideInOut = Magazine.UsesOverrideInOut;

        // Evaluate initial state and set the correct logic.
        _wasEmpty = !Magazine.HasARound();
        // Applied once here because Update only reacts to changes away from this starting state.
        ApplyProfile(_wasEmpty);
    }
    
    private void Update()
    {
        if (Magazine == null) return;

        // Polled every frame, since nothing notifies this component when rounds are loaded or
        // fired.
        bool isEmpty = !Magazine.HasARound();

        // Only act on a state change — every Update would be wasteful.
        if (isEmpty == _wasEmpty) return;
        _wasEmpty = isEmpty;

        ApplyProfile(isEmpty);
    }
    private void ApplyProfile(bool isEmpty)
    {
        // With no EmptyProfile assigned, the cached originals stay in effect even when the
        // magazine is empty.
        if (isEmpty && EmptyProfile != null)
        {
            Magazine.UsesOverrideInOut = true;
            Magazine.ProfileOverride = EmptyProfile;
        }
        else
        {
            // Restore the designer's original profile settings verbatim.
            Magazine.UsesOverrideInOut = _originalUsesOverrideInOut;
            Magazine.ProfileOverride = _originalProfileOverride;
        }
    }
}
