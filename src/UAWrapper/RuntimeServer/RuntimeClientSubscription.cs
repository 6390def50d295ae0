/*
 * Keeps one client's subscription. It registers items with the data access service, then groups
 * the accepted items into one notifier per revised update rate, so their changes are batched and
 * sent to the client callback. Items are keyed by the client's handle. On removal, items leave
 * their notifier first, are then unsubscribed at the service, and are finally dropped from the
 * lookup. Lists passed to the service stay index-aligned with the caller's handle list, with null
 * entries for handles that have no item.
 */
using System.Collections.Generic;

using Siemens.MELBOURNE_Lib;

using UAWrapper.Utilities;

namespace UAWrapper.RuntimeServer
{
	internal class RuntimeClientSubscription
	{
		private IDataAccess m_dataAccessService;
		private IReadVarAsyncCallback2 m_runtimeClientNotification;

		/// <summary>
		/// Holds one notifier per update rate in use; a notifier is dropped once its last item is
		/// removed.
		/// </summary>
		private Dictionary<int,RuntimeClientSubscriptionNotifier> m_notifierByUpdateRate = new Dictionary<int,RuntimeClientSubscriptionNotifier>();
		/// <summary>
		/// Maps a client handle to its item, only for items the service accepted.
		/// </summary>
		private Dictionary<int,RuntimeClientSubscriptionItem> m_itemByClientHandle = new Dictionary<int,RuntimeClientSubscriptionItem>();

		internal RuntimeClientSubscription(IDataAccess dataAccessService, IReadVarAsyncCallback2 runtimeClientNotification)
		{
			m_dataAccessService = dataAccessService;
			m_runtimeClientNotification = runtimeClientNotification;
		}

		internal AddItemsResult AddItems(List<IUniqueElementIdentifier> elementIdentifiers, List<int> runtimeClientHandles, List<int> requestedUpdateRates, List<float> deadbands)
		{
			// prepare subscription items
			List<RuntimeClientSubscriptionItem> allSubscriptionItems = CreateSubscriptionItems(runtimeClientHandles);

			// do server subscription
			SubscriptionResults subscriptionResults = m_dataAccessService.SubscribeToProcessValueChanges(elementIdentifiers, requestedUpdateRates, deadbands, allSubscriptionItems.ConvertAll(FromRuntimeSubscriptionItem));

			// loop through results and notifier for all successfully subscribed items
			List<RuntimeClientSubscriptionItem> validSubscriptionItems = new List<RuntimeClientSubscriptionItem>();
			for (int i = 0; i < allSubscriptionItems.Count; i++)
			{
				// Only positions the service reports as successful are kept. Other positions are
				// reported back through the returned results but leave no state behind.
				if (ServiceResult.Successful(subscriptionResults.ServiceResults.Results[i]))
				{
					RuntimeClientSubscriptionItem item = allSubscriptionItems[i];
					validSubscriptionItems.Add(item);

					// The revised rate, not the requested one, picks the notifier. Requests whose
					// rates the service revises to the same value therefore share one timer.
					item.UpdateRate = subscriptionResults.RevisedUpdateRates[i];
					item.ClientSubscriptionItemId = subscriptionResults.SubscriptionItemIds[i];

					// Notifiers are created before items are attached, because AddItemsToNotifiers
					// indexes this dictionary directly.
					if (!m_notifierByUpdateRate.ContainsKey(item.UpdateRate))
					{
						m_notifierByUpdateRate[item.UpdateRate] = new RuntimeClientSubscriptionNotifier(m_dataAccessService, item.UpdateRate, m_runtimeClientNotification);
					}
				}
			}

			AddItemsToNotifiers(validSubscriptionItems);

			// add to the lookup table
			foreach (RuntimeClientSubscriptionItem item in validSubscriptionItems)
			{
				m_itemByClientHandle[item.RuntimeClientHandle] = item;
			}

			// The revised rates and results cover every position, including failed ones.
			return new AddItemsResult(subscriptionResults.RevisedUpdateRates, subscriptionResults.ServiceResults);
		}

		internal ServiceResults RemoveItems(List<int> runtimeClientHandles)
		{
			// Unknown handles become null entries, so the unsubscribe list stays aligned and the
			// service can report a result for each position.
			List<RuntimeClientSubscriptionItem> serverSubscriptionItems = GetSubscriptionItems(runtimeClientHandles);

			// Items are detached first so that notifiers stop collecting them before their ids are
			// withdrawn at the service.
			RemoveItemsFromNotifiers(serverSubscriptionItems);

			ServiceResults results = UnsubscribeItemsAtClient(serverSubscriptionItems);

			foreach (int clientHandle in runtimeClientHandles)
			{
				// Remove has no effect for handles that were never subscribed.
				m_itemByClientHandle.Remove(clientHandle);
			}

			return results;
		}

		internal ServiceResults RemoveAllItems()
		{
			// remove all subscribed items on the server side
			List<int> runtimeClientHandles = new List<int>(m_itemByClientHandle.Keys);
			return RemoveItems(runtimeClientHandles);
		}

		/// <summary>
		/// Converter for List.ConvertAll: each item serves as its own notification target.
		/// </summary>
		private static IDataAccessNotification FromRuntimeSubscriptionItem(RuntimeClientSubscriptionItem item)
		{
			return item;
		}

		private List<RuntimeClientSubscriptionItem> CreateSubscriptionItems(List<int> runtimeClientHandles)
		{
			List<RuntimeClientSubscriptionItem> subscriptionItems = new List<RuntimeClientSubscriptionItem>();
			foreach (int runtimeClientHandle in runtimeClientHandles)
			{
				if (m_itemByClientHandle.ContainsKey(runtimeClientHandle))
				{
					subscriptionItems.Add(null);
				}
				else
				{
					RuntimeClientSubscriptionItem item = new RuntimeClientSubscriptionItem(runtimeClientHandle);
					subscriptionItems.Add(item);
				}
			}
			return subscriptionItems;
		}

		private List<RuntimeClientSubscriptionItem> GetSubscriptionItems(List<int> runtimeClientHandles)
		{
			List<RuntimeClientSubscriptionItem> subscriptionItems = new List<RuntimeClientSubscriptionItem>();
			foreach (int runtimeClientHandle in runtimeClientHandles)
			{
				if (!m_itemByClientHandle.ContainsKey(runtimeClientHandle))
				{
					subscriptionItems.Add(null);
				}
				else
				{
					subscriptionItems.Add(m_itemByClientHandle[runtimeClientHandle]);
				}
			}
			return subscriptionItems;
		}

		private void AddItemsToNotifiers(List<RuntimeClientSubscriptionItem> subscriptionItems)
		{
			Dictionary<int,List<RuntimeClientSubscriptionItem>> itemByUpdateRateLookup = GetItemsByUpdateRate(subscriptionItems);

			foreach (KeyValuePair<int,List<RuntimeClientSubscriptionItem>> kvp in itemByUpdateRateLookup)
			{
				int updateRate = kvp.Key;
				List<RuntimeClientSubscriptionItem> items = kvp.Value;

				m_notifierByUpdateRate[updateRate].AddItems(items);
			}
		}

		private void RemoveItemsFromNotifiers(List<RuntimeClientSubscriptionItem> subscriptionItems)
		{
			Dictionary<int,List<RuntimeClientSubscriptionItem>> itemByUpdateRateLookup = GetItemsByUpdateRate(subscriptionItems);

			foreach (KeyValuePair<int,List<RuntimeClientSubscriptionItem>> kvp in itemByUpdateRateLookup)
			{
				int updateRate = kvp.Key;
				List<RuntimeClientSubscriptionItem> items = kvp.Value;

				RuntimeClientSubscriptionNotifier notifier = m_notifierByUpdateRate[updateRate];
				notifier.RemoveItems(items);

				// A notifier with no items has already disposed its timer, so it is dropped. A
				// later item at this rate gets a fresh notifier.
				if (!notifier.HasItems())
				{
					m_notifierByUpdateRate.Remove(updateRate);
				}
			}
		}

		private ServiceResults UnsubscribeItemsAtClient(List<RuntimeClientSubscriptionItem> subscriptionItems)
		{
			List<AbstractSubscriptionItemId> clientSubscriptionItemIds = new List<AbstractSubscriptionItemId>();
			for (int i = 0; i < subscriptionItems.Count; i++)
			{
				if (subscriptionItems[i] != null)
				{
					RuntimeClientSubscriptionItem item = subscriptionItems[i];
					clientSubscriptionItemIds.Add(item.ClientSubscriptionItemId);
				}
				else
				{
					// This null placeholder keeps the id list aligned with the caller's handle
					// list.
					clientSubscriptionItemIds.Add(null);
				}
			}

			return m_dataAccessService.UnsubscribeFromProcessValueChanges(clientSubscriptionItemIds);
		}

		/// <summary>
		/// Groups the non-null items by their UpdateRate. For example, items with rates 100, 500
		/// and 100 give {100: [first, third], 500: [second]}.
		/// </summary>
		private static Dictionary<int,List<RuntimeClientSubscriptionItem>> GetItemsByUpdateRate(List<RuntimeClientSubscriptionItem> subscriptionItems)
		{
			Dictionary<int,List<RuntimeClientSubscriptionItem>> itemByUpdateRateLookup = new Dictionary<int,List<RuntimeClientSubscriptionItem>>();

			for (int i = 0; i < subscriptionItems.Count; i++)
			{
				if (subscriptionItems[i] != null)
				{
					RuntimeClientSubscriptionItem item = subscriptionItems[i];

					if (!itemByUpdateRateLookup.ContainsKey(item.UpdateRate))
					{
						itemByUpdateRateLookup[item.UpdateRate] = new List<RuntimeClientSubscriptionItem>();
					}

					itemByUpdateRateLookup[item.UpdateRate].Add(item);
				}
			}

			return itemByUpdateRateLookup;
		}
	}
}
