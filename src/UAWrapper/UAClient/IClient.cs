using System;

namespace UAWrapper.UAClient
{
    /// <summary>
    /// Implemented by services that provide access to the UAServer
    /// </summary>
    internal interface IClientService
    {
    }

    /// <summary>
    /// Implemented by a clients that provide access to an UAServer
    /// </summary>
    internal interface IClient
    {
        /// <summary>
        /// Openes a session to an UAServer
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        IClientSession OpenSession(string configuration);

        /// <summary>
        /// Closes a session to an UAServer
        /// </summary>
        /// <param name="session"></param>
        void CloseSession(IClientSession session);
    }

    /// <summary>
    /// Implemented by a client session that provide access to an UAServer
    /// </summary>
    internal interface IClientSession
    {
        /// <summary>
        /// Returns if the client session provides the requested service
        /// </summary>
        /// <param name="requestedService"></param>
        /// <returns></returns>
        bool ProvidesService(Type requestedService);

        /// <summary>
        /// Returns the requested service if it is supported by the
        /// UAServer connection
        /// </summary>
        /// <param name="requestedService"></param>
        /// <returns></returns>
        IClientService RequestService(Type requestedService);
    }
}
