/*
 * Pins the edge rules beneath the jobs: how the terminal word is matched, which scrap a deposit
 * takes or skips, how settings edited at run time take effect, where the stored value stops, how
 * money is shortened, and what clients with and without the mod may do. As in the job tests, most
 * tests load their own slot and restore any setting they change in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using DepositSell;
using UnityEngine;
using Xunit;

// The rules the jobs rest on, through the terminal and the settings as the game changes them.
public class RuleTests
{
    /// <summary>
    /// This is what a deposit prints when it finds nothing it may take, as with a blacklisted gold
    /// bar and no other scrap.
    /// </summary>
    private const string Nothing = "No scrap in the ship to deposit.";

    [Fact]
    public void DepositIsAPrefixOfThreeLettersOrMoreAndAllComesFirst()
    {
        Host.LoadShip("LCSaveFile21");
        Host.Scrap("Gold bar", 90);
        // Two letters are too few to match the word.
        Assert.StartsWith("[The word was not understood.]", Host.Type("de"));
        // This is longer than the word, so it is not a prefix of it.
        Assert.StartsWith("[The word was not understood.]", Host.Type("deposits"));
        // Matching ignores case, and "all" after the word does not make an all deposit, so the
        // plain deposit skips the blacklisted gold bar.
        Assert.StartsWith(Nothing, Host.Type("Dep all"));
        // With "all" first, the gold bar is taken despite the blacklist.
        Assert.StartsWith("Deposited 1 scrap items ($90).", Host.Type("all depo"));
    }

    [Fact]
    public void ShotgunAndKnifeStayForAllDepositAndOnlyOtherHeldScrapIsCounted()
    {
        Host.LoadShip("LCSaveFile22");
        Host.Scrap("Kitchen knife", 35);
        Host.Scrap("Shotgun", 40, held: true);
        Host.Scrap("Cup", 20, held: true);
        // The free knife and the held shotgun both stay; only the held cup is counted as skipped,
        // and nothing else is left to deposit.
        Assert.Equal(Nothing + "\n(1 held items were skipped. Put them down first.)\n\n", Host.Type("all dep"));
    }

    [Fact]
    public void AnEditedBlacklistAppliesToTheNextDeposit()
    {
        Host.LoadShip("LCSaveFile23");
        // Entries are trimmed and matched against part of the name, ignoring case. The blank entry
        // between the commas must match nothing, or the gold bar, which this list no longer names,
        // would be refused too.
        Host.Set("Blacklist", " RING, ,cup ");
        try
        {
            Host.Scrap("Diamond ring", 50);
            Host.Scrap("Coffee cup", 20);
            Host.Scrap("Gold bar", 90);
            Assert.StartsWith("Deposited 1 scrap items ($90).", Host.Type("dep"));
        }
        finally { Host.Set("Blacklist", "Gold bar"); }
    }

    [Fact]
    public void GiftBoxesCountTheirContentUnlessItIsUnknownOrTheSettingIsOff()
    {
        Host.LoadShip("LCSaveFile24");
        Host.Scrap("Gift", 10, gift: 80);
        Host.Scrap("Gift", 15, gift: 0);
        // The first gift counts its $80 content in place of its own $10. The second has content 0,
        // so its own $15 counts: 80 + 15 = 95.
        Assert.StartsWith("Deposited 2 scrap items ($95).", Host.Type("dep"));
        Host.Set("GiftBoxContentValue", "false");
        try
        {
            Host.Scrap("Gift", 10, gift: 80);
            // With the setting off, the gift counts only its own $10.
            Assert.StartsWith("Deposited 1 scrap items ($10).", Host.Type("dep"));
        }
        finally { Host.Set("GiftBoxContentValue", "true"); }
    }

    [Fact]
    public void ScrapOnACruiserDockedToTheShipCountsAsAboard()
    {
        Host.LoadShip("LCSaveFile25");
        var docked = new GameObject("Cruiser").AddComponent<VehicleController>();
        docked.magnetedToShip = true;
        docked.physicsRegion = new GameObject("Region").AddComponent<PlayerPhysicsRegion>();
        docked.physicsRegion.physicsTransform = new GameObject("Floor").transform;
        var parked = new GameObject("Parked").AddComponent<VehicleController>();
        // Scrap parented under the docked cruiser or under its region's floor counts as aboard.
        // The vase under the unmagneted vehicle does not, so the deposit is 50 + 20 = 70.
        Host.Scrap("Ring", 50, outside: true).transform.SetParent(docked.transform);
        Host.Scrap("Cup", 20, outside: true).transform.SetParent(docked.physicsRegion.physicsTransform);
        Host.Scrap("Vase", 10, outside: true).transform.SetParent(parked.transform);
        Assert.StartsWith("Deposited 2 scrap items ($70).", Host.Type("dep"));
    }

    [Fact]
    public void TheStoredValueStopsAtIntMax()
    {
        Host.LoadShip("LCSaveFile26");
        Host.Scrap("Ring", int.MaxValue - 500);
        Host.Type("dep");
        Host.Scrap("Cup", 1000);
        // (2147483647 − 500) + 1000 would pass int.MaxValue, so the store stops at the maximum
        // while the message still reports the $1000 deposited.
        Assert.StartsWith("Deposited 1 scrap items ($1000).\nStored scrap: $2147483647", Host.Type("dep"));
    }

    [Fact]
    public void DailyDepositNeedsTheDeadlineDepositAndGoesOffWithIt()
    {
        Host.LoadShip("LCSaveFile27");
        TimeOfDay.Instance.daysUntilDeadline = 3;
        Host.Scrap("Ring", 70);
        try
        {
            Host.Set("AutoDepositAtDayEnd", "true");
            // Day-end deposit cannot be switched on alone; the setting falls back to false.
            Assert.False(Plugin.CfgAutoDepositDaily.Value);
            Host.Set("AutoDepositOnDeadline", "true");
            Host.Game.SaveGame();
            // With three days left and daily deposit off, the save stores nothing.
            Assert.StartsWith("Quota: $0 / $130\nDays until deadline: 3\nStored scrap: $0", Host.Type("ot"));
            Host.Set("AutoDepositAtDayEnd", "true");
            Host.Game.SaveGame();
            // Now daily deposit takes the $70 at the save, though the deadline is days away.
            Assert.StartsWith("Quota: $0 / $130\nDays until deadline: 3\nStored scrap: $70", Host.Type("ot"));
            Host.Set("AutoDepositOnDeadline", "false");
            // Turning the deadline deposit off turns the daily one off with it.
            Assert.False(Plugin.CfgAutoDepositDaily.Value);
        }
        finally { Host.Set("AutoDepositOnDeadline", "false"); Host.Set("AutoDepositAtDayEnd", "false"); }
    }

    [Fact]
    public void TheColourTakesNamesAndFallsBackToTheDefault()
    {
        Host.LoadShip("LCSaveFile28");
        try
        {
            Host.Set("StoredScrapColor", " red ");
            // One frame lets the top-right text pick up the new colour. The name is trimmed and
            // then looked up.
            Host.Frames(1);
            Assert.Equal("$60\n<color=#FF0000>$0</color>", Host.Terminal.topRightText.text);
            Host.Set("StoredScrapColor", "not a colour");
            Host.Frames(1);
            // An unreadable value gives the default colour, not the previous red.
            Assert.Equal("$60\n<color=#FFD84D>$0</color>", Host.Terminal.topRightText.text);
        }
        finally { Host.Set("StoredScrapColor", "#FFD84D"); }
    }

    [Fact]
    public void MoneyShortensAtAMillionOrAThousandWhenNarrow()
    {
        // Below a thousand, even the narrow form stays in full.
        Assert.Equal("$950", Plugin.FormatMoney(950, true));
        Assert.Equal("$1500", Plugin.FormatMoney(1500));
        // The narrow form shortens from a thousand: 1500 becomes $1.5K.
        Assert.Equal("$1.5K", Plugin.FormatMoney(1500, true));
        // Without it, shortening starts at a million and rounds to two decimals: 2,345,678 becomes
        // $2.35M.
        Assert.Equal("$2.35M", Plugin.FormatMoney(2_345_678));
        Assert.Equal("$2.15B", Plugin.FormatMoney(int.MaxValue));
    }

    [Fact]
    public void SalesUnderFourDollarsWaitForTheSettingWhileAVanillaClientIsConnected()
    {
        Host.LoadShip("LCSaveFile29");
        Host.Scrap("Ring", 50);
        Host.Type("dep");
        Host.Company();
        // A bare TCP connection counts on the host as a player without the mod.
        using (new TcpClient(IPAddress.Loopback.ToString(), Host.Network.Port))
        {
            // The two connections are the host itself and the socket.
            Client.AwaitConnected(2);
            Assert.StartsWith("The minimum sale is $4 while a player without this mod is connected.", Host.Type("sell 3"));
            Host.Set("AllowSmallSellWithVanillaClients", "true");
            try { Assert.StartsWith("Sold $3 of stored scrap", Host.Type("sell 3")); }
            finally { Host.Set("AllowSmallSellWithVanillaClients", "false"); }
        }
        // This waits for the host to drop the closed socket, so the next test starts with one
        // connection.
        Client.AwaitConnected(1);
    }

    [Fact]
    public void ClientCommandsAreRefusedByDefaultButOvertimeAnswersAndSmallSalesPass()
    {
        Host.LoadShip("LCSaveFile30");
        Host.Scrap("Ring", 50);
        Host.Type("dep");
        Host.Company();
        using var client = new Client();
        client.Await("top right: $60 | <color=#FFD84D>$50</color>");
        // By default the host refuses a client's deposit.
        client.Type("dep", "The host has disabled terminal commands for clients.");
        // Overtime still answers the client, from the $50 stored.
        client.Type("ot", "Stored scrap: $50");
        // With only a client that has the mod connected, the $4 minimum does not block this sale.
        Assert.StartsWith("Sold $3 of stored scrap", Host.Type("sell 3"));
    }
}
