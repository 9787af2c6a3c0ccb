/*
 * Carries the stored value, the host's color, client commands and their results between peers as
 * Unity Netcode named messages. A string goes on the wire as a 4-byte length followed by UTF-8
 * bytes. A state message is the int value followed by the color string, a result is the text
 * followed by an int sound, and a command is just the input string. Setup runs at each level
 * start: it clears the multiplayer state, waits for the network and registers all four handlers on
 * every peer, and on a client it then sends hellos until a state message sets HostHasMod. Each
 * handler checks the host/client role first, so a message reaching the wrong side is ignored.
 */
using System;
using System.Collections;
using System.Text;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace DepositSell;

/// <summary>
/// Multiplayer support over Unity Netcode named messages.
///
/// Every peer registers the message handlers once the network is up. A client announces itself
/// with a hello only after it is connected, and repeats it until the host's state arrives;
/// the host answers each hello with the current value and color.
/// </summary>
internal static class Net
{
    private const string HelloMsg = "DS_Hello";
    private const string StateMsg = "DS_State";
    private const string CmdMsg = "DS_Cmd";
    private const string ResultMsg = "DS_Result";

    /// <summary>
    /// This is null whenever there is no NetworkManager, which is why Setup polls for it before
    /// registering.
    /// </summary>
    private static CustomMessagingManager? CM =>
        NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;

    // ---------- tiny binary helpers ----------

    private static void WriteStr(FastBufferWriter w, string s)
    {
        // A null string is written like an empty one: length 0 and no bytes.
        var b = Encoding.UTF8.GetBytes(s ?? "");
        w.WriteValueSafe(b.Length);
        if (b.Length > 0) w.WriteBytesSafe(b);
    }

    /// <summary>
    /// Gives the exact byte count WriteStr needs, which is used to size the writers; for example,
    /// '#FFD84D' takes 4 + 7 = 11 bytes.
    /// </summary>
    private static int StrSize(string s) => 4 + Encoding.UTF8.GetByteCount(s ?? "");

    private static string ReadStr(FastBufferReader r)
    {
        r.ReadValueSafe(out int len);
        // A zero or negative length read from a malformed message yields an empty string.
        if (len <= 0) return "";
        if (len > r.Length - r.Position) return ""; // broken message, avoids an exception spam
        var b = new byte[len];
        r.ReadBytesSafe(ref b, len);
        return Encoding.UTF8.GetString(b);
    }

    private static void Register(string name, CustomMessagingManager.HandleNamedMessageDelegate handler)
    {
        try { CM!.UnregisterNamedMessageHandler(name); } catch { }   // in case of a stale handler from a previous session
        CM!.RegisterNamedMessageHandler(name, handler);
    }

    // ---------- host -> clients ----------

    /// <summary>Sends the current value and color to every client.</summary>
    internal static void BroadcastState()
    {
        try
        {
            var cm = CM;
            // Clients never broadcast, and without a messaging manager the call does nothing.
            if (cm == null || !Plugin.IsHost) return;
            // The buffer holds 4 bytes for the int value plus the length-prefixed color.
            using var w = new FastBufferWriter(4 + StrSize(Plugin.ColorTag), Allocator.Temp);
            // The write order must match the reads in OnState: value first, then color.
            w.WriteValueSafe(Plugin.VirtualScrap);
            WriteStr(w, Plugin.ColorTag);
            cm.SendNamedMessageToAll(StateMsg, w, NetworkDelivery.Reliable);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("BroadcastState failed: " + ex.Message); }
    }

    /// <summary>
    /// Uses the same layout as BroadcastState but sends to one client. It does not catch
    /// exceptions, so its caller wraps it.
    /// </summary>
    private static void SendState(ulong clientId)
    {
        using var w = new FastBufferWriter(4 + StrSize(Plugin.ColorTag), Allocator.Temp);
        w.WriteValueSafe(Plugin.VirtualScrap);
        WriteStr(w, Plugin.ColorTag);
        CM!.SendNamedMessage(StateMsg, clientId, w, NetworkDelivery.Reliable);
    }

    // Host: a client announced it has the mod
    private static void OnHello(ulong sender, FastBufferReader reader)
    {
        if (!Plugin.IsHost) return;
        // Adding to a HashSet means the repeated hellos from the client's retry loop leave one
        // entry.
        Plugin.ModdedClients.Add(sender);
        Plugin.Log.LogInfo($"Hello received from client {sender}");
        // This reply is what ends the client's hello loop.
        try { SendState(sender); } catch (Exception ex) { Plugin.Log.LogWarning("Hello reply failed: " + ex.Message); }
    }

    // Host: a client sent a terminal command
    private static void OnCmd(ulong sender, FastBufferReader reader)
    {
        if (!Plugin.IsHost) return;
        Result res;
        try
        {
            // Lower-casing here means the Commands checks see one form, whatever casing the client
            // typed.
            string input = ReadStr(reader).ToLowerInvariant();
            var parts = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // With client commands disabled, only the overtime command is still accepted from clients.
            if (!Plugin.CfgAllowClientCommands.Value && !Commands.IsOvertime(parts))
            {
                SendResult(sender, Result.Fail("The host has disabled terminal commands for clients."));
                return;
            }
            // Execute needs a Terminal, so without one in the scene the command is reported as
            // unknown.
            var t = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (t == null || parts.Length == 0 || !Commands.IsCommand(parts))
                res = Result.Fail("Unknown command.");
            else
            {
                res = Commands.Execute(t, parts);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Client command failed: {ex}");
            res = Result.Fail("The command failed on the host.");
        }
        // Every path that does not return early ends here, including the exception path, so the
        // client's terminal gets a reply.
        SendResult(sender, res);
    }

    private static void SendResult(ulong sender, Result res)
    {
        try
        {
            // The extra 4 bytes are for the int sound that follows the text.
            using var w = new FastBufferWriter(StrSize(res.Text) + 4, Allocator.Temp);
            WriteStr(w, res.Text);
            w.WriteValueSafe(res.Sound);
            // Fragmented delivery lets result texts larger than a single packet get through.
            CM!.SendNamedMessage(ResultMsg, sender, w, NetworkDelivery.ReliableFragmentedSequenced);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Result send failed: " + ex.Message); }
    }

    // ---------- client side ----------

    private static void OnState(ulong sender, FastBufferReader reader)
    {
        if (Plugin.IsHost) return;
        try
        {
            reader.ReadValueSafe(out int v);
            string color = ReadStr(reader);
            // The value is taken even when the color is missing or unparsable, and in that case
            // the previous HostColorTag is kept.
            Plugin.VirtualScrap = v;
            if (!string.IsNullOrEmpty(color) && ColorUtility.TryParseHtmlString(color, out Color c))
                Plugin.HostColorTag = "#" + ColorUtility.ToHtmlStringRGB(c);
            // This is set only after a complete read. It marks the mod as active on this client
            // and ends the hello loop in Setup.
            Plugin.HostHasMod = true;
        }
        catch (Exception ex) { Plugin.Log.LogWarning("OnState failed: " + ex.Message); }
    }

    private static void OnResult(ulong sender, FastBufferReader reader)
    {
        if (Plugin.IsHost) return;
        try
        {
            string text = ReadStr(reader);
            reader.ReadValueSafe(out int sound);
            Commands.ShowResult(text, sound);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("OnResult failed: " + ex.Message); }
    }

    /// <summary>Client: sends a terminal command to the host.</summary>
    internal static void SendCommand(string input)
    {
        try
        {
            using var w = new FastBufferWriter(StrSize(input), Allocator.Temp);
            WriteStr(w, input);
            CM!.SendNamedMessage(CmdMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableFragmentedSequenced);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("SendCommand failed: " + ex.Message); }
    }

    /// <summary>Runs on every StartOfRound.Start (fresh level or host load): waits until the network is up.</summary>
    internal static IEnumerator Setup()
    {
        // Clearing first means a session whose host lacks the mod starts inactive instead of
        // keeping the previous host's state.
        Plugin.HostHasMod = false;
        Plugin.HostColorTag = null;
        Plugin.ModdedClients.Clear();

        float waited = 0f;
        // Polls every 0.25 s for up to 30 s, which is 120 waits. If the messaging manager is still
        // missing after that, setup is abandoned for this level.
        while ((NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening || CM == null) && waited < 30f)
        {
            waited += 0.25f;
            yield return new WaitForSeconds(0.25f);
        }
        if (CM == null) yield break;

        // Host and clients both register the message handlers (again after every level change).
        Register(HelloMsg, OnHello);
        Register(StateMsg, OnState);
        Register(CmdMsg, OnCmd);
        Register(ResultMsg, OnResult);
        Plugin.Log.LogInfo($"Net setup done (host: {Plugin.IsHost})");
        // The host only needs the handlers, since it answers hellos rather than sending them.
        if (Plugin.IsHost) yield break;

        // Client: wait until connected, then say hello until the host's state arrives
        waited = 0f;
        // If this wait times out, the loop just ends and the hellos are sent anyway.
        while (!NetworkManager.Singleton.IsConnectedClient && waited < 30f)
        {
            waited += 0.25f;
            yield return new WaitForSeconds(0.25f);
        }
        // Sends up to 15 hellos one second apart and stops as soon as a state message sets
        // HostHasMod. Against a host without the mod, it gives up after about 15 s.
        for (int i = 0; i < 15 && !Plugin.HostHasMod; i++)
        {
            try
            {
                // OnHello never reads the int payload, so only the message name matters; the
                // 8-byte buffer is enough for the 4-byte int.
                using var w = new FastBufferWriter(8, Allocator.Temp);
                const int ping = 1;
                w.WriteValueSafe(ping);
                CM!.SendNamedMessage(HelloMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Hello failed: " + ex.Message); }
            yield return new WaitForSeconds(1f);
        }
    }
}

/// <summary>Starts the handshake coroutine whenever a level loads.</summary>
[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class NetSetupPatch
{
    /// <summary>
    /// Runs Setup as a coroutine on the StartOfRound instance, so its waits span frames instead of
    /// blocking Start.
    /// </summary>
    private static void Postfix(StartOfRound __instance) => __instance.StartCoroutine(Net.Setup());
}
