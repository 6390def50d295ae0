/*
 * Tries to restore a session from a timer, first by reconnecting the existing session and, once
 * that is ruled out, by recreating it and closing the old one. Start arms the timer, and each tick
 * runs one attempt unless another is still running. The first success stops the timer and invokes
 * the callback with this handler as sender; after that, Session returns the restored session.
 * m_lock guards the timer and the in-progress flag, and Dispose stops further attempts.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Opc.Ua;
using Opc.Ua.Client;

namespace UAWrapper.UAClient
{

    /// <summary>
    /// Reconnects to a session after a KeepAlive error.
    /// </summary>
    public class SessionReconnectHandler : IDisposable
    {   
        //============================================================================
        // Destructor

        /// <summary>
        /// Finalizes the object.
        /// </summary>
        ~SessionReconnectHandler()
        {
            // Only the disposing path releases the timer, so finalization does nothing here.
            Dispose(false);
        }

        //============================================================================
        // IDisposable Members

        /// <summary>
        /// Releases the resources used by the handler.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {            
            if (disposing)
            {
                // With the timer null, any tick still queued returns at once in OnTimerExpired.
                lock (m_lock)
                {
                    if (m_reconnectTimer != null)
                    {
                        m_reconnectTimer.Dispose();
                        m_reconnectTimer = null;
                    }
                }
            }
        }
        
        //============================================================================
        // Public Methods

        /// <summary>
        /// Gets the current session.
        /// </summary>
        /// <value>The session.</value>
        public Session Session
        {
            get { return m_session; }
        }
        
        /// <summary>
        /// Handles a keep alive event from a session.
        /// </summary>
        public void Start(Session session, int reconnectPeriod, EventHandler callback)
        {
            lock (m_lock)
            {
                if (m_reconnectTimer != null)
                {
                    // A second Start while the timer is live throws BadInvalidState.
                    throw new ServiceResultException(StatusCodes.BadInvalidState);
                }

                m_session = session;  
                m_reconnectFailed = false;  
                // The timer's due time of 0 runs the first attempt at once; later attempts follow
                // every reconnectPeriod ms.
                m_reconnectPeriod = reconnectPeriod;
                m_callback        = callback;

                // use a long timer interval because the timer is used for each retry too.
                m_reconnectTimer = new Timer(OnTimerExpired, null, 0, reconnectPeriod);
            }
        }

        /// <summary>
        /// Called when the reconnect timer expires.
        /// </summary>
        private void OnTimerExpired(object state)
        {
            lock (m_lock)
            {
                // Ticks can overlap when an attempt outlasts the period; the flag makes an
                // overlapping tick skip instead of running a second attempt.
                if (m_attemptingToReconnect || m_reconnectTimer == null)
                {
                    return;
                }

                m_attemptingToReconnect = true;
            }

            try
            {
                // Reconnect runs outside m_lock, so Dispose can proceed while an attempt is in
                // progress.
                if (Reconnect())
                {
                    lock (m_lock)
                    {
                        if (m_reconnectTimer != null)
                        {
                            m_reconnectTimer.Dispose();
                            m_reconnectTimer = null;
                        }
                    }

                    // Called without m_lock held; the callback receives this handler as sender and
                    // null event args.
                    m_callback(this, null);
                }
            }
            catch (Exception e)
            {
                Utils.Trace(e, "Unexpected error during reconnect.");
            }
            finally
            {
                lock (m_lock)
                {
                    // Cleared even when the attempt failed or threw, so the next tick can try
                    // again.
                    m_attemptingToReconnect = false;
                }
            }
        }

        /// <summary>
        /// Reconnects after a KeepAlive error.
        /// </summary>
        private bool Reconnect()
        {   
            // check if the whole sesson has to be recreated.
            if (!m_reconnectFailed)
            {
                try
                {
                    m_session.Reconnect();
                    // On success m_session stays the same object.
                    return true;
                }
                catch (Exception e)
                {
                    bool mayReconnectClient = false;

                    ServiceResultException sre = e as ServiceResultException;
                    // Example: with SessionTimeout 60000 ms and the last keep-alive 20 s ago,
                    // another error returns false and the next tick retries Reconnect; after 60 s,
                    // or on BadSessionClosed, the session is marked for recreation.
                    if (sre != null && sre.StatusCode == StatusCodes.BadSessionClosed)
                    {
                        mayReconnectClient = true;
                    }
                    else if (m_session.LastKeepAliveTime.AddMilliseconds(m_session.SessionTimeout) > DateTime.UtcNow)
                    {
                        Utils.Trace("Calling OnReconnectSession in {0}ms.", m_reconnectPeriod);
                        return false;
                    }

                    // From now on every tick skips Reconnect and goes straight to recreation;
                    // after BadSessionClosed, recreation is tried on this same tick.
                    m_reconnectFailed = true;

                    if (!mayReconnectClient)
                    {
                        Utils.Trace("Unexpected reconnecting a Session with the UA Server. {0}", e.Message);
                        return false;
                    }
                }
            }

            // recreate the session.
            Session session = null;
            
            try
            {
                // The old session is closed only after Recreate succeeds; if either step throws,
                // m_session keeps its previous value.
                session = Session.Recreate(m_session);
                m_session.Close(); // close the old session
                m_session = session;
                return true;
            }
            catch (Exception e)
            {   
                Utils.Trace("Unexpected re-creating a Session with the UA Server. {0}", e.Message);
                return false;
            }
        }
        #region Private Fields
        private Session m_session;
        private bool m_reconnectFailed;
        private int m_reconnectPeriod;
        private Timer m_reconnectTimer;
        private EventHandler m_callback;
        private bool m_attemptingToReconnect;
        private object m_lock = new object();
        #endregion
    }
}
