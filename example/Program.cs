// The host's part as a console program. Loads the plug-in as BepInEx does, starts as host or client
// on a loopback port, runs the frame loop all the time and reads standard input: a line starting
// with '/' is a game action, anything else is typed into the terminal. After each line, and when a
// result arrives later, it prints the terminal's node text, the sound played and the top-right text.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

/// <summary>
/// Main runs Host.Start and then Host.LoadShip before the first Print, because Print reads
/// Host.Terminal. A background thread only queues input lines, so the engine is driven from the
/// main thread alone. That thread either handles a line through Act or Host.Type, or, after a 20 ms
/// wait with no line, runs one frame with the time since the previous frame. Print keeps the node
/// and the top-right text it last wrote in two fields shared by every call.
/// </summary>
internal static class Program
{
    private const string Usage = "usage: Example [--host|--client] [--port N] [--dir FOLDER] [--file LCSaveFileN]";
    private const string Actions = "actions: /scrap NAME VALUE [held|gift INNER|outside], /days N, /company [RATE], "
                                   + "/save, /wipe, /reset, /load, /set KEY VALUE, /menu [overworked], /quit";
    private static TerminalNode? shownNode;
    private static string shownTopRight = "";

    private static int Main(string[] args)
    {
        bool client = false;
        int port = 7777;
        string dir = Environment.CurrentDirectory, file = "LCSaveFile1";
        try
        {
            for (int i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--host": client = false; break;
                    case "--client": client = true; break;
                    // ++i takes the next argument as the option's value, so an option given last
                    // throws IndexOutOfRangeException and gets the usage line, as a bad number
                    // does.
                    case "--port": port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--dir": dir = Path.GetFullPath(args[++i]); break;
                    case "--file": file = args[++i]; break;
                    // Any other word, a stray value included, is a usage error with exit code 2.
                    default: throw new FormatException();
                }
        }
        catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        if (!Host.Start(dir, client, port))
        {
            Console.Error.WriteLine((client ? "No host on port " : "Cannot listen on port ") + port);
            return 1;
        }
        Console.WriteLine((client ? "Client of the host on port " : "Host on port ") + Host.Network.Port);
        Host.LoadShip(file);
        Print(true);

        var lines = new BlockingCollection<string?>();
        new Thread(() =>
        {
            string? read;
            while ((read = Console.ReadLine()) != null) lines.Add(read);
            lines.Add(null);
        }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        while (true)
        {
            if (lines.TryTake(out string? line, 20))
            {
                if (line == null || line.Trim() == "/quit") break;
                if (line.StartsWith("/")) Act(line, file);
                else Host.Type(line);
                Print(true);
                // Skipping the frame also skips the clock restart, so the next frame's step covers
                // the time this line took: a line that takes 0.3 s to handle makes the next step
                // 0.3 s plus the waits around it.
                continue;
            }
            Engine.Frame((float)clock.Elapsed.TotalSeconds);
            clock.Restart();
            // Results that arrive over the network between lines are printed here, but only when
            // the node or the top-right text changed.
            Print(false);
        }
        Host.Network.Shutdown();
        return 0;
    }

    private static void Act(string line, string file)
    {
        // A bare '/' leaves w empty, so w[0] throws and the action list is printed.
        string[] w = line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (w[0])
            {
                case "scrap":
                    int n = w.Length, gift = -1;
                    string where = "";
                    // Trailing markers are taken off first. '/scrap gold bar 80 gift 30' gives
                    // gift 30 and n 4, so the name joins w[1] and w[2] as 'gold bar' and the value
                    // is w[3], 80. The n >= 5 check keeps '/scrap gift 5' a plain item named gift
                    // worth 5.
                    if (n >= 5 && w[n - 2] == "gift") { gift = int.Parse(w[n - 1]); n -= 2; }
                    else if (w[n - 1] == "held" || w[n - 1] == "outside") where = w[--n];
                    if (n < 3) throw new FormatException();
                    Host.Scrap(string.Join(" ", w, 1, n - 2), int.Parse(w[n - 1]), where == "held", where == "outside", gift);
                    break;
                case "days": TimeOfDay.Instance.daysUntilDeadline = int.Parse(w[1]); break;
                case "company": Host.Company(w.Length > 1 ? float.Parse(w[1], CultureInfo.InvariantCulture) : 1f); break;
                case "save": Host.Game.SaveGame(); break;
                case "wipe": Host.Wipe(); break;
                case "reset": Host.Game.ResetSavedGameValues(); break;
                case "load": Host.LoadShip(file); break;
                // Everything after the key is the value, spaces kept; an unknown key makes the
                // First call in Host.Set throw InvalidOperationException, which prints the action
                // list.
                case "set": Host.Set(w[1], string.Join(" ", w, 2, w.Length - 2)); break;
                case "menu":
                    foreach (string slot in Host.Menu(w.Length > 1 && w[1] == "overworked")) Console.WriteLine(slot);
                    break;
                default: throw new FormatException();
            }
            Host.Frames(1);
        }
        catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException
                                  || e is InvalidOperationException || e is NotSupportedException || e is ArgumentException)
        {
            Console.WriteLine(Actions);
        }
    }

    // The terminal's screen: after a line always, else only when it changed.
    private static void Print(bool always)
    {
        Terminal terminal = Host.Terminal;
        if (terminal == null) return;
        // Compared by reference: a new node object counts as new even when its text is the same.
        bool newNode = terminal.currentNode != shownNode;
        if (!always && !newNode && terminal.topRightText.text == shownTopRight) return;
        shownNode = terminal.currentNode;
        shownTopRight = terminal.topRightText.text;
        if (shownNode != null) Console.WriteLine(shownNode.displayText.TrimEnd());
        // The sound is named only with a new node, so a change of the top-right text alone does
        // not repeat it.
        if (newNode && terminal.lastPlayedClip != null) Console.WriteLine("sound: " + terminal.lastPlayedClip.name);
        Console.WriteLine("top right: " + shownTopRight.Replace("\n", " | "));
    }
}
