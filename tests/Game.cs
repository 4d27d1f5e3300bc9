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
        return Capture(() => { foreach (string c in commands) Example.Host.Run(c); });
    }

    /// <summary>Takes every mark away, so a test starts on a clean world.</summary>
    internal static void Clean()
    {
        _ = StartLog;
        foreach (Paint p in Paint.Loaded.ToList()) if (p) p.Delete();
        Loop.Step();
    }
}
