// Stand-in for the OPC UA server device: an in-process server with the address space of a file,
// registered under its endpoint URL, that can be taken off and back on the network.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Opc.Ua.Client;

namespace Opc.Ua.Server
{
    public class SimulationServer
    {
        private static Dictionary<string, SimulationServer> s_servers = new Dictionary<string, SimulationServer>();

        private NamespaceTable m_namespaceUris = new NamespaceTable();
        private EndpointDescriptionCollection m_endpoints = new EndpointDescriptionCollection();
        private Dictionary<string, string> m_users = new Dictionary<string, string>();
        private Dictionary<NodeId, Node> m_nodes = new Dictionary<NodeId, Node>();
        private List<Session> m_sessions = new List<Session>();
        private volatile bool m_online = true;

        /// <summary>Reads an address-space file, registers the server under its endpoint URL and returns it online.</summary>
        public static SimulationServer Load(string path)
        {
            XElement root = XDocument.Load(path).Root;
            SimulationServer server = new SimulationServer();
            server.EndpointUrl = (string)root.Attribute("EndpointUrl");
            foreach (XElement uri in root.Elements("NamespaceUri"))
            {
                server.m_namespaceUris.Append(uri.Value);
            }
            ApplicationDescription description = new ApplicationDescription();
            byte[] certificate = Encoding.UTF8.GetBytes(server.EndpointUrl);
            string[] tokens = ((string)root.Element("UserTokens") ?? "Anonymous").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (XElement endpoint in root.Elements("Endpoint"))
            {
                EndpointDescription endpointDescription = new EndpointDescription
                {
                    EndpointUrl = server.EndpointUrl,
                    SecurityMode = (MessageSecurityMode)Enum.Parse(typeof(MessageSecurityMode), (string)endpoint.Attribute("SecurityMode")),
                    SecurityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#" + (string)endpoint.Attribute("SecurityPolicy"),
                    SecurityLevel = (byte)(int)endpoint.Attribute("SecurityLevel"),
                    Server = description,
                    ServerCertificate = certificate
                };
                endpointDescription.UserIdentityTokens.AddRange(tokens.Select(token =>
                    new UserTokenPolicy { TokenType = (UserTokenType)Enum.Parse(typeof(UserTokenType), token) }));
                server.m_endpoints.Add(endpointDescription);
            }
            foreach (XElement user in root.Elements("User"))
            {
                server.m_users[(string)user.Attribute("Name")] = (string)user.Attribute("Password");
            }
            Node objects = new ObjectNode(ObjectIds.ObjectsFolder, new QualifiedName("Objects", 0), null);
            server.m_nodes.Add(objects.NodeId, objects);
            server.AddChildren(objects, root);
            lock (s_servers)
            {
                s_servers[Key(server.EndpointUrl)] = server;
            }
            return server;
        }

        internal string EndpointUrl { get; private set; }

        /// <summary>False while the server is off the network; it keeps its state.</summary>
        public bool Online
        {
            get { return m_online; }
            set { m_online = value; }
        }

        /// <summary>The sessions open at the server.</summary>
        public IList<Session> Sessions
        {
            get { lock (m_sessions) { return new List<Session>(m_sessions); } }
        }

        internal NamespaceTable NamespaceUris
        {
            get { return m_namespaceUris; }
        }

        internal EndpointDescriptionCollection Endpoints
        {
            get { return m_endpoints; }
        }

        /// <summary>The server registered under the URL; BadCommunicationError where there is none or it is offline.</summary>
        internal static SimulationServer Connect(string endpointUrl)
        {
            SimulationServer server;
            lock (s_servers)
            {
                s_servers.TryGetValue(Key(endpointUrl), out server);
            }
            if (server == null || !server.Online)
            {
                throw new ServiceResultException(StatusCodes.BadCommunicationError, "No server answers at " + endpointUrl);
            }
            return server;
        }

        internal bool HasUser(string name, string password)
        {
            string expected;
            return name != null && m_users.TryGetValue(name, out expected) && expected == password;
        }

        internal Node FindNode(NodeId nodeId)
        {
            Node node;
            return nodeId != null && m_nodes.TryGetValue(nodeId, out node) ? node : null;
        }

        internal DataValue Read(ReadValueId item)
        {
            VariableNode variable = FindNode(item.NodeId) as VariableNode;
            uint status = CheckAccess(item.NodeId, variable, item.AttributeId, 1, StatusCodes.BadNotReadable);
            return status == StatusCodes.Good ? variable.Value : new DataValue(null, status, DateTime.MinValue);
        }

        internal StatusCode Write(WriteValue item)
        {
            VariableNode variable = FindNode(item.NodeId) as VariableNode;
            uint status = CheckAccess(item.NodeId, variable, item.AttributeId, 2, StatusCodes.BadNotWritable);
            if (status == StatusCodes.Good)
            {
                if (TypeInfo.Construct(item.Value.Value).BuiltInType != TypeInfo.GetBuiltInType(variable.DataType, null))
                {
                    return StatusCodes.BadTypeMismatch;
                }
                variable.Value = new DataValue(item.Value.Value, StatusCodes.Good, DateTime.UtcNow);
            }
            return status;
        }

        internal void AddSession(Session session)
        {
            lock (m_sessions)
            {
                m_sessions.Add(session);
            }
        }

        internal void RemoveSession(Session session)
        {
            lock (m_sessions)
            {
                m_sessions.Remove(session);
            }
        }

        private uint CheckAccess(NodeId nodeId, VariableNode variable, uint attributeId, int accessBit, uint deniedStatus)
        {
            if (FindNode(nodeId) == null)
            {
                return StatusCodes.BadNodeIdUnknown;
            }
            // Any attribute but Value gives BadAttributeIdInvalid here, unlike an OPC UA server,
            // which answers every attribute its node class defines, such as DisplayName or
            // DataType.
            if (variable == null || attributeId != Attributes.Value)
            {
                return StatusCodes.BadAttributeIdInvalid;
            }
            return (variable.AccessLevel & accessBit) == 0 ? deniedStatus : StatusCodes.Good;
        }

        private static string Key(string endpointUrl)
        {
            return new Uri(endpointUrl).AbsoluteUri;
        }

        // Top-level folders hang under Objects (Organizes); a folder holds folders (Organizes) and variables (HasComponent);
        // a variable holds variables (HasComponent) and its EngineeringUnits and EURange properties (HasProperty).
        private void AddChildren(Node parent, XElement element)
        {
            foreach (XElement child in element.Elements().Where(child => child.Name == "Folder" || child.Name == "Variable"))
            {
                NodeId nodeId = new NodeId((string)child.Attribute("Id"));
                QualifiedName browseName = new QualifiedName((string)child.Attribute("Name"), nodeId.NamespaceIndex);
                string description = (string)child.Attribute("Description");
                LocalizedText descriptionText = description == null ? null : new LocalizedText(description);
                Node node;
                if (child.Name == "Folder")
                {
                    node = new ObjectNode(nodeId, browseName, descriptionText);
                    parent.References.Add(new KeyValuePair<NodeId, Node>(ReferenceTypeIds.Organizes, node));
                }
                else
                {
                    BuiltInType dataType = (BuiltInType)Enum.Parse(typeof(BuiltInType), (string)child.Attribute("DataType"));
                    string value = (string)child.Attribute("Value");
                    VariableNode variable = new VariableNode(nodeId, browseName, descriptionText, dataType,
                        new DataValue(value == null ? null : Convert.ChangeType(value, TypeInfo.GetSystemType(dataType), CultureInfo.InvariantCulture), StatusCodes.Good, DateTime.UtcNow));
                    variable.AccessLevel = (byte)((int?)child.Attribute("AccessLevel") ?? 1);
                    variable.MinimumSamplingInterval = (double?)child.Attribute("MinimumSamplingInterval") ?? 0;
                    parent.References.Add(new KeyValuePair<NodeId, Node>(ReferenceTypeIds.HasComponent, variable));
                    string units = (string)child.Attribute("EngineeringUnits");
                    if (units != null)
                    {
                        AddProperty(variable, BrowseNames.EngineeringUnits, new EUInformation { DisplayName = new LocalizedText(units) });
                    }
                    string range = (string)child.Attribute("EURange");
                    if (range != null)
                    {
                        string[] limits = range.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        AddProperty(variable, BrowseNames.EURange, new Range
                        {
                            Low = double.Parse(limits[0], CultureInfo.InvariantCulture),
                            High = double.Parse(limits[1], CultureInfo.InvariantCulture)
                        });
                    }
                    node = variable;
                }
                m_nodes.Add(nodeId, node);
                AddChildren(node, child);
            }
        }

        private void AddProperty(VariableNode variable, string name, object value)
        {
            NodeId nodeId = new NodeId(variable.NodeId.Identifier + "." + name, variable.NodeId.NamespaceIndex);
            VariableNode property = new VariableNode(nodeId, new QualifiedName(name, 0), null, BuiltInType.ExtensionObject,
                new DataValue(value, StatusCodes.Good, DateTime.UtcNow));
            property.AccessLevel = 1;
            variable.References.Add(new KeyValuePair<NodeId, Node>(ReferenceTypeIds.HasProperty, property));
            m_nodes.Add(nodeId, property);
        }
    }
}
