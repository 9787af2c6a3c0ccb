/*
 * Runs the deposit command on the host. It refuses when there is no ship, on a challenge file, or
 * while a level is loading or generating. Otherwise it runs ScrapProcessor and builds a message
 * with the item count, the value and the new stored total.
 */
namespace DepositSell
{
    internal static class DepositLogic
    {
        // Runs on the host. The scrap in the ship is processed into virtual
        // scrap; held items are skipped and reported.
        internal static Result Handle(bool ignoreBlacklist = false)
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null) return Result.Fail("The ship is not available.");
            if (start.isChallengeFile)
                return Result.Fail("Deposit is not available in challenge moons.");
            // The same refusal covers a level that has begun loading, a missing RoundManager and a
            // dungeon still generating.
            if (start.beganLoadingNewLevel || RoundManager.Instance == null || RoundManager.Instance.dungeonIsGenerating)
                return Result.Fail("You can't deposit right now.");

            int items;
            long value;
            ScrapProcessor.Run(start, out items, out value, ignoreBlacklist);
            // Read right after Run, so it reports the held items of this run.
            int skipped = ScrapProcessor.SkippedHeldCount;
            // No items processed fails, and still reports any held items that were skipped.
            if (items == 0)
                return Result.Fail(skipped > 0
                    ? "No scrap in the ship to deposit.\n(" + skipped + " held items were skipped. Put them down first.)"
                    : "No scrap in the ship to deposit.");

            string heldNote = skipped > 0
                ? "\n(" + skipped + " held items were skipped. Put them down first.)"
                : "";
            // value is the total of this run; the stored figure is Plugin.VirtualScrap after the
            // run.
            return Result.Ok("Deposited " + items + " scrap items ($" + value + ")." +
                             "\nStored scrap: $" + Plugin.VirtualScrap + heldNote);
        }
    }
}
