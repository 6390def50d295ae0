using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Com;
using UAWrapper.Utilities;
using ServiceResult = UAWrapper.Utilities.ServiceResult;

namespace UAWrapper.UAClient
{
    /**
     * This class provides the implementation of the interface IDataAccess.
     */
    class DataAccessService : IDataAccess, IClientService, IConnectionUser
    {
        #region constants

        // The result code for a successful operation.
        private const int S_OK = 0;
        // The result code for a failed operation.
        private const int E_FAIL = unchecked((int)0x80004005);

        // All known update rates. These are the update rates that may be supported by the underlying UA server.
        static int[] s_allUpdateRates = new int[]{200,
                                                  500,
                                                  1000,
                                                  2000,
                                                  3000,
                                                  5000,
                                                  1000,
                                                  2000,
                                                  5000,
                                                  10000,
                                                  20000,
                                                  60000 };
        #endregion

        #region private members
        /// <summary>
        /// This stays null until OnConnectionOpened. Calls made before then fail with a
        /// NullReferenceException, which the public methods wrap in a ServiceException.
        /// </summary>
        private Opc.Ua.Client.Session m_session = null;
        // A lock to secure access to the m_runtimeServerSubscriptions member and connected objects.
        private System.Threading.ReaderWriterLock m_subscriptionLock = new System.Threading.ReaderWriterLock();
        // A lock to secure access to the m_session variable.
        private System.Threading.ReaderWriterLock m_sessionLock = new System.Threading.ReaderWriterLock();
        // A lock to ensure consistency when beginning to read changed process values.
        private object m_lockSubscriptionItemsLock = new object();
        private object m_unlockSubscriptionItemsLock = new object();
        /// <summary>
        /// This serializes probing and reading of m_availableUpdateRates.
        /// </summary>
        private object m_updateRateLock = new object();
        // This field stores the update rates that are actually supported in the UA server.
        private List<int> m_availableUpdateRates = new List<int>();
        /// <summary>
        /// There is one entry per node and deadband pair. An entry is removed only when its last
        /// client item is unsubscribed.
        /// </summary>
        private Dictionary<RuntimeServerSubscriptionId, RuntimeServerSubscription> m_runtimeServerSubscriptions = new Dictionary<RuntimeServerSubscriptionId, RuntimeServerSubscription>();
        // Thread local storage used to store the items to read between BeginReadChangedProcessValues and EndReadChangedProcessValues method calls.
        private LocalDataStoreSlot m_itemsToRead = System.Threading.Thread.GetNamedDataSlot("itemsToRead");

        #endregion

        #region constructors

        internal DataAccessService()
        {
        }

        #endregion

        #region public methods

        /**
         * This method reads the values, qualities and timestamps of the variables that are identifier by
         * the elementIdentifiers parameter.
         *
         * PARAMETERS
         *  elementIdentifiers - The identifiers of the variables.
         *
         * RETURN
         *  The result of the operation.
         *  
         * EXCEPTIONS
         *  ServiceException - If an unexpected errors occurs.
         */
        public ReadProcessValuesResult ReadProcessValues(List<IUniqueElementIdentifier> elementIdentifiers)
        {
            // If the 500 ms timeout expires, AcquireReaderLock throws before the try. The finally
            // then never releases a lock that was not taken, and the caller gets that exception
            // unwrapped. The other public methods follow the same pattern.
            m_sessionLock.AcquireReaderLock(500);
            try
            {
                // convert the specified identifiers into UAWrapperNodeIds.
                List<NodeIdentifier> nodeIds = elementIdentifiers.ConvertAll<NodeIdentifier>(FromIUniqueElementIdentifier);

                // read the values of the specified variables from the server.
                KeyValuePair<DataValueCollection, ServiceResults> result = ReadProcessValuesFromServer(nodeIds);

                // convert the result to the OPC DA format.
                List<object> values = new List<object>();
                List<short> qualities = new List<short>();
                List<DateTime> timestamps = new List<DateTime>();
                ServiceResults serviceResults = new ServiceResults();

                // If the read did not conclude successfully, all four lists come back empty
                // instead of holding one entry per identifier.
                if (result.Value != null && ServiceResult.Successful(result.Value.ConclusiveResult))
                {
                    DataValueCollection dataValues = result.Key;

                    foreach (DataValue dataValue in dataValues)
                    {
                        // A value that cannot be converted still gets one entry (null, quality 0,
                        // E_FAIL), so the lists stay aligned with dataValues.
                        try
                        {
                            // convert the UA value to an opc-da value.
                            object opcValue = DataTypeConverter.ConvertToRuntime(dataValue.Value);

                            // convert the UA status code into an OPC-DA quality.
                            short quality = ComUtils.GetQualityCode(dataValue.StatusCode);

                            // add the value.
                            values.Add(opcValue);
                            qualities.Add(quality);
                            timestamps.Add(dataValue.SourceTimestamp);
                            serviceResults.AddResult(S_OK);
                        }
                        catch (Exception)
                        {
                            values.Add(null);
                            qualities.Add(0);
                            timestamps.Add(dataValue.SourceTimestamp);
                            serviceResults.AddResult(E_FAIL);
                        }
                    } //foreach
                }

                return new ReadProcessValuesResult(values, qualities, timestamps, serviceResults);
            }
            catch (Exception e)
            {
                throw new ServiceException(E_FAIL, "An unexpected error occurred while reading process values: " + e.Message);
            }
            finally
            {
                m_sessionLock.ReleaseReaderLock();
            }
        }

        /**
         * This method writes the values specified to the variables with the specified identifiers.
         *
         * PARAMETERS
         *  elementIdentifiers - The identifiers of the variables.
         *  values - The values to write to the variables.
         *
         * RETURN
         *  The result of the operation.
         *  
         * EXCEPTIONS
         *  ServiceException - If an unexpected errors occurs.
         */
        public ServiceResults WriteProcessValues(List<IUniqueElementIdentifier> elementIdentifiers, List<object> values)
        {
            m_sessionLock.AcquireReaderLock(500);
            try
            {
                // convert the specified identifiers into UAWrapperNodeIds.
                List<NodeIdentifier> nodeIds = elementIdentifiers.ConvertAll<NodeIdentifier>(FromIUniqueElementIdentifier);

                // convert the specified values into UA Values.
                List<object> uaValues = new List<object>();
                // Converted values are paired by index with nodeIds. values must be at least as
                // long as elementIdentifiers, otherwise the write fails as a whole.
                foreach (object value in values)
                {
                    uaValues.Add(DataTypeConverter.ConvertToUa(value));
                }

                // perform the write operation.
                return WriteProcessValuesToServer(nodeIds, uaValues);
            }
            catch (Exception e)
            {
                throw new ServiceException(E_FAIL, "An unexpected error occurred while writing process values: " + e.Message);
            }
            finally
            {
                m_sessionLock.ReleaseReaderLock();
            }
        }

        /**
         * This method calculates the supported update rate for the given
         * requested update rate.
         *
         * PARAMETERS
         *  requestedUpdateRate - The update rate that has been requested.
         *
         * RETURN
         *  The supported update rate that is at least as fast as the requested update rate.
         *
         * EXCEPTIONS
         *  ServiceException - If an unexpected errors occurs.
         *  ArgumentException -  The given update rate is smaller than 0. ms.
         */
        public int CalculateSubscriptionUpdateRate(int requestedUpdateRate)
        {
            if (requestedUpdateRate < 0)
            {
                throw new ArgumentException("The requested update rate was less than zero.");
            }

            m_sessionLock.AcquireReaderLock(500);
            try
            {
                lock (m_updateRateLock)
                {
                    int lowestSupportedUpdateRate = -1;
                    // Rates are probed only on first use, and m_updateRateLock makes concurrent
                    // callers wait rather than probe twice. Nothing in this class empties the
                    // list, so later calls and later sessions reuse the rates from the first
                    // probe.
                    if (m_availableUpdateRates.Count == 0)
                    {
                        // no update rates available, determine which rates are supported by the current server.
                        UpdateAvailableUpdateRates();
                        // An empty list after probing means no candidate subscription could be
                        // created.
                        if (m_availableUpdateRates.Count == 0)
                        {
                            // the connection to the server is broken!
                            throw new ServiceException(E_FAIL, "Could not determine the supported update rates for subscriptions.");
                        }
                    }

                    if (requestedUpdateRate == 0)
                    {
                        // A request of 0 selects the first rate that was probed successfully.
                        lowestSupportedUpdateRate = m_availableUpdateRates[0];
                    }
                    else
                    {
                        // Go trough the available update rates starting with the lowest.
                        // As long as we find an update rate that is higher than the requested one,
                        // or when we have inspected all update rates.
                        foreach (int updateRate in m_availableUpdateRates)
                        {
                            // This takes the first available rate at or above the request, or the
                            // last rate if none qualifies. With [200, 500, 1000], a request of 300
                            // gives 500 and a request of 5000 gives 1000. The result depends on
                            // the order in which UpdateAvailableUpdateRates added the rates.
                            lowestSupportedUpdateRate = updateRate;
                            if (updateRate >= requestedUpdateRate)
                            {
                                break;
                            }
                        }
                    }

                    return lowestSupportedUpdateRate;
                } // lock
            }
            catch (Exception e)
            {
                throw new ServiceException(E_FAIL, "An unexpected error occurred while calculating the available subscription update rates: " + e.Message);
            }
            finally
            {
                m_sessionLock.ReleaseReaderLock();
            }
        }

        /**
         * This method subscribes to process value changes for the given variables.
         *
         * PARAMETERS
         *  elementIds - The identifiers of the variables.
         *  updateRates - The minimum update rates for the variables.
         *  deadbands - The deadbands for the variables. 
         *  runtimeServerNotifications - The notifications of the runtime server.
         *
         * RETURN
         *  The result of the method call.
         *
         * EXCEPTIONS
         *  ServiceException - If an unexpected errors occurs.
         */
        public SubscriptionResults SubscribeToProcessValueChanges(List<IUniqueElementIdentifier> elementIdentifiers, List<int> updateRates, List<float> deadbands, List<IDataAccessNotification> runtimeServerNotifications)
        {
            m_sessionLock.AcquireReaderLock(500);
            // The session reader lock is always taken before the subscription writer lock, and the
            // finally releases them in reverse. The writer lock waits without limit, including for
            // any thread that sits between BeginReadChangedProcessValues and
            // EndReadChangedProcessValues.
            m_subscriptionLock.AcquireWriterLock(-1);
            try
            {
                List<AbstractSubscriptionItemId> ids = new List<AbstractSubscriptionItemId>();
                ServiceResults serviceResults = new ServiceResults();
                List<int> updateRatesRes = new List<int>();

                // These dictionaries are used for buffering the changes that will be done to the UA subscriptions.
                Dictionary<Subscription, Subscription> sessionSubscriptionsOfInterest = new Dictionary<Subscription, Subscription>();
                Dictionary<MonitoredItem, MonitoredItem> subscriptionMonitoredItemsOfInterest = new Dictionary<MonitoredItem, MonitoredItem>();

                List<NodeIdentifier> nodeIds = elementIdentifiers.ConvertAll<NodeIdentifier>(FromIUniqueElementIdentifier);
                // updateRates, deadbands and runtimeServerNotifications are indexed in parallel
                // with elementIdentifiers and must be at least as long.
                for (int index = 0; index < nodeIds.Count; index++)
                {
                    try
                    {
                        // calculate the update rate
                        int servedUpdateRate = CalculateSubscriptionUpdateRate(updateRates[index]);

                        // Runtime subscriptions are keyed by node and deadband, so all client
                        // items on the same node with the same deadband share one monitored item.
                        RuntimeServerSubscriptionId subscriptionId = new RuntimeServerSubscriptionId(nodeIds[index], deadbands[index]);

                        if (m_runtimeServerSubscriptions.ContainsKey(subscriptionId))
                        {
                            // free ride: a runtime server subscription already exists for the given requirements ...
                            RuntimeServerSubscription runtimeServerSubscription = m_runtimeServerSubscriptions[subscriptionId];

                            // ... so just add the item.
                            RuntimeServerSubscriptionItemId itemId = runtimeServerSubscription.AddItem(runtimeServerNotifications[index], servedUpdateRate);

                            // check whether the monitored item id that is associated
                            // with the client handle needs to be exchanged
                            if (runtimeServerSubscription.RequiredUaSubscriptionUpdateRate < runtimeServerSubscription.CurrentUaSubscriptionUpdateRate)
                            {
                                // Adding this item lowered the required rate below the rate of the
                                // UA subscription that holds the monitored item, so the item moves
                                // to a faster subscription. Both subscriptions and the new
                                // monitored item are recorded so ApplyChanges and revision run
                                // once per object after the loop.
                                Subscription oldSubscription = null;
                                Subscription newSubscription = null;
                                MonitoredItem monitoredItem = null;
                                AdjustUaSubscription(runtimeServerSubscription, out oldSubscription, out newSubscription, out monitoredItem);

                                if (!sessionSubscriptionsOfInterest.ContainsKey(oldSubscription))
                                {
                                    sessionSubscriptionsOfInterest.Add(oldSubscription, oldSubscription);
                                }

                                if (!sessionSubscriptionsOfInterest.ContainsKey(newSubscription))
                                {
                                    sessionSubscriptionsOfInterest.Add(newSubscription, newSubscription);
                                }

                                if (!subscriptionMonitoredItemsOfInterest.ContainsKey(monitoredItem))
                                {
                                    subscriptionMonitoredItemsOfInterest.Add(monitoredItem, monitoredItem);
                                }
                            }

                            ids.Add(itemId);
                            serviceResults.AddResult(S_OK);
                        }
                        else
                        {
                            // the UA subscription parameters have to be changed.
                            RuntimeServerSubscription runtimeServerSubscription = new RuntimeServerSubscription(subscriptionId);
                            RuntimeServerSubscriptionItemId itemId = runtimeServerSubscription.AddItem(runtimeServerNotifications[index], servedUpdateRate);

                            Subscription uaSubscription = null;
                            if (!HasUaSubscription(servedUpdateRate))
                            {
                                uaSubscription = CreateUaSubscription(servedUpdateRate);
                            }
                            else
                            {
                                uaSubscription = GetUaSubscription(servedUpdateRate);
                            }

                            // The sampling interval requested is the runtime subscription's
                            // required rate. CurrentUaSubscriptionUpdateRate is then set to the
                            // rate of the UA subscription the item was placed in.
                            MonitoredItem monitoredItem = CreateMonitoredItem(
                                uaSubscription,
                                runtimeServerSubscription,
                                nodeIds[index],
                                runtimeServerSubscription.RequiredUaSubscriptionUpdateRate,
                                deadbands[index],
                                runtimeServerSubscription.OnProcessValueChanged);

                            uaSubscription.AddItem(monitoredItem);
                            m_runtimeServerSubscriptions.Add(subscriptionId, runtimeServerSubscription);

                            runtimeServerSubscription.CurrentUaSubscriptionUpdateRate = servedUpdateRate;

                            if (!sessionSubscriptionsOfInterest.ContainsKey(uaSubscription))
                            {
                                sessionSubscriptionsOfInterest.Add(uaSubscription, uaSubscription);
                            }

                            if (!subscriptionMonitoredItemsOfInterest.ContainsKey(monitoredItem))
                            {
                                subscriptionMonitoredItemsOfInterest.Add(monitoredItem, monitoredItem);
                            }

                            ids.Add(itemId);
                            serviceResults.AddResult(S_OK);
                        }
                    }
                    catch (Opc.Ua.ServiceResultException e)
                    {
                        // Only ServiceResultException is handled per item; the id becomes null
                        // here and its rate becomes -1 below. Any other exception, including the
                        // ServiceException from CalculateSubscriptionUpdateRate, aborts the whole
                        // call.
                        ids.Add(null);
                        serviceResults.AddResult(ServiceResultConverter.UAStatusToServiceResult(e.StatusCode));
                    }
                } // for

                // create the subscriptions and items to reflect the updated state.
                foreach (Subscription subscription in sessionSubscriptionsOfInterest.Keys)
                {
                    // create the subscription
                    subscription.ApplyChanges();

                    // remove the subscription, if nobody has subscribed to a monitored item
                    if (subscription.MonitoredItemCount == 0)
                    {
                        // the subscription can be removed, as there are no monitored items available
                        m_session.RemoveSubscription(subscription);
                    }
                }

                // revise the update rate for those monitored items newly created.
                ReviseUpdateRate(subscriptionMonitoredItemsOfInterest.Keys);

                // Fill the updateRates list.
                for (int index = 0; index < ids.Count; index++)
                {
                    // Rates are read only after ApplyChanges and ReviseUpdateRate, when created
                    // items carry the server's revised value. A shared item that was not moved
                    // reports the rate stored at its last revision. Failed items, which have a
                    // null id, report -1.
                    if (ids[index] != null)
                    {
                        RuntimeServerSubscriptionItemId subscriptionItemId = (RuntimeServerSubscriptionItemId)ids[index];
                        RuntimeServerSubscription subscription = m_runtimeServerSubscriptions[subscriptionItemId.SubscriptionId];
                        updateRatesRes.Add(subscription.CurrentMonitoredItemUpdateRate);
                        Tracer.TraceInfo("Revised update rate for item {0}: {1}", subscriptionItemId.ToString(), subscription.CurrentMonitoredItemUpdateRate);
                    }
                    else
                    {
                        updateRatesRes.Add(-1);
                    }
                }

                return new SubscriptionResults(ids, updateRatesRes, serviceResults);
            }
            catch (Exception e)
            {
                throw new ServiceException(E_FAIL, "An unexpected error occurred while subscribing to process value changes: " + e.Message);
            }
            finally
            {
                m_subscriptionLock.ReleaseWriterLock();
                m_sessionLock.ReleaseReaderLock();
            }
        }

        /**
         * This method unsubscribes from process value changes for a given list of subscription item ids.
         *
         * PARAMETERS
         *  subscriptionItemIds - The subscription item ids.
         *
         * RETURN
         *  The result of the method call.
         * 
         * EXCEPTIONS:
         *  ServiceException - If an unexpected error occurs while unsubscribing from process value changes.
        */
        public ServiceResults UnsubscribeFromProcessValueChanges(List<AbstractSubscriptionItemId> subscriptionItemIds)
        {
            m_sessionLock.AcquireReaderLock(500);
            m_subscriptionLock.AcquireWriterLock(-1);
            try
            {
                ServiceResults ret = new ServiceResults();

                // These dictionaries are used for buffering the changes that will be done to the UA subscriptions.
                Dictionary<Subscription, Subscription> sessionSubscriptionsOfInterest = new Dictionary<Subscription, Subscription>();
                Dictionary<MonitoredItem, MonitoredItem> subscriptionMonitoredItemsOfInterest = new Dictionary<MonitoredItem, MonitoredItem>();

                // The cast in the foreach runs outside the per-item try. An id of another type
                // aborts the whole call instead of yielding E_FAIL.
                foreach (RuntimeServerSubscriptionItemId subscriptionItemId in subscriptionItemIds)
                {
                    try
                    {
                        // retrieve the runtime subscription.
                        RuntimeServerSubscription runtimeServerSubscription = m_runtimeServerSubscriptions[subscriptionItemId.SubscriptionId];

                        // remove the item from the runtime subscription.
                        runtimeServerSubscription.RemoveItem(subscriptionItemId);

                        if (runtimeServerSubscription.ItemCount == 0)
                        {
                            // the monitored item and the runtime subscription have to be removed.

                            Subscription uaSubscription = GetUaSubscription(runtimeServerSubscription.CurrentUaSubscriptionUpdateRate);
                            // GetUaSubscription returns null when no subscription has this rate.
                            // The resulting exception is caught below and reported as E_FAIL for
                            // this id.
                            MonitoredItem monitoredItem = uaSubscription.FindItemByClientHandle(runtimeServerSubscription.ClientHandle);

                            // If no item matches, the exception below skips removing the runtime
                            // subscription. The id is reported as E_FAIL and its entry stays in
                            // the dictionary.
                            if (monitoredItem != null)
                            {
                                // remove the monitored item from the subscription.
                                uaSubscription.RemoveItem(monitoredItem);

                                // perform the changes after all items to remove
                                // have been identified, otherwise the index of the remaining subscription items
                                // changes.
                                if (!sessionSubscriptionsOfInterest.ContainsKey(uaSubscription))
                                {
                                    sessionSubscriptionsOfInterest.Add(uaSubscription, uaSubscription);
                                }
                            }
                            else
                            {
                                // the monitored item could not be found.
                                throw new Exception();
                            }

                            // remove the runtime subscription.
                            m_runtimeServerSubscriptions.Remove(runtimeServerSubscription.Id);

                            ret.AddResult(S_OK);
                        }
                        else
                        {
                            // only the item has to be removed.

                            // check whether the monitored item id that is associated
                            // with the client handle needs to be exchanged
                            if (runtimeServerSubscription.CurrentUaSubscriptionUpdateRate < runtimeServerSubscription.RequiredUaSubscriptionUpdateRate)
                            {
                                // exchange the monitored item id that is associated
                                // with the client handle
                                Subscription oldSubscription = null;
                                // Removing an item raised the required rate above the current one,
                                // so the monitored item moves to a slower UA subscription,
                                // mirroring the case in SubscribeToProcessValueChanges.
                                Subscription newSubscription = null;
                                MonitoredItem monitoredItem = null;
                                AdjustUaSubscription(runtimeServerSubscription, out oldSubscription, out newSubscription, out monitoredItem);

                                if (!sessionSubscriptionsOfInterest.ContainsKey(oldSubscription))
                                {
                                    sessionSubscriptionsOfInterest.Add(oldSubscription, oldSubscription);
                                }

                                if (!sessionSubscriptionsOfInterest.ContainsKey(newSubscription))
                                {
                                    sessionSubscriptionsOfInterest.Add(newSubscription, newSubscription);
                                }

                                if (!subscriptionMonitoredItemsOfInterest.ContainsKey(monitoredItem))
                                {
                                    subscriptionMonitoredItemsOfInterest.Add(monitoredItem, monitoredItem);
                                }
                            }

                            ret.AddResult(S_OK);
                        }
                    }
                    catch (Exception)
                    {
                        // A failure for one id, including a missing dictionary entry, gives E_FAIL
                        // for that id, and the loop continues.
                        ret.AddResult(E_FAIL);
                    }
                } // foreach

                // create the subscriptions and items to reflect the updated state.
                foreach (Subscription subscription in sessionSubscriptionsOfInterest.Keys)
                {
                    // create the subscription
                    subscription.ApplyChanges();

                    // remove the subscription, if nobody has subscribed to a monitored item
                    if (subscription.MonitoredItemCount == 0)
                    {
                        // the subscription can be removed, as there are no monitored items available
                        m_session.RemoveSubscription(subscription);
                    }
                }

                // revise the update rate for those monitored items newly created.
                ReviseUpdateRate(subscriptionMonitoredItemsOfInterest.Keys);

                return ret;
            }
            catch (Exception e)
            {
                throw new ServiceException(E_FAIL, "An unexpected error occurred while unsubscribing from process value changes: " + e.Message);
            }
            finally
            {
                m_subscriptionLock.ReleaseWriterLock();
                m_sessionLock.ReleaseReaderLock();
            }
        }

        /**
         * This method begins reading for the changed process values.
         *
         * PARAMETERS
         *  subscriptionItemIds - The subscription item ids associated with the value to read.
         *
         * RETURN
         *  nothing.
         *
         * EXCEPTIONS
         *  ServiceException - If an unexpected errors occurs.
         */
        public void BeginReadChangedProcessValues(List<AbstractSubscriptionItemId> subscriptionItemIds)
        {
            // The reader lock taken here is released only in EndReadChangedProcessValues. Begin,
            // ReadChanged and End must therefore run on one thread and in that order:
            // ReaderWriterLock is owned per thread, and the item list lives in a thread data slot.
            // While this lock is held, subscribe and unsubscribe calls wait for their writer lock.
            m_subscriptionLock.AcquireReaderLock(-1);
            List<AbstractSubscriptionItemId> itemsToRead = new List<AbstractSubscriptionItemId>();
            lock (m_lockSubscriptionItemsLock)
            {
                // add the item to read to the subscription item list associated with the current thread.
                foreach (RuntimeServerSubscriptionItemId subscriptionItemId in subscriptionItemIds)
                {
                    // Ids whose runtime subscription no longer exists are dropped silently.
                    // ReadChangedProcessValues may then return fewer entries than were passed
                    // here, in the order of the remaining ids.
                    if (m_runtimeServerSubscriptions.ContainsKey(subscriptionItemId.SubscriptionId))
                    {
                        itemsToRead.Add(subscriptionItemId);
                        RuntimeServerSubscription subscription = m_runtimeServerSubscriptions[subscriptionItemId.SubscriptionId];
                        subscription.BeginReadProcessValue();
                    }
                }
            }
            // The named slot is shared by every instance that uses the same name on this thread,
            // so one thread must not overlap Begin/End pairs on two instances.
            System.Threading.Thread.SetData(m_itemsToRead, itemsToRead);
        }

        /**
         * This method reads all changed process values that were identified during the last
         * notification callback during an active invocation of BeginReadChangedProcessValues
         * EndReadChangedProcessValues
         *
         * PARAMETERS
         *  -
         *
         * RETURN
         *  The result of the operation.
         *
         * EXCEPTIONS
         *  ServiceException - If an unexpected errors occurs.
         */
        public ReadProcessValuesResult ReadChangedProcessValues()
        {
            try
            {
                List<object> values = new List<object>();
                List<short> qualities = new List<short>();
                List<DateTime> timestamps = new List<DateTime>();
                ServiceResults serviceResults = new ServiceResults();

                // GetData returns null when no Begin ran on this thread. The loop then throws, and
                // the failure is reported as a ServiceException.
                List<AbstractSubscriptionItemId> itemsToRead = (List<AbstractSubscriptionItemId>)System.Threading.Thread.GetData(m_itemsToRead);
                foreach (RuntimeServerSubscriptionItemId subscriptionItemId in itemsToRead)
                {
                    RuntimeServerSubscription subscription = m_runtimeServerSubscriptions[subscriptionItemId.SubscriptionId];
                    object value;
                    short quality;
                    DateTime timestamp;
                    subscription.ReadProcessValue(out value, out quality, out timestamp);
                    values.Add(value);
                    qualities.Add(quality);
                    timestamps.Add(timestamp);
                    serviceResults.AddResult(S_OK);
                } // foreach

                return new ReadProcessValuesResult(values, qualities, timestamps, serviceResults);
            }
            catch (Exception e)
            {
                throw new ServiceException(E_FAIL, "An unexpected error occurred while reading changed process values: " + e.Message);
            }
        }

        /**
         * This method ends the active reading for the changed process values.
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
        public void EndReadChangedProcessValues()
        {
            List<AbstractSubscriptionItemId> itemsToRead = (List<AbstractSubscriptionItemId>)System.Threading.Thread.GetData(m_itemsToRead);
            // Begin and End each serialize on their own lock object. Two Begins never interleave,
            // and neither do two Ends, but a Begin may run alongside an End.
            lock (m_unlockSubscriptionItemsLock)
            {
                foreach (RuntimeServerSubscriptionItemId subscriptionItemId in itemsToRead)
                {
                    RuntimeServerSubscription subscription = m_runtimeServerSubscriptions[subscriptionItemId.SubscriptionId];
                    subscription.EndReadProcessValue();
                } // foreach
            }
            System.Threading.Thread.SetData(m_itemsToRead, null);

            // This balances the reader lock from BeginReadChangedProcessValues. Without a Begin on
            // this thread, the list is null and the loop above throws before this line.
            m_subscriptionLock.ReleaseReaderLock();
        }

        #endregion

        #region IConnectionUser Members

        public void OnConnectionOpened(Opc.Ua.Client.Session session)
        {
            // The writer lock waits for every read, write and subscribe call that holds the reader
            // lock, so none of them sees the session change midway.
            m_sessionLock.AcquireWriterLock(-1);
            m_session = session;
            m_sessionLock.ReleaseWriterLock();
        }

        public void OnConnectionClosed()
        {
            // The session lock is released before the subscription lock is taken, so the two are
            // never held together here.
            m_sessionLock.AcquireWriterLock(-1);
            m_session = null;
            m_sessionLock.ReleaseWriterLock();

            // Runtime subscriptions stay in the dictionary across a disconnect; each is only told
            // about the closed connection.
            m_subscriptionLock.AcquireReaderLock(-1);
            foreach (RuntimeServerSubscription runtimeSubscription in m_runtimeServerSubscriptions.Values)
            {
                runtimeSubscription.OnConnectionClosed();
            }
            m_subscriptionLock.ReleaseReaderLock();
        }

        #endregion        

        #region private methods

        private static NodeIdentifier FromIUniqueElementIdentifier(IUniqueElementIdentifier elementId)
        {
            // This throws InvalidCastException for identifiers of any other type, and the public
            // callers turn it into a ServiceException.
            return (NodeIdentifier)elementId;
        }

        private KeyValuePair<DataValueCollection, ServiceResults> ReadProcessValuesFromServer(List<NodeIdentifier> nodeIds)
        {
            Opc.Ua.ReadValueIdCollection attributesToRead = new Opc.Ua.ReadValueIdCollection();
            foreach (NodeIdentifier nodeId in nodeIds)
            {
                Opc.Ua.ReadValueId nodeToRead = new Opc.Ua.ReadValueId();
                nodeToRead.NodeId = nodeId;
                nodeToRead.AttributeId = Attributes.Value;
                attributesToRead.Add(nodeToRead);
            }

            DataValueCollection results = null;
            DiagnosticInfoCollection diag = null;
            // A maxAge of 0 asks the server for a fresh value from the data source rather than a
            // cached one.
            ResponseHeader rh = m_session.Read(
                null,
                0.0,
                TimestampsToReturn.Source,
                attributesToRead,
                out results,
                out diag);

            // ValidateResponse throws when the result count differs from the request, so results
            // can be indexed per requested node below.
            ClientBase.ValidateResponse(results, attributesToRead);
            ClientBase.ValidateDiagnosticInfos(diag, attributesToRead);

            ServiceResults sr = new ServiceResults();
            for (int i = 0; i < results.Count; i++)
            {
                Opc.Ua.ServiceResult serviceResult = ClientBase.GetResult(results[i].StatusCode, i, diag, rh);
                sr.AddResult(ServiceResultConverter.UAStatusToServiceResult(serviceResult.StatusCode.Code));
            }

            return new KeyValuePair<DataValueCollection, ServiceResults>(results, sr);
        }

        private ServiceResults WriteProcessValuesToServer(List<NodeIdentifier> nodeIds, List<object> values)
        {
            // build list of values to write.
            WriteValueCollection nodesToWrite = new WriteValueCollection();

            for (int ii = 0; ii < nodeIds.Count; ii++)
            {
                WriteValue nodeToWrite = new WriteValue();
                nodeToWrite.NodeId = nodeIds[ii];
                nodeToWrite.AttributeId = Attributes.Value;
                nodeToWrite.Value.Value = values[ii];
                nodeToWrite.Value.StatusCode = StatusCodes.Good;
                // The stack does not encode MinValue timestamps, so the write carries only value
                // and status.
                nodeToWrite.Value.SourceTimestamp = DateTime.MinValue;
                nodeToWrite.Value.ServerTimestamp = DateTime.MinValue;
                nodesToWrite.Add(nodeToWrite);
            }

            // write the attributes.
            StatusCodeCollection results = null;
            DiagnosticInfoCollection diag = null;
            m_session.Write(
                null,
                nodesToWrite,
                out results,
                out diag);

            ClientBase.ValidateResponse(results, nodesToWrite);
            ClientBase.ValidateDiagnosticInfos(diag, nodesToWrite);

            ServiceResults serviceResults = new ServiceResults();
            foreach (StatusCode result in results)
            {
                serviceResults.AddResult(ServiceResultConverter.UAStatusToServiceResult(result.Code));
            }

            return serviceResults;
        }

        /**
         * This method determines which update rates are available for UA subscriptions.
         */
        private void UpdateAvailableUpdateRates()
        {
            // get the minimum supported update rate.
            int minimumUpdateRate = GetMinimumUpdateRate();

            // perform a test to all useful update rates to determine, whether they are supported or not.
            foreach (int possibleSupportedUpdateRate in s_allUpdateRates)
            {
                // Candidates below the server's minimum sample rate are skipped without creating a
                // probe subscription.
                if (possibleSupportedUpdateRate >= minimumUpdateRate)
                {
                    Opc.Ua.Client.Subscription subscription = null;
                    try
                    {
                        // try to create a subscription with the corresponding udpate rate.
                        subscription = CreateUaSubscription(possibleSupportedUpdateRate);

                        // determine the actual rate, as the server may revise the requested publishing interval.
                        int actualUpdateRate = (int)Math.Round(subscription.CurrentPublishingInterval);
                        // Rounded, server-revised intervals are kept once each, in probe order.
                        // The server may revise different requests to the same interval, and the
                        // candidate table repeats values. For example, 999.6 rounds to 1000 and is
                        // stored only once.
                        if (!m_availableUpdateRates.Contains(actualUpdateRate))
                        {
                            m_availableUpdateRates.Add(actualUpdateRate);
                        }
                    }
                    catch (Exception)
                    {
                        // well, ignore it, the UA server doesn't support it.
                    }
                    finally
                    {
                        // Only a created probe subscription is removed here. CreateUaSubscription
                        // already removes one whose Create failed.
                        if (subscription != null)
                        {
                            // remove it, afterwards.
                            m_session.RemoveSubscription(subscription);
                        }
                    }
                }
            }

            // log the result, if tracing is enabled.
            StringBuilder debugInformation = new StringBuilder("Supported update rates: ");
            m_availableUpdateRates.ForEach(delegate(int updateRate)
            {
                debugInformation.Append(updateRate.ToString() + " ");
            });
            Tracer.TraceInfo(debugInformation.ToString());
        }

        /**
         * This method returns the minimum sampling interval supported by the server
         * with regards to async. processing.
         * 
         * PARAMETERS
         *  -
         *  
         * RETURN
         *  The minimum supported sampling interval.
         */
        private int GetMinimumUpdateRate()
        {
            NodeCache nodeCache = m_session.NodeCache;

            int minSupportedSampleRate = 0;
            try
            {
                // FetchNode checks that the server exposes the node. A missing node, or a node
                // that is not a VariableNode, ends in the catch and leaves 0.
                VariableNode minSupportedSampleRateNode = (VariableNode)nodeCache.FetchNode(Opc.Ua.VariableIds.Server_ServerCapabilities_MinSupportedSampleRate);

                if (minSupportedSampleRateNode != null)
                {
                    KeyValuePair<DataValueCollection, ServiceResults> values = ReadProcessValuesFromServer(new List<NodeIdentifier>(new NodeIdentifier[] { new NodeIdentifier(Opc.Ua.VariableIds.Server_ServerCapabilities_MinSupportedSampleRate) }));

                    if (ServiceResult.Successful(values.Value.ConclusiveResult))
                    {
                        // The value is unboxed as a double and floored; for example, 125.7 gives
                        // 125. A negative value is ignored, and any other value type makes the
                        // cast throw; both leave 0.
                        double servedMinSupportedSampleRate = Math.Floor((double)values.Key[0].Value);
                        if (servedMinSupportedSampleRate >= 0.0)
                        {
                            minSupportedSampleRate = (int)servedMinSupportedSampleRate;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // the server may not provide the minimum supported sample rate.
            }

            // A result of 0 means no lower limit, so every candidate rate is probed.
            return minSupportedSampleRate;
        }

        /**
         * This method adjusts the UA Monitoring parameters associated with a given
         * runtime server subscription.
         *
         * PARAMETERS
         *  runtimeServerSubscription - The runtime server subscription.
         *  oldSubscription - The subscription that contained the monitored item associated with the runtime server subscription before the operation.
         *  newSubscription - The subscription that contains the monitored item associated with the runtime server subscription after the operation.
         *  monitoredItem - The monitored item associated with the runtime server subscription.
         *
         * RETURN
         *  -
         *
         * EXCEPTIONS
         *  -
         */
        private void AdjustUaSubscription(RuntimeServerSubscription runtimeServerSubscription, out Opc.Ua.Client.Subscription oldSubscription, out Opc.Ua.Client.Subscription newSubscription, out Opc.Ua.Client.MonitoredItem monitoredItem)
        {
            // oldSubscription is the one at the current rate. If none matches it is null, and the
            // loop below throws.
            oldSubscription = GetUaSubscription(runtimeServerSubscription.CurrentUaSubscriptionUpdateRate);

            if (HasUaSubscription(runtimeServerSubscription.RequiredUaSubscriptionUpdateRate))
            {
                newSubscription = GetUaSubscription(runtimeServerSubscription.RequiredUaSubscriptionUpdateRate);
            }
            else
            {
                newSubscription = CreateUaSubscription(runtimeServerSubscription.RequiredUaSubscriptionUpdateRate);
            }

            // find the monitored item in the current subscription that is associated with
            // the runtime server subscription and remove it
            foreach (Opc.Ua.Client.MonitoredItem item in oldSubscription.MonitoredItems)
            {
                // Only the item whose Handle is this runtime subscription is removed. The break is
                // required because RemoveItem changes the collection being enumerated.
                if (item.Handle.Equals(runtimeServerSubscription))
                {
                    oldSubscription.RemoveItem(item);
                    break;
                }
            }

            // A new monitored item is created instead of moving the old one. Neither change
            // reaches the server until the caller calls ApplyChanges on both subscriptions.
            monitoredItem = CreateMonitoredItem(newSubscription, runtimeServerSubscription, runtimeServerSubscription.NodeId, runtimeServerSubscription.RequiredUaSubscriptionUpdateRate, runtimeServerSubscription.Deadband, runtimeServerSubscription.OnProcessValueChanged);
            newSubscription.AddItem(monitoredItem);

            // Current now equals Required, so the callers' comparisons stay false until the
            // required rate changes again.
            runtimeServerSubscription.CurrentUaSubscriptionUpdateRate = runtimeServerSubscription.RequiredUaSubscriptionUpdateRate;
        }

        /**
         * This method checks whether a UA subscription exists.
         * 
         * PARAMETERS
         *  -
         * 
         * RETURN
         *  TRUE, if the UA subscription already exists, FALSE otherwise.
         */
        private bool HasUaSubscription(int updateRate)
        {
            bool hasUaSubscription = false;
            // This compares the requested PublishingInterval, not the revised
            // CurrentPublishingInterval, so subscriptions are found by the rate they were asked
            // for. The first match wins.
            foreach (Subscription subscription in m_session.Subscriptions)
            {
                if (subscription.PublishingInterval == updateRate)
                {
                    hasUaSubscription = true;
                    break;
                }
            }
            return hasUaSubscription;
        }

        /**
         * This method creates a new UA subscription.
         * 
         * PARAMETERS
         *  updateRate - The update rate desired for the subscription.
         *  
         * RETURN
         *  The created subscription
         */
        private Opc.Ua.Client.Subscription CreateUaSubscription(int updateRate)
        {
            // This copies the session's default subscription settings, so only the publishing
            // interval and enabling differ.
            Opc.Ua.Client.Subscription newSubscription = new Opc.Ua.Client.Subscription(m_session.DefaultSubscription);
            newSubscription.PublishingInterval = updateRate;
            newSubscription.PublishingEnabled = true;
            // The subscription is added to the session before Create. On a ServiceResultException
            // it is removed again, so HasUaSubscription does not find a subscription that the
            // server never created.
            m_session.AddSubscription(newSubscription);
            try
            {
                newSubscription.Create();
            }
            catch (Opc.Ua.ServiceResultException)
            {
                m_session.RemoveSubscription(newSubscription);
                throw;
            }
            return newSubscription;
        }
        
        /**
         * This method revises the update rates for the monitored items passed.
         * 
         * PARAMETERS
         *  createdMonitoredItems - The monitored items to revise the update rate for.
         *  
         * RETURN
         *  -
         */
        private void ReviseUpdateRate(IEnumerable<Opc.Ua.Client.MonitoredItem> createdMonitoredItems)
        {
            // This runs after ApplyChanges, when Status.SamplingInterval holds the server-revised
            // interval. That value is rounded and snapped to a supported rate; for example,
            // revised 750 with rates [500, 1000] gives 1000. The cast needs each Handle to be the
            // RuntimeServerSubscription set in CreateMonitoredItem.
            foreach (Opc.Ua.Client.MonitoredItem monitoredItem in createdMonitoredItems)
            {
                // get the respective runtime server subscription
                RuntimeServerSubscription runtimeServerSubscription = (RuntimeServerSubscription)monitoredItem.Handle;

                // update the monitored item update rate
                runtimeServerSubscription.CurrentMonitoredItemUpdateRate = CalculateSubscriptionUpdateRate((int)(Math.Round(monitoredItem.Status.SamplingInterval)));
                Tracer.TraceInfo("Revised update rate for monitored item {0} with previous update rate {1} to {2}", monitoredItem.DisplayName, monitoredItem.SamplingInterval, runtimeServerSubscription.CurrentMonitoredItemUpdateRate);
            }
        }

        /**
         * This method creates a new monitored item with the given configurations
         * for update rate and deadband.
         *
         * PARAMETERS
         *  subscription - The Subscription that shall contain the monitored item
         *  nodeId - The node pointing to the value to monitor.
         *  updateRate - The required monitoring update rate.
         *  deadband - The deadband for notifications.
         *  notification - The function to invoke when a notification arrives.
         *
         * RETURN
         *  The created monitored item.
         */
        private Opc.Ua.Client.MonitoredItem CreateMonitoredItem(
            Opc.Ua.Client.Subscription subscription,
            RuntimeServerSubscription runtimeServerSubscription,
            NodeIdentifier nodeId,
            int updateRate,
            float deadband,
            MonitoredItemNotificationEventHandler notification)
        {
            // create the monitored item
            Opc.Ua.Client.MonitoredItem monitoredItem = new Opc.Ua.Client.MonitoredItem(subscription.DefaultItem);
            monitoredItem.StartNodeId = nodeId;
            monitoredItem.AttributeId = Attributes.Value;
            // The Handle links the monitored item back to its runtime subscription.
            // ReviseUpdateRate casts it, AdjustUaSubscription matches on it, and Connection reads
            // it after a reconnect.
            monitoredItem.Handle = runtimeServerSubscription;

            // set deadband filter, if the deadband setting is not 0, i.e. none.
            if (deadband != 0)
            {
                monitoredItem.Filter = CreateDeadbandFilter(deadband);
            }

            // bind the notification function to the monitored item.
            if (runtimeServerSubscription != null)
            {
                monitoredItem.Notification += notification;
            }

            // Reporting mode makes the server send notifications as soon as the item is created.
            monitoredItem.MonitoringMode = MonitoringMode.Reporting;
            monitoredItem.SamplingInterval = updateRate;

            // The client handle is stored so UnsubscribeFromProcessValueChanges can find this item
            // with FindItemByClientHandle. Connection copies it again after a reconnect.
            runtimeServerSubscription.ClientHandle = monitoredItem.ClientHandle;

            return monitoredItem;
        }

        private MonitoringFilter CreateDeadbandFilter(float deadband)
        {
            DataChangeFilter filter = new DataChangeFilter();
            // the deadband is given as a percentage.
            filter.DeadbandType = (uint)DeadbandType.Percent;
            // OPC UA relates a percent deadband to the variable's EURange. For example, 2.5 on a 0
            // to 200 range suppresses changes smaller than 5.
            filter.DeadbandValue = deadband;

            // monitor changes of values and qualities.
            filter.Trigger = DataChangeTrigger.StatusValue;
            return filter;
        }

        private Subscription GetUaSubscription(int updateRate)
        {
            Subscription result = null;
            // Returns null when no subscription matches. Callers that may create one check
            // HasUaSubscription first.
            foreach (Subscription subscription in m_session.Subscriptions)
            {
                if (subscription.PublishingInterval == updateRate)
                {
                    result = subscription;
                    break;
                }
            }
            return result;
        }

        #endregion
    }
}
