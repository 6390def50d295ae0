/*
 * Translates element identifiers from the client's namespace into the server's namespace and
 * forwards data access calls to a wrapped IDataAccess target. Read, write and subscribe each build
 * a new list of server-side ids through the NamespaceMapper, in input order, and pass it on with
 * the other arguments untouched. Calls without element identifiers go straight to the target. An
 * element that is not a NodeIdentifier surfaces as a ServiceException with E_FAIL.
 */
using System;
using System.Collections.Generic;
using Opc.Ua.Com;

namespace UAWrapper.UAClient
{
    // This class implements a proxy for the IDataAccess interface that maps the element identifiers
    // to the namespace of the server before passing the calls to the target.
    internal class DataAccessNamespaceProxy : IDataAccess, IClientService
    {
        #region Construction
        // Construction
        internal DataAccessNamespaceProxy(IDataAccess target, NamespaceMapper namespaceMapper)
        {
            // Both references are stored as given and used on every mapped call; neither is
            // checked for null here.
            this.m_target = target;
            this.m_mapper = namespaceMapper;
        }
        #endregion

        #region IDataAccess Members
        public ReadProcessValuesResult ReadProcessValues(List<IUniqueElementIdentifier> elementIdentifiers)
        {
            try
            {
                List<IUniqueElementIdentifier> serverElementIdentifiers = new List<IUniqueElementIdentifier>();
                // The foreach loop variable type casts each element to NodeIdentifier, so any
                // other implementation throws InvalidCastException, which is caught below.
                foreach (NodeIdentifier nodeId in elementIdentifiers)
                {
                    NodeIdentifier serverNodeId = this.m_mapper.MapToServerId(nodeId);
                    // Adding in input order keeps index i of the mapped list matching index i of
                    // the caller's list.
                    serverElementIdentifiers.Add(serverNodeId);
                }

                return this.m_target.ReadProcessValues(serverElementIdentifiers);
            }
            catch (InvalidCastException ex)
            {
                // The try block also spans the target call, so an InvalidCastException thrown by
                // the target is reported with this same message.
                throw new ServiceException(E_FAIL, "Unexpected element identifier type: " + ex.Message);
            }
        }

        public ServiceResults WriteProcessValues(List<IUniqueElementIdentifier> elementIdentifiers, List<object> values)
        {
            try
            {
                List<IUniqueElementIdentifier> serverElementIdentifiers = new List<IUniqueElementIdentifier>();
                foreach (NodeIdentifier nodeId in elementIdentifiers)
                {
                    NodeIdentifier serverNodeId = this.m_mapper.MapToServerId(nodeId);
                    serverElementIdentifiers.Add(serverNodeId);
                }

                // The values list is passed unchanged and stays aligned because mapping keeps
                // count and order; for example, ids [a, b] with values [1, 2] become [a', b'] with
                // [1, 2].
                return this.m_target.WriteProcessValues(serverElementIdentifiers, values);
            }
            catch (InvalidCastException ex)
            {
                throw new ServiceException(E_FAIL, "Unexpected element identifier type: " + ex.Message);
            }
        }

        public int CalculateSubscriptionUpdateRate(int requestedUpdateRate)
        {
            // Update rates involve no node ids, so the request goes to the target unmapped.
            return this.m_target.CalculateSubscriptionUpdateRate(requestedUpdateRate);
        }

        public SubscriptionResults SubscribeToProcessValueChanges(List<IUniqueElementIdentifier> elementIdentifiers, List<int> updateRates, List<float> deadbands, List<IDataAccessNotification> runtimeServerNotifications)
        {
            try
            {
                List<IUniqueElementIdentifier> serverElementIdentifiers = new List<IUniqueElementIdentifier>();
                foreach (NodeIdentifier nodeId in elementIdentifiers)
                {
                    NodeIdentifier serverNodeId = this.m_mapper.MapToServerId(nodeId);
                    serverElementIdentifiers.Add(serverNodeId);
                }

                // Update rates, deadbands and notification sinks match identifiers by position,
                // which the one-to-one mapping preserves.
                return this.m_target.SubscribeToProcessValueChanges(serverElementIdentifiers, updateRates, deadbands, runtimeServerNotifications);
            }
            catch (InvalidCastException ex)
            {
                throw new ServiceException(E_FAIL, "Unexpected element identifier type: " + ex.Message);
            }
        }

        public ServiceResults UnsubscribeFromProcessValueChanges(List<AbstractSubscriptionItemId> subscriptionItemIds)
        {
            // Subscription item ids are forwarded as received; only element identifiers pass
            // through the mapper.
            return this.m_target.UnsubscribeFromProcessValueChanges(subscriptionItemIds);
        }

        public void BeginReadChangedProcessValues(List<AbstractSubscriptionItemId> subscriptionItemIds)
        {
            // The proxy keeps no state across Begin, Read and End, so any rules on pairing these
            // calls are the target's.
            this.m_target.BeginReadChangedProcessValues(subscriptionItemIds);
        }

        public ReadProcessValuesResult ReadChangedProcessValues()
        {
            return this.m_target.ReadChangedProcessValues();
        }

        public void EndReadChangedProcessValues()
        {
            this.m_target.EndReadChangedProcessValues();
        }
        #endregion

        #region Private properties
        // Unspecified failure
        private const int E_FAIL = unchecked((int)0x80004005);

        // The target object.
        private IDataAccess m_target; 

        // The manager that handles namespace mapping.
        private NamespaceMapper m_mapper;
        #endregion
    }
}
