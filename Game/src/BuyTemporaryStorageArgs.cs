using System;
using System.Collections.Generic;

namespace Game
{
	/// <summary>
	/// Event data holding how many temporary storage spaces were bought and the currency amounts
	/// paid; the empty constructor leaves both for the caller to set.
	/// </summary>
	public class BuyTemporaryStorageArgs : EventArgs
	{
		private int _numberOfStorageSpaceBought;

		/// <summary>
		/// Stays null until Paid is assigned, and the getter hands back this same list, so edits
		/// through it change the event data.
		/// </summary>
		private List<CurrencyAmount> _paid;

		public int NumberOfStorageSpaceBought
		{
			get
			{
				return this._numberOfStorageSpaceBought;
			}
			set
			{
				this._numberOfStorageSpaceBought = value;
			}
		}

		public List<CurrencyAmount> Paid
		{
			get
			{
				return this._paid;
			}
			set
			{
				this._paid = value;
			}
		}

		public BuyTemporaryStorageArgs()
		{
		}
	}
}
