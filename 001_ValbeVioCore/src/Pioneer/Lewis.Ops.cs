/*
 * Decodes and carries out the instruction whose nibbles Step has fetched into I. Execute picks a
 * handler by switching on the leading nibbles, and for some opcode groups by indexing delegate
 * tables. Each handler adds its cycle cost, moves pc past its own length, and works on the nibble
 * array r through the helpers. Step then masks pc to 20 bits, so a handler may leave pc above
 * 0xFFFFF.
 */
using System;

namespace ValbeVio.Pioneer;

//
// the remaining instructions, and the decoder that picks a handler by the nibbles at pc
//
public sealed partial class Lewis
{
    /// <summary>
    /// These stay null until the first Execute call fills them through BuildTables. The dispatch
    /// code uses the null-forgiving operator on that basis.
    /// </summary>
    private Action[]? opsC, ops9a, ops9b, opsAa, opsAb, opsBa, opsBb, ops8A, ops8B, ops81Af;

    // scratch register n of an instruction's nibble: 0–4, with 5–7 reaching R1–R3
    private static int Rn(int n) => 64 + 16 * ((n & 7) > 4 ? (n & 7) - 4 : n & 7);

    private void BuildTables()
    {
        // Holds 64 handlers in nibble order for first nibbles C to F; row (first nibble − 0xC)
        // holds the 16 second nibbles.
        opsC = new Action[] { oC0, oC1, oC2, oC3, oC4, oC5, oC6, oC7, oC8, oC9, oCA, oCB, oCC, oCD, oCE, oCF,
            oD0, oD1, oD2, oD3, oD4, oD5, oD6, oD7, oD8, oD9, oDA, oDB, oDC, oDD, oDE, oDF,
            oE0, oE1, oE2, oE3, oE4, oE5, oE6, oE7, oE8, oE9, oEA, oEB, oEC, oED, oEE, oEF,
            oF0, oF1, oF2, oF3, oF4, oF5, oF6, oF7, oF8, oF9, oFA, oFB, oFC, oFD, oFE, oFF };
        ops9a = new Action[] { o9a0, o9a1, o9a2, o9a3, o9a4, o9a5, o9a6, o9a7, o9a8, o9a9, o9aA, o9aB, o9aC, o9aD, o9aE, o9aF };
        ops9b = new Action[] { o9b0, o9b1, o9b2, o9b3, o9b4, o9b5, o9b6, o9b7, o9b8, o9b9, o9bA, o9bB, o9bC, o9bD, o9bE, o9bF };
        opsAa = new Action[] { oAa0, oAa1, oAa2, oAa3, oAa4, oAa5, oAa6, oAa7, oAa8, oAa9, oAaA, oAaB, oAaC, oAaD, oAaE, oAaF };
        opsAb = new Action[] { oAb0, oAb1, oAb2, oAb3, oAb4, oAb5, oAb6, oAb7, oAb8, oAb9, oAbA, oAbB, oAbC, oAbD, oAbE, oAbF };
        opsBa = new Action[] { oBa0, oBa1, oBa2, oBa3, oBa4, oBa5, oBa6, oBa7, oBa8, oBa9, oBaA, oBaB, oBaC, oBaD, oBaE, oBaF };
        opsBb = new Action[] { oBb0, oBb1, oBb2, oBb3, oBb4, oBb5, oBb6, oBb7, oBb8, oBb9, oBbA, oBbB, oBbC, oBbD, oBbE, oBbF };
        ops8A = new Action[] { o8A0, o8A1, o8A2, o8A3, o8A4, o8A5, o8A6, o8A7, o8A8, o8A9, o8AA, o8AB, o8AC, o8AD, o8AE, o8AF };
        ops8B = new Action[] { o8B0, o8B1, o8B2, o8B3, o8B4, o8B5, o8B6, o8B7, o8B8, o8B9, o8BA, o8BB, o8BC, o8BD, o8BE, o8BF };
        // Holds 30 entries, 10 per first digit 0–2. Each group has second digits 0–4 (scratch 0–4
        // with A) followed by 8–C (scratch 0–4 with C), so the index skips the unused 5–7.
        ops81Af = new Action[] { o81Af00, o81Af01, o81Af02, o81Af03, o81Af04, o81Af08, o81Af09, o81Af0A, o81Af0B, o81Af0C,
            o81Af10, o81Af11, o81Af12, o81Af13, o81Af14, o81Af18, o81Af19, o81Af1A, o81Af1B, o81Af1C,
            o81Af20, o81Af21, o81Af22, o81Af23, o81Af24, o81Af28, o81Af29, o81Af2A, o81Af2B, o81Af2C };
    }

    private void Execute()
    {
        // Building the tables on demand means no handler table is needed before the first
        // instruction runs.
        if (opsC is null) BuildTables();
        switch (I[0])
        {
            case 0: Execute0(); break;
            case 1: Execute1(); break;
            case 2: o2n(); break;
            case 3: o3X(); break;
            case 4: o4d2(); break;
            case 5: o5d2(); break;
            case 6: o6d3(); break;
            case 7: o7d3(); break;
            case 8: Execute8(); break;
            // In the 9, A and B groups, a second nibble below 8 and one of 8 or above select
            // different 16-entry tables, both indexed by the third nibble.
            case 9: (I[1] < 8 ? ops9a : ops9b)![I[2]](); break;
            case 0xA: (I[1] < 8 ? opsAa : opsAb)![I[2]](); break;
            case 0xB: (I[1] < 8 ? opsBa : opsBb)![I[2]](); break;
            // Example: nibbles E then 3 give (0xE − 0xC) * 16 + 3 = 35, which is oE3.
            default: opsC![(I[0] - 0xC) * 16 + I[1]](); break;
        }
    }

    private void Execute0()
    {
        switch (I[1])
        {
            case 0: o00(); break;
            case 1: o01(); break;
            case 2: o02(); break;
            case 3: o03(); break;
            case 4: o04(); break;
            case 5: o05(); break;
            case 6: o06(); break;
            case 7: o07(); break;
            case 8: o08(); break;
            case 9: o09(); break;
            case 0xA: o0A(); break;
            case 0xB: o0B(); break;
            case 0xC: o0C(); break;
            case 0xD: o0D(); break;
            case 0xE: o0Ef(); break;
            default: o0F(); break;
        }
    }

    private void Execute1()
    {
        switch (I[1])
        {
            case 0: o10n(); break;
            case 1: o11n(); break;
            case 2: o12n(); break;
            case 3:
                switch (I[2])
                {
                    case 0: o130(); break;
                    case 1: o131(); break;
                    case 2: o132(); break;
                    case 3: o133(); break;
                    case 4: o134(); break;
                    case 5: o135(); break;
                    case 6: o136(); break;
                    case 7: o137(); break;
                    case 8: o138(); break;
                    case 9: o139(); break;
                    case 0xA: o13A(); break;
                    case 0xB: o13B(); break;
                    case 0xC: o13C(); break;
                    case 0xD: o13D(); break;
                    case 0xE: o13E(); break;
                    default: o13F(); break;
                }
                break;
            case 4: o14n(); break;
            case 5: o15xy(); break;
            case 6: o16x(); break;
            case 7: o17x(); break;
            case 8: o18x(); break;
            case 9: o19d2(); break;
            case 0xA: o1Ad4(); break;
            case 0xB: o1Bd5(); break;
            case 0xC: o1Cx(); break;
            case 0xD: o1Dd2(); break;
            case 0xE: o1Ed4(); break;
            default: o1Fd5(); break;
        }
    }

    private void Execute8()
    {
        switch (I[1])
        {
            case 0: Execute80(); break;
            case 1: Execute81(); break;
            case 2: o82n(); break;
            case 3: o83n(); break;
            case 4: o84n(); break;
            case 5: o85n(); break;
            case 6: o86n(); break;
            case 7: o87n(); break;
            case 8: o88n(); break;
            case 9: o89n(); break;
            case 0xA: ops8A![I[2]](); break;
            case 0xB: ops8B![I[2]](); break;
            case 0xC: o8Cd4(); break;
            case 0xD: o8Dd5(); break;
            case 0xE: o8Ed4(); break;
            default: o8Fd5(); break;
        }
    }

    private void Execute80()
    {
        switch (I[2])
        {
            case 0: o800(); break;
            case 1: o801(); break;
            case 2: o802(); break;
            case 3: o803(); break;
            case 4: o804(); break;
            case 5: o805(); break;
            case 6: o806(); break;
            case 7: o807(); break;
            case 8: Execute808(); break;
            case 9: o809(); break;
            case 0xA: o80A(); break;
            case 0xB: o80B(); break;
            case 0xC: o80Cn(); break;
            case 0xD: o80Dn(); break;
            case 0xE: o80E(); break;
            default: o80Fn(); break;
        }
    }

    private void Execute808()
    {
        switch (I[3])
        {
            case 0: o8080(); break;
            // Only 80810 is a valid opcode; any other fifth nibble goes to the invalid handler for
            // a 5-nibble instruction.
            case 1: if (I[4] == 0) o80810(); else o_invalid5(); break;
            case 2: o8082X(); break;
            case 0xC: o808C(); break;
            case 0xE: o808E(); break;
            case 0xF: o808F(); break;
            case 3: case 0xD: o808Bus(); break;
            // Third nibbles 4 to B reach this line, and o808Bit splits them by bit 3 (A or C) and
            // by the low two bits (clear, set, test 0, test 1).
            default: o808Bit(); break;
        }
    }

    private void Execute81()
    {
        switch (I[2])
        {
            // 0–3 rotate A to D left and 4–7 rotate them right. Each handler derives the register
            // offset from this nibble.
            case < 4: o81Slc(); break;
            case < 8: o81Src(); break;
            case 8: o818f(); break;
            case 9: o819f(); break;
            case 0xA:
                // Example: I[4] = 1 and I[5] = 0xA give 10 + 2 + 5 = 17, which is o81Af1A. The
                // check on the next line rejects I[4] above 2 and scratch numbers 5–7, which have
                // no entries in the table.
                int k = I[4] * 10 + (I[5] & 7) + ((I[5] & 8) != 0 ? 5 : 0);
                if (I[4] > 2 || (I[5] & 7) > 4) o_invalid6(); else ops81Af![k]();
                break;
            case 0xB:
                switch (I[3])
                {
                    case 2: o81B2(); break;
                    case 3: o81B3(); break;
                    case 4: o81B4(); break;
                    case 5: o81B5(); break;
                    case 6: o81B6(); break;
                    case 7: o81B7(); break;
                    default: o_invalid4(); break;
                }
                break;
            case 0xC: o81C(); break;
            case 0xD: o81D(); break;
            case 0xE: o81E(); break;
            default: o81F(); break;
        }
    }

    #region 0: returns, status, modes, logic

    private void Return()
    {
        // Every return costs 9 cycles and takes pc from the 8-level stack. The stack slot is
        // zeroed when popped.
        cycles += 9;
        pc = rstkpop();
    }

    // rtnsxm, rtn, rtnsc, rtncc
    internal void o00() { HST |= 1; Return(); }
    internal void o01() => Return();
    internal void o02() { carry = true; Return(); }
    internal void o03() { carry = false; Return(); }

    // sethex, setdec
    internal void o04() { cycles += 3; pc += 2; decMode = false; }
    internal void o05() { cycles += 3; pc += 2; decMode = true; }

    // clrst, c=st, st=c, cstex: the low 12 bits of ST
    internal void o08() { cycles += 5; pc += 2; Nzero(ST, 3); }
    internal void o09() { cycles += 5; pc += 2; Ncopy(C, ST, 3); }
    internal void o0A() { cycles += 5; pc += 2; Ncopy(ST, C, 3); }
    internal void o0B() { cycles += 5; pc += 2; Nxchg(C, ST, 3); }

    // a=a&b f … c=c!d f
    internal void o0Ef()
    {
        // dst and src are indexed together by I[3] & 7. Example: I[3] = 0xA gives n = 2, so C with
        // A under OR (c=c!a); I[3] = 0 gives A with B under AND.
        int[] dst = { 0, B, C, D, B, C, 0, C };
        int[] src = { B, C, 0, C, 0, B, C, D };
        int n = I[3] & 7;
        // The cost is 4 plus the field's length in nibbles, so a 16-nibble field (field 7) costs
        // 20.
        cycles += 4u + (uint)F_l[I[2]];
        pc += 4;
        if (I[3] < 8) NFand(dst[n], src[n], I[2]);
        else NFor(dst[n], src[n], I[2]);
    }

    #endregion

    #region 1: scratch registers, data pointers, data transfer

    // rn=a / rn=c
    internal void o10n() { cycles += 19; pc += 3; Ncopy(Rn(I[2]), I[2] < 8 ? 0 : C, 16); }

    // a=rn / c=rn
    internal void o11n() { cycles += 19; pc += 3; Ncopy(I[2] < 8 ? 0 : C, Rn(I[2]), 16); }

    // arnex / crnex
    internal void o12n() { cycles += 19; pc += 3; Nxchg(I[2] < 8 ? 0 : C, Rn(I[2]), 16); }

    // d0=a, d1=a, d0=c, d1=c
    internal void o130() { cycles += 8; pc += 3; d0 = Npack(0, 5); }
    internal void o131() { cycles += 8; pc += 3; d1 = Npack(0, 5); }
    internal void o134() { cycles += 8; pc += 3; d0 = Npack(C, 5); }
    internal void o135() { cycles += 8; pc += 3; d1 = Npack(C, 5); }

    // dat0=a a … c=dat1 b: bit 3 selects the b field, bit 2 c, bit 1 a read, bit 0 dat1
    internal void o14n()
    {
        // Example: n = 0xE selects 2 nibbles, C, a read and d1, which is c=dat1 b at 16 + 2 = 18
        // cycles. A write costs one cycle less than a read of the same size.
        int n = I[2];
        int reg = (n & 4) != 0 ? C : 0;
        int d = (n & 1) != 0 ? d1 : d0;
        int size = (n & 8) != 0 ? 2 : 5;
        pc += 3;
        if ((n & 2) != 0) { cycles += 16u + (uint)size; Nread(reg, d, size); }
        else { cycles += 15u + (uint)size; Nwrite(reg, d, size); }
    }

    // the same with a field (x < 8) or a count of y + 1 nibbles (x ≥ 8)
    internal void o15xy()
    {
        // Only bits 0–2 choose register, direction and pointer here. Bit 3 switches between field
        // and count form instead of selecting the 2-nibble size.
        int n = I[2] & 7;
        int reg = (n & 4) != 0 ? C : 0;
        int d = (n & 1) != 0 ? d1 : d0;
        bool read = (n & 2) != 0;
        pc += 4;
        if (I[2] < 8)
        {
            cycles += 16u + (uint)F_l[I[3]];
            if (read) NFread(reg, d, I[3]); else NFwrite(reg, d, I[3]);
        }
        else
        {
            // Example: x = 9 with y = F writes A to the address in d1 as 16 nibbles, costing 16 +
            // 15 = 31 cycles.
            cycles += 16u + (uint)I[3];
            if (read) Nread(reg, d, I[3] + 1); else Nwrite(reg, d, I[3] + 1);
        }
    }

    #endregion

    #region 80x, 808x: configuration, bus, bits

    // uncnfg, config, c=id, reset
    internal void o804() { cycles += 12; pc += 3; Uncnfg(); }
    internal void o805() { cycles += 11; pc += 3; Config(); }
    internal void o806() { cycles += 11; pc += 3; C_Eq_Id(); }
    internal void o80A() { cycles += 6; pc += 3; Reset(); }

    // buscc, buscb, buscd: no bus commands here
    internal void o80B() { cycles += 6; pc += 3; }
    internal void o808Bus() { cycles += 6; pc += 4; }

    // abit=0 n … ?cbit=1 n
    internal void o808Bit()
    {
        // Third nibbles 4–7 work on A and 8–B on C. I[4] is the bit number 0–15; Nbit0 and Nbit1
        // split it into nibble n >> 2 and bit n & 3.
        int reg = I[3] >= 8 ? C : 0;
        cycles += 6;
        pc += 5;
        switch (I[3] & 3)
        {
            case 0: Nbit0(reg, I[4]); break;
            case 1: Nbit1(reg, I[4]); break;
            default:
                // Masking I[3] with 3 gives only 2 or 3 on this path, which select a test for a
                // clear bit or a set bit. Carry receives the result.
                if ((I[3] & 3) == 2) Tbit0(reg, I[4]); else Tbit1(reg, I[4]);
                cycles += 3;
                // Without a jump, pc moves 2 more nibbles, 7 in all from the start of the
                // instruction.
                if (carry) o_goyes5(); else pc += 2;
                break;
        }
    }

    #endregion

    #region 81x: circular shifts, constants, bit shifts, scratch fields

    // aslc … dslc
    internal void o81Slc()
    {
        int a = 16 * I[2];
        cycles += 21;
        pc += 3;
        // Taking the top nibble first is needed because the overlapping copy overwrites it. The
        // result is a one-nibble rotation left of all 16 nibbles.
        byte top = r[a + 15];
        Array.Copy(r, a, r, a + 1, 15);
        r[a] = top;
    }

    // asrc … dsrc
    internal void o81Src()
    {
        int a = 16 * (I[2] - 4);
        cycles += 21;
        pc += 3;
        byte low = r[a];
        // Rotating right sets SB if the nibble carried round to the top is nonzero, as the right
        // shifts do.
        if (low != 0) HST |= 2;
        Array.Copy(r, a + 1, r, a, 15);
        r[a + 15] = low;
    }

    // a=a+con f,n … d=d-con f,n: always hex
    internal void o818f()
    {
        int a = 16 * (I[4] & 3);
        int f = I[3];
        cycles += 5u + (uint)F_l[f];
        pc += 6;
        // The field wraps inside the register: field 4 covers only nibble 15, and field 5 covers
        // nibbles 3 to 14.
        int start = F_s[f], length = F_l[f];
        // The constant is 1 to 16, so the largest addition can carry out of its first nibble on
        // its own.
        int c = I[5] + 1;
        bool subtract = I[4] >= 8;
        for (int i = 0; i < length; i++)
        {
            int n = a + ((start + i) & 15);
            int v = subtract ? r[n] - c : r[n] + c;
            // Example of an addition: a nibble of 1 plus 16 gives 17, which stores 1 and carries
            // 1. In a subtraction, 2 − 5 gives −3, which stores −3 & 15 = 13 and borrows 1. The
            // loop runs over the whole field, and carry ends as the last carry or borrow.
            c = subtract ? (v < 0 ? 1 : 0) : v >> 4;
            r[n] = (byte)(v & 15);
        }
        carry = c != 0;
    }

    // asrb f … dsrb f
    internal void o819f()
    {
        cycles += 5u + (uint)F_l[I[3]];
        pc += 5;
        // I[4] & 3 picks A to D, and the field is shifted right by one bit within it.
        NFsrb(16 * (I[4] & 3), I[3]);
    }

    /// <summary>
    /// In the 0x group the scratch register is the first argument, and in the 1x group A or C is.
    /// Offset 64 is scratch register 0. Each form costs 6 plus the field length.
    /// </summary>
    internal void o81Af00() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(64, 0, I[3]); }
    internal void o81Af01() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(R1, 0, I[3]); }
    internal void o81Af02() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(R2, 0, I[3]); }
    internal void o81Af03() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(R3, 0, I[3]); }
    internal void o81Af04() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(R4, 0, I[3]); }
    internal void o81Af08() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(64, C, I[3]); }
    internal void o81Af09() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(R1, C, I[3]); }
    internal void o81Af0A() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(R2, C, I[3]); }
    internal void o81Af0B() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(R3, C, I[3]); }
    internal void o81Af0C() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(R4, C, I[3]); }
    internal void o81Af10() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(0, 64, I[3]); }
    internal void o81Af11() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(0, R1, I[3]); }
    internal void o81Af12() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(0, R2, I[3]); }
    internal void o81Af13() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(0, R3, I[3]); }
    internal void o81Af14() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(0, R4, I[3]); }
    internal void o81Af18() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(C, 64, I[3]); }
    internal void o81Af19() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(C, R1, I[3]); }
    internal void o81Af1A() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(C, R2, I[3]); }
    internal void o81Af1B() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(C, R3, I[3]); }

    #endregion
}
