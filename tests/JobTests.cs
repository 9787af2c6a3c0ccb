/*
 * Drives each terminal job end to end on the host: every test loads its own save slot, places
 * scrap, types commands and compares the exact terminal text, the top-right display or the game's
 * own counters. Any setting a test changes is put back in a finally block, because the plug-in
 * keeps its state in statics that the next test inherits.
 */
using System.IO;
using DepositSell;
using Xunit;

// One test a job, through the plug-in as the host loads it.
public class JobTests
{
    [Fact]
    public void PluginLoadReadsAndWritesTheConfigFile()
    {
        Host.LoadShip("LCSaveFile11");
        string cfg = File.ReadAllText(Path.Combine(Setup.Dir, "BepInEx", "config", "DepositSell.cfg"));
        // Setup wrote only the blacklist line, so this second line shows the plug-in writing the
        // other setting with its default when it loads.
        Assert.Contains("Blacklist = Gold bar", cfg);
        Assert.Contains("AllowSmallSellWithVanillaClients = false", cfg);
        // Lower-casing and splitting on commas leaves exactly one entry, the single name Setup
        // wrote.
        Assert.Equal("gold bar", Assert.Single(Plugin.CfgBlacklist.Value.ToLowerInvariant().Split(',')));
    }

    [Fact]
    public void DepositStoresFreeShipScrapAndSparesTheRest()
    {
        Host.LoadShip("LCSaveFile12");
        var bottle = Host.Scrap("Bottles", 30);
        Host.Scrap("Ring", 50);
        var held = Host.Scrap("Cup", 20, held: true);
        var gold = Host.Scrap("Gold bar", 90);
        var shotgun = Host.Scrap("Shotgun", 40);
        var outside = Host.Scrap("Vase", 10, outside: true);
        string text = Host.Type("dep");
        // Bottles $30 and Ring $50 make the two items and $80. The held cup is only reported as
        // skipped, while the blacklisted gold bar, the shotgun and the vase outside the ship are
        // left without a mention.
        Assert.StartsWith("Deposited 2 scrap items ($80).\nStored scrap: $80\n(1 held items were skipped.", text);
        // This uses == rather than is, so a scrap object destroyed by the deposit compares equal
        // to null under Unity's equality.
        Assert.True(bottle == null);
        Assert.False(held == null || gold == null || shotgun == null || outside == null);
    }

    [Fact]
    public void AllDepositIgnoresTheBlacklist()
    {
        Host.LoadShip("LCSaveFile13");
        Host.Scrap("Gold bar", 90);
        // The gold bar is on the blacklist from Setup, yet "all deposit" takes it.
        Assert.StartsWith("Deposited 1 scrap items ($90).\nStored scrap: $90", Host.Type("all deposit"));
    }

    [Fact]
    public void SellGoesThroughTheDeskAndLowersTheStoredScrap()
    {
        Host.LoadShip("LCSaveFile14", credits: 100);
        Host.Scrap("Ring", 200);
        Host.Type("deposit");
        Host.Company(0.5f);
        string text = Host.Type("sell $120");
        // Half of $120 gives $60, so credits go from $100 to $160 and the quota counts the $60
        // paid. Taking $120 from the $200 stored leaves $80.
        Assert.StartsWith("Sold $120 of stored scrap for $60.\nCredits: $160\nQuota: $60 / $130\nStored scrap: $80", text);
        Assert.Equal("sell", Host.Terminal.lastPlayedClip!.name);
        Assert.Equal(60, TimeOfDay.Instance.quotaFulfilled);
    }

    [Fact]
    public void OvertimeReportsTheBonusNowAndAfterSellingAll()
    {
        Host.LoadShip("LCSaveFile15");
        Host.Scrap("Ring", 300);
        Host.Type("deposit");
        TimeOfDay.Instance.quotaFulfilled = 180;
        TimeOfDay.Instance.daysUntilDeadline = 1;
        // With $300 stored, selling it all would lift the quota from $180 to $480, which is why
        // the second overtime figure is larger than the first.
        Assert.Equal("Quota: $180 / $130\nDays until deadline: 1\nStored scrap: $300\nOvertime now: $25"
                     + "\nOvertime if all stored scrap is sold: $85\n\n", Host.Type("ot"));
    }

    [Fact]
    public void OrbitSaveAutoDepositsAndTheValueLoadsWithTheShip()
    {
        Host.LoadShip("LCSaveFile16");
        // Deadline auto-deposit is on only around the save; the finally turns it off even if
        // saving throws.
        Plugin.CfgAutoDepositDeadline.Value = true;
        try
        {
            // Zero days left makes this save count as the deadline.
            TimeOfDay.Instance.daysUntilDeadline = 0;
            Host.Scrap("Ring", 70);
            Host.Game.SaveGame();
        }
        finally { Plugin.CfgAutoDepositDeadline.Value = false; }
        Host.LoadShip("LCSaveFile16");
        Assert.StartsWith("No scrap in the ship to deposit.", Host.Type("deposit"));
        // The reloaded slot shows $60 credits and the $70 deposited at the save, so plain
        // "deposit" has nothing left to take.
        Assert.Equal("$60\n<color=#FFD84D>$70</color>", Host.Terminal.topRightText.text);
    }

    [Fact]
    public void WipeAndResetClearTheStoredScrap()
    {
        Host.LoadShip("LCSaveFile17", credits: 100);
        Host.Scrap("Ring", 70);
        Host.Type("deposit");
        Host.Wipe();
        // One frame lets the top-right text catch up with the wipe.
        Host.Frames(1);
        Assert.Equal("$100\n<color=#FFD84D>$0</color>", Host.Terminal.topRightText.text);

        Host.Scrap("Ring", 40);
        Host.Type("deposit");
        Host.Game.SaveGame();
        Host.Game.ResetSavedGameValues();
        Host.LoadShip("LCSaveFile17");
        // After ResetSavedGameValues the $40 deposit is gone and credits are back at $60.
        Assert.Equal("$60\n<color=#FFD84D>$0</color>", Host.Terminal.topRightText.text);
    }
}

public class LoopbackTests
{
    [Fact]
    public void ClientGetsTheStateAndItsCommandsRunOnTheHost()
    {
        Host.LoadShip("LCSaveFile20");
        Host.Scrap("Ring", 70);
        Host.Type("dep");
        using var client = new Client();
        // The client's printout joins the two top-right lines with " | ", so this shows the stored
        // $70 reached the client when it joined.
        client.Await("top right: $60 | <color=#FFD84D>$70</color>");
        Host.Set("AllowClientCommands", "true");
        try
        {
            // The Cup's $20 added to the $70 already stored gives the $90 the client must see
            // after its own "dep" runs on the host.
            Host.Scrap("Cup", 20);
            client.Type("dep", "Deposited 1 scrap items ($20).");
            client.Await("top right: $60 | <color=#FFD84D>$90</color>");
        }
        finally { Host.Set("AllowClientCommands", "false"); }
    }
}

public class MenuTests
{
    // A save file with $777 credits and $70 stored, as the orbit save writes it.
    private static void SaveWithStoredScrap(string file)
    {
        Host.LoadShip(file, credits: 777);
        Host.Scrap("Ring", 70);
        Host.Type("deposit");
        Host.Game.SaveGame();
    }

    [Fact]
    public void SaveSlotShowsTheStoredScrapBesideItsStats()
    {
        SaveWithStoredScrap("LCSaveFile2");
        Assert.Contains("LCSaveFile2: $777 | Days: 0 <nobr><color=#FFD84D>$70</color></nobr> | <alpha=#00>Days: 0", Host.Menu(false));
    }

    [Fact]
    public void OverworkedUiSlotGetsACopyOfItsMoneyTextWithTheStoredScrap()
    {
        SaveWithStoredScrap("LCSaveFile3");
        // With true, the slot's money text is followed by a second money text that carries the
        // stored $70.
        Assert.Contains("LCSaveFile3: $777 $70", Host.Menu(true));
    }
}
