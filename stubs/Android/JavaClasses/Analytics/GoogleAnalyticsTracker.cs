// Stands in for: the Java class com.google.android.apps.analytics.GoogleAnalyticsTracker (replacement run by the
// Java VM stand-in). It queues page views, events and e-commerce transactions of a session as hits, and its
// dispatch hands the queued hits to the local dispatcher (Dispatcher.cs), which sends nothing anywhere.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Android.Runtime;
using JavaClasses.Platform;

namespace JavaClasses.Analytics
{
	[JavaClass("com/google/android/apps/analytics/GoogleAnalyticsTracker")]
	internal sealed class GoogleAnalyticsTracker : JavaObject
	{
		const string LogTag = "GoogleAnalyticsTracker";
		const int VisitorScope = 1;
		const int SessionScope = 2;
		const int PageScope = 3;
		const int CustomVarSlots = 5;

		static GoogleAnalyticsTracker instance;

		readonly object sync = new object();
		/// <summary>
		/// Held only in memory, so any hits not yet dispatched are lost when the process ends; the
		/// real library keeps queued hits in a local SQLite database until they are sent.
		/// </summary>
		readonly List<Hit> hits = new List<Hit>();
		readonly Dictionary<string, Transaction> transactions = new Dictionary<string, Transaction>();
		readonly Dictionary<string, List<Item>> items = new Dictionary<string, List<Item>>();
		readonly string[][] customVars = new string[CustomVarSlots][];
		readonly LocalDispatcher dispatcher = new LocalDispatcher();
		readonly int visitorBucket = new Random().Next(100);

		string accountId;
		Context context;
		bool sessionActive;
		int sessionNumber;
		bool dispatching;
		Timer dispatchTimer;
		long lastHitId;
		string product;
		string productVersion;
		string referrer;

		bool anonymizeIp;
		bool debug;
		bool dryRun;
		int sampleRate = 100;
		bool useServerTime;

		[JavaMethod("getInstance", "()Lcom/google/android/apps/analytics/GoogleAnalyticsTracker;")]
		public static GoogleAnalyticsTracker getInstance()
		{
			lock (typeof(GoogleAnalyticsTracker)) {
				if (instance == null)
					instance = new GoogleAnalyticsTracker();
				return instance;
			}
		}

		// ---- session ----

		/// <summary>Starts a session for the web property accountId; with dispatchPeriod > 0 the queue is dispatched every that many seconds.</summary>
		[JavaMethod("startNewSession", "(Ljava/lang/String;ILandroid/content/Context;)V")]
		public void startNewSession(string accountId, int dispatchPeriod, Context context)
		{
			if (string.IsNullOrEmpty(accountId) || context == null)
				throw new ArgumentException("a session needs an account id and a context");
			lock (sync) {
				this.accountId = accountId;
				this.context = context;
				sessionActive = true;
				sessionNumber++;
				for (int i = 0; i < CustomVarSlots; i++) {
					if (customVars[i] != null && customVars[i][2] != VisitorScope.ToString(CultureInfo.InvariantCulture))
						customVars[i] = null;
				}
			}
			setDispatchPeriod(dispatchPeriod);
		}

		/// <summary>Starts a session that is dispatched only when dispatch is called.</summary>
		[JavaMethod("startNewSession", "(Ljava/lang/String;Landroid/content/Context;)V")]
		public void startNewSession(string accountId, Context context)
		{
			startNewSession(accountId, -1, context);
		}

		[JavaMethod("start", "(Ljava/lang/String;ILandroid/content/Context;)V")]
		public void start(string accountId, int dispatchPeriod, Context context)
		{
			startNewSession(accountId, dispatchPeriod, context);
		}

		[JavaMethod("start", "(Ljava/lang/String;Landroid/content/Context;)V")]
		public void start(string accountId, Context context)
		{
			startNewSession(accountId, context);
		}

		/// <summary>Ends the session and its periodic dispatch; hits still queued stay for a later dispatch.</summary>
		[JavaMethod("stopSession", "()V")]
		public void stopSession()
		{
			lock (sync) {
				sessionActive = false;
				dispatchTimer?.Dispose();
				dispatchTimer = null;
			}
		}

		[JavaMethod("stop", "()V")]
		public void stop()
		{
			stopSession();
		}

		[JavaMethod("setDispatchPeriod", "(I)V")]
		public void setDispatchPeriod(int dispatchPeriod)
		{
			lock (sync) {
				dispatchTimer?.Dispose();
				dispatchTimer = null;
				if (dispatchPeriod > 0 && sessionActive)
					dispatchTimer = new Timer(_ => dispatch(), null, dispatchPeriod * 1000L, dispatchPeriod * 1000L);
			}
		}

		// ---- settings ----

		[JavaMethod("getAnonymizeIp", "()Z")] public bool getAnonymizeIp() { return anonymizeIp; }
		[JavaMethod("setAnonymizeIp", "(Z)V")] public void setAnonymizeIp(bool value) { anonymizeIp = value; }
		[JavaMethod("getDebug", "()Z")] public bool getDebug() { return debug; }
		[JavaMethod("setDebug", "(Z)V")] public void setDebug(bool value) { debug = value; }
		[JavaMethod("isDryRun", "()Z")] public bool isDryRun() { return dryRun; }
		[JavaMethod("setDryRun", "(Z)V")] public void setDryRun(bool value) { dryRun = value; }
		[JavaMethod("getSampleRate", "()I")] public int getSampleRate() { return sampleRate; }
		[JavaMethod("setUseServerTime", "(Z)V")] public void setUseServerTime(bool value) { useServerTime = value; }

		/// <summary>Percentage (0-100) of visitors whose hits are kept.</summary>
		[JavaMethod("setSampleRate", "(I)V")]
		public void setSampleRate(int rate)
		{
			if (rate < 0 || rate > 100)
				throw new ArgumentOutOfRangeException(nameof(rate), "the sample rate is a percentage");
			sampleRate = rate;
		}

		[JavaMethod("setProductVersion", "(Ljava/lang/String;Ljava/lang/String;)V")]
		public void setProductVersion(string product, string version)
		{
			this.product = product;
			productVersion = version;
		}

		/// <summary>Sets the campaign referrer sent with the following hits; false when there is none to set.</summary>
		[JavaMethod("setReferrer", "(Ljava/lang/String;)Z")]
		public bool setReferrer(string referrer)
		{
			if (string.IsNullOrEmpty(referrer))
				return false;
			this.referrer = referrer;
			return true;
		}

		/// <summary>Sets custom variable index (1-5) with scope 1 (visitor), 2 (session) or 3 (page); false when index or scope is out of range.</summary>
		[JavaMethod("setCustomVar", "(ILjava/lang/String;Ljava/lang/String;I)Z")]
		public bool setCustomVar(int index, string name, string value, int scope)
		{
			if (index < 1 || index > CustomVarSlots || scope < VisitorScope || scope > PageScope || string.IsNullOrEmpty(name))
				return false;
			lock (sync)
				customVars[index - 1] = new[] { name, value ?? "", scope.ToString(CultureInfo.InvariantCulture) };
			return true;
		}

		[JavaMethod("setCustomVar", "(ILjava/lang/String;Ljava/lang/String;)Z")]
		public bool setCustomVar(int index, string name, string value)
		{
			return setCustomVar(index, name, value, PageScope);
		}

		/// <summary>Value of a visitor-scoped custom variable; null when the slot holds none.</summary>
		[JavaMethod("getVisitorCustomVar", "(I)Ljava/lang/String;")]
		public string getVisitorCustomVar(int index)
		{
			if (index < 1 || index > CustomVarSlots)
				throw new ArgumentOutOfRangeException(nameof(index));
			lock (sync) {
				string[] slot = customVars[index - 1];
				return slot != null && slot[2] == VisitorScope.ToString(CultureInfo.InvariantCulture) ? slot[1] : null;
			}
		}

		// ---- tracking ----

		[JavaMethod("trackPageView", "(Ljava/lang/String;)V")]
		public void trackPageView(string pageUrl)
		{
			Queue("page", "page", pageUrl);
		}

		[JavaMethod("trackEvent", "(Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;I)V")]
		public void trackEvent(string category, string action, string label, int value)
		{
			if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(action))
				throw new ArgumentException("an event needs a category and an action");
			Queue("event", "category", category, "action", action, "label", label, "value", value.ToString(CultureInfo.InvariantCulture));
		}

		[JavaMethod("addTransaction", "(Lcom/google/android/apps/analytics/Transaction;)V")]
		public void addTransaction(Transaction transaction)
		{
			lock (sync)
				transactions[transaction.OrderId] = transaction;
		}

		/// <summary>Adds an item to the transaction of its order, which must have been added first.</summary>
		[JavaMethod("addItem", "(Lcom/google/android/apps/analytics/Item;)V")]
		public void addItem(Item item)
		{
			lock (sync) {
				if (!transactions.ContainsKey(item.OrderId))
					throw new InvalidOperationException("no transaction for order " + item.OrderId + " was added before its item");
				if (!items.TryGetValue(item.OrderId, out List<Item> list))
					items[item.OrderId] = list = new List<Item>();
				list.Add(item);
			}
		}

		/// <summary>Queues a hit for each added transaction and each of its items, then forgets them.</summary>
		[JavaMethod("trackTransactions", "()V")]
		public void trackTransactions()
		{
			List<Transaction> pending;
			lock (sync)
				pending = new List<Transaction>(transactions.Values);
			foreach (Transaction t in pending) {
				Queue("transaction", "order", t.OrderId, "store", t.StoreName, "total", Number(t.TotalCost), "tax", Number(t.TotalTax), "shipping", Number(t.ShippingCost));
				List<Item> list;
				lock (sync)
					items.TryGetValue(t.OrderId, out list);
				foreach (Item item in list ?? new List<Item>())
					Queue("item", "order", item.OrderId, "sku", item.Sku, "name", item.Name, "itemCategory", item.Category, "price", Number(item.Price), "quantity", item.Count.ToString(CultureInfo.InvariantCulture));
			}
			clearTransactions();
		}

		[JavaMethod("clearTransactions", "()V")]
		public void clearTransactions()
		{
			lock (sync) {
				transactions.Clear();
				items.Clear();
			}
		}

		/// <summary>Hands every queued hit to the dispatcher; false when there is no session, a dispatch is running or nothing is queued.</summary>
		[JavaMethod("dispatch", "()Z")]
		public bool dispatch()
		{
			List<Hit> batch;
			lock (sync) {
				if (!sessionActive || dispatching || hits.Count == 0)
					return false;
				dispatching = true;
				batch = new List<Hit>(hits);
			}
			if (debug)
				Log.d(LogTag, "dispatching " + batch.Count + " hit(s)");
			// Runs on the calling thread and returns only after every hit has been logged (or
			// dropped) and both callbacks have run, so the queue has already been emptied and
			// dispatching reset to false by the time true is returned; the real library sends hits
			// over the network on a background thread.
			dispatcher.dispatchHits(batch, context, dryRun, new DispatcherCallbacks(this));
			return true;
		}

		internal void RemoveHit(long hitId)
		{
			lock (sync)
				hits.RemoveAll(hit => hit.Id == hitId);
		}

		internal void DispatchFinished()
		{
			lock (sync)
				dispatching = false;
		}

		void Queue(string type, params string[] fields)
		{
			lock (sync) {
				if (!sessionActive)
					throw new InvalidOperationException("tracking needs a session: call startNewSession first");
				if (visitorBucket >= sampleRate)
					return;
				StringBuilder line = new StringBuilder();
				Append(line, "type", type);
				Append(line, "account", accountId);
				Append(line, "session", sessionNumber.ToString(CultureInfo.InvariantCulture));
				for (int i = 0; i < fields.Length; i += 2)
					Append(line, fields[i], fields[i + 1]);
				for (int i = 0; i < CustomVarSlots; i++) {
					string[] slot = customVars[i];
					if (slot == null)
						continue;
					Append(line, "var" + (i + 1), slot[0] + "=" + slot[1]);
					// A page-scoped variable goes with the next page view or event only.
					if (slot[2] == PageScope.ToString(CultureInfo.InvariantCulture) && (type == "page" || type == "event"))
						customVars[i] = null;
				}
				Append(line, "product", product);
				Append(line, "version", productVersion);
				Append(line, "referrer", referrer);
				if (anonymizeIp)
					Append(line, "anonymizeIp", "1");
				if (!useServerTime)
					Append(line, "time", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
				Hit hit = new Hit { Id = ++lastHitId, HitString = line.ToString() };
				hits.Add(hit);
				if (debug)
					Log.d(LogTag, "queued hit " + hit.Id + ": " + hit.HitString);
			}
		}

		static void Append(StringBuilder line, string key, string value)
		{
			if (value == null)
				return;
			if (line.Length > 0)
				line.Append('&');
			line.Append(key).Append('=').Append(Uri.EscapeDataString(value));
		}

		static string Number(double value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
