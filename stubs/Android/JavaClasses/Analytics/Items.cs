// Stands in for: the Java classes com.google.android.apps.analytics.Item, Item$Builder, Transaction,
// Transaction$Builder and Hit of the Google Analytics library (replacements run by the Java VM stand-in).
using System;
using Android.Runtime;
using JavaClasses.Platform;

namespace JavaClasses.Analytics
{
	/// <summary>One product line of an e-commerce transaction.</summary>
	[JavaClass("com/google/android/apps/analytics/Item")]
	internal sealed class Item : JavaObject
	{
		/// <summary>
		/// Mono.Android's Item offers these values through getters such as getOrderId; this stub
		/// has only the fields, with no Java-callable getters.
		/// </summary>
		public string OrderId;
		public string Sku;
		public double Price;
		public long Count;
		public string Name;
		public string Category;
	}

	[JavaClass("com/google/android/apps/analytics/Item$Builder")]
	internal sealed class ItemBuilder : JavaObject
	{
		readonly Item item = new Item();

		[JavaMethod("<init>", "(Ljava/lang/String;Ljava/lang/String;DJ)V")]
		public ItemBuilder(string orderId, string itemSku, double itemPrice, long itemCount)
		{
			if (string.IsNullOrEmpty(orderId) || string.IsNullOrEmpty(itemSku))
				throw new ArgumentException("an item needs an order id and a SKU");
			item.OrderId = orderId;
			item.Sku = itemSku;
			item.Price = itemPrice;
			item.Count = itemCount;
		}

		[JavaMethod("setItemName", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Item$Builder;")]
		public ItemBuilder setItemName(string name)
		{
			item.Name = name;
			return this;
		}

		[JavaMethod("setItemCategory", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Item$Builder;")]
		public ItemBuilder setItemCategory(string category)
		{
			item.Category = category;
			return this;
		}

		[JavaMethod("build", "()Lcom/google/android/apps/analytics/Item;")]
		public Item build()
		{
			return new Item { OrderId = item.OrderId, Sku = item.Sku, Price = item.Price, Count = item.Count, Name = item.Name, Category = item.Category };
		}
	}

	/// <summary>An e-commerce transaction: an order with its totals.</summary>
	[JavaClass("com/google/android/apps/analytics/Transaction")]
	internal sealed class Transaction : JavaObject
	{
		/// <summary>
		/// As with Item, these are plain fields here, where the library's Transaction has getters
		/// such as getTotalCost.
		/// </summary>
		public string OrderId;
		public double TotalCost;
		public string StoreName;
		public double TotalTax;
		public double ShippingCost;
	}

	[JavaClass("com/google/android/apps/analytics/Transaction$Builder")]
	internal sealed class TransactionBuilder : JavaObject
	{
		readonly Transaction transaction = new Transaction();

		[JavaMethod("<init>", "(Ljava/lang/String;D)V")]
		public TransactionBuilder(string orderId, double totalCost)
		{
			if (string.IsNullOrEmpty(orderId))
				throw new ArgumentException("a transaction needs an order id");
			transaction.OrderId = orderId;
			transaction.TotalCost = totalCost;
		}

		[JavaMethod("setStoreName", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Transaction$Builder;")]
		public TransactionBuilder setStoreName(string storeName)
		{
			transaction.StoreName = storeName;
			return this;
		}

		[JavaMethod("setTotalTax", "(D)Lcom/google/android/apps/analytics/Transaction$Builder;")]
		public TransactionBuilder setTotalTax(double totalTax)
		{
			transaction.TotalTax = totalTax;
			return this;
		}

		[JavaMethod("setShippingCost", "(D)Lcom/google/android/apps/analytics/Transaction$Builder;")]
		public TransactionBuilder setShippingCost(double shippingCost)
		{
			transaction.ShippingCost = shippingCost;
			return this;
		}

		[JavaMethod("build", "()Lcom/google/android/apps/analytics/Transaction;")]
		public Transaction build()
		{
			return new Transaction { OrderId = transaction.OrderId, TotalCost = transaction.TotalCost, StoreName = transaction.StoreName, TotalTax = transaction.TotalTax, ShippingCost = transaction.ShippingCost };
		}
	}

	/// <summary>One queued tracking request: its id and its parameters as one "key=value&amp;..." line.</summary>
	[JavaClass("com/google/android/apps/analytics/Hit")]
	internal sealed class Hit : JavaObject
	{
		public long Id;
		public string HitString;
	}
}
