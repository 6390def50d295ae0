/*
 * Batches change signals for the items that share one update rate and reports them to the client
 * callback. Reports go out on a periodic timer, and also once right after every newly added item
 * has had its first signal. A collection pass takes the pending items under the list lock. It then
 * reads their changed values from the service outside the lock and calls OnDataChanged with
 * values, timestamps, client handles, qualities and errors. The timer exists only while the
 * notifier holds items.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Siemens.MELBOURNE_Lib;

using UAWrapper.Utilities;

namespace UAWrapper.RuntimeServer
{
	internal class RuntimeClientSubscriptionNotifier
	{
		private IDataAccess m_dataAccessService;
		private int m_updateRate;
		private IReadVarAsyncCallback2 m_runtimeClientNotification;

		private Timer m_timer;
		/// <summary>
		/// Each dictionary's keys are its values, so it acts as a set. This one holds items with a
		/// signal waiting to be reported.
		/// </summary>
		private Dictionary<RuntimeClientSubscriptionItem,RuntimeClientSubscriptionItem> m_itemsToNotify = new Dictionary<RuntimeClientSubscriptionItem,RuntimeClientSubscriptionItem>();
		/// <summary>
		/// Items added but not yet reported; the next pass reports them even if nothing changed.
		/// </summary>
		private Dictionary<RuntimeClientSubscriptionItem,RuntimeClientSubscriptionItem> m_newItemsToNotify = new Dictionary<RuntimeClientSubscriptionItem,RuntimeClientSubscriptionItem>();
		/// <summary>
		/// All items attached to this notifier.
		/// </summary>
		private Dictionary<RuntimeClientSubscriptionItem,RuntimeClientSubscriptionItem> m_items = new Dictionary<RuntimeClientSubscriptionItem,RuntimeClientSubscriptionItem>();
		/// <summary>
		/// Guards the three sets and the timer, which are reached from the subscription, the
		/// service's signal path, the timer and the thread pool.
		/// </summary>
		private Object m_itemListsLock = new Object();

		internal RuntimeClientSubscriptionNotifier(IDataAccess dataAccessService, int updateRate, IReadVarAsyncCallback2 runtimeClientNotification)
		{
			m_dataAccessService = dataAccessService;
			m_updateRate = updateRate;
			m_runtimeClientNotification = runtimeClientNotification;
		}

		/// <summary>
		/// Disposes the timer if the notifier is collected while still holding one.
		/// </summary>
		~RuntimeClientSubscriptionNotifier()
		{
			if (m_timer != null)
			{
				m_timer.Dispose();
				m_timer = null;
			}
		}

		internal bool HasItems()
		{
			bool hasItems;

			lock (m_itemListsLock)
			{
				hasItems = (m_items.Count > 0);
			}

			return hasItems;
		}

		internal void AddItems(List<RuntimeClientSubscriptionItem> subscriptionItems)
		{
			lock (m_itemListsLock)
			{
				foreach (RuntimeClientSubscriptionItem item in subscriptionItems)
				{
					// Dictionary.Add throws if an item is already attached.
					m_items.Add(item, item);
					m_newItemsToNotify.Add(item, item);
					// The setter runs inside the lock and may call OnProcessValueChanged at once;
					// the lock is reentrant on the same thread. For example, item A that already
					// had a signal enters the new set, the setter moves it to the pending set, the
					// new set empties, and an initial pass is queued.
					item.Notifier = this;
				}

				if (m_timer == null)
				{
					Tracer.TraceInfo("Created timer for " + m_updateRate + "ms");
					// Both the first delay and the period equal the update rate in milliseconds.
					m_timer = new Timer(CollectAndNotifyChangedProcessValues, null, m_updateRate, m_updateRate);
				}
			}
		}

		internal void RemoveItems(List<RuntimeClientSubscriptionItem> subscriptionItems)
		{
			lock (m_itemListsLock)
			{
				foreach (RuntimeClientSubscriptionItem item in subscriptionItems)
				{
					if (m_items.ContainsKey(item))
					{
						m_items.Remove(item);
					}

					if (m_newItemsToNotify.ContainsKey(item))
					{
						m_newItemsToNotify.Remove(item);
					}

					if (m_itemsToNotify.ContainsKey(item))
					{
						m_itemsToNotify.Remove(item);
					}
				}

				// Disposing the timer with no items left stops the periodic passes.
				// RuntimeClientSubscription then drops this notifier.
				if (m_items.Count == 0)
				{
					m_timer.Dispose();
					m_timer = null;
				}
			}
		}

		internal int UpdateRate
		{
			get
			{
				return m_updateRate;
			}
		}

		internal void OnProcessValueChanged(RuntimeClientSubscriptionItem item)
		{
			lock (m_itemListsLock)
			{
				// Repeated signals before a pass collapse into a single entry.
				if (!m_itemsToNotify.ContainsKey(item))
				{
					m_itemsToNotify.Add(item, item);
				}

				if (m_newItemsToNotify.Count > 0)
				{
					if (m_newItemsToNotify.ContainsKey(item))
					{
						m_newItemsToNotify.Remove(item);

						// turn off the initial update timer when all initial requested updates have been received.
						if (m_newItemsToNotify.Count == 0)
						{
							Tracer.TraceInfo("Performing initial update");
							// The pass runs on a pool thread rather than inside this call, which
							// is still holding the list lock.
							ThreadPool.QueueUserWorkItem(CollectAndNotifyChangedProcessValues);
						}
					}
				}
			}
		}

		private void CollectAndNotifyChangedProcessValues(Object state)
		{
			List<AbstractSubscriptionItemId> subscriptionItemIds = new List<AbstractSubscriptionItemId>();
			int[] runtimeClientHandles = null;
			lock (m_itemListsLock)
			{
				// its valid for the timer to be null when the update callback is invoked
				// because the final subscription item may have been removed before 
				// the timer was created. This means we have to check for null here.
				if (m_timer == null)
				{
					return;
				}

				int count;

				// include new items which did not receive an initial notification yet
				count = m_newItemsToNotify.Keys.Count;
				if (count > 0)
				{
					// New items are reported on the first pass after they are added, whether or
					// not a change arrived for them.
					foreach (RuntimeClientSubscriptionItem item in m_newItemsToNotify.Keys)
					{
						m_itemsToNotify.Add(item, item);
					}

					m_newItemsToNotify.Clear();
				}

				// notify all updated items
				count = m_itemsToNotify.Count;
				// Handles and ids are filled in the same order, so position i in both refers to
				// the same item.
				runtimeClientHandles = new int[count];
				int index = 0;
				foreach (RuntimeClientSubscriptionItem item in m_itemsToNotify.Keys)
				{
					runtimeClientHandles[index] = item.RuntimeClientHandle;
					subscriptionItemIds.Add(item.ClientSubscriptionItemId);
					index++;
				}

				// Clearing under the lock means signals that arrive during the service read start
				// a fresh batch for the next pass.
				m_itemsToNotify.Clear();
			}

			// Service calls happen outside the lock, so signals and item changes are not blocked
			// while values are read.
			NotifyChangedProcessValues(runtimeClientHandles, subscriptionItemIds);
		}

		private void NotifyChangedProcessValues(int[] runtimeClientHandles, List<AbstractSubscriptionItemId> subscriptionItemIds)
		{
			// A pass with nothing pending makes no service call.
			if (subscriptionItemIds.Count > 0)
			{
				try
				{
					m_dataAccessService.BeginReadChangedProcessValues(subscriptionItemIds);

					ReadProcessValuesResult result = m_dataAccessService.ReadChangedProcessValues();

					object[] values = result.Values.ToArray();
					short[] qualities = result.Qualities.ToArray();
					DateTime[] timestamps = result.Timestamps.ToArray();
					int[] errors = result.ServiceResults.Results.ToArray();

					m_runtimeClientNotification.OnDataChanged(values, timestamps, runtimeClientHandles, qualities, null, errors);
				}
				catch (Exception ex)
				{
					// An exception escaping a timer or thread-pool callback would go unhandled, so
					// failures are only traced.
					Tracer.TraceError("Could not notify changed process values: {0}", ex.Message);
				}
				finally
				{
					// End runs after every Begin attempt, even when the read or the client
					// callback throws.
					m_dataAccessService.EndReadChangedProcessValues();
				}
			}
		}
	}
}
