using ValbeVio.Woodstock;

namespace ValbeVio.Tests;

/// <summary>The rules under the Woodstock jobs: program files, program memory, ROM files.</summary>
public class WoodstockRulesTests
{
    [Fact]
    public void ADamagedProgramCarriesItsErrorAndTheOthersStillLoad()
    {
        // There are 50 steps, one more than the 49 that the HP-25 memory holds (steps 0 to 48).
        var tooMany = string.Join("\n", Enumerable.Range(1, 50).Select(i => $"{i:00}  74  NOP"));
        var text = $"""
            HP25
            PROGRAM 1
            NAME Good
            01  15 02    x^2
            02  51
            END
            PROGRAM 2
            NAME Gap
            01  51
            03  51
            END
            PROGRAM 3
            NAME Word
            01  WOBBLE
            END
            PROGRAM 4
            NAME Keys
            01  99 99
            END
            PROGRAM 5
            NAME Long
            {tooMany}
            END
            """;

        var programs = ProgramLibrary.Parse(text, CalculatorModel.Hp25ProgramMemory);

        Assert.Equal(["Good", "Gap", "Word", "Keys", "Long"], programs.Select(p => p.Name));
        Assert.Null(programs[0].Error);
        Assert.Equal([0xB2, 0xF1], programs[0].Steps);
        // The numbering jumps from 01 to 03, so the parser wants step 2 and finds 3.
        Assert.Equal(new ProgramError.StepExpected(2, 3), programs[1].Error);
        Assert.Equal(new ProgramError.UnknownMnemonic(1, "WOBBLE"), programs[2].Error);
        Assert.Equal(new ProgramError.UnknownKeyCode(1, "99 99"), programs[3].Error);
        Assert.Equal(new ProgramError.TooManySteps(49), programs[4].Error);
        // A damaged program stays in the list, and its title carries the error text after the
        // number and name.
        Assert.Equal($"5  Long  ({Strings.TooManySteps(49)})", programs[4].Title);
    }

    [Fact]
    public void ProgramStepsSitSevenToARegister_AscendingOrDescending()
    {
        var hp25 = CalculatorModel.Hp25ProgramMemory;
        // HP-25 steps start at register 9, digit 6, and count the digit down. Step 48 is 6
        // registers on at remainder 6, which is (15, 0).
        Assert.Equal((9, 6), hp25.Location(0));
        Assert.Equal((9, 0), hp25.Location(6));
        Assert.Equal((10, 6), hp25.Location(7));
        Assert.Equal((15, 0), hp25.Location(48));
        var hp29 = CalculatorModel.Hp29ProgramMemory;
        // HP-29 steps start at register 45, digit 0, and count the register down. Step 97 is 13
        // registers down at remainder 6, which is (32, 6).
        Assert.Equal((45, 0), hp29.Location(0));
        Assert.Equal((44, 0), hp29.Location(7));
        Assert.Equal((32, 6), hp29.Location(97));
    }

    [Fact]
    public void TheRomLoaderTakesOnlyOctalWordsAtOctalAddresses()
    {
        var path = Path.Combine(ResourceFile.Folder, "TestRom.obj");
        File.WriteAllText(path, """
            ; a comment line without a colon
            0000:0210 kept
            a-b-0001:0072 kept, the address is the last field
            0002:0080 not octal
            0003:-001 signed
            10000:0001 past 4096 words
            0004:200000 past 16 bits
            0005: empty
            7777:1777 kept
            """);
        // The ROM file sits in the shared resource folder, so it is deleted even when an assertion
        // fails.
        try
        {
            var rom = ROMLoader.Load("TestRom")!;
            Assert.Equal(4096, rom.Length);
            // Octal 0210 is 136 (0x88) and octal 0072 is 58 (0x3A). Rejected lines leave their
            // words at 0.
            Assert.Equal([0x88, 0x3A, 0, 0, 0, 0], rom.Take(6).Select(w => (int)w));
            // Octal 7777 is address 4095 and octal 1777 is 1023 (0x3FF).
            Assert.Equal(0x3FF, rom[4095]);
            File.WriteAllText(path, "0000:9999\nno words here\n");
            // A file with no valid word gives null, just as a missing file does.
            Assert.Null(ROMLoader.Load("TestRom"));
            Assert.Null(ROMLoader.Load("NoSuchRom"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
