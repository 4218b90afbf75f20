/*
 * Turns an Intel HEX OTA upload into a flat image, choosing its handling by the parsed start
 * address. An application image must be one contiguous segment whose last 32 bytes become a
 * 16-byte nonce and a 16-byte tag, with the rest kept as Data. Bootloader segments are laid into a
 * padded buffer, and the nonce and tag are left empty.
 */
using NetOcd.Api;

namespace Alrero.Offline.Host.Core;

/// <summary>
/// Parses an OTA Intel HEX image.
/// Application uploads carry a nonce and tag trailer; bootloader uploads stay
/// plaintext and must end before the application region.
/// </summary>
public sealed record AlreroOtaImage(
    byte[] Data,
    byte[] Nonce,
    byte[] Tag,
    uint Address,
    AlreroOtaTarget Target)
{
    public const uint BootloaderAddress = 0x0800_0000;
    public const int BootloaderCapacity = 0x8000;
    public const uint AppAddress = 0x0800_8000;
    public const int AppCapacity = 0x36800;
    public const int TrailerSize = 32;

    public int PlaintextLength => Data.Length;
    public bool IsEncrypted => Target == AlreroOtaTarget.Application;

    public static AlreroOtaImage FromHex(ReadOnlySpan<byte> hex)
    {
        var image = IntelHexImage.Parse(hex);
        // Any start address other than the two region bases is rejected before any length or
        // segment check runs.
        return image.StartAddress switch
        {
            BootloaderAddress => ParsePlaintextBootloader(image),
            AppAddress => ParseEncryptedApplication(image),
            _ => throw new InvalidDataException("OTA HEX 起始地址必须为 BL 0x08000000 或 APP 0x08008000。"),
        };
    }

    private static AlreroOtaImage ParseEncryptedApplication(IntelHexImage image)
    {
        if (image.Segments.Count != 1)
            throw new InvalidDataException("APP OTA HEX 必须是从 0x08008000 开始的单个连续数据段。");
        var payload = image.Segments[0].Data;
        const int MinEnvelope = 36 + TrailerSize;
        const int MaxEnvelope = AppCapacity + TrailerSize;
        // With TrailerSize 32, this accepts 68 to 0x36820 bytes, so the data before the trailer is
        // 36 bytes up to AppCapacity.
        if (payload.Length is < MinEnvelope or > MaxEnvelope)
            throw new InvalidDataException($"APP OTA 数据长度必须为 {MinEnvelope}–{MaxEnvelope} 字节。");
        var cipherLength = payload.Length - TrailerSize;
        return new AlreroOtaImage(
            payload[..cipherLength],
            payload.AsSpan(cipherLength, 16).ToArray(),
            payload.AsSpan(cipherLength + 16, 16).ToArray(),
            AppAddress,
            AlreroOtaTarget.Application);
    }

    private static AlreroOtaImage ParsePlaintextBootloader(IntelHexImage image)
    {
        var end = image.Segments.Max(segment => segment.EndAddress);
        // An end equal to AppAddress is accepted, so the image may fill the whole 0x8000-byte
        // bootloader region.
        if (end > AppAddress)
            throw new InvalidDataException("BL HEX 超出 0x08000000–0x08007FFF 允许范围。");
        // Rounds the span up to a multiple of four, so a highest end of 0x08000005 gives (5 + 3) &
        // ~3 = 8 bytes; checked arithmetic throws OverflowException instead of wrapping.
        var length = checked((int)(end - BootloaderAddress) + 3) & ~3;
        // Gaps between segments and the padding bytes stay 0xFF.
        var data = Enumerable.Repeat((byte)0xFF, length).ToArray();
        foreach (var segment in image.Segments)
            segment.Data.CopyTo(data, checked((int)(segment.StartAddress - BootloaderAddress)));
        return new AlreroOtaImage(data, [], [], BootloaderAddress, AlreroOtaTarget.Bootloader);
    }
}
