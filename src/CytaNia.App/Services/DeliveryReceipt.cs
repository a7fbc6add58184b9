namespace CytaNia.App.Services;

/// <param name="Status">The delivery outcome.</param>
/// <param name="Text">The text that was delivered.</param>
/// <param name="Message">An optional message.</param>
public sealed record DeliveryReceipt(DeliveryStatus Status, string Text, string? Message = null)
{
    /// <summary>
    /// Verified deliveries count as dispatched too, so this is true for both insert statuses.
    /// </summary>
    public bool WasDispatched => Status is DeliveryStatus.Inserted or DeliveryStatus.InsertedVerified;
    public bool WasVerified => Status is DeliveryStatus.InsertedVerified;
}
