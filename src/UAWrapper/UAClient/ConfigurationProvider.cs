/*
 * Builds the OPC UA client setup from two sources: security settings read from the shared
 * ConfigurationServer, and an XML connection string that names the server endpoint and an optional
 * user identity. The constructor fills an ApplicationConfiguration and validates it, then parses
 * the XML. Parsing asks the server for its endpoints, picks one, and then reads the user identity.
 * The order matters: endpoint discovery needs the finished application configuration, and the
 * identity check needs the selected endpoint's token policies. After a session connects,
 * BuildRuntimeClientNamespaceTable merges the server's namespace URIs into a stored client table,
 * under a lock shared by all instances. Failures reach callers as InvalidConfigurationException.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UAWrapper.UAClient
{
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml;
    using Opc.Ua;
    using UAWrapper.Utilities;

    /// <summary>
    /// This class encapsulates the client configuration information. It holds the application
    /// configuration, user identity and a special client namespace index table.
    /// </summary>
    class ConfigurationProvider
    {
        #region construction and initialization
        /// <summary>
        /// Initializes the configuration management with a connection configuration string that 
        /// contains an URL and optionally a user identity.
        /// </summary>
        /// <param name="connectionConfiguration">a string with an XML fragment that contains the OPC UA connection configuration</param>
        internal ConfigurationProvider(string connectionConfiguration)
        {
            // Global settings come first because ReadConnectionConfiguration creates the discovery
            // endpoint configuration from m_applicationConfiguration.
            try
            {
                this.ReadGlobalConfiguration();

                this.ReadConnectionConfiguration(connectionConfiguration);
            }
            catch (InvalidConfigurationException)
            {
                // Configuration errors are rethrown unchanged so their specific message survives.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, such as one from ApplicationConfiguration.Validate, is
                // wrapped keeping only its message, so callers need to catch just one exception
                // type.
                throw new InvalidConfigurationException(e.Message);
            }
        }

        /// <summary>
        /// Constructs the runtime client namespace index table.
        /// </summary>
        /// <param name="serverTable">The namespace URI table of the connected OPC UA server.</param>
        internal void BuildRuntimeClientNamespaceTable(NamespaceTable serverTable)
        {
            // The endpoint is chosen while the constructor runs; this guard stops the table from
            // being built without one.
            if (m_endpointDescription == null)
            {
                throw new InvalidConfigurationException("The endpoint URL has not been configured.");
            }

            int initialCount;
            // The lock is static because the table is stored in a shared configuration section, so
            // reloading it and appending to it must not interleave between instances.
            lock (s_namespaceTableLock)
            {
                // The table is rebuilt from the stored entries each time, so initialCount is the
                // number of URIs that were already stored before this server's URIs are merged.
                this.ReadNamespaceTable();
                initialCount = m_runtimeClientNamespaceTable.Count;

                this.m_configurationServer.BeginSetParameter();
                // The loop starts at 1, skipping server index 0, which the OPC UA standard
                // reserves for the OPC UA namespace itself.
                for (uint index = 1; index < serverTable.Count; index++)
                {
                    string existingNamespaceUri = serverTable.GetString(index);
                    // GetIndexOrAppend returns a URI's existing client index, or appends the URI
                    // and returns its new index.
                    int clientIndex = m_runtimeClientNamespaceTable.GetIndexOrAppend(existingNamespaceUri);
                    // Only newly appended URIs are stored. Example: with initialCount 3, a URI
                    // already at index 2 is skipped, while an unknown URI gets index 3 and is
                    // written under key "3", the decimal key format that ReadNamespaceTable reads
                    // back.
                    if (clientIndex >= initialCount)
                    {
                        // append too configuration objects
                        m_configurationServer.SetParameter(m_namespaceConfigurationSection, clientIndex.ToString(), existingNamespaceUri);
                    }
                }

                this.m_configurationServer.EndSetParameter();
            }
        }
        #endregion

        #region public properties
        /// <summary>
        /// Returns the application configuration.
        /// </summary>
        internal ApplicationConfiguration ApplicationConfiguration
        {
            get
            {
                return (m_applicationConfiguration);
            }
        }

        /// <summary>
        /// Returns the client endpoint.
        /// </summary>
        internal EndpointDescription EndpointDescription
        {
            get
            {
                return (m_endpointDescription);
            }
        }

        /// <summary>
        /// Returns the client's namespace index table. 
        /// </summary>
        internal NamespaceTable RuntimeClientNamespaceTable
        {
            get
            {
                // The getter takes the same static lock, so it does not read the field while
                // BuildRuntimeClientNamespaceTable is replacing it. The field stays null until
                // that method has run once.
                lock (s_namespaceTableLock)
                {
                    return (m_runtimeClientNamespaceTable);
                }
            }
        }

        /// <summary>
        /// Returns the configured user identity. If no user identity is configured 
        /// an anonymous identity is returned.
        /// </summary>
        internal EquatableUserIdentity UserIdentity
        {
            // Set by ReadUserIdentity during construction; when the XML has no UserIdentity
            // element, this is a default-constructed EquatableUserIdentity.
            get
            {
                return (m_userIdentity);
            }
        }
        #endregion
    
        #region private methods
        /// <summary>
        /// Reads the configuration parameters in the global configuration file like the client name,
        /// product URI and certificate stores.
        /// </summary>
        private void ReadGlobalConfiguration()
        {
            // A new configuration is built on every construction, with a fixed application name,
            // product URI and the client application type.
            m_applicationConfiguration = new ApplicationConfiguration();
            m_applicationConfiguration.ApplicationName = "Siemens OPC UA Client for WinCC";
            m_applicationConfiguration.ApplicationType = ApplicationType.Client;
            m_applicationConfiguration.ProductUri = "http://siemens.com/OPC/UAClient";
            m_applicationConfiguration.TransportQuotas = new TransportQuotas();
            m_applicationConfiguration.ClientConfiguration = new ClientConfiguration();

            // Validate runs after the security settings are filled in, so it checks the complete
            // configuration; its exceptions are wrapped by the constructor.
            this.ReadSecurityConfiguration();

            m_applicationConfiguration.Validate(ApplicationType.Client);
        }

        /// <summary>
        /// Reads and sets all security configuration values needed to create the application certificate 
        /// and trust lists.
        /// </summary>
        private void ReadSecurityConfiguration()
        {
            string storeType;
            // The certificate store type, store path and subject name are all required; a missing
            // key stops construction with an InvalidConfigurationException.
            if (!m_configurationServer.GetParameter(m_applicationConfigurationSection, "SecurityConfiguration/ApplicationCertificate/StoreType", "", out storeType))
            {
                throw new InvalidConfigurationException("Could not read key SecurityConfiguration/ApplicationCertificate/StoreType");
            }

            string storePath;
            if (!m_configurationServer.GetParameter(m_applicationConfigurationSection, "SecurityConfiguration/ApplicationCertificate/StorePath", "", out storePath))
            {
                throw new InvalidConfigurationException("Could not read key SecurityConfiguration/ApplicationCertificate/StorePath");
            }

            string subjectName;
            if (!m_configurationServer.GetParameter(m_applicationConfigurationSection, "SecurityConfiguration/ApplicationCertificate/SubjectName", "", out subjectName))
            {
                throw new InvalidConfigurationException("Could not read key SecurityConfiguration/ApplicationCertificate/SubjectName");
            }
            // The check ignores case because it runs on an upper-cased copy. Example: "CN=Client"
            // has no domain component, so it becomes "CN=Client/DC=host1" on a machine named
            // host1.
            if (subjectName.ToUpper().Contains("DC=") == false)
            {
                // add hostname as the domain component to the certificate subject
                subjectName = subjectName + @"/DC=" + System.Net.Dns.GetHostName();
                // This is only a notice, and construction continues with the extended subject.
                Tracer.TraceError("Warning: subject of application certificate missing domain, added hostname /DC='{0}'", System.Net.Dns.GetHostName());
            }
            else
            {
                // The placeholder is searched for in the upper-cased copy, and the index found is
                // used on the original string, which has the same length for ASCII text. Example:
                // in "CN=Client/DC=%hostname%" it is found at 13; the 10 characters there are
                // removed and the host name is inserted. Only the first occurrence is replaced.
                int index = subjectName.ToUpper().IndexOf("%HOSTNAME%");
                if( index > 0)
                {
                    subjectName = subjectName.Remove(index, ("%HOSTNAME%").Length);
                    subjectName = subjectName.Insert(index, System.Net.Dns.GetHostName());
                }
            }

            SecurityConfiguration securityConfiguration = m_applicationConfiguration.SecurityConfiguration;
            // The application certificate is replaced by a new identifier that holds the three
            // values read above.
            securityConfiguration.ApplicationCertificate = new CertificateIdentifier();
            securityConfiguration.ApplicationCertificate.StoreType = storeType;
            securityConfiguration.ApplicationCertificate.StorePath = storePath;
            securityConfiguration.ApplicationCertificate.SubjectName = subjectName;

            string trustedStoreType = "";
            string trustedStorePath = "";
            // Each trust list is optional. Because of the &&, the path is read only if the store
            // type was found, and the list is changed only when both keys exist.
            if (m_configurationServer.GetParameter(m_applicationConfigurationSection, "SecurityConfiguration/TrustedIssuerCertificates/StoreType", "", out trustedStoreType) &&
                m_configurationServer.GetParameter(m_applicationConfigurationSection, "SecurityConfiguration/TrustedIssuerCertificates/StorePath", "", out trustedStorePath))
            {
                securityConfiguration.TrustedIssuerCertificates.StoreType = trustedStoreType;
                securityConfiguration.TrustedIssuerCertificates.StorePath = trustedStorePath;
                // The explicit certificate list is reset to an empty collection, leaving trust to
                // the configured store.
                securityConfiguration.TrustedIssuerCertificates.TrustedCertificates = new CertificateIdentifierCollection();
            }

            trustedStoreType = "";
            trustedStorePath = "";
            if (m_configurationServer.GetParameter(m_applicationConfigurationSection, "SecurityConfiguration/TrustedPeerCertificates/StoreType", "", out trustedStoreType) &&
                m_configurationServer.GetParameter(m_applicationConfigurationSection, "SecurityConfiguration/TrustedPeerCertificates/StorePath", "", out trustedStorePath))
            {
                securityConfiguration.TrustedPeerCertificates.StoreType = trustedStoreType;
                securityConfiguration.TrustedPeerCertificates.StorePath = trustedStorePath;
                securityConfiguration.TrustedPeerCertificates.TrustedCertificates = new CertificateIdentifierCollection();
            }

            string rejectedPath = "";
            string rejectedType = "";
            // The rejected-certificate store is created only when both its keys are present;
            // otherwise it is left unset.
            if (m_configurationServer.GetParameter(m_applicationConfigurationSection, "SecurityConfiguration/RejectedCertificateStore/StoreType", "", out rejectedType) &&
                m_configurationServer.GetParameter(m_applicationConfigurationSection, "SecurityConfiguration/RejectedCertificateStore/StorePath", "", out rejectedPath))
            {
                securityConfiguration.RejectedCertificateStore = new CertificateStoreIdentifier();
                securityConfiguration.RejectedCertificateStore.StoreType = rejectedType;
                securityConfiguration.RejectedCertificateStore.StorePath = rejectedPath;
            }            
        }

        /// <summary>
        /// Reads all entries in the global configuration file under the section "NamespaceTable"
        /// and sets the namespace indexes for these URIs accordingly. 
        /// </summary>
        private void ReadNamespaceTable()
        {
            // A new table replaces the old one each call. Keys "1", "2", … are read in order until
            // the first key that cannot be read. Example: with keys 1, 2 and 4 stored, only 1 and
            // 2 are loaded, because the gap at 3 ends the loop.
            m_runtimeClientNamespaceTable = new NamespaceTable();
            bool configExists = false;
            int index = 1;
            do
            {
                string namespaceUri;
                if (m_configurationServer.GetParameter(m_namespaceConfigurationSection, index.ToString(), "", out namespaceUri))
                {
                    m_runtimeClientNamespaceTable.Append(namespaceUri);
                    configExists = true;
                    index++;
                }
                else
                {
                    configExists = false;
                }
            } while (configExists);
        }

        /// <summary>
        /// Parses the connection configuration XML string for the configuration servers endpoint URL and the 
        /// the configured user identity (user name and password or user certificate and password).
        /// This method fetches all supported endpoints from the configured server and selects the target endpoint.
        /// </summary>
        /// <param name="xmlConfiguration"></param>
        private void ReadConnectionConfiguration(string xmlConfiguration)
        {
            try
            {
                // create validation handler
                XmlReaderSettings xmlSettings = new XmlReaderSettings();
                // The fragment is validated against ConnectionConfiguration.xsd in the
                // application's base directory. A schema error surfaces as
                // XmlSchemaValidationException and is mapped below.
                xmlSettings.ValidationType = ValidationType.Schema;
                xmlSettings.Schemas.Add(null, System.AppDomain.CurrentDomain.BaseDirectory + "ConnectionConfiguration.xsd");
                xmlSettings.IgnoreWhitespace = true;
                xmlSettings.IgnoreProcessingInstructions = true;
                xmlSettings.IgnoreComments = true;
                XmlReader xmlReader = XmlReader.Create(new StringReader(xmlConfiguration), xmlSettings);

                // Endpoint must be read before UserIdentity. AssertServerSupportsUserTokenPolicy
                // checks m_endpointDescription, which only ReadEndpoint assigns.
                xmlReader.ReadStartElement("ConnectionConfiguration");  // read the start node
                this.ReadEndpoint(xmlReader);
                this.ReadUserIdentity(xmlReader);
                xmlReader.ReadEndElement();  // read the end node
            }
            catch (System.Xml.Schema.XmlSchemaValidationException ex)
            {
                // Other exceptions, including the InvalidConfigurationException thrown by
                // ReadEndpoint, are not caught here and go on to the constructor.
                throw new InvalidConfigurationException("Could not validate the connection configuration XML fragment: " + ex.Message);
            }
            catch (XmlException ex)
            {
                throw new InvalidConfigurationException("Error while parsing the connection configuration: " + ex.Message);
            }
        }

        /// <summary>
        /// Parses the XML fragment for the server endpoint URL and optional security mode / policy. Then 
        /// it fetches all supported endpoints from the configured server and selects the target endpoint.
        /// </summary>
        /// <param name="reader"></param>
        private void ReadEndpoint(XmlReader reader)
        {
            // Inside Endpoint, the URL comes first, then an optional MessageSecurityMode, then an
            // optional SecurityPolicy, in that order.
            reader.ReadStartElement("Endpoint");
            string endpointUrl = reader.ReadElementContentAsString();
            Tracer.TraceInfo("Requested endpoint URL: {0}", endpointUrl);
            string mode = "";
            if (reader.IsStartElement("MessageSecurityMode"))
            {                
                mode = reader.ReadElementContentAsString();
            }
            Tracer.TraceInfo("Requested MessageSecurityMode: {0}", mode);

            string policy = "";
            if (reader.IsStartElement("SecurityPolicy"))
            {
                policy = reader.ReadElementContentAsString();
            }
            Tracer.TraceInfo("Requested SecurityPolicy: {0}", policy);

            reader.ReadEndElement();

            // select security mode
            MessageSecurityMode securityMode = MessageSecurityMode.Invalid;
            // A missing or unrecognized mode leaves Invalid, which below means endpoints are not
            // filtered by security mode.
            switch (mode)
            {
                case "None":
                    securityMode = MessageSecurityMode.None;
                    break;
                case "Sign":
                    securityMode = MessageSecurityMode.Sign;
                    break;
                case "SignAndEncrypt":
                    securityMode = MessageSecurityMode.SignAndEncrypt;
                    break;
            }

            // select security policy
            string securityPolicy = "";
            // Names are mapped to the stack's policy URIs. A missing or unrecognized name leaves
            // an empty string, which means endpoints are not filtered by policy.
            switch (policy)
            {
                case "None":
                    securityPolicy = SecurityPolicies.None;
                    break;
                case "Basic128":
                    securityPolicy = SecurityPolicies.Basic128;
                    break;
                case "Basic128Rsa15":
                    securityPolicy = SecurityPolicies.Basic128Rsa15;
                    break;
                case "Basic192":
                    securityPolicy = SecurityPolicies.Basic192;
                    break;
                case "Basic192Rsa15":
                    securityPolicy = SecurityPolicies.Basic192Rsa15;
                    break;
                case "Basic256":
                    securityPolicy = SecurityPolicies.Basic256;
                    break;
                case "Basic256Rsa15":
                    securityPolicy = SecurityPolicies.Basic256Rsa15;
                    break;
                case "Basic256Sha256":
                    securityPolicy = SecurityPolicies.Basic256Sha256;
                    break;
            }

            // fetch all endpoints and select target endpoint
            try
            {
                // The discovery client is built from the application configuration's transport
                // quotas and is disposed when this block ends.
                EndpointConfiguration endpointConfiguration = EndpointConfiguration.Create(m_applicationConfiguration);                
                using DiscoveryClient discoveryClient = DiscoveryClient.Create(new Uri(endpointUrl), endpointConfiguration);

                EndpointDescriptionCollection serverEndpoints;
                try
                {
                    // Passing null requests every endpoint without a transport profile filter. A
                    // service error here becomes a configuration error that keeps the server's
                    // message.
                    serverEndpoints = discoveryClient.GetEndpoints(null);
                }
                catch (ServiceResultException e)
                {
                    throw new InvalidConfigurationException("Could not fetch the supported server endpoints: " + e.Message);
                }
                Tracer.TraceInfo("Server provides {0} endpoints.", serverEndpoints.Count);

                EndpointDescription selectedEndpoint = null;
                // Endpoints that fail a requested mode or policy are skipped. Among the rest, the
                // one with the highest SecurityLevel wins, and the earlier one wins a tie.
                // Example: with only Sign requested and endpoints (None, level 0), (Sign/Basic256,
                // level 2), (Sign/Basic256Sha256, level 3), the third is chosen.
                foreach (EndpointDescription endpoint in serverEndpoints)
                {
                    Tracer.TraceInfo("\tEndpoint {0}, SecurityPolicy {1}, SecurityMode {2}, SecurityLevel {3}", endpoint.EndpointUrl, endpoint.SecurityPolicyUri, endpoint.SecurityMode.ToString(), endpoint.SecurityLevel.ToString());
                    if (securityMode != MessageSecurityMode.Invalid)
                    {
                        if (endpoint.SecurityMode != securityMode)
                        {
                            continue;
                        }
                    }
                    if (securityPolicy.Length > 0)
                    {
                        if (endpoint.SecurityPolicyUri != securityPolicy)
                        {
                            continue;
                        }
                    }
                    
                    if (selectedEndpoint == null)
                    {
                        selectedEndpoint = endpoint;
                    }
                    else
                    {
                        if (endpoint.SecurityLevel > selectedEndpoint.SecurityLevel)
                        {
                            selectedEndpoint = endpoint;
                        }
                    }
                }
                // No endpoint matched the requested filters, or the server returned none.
                if (selectedEndpoint == null)
                {
                    throw new InvalidConfigurationException(String.Format("The server {0} does not provide a suitable endpoint", endpointUrl));
                }

                m_endpointDescription = selectedEndpoint;
                Tracer.TraceInfo("Selected endpoint {0}, SecurityPolicy {1}, SecurityMode {2}, SecurityLevel {3}", selectedEndpoint.EndpointUrl, selectedEndpoint.SecurityPolicyUri, selectedEndpoint.SecurityMode.ToString(), selectedEndpoint.SecurityLevel.ToString());
            }
            catch (InvalidConfigurationException)
            {
                // The specific message from the checks above is kept.
                throw;
            }
            catch (Exception e)
            {
                // Other failures, such as a malformed endpoint URL in new Uri, are reported as a
                // failed endpoint fetch.
                throw new InvalidConfigurationException("Could not fetch the supported server endpoints: " + e.Message);
            }
         }

        /// <summary>
        /// Parses the XML fragment for the user identity (user name and password or user certificate and password).
        /// </summary>
        /// <param name="reader"></param>
        private void ReadUserIdentity(XmlReader reader)
        {
            // The UserIdentity element is optional; without it the session uses the anonymous
            // identity created below.
            if (reader.IsStartElement("UserIdentity"))
            {
                reader.ReadStartElement("UserIdentity");

                if (reader.IsStartElement("UsernamePasswordIdentifier"))
                {
                    this.ReadUsernamePasswordIdentifier(reader);
                }
                else if (reader.IsStartElement("CertificateIdentifier"))
                {
                    this.ReadCertificateIdentifier(reader);
                }

                reader.ReadEndElement();
            }
            else
            {
                m_userIdentity = new EquatableUserIdentity();
            }
        }

        /// <summary>
        /// Parses the XML fragment for the user certificate and password.
        /// </summary>
        /// <param name="reader"></param>
        private void ReadCertificateIdentifier(XmlReader reader)
        {
            // The token type is checked before any XML is consumed or a store is opened, so an
            // unsupported type fails early.
            AssertServerSupportsUserTokenPolicy(UserTokenType.Certificate);
            reader.ReadStartElement("CertificateIdentifier");
            // The child elements are read by position (store type, store path, subject name, key
            // password), and their names are not checked here.
            string storeType = reader.ReadElementContentAsString();
            string storePath = reader.ReadElementContentAsString();
            string name = reader.ReadElementContentAsString();
            string keyPassword = reader.ReadElementContentAsString();
            reader.ReadEndElement();
            Tracer.TraceInfo("Requested certificate subject: {0}", name);
          
            X509Certificate2 listedCert = null;
            // The store is disposed when the method returns, including when it throws.
            using var store = Opc.Ua.CertificateStoreIdentifier.CreateStore(storeType);
            store.Open(storePath);
            X509Certificate2Collection certCollection = store.Enumerate();
            foreach (X509Certificate2 entry in certCollection)
            {
                // The full subject distinguished name must match exactly and with case; the first
                // matching certificate is used.
                if (entry.SubjectName.Name.Equals(name))
                {
                    listedCert = entry;
                    break;
                }
            }
            if (listedCert == null)
            {
                throw new InvalidConfigurationException("Could not find the provided certificate for user authentication.");
            }
            
            try
            {
                // The certificate is reloaded from its private key file with the given password so
                // that it carries the private key. A wrong password raises CryptographicException,
                // which is reported as a configuration error.
                string privateKeyFilePath = store.GetPrivateKeyFilePath(listedCert.Thumbprint);
                listedCert = new X509Certificate2(privateKeyFilePath, keyPassword);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new InvalidConfigurationException("Error while accessing the user authentication certificate with the provided password: " + e.Message);
            }
            // A certificate without a private key cannot be used for user authentication, so
            // construction stops here.
            if (listedCert.HasPrivateKey == false)
            {
                throw new InvalidConfigurationException("The private key for the provided user authentication certificate could not be found." +
                    "Make sure the OPC UA Client has access to the private key.");
            }
            CertificateIdentifier certificateIdentifier = new CertificateIdentifier(listedCert);
            m_userIdentity = new EquatableUserIdentity(certificateIdentifier);
        }

        /// <summary>
        /// Parses the XML fragment for the user name and password.
        /// </summary>
        /// <param name="reader"></param>
        private void ReadUsernamePasswordIdentifier(XmlReader reader)
        {
            // The server must offer a user-name token policy on the selected endpoint before the
            // credentials are read.
            AssertServerSupportsUserTokenPolicy(UserTokenType.UserName);

            reader.ReadStartElement("UsernamePasswordIdentifier");
            // The user name and password are read by position; only the user name is traced.
            string userName = reader.ReadElementContentAsString();
            string password = reader.ReadElementContentAsString();
            reader.ReadEndElement();
            Tracer.TraceInfo("Requested username: {0}", userName);

            m_userIdentity = new EquatableUserIdentity(userName, password);   
        }

        /// <summary>
        /// Tests weather the requested user token is supported.
        /// </summary>
        /// <param name="userTokenType">the requested user token (encryption) method</param>
        private void AssertServerSupportsUserTokenPolicy(UserTokenType userTokenType)
        {
            bool found = false;
            // This relies on ReadEndpoint having set m_endpointDescription. It passes if any user
            // token policy of the endpoint has the requested token type.
            foreach (UserTokenPolicy policy in m_endpointDescription.UserIdentityTokens)
            {
                if (policy.TokenType == userTokenType)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                throw new InvalidConfigurationException("The server does not support the requested authentification mode " + userTokenType.ToString());
            }
        }
        #endregion
        
        #region private members
        /// <summary>
        /// These section names are the keys under which the configuration server stores security
        /// settings and namespace URIs.
        /// </summary>
        private const string m_applicationConfigurationSection = "ApplicationConfiguration";
        private const string m_namespaceConfigurationSection = "NamespaceTable";

        // application configuration information
        private ApplicationConfiguration m_applicationConfiguration;
        // client endpoint information
        private EndpointDescription m_endpointDescription;
        // client namespace indexes        
        private NamespaceTable m_runtimeClientNamespaceTable;
        // configured user identity        
        private EquatableUserIdentity m_userIdentity;

        /// <summary>
        /// Every instance reads and writes through the same ConfigurationServer singleton.
        /// </summary>
        private ConfigurationServer m_configurationServer = ConfigurationServer.Instance;
        /// <summary>
        /// Static so that every ConfigurationProvider instance locks on the same object when it
        /// touches the stored namespace table.
        /// </summary>
        private static object s_namespaceTableLock = new object();
        #endregion
    }
}
