/*
 * Checks the bolt cycle-time calculator on closed bolts, open bolts and handgun slides, all built
 * from the same numbers. It also checks the reverse mode, which finds settings for a target rate.
 * Reverse results are fed back into Calculate to prove them. Every bad setup must log an error and
 * leave an earlier result in place, which a sentinel value of 123 detects.
 */
using System;
using FistVR;
using UnityEngine;
using Xunit;

public class RpmCalculatorTests : HostTest
{
    /// <summary>
    /// The new object has no parent, so its local z is also its world z; forward at 0 and rear at
    /// -0.07 give 0.07 of travel.
    /// </summary>
    private static Transform Point(float z)
    {
        GameObject go = new GameObject("Point");
        go.transform.localPosition = new Vector3(0f, 0f, z);
        return go.transform;
    }

    /// <summary>
    /// Travel 0.07, rearward speed -2, forward cap 10, stiffness 100, on the kind of bolt asked.
    /// </summary>
    private static RPMCalculator Calculator(string kind)
    {
        RPMCalculator calc = new GameObject("Calc").AddComponent<RPMCalculator>();
        GameObject boltGo = new GameObject("Bolt");
        // Any kind other than "closed" or "open" builds a handgun slide, whose fields carry their
        // own names.
        if (kind == "closed")
        {
            calc.ClosedBolt = boltGo.AddComponent<ClosedBolt>();
            calc.ClosedBolt.Point_Bolt_Forward = Point(0f);
            calc.ClosedBolt.Point_Bolt_Rear = Point(-0.07f);
            calc.ClosedBolt.Speed_Rearward = -2f;
            calc.ClosedBolt.Speed_Forward = 10f;
            calc.ClosedBolt.SpringStiffness = 100f;
        }
        else if (kind == "open")
        {
            calc.OpenBolt = boltGo.AddComponent<OpenBoltReceiverBolt>();
            calc.OpenBolt.Point_Bolt_Forward = Point(0f);
            calc.OpenBolt.Point_Bolt_Rear = Point(-0.07f);
            calc.OpenBolt.BoltSpeed_Rearward = -2f;
            calc.OpenBolt.BoltSpeed_Forward = 10f;
            calc.OpenBolt.BoltSpringStiffness = 100f;
        }
        else
        {
            calc.HandgunSlide = boltGo.AddComponent<HandgunSlide>();
            calc.HandgunSlide.Point_Slide_Forward = Point(0f);
            calc.HandgunSlide.Point_Slide_Rear = Point(-0.07f);
            calc.HandgunSlide.Speed_Rearward = -2f;
            calc.HandgunSlide.Speed_Forward = 10f;
            calc.HandgunSlide.SpringStiffness = 100f;
        }
        return calc;
    }

    [Fact]
    public void CalculateGivesTheStrokeTimesOfEachKindOfBolt()
    {
        // By hand: rearward 0.07 / 2 = 35 ms; forward from rest at 100/s^2 never reaches the
        // cap, so 0.07 = 50 t^2 gives 37.42 ms.
        double rearward = 35.0;
        // sqrt(0.07 / 50) is 0.03742 s, so forward is 37.42 ms; with rearward 35 ms the cycle is
        // 72.42 ms and the rate about 828.5 RPM.
        double forward = Math.Sqrt(0.07 / 50.0) * 1000.0;
        foreach (string kind in new[] { "closed", "open", "slide" })
        {
            RPMCalculator calc = Calculator(kind);
            calc.Calculate();
            // The 1 ms upper margin allows for the simulation step; any result below the hand
            // value fails.
            Assert.InRange(calc.Result_RearwardTimeMS, rearward, rearward + 1.0);
            Assert.InRange(calc.Result_ForwardTimeMS, forward, forward + 1.0);
            Assert.Equal(calc.Result_RearwardTimeMS + calc.Result_ForwardTimeMS, calc.Result_CycleTimeMS, 3);
            Assert.Equal(60000.0 / calc.Result_CycleTimeMS, calc.Result_RPM, 1);
        }
    }

    [Fact]
    public void CalculateRejectsBadSetupsAndLeavesResults()
    {
        // In order: no bolt at all, a second kind of bolt beside the closed one, no rear point,
        // zero travel, zero rearward speed, zero forward speed and zero stiffness.
        Action<RPMCalculator>[] faults =
        {
            c => c.ClosedBolt = null,
            c => c.HandgunSlide = new GameObject("Slide").AddComponent<HandgunSlide>(),
            c => c.ClosedBolt.Point_Bolt_Rear = null,
            c => c.ClosedBolt.Point_Bolt_Rear = Point(0f),
            c => c.ClosedBolt.Speed_Rearward = 0f,
            c => c.ClosedBolt.Speed_Forward = 0f,
            c => c.ClosedBolt.SpringStiffness = 0f
        };
        AssertEachFaultIsRejected(faults, c => c.Calculate(), c => c.Result_RPM, (c, v) => c.Result_RPM = v);
    }

    /// <summary>
    /// Each fault, on a fresh calculator, logs an error and leaves the result as it was.
    /// </summary>
    private static void AssertEachFaultIsRejected(Action<RPMCalculator>[] faults, Action<RPMCalculator> run,
        Func<RPMCalculator, float> result, Action<RPMCalculator, float> setResult)
    {
        foreach (Action<RPMCalculator> fault in faults)
        {
            RPMCalculator calc = Calculator("closed");
            // The sentinel is written first, so any write by the failing run shows as a change.
            setResult(calc, 123f);
            // Each fault goes on a fresh calculator, so faults never stack.
            fault(calc);
            Assert.Contains("[Error] [RPMCalculator]", Console(() => run(calc)));
            Assert.Equal(123f, result(calc));
        }
    }

    [Fact]
    public void ReverseCalculateResultsGiveBackTheTargetRpm()
    {
        RPMCalculator calc = Calculator("closed");
        // 600 RPM is a 100 ms cycle.
        calc.Reverse_DesiredRPM = 600f;
        calc.ReverseCalculate();
        // Feeding the reverse results back into the same bolt closes the loop: a forward run must
        // give the target back.
        calc.ClosedBolt.Speed_Rearward = calc.Reverse_Result_SpeedRearward;
        calc.ClosedBolt.Speed_Forward = calc.Reverse_Result_SpeedForward;
        calc.ClosedBolt.SpringStiffness = calc.Reverse_Result_SpringStiffness;
        calc.Calculate();
        // 100 ms, give or take a step of the simulation at each end of the cycle.
        Assert.InRange(calc.Result_CycleTimeMS, 100f - 2f * calc.SimStepSize * 1000f, 100f + 2f * calc.SimStepSize * 1000f);
    }

    [Fact]
    public void ReverseCalculateRejectsBadInputsAndLeavesResults()
    {
        // Zero RPM, a negative forward speed, zero travel and 100000 RPM, a 0.6 ms cycle, must
        // each be rejected.
        Action<RPMCalculator>[] faults =
        {
            c => c.Reverse_DesiredRPM = 0f,
            c => c.Reverse_DesiredSpeedForward = -1f,
            c => c.ClosedBolt.Point_Bolt_Rear = Point(0f),
            c => c.Reverse_DesiredRPM = 100000f
        };
        AssertEachFaultIsRejected(faults, c => c.ReverseCalculate(), c => c.Reverse_Result_SpringStiffness,
            (c, v) => c.Reverse_Result_SpringStiffness = v);
    }
}
