/*
 * Owns a client's subscriptions, each under an integer id from a HandleProvider, and routes
 * create, remove, extend and shrink requests to the matching RuntimeClientSubscription. Each
 * request runs under a lock on the manager, so calls on different subscriptions are also
 * serialized. An unknown id yields an E_FAIL result, except on removal, which throws.
 */
using System.Collections.Generic;

using Siemens.MELBOURNE_Lib;

using UAWrapper.Utilities;

namespace UAWrapper.RuntimeServer
{
	internal class RuntimeClientSubscriptionManager
	{
		private IDataAccess m_dataAccessService;

		/// <summary>
		/// Ids start at 1, so 0 never names a live subscription.
		/// </summary>
		private HandleProvider<RuntimeClientSubscription> m_subscriptionIds = new HandleProvider<RuntimeClientSubscription>();

		internal RuntimeClientSubscriptionManager(IDataAccess dataAccessService)
		{
			m_dataAccessService = dataAccessService;
		}

		internal CreateSubscriptionResult CreateSubscription(List<IUniqueElementIdentifier> elementIdentifiers, List<int> runtimeClientHandles, List<int> requestedUpdateRates, List<float> deadbands, IReadVarAsyncCallback2 runtimeClientNotification)
		{
			lock (this)
			{
				RuntimeClientSubscription subscription = new RuntimeClientSubscription(m_dataAccessService, runtimeClientNotification);
				AddItemsResult results = subscription.AddItems(elementIdentifiers, runtimeClientHandles, requestedUpdateRates, deadbands);
				
				int subscriptionId = 0;
				// When the conclusive result is E_FAIL, the subscription gets no id and the caller
				// receives 0. Nothing is registered, so there is nothing to remove later.
				if (results.ServiceResults.ConclusiveResult != ResultIds.E_FAIL)
				{
					// only create a subscription when the creation has been successful
					subscriptionId = m_subscriptionIds.AcquireHandle(subscription);
				}
				return new CreateSubscriptionResult(subscriptionId, results.RevisedUpdateRates, results.ServiceResults);
			}
		}

		internal void RemoveSubscription(int subscriptionId)
		{
			lock (this)
			{
				if (m_subscriptionIds.HasAcquiredHandle(subscriptionId))
				{
					RuntimeClientSubscription subscription = m_subscriptionIds.GetHandleValue(subscriptionId);
					// Items are unsubscribed before the id is released, and the per-item results
					// are discarded.
					subscription.RemoveAllItems();
					m_subscriptionIds.ReleaseHandle(subscriptionId);
				}
				else 
				{
					// Unlike extend and shrink, removing an unknown id throws instead of returning
					// E_FAIL.
					throw new ServiceException(ResultIds.E_FAIL, string.Format("Could not remove the subscription with id {0}. The provided id does not exist", subscriptionId));
				}
			}
		}

		internal ExtendSubscriptionResult ExtendSubscription(int subscriptionId, List<IUniqueElementIdentifier> elementIdentifiers, List<int> runtimeClientHandles, List<int> requestedUpdateRates, List<float> deadbands)
		{
			ServiceResults serviceResults = null;
			List<int> revisedUpdateRates = new List<int>();

			lock (this)
			{
				if (m_subscriptionIds.HasAcquiredHandle(subscriptionId))
				{
					RuntimeClientSubscription subscription = m_subscriptionIds.GetHandleValue(subscriptionId);

					AddItemsResult results = subscription.AddItems(elementIdentifiers, runtimeClientHandles, requestedUpdateRates, deadbands);

					serviceResults = results.ServiceResults;
					revisedUpdateRates = results.RevisedUpdateRates;
				}
				else
				{
					// An unknown id is signalled by a single E_FAIL result and an empty
					// revised-rate list, however many items were requested.
					serviceResults = new ServiceResults();
					serviceResults.AddResult(ResultIds.E_FAIL);
				}
			}

			return new ExtendSubscriptionResult(revisedUpdateRates, serviceResults);
		}

		internal ServiceResults ShrinkSubscription(int subscriptionId, List<int> runtimeClientHandles)
		{
			ServiceResults serviceResults = null;

			lock (this)
			{
				if (m_subscriptionIds.HasAcquiredHandle(subscriptionId))
				{
					RuntimeClientSubscription subscription = m_subscriptionIds.GetHandleValue(subscriptionId);
					serviceResults = subscription.RemoveItems(runtimeClientHandles);
				}
				else
				{
					// An unknown id gives the same single E_FAIL result as in ExtendSubscription.
					serviceResults = new ServiceResults();
					serviceResults.AddResult(ResultIds.E_FAIL);
				}
			}

			return serviceResults;
		}
	}
}
