namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// Indicates an error in the communication with the debug probe.
/// </summary>	
public class CmsisDapException : Exception
{
	/// <summary>
	/// Creates a new <see cref="CmsisDapException"/> instance.
	/// </summary>	
	public CmsisDapException(string message) : base(message) { }

	/// <summary>
	/// Creates a new <see cref="CmsisDapException"/> instance.
	/// </summary>	
	public CmsisDapException(string message, Exception innerException) : base(message, innerException) { }
}
