namespace UAWrapper.UAClient
{
    /// <summary>
    /// An AbstractClientFactory implementation that creates a UAClient singleton instance.
    /// </summary>
    internal class UAClientFactory : AbstractClientFactory
    {
        private static object s_sync = new object();
        private static IClient s_client = null;

        /// <see cref="AbstractClientFactory.CreateClient">
        internal override IClient CreateClient()
        {
            // The lock ensures concurrent first calls create only one UAClient. Every call returns
            // that same instance.
            lock (s_sync)
            {
                if (s_client == null)
                {
                    s_client = new UAClient();
                }
                return s_client;
            }
        }
    }
}
