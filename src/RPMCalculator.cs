/*
 * Editor tool that estimates a bolt's or slide's fire rate from its travel points and speeds, and
 * can also work backwards from a target rate. Both context-menu commands first copy the forward
 * and rear z positions, speeds and spring stiffness from the single assigned component into
 * private fields. The forward calculation steps the rearward stroke at constant speed and the
 * forward stroke with speed ramping toward a cap at a rate set by stiffness, then sums the two
 * times and converts the total to rounds per minute. The reverse calculation splits the target
 * cycle time by percentage, derives the rearward speed directly, and bisects stiffness until the
 * simulated forward stroke matches its share.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// RPM Calculator Tool
/// Description: Welcome to the RPM Calculator!
/// This tool is designed to calculate the effective firing rate (RPM) of a 
/// weapon by simulating the physics of its bolt or slide cycle.
/// Unity allows you to change values on fields such as...
/// ClosedBoltWeapon.Speed_Rearward, ClosedBoltWeapon.Speed_Forward, ClosedBoltWeapon.SpringStiffness
/// This bugee will show you the time calculations of your values so you may achieve your desired RPM!
/// This bugee can also detect the components in your project and caluclate!
/// Only uses one at a time tho...
/// WARNING: THIS BUGEE DOES SLIGHTLY DIFFERENT THINGS FOR EACH COMPONENT YOU ASSIGN.
/// </summary>
public class RPMCalculator : MonoBehaviour
{
    [Header("Assign only one bugee here")]
    public ClosedBolt ClosedBolt;
    public OpenBoltReceiverBolt OpenBolt;
    public HandgunSlide HandgunSlide;

    [Header("Forward Calculator - Results")]
    public float Result_RPM;
    public float Result_CycleTimeMS;
    public float Result_RearwardTimeMS;
    public float Result_ForwardTimeMS;

    [Header("Reverse Calculator - Results")]
    public float Reverse_Result_SpeedForward;
    public float Reverse_Result_SpeedRearward;
    public float Reverse_Result_SpringStiffness;

    /// <summary>
    /// These cached values are filled only by TryReadFields. Every simulation reads them rather
    /// than the component, so a read must come first.
    /// </summary>
    private float m_zForward;
    private float m_zRear;
    private float m_speedRearward;
    private float m_speedForward;
    private float m_springStiffness;

    [Header("Simulation Settings (Don't touch this bugee unless you know how physics in Unity works)")]
    public float SimStepSize = 0.0005f;
    /// <summary>
    /// Together with SimStepSize, this caps how long a simulated stroke can run: 0.0005 s times
    /// 100000 steps allows 50 seconds by default.
    /// </summary>
    public int MaxSimSteps = 100000;

    [Header("Reverse Calculator - Inputs")]
    [Tooltip("The RPM you want the weapon to fire at.")]
    public float Reverse_DesiredRPM = 600f;

    [Tooltip("What percentage of the cycle the bolt spends travelling rearward. Remainder is the forward (spring) stroke. Typical range: 20 to 50.")]
    [Range(1f, 99f)]
    public float Reverse_RearwardSplitPercent = 35f;

    [Tooltip("The maximum forward speed the spring drives the bolt toward. Pin this to a value that feels right for the weapon, the script will solve SpringStiffness to match.")]
    public float Reverse_DesiredSpeedForward = 10f;

    // ===============================================
    // Main Function
    // ===============================================
    /// <summary>
    /// Calculates the cycle time and RPM based on the current values plugged in on the bugee
    /// </summary>
    [ContextMenu("Calculate RPM")]
    public void Calculate()
    {
        // Validation applies only to this forward path; ReverseCalculate checks its own inputs.
        if (!TryReadFields()) return;
        if (!ValidateFields()) return;

        float rearwardTime;
        // Either stroke aborts the whole calculation if it fails to reach its end point within
        // MaxSimSteps.
        if (!SimulateRearward(m_speedRearward, out rearwardTime)) return;

        float forwardTime;
        if (!SimulateForward(m_speedForward, m_springStiffness, out forwardTime)) return;

        float totalCycleTime = rearwardTime + forwardTime;

        Result_RearwardTimeMS = rearwardTime * 1000f;
        Result_ForwardTimeMS = forwardTime * 1000f;
        Result_CycleTimeMS = totalCycleTime * 1000f;
        // RPM is 60 divided by the cycle time in seconds: a 100 ms cycle gives 600 RPM.
        Result_RPM = 60f / totalCycleTime;

        Debug.Log($"[RPMCalculator] RPM: {Result_RPM:F0} | " +
                  $"Cycle: {Result_CycleTimeMS:F2}ms | " +
                  $"Rearward: {Result_RearwardTimeMS:F2}ms | " +
                  $"Forward: {Result_ForwardTimeMS:F2}ms");
    }

    /// <summary>
    /// Solves for ClosedBoltWeapon.Speed_Rearward and SpringStiffness required to hit a
    /// target RPM whilst keeping the forward travel speed pinned to a feel value.
    /// </summary>
    [ContextMenu("Reverse Calculate this evil bugee ")]
    public void ReverseCalculate()
    {
        if (!TryReadFields()) return;

        if (Reverse_DesiredRPM <= 0f)
        {
            Debug.LogError("[RPMCalculator] Reverse_DesiredRPM must be greater than 0.");
            return;
        }

        if (Reverse_DesiredSpeedForward <= 0f)
        {
            Debug.LogError("[RPMCalculator] Reverse_DesiredSpeedForward must be greater than 0.");
            return;
        }

        if (Mathf.Approximately(m_zForward, m_zRear))
        {
            Debug.LogError("[RPMCalculator] Forward and Rear positions are the same. No travel distance to simulate.");
            return;
        }

        // At 600 RPM the cycle is 0.1 s. With the default 35 percent split, 0.035 s goes to the
        // rearward stroke and 0.065 s to the forward stroke.
        float totalCycleTime = 60f / Reverse_DesiredRPM;

        // Split the total cycle time between rearward and forward strokes
        float rearwardTime = totalCycleTime * (Reverse_RearwardSplitPercent / 100f);
        float forwardTime = totalCycleTime * (1f - Reverse_RearwardSplitPercent / 100f);

        // Distance the bolt must travel
        float travelDistance = Mathf.Abs(m_zForward - m_zRear);

        // The rearward speed is travel over rearward time, negated because the simulation moves
        // toward the lower-z rear point. With 0.07 of travel over 0.035 s, that gives -2.
        float speedRearward = -(travelDistance / rearwardTime);

        // Solve SpringStiffness to land the forward stroke in forwardTime at Reverse_DesiredSpeedForward.
        // Forward speed can't exceed Speed_Forward no matter what SpringStiffness is set to, and the
        // forward integrator only accelerates at Speed * k per second - smaller k = longer time to
        // reach top speed = MORE time spent on the forward stroke. We binary search since tripling
        // SpringStiffness both shortens the time it spends accelerating and overshoots the target,
        // so it's oscillating between falling short and overshooting the travel endpoint, never settling.
        float springStiffness;
        if (!SolveSpringStiffness(forwardTime, Reverse_DesiredSpeedForward, out springStiffness))
        {
            Debug.LogError("[RPMCalculator] Could not solve SpringStiffness. " +
                           "Try increasing Reverse_DesiredSpeedForward or lowering Reverse_DesiredRPM " +
                           "— the bolt may not be physically able to cross the travel distance in the time available.");
            return;
        }

        // Results are written only after the solve succeeds, so a failed run leaves the previous
        // values visible.
        Reverse_Result_SpeedRearward = speedRearward;
        Reverse_Result_SpeedForward = Reverse_DesiredSpeedForward;
        Reverse_Result_SpringStiffness = springStiffness;

        Debug.Log($"[RPMCalculator] Reverse Result for {Reverse_DesiredRPM:F0} RPM: | " +
                  $"Speed_Rearward: {speedRearward:F4} | " +
                  $"Speed_Forward: {Reverse_DesiredSpeedForward:F4} | " +
                  $"SpringStiffness: {springStiffness:F4}");
    }
    /// <summary>
    /// Binary searches for the SpringStiffness that results in a forward stroke lasting
    /// exactly forwardTime seconds at the given fixed forward speed.
    /// </summary>
    private bool SolveSpringStiffness(float targetForwardTime, float speedForward, out float result)
    {
        result = 0f;
        // The search bracket: the result always stays between these bounds, so a target outside
        // what they can produce ends at an edge.
        float minStiffness = 0.001f;
        float maxStiffness = 10000f;

        //Do a quick check of the velocity so that it won't get stuck
        float minimumPossibleTime = Mathf.Abs(m_zForward - m_zRear) / speedForward;
        // Even an instant spring cannot beat the travel divided by the top speed, so a shorter
        // target is rejected up front. With 0.07 of travel and speed 10, the floor is 0.007 s.
        if (targetForwardTime < minimumPossibleTime){return false;}

        // 64 iterations is far more than a float needs to converge to the precision we care about.
        for (int i = 0; i < 64; i++)
        {
            // Each pass halves the bracket; 64 passes narrow it well below float resolution.
            float mid = (minStiffness + maxStiffness) * 0.5f;
            float midTime;
            SimulateForward(speedForward, mid, out midTime);

            // Forward time falls as stiffness rises, so a stroke that is too slow means the answer
            // is stiffer, and the lower bound moves up.
            if (midTime > targetForwardTime)
                minStiffness = mid;
            else
                maxStiffness = mid;
        }

        // The midpoint of the final bracket is taken as the answer.
        result = (minStiffness + maxStiffness) * 0.5f;
        return true;
    }
    /// <summary>
    /// Simulates the bolt rearward stroke under fixed speed. The bolt stops the moment
    /// it hits the rear position regardless of speed, so this is deterministic.
    /// </summary>
    private bool SimulateRearward(float speedRearward, out float rearwardTime)
    {
        rearwardTime = 0f;
        // The rearward stroke starts at the forward point and moves by speedRearward times the
        // step, so it only progresses with a negative speed.
        float currentZ = m_zForward;
        int steps = 0;

        while (currentZ > m_zRear && steps < MaxSimSteps)
        {
            currentZ += speedRearward * SimStepSize;
            // Clamping at the rear point lets the loop end exactly there. The last partial step
            // still counts in full, so the time is rounded up to a whole step.
            currentZ = Mathf.Max(currentZ, m_zRear);
            rearwardTime += SimStepSize;
            steps++;
        }

        if (steps >= MaxSimSteps)
        {
            Debug.LogError("[RPMCalculator] Hit max steps on rearward stroke.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Simulates the bolt forward stroke, ramping speed up at Speed * SpringStiffness per second.
    /// This is what makes SpringStiffness actually change the measured RPM instead of cancelling out.
    /// </summary>
    private bool SimulateForward(float speedForward, float springStiffness, out float forwardTime)
    {
        forwardTime = 0f;
        float currentZ = m_zRear;
        // The bolt starts from rest at the rear point.
        float currentSpeed = 0f;
        int steps = 0;

        while (currentZ < m_zForward && steps < MaxSimSteps)
        {
            // Speed climbs by springStiffness times the step on each iteration, capped at
            // speedForward. With stiffness 100 and step 0.0005, it gains 0.05 per step and reaches
            // 10 after 200 steps, or 0.1 s.
            currentSpeed = Mathf.MoveTowards(currentSpeed, speedForward, SimStepSize * springStiffness);
            currentZ += currentSpeed * SimStepSize;
            currentZ = Mathf.Min(currentZ, m_zForward);
            forwardTime += SimStepSize;
            steps++;
        }

        if (steps >= MaxSimSteps)
        {
            // MaxValue marks a stroke that never arrived, so the bisection's time comparison
            // treats it as too slow.
            forwardTime = float.MaxValue;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads the bolt/slide rig positions and speeds from whichever single component is assigned
    /// in the inspector. All three components store the same stuff but under slightly different
    /// field names, so this normalises them into the m_* cache the rest of the calculator uses.
    /// </summary>
    private bool TryReadFields()
    {
        // Make sure exactly one component is assigned so we don't silently pick the wrong one.
        int assignedCount = 0;
        // Counts the assigned components so that zero or several can be rejected before any field
        // is read.
        if (ClosedBolt != null) assignedCount++;
        if (OpenBolt != null) assignedCount++;
        if (HandgunSlide != null) assignedCount++;

        if (assignedCount == 0)
        {
            Debug.LogError("[RPMCalculator] No component assigned.");
            return false;
        }

        if (assignedCount > 1)
        {
            Debug.LogError("[RPMCalculator] More than one component assigned. Only assign one at a time.");
            return false;
        }

        if (ClosedBolt != null)
        {
            if (ClosedBolt.Point_Bolt_Forward == null || ClosedBolt.Point_Bolt_Rear == null)
            {
                Debug.LogError("[RPMCalculator] ClosedBolt is missing Point_Bolt_Forward or Point_Bolt_Rear.");
                return false;
            }
            // Only the local z of each point is read; travel along other axes is not measured.
            m_zForward = ClosedBolt.Point_Bolt_Forward.localPosition.z;
            m_zRear = ClosedBolt.Point_Bolt_Rear.localPosition.z;
            m_speedRearward = ClosedBolt.Speed_Rearward;
            m_speedForward = ClosedBolt.Speed_Forward;
            m_springStiffness = ClosedBolt.SpringStiffness;
        }
        else if (OpenBolt != null)
        {
            if (OpenBolt.Point_Bolt_Forward == null || OpenBolt.Point_Bolt_Rear == null)
            {
                Debug.LogError("[RPMCalculator] OpenBoltReceiverBolt is missing Point_Bolt_Forward or Point_Bolt_Rear.");
                return false;
            }
            m_zForward = OpenBolt.Point_Bolt_Forward.localPosition.z;
            m_zRear = OpenBolt.Point_Bolt_Rear.localPosition.z;
            // The open bolt stores the same three values under different field names.
            m_speedRearward = OpenBolt.BoltSpeed_Rearward;
            m_speedForward = OpenBolt.BoltSpeed_Forward;
            m_springStiffness = OpenBolt.BoltSpringStiffness;
        }
        else
        {
            if (HandgunSlide.Point_Slide_Forward == null || HandgunSlide.Point_Slide_Rear == null)
            {
                Debug.LogError("[RPMCalculator] HandgunSlide is missing Point_Slide_Forward or Point_Slide_Rear.");
                return false;
            }
            m_zForward = HandgunSlide.Point_Slide_Forward.localPosition.z;
            m_zRear = HandgunSlide.Point_Slide_Rear.localPosition.z;
            m_speedRearward = HandgunSlide.Speed_Rearward;
            m_speedForward = HandgunSlide.Speed_Forward;
            m_springStiffness = HandgunSlide.SpringStiffness;
        }

        return true;
    }

    private bool ValidateFields()
    {
        // With equal points, both strokes take zero time and the RPM division would have a zero
        // divisor.
        if (Mathf.Approximately(m_zForward, m_zRear))
        {
            Debug.LogError("[RPMCalculator] Forward and Rear positions are the same.");
            return false;
        }

        // The rearward loop only progresses with a negative speed; zero or a positive value would
        // run until MaxSimSteps.
        if (m_speedRearward >= 0f)
        {
            Debug.LogError($"[RPMCalculator] Rearward speed should be negative. Current value: {m_speedRearward}");
            return false;
        }

        if (m_speedForward <= 0f)
        {
            Debug.LogError($"[RPMCalculator] Forward speed must be greater than 0. Current value: {m_speedForward}");
            return false;
        }

        // A stiffness of zero would keep the forward speed at zero, so the bolt would never move.
        if (m_springStiffness <= 0f)
        {
            Debug.LogError($"[RPMCalculator] SpringStiffness must be greater than 0. Current value: {m_springStiffness}");
            return false;
        }

        return true;
    }
}
