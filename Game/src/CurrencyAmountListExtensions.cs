/*
 * List helpers for currency amounts; Copy, Multiply and Substract return new lists of new objects,
 * while Combine edits the list in place.
 */
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	public static class CurrencyAmountListExtensions
	{
		public static void Combine(this List<CurrencyAmount> list)
		{
			List<string> distinctCurrencies = list.Select(x => x.Currency).Distinct().ToList();
			// The list is rebuilt only when a currency repeats, so zero amounts stay in a list
			// without duplicates; totals keep first-appearance order, e.g. [Gold 5, Wood 2, Gold
			// -5] becomes [Wood 2].
			if (distinctCurrencies.Count != list.Count)
			{
				List<CurrencyAmount> combinedList = distinctCurrencies.Select(x => new CurrencyAmount() { Currency = x, Amount = list.Where(y => y.Currency == x).Sum(y => y.Amount) }).ToList();
				list.Clear();
				list.AddRange(combinedList);
				list.RemoveAll(x => x.Amount == 0);
			}
		}

		public static List<CurrencyAmount> Copy(this List<CurrencyAmount> list)
		{
			return list.Select(x => new CurrencyAmount() { Currency = x.Currency, Amount = x.Amount }).ToList();
		}
		public static List<CurrencyAmount> Multiply(this List<CurrencyAmount> list, int multiplier)
		{
			return list.Select(x => new CurrencyAmount() { Currency = x.Currency, Amount = x.Amount * multiplier }).ToList();
		}

		public static List<CurrencyAmount> Substract(this List<CurrencyAmount> list, List<CurrencyAmount> otherList)
		{
			List<CurrencyAmount> newList = list.Copy();
			// Only currencies already in this list are reduced, and only their first entry, e.g.
			// [Gold 10, Wood 3] minus [Gold 4, Gem 1] gives [Gold 6, Wood 3].
			foreach (CurrencyAmount otherCurrency in otherList)
			{
				CurrencyAmount currency = newList.FirstOrDefault(x => x.Currency == otherCurrency.Currency);
				if (currency != null)
				{
					currency.Amount -= otherCurrency.Amount;
				}
			}
			newList.Combine();
			return newList;
		}
	}
}
