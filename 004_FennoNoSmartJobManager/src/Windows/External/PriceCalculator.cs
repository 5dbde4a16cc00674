/*
 * Replaces a job's price range with one exact price from the price list: mono and colour click
 * costs plus a paper cost, with Min equal to Max and IsActual set.
 */
using log4net;
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Windows.External
{
	public static class PriceCalculator
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(PriceCalculator));

		public static void UpdateJobPrice(Job job, UserPriceList priceList)
		{
			var counterPrices = priceList.counterPrice.ToArray();

			var colorIndex = 1;
			var monoIndex = 0;
			var paperIndex = job.Paper;

			// Leaves the job unchanged if the paper index is outside the list or the list has no
			// colour entry.
			if (paperIndex < 0 || paperIndex >= counterPrices.Length || counterPrices.Length <= colorIndex)
			{
				_log.Warn($"Paper index {paperIndex} is outside the price list with {counterPrices.Length} entries, job price not updated.");
				return;
			}

			var counterClicks = GetCounterClicks(paperIndex);

			var multiCopy = job.Copies;
			var pageCount = job.PageCount;

			var monoPrice = (job.PageCount - job.ColorCount) * counterClicks * counterPrices[monoIndex] * multiCopy;
			var colorPrice = job.ColorCount * counterClicks * counterPrices[colorIndex] * multiCopy;

			if (job.Duplex != null)
			{
				// Only the paper cost uses the halved count, because the click prices were
				// computed above.
				if ((bool)job.Duplex) pageCount = (pageCount + 1) / 2;
			}

			var paperPrice = counterPrices[paperIndex] * pageCount * multiCopy;

			// For 10 pages, 4 colour, 2 copies, duplex, 1 click and prices mono 1, colour 5, paper
			// 2: 12 + 40 + 20 = 72.
			var price = colorPrice + monoPrice + paperPrice;

			job.PriceRange = new Price
			{
				Min = price,
				Max = price,
				IsActual = true
			};
			_log.Info($"Updated job price to {price}.");
		}

		private static int GetCounterClicks(int paper)
		{
			switch (paper)
			{
				// Paper indices 6, 12 and 18 count two clicks per page.
				case 6: case 18: case 12:
					return 2;
				default:
					return 1;
			}
		}
	}
}
