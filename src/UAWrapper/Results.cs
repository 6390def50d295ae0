using System;
using System.Collections.Generic;

namespace UAWrapper
{
    /// <summary>
    /// Common HRESULT values.
    /// </summary>
    internal class Result
    {
        internal const int S_OK = 0;
        internal const int E_FAIL = unchecked((int)0x80004005);
    }

    /// <summary>
    /// HRESULT values of the runtime server.
    /// </summary>
    internal class ResultIds
    {
        internal const int E_FAIL = Result.E_FAIL;
    }

    /// <summary>
    /// The results of a service for each of its items, and the one result of the whole call.
    /// </summary>
    internal class ServiceResults
    {
        private const int S_FALSE = 1;

        private List<int> m_results = new List<int>();
        private int? m_conclusiveResult;

        internal void AddResult(int result)
        {
            m_results.Add(result);
        }

        internal List<int> Results
        {
            get { return m_results; }
        }

        /// <summary>
        /// S_OK when every item succeeded (or there are none), E_FAIL when all failed, S_FALSE when some did;
        /// a value set replaces that.
        /// </summary>
        internal int ConclusiveResult
        {
            get
            {
                if (m_conclusiveResult.HasValue)
                {
                    return m_conclusiveResult.Value;
                }
                int failed = m_results.FindAll(delegate(int result) { return result < 0; }).Count;
                if (failed == 0)
                {
                    return Result.S_OK;
                }
                return failed == m_results.Count ? Result.E_FAIL : S_FALSE;
            }
            set { m_conclusiveResult = value; }
        }
    }

    /// <summary>
    /// The values of the requested attributes of an element.
    /// </summary>
    internal class AttributeValuesResult
    {
        private List<object> m_values;
        private ServiceResults m_serviceResults;

        internal AttributeValuesResult(List<object> values, ServiceResults serviceResults)
        {
            m_values = values;
            m_serviceResults = serviceResults;
        }

        internal List<object> Values
        {
            get { return m_values; }
        }

        internal ServiceResults ServiceResults
        {
            get { return m_serviceResults; }
        }
    }

    /// <summary>
    /// Process values with their qualities and timestamps.
    /// </summary>
    internal class ReadProcessValuesResult
    {
        private List<object> m_values;
        private List<short> m_qualities;
        private List<DateTime> m_timestamps;
        private ServiceResults m_serviceResults;

        internal ReadProcessValuesResult(List<object> values, List<short> qualities, List<DateTime> timestamps, ServiceResults serviceResults)
        {
            m_values = values;
            m_qualities = qualities;
            m_timestamps = timestamps;
            m_serviceResults = serviceResults;
        }

        internal List<object> Values
        {
            get { return m_values; }
        }

        internal List<short> Qualities
        {
            get { return m_qualities; }
        }

        internal List<DateTime> Timestamps
        {
            get { return m_timestamps; }
        }

        internal ServiceResults ServiceResults
        {
            get { return m_serviceResults; }
        }
    }

    /// <summary>
    /// The subscribed items, their revised update rates and the results.
    /// </summary>
    internal class SubscriptionResults
    {
        private List<AbstractSubscriptionItemId> m_subscriptionItemIds;
        private List<int> m_revisedUpdateRates;
        private ServiceResults m_serviceResults;

        internal SubscriptionResults(List<AbstractSubscriptionItemId> subscriptionItemIds, List<int> revisedUpdateRates, ServiceResults serviceResults)
        {
            m_subscriptionItemIds = subscriptionItemIds;
            m_revisedUpdateRates = revisedUpdateRates;
            m_serviceResults = serviceResults;
        }

        internal List<AbstractSubscriptionItemId> SubscriptionItemIds
        {
            get { return m_subscriptionItemIds; }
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
}
