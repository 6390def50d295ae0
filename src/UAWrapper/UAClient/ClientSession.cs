/*
 * Builds one client's view of a shared server connection. It wraps the connection's browsing and
 * data access services in proxies that translate node identifiers through a NamespaceMapper, and
 * hands those proxies out by interface type. The mapper is registered with the connection provider
 * at construction, so it receives open and close notifications. OnSessionClosing must be called
 * when the session ends, to unregister the mapper.
 */
using System;
using System.Collections.Generic;
namespace UAWrapper.UAClient
{
    internal class ClientSession : IClientSession
    {
        private IConnectionProvider m_connectionProvider;
        
        private NamespaceMapper m_namespaceMapper;

        private AddressSpaceBrowsingNamespaceProxy m_addressSpaceBrowsingNamespaceProxy;
        
        private DataAccessNamespaceProxy m_dataAccessNamespaceProxy;

        private DataAccessSessionProxy m_dataAccessSessionProxy;

        /// <summary>
        /// Keys are the service interfaces this session can hand out; the bool values are never
        /// read, so only key presence matters.
        /// </summary>
        private Dictionary<Type, bool> m_supportedInterfaces 
            = new Dictionary<Type, bool>();

        internal ClientSession
        (
            IConnectionProvider connectionProvider, 
            Opc.Ua.NamespaceTable runtimeClientNamespaceTable,
            IAddressSpaceBrowsing addressSpaceBrowsingService,
            IDataAccess dataAccessService
        )
        {
            if ((connectionProvider == null) || (runtimeClientNamespaceTable == null) 
                || (addressSpaceBrowsingService == null) || (dataAccessService == null))
            {
                throw new ArgumentNullException();
            }

            m_connectionProvider = connectionProvider;

            // Both interfaces are listed here so that ProvidesService agrees with the branches in
            // RequestService.
            m_supportedInterfaces.Add(typeof(IAddressSpaceBrowsing), true);
            m_supportedInterfaces.Add(typeof(IDataAccess), true);

            m_namespaceMapper = new NamespaceMapper(runtimeClientNamespaceTable);
            // If the connection is already up, registering calls the mapper's OnConnectionOpened
            // at once, so id mapping works as soon as the constructor returns.
            connectionProvider.RegisterConnectionUser(m_namespaceMapper);

            m_addressSpaceBrowsingNamespaceProxy 
                = new AddressSpaceBrowsingNamespaceProxy(addressSpaceBrowsingService, m_namespaceMapper);

            m_dataAccessSessionProxy = new DataAccessSessionProxy(dataAccessService);
            // Data access goes through a session-level proxy, which OnSessionClosing notifies; the
            // namespace proxy sits on top of it.
            m_dataAccessNamespaceProxy = new DataAccessNamespaceProxy(m_dataAccessSessionProxy, m_namespaceMapper);
        }

        internal void OnSessionClosing()
        {
            m_dataAccessSessionProxy.OnSessionClosing();
            // Unregistering calls the mapper's OnConnectionClosed, after which any id mapping
            // through this session throws.
            m_connectionProvider.UnregisterConnectionUser(m_namespaceMapper);
        }
        
        #region IClientSession Members

        /// <summary>
        /// A null type makes Dictionary.ContainsKey throw ArgumentNullException.
        /// </summary>
        public bool ProvidesService(Type requestedService)
        {
            bool providesService = false;

            if (m_supportedInterfaces.ContainsKey(requestedService))
            {
                providesService = true;
            }

            return providesService;
        }

        /// <summary>
        /// An unsupported type throws NotSupportedException rather than returning null, so callers
        /// can test with ProvidesService first.
        /// </summary>
        public IClientService RequestService(Type requestedService)
        {
            IClientService clientService = null;
            
            if (requestedService.Equals(typeof(IAddressSpaceBrowsing)))
            {
                clientService = m_addressSpaceBrowsingNamespaceProxy;
            }
            else if (requestedService.Equals(typeof(IDataAccess)))
            {
                clientService = m_dataAccessNamespaceProxy;
            }
            else
            {
                throw new NotSupportedException(
                    String.Format("The requested service \"{0}\" is not supported by this client.", requestedService.Name));
            }
            
            return clientService;
        }

        #endregion      
    }
}
