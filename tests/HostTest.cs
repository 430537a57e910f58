/*
 * Base of every test: the scene starts empty and is emptied again afterwards, since the engine
 * stand-in's objects, time and the packs' list are static. Tests run one at a time for the same
 * reason.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class HostTest : IDisposable
{
    protected HostTest()
    {
        EngineLoop.Clear();
    }

    public void Dispose()
    {
        EngineLoop.Clear();
    }

    protected static void Frames(int count, float frameTime = 0.02f)
    {
        for (int i = 0; i < count; i++) EngineLoop.Step(frameTime);
    }

    /// <summary>
    /// What the scripts print to the console while the action runs.
    /// </summary>
    protected static string Console(Action action)
    {
        TextWriter previous = System.Console.Out;
        StringWriter captured = new StringWriter();
        System.Console.SetOut(captured);
        try
        {
            action();
        }
        finally
        {
            System.Console.SetOut(previous);
        }
        return captured.ToString();
    }

    /// <summary>
    /// How many times text stands in what the scripts printed.
    /// </summary>
    protected static int Count(string log, string text)
    {
        return log.Split(text).Length - 1;
    }
}
