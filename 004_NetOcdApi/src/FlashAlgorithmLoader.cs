using System.Buffers.Binary;
using ELFSharp.ELF;
using ELFSharp.ELF.Sections;
using NetOcd.Probes.CmsisDap;

namespace NetOcd.Api;

/// <summary>Reads a CMSIS flash algorithm (FLM, an ELF file) into its descriptor.</summary>
internal static class FlashAlgorithmLoader
{
    // CMSIS FlashOS.h: Vers u16, DevName[128], DevType u16, DevAdr, szDev, szPage, Res, valEmpty
    // (padded to 4), toProg, toErase, then (szSector, AddrSector) pairs ended by 0xFFFFFFFF.
    private const int DevAdrOffset = 132;
    private const int SzDevOffset = 136;
    private const int SzPageOffset = 140;
    private const int ValEmptyOffset = 148;
    private const int ToProgOffset = 152;
    private const int ToEraseOffset = 156;
    private const int SectorsOffset = 160;

    public static CortexMFlashAlgorithmDescriptor Load(byte[] flm)
    {
        using var elf = ELFReader.Load<uint>(new MemoryStream(flm), true);
        var code = elf.Sections.FirstOrDefault(s => s.Name == "PrgCode")
            ?? throw new InvalidDataException("The FLM has no PrgCode section.");
        var data = elf.Sections.FirstOrDefault(s => s.Name == "PrgData")
            ?? throw new InvalidDataException("The FLM has no PrgData section.");

        // PrgData keeps its distance from PrgCode, so the static base matches the linked code;
        // a NOBITS PrgData is zeros.
        var dataOffset = data.LoadAddress - code.LoadAddress;
        var image = new byte[checked((int)(dataOffset + data.Size))];
        code.GetContents().CopyTo(image, 0);
        if (data.Type != SectionType.NoBits)
        {
            data.GetContents().CopyTo(image, (int)dataOffset);
        }

        var symbols = ((ISymbolTable)elf.GetSection(".symtab")).Entries
            .OfType<SymbolEntry<uint>>()
            .GroupBy(symbol => symbol.Name)
            .ToDictionary(group => group.Key, group => group.First());
        SymbolEntry<uint> Symbol(string name) => symbols.TryGetValue(name, out var symbol)
            ? symbol
            : throw new InvalidDataException($"The FLM has no {name} symbol.");
        // Function symbols carry the Thumb bit, which is cleared to give the offset in the image.
        uint Function(string name) => (Symbol(name).Value & ~1u) - code.LoadAddress;

        var device = Symbol("FlashDevice");
        var deviceSection = device.PointedSection;
        var bytes = deviceSection.GetContents()[checked((int)(device.Value - deviceSection.LoadAddress))..];
        uint Word(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));
        var sectors = new List<(uint Size, uint Offset)>();
        for (var offset = SectorsOffset; offset + 8 <= bytes.Length && Word(offset) != uint.MaxValue; offset += 8)
        {
            sectors.Add((Word(offset), Word(offset + 4)));
        }

        return new CortexMFlashAlgorithmDescriptor
        {
            Image = image,
            StaticBaseOffset = dataOffset,
            InitOffset = Function("Init"),
            UnInitOffset = Function("UnInit"),
            EraseChipOffset = Function("EraseChip"),
            EraseSectorOffset = Function("EraseSector"),
            ProgramPageOffset = Function("ProgramPage"),
            DeviceAddress = Word(DevAdrOffset),
            DeviceSize = Word(SzDevOffset),
            PageSize = Word(SzPageOffset),
            EmptyValue = bytes[ValEmptyOffset],
            ProgramTimeoutMs = Word(ToProgOffset),
            EraseTimeoutMs = Word(ToEraseOffset),
            Sectors = sectors,
        };
    }
}
