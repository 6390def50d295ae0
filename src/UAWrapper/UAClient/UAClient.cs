/*
 * Opens and closes client sessions from a connection configuration string. All sessions whose
 * endpoint and user identity are equal share one Connection. Connections are keyed by
 * ConnectionId, and each session is mapped to the key of the connection it uses. A connection is
 * closed and removed once no session refers to its key. Both public methods lock the instance, so
 * opens and closes run one at a time.
 */
using System;
using System.Collections.Generic;
using UAWrapper.Utilities;
using Opc.Ua;

namespace UAWrapper.UAClient
{
    internal class UAClient : IClient
    {
        /// <summary>
        /// Dictionary key for a connection: the endpoint's URL, security mode, security policy,
        /// server description and server certificate, plus the user identity.
        /// </summary>
        private class ConnectionId
        {
            private EndpointDescription m_endpointDescription;

            private EquatableUserIdentity m_userIdentity;

            /// <summary>
            /// Equals and GetHashCode delegate to this comparer, so a key behaves the same whether
            /// compared directly or by the dictionary's comparer.
            /// </summary>
            private EqualityComparer m_equalityComparer = new EqualityComparer();

            internal ConnectionId(EndpointDescription endpointDescription, EquatableUserIdentity userIdentity)
            {
                m_endpointDescription = endpointDescription;
                m_userIdentity = userIdentity;
            }

            internal EndpointDescription EndpointDescription
            {
                get {return m_endpointDescription; }
            }

            internal EquatableUserIdentity UserIdentity
            {
                get {return m_userIdentity; }
            }

            
            public override bool Equals(Object obj)
            {
                if (!(obj is ConnectionId))
                {   
                    return false;
                }
                
                return m_equalityComparer.Equals(this, (ConnectionId) obj);
            }
            
            public override int GetHashCode()
            {   
                return m_equalityComparer.GetHashCode(this);
            }

            public class EqualityComparer : IEqualityComparer<ConnectionId>
            {
                public bool Equals(ConnectionId x, ConnectionId y)
                {   
                    bool isEndpointEqual = false;

                    if (x.EndpointDescription.EndpointUrl.Equals(y.EndpointDescription.EndpointUrl)
                        && x.EndpointDescription.SecurityMode.Equals(y.EndpointDescription.SecurityMode)
                        && x.EndpointDescription.SecurityPolicyUri.Equals(y.EndpointDescription.SecurityPolicyUri)
                        && x.EndpointDescription.Server.Equals(y.EndpointDescription.Server)
                        && x.EndpointDescription.ServerCertificate.Equals(y.EndpointDescription.ServerCertificate))
                    {
                        isEndpointEqual = true;
                    }

                    // Object.Equals treats two null identities as equal and a null against a
                    // non-null as unequal; otherwise it calls EquatableUserIdentity.Equals.
                    bool isUserIdentityEqual = Object.Equals(x.m_userIdentity, y.m_userIdentity);

                    if (isEndpointEqual)
                    {
                        return isUserIdentityEqual;
                    }
                    return false;
                }
        
                public int GetHashCode(ConnectionId obj)
                {
                    EndpointDescription endpoint = obj.EndpointDescription;
                    // Sums the same fields that Equals compares, with a null identity contributing
                    // 0, so equal keys hash alike.
                    int hash = endpoint.EndpointUrl.GetHashCode() + endpoint.SecurityMode.GetHashCode() 
                               + endpoint.SecurityPolicyUri.GetHashCode() + endpoint.Server.GetHashCode()
                               + endpoint.ServerCertificate.GetHashCode() + (obj.m_userIdentity == null ? 0 : obj.m_userIdentity.GetHashCode());
                    return hash;
                }
            }
        }

        private Dictionary<ConnectionId, Connection> m_connections 
            = new Dictionary<ConnectionId, Connection>(new ConnectionId.EqualityComparer());
        
        /// <summary>
        /// Works as a reference count: each open session maps to its connection's key, and a
        /// connection stays open while any entry holds that key.
        /// </summary>
        private Dictionary<IClientSession, ConnectionId> m_connectionIdBySession 
            = new Dictionary<IClientSession, ConnectionId>();
        
        #region IClient Members

        public IClientSession OpenSession(string connectionConfiguration)
        {
            lock (this)
            {   
                Connection connection = null;
                Connection requestedConnection = null;
                ConnectionId connectionId = null;
                ClientSession clientSession = null;

                try
                {   
                    ConfigurationProvider configurationProvider = new ConfigurationProvider(connectionConfiguration);

                    // May throw ArgumentException

                    #region Define connections.
                    EndpointDescription endpointDescription = configurationProvider.EndpointDescription;
                    EquatableUserIdentity userIdentity = configurationProvider.UserIdentity; // May be null.
                    
                    #region Is a connection object already existing?
                    connectionId = new ConnectionId(endpointDescription, userIdentity);
                    
                    // Example: two OpenSession calls with the same endpoint and credentials both
                    // reach this check; only the first creates and opens a Connection, and both
                    // sessions share it.
                    if (!m_connections.ContainsKey(connectionId))
                    {
                        connection = new Connection(configurationProvider.ApplicationConfiguration, endpointDescription, userIdentity);
                        
                        // Added before Open so the ServiceException handler can find and remove
                        // the connection if Open fails.
                        m_connections.Add(connectionId, connection);

                        // May throw ArgumentNullException, ArgumentException, ServiceResultException, Exception
                        connection.Open(); 
                    }
                    #endregion

                    #region Create a Client Session
                
                    requestedConnection = m_connections[connectionId];
                    
                    // The runtime client namespace table is built from the server's table, which
                    // exists only after Open; ClientSession rejects a null table.
                    configurationProvider.BuildRuntimeClientNamespaceTable(requestedConnection.ServerNamespaceTable);
                    
                    clientSession = new ClientSession(requestedConnection,               
                                                      configurationProvider.RuntimeClientNamespaceTable,
                                                      requestedConnection.AddressSpaceBrowsingService,
                                                      requestedConnection.DataAccessService);
                    
                    // Recorded after every step that can fail, so a failed open leaves no entry
                    // for the session.
                    m_connectionIdBySession.Add(clientSession, connectionId);
                    
                    return clientSession;
                    #endregion

                    #endregion
                }
                catch (InvalidConfigurationException exception)
                {
                    // An invalid configuration string surfaces here and is reported as E_FAIL.
                    throw new ServiceException(HResult.E_FAIL, exception.Message);
                }
                catch (ServiceException)
                {
                    #region Remove just opened connection when creation of client session fails.
                    // Cleanup happens only when this call created the connection; a failure on a
                    // shared, existing connection leaves that connection alone.
                    if (connection != null)
                    {
                        if (m_connections.ContainsKey(connectionId))
                        {
                            m_connections.Remove(connectionId);
                        }

                        if (clientSession != null && m_connectionIdBySession.ContainsKey(clientSession))
                        {
                            m_connectionIdBySession.Remove(clientSession);
                        }

                        // The connection was opened before the client session failed.
                        if (requestedConnection != null)
                        {
                            // requestedConnection is set only after Open succeeded, so a
                            // connection that failed to open is not closed again here; Open
                            // already closed its channel.
                            requestedConnection.Close();
                        }
                    }
                #endregion
                    throw;
                }
                catch (Exception exception)
                {
                    throw new ServiceException(HResult.E_FAIL, exception.Message);
                }
            }
        }

        public void CloseSession(IClientSession session)
        {

            lock (this)
            {
                try
                {
                    // Any other IClientSession implementation fails this cast and is reported as
                    // E_FAIL by the general handler.
                    ClientSession clientSession = (ClientSession) session;
                    
                    // The session is shut down before its registration is checked, so an unknown
                    // ClientSession is still closed before the error is thrown.
                    clientSession.OnSessionClosing();

                    if (m_connectionIdBySession.ContainsKey(session))
                    {
                        ConnectionId connectionId;
                        connectionId = m_connectionIdBySession[session];
                        m_connectionIdBySession.Remove(session);

                        // ContainsValue scans all entries; the connection is closed only when no
                        // remaining session uses the same key.
                        if (!m_connectionIdBySession.ContainsValue(connectionId))
                        {
                            Connection connection = m_connections[connectionId];
                            connection.Close();
                            m_connections.Remove(connectionId);
                        }
                    } 
                    else
                    {   
                        throw new ServiceException(HResult.E_FAIL, 
                                                   "Cannot close the requested session.");
                    }
                }
                catch (ServiceException)
                {
                    throw;
                }
                catch (Exception exception)
                {   
                    throw new ServiceException(HResult.E_FAIL, exception.Message);
                }
            }
        }

        #endregion
    }
}
