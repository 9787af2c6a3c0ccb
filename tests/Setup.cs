// Loads the plug-in once for the test run, as the example does, in a fresh working folder whose
// cfg sets a blacklist; the host takes a free loopback port.
using System;
using System.IO;
using System.Runtime.CompilerServices;

// One game runs at a time: the plug-in and the stand-ins keep their state in statics.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class Setup
{
    internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "depositsell-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Start()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "DepositSell.cfg"), "[General]\nBlacklist = Gold bar\n");
        if (!Host.Start(Dir, client: false, port: 0)) throw new InvalidOperationException("no loopback port");
    }
}
