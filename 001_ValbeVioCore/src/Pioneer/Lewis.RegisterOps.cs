namespace ValbeVio.Pioneer;

public sealed partial class Lewis
{
    /// <summary>
    /// Charges a base of 6 plus the F_l entry chosen by I[3], so an F_l value of 2 there totals 8
    /// cycles. pc moves 6 before NFcopy runs, and the same I[3] picks both the extra cost and the
    /// helper's third argument.
    /// </summary>
    internal void o81Af1C() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFcopy(C, R4, I[3]); }
    /// <summary>
    /// The swap variants from here through o81Af2C keep the cost and pc step of o81Af1C. Suffixes
    /// 20 to 24 pair first argument 0 with 64, R1, R2, R3 and R4. Suffixes 28 to 2C pair C with the
    /// same five.
    /// </summary>
    internal void o81Af20() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFxchg(0, 64, I[3]); }
    internal void o81Af21() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFxchg(0, R1, I[3]); }
    internal void o81Af22() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFxchg(0, R2, I[3]); }
    internal void o81Af23() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFxchg(0, R3, I[3]); }
    internal void o81Af24() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFxchg(0, R4, I[3]); }
    internal void o81Af28() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFxchg(C, 64, I[3]); }
    internal void o81Af29() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFxchg(C, R1, I[3]); }
    internal void o81Af2A() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFxchg(C, R2, I[3]); }
    internal void o81Af2B() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFxchg(C, R3, I[3]); }
    internal void o81Af2C() { cycles += 6u + (uint)F_l[I[3]]; pc += 6; NFxchg(C, R4, I[3]); }

    /// <summary>
    /// Sets pc to Npack's return value instead of adding to it, so whatever Npack returns becomes
    /// the next position. o81B2 and o81B3 differ only in the first argument, 0 or C.
    /// </summary>
    internal void o81B2() { cycles += 16u; pc = Npack(0, 5); }
    internal void o81B3() { cycles += 16u; pc = Npack(C, 5); }
    /// <summary>
    /// pc is advanced by 4 before Nunpack runs, and the advanced pc is passed in, so Nunpack sees
    /// the position just past this instruction. Moving the increment after the call would hand it
    /// the earlier position instead.
    /// </summary>
    internal void o81B4() { cycles += 9u; pc += 4; Nunpack(0, pc, 5); }
    internal void o81B5() { cycles += 9u; pc += 4; Nunpack(C, pc, 5); }

    /// <summary>
    /// Each of the four variants costs a flat 20 cycles and steps pc by 3. They pass 0, 16, C or D
    /// as the first argument, with a fixed 16 as the second.
    /// </summary>
    internal void o81C() { cycles += 20u; pc += 3; Nsrb(0, 16); }
    internal void o81D() { cycles += 20u; pc += 3; Nsrb(16, 16); }
    internal void o81E() { cycles += 20u; pc += 3; Nsrb(C, 16); }
    internal void o81F() { cycles += 20u; pc += 3; Nsrb(D, 16); }

    /// <summary>
    /// Nbit0 and Nbit1 both act on 144 with I[2] as the second argument. Unlike the F_l handlers,
    /// the cost is a flat 4 and does not depend on I.
    /// </summary>
    internal void o84n() { cycles += 4; pc += 3; Nbit0(144, I[2]); }
    internal void o85n() { cycles += 4; pc += 3; Nbit1(144, I[2]); }

    /// <summary>
    /// Every test handler in this file follows this pattern. pc steps 3 first, and the handler then
    /// reads carry. A set carry calls o_goyes3 with pc already past those 3. A clear carry adds 2
    /// more, so pc ends 5 beyond where it started.
    /// </summary>
    internal void o86n() { cycles += 7; pc += 3; Tbit0(144, I[2]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o87n() { cycles += 7; pc += 3; Tbit1(144, I[2]); if (carry) { o_goyes3(); } else { pc += 2; } }

    /// <summary>
    /// Operand sets repeat in groups of four through o8BF. Two-operand tests use (0,16), (16,C),
    /// (C,0) and (D,C); Tz and Tnz use 0, 16, C and D alone. All pass a fixed 5 and charge a flat
    /// 11 cycles.
    /// </summary>
    internal void o8A0() { cycles += 11; pc += 3; Te(0, 16, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8A1() { cycles += 11; pc += 3; Te(16, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8A2() { cycles += 11; pc += 3; Te(C, 0, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8A3() { cycles += 11; pc += 3; Te(D, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    /// <summary>
    /// Tne reuses the Te operand pairs in the same order, so o8A4 mirrors o8A0.
    /// </summary>
    internal void o8A4() { cycles += 11; pc += 3; Tne(0, 16, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8A5() { cycles += 11; pc += 3; Tne(16, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8A6() { cycles += 11; pc += 3; Tne(C, 0, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8A7() { cycles += 11; pc += 3; Tne(D, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8A8() { cycles += 11; pc += 3; Tz(0, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8A9() { cycles += 11; pc += 3; Tz(16, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8AA() { cycles += 11; pc += 3; Tz(C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8AB() { cycles += 11; pc += 3; Tz(D, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8AC() { cycles += 11; pc += 3; Tnz(0, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8AD() { cycles += 11; pc += 3; Tnz(16, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8AE() { cycles += 11; pc += 3; Tnz(C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8AF() { cycles += 11; pc += 3; Tnz(D, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8B0() { cycles += 11; pc += 3; Ta(0, 16, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8B1() { cycles += 11; pc += 3; Ta(16, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8B2() { cycles += 11; pc += 3; Ta(C, 0, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8B3() { cycles += 11; pc += 3; Ta(D, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8B4() { cycles += 11; pc += 3; Tb(0, 16, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8B5() { cycles += 11; pc += 3; Tb(16, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8B6() { cycles += 11; pc += 3; Tb(C, 0, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8B7() { cycles += 11; pc += 3; Tb(D, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    /// <summary>
    /// Tae and Tbe continue with the same four pairs; only the helper changes from one block of
    /// four to the next.
    /// </summary>
    internal void o8B8() { cycles += 11; pc += 3; Tae(0, 16, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8B9() { cycles += 11; pc += 3; Tae(16, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8BA() { cycles += 11; pc += 3; Tae(C, 0, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8BB() { cycles += 11; pc += 3; Tae(D, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8BC() { cycles += 11; pc += 3; Tbe(0, 16, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8BD() { cycles += 11; pc += 3; Tbe(16, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8BE() { cycles += 11; pc += 3; Tbe(C, 0, 5); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o8BF() { cycles += 11; pc += 3; Tbe(D, C, 5); if (carry) { o_goyes3(); } else { pc += 2; } }

    /// <summary>
    /// Same test pattern as the 8A block, but I[1] replaces the fixed 5 and F_l[I[1]] is added to a
    /// base of 6 cycles. For example, an F_l entry of 3 makes the handler cost 9.
    /// </summary>
    internal void o9a0() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFe(0, 16, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9a1() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFe(16, C, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9a2() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFe(C, 0, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9a3() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFe(D, C, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9a4() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFne(0, 16, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9a5() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFne(16, C, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9a6() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFne(C, 0, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9a7() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFne(D, C, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9a8() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFz(0, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9a9() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFz(16, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9aA() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFz(C, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9aB() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFz(D, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9aC() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFnz(0, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9aD() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFnz(16, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9aE() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFnz(C, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9aF() { cycles += 6u + (uint)F_l[I[1]]; pc += 3; TFnz(D, I[1]); if (carry) { o_goyes3(); } else { pc += 2; } }
    /// <summary>
    /// From here to o9bF the selector is I[1] &amp; 7, so only its low three bits count. An I[1] of
    /// 9 selects entry 1 for both the F_l cost and the TF helper, while the o9a block uses I[1]
    /// whole.
    /// </summary>
    internal void o9b0() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFa(0, 16, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9b1() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFa(16, C, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9b2() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFa(C, 0, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9b3() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFa(D, C, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9b4() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFb(0, 16, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9b5() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFb(16, C, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9b6() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFb(C, 0, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9b7() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFb(D, C, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9b8() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFae(0, 16, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9b9() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFae(16, C, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9bA() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFae(C, 0, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9bB() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFae(D, C, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9bC() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFbe(0, 16, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9bD() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFbe(16, C, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9bE() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFbe(C, 0, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }
    internal void o9bF() { cycles += 6u + (uint)F_l[I[1] & 7]; pc += 3; TFbe(D, C, I[1] & 7); if (carry) { o_goyes3(); } else { pc += 2; } }

    /// <summary>
    /// Two-operand NFadd forms with a base cost of 3. oAa0 and oAa8 pass the same two operands in
    /// swapped order, as do the 1/9, 2/A and 3/B pairs. oAa4 to oAa7 pass one operand twice.
    /// </summary>
    internal void oAa0() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(0, 16, I[1]); }
    internal void oAa1() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(16, C, I[1]); }
    internal void oAa2() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(C, 0, I[1]); }
    internal void oAa3() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(D, C, I[1]); }
    internal void oAa4() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(0, 0, I[1]); }
    internal void oAa5() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(16, 16, I[1]); }
    internal void oAa6() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(C, C, I[1]); }
    internal void oAa7() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(D, D, I[1]); }
    internal void oAa8() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(16, 0, I[1]); }
    internal void oAa9() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(C, 16, I[1]); }
    internal void oAaA() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(0, C, I[1]); }
    internal void oAaB() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFadd(C, D, I[1]); }
    /// <summary>
    /// NFdec takes a single operand and still uses the unmasked I[1], like the NFadd forms above
    /// it.
    /// </summary>
    internal void oAaC() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFdec(0, I[1]); }
    internal void oAaD() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFdec(16, I[1]); }
    internal void oAaE() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFdec(C, I[1]); }
    internal void oAaF() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFdec(D, I[1]); }
    /// <summary>
    /// Every handler in the Ab block masks I[1] with 7, both in the F_l lookup and in the helper
    /// call. Changing one without the other would charge for a different selector than the one
    /// used.
    /// </summary>
    internal void oAb0() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFzero(0, I[1] & 7); }
    internal void oAb1() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFzero(16, I[1] & 7); }
    internal void oAb2() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFzero(C, I[1] & 7); }
    internal void oAb3() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFzero(D, I[1] & 7); }
    /// <summary>
    /// The copy forms follow the same operand order as oAa0 to oAaB, so oAb4 and oAb8 are the
    /// swapped pair of 0 and 16.
    /// </summary>
    internal void oAb4() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFcopy(0, 16, I[1] & 7); }
    internal void oAb5() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFcopy(16, C, I[1] & 7); }
    internal void oAb6() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFcopy(C, 0, I[1] & 7); }
    internal void oAb7() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFcopy(D, C, I[1] & 7); }
    internal void oAb8() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFcopy(16, 0, I[1] & 7); }
    internal void oAb9() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFcopy(C, 16, I[1] & 7); }
    internal void oAbA() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFcopy(0, C, I[1] & 7); }
    internal void oAbB() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFcopy(C, D, I[1] & 7); }
    /// <summary>
    /// The swap forms reuse the first four operand pairs of the copy forms.
    /// </summary>
    internal void oAbC() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFxchg(0, 16, I[1] & 7); }
    internal void oAbD() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFxchg(16, C, I[1] & 7); }
    internal void oAbE() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFxchg(C, 0, I[1] & 7); }
    internal void oAbF() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFxchg(D, C, I[1] & 7); }

    /// <summary>
    /// Subtraction uses the unmasked I[1], like the Aa block. oBa0 to oBa3 and oBa8 to oBaB mirror
    /// each other's operand order. oBa4 to oBa7 fill the slots between them with single-operand
    /// NFinc.
    /// </summary>
    internal void oBa0() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFsub(0, 16, I[1]); }
    internal void oBa1() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFsub(16, C, I[1]); }
    internal void oBa2() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFsub(C, 0, I[1]); }
    internal void oBa3() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFsub(D, C, I[1]); }
    internal void oBa4() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFinc(0, I[1]); }
    internal void oBa5() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFinc(16, I[1]); }
    internal void oBa6() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFinc(C, I[1]); }
    internal void oBa7() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFinc(D, I[1]); }
    internal void oBa8() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFsub(16, 0, I[1]); }
    internal void oBa9() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFsub(C, 16, I[1]); }
    internal void oBaA() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFsub(0, C, I[1]); }
    internal void oBaB() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFsub(C, D, I[1]); }
    /// <summary>
    /// NFrsub gets the same four pairs as NFsub at oBa0 to oBa3, so the helper, not the argument
    /// order, sets the difference between the two.
    /// </summary>
    internal void oBaC() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFrsub(0, 16, I[1]); }
    internal void oBaD() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFrsub(16, C, I[1]); }
    internal void oBaE() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFrsub(C, 0, I[1]); }
    internal void oBaF() { cycles += 3u + (uint)F_l[I[1]]; pc += 3; NFrsub(D, C, I[1]); }
    /// <summary>
    /// The shift forms cost a base of 4 rather than 3. With the same F_l entry, they take one cycle
    /// more than the neighbouring NFneg and NFnot forms.
    /// </summary>
    internal void oBb0() { cycles += 4u + (uint)F_l[I[1] & 7]; pc += 3; NFsl(0, I[1] & 7); }
    internal void oBb1() { cycles += 4u + (uint)F_l[I[1] & 7]; pc += 3; NFsl(16, I[1] & 7); }
    internal void oBb2() { cycles += 4u + (uint)F_l[I[1] & 7]; pc += 3; NFsl(C, I[1] & 7); }
    internal void oBb3() { cycles += 4u + (uint)F_l[I[1] & 7]; pc += 3; NFsl(D, I[1] & 7); }
    internal void oBb4() { cycles += 4u + (uint)F_l[I[1] & 7]; pc += 3; NFsr(0, I[1] & 7); }
    internal void oBb5() { cycles += 4u + (uint)F_l[I[1] & 7]; pc += 3; NFsr(16, I[1] & 7); }
    internal void oBb6() { cycles += 4u + (uint)F_l[I[1] & 7]; pc += 3; NFsr(C, I[1] & 7); }
    internal void oBb7() { cycles += 4u + (uint)F_l[I[1] & 7]; pc += 3; NFsr(D, I[1] & 7); }
    /// <summary>
    /// NFneg and NFnot return to a base of 3 and keep the &amp; 7 mask.
    /// </summary>
    internal void oBb8() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFneg(0, I[1] & 7); }
    internal void oBb9() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFneg(16, I[1] & 7); }
    internal void oBbA() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFneg(C, I[1] & 7); }
    internal void oBbB() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFneg(D, I[1] & 7); }
    internal void oBbC() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFnot(0, I[1] & 7); }
    internal void oBbD() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFnot(16, I[1] & 7); }
    internal void oBbE() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFnot(C, I[1] & 7); }
    internal void oBbF() { cycles += 3u + (uint)F_l[I[1] & 7]; pc += 3; NFnot(D, I[1] & 7); }

    /// <summary>
    /// Fixed-cost block through oED. Every handler charges 7 cycles and steps pc only 2. Each
    /// passes 5 where the NF forms pass an I-derived selector, so no F_l lookup occurs.
    /// </summary>
    internal void oC0() { cycles += 7; pc += 2; Nadd(0, 16, 5); }
    internal void oC1() { cycles += 7; pc += 2; Nadd(16, C, 5); }
    internal void oC2() { cycles += 7; pc += 2; Nadd(C, 0, 5); }
    internal void oC3() { cycles += 7; pc += 2; Nadd(D, C, 5); }
    internal void oC4() { cycles += 7; pc += 2; Nadd(0, 0, 5); }
    internal void oC5() { cycles += 7; pc += 2; Nadd(16, 16, 5); }
    internal void oC6() { cycles += 7; pc += 2; Nadd(C, C, 5); }
    internal void oC7() { cycles += 7; pc += 2; Nadd(D, D, 5); }
    internal void oC8() { cycles += 7; pc += 2; Nadd(16, 0, 5); }
    internal void oC9() { cycles += 7; pc += 2; Nadd(C, 16, 5); }
    internal void oCA() { cycles += 7; pc += 2; Nadd(0, C, 5); }
    internal void oCB() { cycles += 7; pc += 2; Nadd(C, D, 5); }
    /// <summary>
    /// Ndec and Ninc take a trailing 0 as a third argument, after the operand and 5.
    /// </summary>
    internal void oCC() { cycles += 7; pc += 2; Ndec(0, 5, 0); }
    internal void oCD() { cycles += 7; pc += 2; Ndec(16, 5, 0); }
    internal void oCE() { cycles += 7; pc += 2; Ndec(C, 5, 0); }
    internal void oCF() { cycles += 7; pc += 2; Ndec(D, 5, 0); }
    /// <summary>
    /// Nzero, Ncopy and Nxchg repeat the operand layout of the Ab block's NFzero, NFcopy and NFxchg
    /// forms.
    /// </summary>
    internal void oD0() { cycles += 7; pc += 2; Nzero(0, 5); }
    internal void oD1() { cycles += 7; pc += 2; Nzero(16, 5); }
    internal void oD2() { cycles += 7; pc += 2; Nzero(C, 5); }
    internal void oD3() { cycles += 7; pc += 2; Nzero(D, 5); }
    internal void oD4() { cycles += 7; pc += 2; Ncopy(0, 16, 5); }
    internal void oD5() { cycles += 7; pc += 2; Ncopy(16, C, 5); }
    internal void oD6() { cycles += 7; pc += 2; Ncopy(C, 0, 5); }
    internal void oD7() { cycles += 7; pc += 2; Ncopy(D, C, 5); }
    internal void oD8() { cycles += 7; pc += 2; Ncopy(16, 0, 5); }
    internal void oD9() { cycles += 7; pc += 2; Ncopy(C, 16, 5); }
    internal void oDA() { cycles += 7; pc += 2; Ncopy(0, C, 5); }
    internal void oDB() { cycles += 7; pc += 2; Ncopy(C, D, 5); }
    internal void oDC() { cycles += 7; pc += 2; Nxchg(0, 16, 5); }
    internal void oDD() { cycles += 7; pc += 2; Nxchg(16, C, 5); }
    internal void oDE() { cycles += 7; pc += 2; Nxchg(C, 0, 5); }
    internal void oDF() { cycles += 7; pc += 2; Nxchg(D, C, 5); }
    /// <summary>
    /// Nsub and Ninc share the layout of the Ba block. oE0 to oE3 and oE8 to oEB are swapped pairs,
    /// and oE4 to oE7 are single-operand.
    /// </summary>
    internal void oE0() { cycles += 7; pc += 2; Nsub(0, 16, 5); }
    internal void oE1() { cycles += 7; pc += 2; Nsub(16, C, 5); }
    internal void oE2() { cycles += 7; pc += 2; Nsub(C, 0, 5); }
    internal void oE3() { cycles += 7; pc += 2; Nsub(D, C, 5); }
    internal void oE4() { cycles += 7; pc += 2; Ninc(0, 5, 0); }
    internal void oE5() { cycles += 7; pc += 2; Ninc(16, 5, 0); }
    internal void oE6() { cycles += 7; pc += 2; Ninc(C, 5, 0); }
    internal void oE7() { cycles += 7; pc += 2; Ninc(D, 5, 0); }
    internal void oE8() { cycles += 7; pc += 2; Nsub(16, 0, 5); }
    internal void oE9() { cycles += 7; pc += 2; Nsub(C, 16, 5); }
    internal void oEA() { cycles += 7; pc += 2; Nsub(0, C, 5); }
    internal void oEB() { cycles += 7; pc += 2; Nsub(C, D, 5); }
    /// <summary>
    /// This file has two Nrsub forms, for the (0,16) and (16,C) pairs, matching the first two
    /// NFrsub forms.
    /// </summary>
    internal void oEC() { cycles += 7; pc += 2; Nrsub(0, 16, 5); }
    internal void oED() { cycles += 7; pc += 2; Nrsub(16, C, 5); }
}
