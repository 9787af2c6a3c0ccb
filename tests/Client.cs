// A client with the mod: the example started as a second process and joined to the test host over
// loopback. The host's frames run while the test waits for the client's screen.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

internal sealed class Client : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();

    internal Client()
    {
        string dir = Path.Combine(Setup.Dir, "client");
        Directory.CreateDirectory(dir);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--client", "--port", Host.Network.Port.ToString(), "--dir", dir })
            start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    // Waits until the client has printed text, and forgets what it printed up to then.
    internal void Await(string text)
    {
        Until(() =>
        {
            lock (output)
            {
                int at = output.ToString().IndexOf(text, StringComparison.Ordinal);
                if (at >= 0) output.Remove(0, at + text.Length);
                return at >= 0;
            }
        }, () => { lock (output) return "Client never printed " + text + "; it printed:\n" + output; });
    }

    internal void Type(string line, string expected)
    {
        process.StandardInput.WriteLine(line);
        Await(expected);
    }

    // Waits until the host counts this many connections, itself included.
    internal static void AwaitConnected(int count) =>
        Until(() => Host.Network.ConnectedClientsIds.Count == count, () => "The host never counted " + count + " connections.");

    // Runs the host's frames until done holds, for 30 seconds at most.
    private static void Until(Func<bool> done, Func<string> failure)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException(failure());
            Host.Frames(1);
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        AwaitConnected(1);
    }
}
