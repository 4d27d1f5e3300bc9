using System;
using System.IO;
using System.Linq;
using PotatoPainter;
using UnityEngine;
using Xunit;

// The mod keeps static state and the stand-in game is one world: every test runs in it, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The game started once, as the example starts it, with what it printed kept.</summary>
internal static class Game
{
    internal static readonly string StartLog;

    static Game()
    {
        // the traces run on the thread pool, which the test runner's own threads also draw on
        System.Threading.ThreadPool.SetMinThreads(16, 16);
        StartLog = Capture(Example.Host.Start);
    }

    internal static string Capture(Action act)
    {
        TextWriter was = Console.Out;
        var into = new StringWriter();
        Console.SetOut(into);
        try { act(); }
        finally { Console.SetOut(was); }
        return into.ToString();
    }

    /// <summary>Runs example commands, returning what they printed.</summary>
    internal static string Run(params string[] commands)
    {
        _ = StartLog;
        return Capture(() => { foreach (string c in commands) Example.Host.Run(c); Settle(); });
    }

    private static readonly System.Reflection.FieldInfo Job = typeof(Paint).GetField("job", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    /// <summary>Frames go by faster than the clock here: a trace still running on a worker is given the time it needs.</summary>
    private static void Settle()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (Paint.Loaded.Any(p => p && Job.GetValue(p) != null) && clock.ElapsedMilliseconds < 5000)
        {
            System.Threading.Thread.Sleep(5);
            Loop.Step();
        }
    }

    /// <summary>The placed marks that have loaded.</summary>
    internal static Paint[] Marks => Paint.Loaded.Where(p => p && p.HasData).ToArray();

    /// <summary>Selects, aims from the eye at the target, places and lets the trace finish.</summary>
    internal static string Place(string art, string kind, string eyeAndTarget) =>
        Run($"select {art} {kind}", $"look {eyeAndTarget}", "wait 0.5", "place", "wait 1");

    /// <summary>Takes every mark away, so a test starts on a clean world.</summary>
    internal static void Clean()
    {
        _ = StartLog;
        foreach (Paint p in Paint.Loaded.ToList()) if (p) p.Delete();
        foreach (ItemDrop item in ItemDrop.s_instances.ToList()) UnityEngine.Object.Destroy(item.gameObject);
        Loop.Step();
    }
}
