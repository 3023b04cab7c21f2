using ValbeVio.Pioneer;

namespace ValbeVio.Tests;

/// <summary>The rules of the Lewis chip that the Pioneer ROMs rest on: nibble arithmetic, jumps, the memory map, timers.</summary>
public class LewisTests
{
    /// <summary>A chip whose ROM holds the program's nibbles (hex digits, spaces between instructions).</summary>
    private static Lewis Chip(string program, HardwarePlatform platform = HardwarePlatform.lewis)
    {
        // Each hex character is one nibble of a 512-nibble ROM, with the spaces dropped.
        var rom = new byte[512];
        program.Replace(" ", "").Select(c => (byte)Convert.ToInt32(c.ToString(), 16)).ToArray().CopyTo(rom, 0);
        return new Lewis(platform, rom, 0x1000);
    }

    private static Lewis Steps(Lewis lewis, int count)
    {
        for (int i = 0; i < count; i++) lewis.Step();
        return lewis;
    }

    [Fact]
    public void ArithmeticFollowsTheModeAndTheField()
    {
        // setdec, c=99, a=c, c=c+a: 198 in decimal
        var lewis = Steps(Chip("05 3199 DA C2 04 CA D1 E1"), 4);
        // In decimal, 99 + 99 gives nibbles 1 9 8 with no carry.
        Assert.Equal((0x198, false), (lewis.Npack(Lewis.C, 5), lewis.carry));
        // sethex, a=a+c: 0x99 + 0x198; b=0, b=b-c borrows
        Steps(lewis, 4);
        // In hex, 0x99 + 0x198 = 0x231.
        Assert.Equal(0x231, lewis.Npack(0, 5));
        // 0 − 0x198 over five nibbles is 0x100000 − 0x198 = 0xFFE68, and the borrow sets carry.
        Assert.Equal((0xFFE68, true), (lewis.Npack(Lewis.B, 5), lewis.carry));
        // p=2, c=c-1 wp: nibbles 0–2 only, with their own borrow
        lewis = Steps(Chip("3400690 22 A1E"), 3);
        // With P = 2 only the low three nibbles change. 0x600 − 1 = 0x5FF with no borrow, and
        // 0x000 − 1 = 0xFFF with borrow. Nibbles 3 and 4 keep 0x09.
        Assert.Equal((0x095FF, false), (lewis.Npack(Lewis.C, 5), lewis.carry));
        lewis = Steps(Chip("3400090 22 A1E"), 3);
        Assert.Equal((0x09FFF, true), (lewis.Npack(Lewis.C, 5), lewis.carry));
        // a=-a a carries for a nonzero operand only; a=a+con is hex
        Assert.False(Steps(Chip("D0 F8"), 2).carry);
        lewis = Steps(Chip("D0 E4 F8 818F04"), 4);
        Assert.Equal((0x00004, true), (lewis.Npack(0, 5), lewis.carry));
    }

    [Fact]
    public void JumpsReturnsAndGoyes()
    {
        // gosub #10 … rtn at #10 comes back after the gosub
        var lewis = Chip("7C00 D2 8AA00 " + new string('0', 5) + "01");
        Assert.Equal(0x10, Steps(lewis, 1).pc);
        // The return lands on 4, just past the four-nibble gosub.
        Assert.Equal(0x4, Steps(lewis, 1).pc);
        // c=0, ?c=0 a with a zero offset returns (rtnyes): the stack is empty, so to 0
        Assert.Equal(0, Steps(lewis, 2).pc);
        // goto backwards from #4 to #1; goc taken only with carry
        lewis = Chip("0000 6CFF");
        lewis.pc = 4;
        Assert.Equal(1, Steps(lewis, 1).pc);
        lewis = Chip("02 4A0");
        lewis.rstkpush(2);
        Steps(lewis, 1);
        // Carry set: the jump goes to 2 + 1 + 0xA = 13. Without carry the PC falls through to 5.
        Assert.Equal(2 + 1 + 0xA, Steps(lewis, 1).pc);
        lewis = Chip("03 4A0");
        lewis.rstkpush(2);
        Steps(lewis, 1);
        Assert.Equal(5, Steps(lewis, 1).pc);
    }

    [Fact]
    public void TheChainIsConfiguredInOrderAndMapsDisplayRamAndRom()
    {
        var lewis = Steps(Chip("20 806 3400CFF 805 3400004 805"), 2);
        Assert.Equal(0x00019, lewis.Npack(Lewis.C, 5));
        Assert.Equal(Lewis.MMUMap.none, lewis.MapData(0x40000));
        Steps(lewis, 4);
        Assert.Equal(Lewis.MMUMap.disp, lewis.MapData(0x40005));

        lewis = Steps(Chip("20 3400CFF 805 3400004 805 806 34000FF 805 3400008 805 806 1B01008 3114 144 1F50004 145 140"), 11);
        Assert.Equal(0, lewis.Npack(Lewis.C, 5));
        Steps(lewis, 5);
        // Both copies hold the value nibbles least significant first.
        Assert.Equal([1, 4, 0, 0, 0], lewis.mem.Skip(lewis.ramOffset + 0x10).Take(5));
        Assert.Equal([1, 4, 0, 0, 0], lewis.IORam.Skip(5).Take(5));
        lewis.d0 = 0x2;
        Steps(lewis, 1);   // dat0=a a into the ROM leaves it
        // mem[2] keeps the program's own nibble 3 from "203…".
        Assert.Equal(3, lewis.mem[2]);

        lewis.Nunpack(Lewis.C, 0x80000, 5);
        lewis.Uncnfg();
        lewis.Npeek(0, 0x80010, 5);
        // After Uncnfg, 0x80010 no longer maps to RAM, so the peek reads zeros.
        Assert.Equal(0, lewis.Npack(0, 5));
    }

    [Fact]
    public void ASavedStateBringsBackTheRegistersOfItsTime()
    {
        // setdec, then c=99: the state saved between them has C = 0
        var lewis = Chip("05 3199");
        // The state is taken after setdec but before c=99.
        var state = Steps(lewis, 1).GetState();
        Steps(lewis, 1);
        Assert.True(lewis.Restore(state));
        Assert.Equal(0, lewis.Npack(Lewis.C, 5));
    }

    [Fact]
    public void Timer1WakesTheChipFromShutdown_AKeyOnItsLineToo()
    {
        var lewis = Chip("807 6FFF");
        lewis.IORam[Lewis.TIMERCTL_1] = 4;
        lewis.SetT1(1);
        lewis.StartTimers();
        lewis.Shutdn = false;
        lewis.Run(100);
        Assert.True(lewis.Shutdn);
        // A quarter of dwCyclesRate cycles is enough for timer 1 to wake the chip and set bit 8 of
        // its control.
        lewis.Run((ulong)lewis.dwCyclesRate / 4);
        Assert.False(lewis.Shutdn);
        Assert.Equal(8, lewis.IORam[Lewis.TIMERCTL_1] & 8);

        lewis = Chip("807", HardwarePlatform.bert);
        lewis.Shutdn = false;
        lewis.Run(100);
        lewis.SetKeys([(2, 0x10)]);
        Assert.True(lewis.Shutdn);
        lewis.outReg = 4;
        lewis.SetKeys([(2, 0x10)]);
        Assert.False(lewis.Shutdn);
    }
}
