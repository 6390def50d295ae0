/*
 * Turns a UA status code into an integer HRESULT for callers in this wrapper; NodeMapper uses it
 * when a UA call throws ServiceResultException. Good codes give S_OK, a few bad codes get their
 * own values, and all others give E_FAIL.
 */
namespace UAWrapper.UAClient
{
    class ServiceResultConverter
    {
        /// <summary>
        /// Converts specific StatusCode value (used by UA) on HRESULT values 
        /// used by the OPC Server Reflection Service.
        /// </summary>       
        /// <returns>The HRESULT value</returns>   
        internal static int UAStatusToServiceResult(uint uaResult)
        {
            // Starts as E_FAIL; the default branch sets the same value, so any code not listed
            // below returns E_FAIL.
            int hr = Result.E_FAIL;

            // IsGood looks only at the severity bits, so uncertain codes also go to the switch and
            // end in E_FAIL.
            if (Opc.Ua.StatusCode.IsGood(uaResult))
            {
                hr = Result.S_OK;
            }
            else
            {
                // Cases compare the whole 32-bit code, so a listed bad code with extra low bits
                // set falls to default.
                switch (uaResult)
                {
                    case Opc.Ua.StatusCodes.BadTypeMismatch:
                        {
                            hr = unchecked((int)0xC0048001);
                            break;
                        }
                    case Opc.Ua.StatusCodes.BadUserAccessDenied:
                        {
                            hr = unchecked((int)0xC0048005);
                            break;
                        }
                    // These three codes share one result.
                    case Opc.Ua.StatusCodes.BadNodeIdInvalid:
                    case Opc.Ua.StatusCodes.BadNodeIdUnknown:
                    case 0x805D0000:
                        {
                            hr = unchecked((int)0xC0048002);
                            break;
                        }
                    case Opc.Ua.StatusCodes.BadCommunicationError:
                        {
                            hr = unchecked((int)0xC0048006);
                            break;
                        }
                    case Opc.Ua.StatusCodes.BadTimeout:
                        {
                            hr = unchecked((int)0xC0048003);
                            break;
                        }
                    default:
                        {
                            hr = Result.E_FAIL;
                            break;
                        }
                }
            }

            return hr;
        }
    }
}
