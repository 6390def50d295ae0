using Opc.Ua.Client;

namespace UAWrapper.UAClient
{
    /// <summary>
    /// Implemented by a client that provides the Session to an UAServer
    /// </summary>
    internal interface IConnectionProvider
    {
        /// <summary>
        /// Registers objects as connection user.
        /// The interface IConnectionUser is mandatory to implement all connection
        /// user.
        /// </summary>
        /// <param name="connectionUser"></param>
        void RegisterConnectionUser(IConnectionUser connectionUser);

        /// <summary>
        /// Unregisters objects as connection user
        /// </summary>
        /// <param name="connectionUser"></param>
        void UnregisterConnectionUser(IConnectionUser connectionUser);
    }

    /// <summary>
    /// Implemented by a client that expect notifications from an UAClientSession object
    /// </summary>
    internal interface IConnectionUser
    {
        /// <summary>
        /// Notifies the client that the connection to UAServer is established.
        /// </summary>
        /// <param name="session"></param>
        void OnConnectionOpened(Session session);

        /// <summary>
        /// Notifies the client that the connection is closed.
        /// </summary>
        void OnConnectionClosed();
    }
}
