/*
 * Translates node identifiers between the runtime client's namespace table and the connected
 * server's, where the same namespace URI can have different indexes on each side. Mapping keeps
 * the identifier part and replaces only the namespace index. Both index arrays are rebuilt
 * whenever the connection reports a session through OnConnectionOpened. OnConnectionClosed
 * disables mapping until the next open. A ReaderWriterLock lets map calls run together while these
 * updates are exclusive.
 */
using System;
using System.Text;
using System.Threading;
using UAWrapper.Utilities;
using Opc.Ua;
using Opc.Ua.Client;

namespace UAWrapper.UAClient
{
    internal class NamespaceMapper : IConnectionUser
    {
        /// <summary>
        /// Indexed by runtime client namespace index; each entry holds the matching server index,
        /// or ushort.MaxValue where the server has no such URI.
        /// </summary>
        private ushort[] m_runtimeClientToServer;

        /// <summary>
        /// The reverse array: indexed by server namespace index, each entry holding the runtime
        /// client index or ushort.MaxValue.
        /// </summary>
        private ushort[] m_serverToRuntimeClient;
        
        private NamespaceTable m_runtimeClientTable;

        /// <summary>
        /// Null while no session is open; both map methods test it to detect a lost connection.
        /// </summary>
        private NamespaceTable m_serverTable;

        private ReaderWriterLock m_sessionLock = new ReaderWriterLock();
                
        internal NamespaceMapper(NamespaceTable runtimeClientNamespaceTable)
        {
            m_runtimeClientTable = runtimeClientNamespaceTable;
        }

        internal NodeIdentifier MapToRuntimeClientId(NodeIdentifier serverNodeId)
        {
            try
            {
                // Waits at most 500 ms; a timeout throws, and the general catch below reports it
                // as E_FAIL.
                m_sessionLock.AcquireReaderLock(500);
                
                if (m_serverTable != null)
                {
                    if (serverNodeId.NamespaceIndex < m_serverToRuntimeClient.Length)
                    {
                        // Example: if the server's namespace 2 is the client's namespace 3, an id
                        // with index 2 and identifier 1001 comes back with index 3 and identifier
                        // 1001.
                        ushort mappedIndex = m_serverToRuntimeClient[serverNodeId.NamespaceIndex];

                        if (mappedIndex != ushort.MaxValue)
                        {
                            NodeIdentifier runtimeClientNodeId = new NodeIdentifier(
                                serverNodeId.Identifier, mappedIndex);
                            return runtimeClientNodeId;
                        }
                        else
                        {
                            // -> Mapping the namespace index of the server to the client namespace index is not possible.
                            throw new ServiceException(HResult.E_FAIL, "Could not map server node id with namespace index " + serverNodeId.NamespaceIndex);
                        }
                    }
                    else
                    {
                        // -> The namespace index is out of range.
                        throw new ServiceException(HResult.E_FAIL, "The namespace index of the server node identifier is invalid.");
                    }
                }
                else
                {
                    // A distinct status code, not E_FAIL, tells the caller that no session is
                    // connected.
                    throw new ServiceException(unchecked((int)0xC0048006), "Could not map server to runtime client node ids. The connection is broken.");        
                }
            }
            catch (ServiceException)
            {
                // Rethrown unchanged so the mapping errors above are not rewrapped as unexpected
                // ones.
                throw;
            }
            catch (Exception exception)
            {
                throw new ServiceException(HResult.E_FAIL, "An unexpected error occurred: " + exception.Message);
            }
            finally
            {
                // Checked because the acquire call may have timed out without taking the lock.
                if (m_sessionLock.IsReaderLockHeld)
                {
                    m_sessionLock.ReleaseReaderLock();
                }
            }
        }

        /// <summary>
        /// Same checks as MapToRuntimeClientId in the opposite direction, using
        /// m_runtimeClientToServer.
        /// </summary>
        internal NodeIdentifier MapToServerId(NodeIdentifier runtimeClientNodeId)
        {   
            try
            {
                m_sessionLock.AcquireReaderLock(500);

                if (m_serverTable != null)
                {
                    if (runtimeClientNodeId.NamespaceIndex < m_runtimeClientToServer.Length)
                    {
                        ushort mappedIndex = m_runtimeClientToServer[runtimeClientNodeId.NamespaceIndex];

                        if (mappedIndex != ushort.MaxValue)
                        {
                            NodeIdentifier serverNodeId = new NodeIdentifier(
                                runtimeClientNodeId.Identifier, mappedIndex);
                            return serverNodeId;
                        }
                        else
                        {
                            // -> Mapping the namespace index of the client to the server namespace index is not possible.
                            throw new ServiceException(HResult.E_FAIL, "Could not map runtime client node id with namespace index " + runtimeClientNodeId.NamespaceIndex);
                        }
                    }
                    else
                    {
                        // -> The namespace index is out of range.
                        throw new ServiceException(HResult.E_FAIL, "The namespace index of the runtime client node identifier is invalid.");
                    }
                }
                else
                {
                    throw new ServiceException(unchecked((int)0xC0048006), "Could not map runtime client to server node ids. The connection is broken.");
                }
            }
            catch (ServiceException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new ServiceException(HResult.E_FAIL, "An unexpected error occurred: " + exception.Message);
            }
            finally
            {
                if (m_sessionLock.IsReaderLockHeld)
                {
                    m_sessionLock.ReleaseReaderLock();
                }
            }
        }

        #region IConnectionUser Members

        public void OnConnectionOpened(Session session)
        {   
            try
            {
                m_sessionLock.AcquireWriterLock(500);
                
                // Each open or reopen replaces the server table with the given session's, so
                // indexes stay right after a reconnect swaps the session.
                m_serverTable = session.NamespaceUris; 
                
                UpdateMapping();
            }
            catch (Exception exception)
            {
                // A lock timeout or mapping failure reaches whoever reported the connection, as
                // E_FAIL.
                throw new ServiceException(HResult.E_FAIL, "An unexpected error occurred while releasing the session object: " + exception.Message);
            }
            finally
            {
                if (m_sessionLock.IsWriterLockHeld)
                {
                    m_sessionLock.ReleaseWriterLock();
                }
            }
        }

        public void OnConnectionClosed()
        {
            try
            {
                m_sessionLock.AcquireWriterLock(500);

                // The arrays are kept, but with no table both map methods throw until the next
                // open.
                m_serverTable = null;
            }
            catch (Exception exception)
            {
                throw new ServiceException(HResult.E_FAIL, "An unexpected error occurred while releasing the session object: " + exception.Message);
            }
            finally
            {
                if (m_sessionLock.IsWriterLockHeld)
                {
                    m_sessionLock.ReleaseWriterLock();
                }
            }
        }

        #endregion

        private void UpdateMapping()
        {
            // CreateMapping called on the target table with a source table returns an array
            // indexed by the source's indexes; false means missing URIs are not added to the
            // target table.
            m_serverToRuntimeClient = m_runtimeClientTable.CreateMapping(m_serverTable, false);
            m_runtimeClientToServer = m_serverTable.CreateMapping(m_runtimeClientTable, false);

            // Inform
            Tracer.TraceInfo("Updated the namespace mapping:");
            // Logs one line per server namespace: its URI, its server index and the mapped client
            // index.
            for (ushort index = 0; index < m_serverToRuntimeClient.Length; index ++)
            {
                Tracer.TraceInfo("{0}: {1} ==> {2}", m_serverTable.GetString(index), index, m_serverToRuntimeClient[index]);
            }
        }
    }
}
