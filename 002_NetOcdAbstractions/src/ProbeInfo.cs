namespace NetOcd.Abstractions;

/// <summary>
/// Represents the information about a probe device.
/// </summary>
/// <param name="UniqueId">The unique identifier for the device, also referred to as UUID.</param>
/// <param name="Vendor">The vendor name of the device.</param>
/// <param name="Product">The product name of the device.</param>
/// <param name="VendorId">The vendor identifier of the device.</param>
/// <param name="ProductId">The product identifier of the device.</param>
public sealed record ProbeInfo(
    string UniqueId,
    string Vendor,
    string Product,
    ushort VendorId,
    ushort ProductId
);
