/*
 * Transfer exception carrying an optional ACK; the retry loop catches only WAIT.
 */
namespace NetOcd.Probes.CmsisDap;

public sealed class CmsisDapTransferException : CmsisDapException
{
    public CmsisDapTransferException(string message, CmsisDapTransferAck? ack = null) : base(message)
    {
        Ack = ack;
    }

    public CmsisDapTransferAck? Ack { get; }
}
