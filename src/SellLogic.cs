/*
 * Runs the sell and overtime commands on the host. Sell turns stored scrap into a sale at the
 * Company: it goes through the game's desk, so every player sees the new credits and quota, and the
 * stored value drops by the amount sold. Overtime reports the quota, the days left, the stored scrap
 * and the overtime bonus by the game's rule, now and if all stored scrap were sold.
 */
using System;

namespace DepositSell
{
    internal static class SellLogic
    {
        private const string Usage = "Usage: sell <amount> or sell all";

        // Runs on the host. parts[0] is "sell"; parts[1] is the amount, "$amount" or "all".
        internal static Result Handle(Terminal terminal, string[] parts)
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null) return Result.Fail("The ship is not available.");
            if (start.isChallengeFile)
                return Result.Fail("Sell is not available in challenge moons.");
            DepositItemsDesk desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            if (desk == null) return Result.Fail("You can only sell at the Company.");
            if (parts.Length < 2) return Result.Fail("No amount given.\n" + Usage);
            int amount;
            if (parts[1] == "all") amount = Plugin.VirtualScrap;
            else if (!int.TryParse(parts[1].TrimStart('$'), out amount) || amount <= 0)
                return Result.Fail("Invalid amount '" + parts[1] + "'.\n" + Usage);
            if (Plugin.VirtualScrap <= 0) return Result.Fail("There is no stored scrap to sell.");
            if (amount > Plugin.VirtualScrap)
                return Result.Fail("Only $" + Plugin.VirtualScrap + " is stored.");
            // A vanilla client may see the Company attack on a sale of $3 or less.
            if (amount < 4 && !Plugin.AllClientsHaveMod() && !Plugin.CfgSmallSellWithVanilla.Value)
                return Result.Fail("The minimum sale is $4 while a player without this mod is connected.");

            int profit = (int)(amount * start.companyBuyingRate);
            int credits = (int)Math.Min((long)terminal.groupCredits + profit, int.MaxValue);
            desk.SellItemsClientRpc(profit, credits, 1, start.companyBuyingRate);
            Plugin.SetVirtual(Plugin.VirtualScrap - amount);
            Plugin.Log.LogInfo($"Sold ${amount} of stored scrap for ${profit}. Stored total: ${Plugin.VirtualScrap}");

            TimeOfDay tod = TimeOfDay.Instance;
            string quota = tod != null ? "\nQuota: $" + tod.quotaFulfilled + " / $" + tod.profitQuota : "";
            return Result.Ok("Sold $" + amount + " of stored scrap for $" + profit + "."
                             + "\nCredits: $" + terminal.groupCredits + quota
                             + "\nStored scrap: $" + Plugin.VirtualScrap, Plugin.SellSoundIndex);
        }

        // Overtime bonus by the game's rule, for a given fulfilled amount.
        private static int Overtime(TimeOfDay tod, long fulfilled) =>
            (int)Math.Max(0, (fulfilled - tod.profitQuota) / 5 + 15 * tod.daysUntilDeadline);

        internal static Result OvertimeInfo(Terminal terminal)
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null) return Result.Fail("The quota is not available.");
            StartOfRound start = StartOfRound.Instance;
            float rate = start != null ? start.companyBuyingRate : 1f;
            long ifSold = tod.quotaFulfilled + (long)(Plugin.VirtualScrap * rate);
            return Result.Ok("Quota: $" + tod.quotaFulfilled + " / $" + tod.profitQuota
                             + "\nDays until deadline: " + tod.daysUntilDeadline
                             + "\nStored scrap: $" + Plugin.VirtualScrap
                             + "\nOvertime now: $" + Overtime(tod, tod.quotaFulfilled)
                             + "\nOvertime if all stored scrap is sold: $" + Overtime(tod, ifSold));
        }
    }
}
