using System.Collections.Generic;

namespace UAWrapper.RuntimeServer
{
    /// <summary>
    /// The revised update rates and the results of adding items to a runtime client subscription.
    /// </summary>
    internal class AddItemsResult
    {
        /// <summary>
        /// Holds one revised rate per requested item, in request order, index-aligned with
        /// ServiceResults.
        /// </summary>
        private List<int> m_revisedUpdateRates;
        private ServiceResults m_serviceResults;

        internal AddItemsResult(List<int> revisedUpdateRates, ServiceResults serviceResults)
        {
            m_revisedUpdateRates = revisedUpdateRates;
            m_serviceResults = serviceResults;
        }

        internal List<int> RevisedUpdateRates
        {
            get { return m_revisedUpdateRates; }
        }

        internal ServiceResults ServiceResults
        {
            get { return m_serviceResults; }
        }
    }

    /// <summary>
    /// The result of extending an existing runtime client subscription.
    /// </summary>
    internal class ExtendSubscriptionResult : AddItemsResult
    {
        /// <summary>
        /// Adds nothing to the base. Only the type tells an extension apart from a creation.
        /// </summary>
        internal ExtendSubscriptionResult(List<int> revisedUpdateRates, ServiceResults serviceResults)
            : base(revisedUpdateRates, serviceResults)
        {
        }
    }

    /// <summary>
    /// The result of creating a runtime client subscription: its id (0 when none was created) and the item results.
    /// </summary>
    internal class CreateSubscriptionResult : AddItemsResult
    {
        private int m_subscriptionId;

        /// <summary>
        /// The rates and results follow the same index alignment as in the base class.
        /// </summary>
        internal CreateSubscriptionResult(int subscriptionId, List<int> revisedUpdateRates, ServiceResults serviceResults)
            : base(revisedUpdateRates, serviceResults)
        {
            m_subscriptionId = subscriptionId;
        }

        internal int SubscriptionId
        {
            get { return m_subscriptionId; }
        }
    }
}
