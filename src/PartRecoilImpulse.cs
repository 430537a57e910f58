/*
 * Kicks sub-parts of a firearm on every shot and eases them back. Each part maps a 0-to-1 lerp
 * value onto its Range and writes the result into one local Euler angle or local position axis. A
 * shot from the parent firearm sets the lerp to ImpulseStrength clamped to 0..1, and Update walks
 * it back to zero at ReturnSpeed per second. The handler joins the scene-wide shot event in Awake
 * and is filtered against the firearm found in Start.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

/// <summary>
/// Drives per-part client-side recoil animations (rotation or translation) on any arbitrary
/// number of sub-piece transforms, each with an independent axis, travel range, and return
/// speed.
/// </summary>
public class PartRecoilImpulse : MonoBehaviour
{
    public enum ImpulseMode
    {
        Rotation,
        Translation
    }

    public enum ImpulseAxis
    {
        X,
        Y,
        Z
    }

    [Serializable]
    public class RecoilPart
    {
        public Transform Piece;

        public ImpulseMode Mode = ImpulseMode.Rotation;

        public ImpulseAxis Axis = ImpulseAxis.X;

        /// <summary>
        /// x is the rest value at lerp 0 and y the full-kick value at lerp 1. Both are absolute
        /// local values, not offsets from the authored pose.
        /// </summary>
        public Vector2 Range = new Vector2(0f, 45f);

        public float ReturnSpeed = 5f;

        public float ImpulseStrength = 1f;

        /// <summary>
        /// Runtime only; it starts at 0, so Start poses every piece at Range.x.
        /// </summary>
        [NonSerialized]
        public float CurrentLerp;
    }

    [Header("Parts")]
    public List<RecoilPart> Parts = new List<RecoilPart>();

    private FVRFireArm m_firearm;

    private void Awake() => GM.CurrentSceneSettings.ShotFiredEvent += OnShotFired;
    private void OnDestroy() { if (GM.CurrentSceneSettings != null) GM.CurrentSceneSettings.ShotFiredEvent -= OnShotFired; }

    private void Start()
    {
        m_firearm = GetComponentInParent<FVRFireArm>();
        if (m_firearm == null) Debug.LogWarning("[PartRecoilImpulse] No FVRFireArm found in parent hierarchy.", this);

        for (int i = 0; i < Parts.Count; i++) ApplyToPart(Parts[i]);
    }

    private void OnShotFired(FVRFireArm firearm)
    {
        // The event fires for every gun in the scene, so only shots from the parent firearm kick
        // these parts.
        if (firearm != m_firearm) return;

        for (int i = 0; i < Parts.Count; i++)
        {
            // Strength 0.5 with Range 0..45 puts a rotation part at 22.5 degrees immediately;
            // values above 1 are capped at full travel.
            Parts[i].CurrentLerp = Mathf.Clamp01(Parts[i].ImpulseStrength);
            ApplyToPart(Parts[i]);
        }
    }

    private void Update()
    {
        for (int i = 0; i < Parts.Count; i++)
        {
            var part = Parts[i];
            if (part.CurrentLerp > 0f)
            {
                // With ReturnSpeed 5, the lerp falls by 5 per second, so a full kick returns in
                // 0.2 seconds. Parts already at rest are skipped and their transforms are left
                // untouched.
                part.CurrentLerp = Mathf.MoveTowards(part.CurrentLerp, 0f, Time.deltaTime * part.ReturnSpeed); 
                ApplyToPart(part);
            }
        }
    }

    private void ApplyToPart(RecoilPart part)
    {
        if (part.Piece == null) return;

        float value = Mathf.Lerp(part.Range.x, part.Range.y, part.CurrentLerp);

        if (part.Mode == ImpulseMode.Rotation)
        {
            // Only the chosen axis is overwritten; the other two keep whatever the piece currently
            // has.
            Vector3 euler = part.Piece.localEulerAngles;
            switch (part.Axis)
            {
                case ImpulseAxis.X: euler.x = value; break;
                case ImpulseAxis.Y: euler.y = value; break;
                default: euler.z = value; break;
            }
            part.Piece.localEulerAngles = euler;
        }
        else
        {
            Vector3 pos = part.Piece.localPosition;
            switch (part.Axis)
            {
                case ImpulseAxis.X: pos.x = value; break;
                case ImpulseAxis.Y: pos.y = value; break;
                default: pos.z = value; break;
            }
            part.Piece.localPosition = pos;
        }
    }
}
