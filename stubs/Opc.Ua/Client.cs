// Stand-in for the OPC UA .NET stack (Opc.Ua.Client): discovery, channel, session, node cache and subscriptions,
// talking in-process to the simulation server registered under the endpoint URL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Opc.Ua.Server;

namespace Opc.Ua.Client
{
    public interface ITransportChannel
    {
        void Open();
        void Close();
    }

    public class SessionChannel : ITransportChannel
    {
        private EndpointDescription m_description;
        private X509Certificate2 m_clientCertificate;

        /// <summary>
        /// This stub ignores the configuration, endpoint configuration and message context and
        /// builds no transport; the stack uses them to set up the secure channel to the endpoint.
        /// </summary>
        public static ITransportChannel Create(ApplicationConfiguration configuration, EndpointDescription description,
            EndpointConfiguration endpointConfiguration, X509Certificate2 clientCertificate, ServiceMessageContext messageContext)
        {
            SessionChannel channel = new SessionChannel();
            channel.m_description = description;
            channel.m_clientCertificate = clientCertificate;
            return channel;
        }

        internal SimulationServer Server { get; private set; }

        /// <summary>Connects to the server; a secured endpoint needs a client certificate.</summary>
        public void Open()
        {
            SimulationServer server = SimulationServer.Connect(m_description.EndpointUrl);
            if (m_description.SecurityMode != MessageSecurityMode.None && m_clientCertificate == null)
            {
                throw new ServiceResultException(StatusCodes.BadSecurityChecksFailed, "A secured endpoint needs an application certificate.");
            }
            Server = server;
        }

        /// <summary>Disconnects from the server.</summary>
        public void Close()
        {
            Server = null;
        }
    }

    public delegate void KeepAliveEventHandler(Session session, KeepAliveEventArgs e);

    public class KeepAliveEventArgs : EventArgs
    {
        public KeepAliveEventArgs(ServiceResult status)
        {
            Status = status;
        }

        /// <summary>Null while the server answers.</summary>
        public ServiceResult Status { get; private set; }
    }

    public class Session
    {
        private SessionChannel m_channel;
        private ApplicationConfiguration m_configuration;
        private ConfiguredEndpoint m_endpoint;
        private X509Certificate2 m_clientCertificate;
        private string m_sessionName;
        private IUserIdentity m_identity;
        private List<Subscription> m_subscriptions = new List<Subscription>();
        private Timer m_keepAliveTimer;
        private object m_lock = new object();

        public Session(ITransportChannel channel, ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, X509Certificate2 clientCertificate)
        {
            m_channel = (SessionChannel)channel;
            m_configuration = configuration;
            m_endpoint = endpoint;
            m_clientCertificate = clientCertificate;
            NodeCache = new NodeCache(this);
            DefaultSubscription = new Subscription(null);
        }

        /// <summary>Raised every second while the session is open.</summary>
        public event KeepAliveEventHandler KeepAlive;

        public bool Connected { get; private set; }
        public NodeCache NodeCache { get; private set; }
        public Subscription DefaultSubscription { get; set; }
        public DateTime LastKeepAliveTime { get; private set; }

        public double SessionTimeout
        {
            // This stub always gives a fixed 60000 ms, unlike the stack, where the session timeout
            // is the value the server revised when the session was created.
            get { return 60000; }
        }

        public NamespaceTable NamespaceUris
        {
            get { return Server.NamespaceUris; }
        }

        public ITypeTable TypeTree
        {
            get { return NodeCache; }
        }

        public IEnumerable<Subscription> Subscriptions
        {
            get { lock (m_lock) { return new List<Subscription>(m_subscriptions); } }
        }

        internal SimulationServer Server
        {
            get { return m_channel.Server; }
        }

        /// <summary>Activates the session; the identity's token type must be one the endpoint lists, a user name and password a server user.</summary>
        public void Open(string sessionName, IUserIdentity identity)
        {
            SimulationServer.Connect(m_endpoint.Description.EndpointUrl);
            UserTokenType tokenType = identity == null ? UserTokenType.Anonymous : identity.TokenType;
            UserIdentity user = identity as UserIdentity;
            if (!m_endpoint.Description.UserIdentityTokens.Exists(policy => policy.TokenType == tokenType)
                || (tokenType == UserTokenType.UserName && !Server.HasUser(user.UserName, user.Password)))
            {
                throw new ServiceResultException(StatusCodes.BadUserAccessDenied, "The user identity was rejected.");
            }
            m_sessionName = sessionName;
            m_identity = identity;
            LastKeepAliveTime = DateTime.UtcNow;
            Connected = true;
            Server.AddSession(this);
            // This stub raises KeepAlive on a fixed one-second timer, unlike the stack, whose
            // period comes from the session's KeepAliveInterval property.
            m_keepAliveTimer = new Timer(OnKeepAliveTimer, null, 1000, 1000);
        }

        public ResponseHeader Read(object requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead,
            out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            // This stub ignores the request header, maxAge and timestampsToReturn. The stack sends
            // them to the server, which can then answer from a cache or leave out timestamps.
            CheckOnline();
            results = new DataValueCollection();
            results.AddRange(nodesToRead.Select(Server.Read));
            diagnosticInfos = new DiagnosticInfoCollection();
            return new ResponseHeader();
        }

        public ResponseHeader Write(object requestHeader, WriteValueCollection nodesToWrite, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            CheckOnline();
            results = new StatusCodeCollection();
            results.AddRange(nodesToWrite.Select(Server.Write));
            diagnosticInfos = new DiagnosticInfoCollection();
            return new ResponseHeader();
        }

        public bool AddSubscription(Subscription subscription)
        {
            lock (m_lock)
            {
                m_subscriptions.Add(subscription);
            }
            subscription.Session = this;
            return true;
        }

        public bool RemoveSubscription(Subscription subscription)
        {
            subscription.Stop();
            lock (m_lock)
            {
                return m_subscriptions.Remove(subscription);
            }
        }

        /// <summary>Closes the session at the server, with its subscriptions.</summary>
        public void Close()
        {
            lock (m_lock)
            {
                if (!Connected)
                {
                    return;
                }
                Connected = false;
                m_keepAliveTimer.Dispose();
                m_subscriptions.ForEach(subscription => subscription.Stop());
                m_subscriptions.Clear();
            }
            Server.RemoveSession(this);
        }

        /// <summary>Takes up the session again once the server answers.</summary>
        public void Reconnect()
        {
            if (!Connected)
            {
                throw new ServiceResultException(StatusCodes.BadSessionClosed);
            }
            SimulationServer.Connect(m_endpoint.Description.EndpointUrl);
            LastKeepAliveTime = DateTime.UtcNow;
        }

        /// <summary>Opens a new session on the same endpoint and identity, with copies of the template's subscriptions and items.</summary>
        public static Session Recreate(Session template)
        {
            Session session = new Session(template.m_channel, template.m_configuration, template.m_endpoint, template.m_clientCertificate);
            session.KeepAlive = template.KeepAlive;
            session.Open(template.m_sessionName, template.m_identity);
            foreach (Subscription subscription in template.Subscriptions)
            {
                Subscription copy = new Subscription(subscription);
                foreach (MonitoredItem item in subscription.MonitoredItems)
                {
                    copy.AddItem(new MonitoredItem(item, true));
                }
                session.AddSubscription(copy);
                copy.Create();
                copy.ApplyChanges();
            }
            return session;
        }

        internal void CheckOnline()
        {
            if (!Connected)
            {
                throw new ServiceResultException(StatusCodes.BadSessionClosed);
            }
            if (!Server.Online)
            {
                throw new ServiceResultException(StatusCodes.BadCommunicationError, "The server does not answer.");
            }
        }

        private void OnKeepAliveTimer(object state)
        {
            ServiceResult status = null;
            if (Server.Online)
            {
                LastKeepAliveTime = DateTime.UtcNow;
            }
            else
            {
                status = new ServiceResult(StatusCodes.BadCommunicationError);
            }
            KeepAliveEventHandler handler = KeepAlive;
            if (Connected && handler != null)
            {
                try
                {
                    handler(this, new KeepAliveEventArgs(status));
                }
                catch (Exception e)
                {
                    Utils.Trace(e, "Error in a keep-alive handler.");
                }
            }
        }
    }

    /// <summary>The nodes of the server's address space, as the session sees them.</summary>
    public class NodeCache : ITypeTable
    {
        private Session m_session;

        internal NodeCache(Session session)
        {
            m_session = session;
        }

        public INode Find(ExpandedNodeId nodeId)
        {
            m_session.CheckOnline();
            return m_session.Server.FindNode(ExpandedNodeId.ToNodeId(nodeId, null));
        }

        public Node FetchNode(ExpandedNodeId nodeId)
        {
            INode node = Find(nodeId);
            if (node == null)
            {
                throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
            }
            return (Node)node;
        }

        /// <summary>The targets of the node's references of that type, in file order.</summary>
        public IList<INode> FindReferences(ExpandedNodeId nodeId, NodeId referenceTypeId, bool isInverse, bool includeSubtypes)
        {
            Node node = (Node)Find(nodeId);
            List<INode> targets = new List<INode>();
            if (node != null)
            {
                // This stub ignores isInverse and includeSubtypes and matches only the exact
                // reference type in the forward direction. The stack follows inverse references
                // and subtypes when these flags ask for them.
                targets.AddRange(node.References.Where(reference => reference.Key.Equals(referenceTypeId)).Select(reference => reference.Value));
            }
            return targets;
        }

        public INode Find(ExpandedNodeId source, NodeId referenceTypeId, bool isInverse, bool includeSubtypes, QualifiedName browseName)
        {
            return FindReferences(source, referenceTypeId, isInverse, includeSubtypes).FirstOrDefault(node => node.BrowseName.Equals(browseName));
        }
    }

    /// <summary>Publishes, every publishing interval while the server is online, the items whose values changed.</summary>
    public class Subscription
    {
        private List<MonitoredItem> m_items = new List<MonitoredItem>();
        private Timer m_timer;
        private object m_lock = new object();
        private object m_publishLock = new object();

        public Subscription(Subscription template)
        {
            DefaultItem = new MonitoredItem(null);
            if (template != null)
            {
                PublishingInterval = template.PublishingInterval;
                PublishingEnabled = template.PublishingEnabled;
            }
        }

        public int PublishingInterval { get; set; }
        public bool PublishingEnabled { get; set; }
        public double CurrentPublishingInterval { get; private set; }
        public MonitoredItem DefaultItem { get; set; }
        internal Session Session { get; set; }

        public IEnumerable<MonitoredItem> MonitoredItems
        {
            get { lock (m_lock) { return new List<MonitoredItem>(m_items); } }
        }

        public uint MonitoredItemCount
        {
            get { lock (m_lock) { return (uint)m_items.Count; } }
        }

        public void Create()
        {
            Session.CheckOnline();
            lock (m_lock)
            {
                // This stub keeps the requested interval unchanged, unlike the stack, where
                // CurrentPublishingInterval is the interval the server revised on creation.
                CurrentPublishingInterval = PublishingInterval;
                m_timer = new Timer(Publish, null, PublishingInterval, PublishingInterval);
            }
        }

        public void AddItem(MonitoredItem monitoredItem)
        {
            lock (m_lock)
            {
                m_items.Add(monitoredItem);
            }
        }

        public void RemoveItem(MonitoredItem monitoredItem)
        {
            lock (m_lock)
            {
                m_items.Remove(monitoredItem);
            }
        }

        /// <summary>Creates the added items; the server revises their sampling interval to at least the variable's minimum.</summary>
        public void ApplyChanges()
        {
            lock (m_lock)
            {
                foreach (MonitoredItem item in m_items.Where(item => !item.Created))
                {
                    VariableNode variable = Session.Server.FindNode(item.StartNodeId) as VariableNode;
                    item.Status.SamplingInterval = Math.Max(item.SamplingInterval, variable == null ? 0 : variable.MinimumSamplingInterval);
                    item.Created = true;
                }
            }
        }

        public MonitoredItem FindItemByClientHandle(uint clientHandle)
        {
            lock (m_lock)
            {
                return m_items.Find(item => item.ClientHandle == clientHandle);
            }
        }

        internal void Stop()
        {
            lock (m_lock)
            {
                if (m_timer != null)
                {
                    m_timer.Dispose();
                    m_timer = null;
                }
            }
        }

        private void Publish(object state)
        {
            lock (m_publishLock)
            {
                List<MonitoredItem> items;
                lock (m_lock)
                {
                    if (m_timer == null || !PublishingEnabled || !Session.Connected || !Session.Server.Online)
                    {
                        return;
                    }
                    // This stub ignores each item's MonitoringMode and Filter, so any value not
                    // Equal to the last one is reported. In the stack, a disabled or sampling-only
                    // item reports nothing, and a filter decides what counts as a change.
                    items = m_items.FindAll(item => item.Created);
                }
                foreach (MonitoredItem item in items)
                {
                    DataValue value = Session.Server.Read(new ReadValueId { NodeId = item.StartNodeId, AttributeId = item.AttributeId });
                    if (!value.Equals(item.LastValue))
                    {
                        item.LastValue = value;
                        item.Notify(new MonitoredItemNotification { ClientHandle = item.ClientHandle, Value = value });
                    }
                }
            }
        }
    }

    public delegate void MonitoredItemNotificationEventHandler(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e);

    public class MonitoredItemNotificationEventArgs : EventArgs
    {
        public MonitoredItemNotificationEventArgs(object notificationValue)
        {
            NotificationValue = notificationValue;
        }

        public object NotificationValue { get; private set; }
    }

    public class MonitoredItemStatus
    {
        public double SamplingInterval { get; internal set; }
    }

    public class MonitoredItem
    {
        private static int s_lastClientHandle;

        /// <summary>A new item with the template's settings and a client handle of its own.</summary>
        public MonitoredItem(MonitoredItem template) : this(template, false)
        {
        }

        /// <summary>A copy keeping the template's client handle and notification handlers.</summary>
        internal MonitoredItem(MonitoredItem template, bool copyClientHandleAndHandlers)
        {
            ClientHandle = copyClientHandleAndHandlers ? template.ClientHandle : (uint)Interlocked.Increment(ref s_lastClientHandle);
            Status = new MonitoredItemStatus();
            if (template != null)
            {
                DisplayName = template.DisplayName;
                StartNodeId = template.StartNodeId;
                AttributeId = template.AttributeId;
                MonitoringMode = template.MonitoringMode;
                SamplingInterval = template.SamplingInterval;
                Filter = template.Filter;
                Handle = template.Handle;
            }
            if (copyClientHandleAndHandlers)
            {
                Notification = template.Notification;
            }
        }

        public event MonitoredItemNotificationEventHandler Notification;

        public uint ClientHandle { get; private set; }
        public string DisplayName { get; set; }
        public NodeId StartNodeId { get; set; }
        public uint AttributeId { get; set; }
        public object Handle { get; set; }
        public MonitoringFilter Filter { get; set; }
        public MonitoringMode MonitoringMode { get; set; }
        public int SamplingInterval { get; set; }
        public MonitoredItemStatus Status { get; private set; }

        internal bool Created { get; set; }
        internal DataValue LastValue { get; set; }

        internal void Notify(MonitoredItemNotification notification)
        {
            MonitoredItemNotificationEventHandler handler = Notification;
            if (handler != null)
            {
                try
                {
                    handler(this, new MonitoredItemNotificationEventArgs(notification));
                }
                catch (Exception e)
                {
                    Utils.Trace(e, "Error in a notification handler.");
                }
            }
        }
    }

    public class ClientBase
    {
        public static void ValidateResponse(IList response, IList request)
        {
            if (response == null || response.Count != request.Count)
            {
                throw new ServiceResultException(StatusCodes.BadUnexpectedError, "The response does not match the request.");
            }
        }

        public static void ValidateDiagnosticInfos(DiagnosticInfoCollection response, IList request)
        {
            if (response != null && response.Count > 0 && response.Count != request.Count)
            {
                throw new ServiceResultException(StatusCodes.BadUnexpectedError, "The diagnostics do not match the request.");
            }
        }

        public static ServiceResult GetResult(StatusCode statusCode, int index, DiagnosticInfoCollection diagnosticInfos, ResponseHeader responseHeader)
        {
            // This stub ignores the index, the diagnostic infos and the response header, so the
            // result never carries diagnostics. The stack attaches the diagnostic info at that
            // index when the server sent one.
            return new ServiceResult(statusCode);
        }
    }
}
