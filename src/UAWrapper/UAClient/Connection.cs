/*
 * Owns one OPC UA session to a single endpoint and shares it among connection users, which are
 * told through OnConnectionOpened and OnConnectionClosed when the session becomes usable or is
 * lost. Open creates the channel and session, registers the built-in browsing and data access
 * services as users, then notifies every registered user. Close notifies the users, unregisters
 * the services and closes the session. A bad keep-alive starts a SessionReconnectHandler; when it
 * completes, the possibly replaced session is adopted and users are notified again.
 * m_connectionUserSync guards the user list, and lock(this) guards the session and reconnect
 * handler.
 */
using System;
using System.Collections.Generic;
using UAWrapper.Utilities;
using Opc.Ua;
using Opc.Ua.Client;
using ServiceResult = Opc.Ua.ServiceResult;

namespace UAWrapper.UAClient
{
    internal class Connection : IConnectionProvider
    {
        private ApplicationConfiguration m_applicationConfiguration;
        
        private EndpointDescription m_endpointDescription;

        private IUserIdentity m_userIdentity;

        private Session m_session;
        
        /// <summary>
        /// Counts consecutive keep-alive callbacks with a bad status; a good status resets it to
        /// zero.
        /// </summary>
        private int m_disconnectCounter;

        private object m_connectionUserSync = new object();

        /// <summary>
        /// Users are notified in registration order; the built-in services are added in Open,
        /// others such as a ClientSession's namespace mapper through RegisterConnectionUser.
        /// </summary>
        private List<IConnectionUser> m_connectionUsers = new List<IConnectionUser>();

        private SessionReconnectHandler m_reconnectHandler;

        private AddressSpaceBrowsingService m_addressSpaceBrowsingService;

        private DataAccessService m_dataAccessService;

        internal Connection(ApplicationConfiguration applicationConfiguration, EndpointDescription endpointDescription, IUserIdentity userIdentity)
        {
            if ((applicationConfiguration == null) || (endpointDescription == null))
            {
                throw new ArgumentNullException();
            }

            m_applicationConfiguration = applicationConfiguration;
            m_endpointDescription = endpointDescription;
            m_userIdentity = userIdentity;

            m_addressSpaceBrowsingService = new AddressSpaceBrowsingService();
            m_dataAccessService = new DataAccessService();
        }

        internal void Open()
        {
            // A Connection can be opened only once; a second Open throws even after Close, since
            // m_session is not reset to null anywhere.
            if (m_session != null)
            {
                throw new ServiceException(Utilities.HResult.E_FAIL, 
                    String.Format("The connection to server {0} has already been opened.", 
                                  m_endpointDescription.EndpointUrl));
            }

            // Declared outside the try so both catch blocks can close a channel that was opened
            // before a later step failed.
            ITransportChannel channel = null;
            try
            {
                #region Create a session for accessing the address space of the server.
                EndpointConfiguration endpointConfiguration =
                    EndpointConfiguration.Create(m_applicationConfiguration);
                ConfiguredEndpoint configuredEndpoint = 
                    new ConfiguredEndpoint(null, m_endpointDescription, endpointConfiguration);

                channel = SessionChannel.Create(
                    m_applicationConfiguration,
                    m_endpointDescription,
                    endpointConfiguration,
                    m_applicationConfiguration.SecurityConfiguration.ApplicationCertificate.Find(true),
                    m_applicationConfiguration.CreateMessageContext()
                );
                
                channel.Open();
                #endregion
                
                #region Open the available services for clients.
                // The session does not exist yet, so these calls only record the services; they
                // receive the session in NotifyOpenedConnection below.
                RegisterConnectionUser(m_addressSpaceBrowsingService);
                RegisterConnectionUser(m_dataAccessService);
                #endregion
                
                #region Open the session on top of the created channel.
                m_session = new Session
                (
                    channel,
                    m_applicationConfiguration,
                    configuredEndpoint,
                    m_applicationConfiguration.SecurityConfiguration.ApplicationCertificate.Find(true)
                );

                // This handler drives loss detection and reconnection; see OnKeepAlive.
                m_session.KeepAlive += new KeepAliveEventHandler(OnKeepAlive);
                m_session.Open(m_applicationConfiguration.ApplicationName, m_userIdentity);
                #endregion

                NotifyOpenedConnection();

                Tracer.Trace0("Connected to server {0}", configuredEndpoint.EndpointUrl);
            }
            catch (ServiceResultException exception)
            {
                channel?.Close();
                // Stack exceptions become ServiceException with the UA status converted to a
                // service result; any other exception becomes E_FAIL.
                throw new ServiceException(ServiceResultConverter.UAStatusToServiceResult(exception.StatusCode), exception.Message);
            }
            catch (Exception exception)
            {
                channel?.Close();
                throw new ServiceException(HResult.E_FAIL, exception.Message);
            }
        }

        internal void Close()
        {
            try
            {
                // Users are notified while still in the list, so the two built-in services get
                // OnConnectionClosed here and again from UnregisterConnectionUser.
                NotifyClosedConnection();

                UnregisterConnectionUser(m_addressSpaceBrowsingService);
                UnregisterConnectionUser(m_dataAccessService);

                lock (this)
                {
                    // Disposing stops the retry timer, and a completion the handler still raises
                    // is dropped by OnReconnectComplete because m_reconnectHandler no longer
                    // refers to it.
                    if (m_reconnectHandler != null)
                    {
                        m_reconnectHandler.Dispose();
                        m_reconnectHandler = null;
                    }

                    m_session.Close();

                    Tracer.Trace0("Disconnected from server {0}", m_endpointDescription.EndpointUrl);
                }
            }
            catch (ServiceResultException exception)
            {
                throw new ServiceException(ServiceResultConverter.UAStatusToServiceResult(exception.StatusCode), exception.Message);
            }
            catch (Exception exception)
            {
                throw new ServiceException(HResult.E_FAIL, exception.Message);
            }
        }

        internal IAddressSpaceBrowsing AddressSpaceBrowsingService
        {
            get
            {
                return m_addressSpaceBrowsingService;
            }
        }

        internal IDataAccess DataAccessService
        {
            get
            {
                return m_dataAccessService;
            }
        }

        internal NamespaceTable ServerNamespaceTable
        {
            get
            {
                // Null until Open has created the session.
                return m_session?.NamespaceUris;
            }
        }
        
        #region IConnectionProvider Members

        /// <summary>
        /// A user that registers while the session is connected is told at once, so it does not
        /// miss an open event that happened before it registered.
        /// </summary>
        public void RegisterConnectionUser(IConnectionUser connectionUser)
        {
            lock (m_connectionUserSync)
            {
                m_connectionUsers.Add(connectionUser);

                if (m_session != null && m_session.Connected)
                {
                    connectionUser.OnConnectionOpened(m_session);
                }
            }
        }

        public void UnregisterConnectionUser(IConnectionUser connectionUser)
        {
            lock (m_connectionUserSync)
            {
                // OnConnectionClosed is called whether or not a session is connected; removing a
                // user that is not in the list does nothing.
                connectionUser.OnConnectionClosed();

                m_connectionUsers.Remove(connectionUser);
            }
        }

        #endregion

        #region Event Handlers

        private void OnKeepAlive(Session session, KeepAliveEventArgs e)
        {
            // Events from a session other than the current one, such as one replaced by a
            // reconnect, are ignored.
            if (!Object.ReferenceEquals(session, m_session))
            {
                Tracer.TraceInfo("Received keep-alive for a discarded session with server {0}", m_endpointDescription.EndpointUrl);
                return;
            }

            // Example: bad, good, bad leaves the counter at 1 and nothing happens; bad, bad raises
            // it to 2 and starts a reconnect unless a handler is already running. A null status
            // counts as good.
            if (e.Status != null && ServiceResult.IsBad(e.Status))
            {
                lock (this)
                {
                    m_disconnectCounter++;

                    if (m_reconnectHandler == null && m_disconnectCounter >= 2)
                    {
                        Tracer.Trace0("Connection loss detected for server {0}, {1}", m_endpointDescription.EndpointUrl, e.Status.LocalizedText.Text);

                        // Users drop the session before reconnecting, so a NamespaceMapper fails
                        // every id mapping until the next open notification.
                        NotifyClosedConnection();
                        
                        Tracer.Trace0("Start reconnecting to server {0}", m_endpointDescription.EndpointUrl);

                        try
                        {
                            m_reconnectHandler = new SessionReconnectHandler();
                            // The handler retries every 3000 ms and calls OnReconnectComplete once
                            // an attempt succeeds.
                            m_reconnectHandler.Start(m_session, 3000, OnReconnectComplete);
                        }
                        catch(Exception exception)
                        {
                            Tracer.TraceError("Could not start the re-connection handler for server {0}: {1}", m_endpointDescription.EndpointUrl, exception.Message);
                        }
                    }
                }
            }
            else
            {
                // Reset last known state.
                m_disconnectCounter = 0;
            }
        }

        private void OnReconnectComplete(object sender, EventArgs e)
        {
            lock (this)
            {
                // Completions from a handler that was disposed or replaced, for example by Close,
                // are dropped.
                if (!Object.ReferenceEquals(sender, m_reconnectHandler))
                {
                    Tracer.TraceInfo("Received an OnReconnectComplete event for a discarded reconnect handler for server {0}", m_endpointDescription.EndpointUrl);
                    return;
                }

                // The handler may have recreated the session, so the connection switches to
                // whatever session the handler now holds.
                m_session = m_reconnectHandler.Session;
                m_reconnectHandler.Dispose();
                m_reconnectHandler = null;
            }

            try
            {
                // Update the client handles of data monitored items.
                foreach (Subscription subscription in m_session.Subscriptions)
                {
                    // For each monitored item whose Handle is a RuntimeServerSubscription, that
                    // object's ClientHandle is set to the item's current client handle; items with
                    // another handle type fail the cast and are skipped.
                    foreach (MonitoredItem monitoredItem in subscription.MonitoredItems)
                    {
                        try
                        {
                            RuntimeServerSubscription runtimeServerSubscription = 
                                (RuntimeServerSubscription) monitoredItem.Handle;
                            runtimeServerSubscription.ClientHandle = monitoredItem.ClientHandle;
                        }
                        catch(InvalidCastException)
                        {
                            // Type of handle is wrong
                            continue;
                        }   
                    }
                }

                // Users receive the current session object, so a NamespaceMapper rebuilds its
                // index mapping from that session's namespace table.
                NotifyOpenedConnection();

                Tracer.Trace0("Re-established connection with server {0}.", m_endpointDescription.EndpointUrl);
            }
            catch (Exception exception)
            {
                // Failures are traced, not thrown, because this runs from the reconnect handler's
                // timer callback.
                Tracer.TraceError("An error occurred while re-establishing the session with server {0}: {1}", m_endpointDescription.EndpointUrl, exception.Message);
            }
        }

        private void NotifyOpenedConnection()
        {
            lock(m_connectionUserSync)
            {
                foreach (IConnectionUser connectionUser in m_connectionUsers)
                {
                    connectionUser.OnConnectionOpened(m_session);
                }
            }
        }

        /// <summary>
        /// Called by OnKeepAlive while lock(this) is held, so the lock order there is lock(this)
        /// first, then m_connectionUserSync.
        /// </summary>
        private void NotifyClosedConnection()
        {
            lock(m_connectionUserSync)
            {
                foreach (IConnectionUser connectionUser in m_connectionUsers)
                {
                    connectionUser.OnConnectionClosed();
                }
            }
        }
        #endregion
    }
}
