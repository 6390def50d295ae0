// Stand-in for the OPC UA .NET stack (Opc.Ua): application configuration, endpoints, user identities
// and the Directory certificate store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Opc.Ua.Server;

namespace Opc.Ua
{
    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public string ProductUri { get; set; }
        public TransportQuotas TransportQuotas { get; set; }
        public ClientConfiguration ClientConfiguration { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; } = new SecurityConfiguration();

        /// <summary>Throws BadConfigurationError when the name or the application certificate identifier is missing.</summary>
        public void Validate(ApplicationType applicationType)
        {
            if (String.IsNullOrEmpty(ApplicationName))
            {
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "The application name is missing.");
            }
            CertificateIdentifier certificate = SecurityConfiguration == null ? null : SecurityConfiguration.ApplicationCertificate;
            if (certificate == null || (String.IsNullOrEmpty(certificate.SubjectName) && certificate.Certificate == null))
            {
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "The application certificate is not configured.");
            }
        }

        /// <summary>
        /// Returns a context with no settings, unlike the OPC UA stack, whose CreateMessageContext
        /// takes its message limits from TransportQuotas and its namespace and server URIs from the
        /// application.
        /// </summary>
        public ServiceMessageContext CreateMessageContext()
        {
            return new ServiceMessageContext();
        }
    }

    /// <summary>Limits of the transport layer; the defaults serve.</summary>
    public class TransportQuotas
    {
    }

    /// <summary>Client settings; the defaults serve.</summary>
    public class ClientConfiguration
    {
    }

    /// <summary>Encodes and decodes messages; the in-process channel needs no settings.</summary>
    public class ServiceMessageContext
    {
    }

    public class SecurityConfiguration
    {
        public CertificateIdentifier ApplicationCertificate { get; set; }
        public CertificateTrustList TrustedIssuerCertificates { get; set; } = new CertificateTrustList();
        public CertificateTrustList TrustedPeerCertificates { get; set; } = new CertificateTrustList();
        public CertificateStoreIdentifier RejectedCertificateStore { get; set; }
    }

    public class CertificateStoreIdentifier
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }

        public static ICertificateStore CreateStore(string storeType)
        {
            // Only Directory is accepted here; the OPC UA stack also creates X509Store stores,
            // which this stub rejects with BadConfigurationError.
            if (storeType != "Directory")
            {
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "Unsupported certificate store type: " + storeType);
            }
            return new DirectoryCertificateStore();
        }
    }

    public class CertificateTrustList : CertificateStoreIdentifier
    {
        public CertificateIdentifierCollection TrustedCertificates { get; set; }
    }

    public class CertificateIdentifierCollection : List<CertificateIdentifier> { }

    public interface ICertificateStore : IDisposable
    {
        void Open(string location);
        X509Certificate2Collection Enumerate();
        string GetPrivateKeyFilePath(string thumbprint);
    }

    /// <summary>
    /// A certificate store in a folder: certificates in certs/, private keys as .pfx files in private/ whose
    /// names hold the certificate's thumbprint. Relative paths are taken from the current directory.
    /// </summary>
    public class DirectoryCertificateStore : ICertificateStore
    {
        private string m_path;

        public void Open(string location)
        {
            m_path = Path.GetFullPath(location);
        }

        public X509Certificate2Collection Enumerate()
        {
            X509Certificate2Collection certificates = new X509Certificate2Collection();
            string folder = Path.Combine(m_path, "certs");
            foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0])
            {
                try
                {
                    certificates.Add(X509CertificateLoader.LoadCertificateFromFile(file));
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // not a certificate
                }
            }
            return certificates;
        }

        public string GetPrivateKeyFilePath(string thumbprint)
        {
            string folder = Path.Combine(m_path, "private");
            return (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pfx") : new string[0])
                .FirstOrDefault(file => Path.GetFileName(file).IndexOf(thumbprint, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Closes the store.</summary>
        public void Dispose()
        {
            m_path = null;
        }
    }

    public class CertificateIdentifier
    {
        public CertificateIdentifier()
        {
        }

        public CertificateIdentifier(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        public string StoreType { get; set; }
        public string StorePath { get; set; }
        public string SubjectName { get; set; }
        public X509Certificate2 Certificate { get; private set; }

        public byte[] RawData
        {
            get { return Certificate == null ? null : Certificate.RawData; }
        }

        /// <summary>
        /// The certificate in the store whose subject has the same key=value parts as SubjectName (separated by ',' or '/',
        /// in any order), with its private key where one is needed; null where there is none.
        /// </summary>
        public X509Certificate2 Find(bool needPrivateKey)
        {
            if (Certificate != null)
            {
                return Certificate;
            }
            ICertificateStore store = CertificateStoreIdentifier.CreateStore(StoreType);
            store.Open(StorePath);
            foreach (X509Certificate2 certificate in store.Enumerate())
            {
                if (SubjectParts(certificate.Subject).SetEquals(SubjectParts(SubjectName)))
                {
                    if (!needPrivateKey)
                    {
                        return certificate;
                    }
                    string privateKeyFile = store.GetPrivateKeyFilePath(certificate.Thumbprint);
                    return privateKeyFile == null ? null : X509CertificateLoader.LoadPkcs12FromFile(privateKeyFile, null);
                }
            }
            return null;
        }

        private static HashSet<string> SubjectParts(string subject)
        {
            return new HashSet<string>((subject ?? "").Split(',', '/').Select(part => part.Trim()).Where(part => part.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Describes the server application; endpoints of one server share the same description.</summary>
    public class ApplicationDescription
    {
    }

    public class UserTokenPolicy
    {
        public UserTokenType TokenType { get; set; }
    }

    public class UserTokenPolicyCollection : List<UserTokenPolicy> { }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
        public byte SecurityLevel { get; set; }
        public ApplicationDescription Server { get; set; }
        public byte[] ServerCertificate { get; set; }
        public UserTokenPolicyCollection UserIdentityTokens { get; set; } = new UserTokenPolicyCollection();
    }

    public class EndpointDescriptionCollection : List<EndpointDescription> { }

    /// <summary>Transport settings of an endpoint; the defaults serve.</summary>
    public class EndpointConfiguration
    {
        /// <summary>
        /// The application configuration is ignored and the defaults are returned, unlike the OPC
        /// UA stack, which takes its timeouts and message sizes from the application's
        /// TransportQuotas.
        /// </summary>
        public static EndpointConfiguration Create(ApplicationConfiguration applicationConfiguration)
        {
            return new EndpointConfiguration();
        }
    }

    public class ConfiguredEndpoint
    {
        /// <summary>
        /// The collection and the configuration arguments are ignored; only the description is
        /// kept, unlike the OPC UA stack, which also keeps the endpoint's configuration.
        /// </summary>
        public ConfiguredEndpoint(object collection, EndpointDescription description, EndpointConfiguration configuration)
        {
            Description = description;
        }

        public EndpointDescription Description { get; private set; }

        public Uri EndpointUrl
        {
            get { return new Uri(Description.EndpointUrl); }
        }
    }

    public interface IUserIdentity
    {
        UserTokenType TokenType { get; }
    }

    /// <summary>An anonymous, user name and password, or certificate identity.</summary>
    public class UserIdentity : IUserIdentity
    {
        public UserIdentity()
        {
            TokenType = UserTokenType.Anonymous;
        }

        public UserIdentity(string username, string password)
        {
            TokenType = UserTokenType.UserName;
            UserName = username;
            Password = password;
        }

        /// <summary>
        /// The certificate identifier is ignored and only the token type is set, unlike the OPC UA
        /// stack, which builds an X.509 identity token from that certificate.
        /// </summary>
        public UserIdentity(CertificateIdentifier certificateIdentifier)
        {
            TokenType = UserTokenType.Certificate;
        }

        public UserTokenType TokenType { get; private set; }

        internal string UserName { get; private set; }

        internal string Password { get; private set; }
    }

    public class DiscoveryClient : IDisposable
    {
        private Uri m_discoveryUrl;

        public static DiscoveryClient Create(Uri discoveryUrl, EndpointConfiguration configuration)
        {
            DiscoveryClient client = new DiscoveryClient();
            client.m_discoveryUrl = discoveryUrl;
            return client;
        }

        /// <summary>The server's endpoint descriptions, the same objects each time.</summary>
        public EndpointDescriptionCollection GetEndpoints(IList<string> profileUris)
        {
            // profileUris is ignored and every endpoint of the in-process server is returned,
            // unlike the OPC UA stack, which sends them to the server as a filter on transport
            // profiles.
            EndpointDescriptionCollection endpoints = new EndpointDescriptionCollection();
            endpoints.AddRange(SimulationServer.Connect(m_discoveryUrl.ToString()).Endpoints);
            return endpoints;
        }

        /// <summary>Closes the client.</summary>
        public void Dispose()
        {
            m_discoveryUrl = null;
        }
    }
}
