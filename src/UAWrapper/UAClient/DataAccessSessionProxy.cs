/*
 * Forwards every data access call unchanged to a wrapped IDataAccess object, and keeps a list of
 * the subscription item ids that were subscribed through it and not yet unsubscribed. Subscribing
 * adds each id whose own result succeeded, and unsubscribing removes them. OnSessionClosing sends
 * the remaining list back through the unsubscribe path, so those subscriptions are released before
 * the session goes away.
 */
using System.Collections.Generic;
using UAWrapper.Utilities;

namespace UAWrapper.UAClient
{
    /**
     * This class implements the service that provides access to the communication attributes of a session.
     */
    class DataAccessSessionProxy : IDataAccess, IClientService
    {
        #region constructors

        /**
         * This method constructs a new instance of the class.
         *
         * PARAMETERS
         *  target - the work horse.
         *
         * RETURN
         *  -
         *
         * EXCEPTIONS
         *  -
         */
        internal DataAccessSessionProxy(IDataAccess target)
        {
            m_target = target;
        }

        #endregion

        #region IDataAccess Members

        // delegate all calls to the work horse.

        public ReadProcessValuesResult ReadProcessValues(List<IUniqueElementIdentifier> elementIdentifiers)
        {
            return m_target.ReadProcessValues(elementIdentifiers);
        }

        public ServiceResults WriteProcessValues(List<IUniqueElementIdentifier> elementIdentifiers, List<object> values)
        {
            return m_target.WriteProcessValues(elementIdentifiers, values);
        }

        public int CalculateSubscriptionUpdateRate(int requestedUpdateRate)
        {
            return m_target.CalculateSubscriptionUpdateRate(requestedUpdateRate);
        }

        public SubscriptionResults SubscribeToProcessValueChanges(List<IUniqueElementIdentifier> elementIdentifiers, List<int> updateRates, List<float> deadbands, List<IDataAccessNotification> runtimeServerNotifications)
        {
            // The target's result is returned unchanged; the proxy only reads it to update its
            // bookkeeping.
            SubscriptionResults res = m_target.SubscribeToProcessValueChanges(elementIdentifiers, updateRates, deadbands, runtimeServerNotifications);

            // remember, for which elements a subscription has been requested.
            if (ServiceResult.Successful(res.ServiceResults.ConclusiveResult))
            {
                // Ids and results line up by position: if the results are [ok, fail, ok], ids 0
                // and 2 are recorded and entry 1 is skipped. Nothing is recorded unless the
                // conclusive result is successful.
                for (int i = 0; i < res.SubscriptionItemIds.Count; i++)
                {
                    if (ServiceResult.Successful(res.ServiceResults.Results[i]))
                    {
                        m_subscriptions.Add(res.SubscriptionItemIds[i]);
                    }
                }
            }

            return res;
        }

        public ServiceResults UnsubscribeFromProcessValueChanges(List<AbstractSubscriptionItemId> subscriptionItemIds)
        {
            // As with subscribing, the target's result is returned unchanged and only read here.
            ServiceResults res = m_target.UnsubscribeFromProcessValueChanges(subscriptionItemIds);

            // forget, for which elements the subscription has been canceled for.
            if (ServiceResult.Successful(res.ConclusiveResult))
            {
                for (int i = 0; i < res.Results.Count; i++)
                {
                    if (ServiceResult.Successful(res.Results[i]))
                    {
                        // Entry i of the results decides whether subscriptionItemIds[i] is
                        // forgotten. List.Remove drops only the first equal entry.
                        m_subscriptions.Remove(subscriptionItemIds[i]);
                    }
                }
            }

            return res;
        }

        public void BeginReadChangedProcessValues(List<AbstractSubscriptionItemId> subscriptionItemIds)
        {
            // Begin, Read and End pass straight through, and the proxy keeps no state between
            // them, so pairing the three calls rests with the caller and the target.
            m_target.BeginReadChangedProcessValues(subscriptionItemIds);
        }


        public ReadProcessValuesResult ReadChangedProcessValues()
        {
            return m_target.ReadChangedProcessValues();
        }

        public void EndReadChangedProcessValues()
        {
            m_target.EndReadChangedProcessValues();
        }

        #endregion

        #region private methods

        /**
         * This method is called whenever the session associated with the client service is closing.
         *
         * PARAMETERS
         *  -
         *
         * RETURN
         *  -
         *
         * EXCEPTIONS
         *  -
         */
        internal void OnSessionClosing()
        {
            // A copy is passed because the unsubscribe path removes entries from m_subscriptions
            // while still indexing the list it was given. Passing the list itself would shift
            // those indexes. Going through this proxy's own method also drops each released id
            // from the list.
            ServiceResults serviceResults = UnsubscribeFromProcessValueChanges(new List<AbstractSubscriptionItemId>(m_subscriptions));

            // Failure is only traced, and any id that was not removed stays in m_subscriptions.
            if (!ServiceResult.Successful(serviceResults.ConclusiveResult))
            {
                Tracer.TraceError("Could not unsubscribe variables before disconnecting: {0}", serviceResults.ConclusiveResult);
            }
        }

        #endregion

        #region private data members

        /// <summary>
        /// The object every IDataAccess member forwards to.
        /// </summary>
        private IDataAccess m_target;
        // The variables associated with the client service.
        private List<AbstractSubscriptionItemId> m_subscriptions = new List<AbstractSubscriptionItemId>();

        #endregion
    }
}
