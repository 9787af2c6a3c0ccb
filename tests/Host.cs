// Does the host's part for the tests: loads the plug-in once as BepInEx does, then builds a ship
// scene on the stand-ins and types into its terminal.
using System;
using System.IO;
using BepInEx;
using DepositSell;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

// One game runs at a time: the plug-in and the stand-ins keep their state in statics.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
    internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "depositsell-tests-" + Guid.NewGuid().ToString("N"));
    internal static Terminal Terminal = null!;
    internal static StartOfRound Ship = null!;
    internal static GameNetworkManager Game = null!;

    static Host()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "DepositSell.cfg"), "[General]\nBlacklist = Gold bar\n");
        Paths.GameRootPath = Dir;
        Application.persistentDataPath = Dir;
        var network = new GameObject("NetworkManager") { hideFlags = HideFlags.HideAndDontSave };
        network.AddComponent<NetworkManager>().StartHost();
        var game = new GameObject("GameNetworkManager") { hideFlags = HideFlags.HideAndDontSave };
        Game = game.AddComponent<GameNetworkManager>();
        Game.isHostingGame = true;
        // OverworkedUI is a soft dependency: BepInEx loads it before this plug-in.
        _ = typeof(OverworkedUI.Core.Menu.Scripts.OwUiView).Assembly;
        new GameObject("DepositSell").AddComponent<Plugin>();
    }

    // A fresh ship scene on its own save file, run until the plug-in's network setup is done.
    internal static void LoadShip(string file, int credits = 100)
    {
        Game.currentSaveFileName = file;
        SceneManager.LoadScene("SampleSceneRelay");
        var terminalObject = new GameObject("Terminal");
        Terminal = terminalObject.AddComponent<Terminal>();
        Terminal.screenText = terminalObject.AddComponent<TMP_InputField>();
        Terminal.topRightText = new GameObject("TopRight", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        Terminal.syncedAudios = new[] { new AudioClip { name = "sell" } };
        Terminal.groupCredits = credits;
        Terminal.terminalInUse = true;
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        var ship = new GameObject("StartOfRound");
        Ship = ship.AddComponent<StartOfRound>();
        BoxCollider room = new GameObject("ShipInnerRoom").AddComponent<BoxCollider>();
        room.size = new Vector3(10f, 10f, 10f);
        Ship.shipInnerRoomBounds = room;
        Frames(10);
    }

    internal static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.Frame(0.25f);
    }

    internal static GrabbableObject Scrap(string name, int value, bool held = false, bool outside = false, int gift = -1)
    {
        var go = new GameObject(name);
        GrabbableObject g = gift >= 0 ? go.AddComponent<GiftBoxItem>() : go.AddComponent<GrabbableObject>();
        if (gift >= 0) Traverse.Create(g).Field("objectInPresentValue").SetValue(gift);
        go.AddComponent<NetworkObject>().Spawn();
        g.itemProperties = ScriptableObject.CreateInstance<Item>();
        g.itemProperties.isScrap = true;
        g.itemProperties.itemName = name;
        g.scrapValue = value;
        g.isHeld = held;
        if (outside) go.transform.position = new Vector3(50f, 0f, 0f);
        return g;
    }

    internal static void Company(float rate = 1f)
    {
        new GameObject("DepositItemsDesk").AddComponent<DepositItemsDesk>();
        Ship.companyBuyingRate = rate;
    }

    // Types a line into the terminal and submits it; gives the node's text.
    internal static string Type(string line)
    {
        Terminal.OnSubmit(line);
        Frames(1);
        return Terminal.currentNode!.displayText;
    }
}
