/*
 * Locates each Voyager model's program in a RAM image and lists which register digits a program
 * swap rewrites. ProgramMemory reads its end register to work out how many steps are stored. It
 * then takes one byte per step from the seven two-digit slots of each register, walking down from
 * ProgramStart, and passes the bytes to its ProgramCodes for decoding. MemoryImage holds the
 * registers with per-digit masks, the storage register range that IsEmpty checks, a mode bit and
 * description lines. The static instances join each model's addresses, codes and key names.
 */
namespace ValbeVio.Voyager;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Per-model program storage: where the program builds up in the RAM image,
/// how its bytes are assembled, and the model's blank step.
/// </summary>
public sealed record ProgramMemory(
    string UserFile, string Header, MemoryImage Image,
    int ProgramStart, int ProgramEnd, ProgramCodes Codes, KeyNames Names,
    int? BlankStep = null, int ProgramStartByte = 0, bool LengthFromBlocks = false)
{
    /// <summary>
    /// The program, one byte per stored step, reading down from ProgramStart:
    /// each byte is made of two digits of a register, the higher digit first.
    /// The length comes either from the lowest used register and the byte
    /// count within it, or from the lowest used block alone.
    /// </summary>
    public List<int> ProgramBytes(ProgramContent content)
    {
        // Both length rules read this end register. Digit 2 holds either the lowest block's offset
        // from 0xF0 or the byte count in the lowest register, and digits 1 and 0 hold that
        // register's address.
        byte[] end = content.Digits(ProgramEnd);
        int count;
        if (LengthFromBlocks)
        {
            int firstBlock = 0xF0 + end[2];
            // A block below storage, or at ProgramStart itself, means no program, so an empty list
            // is returned instead of a meaningless count.
            if (firstBlock < Image.StorageFirst || firstBlock >= ProgramStart)
            {
                return new List<int>();
            }
            // HP-12C example: digit 2 = 13 gives block 0xFD = 253, so count = (254 − 253 + 1) × 7
            // − 6 = 8. The steps then begin at byte 6 of register 254 and continue through
            // register 253.
            count = (ProgramStart - firstBlock + 1) * 7 - ProgramStartByte;
        }
        else
        {
            int lastUsed = end[1] * 16 + end[0];
            int determ = end[2];
            // A register holds seven bytes, so a byte count outside 1 to 7, or a register outside
            // storage or above ProgramStart, yields an empty program.
            if (lastUsed < Image.StorageFirst || lastUsed > ProgramStart
                || determ < 1 || determ > 7)
            {
                return new List<int>();
            }
            // HP-10C example: lastUsed 251 and determ 3 give (252 − 251) × 7 + 3 = 10 bytes. These
            // are all seven bytes of register 252, then three bytes of register 251.
            count = (ProgramStart - lastUsed) * 7 + determ - ProgramStartByte;
        }
        var bytes = new List<int>();
        // Math.Max turns a negative count into no steps. This branch can produce one when
        // ProgramStartByte exceeds the bytes counted.
        for (int step = 0; step < Math.Max(count, 0); step++)
        {
            // Index counts bytes from slot 0 of the top register. Index / 7 moves down one
            // register for every seven bytes, and index % 7 picks the slot, whose digits 2k+1 and
            // 2k form the high and low nibble.
            int index = ProgramStartByte + step;
            byte[] reg = content.Digits(ProgramStart - index / 7);
            bytes.Add(reg[2 * (index % 7) + 1] * 16 + reg[2 * (index % 7)]);
        }
        return bytes;
    }

    public List<ProgramStep> Steps(ProgramContent content)
        => Codes.Decode(ProgramBytes(content));

    /// <summary>
    /// Blank means all storage registers 0 and every program byte equal to
    /// the model's blank step; without a blank step, no program bytes at all.
    /// </summary>
    public bool IsEmpty(ProgramContent content)
        => Enumerable.Range(Image.StorageFirst,
               Image.StorageLast - Image.StorageFirst + 1)
               .All(a => content.Digits(a).All(d => d == 0))
           && ProgramBytes(content).All(b => b == BlankStep);

    /// <summary>
    /// BlankStep 0 lets IsEmpty accept a program made only of 00 bytes.
    /// </summary>
    public static readonly ProgramMemory Hp10c = new(
        "HP10CPrograms", "HP10C", MemoryImage.Hp10c,
        252, 254, ProgramCodes.Hp10c, KeyNames.Hp10c, 0);

    public static readonly ProgramMemory Hp11c = new(
        "HP11CPrograms", "HP11C", MemoryImage.Hp11c,
        252, 254, ProgramCodes.Hp11c, KeyNames.Hp11c);

    /// <summary>
    /// The HP-15C takes its end marker from register 22, well away from its program area.
    /// </summary>
    public static readonly ProgramMemory Hp15c = new(
        "HP15CPrograms", "HP15C", MemoryImage.Hp15c,
        255, 22, ProgramCodes.Hp15c, KeyNames.Hp15c);

    /// <summary>
    /// The HP-12C skips the first six bytes of register 254 and takes its length from blocks alone.
    /// </summary>
    public static readonly ProgramMemory Hp12c = new(
        "HP12CPrograms", "HP12C", MemoryImage.Hp12c,
        254, 254, ProgramCodes.Hp12c, KeyNames.Hp12c, 0, 6, true);

    public static readonly ProgramMemory Hp16c = new(
        "HP16CPrograms", "HP16C", MemoryImage.Hp16c,
        252, 254, ProgramCodes.Hp16c, KeyNames.Hp16c);
}

/// <summary>
/// The part of the memory image a program swap rewrites. Each register
/// carries 14 digit masks (15 = rewritten); digits outside the masks keep
/// their values.
/// </summary>
public sealed record MemoryImage(
    IReadOnlyList<MemoryImage.Register> Registers, int StorageFirst, int StorageLast,
    ModeBit ModeBit, string[] Description)
{
    public sealed record Register(int Address, byte[] Masks)
    {
        /// <summary>
        /// Mask 15 on all 14 digits means the whole register is rewritten.
        /// </summary>
        public static Register Full(int address) => new(address, Enumerable.Repeat<byte>(15, 14).ToArray());

        /// <summary>
        /// Digits that are not listed get mask 0 and keep their values.
        /// </summary>
        public static Register Digits(int address, params int[] digits)
            => new(address, Enumerable.Range(0, 14)
                .Select(d => (byte)(digits.Contains(d) ? 15 : 0)).ToArray());

        /// <summary>
        /// The range is inclusive: DigitRange(254, 0, 2) masks digits 0, 1 and 2.
        /// </summary>
        public static Register DigitRange(int address, int first, int last)
            => Digits(address, Enumerable.Range(first, last - first + 1).ToArray());
    }

    public static readonly MemoryImage Hp11c = new(
        FullRange(224, 252)
            .Append(Register.DigitRange(254, 0, 2))
            .Append(Register.Full(255)).ToList(), 224, 252, null, new[]
        {
            "E0-E9 = R0-R9, EA-F3 = R.0-R.9, F4-FC Programm (wächst von FC abwärts, ab Zeile 64 in die",
            "Datenregister ab R.9), FE Programmende, FF aktuelle Zeile. RI, RAN#, Stack und Flags bleiben.",
        });

    public static readonly MemoryImage Hp15c = new(
        new[] { Register.DigitRange(20, 0, 2), Register.Full(21), Register.Full(22),
            Register.Full(23), Register.DigitRange(25, 2, 13), Register.DigitRange(26, 6, 13) }
            .Concat(FullRange(192, 255)).ToList(), 192, 255, ModeBit.Hp15cComplex, new[]
        {
            "C0-FF = R2-R65 (Programm wächst von FF abwärts), 14 aktuelle Zeile, 15 Grenzen der Datenregister",
            "und Matrizen, 16 Programmende, 17 aktuelles Byte, 19/1A Matrix-Dimensionen. RI, R0, R1, RAN#, Stack",
            "und Flags bleiben; Flag 8 (Komplexmodus) wird beim Laden nach der Grenzliste gesetzt.",
        });

    public static readonly MemoryImage Hp10c = new(
        HP10C.ImageRegisters, 224, 252, null, new[]
        {
            "Von der App festgelegt (Nachbildung ohne Mikrocode): E0-E9 = R0-R9 (wie im RAM der Voyager),",
            "FC abwärts die zugeteilten Programmzeilen (1 Byte je Zeile, 00 = GTO 00), FE Programmende.",
            "Stack, LAST X, Anzeigeformat und Winkelmodus bleiben.",
        });

    /// <summary>
    /// Register 234 is left out, and of register 254 only digits 0–2 and 12–13 are rewritten.
    /// </summary>
    public static readonly MemoryImage Hp12c = new(
        FullRange(224, 233).Concat(FullRange(235, 253))
            .Append(Register.Digits(254, 0, 1, 2, 12, 13)).ToList(), 224, 253, null, new[]
        {
            "E6 = R0, E0-E5 = R1-R6, F0-FC = R7-R9, R.0-R.9, E7-E9 Nj, EB-EF FV, PMT, PV, i, n;",
            "Programm: Zeile 1 in FE (Stellen 13-12), dann ab FD abwärts, ab Zeile 9 in die Register ab R.9;",
            "FE Stelle 2 unterstes Programmregister, Stellen 1-0 aktuelle Zeile. LAST X, Stack und Modi bleiben.",
        });

    /// <summary>
    /// Besides the program area, digits 10–13 of register 6 are rewritten.
    /// </summary>
    public static readonly MemoryImage Hp16c = new(
        FullRange(224, 252).Append(Register.DigitRange(254, 0, 2))
            .Append(Register.Full(255)).Append(Register.DigitRange(6, 10, 13)).ToList(),
        224, 252, ModeBit.Hp16cFloat, new[]
        {
            "E0-FC Datenregister (gepackt ab E0, Größe nach der Wortgröße) und Programm (wächst von FC abwärts),",
            "FE Programmende, FF aktuelle Zeile, 06 Zahlenbasis/FLOAT, Komplementmodus, Wortgröße.",
            "RI, Stack und Flags bleiben; FLOAT wird beim Laden danach gesetzt.",
        });

    /// <summary>
    /// Both ends are included, so FullRange(224, 252) gives 29 full registers.
    /// </summary>
    private static IEnumerable<Register> FullRange(int first, int last)
        => Enumerable.Range(first, last - first + 1).Select(Register.Full);

    public IEnumerable<int> Addresses => Registers.Select(r => r.Address);
}
