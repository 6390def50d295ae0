namespace UAWrapper
{
    /// <summary>
    /// Identifies an item subscribed to process value changes at a data access service.
    /// </summary>
    internal abstract class AbstractSubscriptionItemId
    {
    }
}
