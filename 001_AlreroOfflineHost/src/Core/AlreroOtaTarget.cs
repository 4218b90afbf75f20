namespace Alrero.Offline.Host.Core;

/// <summary>The region an OTA image is written to.</summary>
public enum AlreroOtaTarget
{
    Bootloader,
    Application,
}
