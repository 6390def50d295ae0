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
            int hr = (int)Result.E_FAIL;

            if (Opc.Ua.StatusCode.IsGood(uaResult))
            {
                hr = (int)Result.S_OK;
            }
            else
            {
                switch (uaResult)
                {
                    case 0x80740000:
                        {
                            hr = unchecked((int)0xC0048001);
                            break;
                        }
                    case 0x801F0000:
                        {
                            hr = unchecked((int)0xC0048005);
                            break;
                        }
                    case 0x80330000:
                    case 0x80340000:
                    case 0x805D0000:
                        {
                            hr = unchecked((int)0xC0048002);
                            break;
                        }
                    case 0x80050000:
                        {
                            hr = unchecked((int)0xC0048006);
                            break;
                        }
                    case 0x800A0000:
                        {
                            hr = unchecked((int)0xC0048003);
                            break;
                        }
                    default:
                        {
                            hr = (int)Result.E_FAIL;
                            break;
                        }
                }
            }

            return hr;
        }
    }
}
