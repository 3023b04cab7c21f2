/*
 * Emulates a processor that works on 4-bit nibbles, and maps a 20-bit nibble address space onto
 * ROM, RAM and I/O registers. Each instruction handler adds its cycle cost, moves pc past its own
 * length, and updates the nibble arrays, d0, d1, P and carry. The field helpers turn a field code
 * into a start and length through F_s and F_l, which PCHANGED keeps in step with P. Memory reads
 * and writes go through NreadEx and Nwrite: MapData picks a region, and RMap and WMap give
 * per-word offsets into mem that MapLewis or MapBert rebuild from MapNCE. Reads feed a running
 * 16-bit crc through UpCRC, and I/O addresses go to handlers with side effects on IORam and the
 * timers.
 */
using System;


namespace ValbeVio.Pioneer
{
	//
	// the Lewis chip implements the processor and memory functions
	// it reads and writes all it's own internal memory
	// (RAM, registers, I/O, including timers and display area)
	//
	// It also maps ROM and the chip-select ports into the address space
	//
	public sealed partial class Lewis
	{
		#region unfold little ops
             
        /// <summary>
        /// Compares s nibbles at a and b from the highest index down and stops at the first
        /// mismatch. carry ends true only when every nibble matches, so s = 0 also gives true.
        /// </summary>
        internal void Te(int a, int b, int s)
        {
            int i = s;
            
            while (i > 0)
            {
                i--;
                if ((r[a + i]) != (r[b + i]))
                {
                    carry = false;
                    return;
                }
            }
            carry = true;
        }

        /// <summary>
        /// The inverse of Te: carry is set as soon as any of the s nibbles differ, and stays false
        /// when all match or when s is 0.
        /// </summary>
        internal void Tne(int a, int b, int s)
        {
            int i = s;
            
            while (i > 0)
            {
                i--;
                if ((r[a + i]) != (r[b + i]))
                {
                    carry = true;
                    return;
                }
            }
            carry = false;
        }

        /// <summary>
        /// Tests s nibbles at a for zero, from the top down. carry is true only if all are zero, or
        /// if s is 0.
        /// </summary>
        internal void Tz(int a, int s)
        {
            int i = s;
        
            while (i > 0)
            {
                i--;
                if ((r[a + i]) != 0)
                {
                    carry = false;
                    return;
                }
            }
            carry = true;
        }

        /// <summary>
        /// carry is set at the first nonzero nibble found among the s nibbles at a, and is false
        /// when all are zero.
        /// </summary>
        internal void Tnz(int a, int s)
        {
            int i = s;
            
            while (i > 0)
            {
                i--;
                if ((r[a + i]) != 0)
                {
                    carry = true;
                    return;
                }
            }
            carry = false;
        }
        
        /// <summary>
        /// Returns the highest index below s where the two runs differ; index s-1 is the most
        /// significant nibble. If nothing differs above index 0 it returns 0 without checking it,
        /// so the caller's compare on index 0 settles the result. Example: a = [5,3], b = [9,3], s
        /// = 2 gives i = 1, which is equal, then stops at 0.
        /// </summary>
        internal int firstDiff(int a, int b, int s)
        {
            int i = s - 1;
            
            while ((i > 0) && (r[a + i] == r[b + i]))
                i--;
            
            return i;
        }
        
        /// <summary>
        /// Unsigned magnitude compare through firstDiff. With a = [5,3] and b = [9,3], the deciding
        /// nibble is index 0 and 5 &gt; 9 is false, so carry is false. Tb, Tae and Tbe differ only
        /// in the operator.
        /// </summary>
        internal void Ta(int a, int b, int s)
        {
            int i = firstDiff(a, b, s);
            carry = (r[a + i]) > (r[b + i]);
        }

        internal void Tb(int a, int b, int s)
        {
            int i = firstDiff(a, b, s);
            carry = (r[a + i]) < (r[b + i]);
        }

        internal void Tae(int a, int b, int s)
        {
            int i = firstDiff(a, b, s);
            carry = (r[a + i]) >= (r[b + i]);
        }

        internal void Tbe(int a, int b, int s)
        {
            int i = firstDiff(a, b, s);
            carry = (r[a + i]) <= (r[b + i]);
        }

        /// <summary>
        /// The NF and TF helpers move both operands to the field's start nibble F_s[f] and use
        /// F_l[f] as the count. NFread and NFwrite move only the register side, because b is a
        /// memory address.
        /// </summary>
        internal void NFread(int a, int b, int f)
        {
            Nread(a + F_s[f], b, F_l[f]);
        }

        internal void NFwrite(int a, int b, int f)
        {
            Nwrite(a + F_s[f], b, F_l[f]);
        }

        internal void NFcopy(int a, int b, int f)
        {
            Ncopy(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void NFxchg(int a, int b, int f)
        {
            Nxchg(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void NFadd(int a, int b, int f)
        {
            Nadd(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void NFsub(int a, int b, int f)
        {
            Nsub(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void NFrsub(int a, int b, int f)
        {
            Nrsub(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void NFand(int a, int b, int f)
        {
            Nand(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void NFor(int a, int b, int f)
        {
            Nor(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void NFzero(int a, int f)
        {
            Nzero(a + F_s[f], F_l[f]);
        }

        /// <summary>
        /// Unlike the other field helpers, NFinc and NFdec pass a unshifted, with the field length
        /// and start as separate arguments to Ninc and Ndec.
        /// </summary>
        internal void NFinc(int a, int f)
        {
            Ninc(a, F_l[f], F_s[f]);
        }

        internal void NFdec(int a, int f)
        {
            Ndec(a, F_l[f], F_s[f]);
        }

        internal void NFnot(int a, int f)
        {
            Nnot(a + F_s[f], F_l[f]);
        }

        internal void NFneg(int a, int f)
        {
            Nneg(a + F_s[f], F_l[f]);
        }

        internal void NFsl(int a, int f)
        {
            Nsl(a + F_s[f], F_l[f]);
        }

        internal void NFsr(int a, int f)
        {
            Nsr(a + F_s[f], F_l[f]);
        }

        internal void NFsrb(int a, int f)
        {
            Nsrb(a + F_s[f], F_l[f]);
        }

        /// <summary>
        /// The TF helpers run the matching T compare on field f of both operands and leave the
        /// result in carry.
        /// </summary>
        internal void TFe(int a, int b, int f)
        {
            Te(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void TFa(int a, int b, int f)
        {
            Ta(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void TFb(int a, int b, int f)
        {
            Tb(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void TFz(int a, int f)
        {
            Tz(a + F_s[f], F_l[f]);
        }

        internal void TFne(int a, int b, int f)
        {
            Tne(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void TFae(int a, int b, int f)
        {
            Tae(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void TFbe(int a, int b, int f)
        {
            Tbe(a + F_s[f], b + F_s[f], F_l[f]);
        }

        internal void TFnz(int a, int f)
        {
            Tnz(a + F_s[f], F_l[f]);
        }

        /// <summary>
        /// Keeps the P-relative entries of the field tables in line with P: field 0 starts at P and
        /// field 1 has length P+1. Every handler that changes P calls this afterwards; without it
        /// the field helpers would still use the old P.
        /// </summary>
        internal void PCHANGED()
        {
            F_s[0] = P;
            F_l[1] = P + 1;
        }
		#endregion

		#region 'clean' LZK ops (LZK part 1)
        // rstk = c
        internal void o06()
        {
            cycles = cycles + 8;
            pc = pc + 2;
            // Pushes the low 5 nibbles of C as one value; o07 reverses this by unpacking the
            // popped value into the same 5 nibbles.
            rstkpush(Npack(C, 5));
        }

        // c = rstk
        internal void o07()
        {
            cycles = cycles + 8;
            pc = pc + 2;
            Nunpack(C, rstkpop(), 5);
        }

        // inc p, set c if wrap from f to 0
        internal void o0C()
        {
            cycles = cycles + 3;
            pc = pc + 2;
            // P cycles through 0..15. Example: P = 15 becomes 0 with carry set, and P = 7 becomes
            // 8 with carry clear.
            if (P < 15)
            {
                P++;
                carry = false;
            }
            else
            {
                P = 0;
                carry = true;
            }
            PCHANGED();
        }

        // dec p, set c if wrap from 0 to f
        internal void o0D()
        {
            cycles = cycles + 3;
            pc = pc + 2;
            if (P != 0)
            {
                P--;
                carry = false;
            }
            else
            {
                P = 15;
                carry = true;
            }

            PCHANGED();
        }

        // rti
        internal void o0F()
        {
            cycles = cycles + 9;
            pc = rstkpop();
            inte = true;
            // An interrupt that was held back while inte was false (intd set by o80810) is raised
            // now if intk allows it. A nonzero IR15X forces one regardless.
            if ((intd && intk) || (IR15X != 0))
            {
                intd = false;
                INTERRUPT();
            }
            
            //
            // timers are brought up to date after rti, otherwise a timer
            // reaching 0 inside a delay loop would not be noticed
            //
            
            if (nCurrentHardware != HardwarePlatform.bert)
            {
                // Bit 2 of a timer control byte makes the matching ReadT1 or ReadT2 refresh run
                // here. IORam[783] is the control byte paired with ReadT2.
                if ((IORam[TIMERCTL_1] & 2) != 0)
                    ReadT1();
                
                if ((IORam[783] & 2) != 0)
                    ReadT2();
            }
        }
                
        internal void INTERRUPT()
        {
            SoftInt = true;
            bInterrupt = true;
        }
       
        // xchg a, d0
        internal void o132()
        {
            // d0 is saved into t before being overwritten, so the old value can still go into A.
            // The same save-then-swap order appears in each exchange below.
            int t = d0;
            d0 = Npack(0, 5);
            Nunpack(0, t, 5);
            cycles = cycles + 8;
            pc = pc + 3;
        }

        // xchg a, d1
        internal void o133()
        {
            int t = d1;
            d1 = Npack(0, 5);
            Nunpack(0, t, 5);
            cycles = cycles + 8;
            pc = pc + 3;
        }

        // xchg c, d0
        internal void o136()
        {
            int t = d0;
            d0 = Npack(C, 5);
            Nunpack(C, t, 5);
            cycles = cycles + 8;
            pc = pc + 3;
        }

        // xchg c, d1
        internal void o137()
        {
            int t = d1;
            d1 = Npack(C, 5);
            Nunpack(C, t, 5);
            cycles = cycles + 8;
            pc = pc + 3;
        }

        // d0[4] = a
        internal void o138()
        {
            cycles = cycles + 7;
            pc = pc + 3;
            // Only the low 16 bits of d0 are replaced and the top nibble is kept. Example: d0 =
            // 0x12345, with A's four nibbles packing to 0xABCD, gives 0x1ABCD.
            d0 = (d0 & ~0xffff) | Npack(0, 4);
        }

        // d1[4] = a
        internal void o139()
        {
            cycles = cycles + 7;
            pc = pc + 3;
            d1 = (d1 & ~0xffff) | Npack(0, 4);
        }

        // xchg a[4], d0[4]
        internal void o13A()
        {
            int t = d0;
            d0 = (d0 & ~0xffff) | Npack(0, 4);
            Nunpack(0, t, 4);
            cycles = cycles + 7;
            pc = pc + 3;
        }

        // xchg a[4], d1[4]
        internal void o13B()
        {
            int t = d1;
            d1 = (d1 & ~0xffff) | Npack(0, 4);
            Nunpack(0, t, 4);
            cycles = cycles + 7;
            pc = pc + 3;
        }

        // d0[4] = c
        internal void o13C()
        {
            cycles = cycles + 7;
            pc = pc + 3;
            d0 = (d0 & ~0xffff) | Npack(C, 4);
        }

        // d1[4] = c
        internal void o13D()
        {
            cycles = cycles + 7;
            pc = pc + 3;
            d1 = (d1 & ~0xffff) | Npack(C, 4);
        }
        
        // xchg c[4], d0[4]
        internal void o13E()
        {
            int t = d0;
            d0 = (d0 & ~0xffff) | Npack(C, 4);
            Nunpack(C, t, 4);
            cycles = cycles + 7;
            pc = pc + 3;
        }

        // xchg c[4], d1[4]
        internal void o13F()
        {
            int t = d1;
            d1 = (d1 & ~0xffff) | Npack(C, 4);
            Nunpack(C, t, 4);
            cycles = cycles + 7;
            pc = pc + 3;
        }

        /// <summary>
        /// Wraps the sum to 20 bits and reports wrap in carry. The long mask turns a negative int
        /// sum into its unsigned 32-bit value, so going below zero also counts as wrap. Example:
        /// 0xFFFFE + 3 = 0x100001 gives 0x00001 with carry set; 2 - 3 = -1 becomes 0xFFFFFFFF,
        /// giving 0xFFFFF with carry set.
        /// </summary>
        internal int addressAdjust(int v, int delta)
        {
            // note: unsigned wraparound of native types is defined in c/c++
            long r = (v + delta) & 0xffffffff;
            if (r > 1048575)
            {
                carry = true;
                return ((int)(r & 1048575));
            }
            else
            {
                carry = false;
                return ((int)r);
            }
        }
        
        // d0 += n
        internal void o16x()
        {
            cycles = cycles + 7;
            pc = pc + 3;
            // The nibble in I[2] encodes 0..15, which means a step of 1..16.
            d0 = addressAdjust(d0, I[2] + 1);
        }
       
        // d1 += n
        internal void o17x()
        {
            cycles = cycles + 7;
            pc = pc + 3;
            d1 = addressAdjust(d1, I[2] + 1);
        }
       
       internal void o18x()
       {
            cycles = cycles + 7;
            pc = pc + 3;
            // Subtracts I[2]+1 from d0 through the same 20-bit wrap; o1Cx does this for d1.
            d0 = addressAdjust(d0, -(I[2] + 1));
       }
     
       internal void o1Cx()
       {
            cycles = cycles + 7;
            pc = pc + 3;
            d1 = addressAdjust(d1, -(I[2] + 1));
        }
       
        // d0[2] = const
        internal void o19d2()
        {
            cycles = cycles + 4;
            pc = pc + 4;
            // Each of the load forms moves pc by 2 opcode nibbles plus its data nibbles (2, 4 or
            // 5). The 2- and 4-nibble forms keep the upper bits of the register.
            d0 = (d0 & ~0xff) | NpackI(2, 2);
        }

        // d0[4] = const
        internal void o1Ad4()
        {
            cycles = cycles + 6;
            pc = pc + 6;
            d0 = (d0 & ~0xffff) | NpackI(2, 4);
        }

        // d0 = const
        internal void o1Bd5()
        {
            cycles = cycles + 7;
            pc = pc + 7;
            d0 = NpackI(2, 5);
        }

        // d1[2] = const
        internal void o1Dd2()
        {
            cycles = cycles + 4;
            pc = pc + 4;
            d1 = (d1 & ~0xff) | NpackI(2, 2);
        }

        // d1[4] = const
        internal void o1Ed4()
        {
            cycles = cycles + 6;
            pc = pc + 6;
            d1 = (d1 & ~0xffff) | NpackI(2, 4);
        }

        // d1 = const
        internal void o1Fd5()
        {
            cycles = cycles + 7;
            pc = pc + 7;
            d1 = NpackI(2, 5);
        }

		#endregion
        // p = n   
        internal void o2n()
        {
            cycles = cycles + 2;
            pc = pc + 2;
            P = I[1];
            PCHANGED();
        }

        // load constant into c at p
        internal void o3X()
        {
            // Loads I[1]+1 nibbles (1..16), taken from I[2] onward, into C starting at P. t counts
            // the positions from P up to B; when n exceeds t the rest goes to C from index 0.
            // Example: t = 3 and n = 5 puts three nibbles at P, P+1, P+2 and the last two at C[0]
            // and C[1].
            int n = I[1] + 1;
            int t = B - P;
            cycles = cycles + (3 + (ulong)I[1]);
            pc = pc + 2;
            if (n <= t)
            {// no wrap
                for (int i = 0; i < n; i++)
                    r[C + P + i] = (byte) I[2 + i];
            }
            else
            {// wrap
                for (int i = 0; i < t; i++)
                    r[C + P + i] = (byte) I[2 + i];
                    
                for (int i = 0; i < (n - t); i++)
                    r[C + 0 + i] = (byte) I[2 + t + i];
            }
            pc = pc + n; // note: not same as cycles
        }

        internal int signedByte(int lo, int hi)
        {
            // Joins two nibbles into a byte, low nibble first. Any value at or above R4 is turned
            // negative by subtracting 256, so 0xF0 gives -16.
            int b = (lo + (hi << 4)) & 0xff;
            if (b < R4)
                return b;
            else
                return (b - 0x100);
        }

        // go if carry
        internal void o4d2()
        {
            // When the branch is not taken, the 3-nibble instruction is skipped at 3 cycles. When
            // it is taken, the offset counts from pc+1, so pc = 0x100 with offset 0x10 jumps to
            // 0x111.
            if (!carry)
            {
                cycles = cycles + 3;
                pc = pc + 3;
                return;
            }

            int offs = signedByte(I[1], I[2]);
            // A zero offset means return: pc is taken from the return stack instead of being
            // moved.
            if (offs != 0)
                pc = pc + offs + 1;
            else
                pc = rstkpop();
            
            cycles = cycles + 10;
            pc = pc & 0xFFFFF;
        }

        // go if no carry
        internal void o5d2()
        {
            if (carry)
            {
                cycles = cycles + 3;
                pc = pc + 3;
            }
            else
            {
                int offs = signedByte(I[1], I[2]);
                
                if (offs != 0)
                    pc = pc + offs + 1;
                else
                    pc = rstkpop();
                cycles = cycles + 10;
                pc = pc & 0xFFFFF;
            }
        }

        // goto
        internal void o6d3()
        {
            int n = NpackI(1, 3);
            // The 12-bit offset is signed and counts from pc+1. pc - (4095 - n) equals pc + (n -
            // 4096) + 1. Example: n = 0xFFF (-1) leaves pc unchanged.
            if ((n & 0x800) != 0)
                pc = pc - (4095 - n);
            else
                pc = pc + n + 1;
            cycles = cycles + 11;
            pc = pc & 0xFFFFF;
        }

        // gosub
        internal void o7d3()
        {
            int n = NpackI(1, 3);
            // The return address is the nibble just after this 4-nibble instruction.
            rstkpush(pc + 4);

            // The target counts from that return address: pc - (4092 - n) equals pc + 4 + (n -
            // 4096), and a positive n gives pc + 4 + n.
            if ((n & 0x800) != 0)
                pc = pc - (4092 - n);
            else
                pc = pc + n + 4;
            cycles = cycles + 12;
            pc = pc & 0xFFFFF;
        }

        // out[0] = c[0]
        internal void o800()
        {
            cycles = cycles + 4;
            pc = pc + 3;
            // Sets only the low nibble of outReg from C[0]; the 0xff0 mask keeps bits 4..11 and
            // clears anything above.
            outReg = (outReg & 0xff0) | r[C];
            ScanKeyboard(false, false);
        }

        // out = c
        internal void o801()
        {
            cycles = cycles + 6;
            pc = pc + 3;

            int v = Npack(C, 3);
            // The old outReg is compared before it is overwritten. soundHook, when set, is called
            // only when one of the two bits in 0xc00 changes, and it gets the new value and the
            // current cycle count.
            if (((v ^ outReg) & 0xc00) != 0)
            {
                if (soundHook != null)
                    soundHook(v, cycles);
            }

            outReg = v;
            ScanKeyboard(false, false);
        }
        
        // skip 3 nibbles unless pc is odd and inside nce2
        internal void inSkip()
        {
            // When pc is odd and falls inside the NCE2 window, pc is left where it is; otherwise
            // the 3-nibble instruction is skipped.
            if ((((pc & 1) == 0) || ((pc & NCE2Mask) != NCE2Base)))
                pc = pc + 3;
        }

        // a = in
        internal void o802()
        {
            cycles = cycles + 7;
            inSkip();
            ScanKeyboard(true, false);
            // inReg is refreshed by ScanKeyboard first, so A gets the current 4-nibble input
            // value.
            Nunpack(0, inReg, 4);
        }

        // c = in
        internal void o803()
        {
            cycles = cycles + 7;
            inSkip();
            ScanKeyboard(true, false);
            Nunpack(C, inReg, 4);
        }

        // shutdn
        internal void o807()
        {
            // hwint stays true unless a timer with control bit 4 set has reached its condition
            // (bit 8 of ReadT1, or the sign bit of ReadT2). In that case bit 4 is cleared and the
            // shutdown does not happen.
            bool hwint = true;

            if (nCurrentHardware != HardwarePlatform.bert)
            {
                //
                // this could be optimized because IORam[TIMERCTL_x]
                // is only rarely nonzero. But then these are cold areas.
                //
                if (((IORam[TIMERCTL_1] & 4) != 0) &&
                     ((ReadT1() & 8) != 0))
                {
                    IORam[TIMERCTL_1] &= 0xfb;
                    hwint = false;
                }
                if (((IORam[783] & 4) != 0) &&
                     ((ReadT2() & 0x80000000u) != 0))
                {
                    IORam[783] &= 0xfb;
                    hwint = false;
                }
            }
            
            ScanKeyboard(true, false);
            // The shutdown is entered only when none of the low 15 input bits are set and no timer
            // condition fired. bInterrupt is raised so the run loop sees it.
            if (((inReg & 0x7fff) == 0) && hwint)
            {
                Shutdn = true;
                bInterrupt = true;
                
                // On bert, the service request is cleared and its timer is started while shut
                // down.
                if (nCurrentHardware == HardwarePlatform.bert)
                {
                    SReq = 0;
                    StartTimerBert();
                }
            }
            cycles = cycles + 6;
            pc = pc + 3;
        }

        // inton
        internal void o8080()
        {
            cycles = cycles + 5;
            pc = pc + 4;
            intk = true;
            ScanKeyboard(false, false);
            // Enabling interrupts also delivers any interrupt that was held in intd, or one forced
            // by IR15X.
            if (intd || (IR15X != 0))
            {
                intd = false;
                INTERRUPT();
            }
        }

        // rsi
        internal void o80810()
        {
            cycles = cycles + 6;
            pc = pc + 5;
            ScanKeyboard(true, true);
            // Input that arrives while inte is false is only recorded in intd; o0F and o8080
            // deliver it later.
            if ((inReg != 0) && (!inte))
                intd = true;
        }

        // load constant into a at p
        internal void o8082X()
        {
            // The same load as o3X, but into A at offset 0 of the same array, with the count in
            // I[4] and the data from I[5]. Here pc moves past opcode and data in one step.
            int n = I[4] + 1;
            int t = B - P;
            cycles = cycles + (6 + (ulong)I[4]);
            pc = pc + 5 + n;
            
            if (n <= t)
            {// no wrap
                for (int i = 0; i < n; i++)
                    r[P + i] = (byte) I[5 + i];
            }
            else
            {// wrap
                for (int i = 0; i < t; i++)
                    r[P + i] = (byte) I[5 + i];
                    
                for (int i = 0; i < (n - t); i++)
                    r[0 + i] = (byte) I[5 + t + i];
            }
        }

        // pc = [a]
        internal void o808C()
        {
            cycles = cycles + 23;
            // Reads 5 nibbles at the address held in A into the scratch P5, then jumps there. The
            // read goes through Nread, so it also feeds the crc.
            Nread(P5, Npack(0, 5), 5);
            pc = Npack(P5, 5);
        }

        // pc = [c]
        internal void o808E()
        {
            cycles = cycles + 23;
            Nread(P5, Npack(C, 5), 5);
            pc = Npack(P5, 5);
        }

        // intoff
        internal void o808F()
        {
            cycles = cycles + 5;
            pc = pc + 4;
            intk = false;
        }

        // c += p + 1
        internal void o809()
        {
            cycles = cycles + 8;
            pc = pc + 3;
            // Adds P to the lowest nibble of C and then calls Nincx over 5 nibbles, as the
            // handler's own comment says c += p + 1.
            r[C] += (byte) P;
            Nincx(C, 5);
        }

        // c{n} = p
        internal void o80Cn()
        {
            cycles = cycles + 6;
            pc = pc + 4;
            r[C + I[3]] = (byte) P;
        }

        // p = c{n}
        internal void o80Dn()
        {
            cycles = cycles + 6;
            pc = pc + 4;
            P = r[C + I[3]];
            PCHANGED();
        }

        // c[0] = service request
        internal void o80E()
        {
            cycles = cycles + 7;
            pc = pc + 3;

            // On other platforms, service request is 1 when bit 8 is set in either timer control
            // byte. A nonzero result also sets bit 4 of HST.
            if (nCurrentHardware == HardwarePlatform.bert)
                r[C] = (byte)SReq;
            else
                r[C] = (byte)(((IORam[TIMERCTL_1] | IORam[783]) & 8) != 0 ? 1 : 0);

            if (r[C] != 0)
                HST |= 4;
        }

        // xchg p, c{n}
        internal void o80Fn()
        {
            int t = P;
            P = r[C + I[3]];
            r[C + I[3]] = (byte) t;
            PCHANGED();
            cycles = cycles + 6;
            pc = pc + 4;                // not same as cycles
        }

        // xchg pc, a
        internal void o81B6()
        {
            // The return address is taken before pc changes, so A receives the address after this
            // 4-nibble instruction and pc receives A's old 5 nibbles.
            int returnaddress = pc + 4;
            cycles = cycles + 16;
            pc = Npack(0, 5);
            Nunpack(0, returnaddress, 5);
        }

        // xchg pc, c
        internal void o81B7()
        {
            int returnaddress = pc + 4;
            cycles = cycles + 16;
            pc = Npack(C, 5);
            Nunpack(C, returnaddress, 5);
        }

        // hst clear
        internal void o82n()
        {
            cycles = cycles + 3;
            pc = pc + 3;
            // Clears the HST bits given by the nibble in I[2]; bits not named there are kept.
            HST &= ~I[2];
        }

        // test hst, go
        internal void o83n()
        {
            cycles = cycles + 6;
            pc = pc + 3;
            // carry is true when none of the named HST bits are set, and then the goyes offset in
            // nibbles 3 and 4 is taken from the already-advanced pc. If the test fails, pc skips
            // the two offset nibbles, so the whole instruction is 5 nibbles.
            carry = (HST & I[2]) == 0;
            if (carry)
                o_goyes3();
            else
                pc = pc + 2;
        }

        // test p, go
        internal void o88n()
        {
            cycles = cycles + 6;
            pc = pc + 3;
            // carry means P differs from the constant in I[2]; o89n below tests for equality
            // instead.
            carry = !(P == I[2]);
            if (carry)
                o_goyes3();
            else
                pc = pc + 2;
        }

        // test p, go
        internal void o89n()
        {
            cycles = cycles + 6;
            pc = pc + 3;
            carry = P == I[2];
            if (carry)
                o_goyes3();
            else
                pc = pc + 2;
        }

        // goto, 16 bit address
        internal void o8Cd4()
        {
            int n = NpackI(2, 4);
            // The signed 16-bit offset counts from pc+2: pc - (65534 - n) equals pc + 2 + (n -
            // 65536).
            if ((n & 0x8000) != 0)
                pc = pc - (65534 - n);
            else
                pc = pc + n + 2;
            cycles = cycles + 14;
            pc = pc & 0xFFFFF;
        }

        // goto, 20 bit address
        internal void o8Dd5()
        {
            cycles = cycles + 14;
            pc = NpackI(2, 5);
        }

        // gosub, 16 bit address
        internal void o8Ed4()
        {
            int n = NpackI(2, 4);
            // Pushes the address after the 6-nibble instruction; the signed offset counts from
            // there, since pc - (0xFFFA - n) equals pc + 6 + (n - 65536).
            rstkpush(pc + 6);
            if ((n & 0x8000) != 0)
                pc = pc - (0xFFFA - n);
            else
                pc = pc + n + 6;
            cycles = cycles + 14;
            pc = pc & 0xFFFFF;
        }

        // gosub, 20 bit address
        internal void o8Fd5()
        {
            cycles = cycles + 15;
            rstkpush(pc + 7);
            pc = NpackI(2, 5);
        }

        // invalid ops or implausible op, just skip 
        internal void o_invalid3()
        {
            // These only step over the instruction and add no cycles.
            pc = pc + 3;
        }

        internal void o_invalid4()
        {
            pc = pc + 4;
        }

        internal void o_invalid5()
        {
            pc = pc + 5;
        }

        internal void o_invalid6()
        {
            pc = pc + 6;
        }

        // goyes, offset in nibbles 3 and 4
        internal void o_goyes3()
        {
            // The caller has already moved pc past its test; the signed offset counts from there,
            // and zero returns through the stack. These 7 cycles are on top of the caller's own.
            int offs = signedByte(I[3], I[4]);
            
            cycles = cycles + 7;
            if (offs != 0)
                pc = (pc + offs) & 0xfffff;
            else
                pc = rstkpop();
        }

        // goyes, offset in nibbles 5 and 6
        internal void o_goyes5()
        {
            int offs = signedByte(I[5], I[6]);
           
            cycles = cycles + 7;
            if (offs != 0)
                pc = (pc + offs) & 0xfffff;
            else
                pc = rstkpop();
        }

        internal int UpCRC(int wCRC, int nib)
        {
            // Folds one nibble into a 16-bit crc: the value shifts left by four with the nibble in
            // the low bits, and the old top nibble (0..15) picks a crc_table entry that is XORed
            // in. The & 0xffff drops the shifted-out bits.
            return ( ((wCRC << 4) | nib) ^ crc_table[wCRC >> 12]) & 0xffff;
        }
        
        // CRC-updating Nunpack
        internal void NunpackCRC(int a, int b, int s, bool bUpdate)
        {
            // Writes s nibbles of b, low nibble first. When bUpdate is set, each nibble goes into
            // crc in the same order it is written.
            int t = b;
            for (int i = 0; i < s; i++)
            {
                r[a + i] = (byte) (t & 0xf);
                
                if (bUpdate)
                    crc = UpCRC(crc, r[a + i]);
                t >>= 4;
            }
        }

        /// <summary>
        /// Fills the RMap and WMap slots a0..b0 (word indexes) for one chip. offset decides the
        /// kind of chip: 0 or more is RAM at that mem offset; -1 is backed by the next unused part
        /// of the ROM image; -2 and -3 mark their slots as unmapped so that accesses reach the
        /// MapData paths.
        /// </summary>
        internal void MapNCE(NCEPort s, int a0, int b0, ref int romOff)
        {
            // romOff is global, byte-relative

            int ncebase = 0;
            int ncemask = 0;
            int ncesize = 0;
            int offset = -1; // negative means a special chip
            
            switch (s)
            {
                case NCEPort.rom:
                    ncebase = RomBase;
                    ncemask = RomMask;
                    ncesize = RomSize;
                    break;
                
                case NCEPort.nce2:
                    ncebase = NCE2Base;
                    ncemask = NCE2Mask;
                    ncesize = NCE2Size;
                    offset = NCE2Ram ? ramOffset : -1;
                    break;

                case NCEPort.nce3:
                    ncebase = NCE3Base;
                    ncemask = NCE3Mask;
                    ncesize = NCE3Size;
                    offset = NCE3Ram ? -2 : -1;
                    break;

                case NCEPort.disp:
                    ncebase = DispBase;
                    ncemask = DispMask;

                    ncesize = IORam.Length;
                    offset = -3;
                    break;

                default: break;
            }
            
            // A chip with no mask or no size is not configured and maps nothing.
            if ((ncemask == 0) || (ncesize == 0))
                return;

            int bytestart = 0;
            int byteend = 0;
            
            // ROM-backed chips share romOff: each one starts where the previous one ended and
            // moves romOff on by its own size. Once the image is used up, later chips map nothing
            // and romOff stops advancing.
            if (offset == -1)
            {
                // for rom, data resumes at the pre-updated true nce size:
                if (romOff >= dwRomSize)
                    return;
                    
                byteend = dwRomSize - romOff;
                bytestart = romOff;
                romOff += ncesize;
            }

            // The chip window is cut to a0..b0; chipend is the last word the chip can decode,
            // namely its base plus every address bit outside its mask.
            int bytebase = ncebase >> dwAddrBits;      // word-relative
            int bytemask = ncemask >> dwAddrBits;      // word-relative
            int chipstart = Math.Max(a0, bytebase);                  // word-relative
            int chipend = Math.Min(b0,
                                   (ncebase + (~ncemask & 0xfffff)) >> dwAddrBits);
            int memsize;
            int memoff;
            
            // For a size that is not a power of two, memsize becomes the next power of two minus
            // one, so offsets wrap at that length. Example: 6 goes 6 to 3 to 4 to 2 to 1 while
            // memsize doubles to 8, giving a mask of 7. A power of two just uses size-1.
            if ((ncesize & (ncesize - 1)) != 0)
            {
                // size is not a power of 2: round the mask up
                memsize = 1;
                for (int size = ncesize; size != 1; size >>= 1)
                {
                    // check the lowest bit for 1 (aka size is odd)
                    if ((size & 1) == 1)
                    {
                        // round up
                        size++;
                    }
                    memsize <<= 1;
                }
                
                // now it's just a mask:
                memsize--;
            }
            else
            {
                memsize = ncesize - 1;
            }
            
            if (chipstart > chipend)
                return;

            // The starting offset inside the chip comes from the first word's address, so the chip
            // repeats every memsize+1 nibbles across its window.
            memoff = (chipstart << dwAddrBits) & memsize;
            
            // Only words whose address decodes to this chip are filled in. A word that would run
            // past ncesize (the tail of a non-power-of-two chip) keeps its earlier entry.
            for (int i = chipstart; i <= chipend; i++)
            {
                // if in range
                if (((i ^ bytebase) & bytemask) == 0)
                {
                    // and memory fully mapped by chip
                    if ((memoff + dwAddrSize) <= ncesize)
                    {
                        // RAM gets both read and write slots. ROM gets only a read slot, so writes
                        // there stay dropped by the -1 left in WMap.
                        if (offset >= 0)
                        {
                            RMap[i] = offset + memoff;
                            WMap[i] = offset + memoff;
                        }
                        else if (offset == -1)
                        {
                            // A ROM slot is mapped only if the whole word lies within the part of
                            // the image left to this chip.
                            if ((memoff + dwAddrSize) <= byteend)
                                RMap[i] = bytestart + memoff;
                        }
                        else
                        {
                            RMap[i] = -1;
                            WMap[i] = -1;
                        }
                    }
                }
                // Each slot holds dwAddrSize nibbles, and the chip offset wraps with memsize.
                memoff = (memoff + dwAddrSize) & memsize;
            }
        }

        /// <summary>
        /// Maps bert's RAM: slots whose address matches 32768 under mask 57344 point into mem at
        /// ramOffset, with the offset wrapping every 512 nibbles. The window is clipped at 0xf9fff.
        /// </summary>
        internal void MapRAMBert(int a0, int b0)
        {
            int bytebase = 32768 >> dwAddrBits; // word-relative
            int bytemask = 57344 >> dwAddrBits; // word-relative
            
            int chipstart = Math.Max(a0, bytebase);    // word-relative
            int chipend = Math.Min(b0, 0xf9fff >> dwAddrBits);
            int memsize = 511;
            
            if (chipstart > chipend)
                return;

            int memoff = (chipstart << dwAddrBits) & memsize;
            
            for (int i = chipstart; i <= chipend; i++)
            {
                if (((i ^ bytebase) & bytemask) == 0)
                {
                    RMap[i] = ramOffset + memoff;
                    WMap[i] = ramOffset + memoff;
                }

                memoff = (memoff + dwAddrSize) & memsize;
            }
        }
        
        internal void MapBert(int a, int b)
        {
            int romOff, i;

            // Every slot in the range starts unmapped, so anything no chip claims reads through
            // the MapData fallbacks and ignores writes.
            for (i = a; i <= b; i++)
            {
                RMap[i] = -1;
                WMap[i] = -1;
            } romOff = 0;
            
            // romOff starts at 0, so bert's ROM takes the image from its start.
            MapNCE(NCEPort.rom, a, b, ref romOff);
            
            MapRAMBert(a, b);
        }

        internal void MapLewis(int a, int b)
        {
            int romOff, i;

            for (i = a; i <= b; i++)
            {
                RMap[i] = -1;
                WMap[i] = -1;
            } romOff = 0;
            
            // The order matters: romOff passes from one ROM-backed chip to the next, and where
            // windows overlap, a later chip's slots replace an earlier one's.
            MapNCE(NCEPort.rom, a, b, ref romOff);
            MapNCE(NCEPort.nce2, a, b, ref romOff);
            MapNCE(NCEPort.nce3, a, b, ref romOff);
            MapNCE(NCEPort.disp, a, b, ref romOff);
        }

        // the first unconfigured chip of the chain takes its size, then its base
        internal void Config()
        {
            // A negative index means every chip is already configured, and the call does nothing.
            int k = Unconfigured();
            if (k < 0)
                return;
            if (!sized[k])
            {
                // The first call for a chip stores C's 5 nibbles as its mask. The second call
                // takes the base, ANDed with that mask so address bits the chip ignores are
                // dropped, and then remaps the chip.
                chainMask[k] = Npack(C, 5);
                sized[k] = true;
            }
            else
            {
                chainBase[k] = Npack(C, 5) & chainMask[k];
                Remap(k, true);
            }
        }

        // the chip at the address in c leaves the map
        internal void Uncnfg()
        {
            int d = Npack(C, 5);
            // On bert the loop never runs, so no chip is removed there. Elsewhere only the first
            // configured chip whose window holds C's address leaves the map.
            for (int k = 0; k < 3 && nCurrentHardware != HardwarePlatform.bert; k++)
            {
                if (configured[k] && ((d ^ chainBase[k]) & chainMask[k]) == 0)
                {
                    Remap(k, false);
                    return;
                }
            }
        }

        // every chip leaves the map; Bert's RAM stays at 0x8000-0x9FFF
        internal void Reset()
        {
            for (int k = 0; k < 3; k++)
                configured[k] = sized[k] = false;
            // On bert, chip 1 is marked configured right away with a fixed base and mask; no
            // Config sequence is needed for it.
            if (nCurrentHardware == HardwarePlatform.bert)
            {
                chainBase[1] = 0x8000;
                chainMask[1] = 0xfe000;
                configured[1] = true;
            }
            // Map is called after the flags are reset so the RMap and WMap slots match the new
            // state.
            Map();
        }
        
        /// <summary>
        /// C ends up zero when no unconfigured chip is left; otherwise it holds the ID of the first
        /// one.
        /// </summary>
        internal void C_Eq_Id()
        {
            Nzero(C, 5);
            int k = Unconfigured();
            if (k >= 0)
                Nunpack(C, ChipId[k], 5);
        }

        /// <summary>
        /// Stops all timers, clears the execution and interrupt state, and leaves the chip shut
        /// down with interrupts enabled.
        /// </summary>
        internal void ChipResetMaster()
        {
            StopTimerBert();
            StopTimers();

            pc = 0;
            rstkp = 0;  // better an invalid rstk than rstk[mask2 - n]...
            rstk = new int[8];
            HST = 0;
            SoftInt = false;
            Shutdn = true;
            inte = true;
            intk = true;
            intd = false;
            
            crc = 0;

            // A fresh IORam array starts with every register at zero. The platform-specific
            // defaults below are the only nonzero values.
            IORam = new byte[1024];

            // Bert keeps its RAM in mem at ramOffset, so a reset has to clear it explicitly.
            if (nCurrentHardware == HardwarePlatform.bert)
            {
                // clear bert ram
                for (int i = 0; i < NCE2Size; i++)
                    mem[ramOffset + i] = 0;
            }

            if (nCurrentHardware == HardwarePlatform.sa1)
                IORam[RATECTL] = 7;
            
            IORam[LPE] = 1;
            // timers must start at 0 after reset
            t1 = 0; t2 = 0;
        }
        
        /// <summary>
        /// Names the region that a 20-bit address d falls in. On bert, the ROM test looks only at
        /// bit 15, and the other regions compare bits 13..15 against a fixed base.
        /// </summary>
        internal Lewis.MMUMap MapData(int d)
        {
            if (nCurrentHardware == HardwarePlatform.bert)
            {
                if (((d ^ 0) & 0x8000) == 0)
                    return MMUMap.bRom;
                
                if (((d ^ 0x8000) & 0xe000) == 0)
                    return MMUMap.bRam;
                
                if (((d ^ MMU_DISP_BASE) & 0xe000) == 0)
                    return MMUMap.bDisp;
                
                if (((d ^ MMU_CTRL_BASE) & 0xe000) == 0)
                    return MMUMap.bCtrl;
            }
            else
            {
                // Chips whose mask is zero are skipped. When windows overlap, the first match in
                // the order display, nce2, nce3, rom wins.
                if ((DispMask != 0) && (((d ^ DispBase) & DispMask) == 0))
                    return MMUMap.disp;
                
                if ((NCE2Mask != 0) && (((d ^ NCE2Base) & NCE2Mask) == 0))
                    return MMUMap.nce2;
                
                if ((NCE3Mask != 0) && (((d ^ NCE3Base) & NCE3Mask) == 0))
                    return MMUMap.nce3;
                
                if ((RomMask != 0) && (((d ^ RomBase) & RomMask) == 0))
                    return MMUMap.rom;
            }
            
            // Addresses outside every region come back as none, and NreadEx reads zeros for them.
            return MMUMap.none;
        }

        /// <summary>
        /// Copies s nibbles from address d into the array at a, in chunks that never cross a region
        /// or word boundary. s must be at least 1 for the do-while to end. bUpdate controls whether
        /// the crc sees the data and whether the I/O handlers apply their read side effects.
        /// </summary>
        internal void NreadEx(int a0, int d0, int s0, bool bUpdate)
        {
            int a = a0;
            int d = d0;
            int s = s0;
         
            do
            {
                MMUMap m = MapData(d);
                int j;
                // The bert display is a 64-nibble window stored from IORam[0x200]. Reads from it
                // do not change the crc.
                if (m == MMUMap.bDisp)
                {
                    int doff = d & 63;
                    j = Math.Min(s, 64 - doff);

                    for (int i = 0; i < j; i++)
                        r[a + i] = IORam[0x200 + doff + i];
                }
                else if (m == MMUMap.bCtrl)
                {
                    // Bert control has four nibble addresses; the chunk stops at the end of them,
                    // and ReadBertIO handles the crc itself.
                    int coff = d & 3;
                    j = Math.Min(s, 4 - coff);
                    
                    ReadBertIO(a, coff, j, bUpdate);
                }
                else if (m == MMUMap.disp)
                {
                    // The Lewis I/O window is IORam.Length nibbles, so d is wrapped into it and
                    // the platform handler does its own crc updates.
                    int doff = d & (IORam.Length - 1);
                    j = Math.Min(s, IORam.Length - doff);

                    switch (nCurrentHardware)
                    {
                        case HardwarePlatform.saca:
                            ReadSacajaweaIO(a, doff, j, bUpdate);
                            break;
                        default:
                            ReadLewisIO(a, doff, j, bUpdate);
                            break;
                    }
                }
                else
                {
                    // For plain memory, offs picks the word slot and mask is the position inside
                    // it; the chunk ends at the end of that word.
                    int offs = d >> dwAddrBits;
                    int mask = d & (dwAddrSize - 1);

                    j = Math.Min(s, dwAddrSize - mask);

                    int rmap = RMap[offs];
                    
                    if (rmap >= 0)
                    {
                        for (int i = 0; i < j; i++)
                            r[a + i] = mem[rmap + mask + i];
                    }
                    else if (m != MMUMap.none)
                    {
                        // A region that decodes but has no backing slot reads as a fixed pattern
                        // of alternating nibbles, chosen by whether the position is odd or even.
                        for (int i = 0; i < j; i++)
                            r[a + i] = (byte)((((mask + i) & 1) != 0) ? 3 : 10);
                    }
                    else
                    {
                        // Addresses no region claims read as zero.
                        for (int i = 0; i < j; i++)
                            r[a + i] = 0;
                    }
                    
                    // Only the memory path folds its nibbles into crc here; the I/O paths did so
                    // in their own handlers.
                    if (bUpdate)
                    {
                        for (int i = 0; i < j; i++)
                            crc = UpCRC(crc, r[a + i]);
                    }
                }
                // loop period
                a += j;
                // The address wraps at 20 bits, so a read crossing 0xFFFFF continues at 0.
                d = (d + j) & 0xfffff;
                s -= j;
            }
            while (s != 0);
        }
        
        /// <summary>
        /// Npeek reads without touching the crc and without the read-to-clear side effects of
        /// ReadLewisIO; Nread applies both.
        /// </summary>
        internal void Npeek(int a, int d, int s)
        {
            NreadEx(a, d, s, false);
        }
        
        internal void Nread(int a, int d, int s)
        {
            NreadEx(a, d, s, true);
        }

        /// <summary>
        /// Stores s nibbles from a at address d, split in the same way as NreadEx. Writes never
        /// update the crc.
        /// </summary>
        internal void Nwrite(int a0, int d0, int s0)
        {
            int a = a0;
            int d = d0;
            int s = s0;

            do
            {
                MMUMap m = MapData(d);
                int j;

                if (m == MMUMap.bDisp)
                {
                    int doff = d & 63;
                    j = Math.Min(s, 64 - doff);

                    for (int i = 0; i < j; i++)
                    {
                        // On odd display positions only bit 8 of the nibble is stored.
                        IORam[0x200 + doff + i] = (byte)
                            (((doff + i) & 1) != 0 ? (r[a + i] & 8) : (r[a + i]));
                    }
                }
                else if (m == MMUMap.bCtrl)
                {
                    int coff = d & 3;
                    j = Math.Min(s, 4 - coff);

                    WriteBertIO(a, coff, j);
                }
                else if (m == MMUMap.disp)
                {
                    int doff = d & (IORam.Length - 1);
                    j = Math.Min(s, IORam.Length - doff);

                    switch (nCurrentHardware)
                    {
                        case HardwarePlatform.saca:
                            WriteSacajaweaIO(a, doff, j);
                            break;
                        default:
                            WriteLewisIO(a, doff, j);
                            break;
                    }
                }
                else
                {
                    int offs = d >> dwAddrBits;
                    int mask = d & (dwAddrSize - 1);

                    j = Math.Min(s, dwAddrSize - mask);

                    int wmap = WMap[offs];
                    
                    // A negative write slot (ROM or unmapped) drops the data while still moving
                    // past it.
                    if (wmap >= 0)
                    {
                        for (int i = 0; i < j; i++)
                            mem[wmap + mask + i] = r[a + i];
                    }
                }
                
                // loop period
                a += j;
                d = (d + j) & 0xfffff;
                s -= j;
            }
            while (s != 0);
        }
        
        // internal use only:
        
        internal void IOBit(int d, int b, bool s)
        {
            // Sets or clears the bits in mask b of IORam[d]; other bits are kept.
            if (s)
                IORam[d] |= (byte) b;
            else
                IORam[d] &= (byte) ~b;
        }
        
        /// <summary>
        /// Reads s Lewis I/O nibbles starting at d, one address per pass, giving live values for
        /// the crc, status and timer registers instead of what IORam stores.
        /// </summary>
        internal void ReadLewisIO(int a0, int d0, int s0, bool bUpdate)
        {
            int a = a0;
            int d = d0;
            int s = s0;
        
            do
            {
                // A read that reaches the timer 2 area takes every remaining nibble from the live
                // timer value and then ends. Example: d = TIMER2+2 with s = 3 returns timer
                // nibbles 2, 3 and 4.
                if ((d >= TIMER2) && (d <= 1023))
                {
                    // timer 2 nibbles
                    NunpackCRC(a, (int) (ReadT2() >> (4 * (d - TIMER2))), s, bUpdate);
                    return;
                }

                switch (d)
                {
                    // The four crc nibbles read from low to high.
                    case 772: r[a] = (byte) (crc & 15); break;
                    case 773: r[a] = (byte) ((crc >> 4) & 15); break;
                    case 774: r[a] = (byte) ((crc >> 8) & 15); break;
                    case 775: r[a] = (byte) ((crc >> 12) & 15); break;
                    
                    // Bit 1 reflects lewis_low_battery and bit 2 always reads clear. With bUpdate,
                    // bit 8 is cleared after it has been read, so a second read sees it clear.
                    case 776:
                        IOBit(d, 1 /* lowbat */, lewis_low_battery);
                        IOBit(d, 2, false);
                        r[a] = IORam[d];
                        if (bUpdate)
                            IOBit(d, 8, false);
                        break;
                    
                    // Bit 1 is also cleared by a read with bUpdate; Npeek leaves it set.
                    case 777:
                        r[a] = IORam[d];
                        if (bUpdate)
                            IORam[d] &= 0xfe; // low battery int
                        break;
                    
                    case 778:
                        r[a] = 0;
                        break;
                    
                    case 780:
                        // bootloader_v2_0: c = [780]
                        r[a] = 8;
                        break;
                
                    // The timer control bytes are refreshed through ReadT1 or ReadT2 before being
                    // returned, so their status bits are up to date.
                    case 782:
                        ReadT1();
                        r[a] = IORam[d];
                        break;

                    case 783:
                        ReadT2();
                        r[a] = IORam[d];
                        break;

                    // Returns ReadT1's value cast to a byte rather than a stored nibble.
                    case 1015:
                        r[a] = (byte) ReadT1();
                        break;

                    default:
                        // Addresses strictly between DAREA_END and RATECTL read 0, those strictly
                        // between 783 and TIMER1 read 3, and everything else returns the stored
                        // byte.
                        if ((d > DAREA_END) && (d < RATECTL))
                            r[a] = 0;
                        else if ((d > 783) && (d < TIMER1))
                            r[a] = 3;
                        else
                            r[a] = IORam[d];
                        break;
                }

                if (bUpdate)
                {
                    // Reads of the CRC..CRC+3 nibbles are kept out of crc, so reading the crc does
                    // not change it.
                    if ((d < CRC) || (d > CRC + 3))
                        crc = UpCRC(crc, r[a]);
                }
                
                // loop period
                d++;
                a++;
                s--;
            }
            while (s != 0);
        }
        
        /// <summary>
        /// Writes s nibbles from a into Lewis I/O starting at d, one address per pass. Some
        /// registers act at once, and the crc nibbles go to crc instead of IORam.
        /// </summary>
        internal void WriteLewisIO(int a0, int d0, int s0)
        {
            int a = a0;
            int d = d0;
            int s = s0;

            do
            {                
                byte v = r[a];

                switch (d)
                {
                    // Register 768 sets dwCyclesRate to (v+1)/8 of dwLewisCycles, rounded to the
                    // nearest whole number. Example: v = 7 gives exactly dwLewisCycles, and v = 3
                    // gives half.
                    case 768:

                        // base cycles/sec for the chip
                        dwCyclesRate = (dwLewisCycles * (v + 1) + 4) / 8;
                        
                        IORam[d] = v;
                        break;
                    
                    case 769:
                        IORam[d] = v;
                        break;
                    
                    case 771:
                        v &= 0xfe; // never update int bit
                        IORam[d] = v;
                        break;
                    
                    // Each crc write replaces one 4-bit slice, low slice first, and leaves the
                    // other three.
                    case 772:
                        crc = (crc & 0xfff0) | v;
                        break;
                    case 773:
                        crc = (crc & 0xff0f) | (v << 4);
                        break;
                    case 774:
                        crc = (crc & 0xf0ff) | (v << 8);
                        break;
                    case 775:
                        crc = (crc & 0x0fff) | (v << 12);
                        break;

                    // Only bits 8 and 4 can be written here; the other bits keep their values.
                    case 776:

                        // only writes bits 4 and 8
                        IOBit(d, 8, (v & 8) != 0);
                        IOBit(d, 4, (v & 4) != 0);
                    
                        // check for reset
                        if ((IORam[LPD] & 8) != 0 && (IORam[LPE] & 8) != 0)
                        {
                            // When bit 8 is set in both LPD and LPE, the chip resets.
                            // ChipResetMaster replaces IORam, so any nibbles left in this write go
                            // into the new array.
                            ChipResetMaster();
                            bInterrupt = true;
                        }
                        break;

                    // Unlike 776, the whole nibble is stored before the same reset check runs.
                    case 777:

                        IORam[d] = v;

                        // check for reset
                        if ((IORam[LPD] & 8) != 0 && (IORam[LPE] & 8) != 0)
                        {
                            ChipResetMaster();
                            bInterrupt = true;
                        }
                        break;
                        
                    // Setting bit 4 raises a soft interrupt; the bit is cleared before storing, so
                    // it never reads back as set.
                    case 780:
                        if ((v & 4) != 0)
                        {
                            v &= 0xfb;        // don't leave busy set

                            SoftInt = true;
                            bInterrupt = true;
                        }
                        IORam[d] = v;
                        break;

                    case 781:
                        IORam[d] = v;
                        break;
                    
                    case 782:
                        IORam[d] = v;
                        ReadT1();
                        break;

                    // The new control byte is stored and ReadT2 runs before bit 1 starts or stops
                    // the timers.
                    case 783:
                        IORam[d] = v;
                        ReadT2();
                        
                        if ((v & 1) != 0)
                            StartTimers();
                        else
                            StopTimers();
                        break;

                    // A write to 1015 reloads timer 1 through SetT1 and is not stored in IORam.
                    case 1015:
                        SetT1(v);
                        break;
                    
                    default:
                        IORam[d] = v;

                        // A write in the timer 2 area takes every remaining nibble: the live value
                        // is spread into eight nibbles, the written ones are laid over them
                        // (clipped at the end of IORam), and the result is loaded back. Example:
                        // two nibbles at TIMER2+1 replace nibbles 1 and 2 and keep the other six.
                        if (d >= TIMER2)
                        {
                            // update now:
                            uint _t2 = ReadT2();

                            // spread t2 into its nibbles
                            for (int i = 0; i < 8; i++)
                            {
                                IORam[TIMER2 + i] = (byte) (_t2 & 15);
                                _t2 >>= 4;
                            }

                            // overlay the written nibbles
                            for (int i = 0; i < Math.Min(s, IORam.Length - d); i++)
                                IORam[d + i] = r[a + i];

                            // Rebuilds the 32-bit value from the highest nibble down, so
                            // IORam[TIMER2] ends up as the lowest nibble.
                            _t2 = 0;
                            for (int i = 7; i >= 0; i--)
                                _t2 = ((_t2 << 4) | IORam[TIMER2 + i]);
                            SetT2(_t2);
                            // Returns here because the overlay above has already used all s
                            // nibbles of the request.
                            return;
                        }
                        break;
                }

                // loop period
                a++;
                d++;
                s--;
            }
            while (s != 0);
        }
    }
}
