/*
 * Exposes a UA client session to COM callers through two interfaces: INSInfo2 for browsing the
 * server's address space and IVar2 for reading, writing and cyclically reading variables. Each
 * instance starts in the Created state. The first ChangePosition call opens the session and
 * requests the browsing and data-access services, and only then do the other calls have anything
 * to work on. Browsing calls then go to an AddressSpaceBrowser and the browsing service, one-shot
 * reads and writes go to the data-access service, and cyclic reads go to a subscription manager.
 * Integer server handles map to element identifiers through a per-instance HandleProvider. Every
 * interface method catches its exceptions, turns them into HRESULT codes, and reports per-item
 * codes through pErrors where the signature has one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Siemens.MELBOURNE_Lib;
using UAWrapper.UAClient;
using UAWrapper.Utilities;

namespace UAWrapper.RuntimeServer
{
    /// <summary>
    /// COM-visible class registered under a fixed class id and ProgId. Its mutable fields are per
    /// instance, apart from the static factories and the root identifier, which all instances
    /// share.
    /// </summary>
    [Guid("5FD6E301-E66E-4e7b-85A0-3B0195F97DED")]
    [ProgId("OPC.UAWrapper")]
    public class RuntimeServer : INSInfo2, IVar2
    {
        #region Enumerations

        /// <summary>
        /// Two-step lifecycle for one instance. ChangeState allows only Created to Initialized, so
        /// once a session is open the state cannot change again.
        /// </summary>
        private enum RuntimeServerState
        {
            Created,
            Initialized
        };

        #endregion

        #region Constants

        /// <summary>
        /// Standard COM HRESULT values. A caller treats 0 as success and any negative value as
        /// failure.
        /// </summary>
        private const int S_OK = 0;
        /// <summary>
        /// The unchecked cast is needed because the hex literal is larger than int.MaxValue. It
        /// keeps the bit pattern and gives a negative int, which is how failure HRESULTs look as
        /// Int32.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);
        /// <summary>
        /// Returned by the interface members that perform no work and only report this code.
        /// </summary>
        private const int E_NOTIMPL = unchecked((int)0x80004001);

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// COM activation needs a public parameterless constructor. This one wires in the UA client
        /// factory and the node identifier factory as the defaults.
        /// </summary>
        public RuntimeServer()
            : this(new UAClientFactory(), new NodeIdentifierFactory())
        {

        }

        /// <summary>
        /// Constructor with injectable factories. The static factories and root identifier are
        /// filled only while both are still null, so whichever instance is built first decides them
        /// for the whole process. Factories passed to any later instance are traced and then
        /// ignored. The handle provider, by contrast, is always created fresh.
        /// </summary>
        internal RuntimeServer(AbstractClientFactory clientFactory, AbstractElementIdentifierFactory idFactory)
        {
            Tracer.Trace0("ct RuntimeServer (client factory: {0})", clientFactory.ToString());
            // The lock makes the check-then-assign of the shared statics atomic, so two threads
            // constructing at the same time cannot both write them.
            lock (s_syncObject)
            {
                if (s_clientFactory == null && s_idFactory == null)
                {
                    s_clientFactory = clientFactory;
                    s_idFactory = idFactory;
                    // The root identifier is cached once so ElementIdentifierToName can compare
                    // any identifier against it without asking the factory again.
                    s_rootElementId = idFactory.CreateRootElementIdentifier();
                }
            }
            // Each instance has its own handle provider. A server handle from one COM object
            // therefore means nothing to another one.
            m_serverHandleProvider = new HandleProvider<IUniqueElementIdentifier>();
        }

        /// <summary>
        /// Finalizer that closes the session only when InitializeClient opened one. Both exception
        /// handlers trace and swallow the error, because an exception escaping a finalizer ends the
        /// process.
        /// </summary>
        ~RuntimeServer()
        {
            if (m_session != null && m_client != null)
            {
                try
                {
                    m_client.CloseSession(m_session);
                }
                catch (ServiceException serviceEx)
                {
                    Tracer.TraceError("RuntimeServer.~RuntimeServer Exception 0x{0:X} '{1}'", serviceEx.ServiceResult, serviceEx.Message);
                }
                catch (Exception ex)
                {
                    Tracer.TraceError("RuntimeServer.~RuntimeServer Exception 0x{0:X} '{1}'", E_FAIL, ex.Message);
                }
            }

            Tracer.Trace0("dt RuntimeServer");
        }

        #endregion

        #region INSInfo2

        /// <summary>
        /// Serves two purposes depending on state. In Created it turns the element name into a
        /// client configuration and initializes. In Initialized it moves the browse position down
        /// into a named child, up one level, or straight to an element given by automation name.
        /// The ID argument is not read.
        /// </summary>
        int INSInfo2.ChangePosition(string ElementName /* [in] */, object ID /* [in] */, tagNS2_MoveDirection Direction /* [in] */)
        {
            Tracer.ToplevelCall_In("INSInfo2.ChangePosition");
            int hr = E_FAIL;

            try
            {
                // Both states are accepted here, unlike every other state-checked method, because
                // this is the call that performs initialization.
                AssertState(RuntimeServerState.Initialized, RuntimeServerState.Created);
                if (m_state == RuntimeServerState.Initialized)
                {
                    // A Direction value that matches none of the cases skips the switch and still
                    // returns S_OK.
                    switch (Direction)
                    {
                        case tagNS2_MoveDirection.NS2_DOWN:
                            AssertNotNull(ElementName, "ElementName");
                            m_addressSpaceBrowser.BrowseDown(ElementName);
                            break;
                        case tagNS2_MoveDirection.NS2_UP:
                            m_addressSpaceBrowser.BrowseUp();
                            break;
                        // Going to an element resolves the name as an automation name, so an empty
                        // string moves the browser to the root identifier.
                        case tagNS2_MoveDirection.NS2_TO_ELEMENT:
                            AssertNotNull(ElementName, "ElementName");
                            IUniqueElementIdentifier id = ElementNameToIdentifier(ElementName, (int)NS2_FullNameConstants.NS2_AUTOMATION_NAME);
                            m_addressSpaceBrowser.BrowseTo(id);
                            break;
                    }
                    hr = S_OK;
                }
                else if (m_state == RuntimeServerState.Created)
                {
                    // before initialization, the element name carries the client configuration
                    AssertNotNull(ElementName, "ElementName");
                    // ChangeState runs only after InitializeClient returns normally. If opening
                    // the session throws, the state stays Created and a later ChangePosition can
                    // try again with another configuration.
                    InitializeClient(ElementName);
                    ChangeState(RuntimeServerState.Initialized);
                    hr = S_OK;
                }
            }
            catch (ServiceException serviceEx)
            {
                // A ServiceException carries its own HRESULT, so it is passed through unchanged
                // instead of being reduced to a generic code.
                hr = serviceEx.ServiceResult;
                Tracer.TraceError("INSInfo2.ChangePosition Exception 0x{0:X} '{1}'", hr, serviceEx.Message);
            }
            catch (Exception ex)
            {
                // Other exceptions are converted to a code through Marshal.GetExceptionCode for
                // the exception currently being handled.
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("INSInfo2.ChangePosition Exception 0x{0:X} '{1}'", hr, ex.Message);
            }

            Tracer.ToplevelCall_Out("INSInfo2.ChangePosition", hr);
            return hr;
        }

        /// <summary>
        /// Reads attribute values for one element. The element is named by ElementName, interpreted
        /// according to FullName, or is the current browse position when the name is empty. Values
        /// come back in the order of the requested attribute ids. The per-attribute result codes
        /// from the browsing service become pErrors, and its conclusive result becomes the return
        /// value.
        /// </summary>
        int INSInfo2.GetDescription(string ElementName /* [in] */, object ID /* [in] */, int FullName /* [in] */, object AttributeIDs /* [in] */, out object Attributes /* [out] */, out object pErrors /* [out] */)
        {
            Tracer.ToplevelCall_In("INSInfo2.GetDescription");
            Attributes = pErrors = null;
            ServiceResults serviceResults = new ServiceResults();

            try
            {
                AssertState(RuntimeServerState.Initialized);
                AssertNotNull(ElementName, "ElementName");
                AssertNotNull(AttributeIDs, "AttributeIDs");

                int[] attributeIDs = null;
                // COM callers may pass either an integer array or a single integer. A scalar is
                // wrapped into a one-element array so the query path is the same. Any other array
                // type fails the cast and ends up in the generic catch.
                if (AttributeIDs.GetType().IsArray)
                {
                    attributeIDs = (int[])AttributeIDs;
                }
                else
                {
                    attributeIDs = new int[1];
                    attributeIDs[0] = (int)AttributeIDs;
                }

                IUniqueElementIdentifier elementId = null;
                // An empty name here means the current browse position. Through
                // ElementNameToIdentifier with an automation name, the same empty string would
                // mean the root instead.
                if (ElementName.Length == 0)
                {
                    elementId = m_addressSpaceBrowser.GetCurrentPosition();
                }
                else
                {
                    elementId = ElementNameToIdentifier(ElementName, FullName);
                }
                AttributeValuesResult readResult = m_addressSpaceBrowsingService.QueryAttributeValues(elementId, new List<int>(attributeIDs));
                Attributes = readResult.Values.ToArray();
                serviceResults = readResult.ServiceResults;
            }
            catch (ServiceException serviceEx)
            {
                serviceResults.ConclusiveResult = serviceEx.ServiceResult;
                Tracer.TraceError("INSInfo2.GetDescription Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, serviceEx.Message);
            }
            catch (Exception ex)
            {
                serviceResults.ConclusiveResult = Marshal.GetExceptionCode();
                Tracer.TraceError("INSInfo2.GetDescription Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, ex.Message);
            }
            finally
            {
                // The finally block makes sure pErrors is always assigned. After an exception it
                // holds whatever per-item results were gathered, which is none if the failure came
                // before the query returned.
                pErrors = serviceResults.Results.ToArray();
            }

            Tracer.ToplevelCall_Out("INSInfo2.GetDescription", serviceResults.ConclusiveResult);
            return serviceResults.ConclusiveResult;
        }

        /// <summary>
        /// Maps runtime names back to element names without calling the server: each name is copied
        /// unchanged with an S_OK result. For example, ["a","b"] gives ElementNames ["a","b"] and
        /// pErrors [0,0]. IDs stays null.
        /// </summary>
        int INSInfo2.GetElementName(object RuntimeNames /* [in] */, out object ElementNames /* [out] */, out object IDs /* [out] */, out object pErrors /* [out] */)
        {
            Tracer.ToplevelCall_In("INSInfo2.GetElementName");
            ServiceResults serviceResults = new ServiceResults();
            ElementNames = IDs = null;
            pErrors = null;

            try
            {
                AssertState(RuntimeServerState.Initialized);
                AssertNotNull(RuntimeNames, "RuntimeNames");

                string[] runtimeNames = null;
                // Accepts a single string or a string array, normalized to an array the same way
                // as in the other list-taking methods.
                if (RuntimeNames.GetType().IsArray)
                {
                    runtimeNames = (string[])RuntimeNames;
                }
                else
                {
                    runtimeNames = new string[1];
                    runtimeNames[0] = (string)RuntimeNames;
                }

                string[] elementNames = new string[runtimeNames.Length];
                for (int i = 0; i < runtimeNames.Length; i++)
                {
                    elementNames[i] = runtimeNames[i];
                    serviceResults.AddResult(S_OK);
                }
                ElementNames = elementNames;
            }
            catch (ServiceException serviceEx)
            {
                serviceResults.ConclusiveResult = serviceEx.ServiceResult;
                Tracer.TraceError("INSInfo2.GetElementName Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, serviceEx.Message);
            }
            catch (Exception ex)
            {
                serviceResults.ConclusiveResult = Marshal.GetExceptionCode();
                Tracer.TraceError("INSInfo2.GetElementName Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, ex.Message);
            }
            finally
            {
                pErrors = serviceResults.Results.ToArray();
            }

            Tracer.ToplevelCall_Out("INSInfo2.GetElementName", serviceResults.ConclusiveResult);
            return serviceResults.ConclusiveResult;
        }

        /// <summary>
        /// Returns a browse enumerator from the AddressSpaceBrowser, filtered and ordered as
        /// requested. The return type is the enumerator interface, not an HRESULT, so on any
        /// failure the caller receives null and the failure code only goes to the trace.
        /// </summary>
        INSEntries2 INSInfo2.GetNSEntries(string Filter /* [in] */, NS2_BrowseModeConstants Ordering /* [in] */, object SpecType /* [in] */, int AttributeID /* [in] */)
        {
            Tracer.ToplevelCall_In("INSInfo2.GetNSEntries");
            int hr = E_FAIL;
            INSEntries2 result = null;

            try
            {
                AssertState(RuntimeServerState.Initialized);
                result = m_addressSpaceBrowser.GetEnumerator(Filter, Ordering);
                hr = S_OK;
            }
            catch (ServiceException serviceEx)
            {
                hr = serviceEx.ServiceResult;
                Tracer.TraceError("INSInfo2.GetNSEntries Exception 0x{0:X} '{1}'", hr, serviceEx.Message);
            }
            catch (Exception ex)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("INSInfo2.GetNSEntries Exception 0x{0:X} '{1}'", hr, ex.Message);
            }

            Tracer.ToplevelCall_Out("INSInfo2.GetNSEntries", hr);
            return result;
        }

        /// <summary>
        /// Reports a position as a path string. A null name means the current browse position, and
        /// any other name is resolved as a symbolic name through the browser. The result is empty
        /// for the root and the identifier's string form for everything else.
        /// </summary>
        int INSInfo2.GetPosition(string ElementName /* [in] */, object ID /* [in] */, out string FullPath /* [out] */)
        {
            Tracer.ToplevelCall_In("INSInfo2.GetPosition");
            FullPath = null;
            int hr = E_FAIL;

            try
            {
                IUniqueElementIdentifier elementId = null;
                // Only null selects the current position here. An empty string goes through
                // symbolic-name resolution and is looked up by the browser.
                if (ElementName == null)
                {
                    elementId = m_addressSpaceBrowser.GetCurrentPosition();
                    // hr is set to S_OK before the path is built. If ElementIdentifierToName then
                    // throws, the catch blocks overwrite it.
                    hr = S_OK;
                }
                else
                {
                    elementId = ElementNameToIdentifier(ElementName, (int)NS2_FullNameConstants.NS2_SYMBOLIC_NAME);
                    hr = S_OK;
                }
                // The name is derived from the identifier, so the root maps back to the empty
                // string that ElementNameToIdentifier accepts for it.
                FullPath = ElementIdentifierToName(elementId);
            }
            catch (ServiceException serviceEx)
            {
                hr = serviceEx.ServiceResult;
                Tracer.TraceError("INSInfo2.GetPosition Exception 0x{0:X} '{1}'", hr, serviceEx.Message);
            }
            catch (Exception ex)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("INSInfo2.GetPosition Exception 0x{0:X} '{1}'", hr, ex.Message);
            }

            Tracer.ToplevelCall_Out("INSInfo2.GetPosition", hr);
            return hr;
        }

        /// <summary>
        /// For symbolic names, each element is resolved through the browser and its identifier's
        /// string is returned as the runtime name. For any other FullName value the names are
        /// echoed back unchanged with S_OK.
        /// </summary>
        int INSInfo2.GetRuntimeName(object ElementNames /* [in] */, object IDs /* [in] */, int FullName /* [in] */, out object RuntimeNames /* [out] */, out object pErrors /* [out] */)
        {
            Tracer.ToplevelCall_In("INSInfo2.GetRuntimeName");
            RuntimeNames = pErrors = null;
            ServiceResults serviceResults = new ServiceResults();

            try
            {
                AssertState(RuntimeServerState.Initialized);
                AssertNotNull(ElementNames, "ElementNames");

                string[] elementNames = null;
                // Normalizes a single string or a string array to an array; the output array has
                // the same length and index order.
                if (ElementNames.GetType().IsArray)
                {
                    elementNames = (string[])ElementNames;
                }
                else
                {
                    elementNames = new string[1];
                    elementNames[0] = (string)ElementNames;
                }
                string[] runtimeNames = new string[elementNames.Length];

                if (FullName == (int)NS2_FullNameConstants.NS2_SYMBOLIC_NAME)
                {
                    // A ServiceException for one element is recorded for that index and the loop
                    // goes on, leaving that runtime name null. For example, symbolic ["x","bad"]
                    // with "bad" failing gives [identifier of x, null] and pErrors [0, code of the
                    // failure]. Any other exception type leaves the loop and fails the whole call.
                    for (int i = 0; i < elementNames.Length; i++)
                    {
                        try
                        {
                            IUniqueElementIdentifier elementId = ElementNameToIdentifier(elementNames[i], (int)NS2_FullNameConstants.NS2_SYMBOLIC_NAME);
                            runtimeNames[i] = elementId.ToString();
                            serviceResults.AddResult(S_OK);
                        }
                        catch (ServiceException serviceEx)
                        {
                            serviceResults.AddResult(serviceEx.ServiceResult);
                            Tracer.TraceError("INSInfo2.GetRuntimeName Exception 0x{0:X} '{1}'", serviceEx.ServiceResult, serviceEx.Message);
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < elementNames.Length; i++)
                    {
                        runtimeNames[i] = elementNames[i];
                        serviceResults.AddResult(S_OK);
                    }
                }
                RuntimeNames = runtimeNames;
            }
            catch (ServiceException serviceEx)
            {
                serviceResults.ConclusiveResult = serviceEx.ServiceResult;
                Tracer.TraceError("INSInfo2.GetRuntimeName Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, serviceEx.Message);
            }
            catch (Exception ex)
            {
                serviceResults.ConclusiveResult = Marshal.GetExceptionCode();
                Tracer.TraceError("INSInfo2.GetRuntimeName Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, ex.Message);
            }
            finally
            {
                pErrors = serviceResults.Results.ToArray();
            }

            Tracer.ToplevelCall_Out("INSInfo2.GetRuntimeName", serviceResults.ConclusiveResult);
            return serviceResults.ConclusiveResult;
        }

        /// <summary>
        /// Answers an address lookup by reusing GetRuntimeName. The absolute addresses are the
        /// runtime names, and the per-element codes are taken over as this call's pErrors.
        /// ServerNames stays null.
        /// </summary>
        int INSInfo2.LookupVar(object ElementNames /* [in] */, object IDs /* [in] */, int FullName /* [in] */, out object ServerNames /* [out] */, out object absoluteAddresses /* [out] */, out object pErrors /* [out] */)
        {
            Tracer.ToplevelCall_In("INSInfo2.LookupVar");
            ServiceResults serviceResults = new ServiceResults();
            ServerNames = absoluteAddresses = null;
            pErrors = null;

            try
            {
                AssertState(RuntimeServerState.Initialized);
                AssertNotNull(ElementNames, "ElementNames");
                string[] elementNames = null;
                if (ElementNames.GetType().IsArray)
                {
                    elementNames = (string[])ElementNames;
                }
                else
                {
                    elementNames = new string[1];
                    elementNames[0] = (string)ElementNames;
                }
                // Explicit interface members can only be called through a reference of the
                // interface type, so this is held in an INSInfo2 variable.
                INSInfo2 myself = this;

                // the absolute address cannot be queried from the UA server,
                // so the runtime names are returned as the absolute addresses
                myself.GetRuntimeName(ElementNames, IDs, FullName, out absoluteAddresses, out pErrors);

                // just use the error codes from GetRuntimeName() for this method
                if (pErrors != null)
                {
                    // GetRuntimeName always fills pErrors with an int array in its finally block.
                    // Its entries are copied into this call's own result set, and this method's
                    // finally block then writes that set back to pErrors.
                    int[] errors = (int[])pErrors;
                    foreach (int error in errors)
                    {
                        serviceResults.AddResult(error);
                    }
                }
            }
            catch (ServiceException serviceEx)
            {
                serviceResults.ConclusiveResult = serviceEx.ServiceResult;
                Tracer.TraceError("INSInfo2.LookupVar Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, serviceEx.Message);
            }
            catch (Exception ex)
            {
                serviceResults.ConclusiveResult = Marshal.GetExceptionCode();
                Tracer.TraceError("INSInfo2.LookupVar Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, ex.Message);
            }
            finally
            {
                pErrors = serviceResults.Results.ToArray();
            }

            Tracer.ToplevelCall_Out("INSInfo2.LookupVar", serviceResults.ConclusiveResult);
            return serviceResults.ConclusiveResult;
        }

        /// <summary>
        /// Lists the attributes an element supports as three parallel arrays: attribute id, data
        /// type as an int, and description, all in the same index order. A non-empty name is
        /// resolved according to FullName and passed to the browsing service.
        /// </summary>
        int INSInfo2.QueryAttributeIDs(string ElementName /* [in] */, object ID /* [in] */, int FullName /* [in] */, out object AttributeIDs /* [out] */, out object VarTypes /* [out] */, out object Descriptions /* [out] */)
        {
            Tracer.ToplevelCall_In("INSInfo2.QueryAttributeIDs");
            int hr = E_FAIL;
            AttributeIDs = VarTypes = null;
            Descriptions = null;

            try
            {
                AssertState(RuntimeServerState.Initialized);
                // The null check has to come before the Length test, which would otherwise throw a
                // NullReferenceException rather than the ArgumentNullException named after the
                // parameter.
                AssertNotNull(ElementName, "ElementName");

                List<AttributeDescription> attributeDescriptions = null;
                if (ElementName.Length == 0)
                {
                    // for the root element, all available attributes are returned
                    attributeDescriptions = new List<AttributeDescription>(AttributeDescription.AllAvailableAttributes);
                }
                else
                {
                    IUniqueElementIdentifier elementId = ElementNameToIdentifier(ElementName, FullName);
                    attributeDescriptions = m_addressSpaceBrowsingService.QueryAvailableAttributes(elementId);
                }

                // The arrays are sized from the description count, so two descriptions give three
                // arrays of length 2, with index i describing the same attribute in each.
                int[] attributeIds = new int[attributeDescriptions.Count];
                int[] dataTypes = new int[attributeDescriptions.Count];
                string[] descriptions = new string[attributeDescriptions.Count];
                for (int i = 0; i < attributeDescriptions.Count; i++)
                {
                    attributeIds[i] = attributeDescriptions[i].Id;
                    dataTypes[i] = (int)attributeDescriptions[i].DataType;
                    descriptions[i] = attributeDescriptions[i].Description;
                }

                AttributeIDs = attributeIds;
                VarTypes = dataTypes;
                Descriptions = descriptions;

                hr = S_OK;
            }
            catch (ServiceException serviceEx)
            {
                hr = serviceEx.ServiceResult;
                Tracer.TraceError("INSInfo2.QueryAttributeIDs Exception 0x{0:X} '{1}'", hr, serviceEx.Message);
            }
            catch (Exception ex)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("INSInfo2.QueryAttributeIDs Exception 0x{0:X} '{1}'", hr, ex.Message);
            }

            Tracer.ToplevelCall_Out("INSInfo2.QueryAttributeIDs", hr);
            return hr;
        }

        /// <summary>
        /// Cookie is set before returning because C# requires every out parameter to be assigned on
        /// every path.
        /// </summary>
        int INSInfo2.RegisterForRequest(string Prefix /* [in] */, IRegisterCallback2 pCB /* [in] */, object pDisp /* [in] */, out int Cookie /* [out] */)
        {
            Tracer.ToplevelCall_In("INSInfo2.RegisterForRequest");
            Cookie = 0;
            Tracer.ToplevelCall_Out("INSInfo2.RegisterForRequest", E_NOTIMPL);
            return E_NOTIMPL;
        }

        int INSInfo2.UnregisterForRequest(int Cookie /* [in] */)
        {
            Tracer.ToplevelCall_In("INSInfo2.UnregisterForRequest");
            Tracer.ToplevelCall_Out("INSInfo2.UnregisterForRequest", E_NOTIMPL);
            return E_NOTIMPL;
        }

        #endregion

        #region IVar2

        /// <summary>
        /// Asks the data-access service to revise each requested update rate independently. A
        /// failure for one rate leaves its revised entry at the array default of 0 and records the
        /// error code. There is no pErrors parameter, so the per-item codes only decide the
        /// HRESULT.
        /// </summary>
        int IVar2.CalculateRequestRates(object RequestedUpdateRates /* [in] */, out object pRevisedUpdateRates /* [out] */)
        {
            Tracer.ToplevelCall_In("IVar2.CalculateRequestRates");
            pRevisedUpdateRates = null;
            int hr = E_FAIL;

            try
            {
                AssertState(RuntimeServerState.Initialized);
                AssertNotNull(RequestedUpdateRates, "RequestedUpdateRates");

                ServiceResults serviceResults = new ServiceResults();
                // The input must be an integer array, because no scalar form is accepted here. Any
                // other value fails the cast and the outer catch returns E_FAIL.
                int[] requestedUpdateRates = (int[])RequestedUpdateRates;
                int[] revisedUpdateRates = new int[requestedUpdateRates.Length];
                for (int i = 0; i < requestedUpdateRates.Length; ++i)
                {
                    try
                    {
                        revisedUpdateRates[i] = m_dataAccessService.CalculateSubscriptionUpdateRate(requestedUpdateRates[i]);
                        serviceResults.AddResult(S_OK);

                        Tracer.TraceInfo("IVar2.CalculateRequestRates: Request update rate={0}, revised update rate={1}", requestedUpdateRates[i], revisedUpdateRates[i]);
                    }
                    catch (ServiceException serviceEx)
                    {
                        serviceResults.AddResult(serviceEx.ServiceResult);
                        Tracer.TraceError("IVar2.CalculateRequestRates Exception 0x{0:X} '{1}'", serviceEx.ServiceResult, serviceEx.Message);
                    }
                    catch (Exception ex)
                    {
                        serviceResults.AddResult(Marshal.GetExceptionCode());
                        Tracer.TraceError("IVar2.CalculateRequestRates Exception 0x{0:X} '{1}'", Marshal.GetExceptionCode(), ex.Message);
                    }
                }

                pRevisedUpdateRates = revisedUpdateRates;

                // NOTE: According to spec, the services result must be returned as HRESULT even if MELBOURNE fills the pErrors out-param. Why this is as is
                // is beyond my understanding, so we better try to stay consistent w/ this behaviour...
                if (serviceResults.ConclusiveResult == S_OK)
                {
                    hr = S_OK;
                }
                else
                {
                    hr = E_FAIL;
                }
            }
            catch (Exception ex)
            {
                hr = E_FAIL;
                Tracer.TraceError("IVar2.CalculateRequestRates Exception 0x{0:X} '{1}'", hr, ex.Message);
            }

            Tracer.ToplevelCall_Out("IVar2.CalculateRequestRates", hr);
            return hr;
        }

        /// <summary>
        /// Deletes the subscription whose id ReadVarCyclic returned through pReqID. Errors from the
        /// subscription manager come back as this call's HRESULT.
        /// </summary>
        int IVar2.Cancel(int ReqID /* [in] */)
        {
            Tracer.ToplevelCall_In("IVar2.Cancel");
            int hr = E_FAIL;

            try
            {
                AssertState(RuntimeServerState.Initialized);
                m_subscriptionManager.RemoveSubscription(ReqID);

                hr = S_OK;
            }
            catch (ServiceException serviceEx)
            {
                hr = serviceEx.ServiceResult;
                Tracer.TraceError("IVar2.Cancel Exception 0x{0:X} '{1}'", hr, serviceEx.Message);
            }
            catch (Exception ex)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("IVar2.Cancel Exception 0x{0:X} '{1}'", hr, ex.Message);
            }

            Tracer.ToplevelCall_Out("IVar2.Cancel", hr);
            return hr;
        }

        /// <summary>
        /// Resolves each name as an automation name, reads its canonical data type and access
        /// rights, and hands out an integer server handle for later ReadVar, WriteVar and
        /// ReadVarCyclic calls. The incoming ServerHandles value is not read: it is replaced by the
        /// new handle array. Entries that failed keep handle 0.
        /// </summary>
        int IVar2.LookupVariables(ref object ServerHandles /* [in, out] */, ref object pNames /* [in, out] */, out object pVarTypes /* [out] */, out object pAccessRights /* [out] */, out object pErrors /* [out] */)
        {
            Tracer.ToplevelCall_In("IVar2.LookupVariables");
            ServiceResults serviceResults = new ServiceResults();
            pVarTypes = pAccessRights = null;
            pErrors = null;

            try
            {
                AssertState(RuntimeServerState.Initialized);
                AssertNotNull(pNames, "pNames");

                string[] names = null;
                if (pNames.GetType().IsArray)
                {
                    names = (string[])pNames;
                }
                else
                {
                    names = new string[1];
                    names[0] = (string)pNames;
                }

                short[] varTypes = new short[names.Length];
                int[] accessRights = new int[names.Length];
                int[] serverHandles = new int[names.Length];
                // Each name is handled in its own try block, so one bad name costs only its own
                // slot and the remaining names are still processed.
                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        IUniqueElementIdentifier elementId = ElementNameToIdentifier(names[i], (int)NS2_FullNameConstants.NS2_AUTOMATION_NAME);
                        // The order of the two attribute ids fixes the order of the values:
                        // Values[0] is the data type and Values[1] the access rights, as read
                        // below.
                        AttributeValuesResult result = m_addressSpaceBrowsingService.QueryAttributeValues(elementId, new List<int>(new int[] { AttributeDescription.CanonicalDataType.Id, AttributeDescription.AccessRights.Id }));
                        // A read that is not fully successful is turned into an exception so it
                        // takes the same per-item failure path as a resolution error.
                        if (result.ServiceResults.ConclusiveResult != S_OK)
                        {
                            throw new ServiceException(E_FAIL, string.Format("Could not fetch attribute values for element id {0}.", elementId.ToString()));
                        }
                        // An element that already has a handle gets the same one back. Looking up
                        // the same name twice therefore returns equal handles rather than
                        // acquiring a second one.
                        if (m_serverHandleProvider.HasHandleValue(elementId))
                        {
                            serverHandles[i] = m_serverHandleProvider.GetAcquiredHandle(elementId);
                        }
                        else
                        {
                            serverHandles[i] = m_serverHandleProvider.AcquireHandle(elementId);
                        }
                        // The casts expect the data type as a short and the access rights as an
                        // int. A value of another type throws an InvalidCastException, which goes
                        // to the per-item catch.
                        varTypes[i] = (short)result.Values[0];
                        accessRights[i] = (int)result.Values[1];
                        serviceResults.AddResult(S_OK);
                    }
                    catch (Exception ex)
                    {
                        // Every per-item failure, whatever its cause, gives the same output: data
                        // type 0, access rights Unknown and one fixed error code.
                        varTypes[i] = 0;
                        accessRights[i] = (int)AccessRights.Unknown;
                        int hr = unchecked((int)0xC0048002);
                        serviceResults.AddResult(hr);
                        Tracer.TraceError("IVar2.LookupVariables Exception 0x{0:X} '{1}'", hr, ex.Message);
                    }
                }

                ServerHandles = serverHandles;
                pVarTypes = varTypes;
                pAccessRights = accessRights;
            }
            catch (ServiceException serviceEx)
            {
                serviceResults.ConclusiveResult = serviceEx.ServiceResult;
                Tracer.TraceError("IVar2.LookupVariables Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, serviceEx.Message);
            }
            catch (Exception ex)
            {
                serviceResults.ConclusiveResult = Marshal.GetExceptionCode();
                Tracer.TraceError("IVar2.LookupVariables Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, ex.Message);
            }
            finally
            {
                pErrors = serviceResults.Results.ToArray();
            }

            Tracer.ToplevelCall_Out("IVar2.LookupVariables", serviceResults.ConclusiveResult);
            return serviceResults.ConclusiveResult;
        }

        /// <summary>
        /// Performs a one-shot read of several variables, addressed either by server handles or by
        /// automation names. Values, qualities and timestamps come back as parallel arrays from the
        /// data-access service, together with its per-item and conclusive results. pServerInfos
        /// stays null.
        /// </summary>
        int IVar2.ReadVar(object Names /* [in] */, object ServerHandles /* [in] */, short CacheDevice /* [in] */, out object pValues /* [out] */, out object pErrors /* [out] */, out object pQualities /* [out] */, out object pServerInfos /* [out] */, out object pTimeStamps /* [out] */)
        {
            Tracer.ToplevelCall_In("IVar2.ReadVar");
            ServiceResults serviceResults = new ServiceResults();
            pValues = pErrors = null;
            pQualities = pServerInfos = null;
            pTimeStamps = null;

            try
            {
                AssertState(RuntimeServerState.Initialized);
                List<IUniqueElementIdentifier> elementIds = GetElementIdsByNamesOrHandles(Names, ServerHandles);

                ReadProcessValuesResult results = m_dataAccessService.ReadProcessValues(elementIds);
                serviceResults = results.ServiceResults;
                object[] values = results.Values.ToArray();
                short[] qualities = results.Qualities.ToArray();
                DateTime[] timestamps = results.Timestamps.ToArray();

                pValues = values;
                pQualities = qualities;
                pTimeStamps = timestamps;
            }
            catch (ServiceException serviceEx)
            {
                serviceResults.ConclusiveResult = serviceEx.ServiceResult;
                Tracer.TraceError("IVar2.ReadVar Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, serviceEx.Message);
            }
            catch (Exception ex)
            {
                serviceResults.ConclusiveResult = Marshal.GetExceptionCode();
                Tracer.TraceError("IVar2.ReadVar Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, ex.Message);
            }
            finally
            {
                pErrors = serviceResults.Results.ToArray();
            }

            // NOTE: According to spec, the services result must be returned as HRESULT even if MELBOURNE fills the pErrors out-param. Why this is as is
            // is beyond my understanding, so we better try to stay consistent w/ this behaviour...
            Tracer.ToplevelCall_Out("IVar2.ReadVar", serviceResults.ConclusiveResult);
            return serviceResults.ConclusiveResult;
        }

        /// <summary>
        /// The out parameters are assigned because C# requires it before returning.
        /// </summary>
        int IVar2.ReadVarAsync(object Names /* [in] */, object ServerHandles /* [in] */, object ClientHandles /* [in] */, short CacheDevice /* [in] */, IReadVarAsyncCallback2 pCB /* [in] */, object pDisp /* [in] */, out int pReqID /* [out] */, out object pErrors /* [out] */)
        {
            Tracer.ToplevelCall_In("IVar2.ReadVarAsync");
            pReqID = 0;
            pErrors = null;
            Tracer.ToplevelCall_Out("IVar2.ReadVarAsync", E_NOTIMPL);
            return E_NOTIMPL;
        }

        /// <summary>
        /// Sets up cyclic reads. With pReqID equal to 0, a new subscription is created and its id
        /// is written back to pReqID. With any other value, the variables are added to the existing
        /// subscription with that id. The revised update rates and per-item results come from the
        /// subscription manager.
        /// </summary>
        int IVar2.ReadVarCyclic(object Names /* [in] */, object ServerHandles /* [in] */, object ClientHandles /* [in] */, IReadVarAsyncCallback2 pCB /* [in] */, object pDisp /* [in] */, object Deadbands /* [in] */, object RequestedUpdateRates /* [in] */, out object pRevisedUpdateRates /* [out] */, ref int pReqID /* [in, out] */, out object pErrors /* [out] */, object CriticalValues /* [in] */)
        {
            Tracer.ToplevelCall_In("IVar2.ReadVarCyclic");
            ServiceResults serviceResults = new ServiceResults();
            pErrors = pRevisedUpdateRates = null;

            try
            {
                AssertState(RuntimeServerState.Initialized);
                AssertNotNull(ClientHandles, "ClientHandles");
                AssertNotNull(Deadbands, "Deadbands");
                AssertNotNull(RequestedUpdateRates, "RequestedUpdateRates");
                // A callback is required only when a new subscription is created. Extending an
                // existing one keeps the callback it was created with, so pCB may then be null.
                if (pReqID == 0)
                {
                    AssertNotNull(pCB, "pCB");
                }

                // Client handles, update rates and deadbands must be arrays of exactly these
                // element types. A scalar or another array type fails the cast and is reported
                // through the generic catch.
                int[] clientHandles = (int[])ClientHandles;
                int[] requestedUpdateRates = (int[])RequestedUpdateRates;
                float[] deadbands = (float[])Deadbands;

                // NOTE: CriticalValues is unused as UA does not support RT Advise (refer Cross-impacts 2006-009 — Deadbands and CriticalValues, MELBOURNE & TIA Technology, 18-05-2006)
                List<IUniqueElementIdentifier> elementIds = GetElementIdsByNamesOrHandles(Names, ServerHandles);

                if (pReqID == 0)
                {
                    // we need to create a new subscription
                    CreateSubscriptionResult result = m_subscriptionManager.CreateSubscription(elementIds, new List<int>(clientHandles), new List<int>(requestedUpdateRates), new List<float>(deadbands), pCB);
                    serviceResults = result.ServiceResults;
                    // The caller passes this id back later to extend, shrink or cancel the same
                    // subscription.
                    pReqID = result.SubscriptionId;
                    pRevisedUpdateRates = result.RevisedUpdateRates.ToArray();
                }
                else
                {
                    // we need to extended the existing subscription
                    ExtendSubscriptionResult result = m_subscriptionManager.ExtendSubscription(pReqID, elementIds, new List<int>(clientHandles), new List<int>(requestedUpdateRates), new List<float>(deadbands));
                    serviceResults = result.ServiceResults;
                    pRevisedUpdateRates = result.RevisedUpdateRates.ToArray();
                }
            }
            catch (ServiceException serviceEx)
            {
                serviceResults.ConclusiveResult = serviceEx.ServiceResult;
                Tracer.TraceError("IVar2.ReadVarCyclic Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, serviceEx.Message);
            }
            catch (Exception ex)
            {
                serviceResults.ConclusiveResult = Marshal.GetExceptionCode();
                Tracer.TraceError("IVar2.ReadVarCyclic Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, ex.Message);
            }
            finally
            {
                pErrors = serviceResults.Results.ToArray();
            }

            // NOTE: According to spec, the services result must be returned as HRESULT even if MELBOURNE fills the pErrors out-param. Why this is as is
            // is beyond my understanding, so we better try to stay consistent w/ this behaviour...
            Tracer.ToplevelCall_Out("IVar2.ReadVarCyclic", serviceResults.ConclusiveResult);
            return serviceResults.ConclusiveResult;
        }

        /// <summary>
        /// Releases server handles that LookupVariables handed out. A single handle or an array is
        /// accepted. An InvalidOperationException from the provider marks only that handle as
        /// E_FAIL. Any other exception stops the loop and fails the whole call.
        /// </summary>
        int IVar2.Remove(object ServerHandles /* [in] */, out object pErrors /* [out] */)
        {
            Tracer.ToplevelCall_In("IVar2.Remove");
            ServiceResults serviceResults = new ServiceResults();
            pErrors = null;

            try
            {
                AssertState(RuntimeServerState.Initialized);
                AssertNotNull(ServerHandles, "ServerHandles");

                int[] serverHandles = null;
                if (ServerHandles.GetType().IsArray)
                {
                    serverHandles = (int[])ServerHandles;
                }
                else
                {
                    serverHandles = new int[1];
                    serverHandles[0] = (int)ServerHandles;
                }

                foreach (int serverHandle in serverHandles)
                {
                    try
                    {
                        m_serverHandleProvider.ReleaseHandle(serverHandle);
                        serviceResults.AddResult(S_OK);
                    }
                    catch (InvalidOperationException ex)
                    {
                        Tracer.TraceError("Could not release handle {0}: {1}", serverHandle, ex.Message);
                        serviceResults.AddResult(E_FAIL);
                    }
                }
            }
            catch (ServiceException serviceEx)
            {
                serviceResults.ConclusiveResult = serviceEx.ServiceResult;
                Tracer.TraceError("IVar2.Remove Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, serviceEx.Message);
            }
            catch (Exception ex)
            {
                serviceResults.ConclusiveResult = Marshal.GetExceptionCode();
                Tracer.TraceError("IVar2.Remove Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, ex.Message);
            }
            finally
            {
                pErrors = serviceResults.Results.ToArray();
            }

            Tracer.ToplevelCall_Out("IVar2.Remove", serviceResults.ConclusiveResult);
            return serviceResults.ConclusiveResult;
        }

        /// <summary>
        /// Removes variables from the subscription ReqID, identified only by their client handles.
        /// The result set from ShrinkSubscription becomes both pErrors and the return value.
        /// </summary>
        int IVar2.RemoveCyclicVariables(int ReqID /* [in] */, object Names /* [in] */, object ServerHandles /* [in] */, object ClientHandles /* [in] */, out object pErrors /* [out] */)
        {
            Tracer.ToplevelCall_In("IVar2.RemoveCyclicVariables");
            pErrors = null;
            ServiceResults serviceResults = new ServiceResults();

            try
            {
                AssertState(RuntimeServerState.Initialized);
                AssertNotNull(ClientHandles, "ClientHandles");

                // The client handles must be an integer array; a scalar fails the cast and goes to
                // the generic catch.
                int[] clientHandles = (int[])ClientHandles;
                ServiceResults results = m_subscriptionManager.ShrinkSubscription(ReqID, new List<int>(clientHandles));
                serviceResults = results;
            }
            catch (ServiceException serviceEx)
            {
                serviceResults.ConclusiveResult = serviceEx.ServiceResult;
                Tracer.TraceError("IVar2.RemoveCyclicVariables Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, serviceEx.Message);
            }
            catch (Exception ex)
            {
                serviceResults.ConclusiveResult = Marshal.GetExceptionCode();
                Tracer.TraceError("IVar2.RemoveCyclicVariables Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, ex.Message);
            }
            finally
            {
                pErrors = serviceResults.Results.ToArray();
            }

            // NOTE: According to spec, the services result must be returned as HRESULT even if MELBOURNE fills the pErrors out-param. Why this is as is
            // is beyond my understanding, so we better try to stay consistent w/ this behaviour...
            Tracer.ToplevelCall_Out("IVar2.RemoveCyclicVariables", serviceResults.ConclusiveResult);
            return serviceResults.ConclusiveResult;
        }

        int IVar2.Resume(int ReqID /* [in] */)
        {
            Tracer.ToplevelCall_In("IVar2.Resume");
            Tracer.ToplevelCall_Out("IVar2.Resume", E_NOTIMPL);
            return E_NOTIMPL;
        }

        int IVar2.Suspend(int ReqID /* [in] */)
        {
            Tracer.ToplevelCall_In("IVar2.Suspend");
            Tracer.ToplevelCall_Out("IVar2.Suspend", E_NOTIMPL);
            return E_NOTIMPL;
        }

        /// <summary>
        /// Writes one value per addressed variable. Values must be an object array whose order
        /// matches the names or handles, and the data-access service pairs them and returns the
        /// per-item and conclusive results.
        /// </summary>
        int IVar2.WriteVar(object Names /* [in] */, object ServerHandles /* [in] */, object Values /* [in] */, out object pErrors /* [out] */)
        {
            Tracer.ToplevelCall_In("IVar2.WriteVar");
            pErrors = null;
            ServiceResults serviceResults = new ServiceResults();

            try
            {
                AssertState(RuntimeServerState.Initialized);

                object[] values = (object[])Values;
                List<IUniqueElementIdentifier> elementIds = GetElementIdsByNamesOrHandles(Names, ServerHandles);
                serviceResults = m_dataAccessService.WriteProcessValues(elementIds, new List<object>(values));
            }
            catch (ServiceException serviceEx)
            {
                serviceResults.ConclusiveResult = serviceEx.ServiceResult;
                Tracer.TraceError("IVar2.WriteVar Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, serviceEx.Message);
            }
            catch (Exception ex)
            {
                serviceResults.ConclusiveResult = Marshal.GetExceptionCode();
                Tracer.TraceError("IVar2.WriteVar Exception 0x{0:X} '{1}'", serviceResults.ConclusiveResult, ex.Message);
            }
            finally
            {
                pErrors = serviceResults.Results.ToArray();
            }

            // NOTE: According to spec, the services result must be returned as HRESULT even if MELBOURNE fills the pErrors out-param. Why this is as is
            // is beyond my understanding, so we better try to stay consistent w/ this behaviour...
            Tracer.ToplevelCall_Out("IVar2.WriteVar", serviceResults.ConclusiveResult);
            return serviceResults.ConclusiveResult;
        }

        /// <summary>
        /// The out parameters are assigned before returning, as C# requires.
        /// </summary>
        int IVar2.WriteVarAsync(object Names /* [in] */, object ServerHandles /* [in] */, object ClientHandles /* [in] */, object Values /* [in] */, IWriteVarAsyncCallback2 pCB /* [in] */, object pDisp /* [in] */, out int pReqID /* [out] */, out object pErrors /* [out] */)
        {
            Tracer.ToplevelCall_In("IVar2.WriteVarAsync");
            pReqID = 0;
            pErrors = null;
            Tracer.ToplevelCall_Out("IVar2.WriteVarAsync", E_NOTIMPL);
            return E_NOTIMPL;
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Turns a name into an identifier. Automation names are built directly by the shared
        /// identifier factory, with the empty string meaning the root. Every other FullName kind is
        /// resolved through the browser, which only exists after initialization. For example, ("",
        /// automation) gives the root, while ("", symbolic) asks the browser about "".
        /// </summary>
        private IUniqueElementIdentifier ElementNameToIdentifier(string elementName, int fullName)
        {
            IUniqueElementIdentifier elementId = null;
            if (fullName == (int)NS2_FullNameConstants.NS2_AUTOMATION_NAME)
            {
                if (elementName == "")
                {
                    elementId = s_idFactory.CreateRootElementIdentifier();
                }
                else
                {
                    elementId = s_idFactory.CreateElementIdentifier(elementName);
                }
            }
            else
            {
                elementId = m_addressSpaceBrowser.GetElementIdentifier(elementName);
            }
            return elementId;
        }

        /// <summary>
        /// The inverse used for paths. The root, compared through the identifier's Equals against
        /// the cached root, becomes the empty string; every other identifier becomes its ToString
        /// form.
        /// </summary>
        private string ElementIdentifierToName(IUniqueElementIdentifier elementIdentifier)
        {
            string result = null;
            if (elementIdentifier.Equals(s_rootElementId))
            {
                result = "";
            }
            else
            {
                result = elementIdentifier.ToString();
            }
            return result;
        }

        /// <summary>
        /// Opens the session and sets up the per-instance services. Browsing is requested first,
        /// because the AddressSpaceBrowser depends on it. Data access comes next, because the
        /// subscription manager depends on it. A missing service raises a ServiceException with
        /// E_FAIL.
        /// </summary>
        private void InitializeClient(string configuration)
        {
            m_client = s_clientFactory.CreateClient();
            try
            {
                m_session = m_client.OpenSession(configuration);
                if (m_session.ProvidesService(typeof(IAddressSpaceBrowsing)))
                {
                    m_addressSpaceBrowsingService = (IAddressSpaceBrowsing)m_session.RequestService(typeof(IAddressSpaceBrowsing));
                }
                else
                {
                    throw new ServiceException(E_FAIL, "The client does not support browsing a server's address space.");
                }
                // The browser starts at a fresh root identifier, so the first browse position
                // after initialization is the root.
                m_addressSpaceBrowser = new AddressSpaceBrowser(m_addressSpaceBrowsingService, s_idFactory.CreateRootElementIdentifier());

                if (m_session.ProvidesService(typeof(IDataAccess)))
                {
                    m_dataAccessService = (IDataAccess)m_session.RequestService(typeof(IDataAccess));
                }
                else
                {
                    throw new ServiceException(E_FAIL, "The client does not support accessing current process variables.");
                }
                // This has to come after the data-access service is obtained, since the manager is
                // built on top of it.
                m_subscriptionManager = new RuntimeClientSubscriptionManager(m_dataAccessService);
            }
            catch (ServiceException)
            {
                // On a ServiceException the half-open session is closed and the fields are
                // cleared. That way the instance does not keep services from a failed attempt when
                // ChangePosition is retried.
                if (m_session != null)
                {
                    try
                    {
                        // Errors while closing are swallowed so that the original ServiceException
                        // is the one rethrown to the caller.
                        m_client.CloseSession(m_session);
                    }
                    catch (Exception)
                    {
                        // nothing we can do here
                    }
                    m_client = null;
                    m_session = null;
                }
                m_addressSpaceBrowser = null;
                m_addressSpaceBrowsingService = null;
                m_dataAccessService = null;
                // A bare throw keeps the original stack trace while passing the exception on to
                // ChangePosition's handlers.
                throw;
            }
        }

        /// <summary>
        /// Builds the list of identifiers shared by ReadVar, ReadVarCyclic and WriteVar. Server
        /// handles take precedence whenever the argument is anything other than Missing, which is
        /// what COM passes for an omitted optional parameter. Otherwise the names are resolved as
        /// automation names. An entry that cannot be resolved becomes null instead of being
        /// dropped, so positions stay aligned with the caller's arrays. For example, handles [5,
        /// 99] with 99 unknown give [identifier for 5, null].
        /// </summary>
        private List<IUniqueElementIdentifier> GetElementIdsByNamesOrHandles(object Names, object ServerHandles)
        {
            List<IUniqueElementIdentifier> elementIds = new List<IUniqueElementIdentifier>();
            if (ServerHandles.GetType() != typeof(Missing))
            {
                AssertNotNull(ServerHandles, "ServerHandles");
                int[] serverHandles = (int[])ServerHandles;

                foreach (int serverHandle in serverHandles)
                {
                    try
                    {
                        elementIds.Add(m_serverHandleProvider.GetHandleValue(serverHandle));
                    }
                    catch (Exception)
                    {
                        elementIds.Add(null);
                    }
                }
            }
            else
            {
                AssertNotNull(Names, "Names");
                string[] names = (string[])Names;
                foreach (string name in names)
                {
                    try
                    {
                        elementIds.Add(ElementNameToIdentifier(name, (int)NS2_FullNameConstants.NS2_AUTOMATION_NAME));
                    }
                    catch (Exception)
                    {
                        elementIds.Add(null);
                    }
                }
            }
            return elementIds;
        }

        /// <summary>
        /// Enforces the single permitted transition. From Created only Initialized is accepted.
        /// From Initialized every request throws, so an instance initializes at most once.
        /// </summary>
        private void ChangeState(RuntimeServerState newState)
        {
            switch (m_state)
            {
                case RuntimeServerState.Created:
                    if (newState != RuntimeServerState.Initialized)
                    {
                        throw new InvalidOperationException(string.Format("Invalid state transition from \"{0}\" to \"{1}\".", m_state, newState));
                    }
                    break;
                case RuntimeServerState.Initialized:
                    throw new InvalidOperationException(string.Format("Invalid state transition from \"{0}\" to \"{1}\".", m_state, newState));
            }
            m_state = newState;
        }

        /// <summary>
        /// Passes if the current state is any of the listed states. The error message names only
        /// the first expected state, even when more were allowed.
        /// </summary>
        private void AssertState(RuntimeServerState expectedState, params RuntimeServerState[] moreExpectedStates)
        {
            List<RuntimeServerState> requiredStates = new List<RuntimeServerState>(moreExpectedStates);
            requiredStates.Add(expectedState);
            if (!requiredStates.Contains(m_state))
            {
                throw new InvalidOperationException(string.Format("Method called in wrong state. Expected: {0}, actual: {1}", expectedState.ToString(), m_state.ToString()));
            }
        }

        /// <summary>
        /// The ArgumentNullException carries the parameter name. Callers catch it in their generic
        /// handler and convert it to a code there.
        /// </summary>
        private void AssertNotNull(object obj, string parameterName)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Client and session are set together by InitializeClient. The finalizer uses them to
        /// close the session.
        /// </summary>
        private UAClient.IClient m_client;
        private IClientSession m_session;
        /// <summary>
        /// Both services stay null until ChangePosition initializes the instance. The methods that
        /// need them first check for the Initialized state.
        /// </summary>
        private IAddressSpaceBrowsing m_addressSpaceBrowsingService;
        private IDataAccess m_dataAccessService;
        /// <summary>
        /// Holds the current browse position used by ChangePosition, GetPosition and the empty-name
        /// case of GetDescription.
        /// </summary>
        private AddressSpaceBrowser m_addressSpaceBrowser;
        /// <summary>
        /// Tracks the subscriptions created by ReadVarCyclic, keyed by the id returned in pReqID.
        /// </summary>
        RuntimeClientSubscriptionManager m_subscriptionManager;
        /// <summary>
        /// Maps the integer server handles given to COM callers to element identifiers, for this
        /// instance only.
        /// </summary>
        private HandleProvider<IUniqueElementIdentifier> m_serverHandleProvider;
        /// <summary>
        /// Every new instance starts in Created until its first ChangePosition call succeeds.
        /// </summary>
        RuntimeServerState m_state = RuntimeServerState.Created;

        /// <summary>
        /// Lock object guarding the one-time assignment of the static fields below.
        /// </summary>
        private static object s_syncObject = new object();
        /// <summary>
        /// Shared by all instances and set by the first constructor call. It stays null until some
        /// instance has been constructed.
        /// </summary>
        private static AbstractClientFactory s_clientFactory = null;
        private static AbstractElementIdentifierFactory s_idFactory = null;
        private static IUniqueElementIdentifier s_rootElementId = null;

        #endregion
    }
}
