namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// The static properties of a CMSIS-DAP probe, obtained through DAP_Info.
/// </summary>
/// <param name="Vendor">Probe manufacturer.</param>
/// <param name="Product">Probe product name.</param>
/// <param name="SerialNumber">Probe serial number.</param>
/// <param name="ProtocolVersion">Version of the DAP command protocol the firmware speaks.</param>
/// <param name="FirmwareVersion">Firmware version string, whatever the vendor chose to report.</param>
/// <param name="Capabilities">
/// Capability bits the probe advertised in DAP_Info.
/// </param>
/// <param name="PacketCount">
/// Number of packets the probe can buffer.
/// </param>
/// <param name="PacketSize">
/// Maximum size of a single DAP command in bytes.
/// </param>
public sealed record CmsisDapInfo(
	string Vendor,
	string Product,
	string SerialNumber,
	string ProtocolVersion,
	string FirmwareVersion,
	byte Capabilities,
	ushort PacketCount,
	ushort PacketSize);
