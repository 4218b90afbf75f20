/*
 * Declares the shared enumerations: CMSIS-DAP command identifiers and transfer acknowledgement
 * codes, Cortex-M execution states, core register selectors and flash programming stages. Only the
 * command, acknowledgement and register enums fix explicit values and underlying types, so
 * renumbering those changes what they carry; the execution-state and flash-stage enums use default
 * ordinal numbering.
 */
namespace NetOcd.Probes.CmsisDap;

public enum CmsisDapCommand : byte
{
    Info = 0x00,
    HostStatus = 0x01,
    Connect = 0x02,
    Disconnect = 0x03,
    TransferConfigure = 0x04,
    Transfer = 0x05,
    TransferBlock = 0x06,
    WriteAbort = 0x08,
    Delay = 0x09,
    ResetTarget = 0x0A,
    SwjPins = 0x10,
    SwjClock = 0x11,
    SwjSequence = 0x12,
    SwdConfigure = 0x13,
    VendorAuthentication = 0x85
}

public enum CmsisDapTransferAck : byte
{
    Ok = 0x01,
    Wait = 0x02,
    Fault = 0x04,
    NoAck = 0x07
}

public enum CortexMExecutionState
{
    Running,
    Sleeping,
    Lockup,
    Reset,
    Halted
}

public enum CortexMRegister : uint
{
    R0 = 0,
    R1 = 1,
    R2 = 2,
    R3 = 3,
    R4 = 4,
    R5 = 5,
    R6 = 6,
    R7 = 7,
    R8 = 8,
    R9 = 9,
    R10 = 10,
    R11 = 11,
    R12 = 12,
    Sp = 13,
    Lr = 14,
    Pc = 15,
    Xpsr = 16,
    Msp = 17,
    Psp = 18,
    Special = 20
}

public enum FlashProgressStage
{
    Analyze,
    Erase,
    Program,
    Verify
}
