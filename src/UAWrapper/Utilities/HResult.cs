namespace UAWrapper.Utilities
{
    /// <summary>
    /// HRESULT values.
    /// </summary>
    internal static class HResult
    {
        internal const int E_FAIL = unchecked((int)0x80004005);
    }

    /// <summary>
    /// Evaluates HRESULT values.
    /// </summary>
    internal static class ServiceResult
    {
        internal static bool Successful(int hr)
        {
            return hr >= 0;
        }
    }
}
