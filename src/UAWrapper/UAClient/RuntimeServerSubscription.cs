using System.Collections.Generic;
using System;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Com;
using System.Threading;

namespace UAWrapper.UAClient
{
    // This class implements state and functionality for a runtime server subscription.
    // A server subscription consists of
    // - one or more runtime server subscriptions that share the same node id and dead-band
    // - a backing UA subscription
    // - a UA monitored item that references a variable on the UA server
    // The update rate from the monitored item is the minimum of the update rates
    // of the runtime server subscriptions.
    internal class RuntimeServerSubscription
    {
        // Construction
        internal RuntimeServerSubscription(RuntimeServerSubscriptionId id)
        {
            this.m_id = id;
        }

        #region Public internal methods
        // Adds a runtime server subscription to this server subscription.
        internal RuntimeServerSubscriptionItemId AddItem(IDataAccessNotification notification, int updateRate)
        {
            // The key combines this subscription's id, the client's notification interface and the
            // rate, so one client at two different rates becomes two separate items.
            RuntimeServerSubscriptionItemId subscriptionItemId = new RuntimeServerSubscriptionItemId(m_id, notification, updateRate);
            lock (this.m_subscriptionItemsLock)
            {
                // Is the same client subscribed twice?
                if (m_items.ContainsKey(subscriptionItemId))
                {
                    // The returned instance equals the stored key, so RemoveItem accepts it. No
                    // second entry is made and the rate stays as it was, so one RemoveItem undoes
                    // both adds and a second RemoveItem throws.
                    return subscriptionItemId;
                }
                // Update the highest update rate required by the runtime server subscriptions
                if (updateRate < m_requiredUaSubscriptionUpdateRate || m_requiredUaSubscriptionUpdateRate == INVALID_UPDATERATE)
                {
                    // Keeps the smallest requested value. INVALID_UPDATERATE needs its own test
                    // because -1 is below every real rate. Example: adds at 1000 then 250 give
                    // 250, and a later 500 leaves 250.
                    m_requiredUaSubscriptionUpdateRate = updateRate;
                }
                // Add the runtime server subscription to the collection
                m_items.Add(subscriptionItemId, subscriptionItemId);
            }
            return subscriptionItemId;
        }

        // Removes a runtime server subscription from this server subscription.
        internal void RemoveItem(RuntimeServerSubscriptionItemId itemId)
        {
            lock (this.m_subscriptionItemsLock)
            {
                if (!m_items.ContainsKey(itemId)) 
                {
                    throw new InvalidOperationException(string.Format("Cannot remove the item \"{0}\" from the subscription.", itemId.ToString()));
                }
                // The required rate only has to be recomputed when the removed item held the
                // minimum, since removing any other item cannot change it.
                m_items.Remove(itemId);
                // Did we remove the runtime server subscription that required the current update rate?
                if (itemId.UpdateRate == this.m_requiredUaSubscriptionUpdateRate)
                {
                    // Find the runtime server subscription that has the highest update rate now
                    if (this.ItemCount > 0)
                    {
                        // Seeded with int.MaxValue so the first remaining rate replaces it.
                        // Example: with items at 100, 250 and 100, removing one 100 rescans and
                        // finds 100 again.
                        this.m_requiredUaSubscriptionUpdateRate = int.MaxValue;
                        foreach (RuntimeServerSubscriptionItemId runtimeSubscription in m_items.Keys)
                        {
                            int runtimeUpdateRate = runtimeSubscription.UpdateRate;
                            if (runtimeUpdateRate < this.m_requiredUaSubscriptionUpdateRate)
                            {
                                this.m_requiredUaSubscriptionUpdateRate = runtimeUpdateRate;
                            }
                        }
                    }
                    else
                    {
                        // With no items left the rate goes back to INVALID_UPDATERATE, so the next
                        // AddItem takes its rate unconditionally.
                        this.m_requiredUaSubscriptionUpdateRate = INVALID_UPDATERATE;
                    }
                }
            }
        }

        // Locks the process value.
        // A reader lock is used so multiple readers can access the data at the same time.
        internal void BeginReadProcessValue()
        {
            // ReadProcessValue takes no lock by itself. Callers must bracket it with
            // BeginReadProcessValue and EndReadProcessValue on the same thread, which keeps value,
            // quality and timestamp from one update. This blocks while a writer holds the lock.
            this.m_processValueLock.AcquireReaderLock(Timeout.Infinite);
        }

        // Reads the process value.
        internal void ReadProcessValue(out object value, out short quality, out DateTime timestamp)
        {
            value = this.m_value;
            quality = this.m_quality;
            timestamp = this.m_timestamp;
        }

        // Unlocks the process value.
        internal void EndReadProcessValue()
        {
            this.m_processValueLock.ReleaseReaderLock();
        }
        #endregion

        #region Internal properties
        // Id
        internal RuntimeServerSubscriptionId Id
        {
            get { return this.m_id; }
        }

        // Client handle
        internal uint ClientHandle
        {
            get { return this.m_clientHandle; }
            set { this.m_clientHandle = value; }
        }

        // Node id
        internal NodeIdentifier NodeId
        {
            get { return this.m_id.NodeId; }
        }

        // Deadband
        internal float Deadband
        {
            get { return this.m_id.Deadband; }
        }

        // Gets the number of items that are in the collection.
        internal int ItemCount
        {
            get
            {
                int count;
                lock (this.m_subscriptionItemsLock)
                {
                    count = this.m_items.Count;
                }
                return count;
            }
        }

        // Current update rate of the backing UA subscription.
        internal int CurrentUaSubscriptionUpdateRate
        {
            get { return this.m_currentUaSubscriptionUpdateRate; }
            set { this.m_currentUaSubscriptionUpdateRate = value; }
        }

        // The update rate that the runtime server subscriptions require from the UA subscription.
        internal int RequiredUaSubscriptionUpdateRate
        {
            get { return this.m_requiredUaSubscriptionUpdateRate; }
        }

        // Update rate of the monitored item.
        internal int CurrentMonitoredItemUpdateRate
        {
            get { return this.m_monitoredItemUpdateRate; }
            set { this.m_monitoredItemUpdateRate = value; }
        }
        #endregion

        #region Internal handling of events
        // Handles the event that the connection to the UA server was closed.
        internal void OnConnectionClosed()
        {
            // Update the process value
            this.m_processValueLock.AcquireWriterLock(Timeout.Infinite);
            // Value, quality and timestamp are replaced together under the writer lock, so readers
            // never see a mix of old and new.
            this.m_value = null;
            this.m_quality = QUALITY_OUT_OF_SERVICE;
            this.m_timestamp = DateTime.UtcNow;
            this.m_processValueLock.ReleaseWriterLock();
            // Called after the writer lock is released, so notified clients can take the reader
            // lock at once.
            NotifyRuntimeServer();
        }

        // Handles a change event for a process value.
        internal void OnProcessValueChanged(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e)
        {
            try
            {
                this.m_processValueLock.AcquireWriterLock(Timeout.Infinite);
                // If a step below throws, fields assigned before it keep their new values and the
                // later ones keep their previous values, and the exception is swallowed.
                MonitoredItemNotification notification = (MonitoredItemNotification)e.NotificationValue;

                this.m_value = DataTypeConverter.ConvertToRuntime(notification.Value.Value);
                this.m_quality = ComUtils.GetQualityCode(notification.Value.StatusCode);
                // The source timestamp is passed on, not the time the notification arrived.
                this.m_timestamp = notification.Value.SourceTimestamp;
            }
            catch (Exception)
            {
                // In case the quality code conversion fails unexpectedly, we still should notify the runtime server
                // so it notices that something happened.
            }
            finally
            {
                this.m_processValueLock.ReleaseWriterLock();
            }

            // Runs even when the update above failed, and outside the writer lock.
            NotifyRuntimeServer();
        }
        #endregion

        #region Private methods
        // Notifies the runtime server about a change in the process value for this subscription.
        private void NotifyRuntimeServer()
        {
            // Callbacks run while the items lock is held, so AddItem and RemoveItem from other
            // threads wait until all callbacks return. A callback must not add or remove items of
            // this subscription, because changing the dictionary during the enumeration throws.
            lock (this.m_subscriptionItemsLock)
            {
                // For each runtime subscription (for the same node id - active link)
                // which requests changes, we provide one notification to the runtime server.
                foreach (RuntimeServerSubscriptionItemId subscriptionItemId in m_items.Keys)
                {
                    // One call per item, so a client subscribed at two rates is notified twice.
                    subscriptionItemId.Notification.OnProcessValueChanged();
                }
            }
        }
        #endregion

        #region Private fields
        /// <summary>
        /// Marks "no rate yet" for the required rate, the current subscription rate and the
        /// monitored item rate.
        /// </summary>
        private const int INVALID_UPDATERATE = -1;
        private const short QUALITY_OUT_OF_SERVICE = 28;
        private const short QUALITY_WAITING_FOR_INITIAL_DATA = 32;

        private RuntimeServerSubscriptionId m_id;  // Id that identifies a server subscription
        private object m_value; // Value to pass to the runtime server
        private uint m_clientHandle; // The client handle of the UA monitored item
        private int m_currentUaSubscriptionUpdateRate = INVALID_UPDATERATE;
        private int m_requiredUaSubscriptionUpdateRate = INVALID_UPDATERATE; // Highest update rate of the runtime server subscriptions
        private int m_monitoredItemUpdateRate = INVALID_UPDATERATE;
        /// <summary>
        /// Keys map to themselves, so the dictionary serves as a set with lookup by equality.
        /// </summary>
        private Dictionary<RuntimeServerSubscriptionItemId, RuntimeServerSubscriptionItemId> m_items =
            new Dictionary<RuntimeServerSubscriptionItemId, RuntimeServerSubscriptionItemId>();

        // The lock must be taken before accessing the collection or any of the properties that are derived from it,
        // because multiple clients can access the same server subscription
        private object m_subscriptionItemsLock = new object();

        // The process values are updated on a different thread than they are read, so a lock is needed.
        private ReaderWriterLock m_processValueLock = new ReaderWriterLock(); 
        /// <summary>
        /// Quality stays at this value and the timestamp at DateTime.MinValue until the first
        /// change notification or connection close.
        /// </summary>
        private short m_quality = QUALITY_WAITING_FOR_INITIAL_DATA; 
        private DateTime m_timestamp = DateTime.MinValue;
        #endregion
    }


    // This class is used as the index in the collection of runtime server subscriptions.
    // The class is immutable.
    internal class RuntimeServerSubscriptionId
    {
        // Construction
        internal RuntimeServerSubscriptionId(NodeIdentifier nodeId, float deadband)
        {
            this.m_nodeId = nodeId;
            this.m_deadband = deadband;
        }


        #region Internal properties
        // Node id
        internal NodeIdentifier NodeId
        {
            get { return this.m_nodeId; }
        }

        // Deadband
        internal float Deadband
        {
            get { return this.m_deadband; }
        }
        #endregion

        #region public methods
        public override bool Equals(object obj)
        {
            if (!(obj is RuntimeServerSubscriptionId))
            {
                return false;
            }

            RuntimeServerSubscriptionId id = (RuntimeServerSubscriptionId)obj;
            // float.Equals treats two NaN deadbands as equal, unlike ==. The same node with a
            // different deadband is a different server subscription.
            bool ret = (this.m_deadband.Equals(id.m_deadband)) && (this.m_nodeId.Equals(id.m_nodeId));
            return ret;
        }

        public override int GetHashCode()
        {
            // Equal ids have equal fields and therefore equal sums, which is what the dictionary
            // needs. nodeId must not be null here or in Equals.
            return this.m_nodeId.GetHashCode() + this.m_deadband.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("Server node id: {0}, deadband: {1}",
                this.m_nodeId.ToString(),
                this.m_deadband.ToString());
        }
        #endregion

        #region Private fields
        // To allow all properties to be read out of the collection we need to save them in a structure
        private NodeIdentifier m_nodeId;
        private float m_deadband;
        #endregion
    }


    // This class is used as the index in the collection of runtime server subscription items (for a specific client).
    // The runtime server subscription id, the notification interface and the update rate must all be unique.
    // The class is immutable.
    internal class RuntimeServerSubscriptionItemId : AbstractSubscriptionItemId
    {
        #region Construction
        // Construction
        internal RuntimeServerSubscriptionItemId(RuntimeServerSubscriptionId subscriptionId, IDataAccessNotification notification, int updateRate)
        {
            this.m_subscriptionId = subscriptionId;
            this.m_notification = notification;
            this.m_updateRate = updateRate;
        }
        #endregion

        #region Internal properties
        // The id of the runtime server subscription
        internal RuntimeServerSubscriptionId SubscriptionId
        {
            get { return this.m_subscriptionId; }
        }

        // The notification interface that handles change events.
        internal IDataAccessNotification Notification
        {
            get { return this.m_notification; }
        }

        // The updatrate requested from the Runtime Server
        internal int UpdateRate
        {
            get { return this.m_updateRate; }
        }
        #endregion

        #region public methods
        public override bool Equals(object obj)
        {
            if (!(obj is RuntimeServerSubscriptionItemId))
            {
                return false;
            }

            RuntimeServerSubscriptionItemId id = (RuntimeServerSubscriptionItemId)obj;
            // All three parts must match, and the notification is compared with its own Equals.
            // notification must not be null here or in GetHashCode.
            bool ret = (this.m_subscriptionId.Equals(id.m_subscriptionId))
                && (this.m_notification.Equals(id.m_notification))
                && (this.m_updateRate == id.m_updateRate);
            return ret;
        }

        public override int GetHashCode()
        {
            int result = this.m_subscriptionId.GetHashCode() + this.m_notification.GetHashCode() + this.m_updateRate.GetHashCode();
            return result;
        }

        public override string ToString()
        {
            // The notification is left out, so items of different clients can print the same text.
            return string.Format("{0}, update rate: {1}",
                this.m_subscriptionId.ToString(),
                this.m_updateRate.ToString());
        }
        #endregion

        #region Private fields
        // To allow all properties to be read out of the collection we need to save them in a structure
        private RuntimeServerSubscriptionId m_subscriptionId;
        private IDataAccessNotification m_notification;
        private int m_updateRate;
        #endregion
    }
}
