using System.Collections.Generic;
using UAWrapper.Utilities;

namespace UAWrapper
{
    /// <summary>
    /// This class defines the functionality to access the process values from the targeted process
    /// plant information server.
    /// </summary>
    internal interface IDataAccess : UAWrapper.UAClient.IClientService
    {
        #region synchronous read / write
        /// <summary>
        /// Collects the current process values for the requested Items.
        /// </summary>
        /// <param name="elementIdentifiers">The element identifiers for which the process values should be read.</param>
        /// <returns>A read result. This result also contains detail information, if there are problems
        /// to read a requested Item.</returns>
        ReadProcessValuesResult ReadProcessValues(List<IUniqueElementIdentifier> elementIdentifiers);

        /// <summary>
        /// Writes values to the process.
        /// </summary>
        /// <param name="elementIdentifiers">The element identifiers for which the process values should be changed.</param>
        /// <param name="values">The values to write. The index of the values must be the same as the index
        /// of the elementIdentifiers.</param>
        /// <returns>A list of service results that details the results.</returns>
        ServiceResults WriteProcessValues(List<IUniqueElementIdentifier> elementIdentifiers, List<object> values);
        #endregion

        #region asynchronous read process value changes

        /// <summary>
        /// Returns a update rate that can be used as update rate for a Subscribe call.
        /// </summary>
        /// <param name="requestedUpdateRate">Requested update rate in milliseconds.</param>
        /// <returns>Supported update rate nearest to the requested update rate in milliseconds.</returns>
        int CalculateSubscriptionUpdateRate(int requestedUpdateRate);

        /// <summary>
        /// Adds the items that should be monitored for process value changes. The 
        /// arrays must all be provided in the same sequence and have the same length.
        /// </summary>
        /// <param name="elementIdentifiers">The element identifiers for the items that should be monitored.</param>
        /// <param name="updateRates">The desired update rates for the requested items in milliseconds. 
        /// The provided rates may be changed, and need to be verified from the return value.</param>
        /// <param name="deadbands">The desired deadband for the requested items.</param>
        /// <param name="runtimeServerNotifications">The specific notification handlers that are called back when value changes are detected. If this is
        /// null, the class default notification is collected with the other notifications with ReadChangedProcessValues.</param>
        /// <returns>The items that were successfully subscribed to.</returns>
        SubscriptionResults SubscribeToProcessValueChanges(List<IUniqueElementIdentifier> elementIdentifiers, List<int> updateRates, List<float> deadbands, List<IDataAccessNotification> runtimeServerNotifications);
        
        /// <summary>
        /// Removes the items from value changed monitoring.
        /// </summary>
        /// <param name="subscriptionItemIds">Item identifiers to remove from value change monitoring.</param>
        /// <returns>Results of the unsubscription.</returns>
        ServiceResults UnsubscribeFromProcessValueChanges(List<AbstractSubscriptionItemId> subscriptionItemIds);

        /// <summary>
        /// Once items are subscribed, the value change callbacks can be waited for. 
        /// Data change callbacks need to be collected with ReadChangedProcessValues.
        /// </summary>
        /// <param name="subscriptionItemIds">The items that should be monitored for value changes.</param>
        void BeginReadChangedProcessValues(List<AbstractSubscriptionItemId> subscriptionItemIds);

        /// <summary>
        /// Use this function to collect data change notifications. If items do not have a 
        /// specific notification sink, use this function to wait for all data changes of items. Each item that
        /// was collect by ReadChangedProcessValues will not be available in the next ReadChangedProcessValues() anymore,
        /// until it is changed again.
        /// </summary>
        /// <returns>Value change notifications received from the server.</returns>
        ReadProcessValuesResult ReadChangedProcessValues();

        /// <summary>
        /// Interrupt BeginReadChangedProcessValues. Subsequent calls to ReadChangedProcessValues can deliver
        /// value changes.
        /// </summary>
        void EndReadChangedProcessValues();
        #endregion
    }

    /// <summary>
    /// Interface for value change notification callbacks.
    /// </summary>
    internal interface IDataAccessNotification
    {
        /// <summary>
        /// The callback carries no value, item or status, so a handler only learns that a change
        /// occurred. The changed value itself has to be obtained through another call. Handlers are
        /// passed per item to SubscribeToProcessValueChanges. Items subscribed without a handler
        /// have their changes collected by ReadChangedProcessValues instead.
        /// </summary>
        void OnProcessValueChanged();
    }
}
