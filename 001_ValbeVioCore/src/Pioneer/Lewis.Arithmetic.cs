/*
 * Opcode handlers EE through FF each add a fixed cycle cost, advance pc by 2, then pass their
 * operands and the constant 5 to a shared helper that does the operand work.
 */
namespace ValbeVio.Pioneer;

public sealed partial class Lewis
{
    /// <summary>
    /// pc is advanced before the helper runs, so the helper sees the updated value.
    /// </summary>
    internal void oEE() { cycles += 7; pc += 2; Nrsub(C,0,5); }
    internal void oEF() { cycles += 7; pc += 2; Nrsub(D,C,5); }
    /// <summary>
    /// This group costs 8 cycles, one more than its neighbours. Its first form passes 0 where the
    /// others pass B, C or D.
    /// </summary>
    internal void oF0() { cycles += 8; pc += 2; Nsl(0,5); }
    internal void oF1() { cycles += 8; pc += 2; Nsl(B, 5); }
    internal void oF2() { cycles += 8; pc += 2; Nsl(C, 5); }
    internal void oF3() { cycles += 8; pc += 2; Nsl(D, 5); }
    internal void oF4() { cycles += 8; pc += 2; Nsr(0, 5); }
    internal void oF5() { cycles += 8; pc += 2; Nsr(B, 5); }
    internal void oF6() { cycles += 8; pc += 2; Nsr(C, 5); }
    internal void oF7() { cycles += 8; pc += 2; Nsr(D, 5); }
    internal void oF8() { cycles += 7; pc += 2; Nneg(0,5); }
    internal void oF9() { cycles += 7; pc += 2; Nneg(B, 5); }
    internal void oFA() { cycles += 7; pc += 2; Nneg(C, 5); }
    internal void oFB() { cycles += 7; pc += 2; Nneg(D, 5); }
    internal void oFC() { cycles += 7; pc += 2; Nnot(0,5); }
    internal void oFD() { cycles += 7; pc += 2; Nnot(B, 5); }
    internal void oFE() { cycles += 7; pc += 2; Nnot(C, 5); }
    internal void oFF() { cycles += 7; pc += 2; Nnot(D, 5); }
}
