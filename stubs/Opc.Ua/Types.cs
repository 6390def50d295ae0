// Stand-in for the OPC UA .NET stack (Opc.Ua): the data types, ids and helpers UAWrapper calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Opc.Ua
{
    /// <summary>A node id: namespace index and a numeric or string identifier; text "[ns=n;](i=uint|s=string)".</summary>
    public class NodeId
    {
        private ushort m_namespaceIndex;
        private object m_identifier;

        public NodeId(uint value) : this(value, 0)
        {
        }

        /// <summary>
        /// Only uint and string identifiers are accepted here; the real NodeId also takes Guid and
        /// byte-array identifiers, which this stub rejects with BadNodeIdInvalid.
        /// </summary>
        public NodeId(object value, ushort namespaceIndex)
        {
            if (!(value is uint) && !(value is string))
            {
                throw new ServiceResultException(StatusCodes.BadNodeIdInvalid);
            }
            m_identifier = value;
            m_namespaceIndex = namespaceIndex;
        }

        public NodeId(NodeId nodeId) : this(nodeId.m_identifier, nodeId.m_namespaceIndex)
        {
        }

        /// <summary>
        /// This stub parses only the i= and s= forms, optionally after ns=; the real stack also
        /// parses g= and b= identifiers, which throw BadNodeIdInvalid here. Example: "ns=2;s=Tank"
        /// gives namespace 2 and "Tank", and "i=7" gives namespace 0 and 7.
        /// </summary>
        public NodeId(string text)
        {
            if (text == null)
            {
                throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "A node id is missing.");
            }
            string rest = text;
            if (rest.StartsWith("ns="))
            {
                int separator = rest.IndexOf(';');
                if (separator < 0 || !ushort.TryParse(rest.Substring(3, separator - 3), NumberStyles.None, CultureInfo.InvariantCulture, out m_namespaceIndex))
                {
                    throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "Invalid node id: " + text);
                }
                rest = rest.Substring(separator + 1);
            }
            uint numeric;
            if (rest.StartsWith("i=") && uint.TryParse(rest.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out numeric))
            {
                m_identifier = numeric;
            }
            else if (rest.StartsWith("s=") && rest.Length > 2)
            {
                m_identifier = rest.Substring(2);
            }
            else
            {
                throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "Invalid node id: " + text);
            }
        }

        public ushort NamespaceIndex
        {
            get { return m_namespaceIndex; }
        }

        public object Identifier
        {
            get { return m_identifier; }
        }

        public static ExpandedNodeId ToExpandedNodeId(NodeId nodeId, NamespaceTable namespaceTable)
        {
            return nodeId == null ? null : new ExpandedNodeId(nodeId);
        }

        public static implicit operator ExpandedNodeId(NodeId nodeId)
        {
            return nodeId == null ? null : new ExpandedNodeId(nodeId);
        }

        public override bool Equals(object obj)
        {
            NodeId other = obj as NodeId;
            return other != null && other.m_namespaceIndex == m_namespaceIndex && other.m_identifier.Equals(m_identifier);
        }

        public override int GetHashCode()
        {
            return m_identifier.GetHashCode() ^ (m_namespaceIndex << 16);
        }

        public override string ToString()
        {
            string identifier = (m_identifier is uint ? "i=" : "s=") + m_identifier;
            return m_namespaceIndex == 0 ? identifier : String.Format("ns={0};{1}", m_namespaceIndex, identifier);
        }
    }

    /// <summary>A node id that may be used across servers; here it wraps a NodeId.</summary>
    public class ExpandedNodeId
    {
        /// <summary>
        /// Holds only a NodeId, unlike the real ExpandedNodeId, which can also carry a namespace
        /// URI and a server index.
        /// </summary>
        private NodeId m_nodeId;

        public ExpandedNodeId(NodeId nodeId)
        {
            m_nodeId = nodeId;
        }

        /// <summary>
        /// The namespace table is ignored here; the real stack uses it to turn a namespace URI into
        /// an index.
        /// </summary>
        public static NodeId ToNodeId(ExpandedNodeId nodeId, NamespaceTable namespaceTable)
        {
            return nodeId == null ? null : nodeId.m_nodeId;
        }

        public override bool Equals(object obj)
        {
            ExpandedNodeId other = obj as ExpandedNodeId;
            return other != null && other.m_nodeId.Equals(m_nodeId);
        }

        public override int GetHashCode()
        {
            return m_nodeId.GetHashCode();
        }
    }

    /// <summary>The namespace URIs of a server or client; index 0 is the OPC UA namespace.</summary>
    public class NamespaceTable
    {
        private List<string> m_uris = new List<string>();

        public NamespaceTable()
        {
            m_uris.Add("http://opcfoundation.org/UA/");
        }

        public int Count
        {
            get { lock (m_uris) { return m_uris.Count; } }
        }

        public int Append(string uri)
        {
            lock (m_uris)
            {
                m_uris.Add(uri);
                return m_uris.Count - 1;
            }
        }

        public string GetString(uint index)
        {
            lock (m_uris)
            {
                return index < m_uris.Count ? m_uris[(int)index] : null;
            }
        }

        public int GetIndexOrAppend(string uri)
        {
            lock (m_uris)
            {
                int index = m_uris.IndexOf(uri);
                return index >= 0 ? index : Append(uri);
            }
        }

        /// <summary>For each index of the other table, the index of the same URI in this one (ushort.MaxValue where it lacks it).</summary>
        public ushort[] CreateMapping(NamespaceTable other, bool updateTable)
        {
            ushort[] mapping = new ushort[other.Count];
            for (int index = 0; index < mapping.Length; index++)
            {
                int target;
                lock (m_uris)
                {
                    target = m_uris.IndexOf(other.GetString((uint)index));
                }
                mapping[index] = target < 0 ? ushort.MaxValue : (ushort)target;
            }
            return mapping;
        }
    }

    /// <summary>A status code: Good has the two top bits clear, Uncertain bit 30, Bad bit 31.</summary>
    public struct StatusCode
    {
        private uint m_code;

        public StatusCode(uint code)
        {
            m_code = code;
        }

        public uint Code
        {
            get { return m_code; }
        }

        public static bool IsGood(uint code)
        {
            return (code & 0xC0000000) == 0;
        }

        public static bool IsBad(uint code)
        {
            return (code & 0x80000000) != 0;
        }

        public static implicit operator StatusCode(uint code)
        {
            return new StatusCode(code);
        }

        public static implicit operator uint(StatusCode code)
        {
            return code.m_code;
        }

        public override string ToString()
        {
            return String.Format("0x{0:X8}", m_code);
        }
    }

    public static class StatusCodes
    {
        public const uint Good = 0;
        public const uint BadUnexpectedError = 0x80010000;
        public const uint BadCommunicationError = 0x80050000;
        public const uint BadTimeout = 0x800A0000;
        public const uint BadSecurityChecksFailed = 0x80130000;
        public const uint BadUserAccessDenied = 0x801F0000;
        public const uint BadSessionClosed = 0x80260000;
        public const uint BadWaitingForInitialData = 0x80320000;
        public const uint BadNodeIdInvalid = 0x80330000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadAttributeIdInvalid = 0x80350000;
        public const uint BadNotReadable = 0x803A0000;
        public const uint BadNotWritable = 0x803B0000;
        public const uint BadTypeMismatch = 0x80740000;
        public const uint BadConfigurationError = 0x80890000;
        public const uint BadNotConnected = 0x808A0000;
        public const uint BadOutOfService = 0x808D0000;
        public const uint BadInvalidState = 0x80AF0000;
    }

    /// <summary>The result of a service or an operation.</summary>
    public class ServiceResult
    {
        private StatusCode m_statusCode;
        private LocalizedText m_localizedText;

        public ServiceResult(StatusCode statusCode)
        {
            m_statusCode = statusCode;
            m_localizedText = new LocalizedText(statusCode.ToString());
        }

        public StatusCode StatusCode
        {
            get { return m_statusCode; }
        }

        public LocalizedText LocalizedText
        {
            get { return m_localizedText; }
        }

        public static bool IsBad(ServiceResult result)
        {
            return result != null && StatusCode.IsBad(result.m_statusCode);
        }
    }

    public class ServiceResultException : Exception
    {
        private uint m_statusCode;

        public ServiceResultException(uint statusCode)
            : this(statusCode, String.Format("The operation failed with status 0x{0:X8}.", statusCode))
        {
        }

        public ServiceResultException(uint statusCode, string message)
            : base(message)
        {
            m_statusCode = statusCode;
        }

        public ServiceResultException(ServiceResult result)
            : this(result.StatusCode.Code)
        {
        }

        public uint StatusCode
        {
            get { return m_statusCode; }
        }
    }

    /// <summary>A value with its status and timestamps; equal when all three are.</summary>
    public class DataValue
    {
        public DataValue()
        {
        }

        public DataValue(object value, StatusCode statusCode, DateTime sourceTimestamp)
        {
            Value = value;
            StatusCode = statusCode;
            SourceTimestamp = sourceTimestamp;
            ServerTimestamp = sourceTimestamp;
        }

        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }

        public T GetValue<T>(T defaultValue)
        {
            return Value is T ? (T)Value : defaultValue;
        }

        public override bool Equals(object obj)
        {
            DataValue other = obj as DataValue;
            return other != null && Object.Equals(other.Value, Value) && other.StatusCode.Code == StatusCode.Code && other.SourceTimestamp == SourceTimestamp;
        }

        public override int GetHashCode()
        {
            return (Value == null ? 0 : Value.GetHashCode()) ^ (int)StatusCode.Code ^ SourceTimestamp.GetHashCode();
        }
    }

    /// <summary>
    /// Guid, XmlElement, ExpandedNodeId, DataValue and DiagnosticInfo are missing from this enum,
    /// so GetBuiltInType maps their ids to Null here.
    /// </summary>
    public enum BuiltInType
    {
        Null = 0, Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7, Int64 = 8, UInt64 = 9,
        Float = 10, Double = 11, String = 12, DateTime = 13, ByteString = 15, NodeId = 17, StatusCode = 19,
        QualifiedName = 20, LocalizedText = 21, ExtensionObject = 22, Variant = 24
    }

    /// <summary>The built-in type and value rank of a value (-1 scalar, 1 one-dimensional array).</summary>
    public class TypeInfo
    {
        /// <summary>
        /// Guid is absent from this map, so a Guid value becomes ExtensionObject here, whereas the
        /// real stack gives it the Guid built-in type.
        /// </summary>
        private static readonly Dictionary<Type, BuiltInType> s_builtInTypes = new Dictionary<Type, BuiltInType>
        {
            { typeof(bool), BuiltInType.Boolean }, { typeof(sbyte), BuiltInType.SByte }, { typeof(byte), BuiltInType.Byte },
            { typeof(short), BuiltInType.Int16 }, { typeof(ushort), BuiltInType.UInt16 }, { typeof(int), BuiltInType.Int32 },
            { typeof(uint), BuiltInType.UInt32 }, { typeof(long), BuiltInType.Int64 }, { typeof(ulong), BuiltInType.UInt64 },
            { typeof(float), BuiltInType.Float }, { typeof(double), BuiltInType.Double }, { typeof(string), BuiltInType.String },
            { typeof(DateTime), BuiltInType.DateTime }, { typeof(byte[]), BuiltInType.ByteString }, { typeof(NodeId), BuiltInType.NodeId },
            { typeof(StatusCode), BuiltInType.StatusCode }, { typeof(QualifiedName), BuiltInType.QualifiedName },
            { typeof(LocalizedText), BuiltInType.LocalizedText }
        };

        private BuiltInType m_builtInType;
        private int m_valueRank;

        public TypeInfo(BuiltInType builtInType, int valueRank)
        {
            m_builtInType = builtInType;
            m_valueRank = valueRank;
        }

        public BuiltInType BuiltInType
        {
            get { return m_builtInType; }
        }

        public int ValueRank
        {
            get { return m_valueRank; }
        }

        /// <summary>The type info of a value, from its .NET type; enums count as Int32.</summary>
        public static TypeInfo Construct(object value)
        {
            if (value == null)
            {
                return new TypeInfo(BuiltInType.Null, -1);
            }
            Type type = value.GetType();
            int valueRank = -1;
            if (type.IsArray && type != typeof(byte[]))
            {
                type = type.GetElementType();
                valueRank = 1;
            }
            BuiltInType builtInType;
            if (type.IsEnum)
            {
                builtInType = BuiltInType.Int32;
            }
            else if (!s_builtInTypes.TryGetValue(type, out builtInType))
            {
                builtInType = type == typeof(object) ? BuiltInType.Variant : BuiltInType.ExtensionObject;
            }
            return new TypeInfo(builtInType, valueRank);
        }

        /// <summary>The .NET type of a built-in type.</summary>
        internal static Type GetSystemType(BuiltInType builtInType)
        {
            foreach (KeyValuePair<Type, BuiltInType> entry in s_builtInTypes)
            {
                if (entry.Value == builtInType)
                {
                    return entry.Key;
                }
            }
            return typeof(object);
        }

        /// <summary>The built-in type a data type id stands for; the built-in data types are ids 1 to 25 in namespace 0.</summary>
        public static BuiltInType GetBuiltInType(NodeId dataTypeId, ITypeTable typeTree)
        {
            // The type table is ignored. A data type id outside the enum, such as a subtype of a
            // built-in type, gives Null here, where the real stack follows the type hierarchy to
            // its built-in base.
            if (dataTypeId != null && dataTypeId.NamespaceIndex == 0 && dataTypeId.Identifier is uint
                && Enum.IsDefined(typeof(BuiltInType), (int)(uint)dataTypeId.Identifier))
            {
                return (BuiltInType)(uint)dataTypeId.Identifier;
            }
            return BuiltInType.Null;
        }
    }

    /// <summary>The type hierarchy of a server.</summary>
    public interface ITypeTable
    {
    }

    public class LocalizedText
    {
        public LocalizedText(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public class QualifiedName
    {
        public QualifiedName(string name, ushort namespaceIndex)
        {
            Name = name;
            NamespaceIndex = namespaceIndex;
        }

        public string Name { get; private set; }
        public ushort NamespaceIndex { get; private set; }

        public static QualifiedName ToQualifiedName(string name)
        {
            return new QualifiedName(name, 0);
        }

        public override bool Equals(object obj)
        {
            QualifiedName other = obj as QualifiedName;
            return other != null && other.Name == Name && other.NamespaceIndex == NamespaceIndex;
        }

        public override int GetHashCode()
        {
            return (Name ?? "").GetHashCode() ^ NamespaceIndex;
        }

        public override string ToString()
        {
            return NamespaceIndex == 0 ? Name : String.Format("{0}:{1}", NamespaceIndex, Name);
        }
    }

    public class EUInformation
    {
        public LocalizedText DisplayName { get; set; }
    }

    public class Range
    {
        public double Low { get; set; }
        public double High { get; set; }
    }

    public static class ObjectIds
    {
        public static readonly NodeId ObjectsFolder = new NodeId(85);
    }

    public static class VariableIds
    {
        public static readonly NodeId Server_ServerCapabilities_MinSupportedSampleRate = new NodeId(2272);
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId Organizes = new NodeId(35);
        public static readonly NodeId HasProperty = new NodeId(46);
        public static readonly NodeId HasComponent = new NodeId(47);
    }

    public static class BrowseNames
    {
        public const string EngineeringUnits = "EngineeringUnits";
        public const string EURange = "EURange";
    }

    public static class Attributes
    {
        public const uint Description = 5;
        public const uint Value = 13;
        public const uint MinimumSamplingInterval = 19;
    }

    public static class SecurityPolicies
    {
        private const string Prefix = "http://opcfoundation.org/UA/SecurityPolicy#";
        public const string None = Prefix + "None";
        public const string Basic128 = Prefix + "Basic128";
        public const string Basic128Rsa15 = Prefix + "Basic128Rsa15";
        public const string Basic192 = Prefix + "Basic192";
        public const string Basic192Rsa15 = Prefix + "Basic192Rsa15";
        public const string Basic256 = Prefix + "Basic256";
        public const string Basic256Rsa15 = Prefix + "Basic256Rsa15";
        public const string Basic256Sha256 = Prefix + "Basic256Sha256";
    }

    /// <summary>
    /// Only three node classes exist here; the real enum also has Method, ObjectType, VariableType,
    /// ReferenceType, DataType and View.
    /// </summary>
    public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2 }
    public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }
    public enum UserTokenType { Anonymous = 0, UserName = 1, Certificate = 2 }
    public enum ApplicationType { Server = 0, Client = 1 }
    public enum TimestampsToReturn { Source = 0, Server = 1, Both = 2, Neither = 3 }
    public enum MonitoringMode { Disabled = 0, Sampling = 1, Reporting = 2 }
    public enum DeadbandType { None = 0, Absolute = 1, Percent = 2 }
    public enum DataChangeTrigger { Status = 0, StatusValue = 1, StatusValueTimestamp = 2 }

    public class ReadValueId
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
    }

    public class WriteValue
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public DataValue Value { get; set; } = new DataValue();
    }

    /// <summary>Diagnostics of an operation; the simulation server returns none.</summary>
    public class DiagnosticInfo
    {
    }

    /// <summary>The header of a service response.</summary>
    public class ResponseHeader
    {
    }

    public class MonitoringFilter
    {
    }

    public class DataChangeFilter : MonitoringFilter
    {
        public DataChangeTrigger Trigger { get; set; }
        public uint DeadbandType { get; set; }
        public double DeadbandValue { get; set; }
    }

    public class MonitoredItemNotification
    {
        public uint ClientHandle { get; set; }
        public DataValue Value { get; set; }
    }

    public class DataValueCollection : List<DataValue> { }
    public class DiagnosticInfoCollection : List<DiagnosticInfo> { }
    public class StatusCodeCollection : List<StatusCode> { }
    public class ReadValueIdCollection : List<ReadValueId> { }
    public class WriteValueCollection : List<WriteValue> { }

    public static class Utils
    {
        public static void Trace(string format, params object[] args)
        {
            System.Diagnostics.Trace.WriteLine(args.Length > 0 ? String.Format(format, args) : format);
        }

        public static void Trace(Exception e, string format, params object[] args)
        {
            Trace(format + " " + e.Message, args);
        }
    }
}
