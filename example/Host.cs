// The host's part: loads the plug-in as BepInEx does, starts the network, builds the ship scene and
// the main menu on the stand-ins and plays the game's actions on them. Program reads the actions
// from standard input; the tests call them.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DepositSell;
using HarmonyLib;
using OverworkedUI.Core.Menu.Scripts;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    public static Terminal Terminal = null!;
    public static StartOfRound Ship = null!;
    public static GameNetworkManager Game = null!;
    public static NetworkManager Network = null!;
    private static Plugin plugin = null!;

    // The working folder holds BepInEx/config and the save files. OverworkedUI is a soft
    // dependency, so BepInEx loads it before the plug-in; the network starts as the game is hosted
    // or joined. False when the port cannot be used.
    public static bool Start(string dir, bool client, int port)
    {
        Paths.GameRootPath = dir;
        Application.persistentDataPath = dir;
        _ = typeof(OwUiView).Assembly;
        plugin = new GameObject("DepositSell").AddComponent<Plugin>();
        var game = new GameObject("GameNetworkManager") { hideFlags = HideFlags.HideAndDontSave };
        Game = game.AddComponent<GameNetworkManager>();
        Game.isHostingGame = !client;
        var network = new GameObject("NetworkManager") { hideFlags = HideFlags.HideAndDontSave };
        Network = network.AddComponent<NetworkManager>();
        Network.Port = port;
        try { return client ? Network.StartClient() : Network.StartHost(); }
        catch (System.Net.Sockets.SocketException) { return false; }
    }

    // A fresh ship scene on a save file, run until the plug-in's network setup is done; the host
    // loads the credits and the stored scrap from the file.
    public static void LoadShip(string file, int credits = 60)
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

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.Frame(0.25f);
    }

    // A scrap item in the ship, held by a player, a gift box holding an item worth gift, or outside.
    public static GrabbableObject Scrap(string name, int value, bool held = false, bool outside = false, int gift = -1)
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

    // Landed at the Company: the desk appears and the buying rate is set.
    public static void Company(float rate = 1f)
    {
        new GameObject("DepositItemsDesk").AddComponent<DepositItemsDesk>();
        Ship.companyBuyingRate = rate;
    }

    // The day ends with every player dead.
    public static void Wipe()
    {
        Ship.allPlayersDead = true;
        RoundManager.Instance.DespawnPropsAtEndOfRound();
    }

    // Types a line into the terminal and submits it; gives the node's text.
    public static string Type(string line)
    {
        Terminal.OnSubmit(line);
        Frames(1);
        return Terminal.currentNode!.displayText;
    }

    // A setting changed while the game runs, as an in-game config manager does.
    public static void Set(string key, string value)
    {
        ConfigDefinition setting = plugin.Config.Keys.First(d => d.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        plugin.Config[setting].SetSerializedValue(value);
    }

    // Quits to the main menu and opens the save slots (OverworkedUI's, with overworked); gives one
    // line per slot with a save file: its texts, the plug-in's overlay last.
    public static List<string> Menu(bool overworked)
    {
        SceneManager.LoadScene("MainMenu");
        var menu = new GameObject("MenuManager").AddComponent<MenuManager>();
        var lines = new List<string>();
        if (overworked)
        {
            var view = new GameObject("OwUiView").AddComponent<OwUiView>();
            for (int n = 1; n <= 3; n++)
                if (ES3.FileExists("LCSaveFile" + n)) view.AddSaveView("LCSaveFile" + n);
            Transform holder = view.transform.Find("SaveHolder")!;
            for (int n = 0; n < holder.childCount; n++)
            {
                Transform background = holder.GetChild(n).Find("Background")!;
                lines.Add(holder.GetChild(n).name + ": " + Text(background.Find("StoredMoney")) + " " + Text(background.Find("DepositSellStored")));
            }
            return lines;
        }
        var panel = new GameObject("LoadFilePanel");
        panel.SetActive(false);
        var slots = new List<SaveFileUISlot>();
        for (int n = 0; n < 3; n++)
        {
            var slot = new GameObject("File" + (n + 1));
            slot.transform.SetParent(panel.transform, false);
            slots.Add(slot.AddComponent<SaveFileUISlot>());
            slots[n].fileNum = n;
        }
        menu.EnableUIPanel(panel);
        Frames(30);
        foreach (SaveFileUISlot slot in slots)
        {
            Transform stats = slot.transform.Find("StatsText")!;
            if (Text(stats).Length > 0)
                lines.Add(("LCSaveFile" + (slot.fileNum + 1) + ": " + Text(stats) + " " + Text(stats.Find("DepositSellVirtual"))).Replace("\n", " | "));
        }
        return lines;
    }

    // A shown text, or nothing where there is none.
    private static string Text(Transform? shown) =>
        shown != null && shown.gameObject.activeSelf ? shown.GetComponent<TMP_Text>().text : "";
}
