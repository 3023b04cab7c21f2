/*
 * Runs the calculator: keys arrive through KeyDown and KeyUp, and time through Advance. KeyDown
 * first settles power, ON combinations, the self-test, a running program and messages. Handle then
 * sends keys to a pending prefix via Complete or maps them to an Op for Dispatch, which records
 * the step in program mode or runs it through Perform. Advance runs a program at LinesPerSecond
 * through ExecuteLine, which turns the Flow that Perform returns into a new pc. Typed digits build
 * an Entry that SetEntry mirrors into x. The static Num.Overflow flag is cleared before operations
 * and read afterwards.
 */
namespace ValbeVio.Voyager;

public sealed partial class HP10C
{
    public const int MinLines = 9;
    /// <summary>
    /// Program length starts at MinLines and grows in steps of LinesPerRegister up to this limit:
    /// 9, 16, ..., 79.
    /// </summary>
    public const int MaxLines = 79;
    public const int LinesPerRegister = 7;
    public const double LinesPerSecond = 10;
    public const double PauseDuration = 1; // seconds
    public const double SelfTestDuration = 4; // seconds
    public const double AutoOffTime = 600; // seconds
    /// <summary>
    /// ON toggles this, and it also changes through PressWithON, PowerOff and the state setter.
    /// </summary>
    public bool IsOn { get; private set; } = true;

    Num x, y, z, t;
    Num lastX;
    /// <summary>
    /// R0..R9; the highest ones are taken over as the program grows, and R0..R5 hold the statistics
    /// sums.
    /// </summary>
    Num[] registers = new Num[10];
    /// <summary>
    /// Always MaxLines long; only the first `lines` steps are in use, and unused steps hold GTO 00.
    /// </summary>
    Op[] program = Enumerable.Repeat(new Op(OpKind.Gto, 0), MaxLines).ToArray();
    int lines = MinLines;
    /// <summary>
    /// pc stays within 0..lines; in program mode it is the line shown, and while running it is the
    /// next line to execute.
    /// </summary>
    int pc;                     // current program line; 0 is the top
    /// <summary>
    /// A fresh machine or a memory reset starts with Pr Error, which stays until a key clears it.
    /// </summary>
    Message? message = Message.PrError;

    DisplayMode displayMode = DisplayMode.Fix;
    /// <summary>
    /// The digit count for FIX, SCI and ENG, 0..9.
    /// </summary>
    int displayDigits = 4;
    AngleMode angleMode = AngleMode.Degrees;
    bool decimalComma = false;

    /// <summary>
    /// True when the next number entered or pushed should lift the stack first; ENTER, CLX, Σ+ and
    /// Σ− clear it so the next number overwrites x.
    /// </summary>
    bool stackLift = true;
    bool programMode = false;
    /// <summary>
    /// Null when x holds a finished value; otherwise the number being typed, whose value is also in
    /// x.
    /// </summary>
    Entry? entry;

    // Prefix keys (f, STO, RCL, GTO) wait for their next key.
    Prefix? prefix;
    // Displays held while a key is down: line keycodes, memory counts, or mantissa.
    Hold? hold;

    // Program execution: running or pausing.
    RunKind runState = RunKind.Idle;
    /// <summary>
    /// Seconds left of a PSE before running resumes.
    /// </summary>
    double pauseRemaining;
    /// <summary>
    /// Time gathered toward the next program line, which is due every 1 / LinesPerSecond = 0.1 s.
    /// </summary>
    double runCredit;

    // SST in run mode executes its line on release; SST and BST repeat while held in program mode.
    bool pendingSST;
    /// <summary>
    /// +1 or -1 while SST or BST is held in program mode, otherwise 0; repeatTimer counts down to
    /// the next repeated step.
    /// </summary>
    int repeatDirection;
    double repeatTimer;

    // Self-test started by ON with ×; its result stays until the next key.
    double? selfTestRemaining;
    /// <summary>
    /// Set when the self-test time runs out; the next key clears it.
    /// </summary>
    bool selfTestDone;
    bool onHeld; // while ON is down, the next key is an ON combination
    /// <summary>
    /// Seconds since the last key; Advance powers off at AutoOffTime.
    /// </summary>
    double idleTime;
    /// <summary>
    /// Seconds of total advanced time; used only for blinking.
    /// </summary>
    double clock;

    // Annunciator positions on the display.
    const int AnnunciatorF = 3, AnnunciatorG = 6, AnnunciatorRAD = 7, AnnunciatorPRGM = 10;

    /// <summary>
    /// One sign word plus ten cells.
    /// </summary>
    const int Positions = 11;
    /// <summary>
    /// The persistent state that can be saved and restored. The defaults match power-on, including
    /// the Pr Error message, FIX 4 and Degrees (the first members of their enums).
    /// </summary>
    public sealed class State
    {
        public Num X { get; set; }
        public Num Y { get; set; }
        public Num Z { get; set; }
        public Num T { get; set; }
        public Num LastX { get; set; }
        public Num[] Registers { get; set; } = new Num[10];
        public Op[] Program { get; set; } = Enumerable.Repeat(new Op(OpKind.Gto, 0), MaxLines).ToArray();
        public int Lines { get; set; } = MinLines;
        public int Pc { get; set; }
        public DisplayMode DisplayMode { get; set; }
        public int DisplayDigits { get; set; } = 4;
        public AngleMode AngleMode { get; set; }
        public bool DecimalComma { get; set; }
        public bool StackLift { get; set; } = true;
        public Entry? Entry { get; set; }
        public bool ProgramMode { get; set; }
        public bool IsOn { get; set; } = true;
        public Message? Message { get; set; } = HP10C.Message.PrError;
    }

    public State CurrentState
    {
        // The arrays are cloned so a snapshot and the running machine never share them.
        get => new()
        {
            X = x, Y = y, Z = z, T = t, LastX = lastX, Registers = (Num[])registers.Clone(),
            Program = (Op[])program.Clone(), Lines = lines, Pc = pc, DisplayMode = displayMode,
            DisplayDigits = displayDigits, AngleMode = angleMode, DecimalComma = decimalComma,
            StackLift = stackLift, Entry = entry, ProgramMode = programMode, IsOn = IsOn,
            Message = message,
        };
        // Bad input is bounded: arrays of the wrong length are replaced by fresh ones, lines is
        // clamped to 9..79, pc to 0..lines, and display digits to 0..9. Transient key and run
        // state is always cleared.
        set
        {
            x = value.X; y = value.Y; z = value.Z; t = value.T; lastX = value.LastX;
            registers = value.Registers is { Length: 10 } r ? (Num[])r.Clone() : new Num[10];
            program = value.Program is { Length: MaxLines } p ? (Op[])p.Clone()
                : Enumerable.Repeat(new Op(OpKind.Gto, 0), MaxLines).ToArray();
            lines = Math.Max(MinLines, Math.Min(value.Lines, MaxLines));
            pc = Math.Max(0, Math.Min(value.Pc, lines));
            displayMode = value.DisplayMode;
            displayDigits = Math.Max(0, Math.Min(value.DisplayDigits, 9));
            angleMode = value.AngleMode;
            decimalComma = value.DecimalComma;
            stackLift = value.StackLift;
            entry = value.Entry;
            programMode = value.ProgramMode;
            IsOn = value.IsOn;
            message = value.Message;
            ResetTransient();
        }
    }

    public HP10C(State? state = null)
    {
        if (state is not null) CurrentState = state;
    }

    /// <summary>
    /// True while a program runs or pauses, or the self-test counts down.
    /// </summary>
    public bool IsRunning => runState != RunKind.Idle || selfTestRemaining is not null;

    /// <summary>
    /// Clears what belongs to a key sequence or a run in progress. It does not touch entry, onHeld,
    /// idleTime or the clock.
    /// </summary>
    void ResetTransient()
    {
        prefix = null;
        hold = null;
        runState = RunKind.Idle;
        runCredit = 0;
        pendingSST = false;
        repeatDirection = 0;
        selfTestRemaining = null;
        selfTestDone = false;
    }

    /// <summary>
    /// Restores the power-on defaults: stack, registers, program and modes clear.
    /// </summary>
    public void ResetMemory()
    {
        // The new State carries Pr Error, so a memory reset shows that message.
        CurrentState = new State();
    }

    // Digit keys by keycode (row and column); 0 sits at 47.
    static int? DigitOf(int key) => key switch
    {
        47 => 0,
        37 or 38 or 39 => key - 36,
        27 or 28 or 29 => key - 23,
        17 or 18 or 19 => key - 10,
        _ => null,
    };

    /// <summary>
    /// Shorthand for building an Op, with argument 0 when none is given.
    /// </summary>
    static Op O(OpKind kind, int arg = 0) => new(kind, arg);

    // Primary (unshifted) function of each keycode.
    static Op? PrimaryOp(int key) => DigitOf(key) is { } d ? O(OpKind.Digit, d) : key switch
    {
        11 => O(OpKind.Sqrt),
        12 => O(OpKind.Exp),
        13 => O(OpKind.TenX),
        14 => O(OpKind.Power),
        15 => O(OpKind.Reciprocal),
        16 => O(OpKind.Chs),
        10 => O(OpKind.Divide),
        21 => O(OpKind.Percent),
        23 => O(OpKind.Sin),
        24 => O(OpKind.Cos),
        25 => O(OpKind.Tan),
        26 => O(OpKind.Eex),
        20 => O(OpKind.Multiply),
        31 => O(OpKind.RunStop),
        33 => O(OpKind.RollDown),
        34 => O(OpKind.Swap),
        35 => O(OpKind.Clx),
        36 => O(OpKind.Enter),
        30 => O(OpKind.Subtract),
        48 => O(OpKind.Point),
        49 => O(OpKind.SigmaPlus), // Σ+ is the unshifted function
        40 => O(OpKind.Add),
        _ => null,
    };

    // Shifted (f) functions.
    static Op? ShiftedOp(int key) => key switch
    {
        11 => O(OpKind.Square),
        12 => O(OpKind.Ln),
        13 => O(OpKind.Log),
        14 => O(OpKind.ToHMS),
        15 => O(OpKind.ToH),
        16 => O(OpKind.Pi),
        10 => O(OpKind.XLessEqualY),
        21 => O(OpKind.ToRect),
        22 => O(OpKind.ToPolar),
        23 => O(OpKind.Asin),
        24 => O(OpKind.Acos),
        25 => O(OpKind.Atan),
        26 => O(OpKind.Factorial),
        27 => O(OpKind.Degrees),
        28 => O(OpKind.Radians),
        29 => O(OpKind.Grads),
        20 => O(OpKind.XEqualZero),
        31 => O(OpKind.Pause),
        34 => O(OpKind.ClearReg),
        36 => O(OpKind.LastX),
        37 => O(OpKind.XHat),
        38 => O(OpKind.YHat),
        39 => O(OpKind.LinReg),
        30 => O(OpKind.ToRad),
        44 => O(OpKind.Integer),
        45 => O(OpKind.Fraction),
        47 => O(OpKind.Mean),
        48 => O(OpKind.StdDev),
        49 => O(OpKind.SigmaMinus),
        40 => O(OpKind.ToDeg),
        _ => null,
    };

    // MARK: Key entry

    /// <summary>
    /// A key going down. ON toggles the power; a key pressed while ON is held is an ON combination.
    /// While the self-test runs keys are ignored; otherwise a key first dismisses the self-test
    /// result, stops a running program or clears a message before it counts.
    /// </summary>
    public void KeyDown(int key)
    {
        // Every key, including ignored ones, restarts the auto-off timer.
        idleTime = 0;
        if (key == Key.On)
        {
            // ON acts immediately; while it stays down, the next key is taken as an ON combination
            // by PressWithON.
            onHeld = true;
            TogglePower();
            return;
        }
        if (onHeld)
        {
            PressWithON(key);
            return;
        }
        if (!IsOn) return;                                                   // powered down: only ON counts
        if (selfTestRemaining is not null) return;                             // self-test: keys ignored
        if (selfTestDone) { selfTestDone = false; return; }                    // dismisses the self-test result
        if (runState != RunKind.Idle) { runState = RunKind.Idle; return; }     // R/S stops; key ignored
        if (message is not null) { message = null; prefix = null; return; }    // any key clears a message
        Handle(key);
    }

    /// <summary>
    /// Releasing any key ends an ON combination, stops SST or BST repeating, and drops the held
    /// display. A run-mode SST executes its line only now.
    /// </summary>
    public void KeyUp()
    {
        onHeld = false;
        repeatDirection = 0;
        hold = null;
        if (pendingSST)
        {
            pendingSST = false;
            SingleStep();
        }
    }

    /// <summary>
    /// The earlier ON press already toggled power. Here the machine powers off, which clears
    /// transient state, and then always ends up on. ON with × starts the self-test, ON with −
    /// resets memory (bringing back Pr Error), ON with the point swaps the radix, and any other key
    /// just leaves it on.
    /// </summary>
    public void PressWithON(int key)
    {
        PowerOff();
        IsOn = true;
        idleTime = 0;
        switch (key)
        {
            case Key.Multiply: selfTestRemaining = SelfTestDuration; break;
            case Key.Minus: ResetMemory(); break;
            case Key.Point: decimalComma = !decimalComma; break;
            default: break;
        }
    }

    void TogglePower()
    {
        if (IsOn) { PowerOff(); return; }
        // Power-on changes nothing else; a Pr Error kept by PowerOff is still shown.
        IsOn = true;
    }

    /// <summary>
    /// Any power-down (by key or by the idle timer) drops the entry, program mode and pending
    /// key effects; a Pr Error survives it.
    /// </summary>
    void PowerOff()
    {
        IsOn = false;
        entry = null;
        programMode = false;
        if (message != Message.PrError) message = null;
        ResetTransient();
    }

    /// <summary>
    /// Keycodes are row and column on the keyboard: 41 is row 4, column 1; column 10 is written as
    /// 0, so 10 is row 1, column 10.
    /// </summary>
    static class Key
    {
        public const int Divide = 10;
        public const int Percent = 21;
        public const int Gto = 22;
        public const int Multiply = 20;
        public const int Eex = 26;
        public const int RunStop = 31;
        public const int Sst = 32;
        public const int Clx = 35;
        public const int Minus = 30;
        public const int On = 41;
        public const int F = 42;
        public const int ProgramRun = 43;
        public const int Sto = 44;
        public const int Rcl = 45;
        public const int Point = 48;
        public const int Plus = 40;
    }

    void Handle(int key)
    {
        if (prefix is { } p)
        {
            // The prefix is cleared before Complete so Complete can set the next prefix of a
            // multi-key sequence. If Complete rejects the key, the prefix is gone and the key is
            // handled as a fresh key: STO then SIN drops the STO and takes the sine.
            prefix = null;
            if (Complete(p, key)) return;
        }

        // Prefix keys.
        if (key == Key.F) { prefix = new Prefix(PrefixKind.F); return; }
        if (key == Key.Gto) { prefix = new Prefix(PrefixKind.Gto); return; }
        if (key == Key.Sto) { prefix = new Prefix(PrefixKind.Sto); return; }
        if (key == Key.Rcl) { prefix = new Prefix(PrefixKind.Rcl); return; }

        if (key == Key.ProgramRun) { ToggleProgramMode(); return; }
        if (key == Key.Sst) { SingleStepKey(); return; }

        // Keys with no primary function do nothing.
        if (PrimaryOp(key) is { } op) Dispatch(op);
    }

    /// <summary>
    /// Returns true when the key was used, including when it only sets the next prefix; false sends
    /// the key back to Handle as a fresh key.
    /// </summary>
    bool Complete(Prefix p, int key)
    {
        var digit = DigitOf(key);

        switch (p.Kind)
        {
            case PrefixKind.F:
                // f pressed again keeps f pending.
                if (key == Key.F) { prefix = new Prefix(PrefixKind.F); break; }
                // f then 7, 8 or 9 waits for a digit for FIX, SCI or ENG: f 7 4 dispatches FIX 4.
                if (key == 17) { prefix = new Prefix(PrefixKind.Fix); break; }
                if (key == 18) { prefix = new Prefix(PrefixKind.Sci); break; }
                if (key == 19) { prefix = new Prefix(PrefixKind.Eng); break; }
                if (key == Key.Sst) { BackStepKey(); break; }                                    // f SST - back step
                if (key == 33) { ClearProgram(); break; }                                         // f CLEAR PRGM
                // f CLX is consumed in program mode too, but shows the mantissa only outside it.
                if (key == Key.Clx) { if (!programMode) hold = new Hold(HoldKind.Mantissa); break; }
                if (key == Key.ProgramRun) { hold = new Hold(HoldKind.Mem); break; }
                if (ShiftedOp(key) is not { } op) return false;
                Dispatch(op);
                break;

            case PrefixKind.Fix:
            case PrefixKind.Sci:
            case PrefixKind.Eng:
                if (digit is null) return false;
                Dispatch(O(p.Kind == PrefixKind.Fix ? OpKind.Fix
                    : p.Kind == PrefixKind.Sci ? OpKind.Sci : OpKind.Eng, digit.Value));
                break;

            case PrefixKind.Sto:
                // STO with a digit stores; STO with an arithmetic key waits for a register and
                // keeps that key in Arg, so STO + 3 becomes StoAdd 3.
                if (digit is { } stoRegister) Dispatch(O(OpKind.Sto, stoRegister));
                else if (key is Key.Divide or Key.Multiply or Key.Minus or Key.Plus)
                    prefix = new Prefix(PrefixKind.StoArith, key);                                 // STO arithmetic
                else return false;
                break;

            case PrefixKind.StoArith:
                if (digit is not { } arithRegister) return false;
                var stoOp = p.Arg switch
                {
                    Key.Minus => OpKind.StoSubtract,
                    Key.Multiply => OpKind.StoMultiply,
                    Key.Plus => OpKind.StoAdd,
                    _ => OpKind.StoDivide,                                                         // Divide
                };
                Dispatch(O(stoOp, arithRegister));
                break;

            case PrefixKind.Rcl:
                if (digit is not { } rclRegister) return false;
                Dispatch(O(OpKind.Rcl, rclRegister));
                break;

            // GTO takes two digits for a line; GTO . also takes two digits, but always moves pc
            // and never records a step.
            case PrefixKind.Gto:
                if (key == Key.Point) prefix = new Prefix(PrefixKind.GtoDot);
                else if (digit is { } tens) prefix = new Prefix(PrefixKind.GtoLine, tens);
                else return false;
                break;

            case PrefixKind.GtoLine:
                if (digit is not { } ones) return false;
                var line = p.Arg * 10 + ones;
                if (programMode)
                {
                    if (line > MaxLines) message = Message.Error(4);
                    else RecordStep(O(OpKind.Gto, line));
                }
                else { entry = null; Position(line); }
                break;

            case PrefixKind.GtoDot:
                if (digit is not { } gtoChar) return false;
                prefix = new Prefix(PrefixKind.GtoDotLine, gtoChar);
                break;

            case PrefixKind.GtoDotLine:
                if (digit is not { } gtd) return false;
                entry = null;
                Position(p.Arg * 10 + gtd);
                break;

            default:
                return false;
        }
        return true;
    }

    void Position(int line)
    {
        if (line > lines) { message = Message.Error(4); return; }
        pc = line;
    }

    // MARK: Running

    void Dispatch(Op op)
    {
        // In program mode every step is recorded, R/S included.
        if (programMode) { RecordStep(op); return; }
        if (op.Kind == OpKind.RunStop) { StartProgram(); return; }
        Num.Overflow = false;
        // A CalcError becomes "Error n" with its code; the flag is cleared first so each operation
        // starts with no overflow.
        try { Perform(op, inProgram: false); }
        catch (CalcError e) { message = Message.Error(e.Code); }
    }

    /// <summary>
    /// Leaving program mode returns pc to the top; entering keeps pc.
    /// </summary>
    void ToggleProgramMode()
    {
        entry = null;
        if (programMode)
        {
            programMode = false;
            pc = 0;
        }
        else programMode = true;
    }

    void RecordStep(Op op)
    {
        var target = pc + 1;
        if (target > MaxLines) { message = Message.Error(4); return; }
        if (target > lines)        // a new line takes a storage register for seven more lines
        {
            // The register is zeroed before lines grows, so the index is the highest register
            // still available.
            registers[RegistersAvailable - 1] = Num.Zero;
            lines += LinesPerRegister;
            for (var i = lines - LinesPerRegister; i < lines; i++) program[i] = O(OpKind.Gto, 0);
        }
        program[target - 1] = op;
        pc = target;
    }

    /// <summary>
    /// Outside program mode this only returns pc to the top; in program mode it also empties the
    /// program and shrinks it back to nine lines.
    /// </summary>
    void ClearProgram()
    {
        entry = null;
        if (programMode)
        {
            program = Enumerable.Repeat(O(OpKind.Gto, 0), MaxLines).ToArray();
            lines = MinLines;
        }
        pc = 0;
    }

    /// <summary>In program mode SST steps and repeats while held; otherwise it shows the line and executes it on release.</summary>
    void SingleStepKey()
    {
        if (programMode) { StepLine(1); repeatDirection = 1; repeatTimer = 0.7; return; }
        if (pc == 0 || pc > lines) pc = 1;
        hold = new Hold(HoldKind.Line, pc);
        pendingSST = true;
    }

    /// <summary>
    /// Outside program mode BST moves back and shows the line while held, without executing
    /// anything.
    /// </summary>
    void BackStepKey()
    {
        StepLine(-1);
        if (programMode) { repeatDirection = -1; repeatTimer = 0.7; }
        else hold = new Hold(HoldKind.Line, pc);
    }

    void StepLine(int direction)
    {
        // Stepping wraps: with nine lines, forward from 9 goes to 0 and back from 0 goes to 9.
        if (direction > 0) pc = pc < lines ? pc + 1 : 0;
        else pc = pc > 0 ? pc - 1 : lines;
    }

    void StartProgram()
    {
        entry = null;
        if (pc == 0 || pc > lines) pc = 1;
        runState = RunKind.Running;
        runCredit = 0;
    }

    void ExecuteLine(bool single)
    {
        // pc counts lines from 1, so the step is program[pc - 1].
        if (pc == 0 || pc > lines) pc = 1;
        var op = program[pc - 1];
        Num.Overflow = false;
        try
        {
            var flow = Perform(op, inProgram: true);
            switch (flow.Kind)
            {
                case FlowKind.Next: pc++; break;
                // A failed test passes over the next line: x≤y false at pc 5 continues at 7.
                case FlowKind.Skip: pc += 2; break;
                case FlowKind.Jump:
                    pc = flow.Line;
                    if (flow.Line == 0) runState = RunKind.Idle;
                    break;
                // pc passes the R/S, so pressing R/S again resumes with the next line.
                case FlowKind.Stop: pc++; runState = RunKind.Idle; break;
                case FlowKind.Pause:
                    pc++;
                    // A single step does not wait out a PSE.
                    if (!single) { runState = RunKind.Pausing; pauseRemaining = PauseDuration; }
                    break;
            }
            // An overflow stops the program without a message; the overflowed value stays in
            // place.
            if (Num.Overflow) runState = RunKind.Idle;
            // Running past the last line ends at the top.
            if (pc > lines) { pc = 0; runState = RunKind.Idle; }
        }
        catch (CalcError e)
        {
            message = Message.Error(e.Code);
            runState = RunKind.Idle;
        }
        if (single) runState = RunKind.Idle;
    }

    void SingleStep() => ExecuteLine(true);

    public void Advance(double seconds)
    {
        // Order matters: the clock, the self-test, key repeat and auto-off are updated before any
        // program lines run.
        clock += seconds;

        if (selfTestRemaining is { } r)
        {
            // When the self-test time runs out, its result screen stays until the next key.
            if (r > seconds) selfTestRemaining = r - seconds;
            else { selfTestRemaining = null; selfTestDone = true; }
        }

        if (repeatDirection != 0 && programMode)
        {
            repeatTimer -= seconds;
            // The first repeat comes 0.7 s after the press and then every 0.15 s; one long Advance
            // can step several lines.
            while (repeatTimer <= 0) { StepLine(repeatDirection); repeatTimer += 0.15; }
        }

        // Power down after AutoOffTime seconds without a key while idle.
        if (IsOn && runState == RunKind.Idle && selfTestRemaining is null)
        {
            idleTime += seconds;
            // Only idle time counts, so a running program or the self-test never powers off.
            if (idleTime >= AutoOffTime) PowerOff();
        }

        var remaining = seconds;
        while (remaining > 0)
        {
            switch (runState)
            {
                case RunKind.Idle:
                    remaining = 0;
                    break;
                case RunKind.Pausing:
                    // Leftover time after a pause carries on into running.
                    if (pauseRemaining > remaining) { pauseRemaining -= remaining; remaining = 0; }
                    else { remaining -= pauseRemaining; runState = RunKind.Running; }
                    break;
                case RunKind.Running:
                    // Lines run at a fixed rate, and one call can run several. With 0.05 s of
                    // credit and 0.12 s passed, 0.17 ≥ 0.1, so a line runs and 0.07 s is left;
                    // that is below 0.1, so it becomes the new credit.
                    if (runCredit + remaining < 1 / LinesPerSecond)
                    {
                        runCredit += remaining;
                        remaining = 0;
                    }
                    else
                    {
                        remaining -= 1 / LinesPerSecond - runCredit;
                        runCredit = 0;
                        ExecuteLine(false);
                    }
                    break;
            }
        }
    }

    // MARK: Stack

    void LiftStack()
    {
        // T is lost and x is copied into y; the caller decides whether x changes.
        t = z;
        z = y;
        y = x;
    }

    /// <summary>
    /// T is copied into z and stays in t; x is left for the caller to set.
    /// </summary>
    void DropStack()
    {
        y = z;
        z = t;
    }

    void Push(Num value)
    {
        // With lift disabled, as after ENTER, the value overwrites x instead of lifting.
        if (stackLift) LiftStack();
        x = value;
        stackLift = true;
    }

    void Unary(Func<Num, Num> f)
    {
        // The result is computed before any assignment, so a CalcError leaves x and lastX as they
        // were.
        var result = f(x);
        lastX = x;
        x = result;
    }

    void Binary(Func<Num, Num, Num> f)
    {
        var result = f(y, x);        // x is the top; the operation replaces both with the result
        lastX = x;
        // With y = 10 and x = 4, Subtract gives 6, and z and t each move down.
        x = result;
        DropStack();
    }

    /// <summary>
    /// Registers at or above RegistersAvailable belong to the program; with 16 lines only R0..R8
    /// are usable, so R9 gives Error 5.
    /// </summary>
    void CheckRegister(int r) { if (r >= RegistersAvailable) throw new CalcError(5); }

    Flow Perform(Op op, bool inProgram)
    {
        switch (op.Kind)
        {
            // Entry keys return before entry is cleared and before the stack-lift pass below, so
            // typing continues the same number.
            case OpKind.Digit: EnterDigit(op.Arg, inProgram); return new Flow(FlowKind.Next);
            case OpKind.Point: EnterPoint(inProgram); return new Flow(FlowKind.Next);
            case OpKind.Eex: EnterExponent(inProgram); return new Flow(FlowKind.Next);
            case OpKind.Chs:
                if (entry is not null) ChangeEntrySign();
                else { x = -x; stackLift = true; }
                return new Flow(FlowKind.Next);
        }

        // Every other step ends digit entry, so its value in x is final.
        entry = null;
        var flow = new Flow(FlowKind.Next);
        switch (op.Kind)
        {
            case OpKind.Enter:
                // ENTER copies x into y, and the pass below disables lift so the next number
                // replaces x.
                LiftStack();
                break;
            case OpKind.Clx:
                x = Num.Zero;
                break;
            case OpKind.RollDown:
                (x, y, z, t) = (y, z, t, x);
                break;
            case OpKind.Swap:
                (x, y) = (y, x);
                break;
            case OpKind.LastX:
                Push(lastX);
                break;

            case OpKind.Add: Binary((a, b) => a + b); break;
            case OpKind.Subtract: Binary((a, b) => a - b); break;
            case OpKind.Multiply: Binary((a, b) => a * b); break;
            case OpKind.Divide: Binary(Divide); break;
            case OpKind.Power: Binary(Power); break;
            case OpKind.Percent:
            {
                // Percent keeps y and replaces x without dropping the stack: y = 200, x = 15 gives
                // 30 with 200 still in y.
                var r = y * x / Num.Of(100);
                lastX = x;
                x = r;
                break;
            }
            case OpKind.Sqrt: Unary(SquareRoot); break;
            case OpKind.Square: Unary(a => a * a); break;
            case OpKind.Exp: Unary(a => Num.Of(Math.Exp(a.Double))); break;
            // Ln and Log give Error 0 for zero or negative arguments.
            case OpKind.Ln: Unary(a => a > Num.Zero ? Num.Of(Math.Log(a.Double)) : throw new CalcError(0)); break;
            case OpKind.TenX: Unary(a => Num.Of(Math.Pow(10, a.Double))); break;
            case OpKind.Log: Unary(a => a > Num.Zero ? Num.Of(Math.Log10(a.Double)) : throw new CalcError(0)); break;
            case OpKind.Reciprocal: Unary(a => a.IsZero ? throw new CalcError(0) : Num.Of(1) / a); break;
            case OpKind.Factorial: Unary(Factorial); break;
            case OpKind.Pi: Push(Num.Pi); break;
            case OpKind.ToHMS: Unary(HoursToHMS); break;
            case OpKind.ToH: Unary(HmsToHours); break;
            // These convert between degrees and radians whatever the angle mode.
            case OpKind.ToRad: Unary(a => Num.Of(a.Double * Math.PI / 180)); break;
            case OpKind.ToDeg: Unary(a => Num.Of(a.Double * 180 / Math.PI)); break;
            case OpKind.Integer: Unary(a => a.IntegerPart); break;
            case OpKind.Fraction: Unary(a => a.FractionalPart); break;

            case OpKind.Sin: Unary(a => Trig(0, a)); break;
            case OpKind.Cos: Unary(a => Trig(1, a)); break;
            case OpKind.Tan: Unary(a => Trig(2, a)); break;
            case OpKind.Asin: Unary(a => InverseTrig(a, cosine: false)); break;
            case OpKind.Acos: Unary(a => InverseTrig(a, cosine: true)); break;
            // The result is in the current angle units: 1 gives 45 in degrees.
            case OpKind.Atan: Unary(a => Num.Of(Math.Atan2(a.Double, 1) * HalfTurn / Math.PI)); break;
            case OpKind.ToRect:
            {
                // X is the radius and Y the angle. Going through Trig makes exact quarter turns
                // exact in degrees and grads.
                var (xv, yv) = (x, y);
                var (r, th) = (xv * Trig(1, yv), xv * Trig(0, yv));   // r·cos θ, r·sin θ
                lastX = x;
                x = r;
                y = th;
                break;
            }
            case OpKind.ToPolar:
            {
                // X = 3, Y = 4 gives a radius of 5 in X and about 53.13 degrees in Y.
                var (r, th) = (Num.Of(Hypot(x.Double, y.Double)), Num.Of(Math.Atan2(y.Double, x.Double) * HalfTurn / Math.PI));
                lastX = x;
                x = r;
                y = th;
                break;
            }
            case OpKind.Degrees: angleMode = AngleMode.Degrees; break;
            case OpKind.Radians: angleMode = AngleMode.Radians; break;
            case OpKind.Grads: angleMode = AngleMode.Grads; break;

            // The display modes keep the stack-lift state, as the pass below shows.
            case OpKind.Fix: displayMode = DisplayMode.Fix; displayDigits = op.Arg; break;
            case OpKind.Sci: displayMode = DisplayMode.Sci; displayDigits = op.Arg; break;
            case OpKind.Eng: displayMode = DisplayMode.Eng; displayDigits = op.Arg; break;

            case OpKind.Sto:
                CheckRegister(op.Arg);
                // STO leaves x in place.
                registers[op.Arg] = x;
                break;
            case OpKind.Rcl:
                CheckRegister(op.Arg);
                Push(registers[op.Arg]);
                break;
            case OpKind.StoAdd: RegisterArithmetic(op.Arg, (a, b) => a + b); break;
            case OpKind.StoSubtract: RegisterArithmetic(op.Arg, (a, b) => a - b); break;
            case OpKind.StoMultiply: RegisterArithmetic(op.Arg, (a, b) => a * b); break;
            case OpKind.StoDivide: RegisterArithmetic(op.Arg, Divide); break;
            case OpKind.ClearReg:
                // Only registers not taken by the program are cleared, and the whole stack with
                // LASTx.
                for (var i = 0; i < RegistersAvailable; i++) registers[i] = Num.Zero;
                x = y = z = t = lastX = Num.Zero;
                break;

            case OpKind.SigmaPlus: Accumulate(false); break;
            case OpKind.SigmaMinus: Accumulate(true); break;
            case OpKind.Mean:
            {
                // Means are pushed y first, so the x mean ends up in X and the y mean in Y.
                var s = Statistics();
                if (s.N == 0) throw new CalcError(2);
                var (mx, my) = (Num.Of(s.Sx / s.N), Num.Of(s.Sy / s.N));
                Push(my);
                Push(mx);
                break;
            }
            case OpKind.StdDev:
            {
                var s = Statistics();
                if (s.N <= 1 || s.M < 0 || s.NN < 0) throw new CalcError(2);
                // These are sample deviations, sqrt(M / (n (n - 1))). For x values 2 and 4, n = 2,
                // Σx = 6, Σx² = 20 and M = 40 - 36 = 4, so the result is sqrt(4 / 2) ≈ 1.414.
                var (sx, sy) = (Num.Of(Math.Sqrt(s.M / (s.N * (s.N - 1)))), Num.Of(Math.Sqrt(s.NN / (s.N * (s.N - 1)))));
                Push(sy);
                Push(sx);
                break;
            }
            case OpKind.LinReg:
            {
                var s = Statistics();
                if (s.N <= 1 || s.M == 0) throw new CalcError(2);
                // Slope is P / M; the intercept is pushed last, so it lands in X and the slope in
                // Y. Points (1, 2) and (2, 4) give M = 1 and P = 2, so the slope is 2 and the
                // intercept is (6 - 6) / 2 = 0.
                var (slope, intercept) = (Num.Of(s.P / s.M), Num.Of((s.M * s.Sy - s.P * s.Sx) / (s.N * s.M)));
                Push(slope);
                Push(intercept);
                break;
            }
            case OpKind.YHat:
            case OpKind.XHat:
            {
                var s = Statistics();
                if (s.N <= 1 || s.M == 0 || s.NN == 0 || s.M * s.NN <= 0) throw new CalcError(2);
                var a = x.Double;
                // The estimate uses x as the known coordinate. With the points above and x = 3, ŷ
                // = (6 + 2 × (6 - 3)) / 2 = 6.
                var result = op.Kind == OpKind.YHat
                    ? (s.M * s.Sy + s.P * (s.N * a - s.Sx)) / (s.N * s.M)
                    : (s.NN * s.Sx + s.P * (s.N * a - s.Sy)) / (s.N * s.NN);
                lastX = x;
                // The stack moves up without lifting x: the old t is lost, y moves to z, the
                // correlation goes into y and the estimate replaces x.
                t = z;
                z = y;
                y = Num.Of(s.P / Math.Sqrt(s.M * s.NN));   // correlation coefficient
                x = Num.Of(result);
                break;
            }

            case OpKind.RunStop: flow = new Flow(FlowKind.Stop); break;
            case OpKind.Pause: flow = new Flow(FlowKind.Pause); break;
            case OpKind.Gto:
                if (inProgram)
                {
                    // A running GTO to a line past the end stops with Error 4.
                    if (op.Arg > lines) throw new CalcError(4);     // beyond the last line
                    flow = new Flow(FlowKind.Jump, op.Arg);
                }
                else Position(op.Arg);
                break;
            case OpKind.XLessEqualY:
                // The tests only matter inside a program; from the keyboard they change nothing.
                if (inProgram && !(x <= y)) flow = new Flow(FlowKind.Skip);
                break;
            case OpKind.XEqualZero:
                if (inProgram && !x.IsZero) flow = new Flow(FlowKind.Skip);
                break;
        }
        // Stack lift is settled after the operation: disabled by ENTER, CLX, Σ+ and Σ−, left alone
        // by mode and flow steps, and enabled by everything else.
        switch (op.Kind)
        {
            case OpKind.Enter or OpKind.Clx or OpKind.SigmaPlus or OpKind.SigmaMinus:
                stackLift = false;
                break;
            case OpKind.Degrees or OpKind.Radians or OpKind.Grads or OpKind.Fix or OpKind.Sci or OpKind.Eng
                or OpKind.RunStop or OpKind.Pause or OpKind.Gto or OpKind.XLessEqualY or OpKind.XEqualZero:
                break;                                                   // stack lift unchanged
            default:
                stackLift = true;
                break;
        }
        return flow;
    }

    /// <summary>Pythagoras without overflowing on large operands.</summary>
    static double Hypot(double a, double b)
    {
        (a, b) = (Math.Abs(a), Math.Abs(b));
        // Dividing by the larger magnitude keeps r at most 1, so squaring cannot overflow: 3 and 4
        // give 4 × sqrt(1 + 0.5625) = 5.
        if (a < b) (a, b) = (b, a);
        if (a == 0) return 0;
        var r = b / a;
        return a * Math.Sqrt(1 + r * r);
    }

    // MARK: Entry

    /// <summary>An entry typed at the keyboard and one built by program lines are kept apart.</summary>
    Entry BeginEntry(bool fromProgram)
    {
        // A new number lifts the stack only when lift is enabled, then re-enables it for later
        // pushes.
        if (stackLift) LiftStack();
        stackLift = true;
        return new Entry { FromProgram = fromProgram };
    }

    /// <summary>
    /// A keyboard digit after a number built by program lines starts a new number, and the reverse
    /// holds too.
    /// </summary>
    Entry? CurrentEntry(bool fromProgram) => entry is { } e && e.FromProgram == fromProgram ? e : null;

    // Leading zeros are dropped: 0 5 displays as 5.
    void EnterDigit(int d, bool fromProgram)
    {
        var ch = (char)('0' + d);
        if (CurrentEntry(fromProgram) is { } e)
        {
            // The exponent keeps its last two digits: typing 1, 2, 3 gives 1, 12, then 23.
            if (e.Exponent is { } ex) e.Exponent = ex % 10 * 10 + d;
            else
            {
                var integerDigits = e.Point ?? e.Digits.Length;
                var significantDigits = Math.Max(integerDigits, 1) + (e.Digits.Length - integerDigits);
                // A zero typed first, with no radix, adds no digit. At ten significant digits
                // further digits are dropped; the integer part counts as at least one, so
                // ".123456789" (Point 0, nine digits) is already full.
                var dropsLeadingZero = (e.Digits.Length == 0 && e.Point is null && d == 0)
                                       || (significantDigits >= 10 && (e.Digits.Length != 0 || e.Point is not null));
                if (!dropsLeadingZero) e.Digits += ch;
            }
            SetEntry(e);
        }
        else
        {
            var e2 = BeginEntry(fromProgram);
            // A first digit of 0 leaves Digits empty, and the value reads as zero.
            if (d != 0) e2.Digits = ch.ToString();
            SetEntry(e2);
        }
    }

    void EnterPoint(bool fromProgram)
    {
        if (CurrentEntry(fromProgram) is { } e)
        {
            // A second radix, or one typed after EEX, is ignored.
            if (e.Exponent is null && e.Point is null) e.Point = e.Digits.Length;
            SetEntry(e);
        }
        else
        {
            var e2 = BeginEntry(fromProgram);
            // The radix as the first key starts "0." with no integer digits.
            e2.Point = 0;
            SetEntry(e2);
        }
    }

    // EEX is ignored after more than seven integer digits, on a zero mantissa, or below 1e-6.
    void EnterExponent(bool fromProgram)
    {
        if (CurrentEntry(fromProgram) is { } e)
        {
            if (e.Exponent is not null) return;
            var v = EntryValue(e);
            if ((e.Point ?? e.Digits.Length) > 7 || v.IsZero || v.Exponent < -6) return;
            e.Exponent = 0;
            SetEntry(e);
        }
        else
        {
            var e2 = BeginEntry(fromProgram);
            // EEX with no number in progress starts the mantissa at 1 with exponent 0.
            e2.Digits = "1";
            e2.Exponent = 0;
            SetEntry(e2);
        }
    }

    // CHS during entry negates the mantissa or the exponent, not a computed value.
    void ChangeEntrySign()
    {
        if (entry is not { } e) return;
        if (e.Exponent is not null) e.ExponentNegative = !e.ExponentNegative;
        else e.Negative = !e.Negative;
        SetEntry(e);
    }

    void SetEntry(Entry e)
    {
        // x always holds the value of the entry in progress, so operations can read x without
        // ending entry first.
        entry = e;
        x = EntryValue(e);
    }

    /// <summary>
    /// Builds text for Num.Parse: digits "12345" with Point 2, exponent 3 and a negative exponent
    /// give "12.345e-3". Text that does not parse reads as zero.
    /// </summary>
    static Num EntryValue(Entry e)
    {
        var digits = e.Digits;
        var integerCount = Math.Min(e.Point ?? digits.Length, digits.Length);
        var s = e.Negative ? "-" : "";
        s += integerCount == 0 ? "0" : digits[..integerCount];
        if (integerCount < digits.Length) s += "." + digits[integerCount..];
        if (e.Exponent is { } ex) s += "e" + (e.ExponentNegative ? "-" : "") + ex;
        return Num.Parse(s) ?? Num.Zero;
    }

    // MARK: Arithmetic

    static Num Divide(Num a, Num b) => b.IsZero ? throw new CalcError(0) : a / b;

    static Num Power(Num b, Num exponent)
    {
        // Zero to a positive power is zero; zero to a zero or negative power gives Error 0.
        if (b.IsZero) return exponent > Num.Zero ? Num.Zero : throw new CalcError(0);
        // A negative base needs an integer exponent, and odd exponents negate the result: (-2)^3 =
        // -8, (-2)^2 = 4. Exponents of 10^10 or more are taken as even.
        if (b.Negative) return exponent.IsInteger
            ? (exponent.Exponent >= 10 || exponent.Magnitude.Double % 2 != 1
                ? Num.Of(Math.Pow(b.Magnitude.Double, exponent.Double))
                : -Num.Of(Math.Pow(b.Magnitude.Double, exponent.Double)))
            : throw new CalcError(0);
        return Num.Of(Math.Pow(b.Double, exponent.Double));
    }

    static Num SquareRoot(Num a) => a.Negative ? throw new CalcError(0) : Num.Of(Math.Sqrt(a.Double));

    static Num Factorial(Num a)
    {
        // Only non-negative integers are accepted. Above 69 the overflow flag is set and Num.Max
        // returned. For 0 and 1 the loop does not run, so the result is 1.
        if (!a.IsInteger || a.Negative) throw new CalcError(0);
        if (a > Num.Of(69)) { Num.Overflow = true; return Num.Max; }
        double result = 1;
        for (var n = 2; n <= (int)a.Double; n++) result *= n;
        return Num.Of(result);
    }

    /// <summary>
    /// Decimal hours become H.MMSS: 1.2575 h has 0.2575 × 60 = 15.45 minutes and 0.45 × 60 = 27
    /// seconds, giving 1.1527. The sign is applied to the whole result.
    /// </summary>
    static Num HoursToHMS(Num a)
    {
        var abs = a.Magnitude;
        var local = abs.IntegerPart;
        var toMinutes = abs.FractionalPart * Num.Of(60);
        var m = toMinutes.IntegerPart;
        var localSeconds = toMinutes.FractionalPart * Num.Of(60);
        var result = local + m / Num.Of(100) + localSeconds / Num.Of(10_000);
        return a.Negative ? -result : result;
    }

    /// <summary>
    /// The reverse of HoursToHMS: 1.1527 becomes 1 + 15/60 + 27/3600 = 1.2575.
    /// </summary>
    static Num HmsToHours(Num a)
    {
        var abs = a.Magnitude;
        var local = abs.IntegerPart;
        var fractionalMinutes = abs.FractionalPart * Num.Of(100);
        var m = fractionalMinutes.IntegerPart;
        var localSeconds = fractionalMinutes.FractionalPart * Num.Of(100);
        var result = local + m / Num.Of(60) + localSeconds / Num.Of(3600);
        return a.Negative ? -result : result;
    }

    /// <summary>
    /// Half a turn in the current units; grads use 200.
    /// </summary>
    double HalfTurn => angleMode switch
    {
        AngleMode.Degrees => 180.0,
        AngleMode.Radians => Math.PI,
        _ => 200.0,
    };

    // In degrees and grads, exact multiples of a quarter turn give exact results; the tangent of
    // an odd quarter turn overflows.
    Num Trig(int kind, Num angle)
    {
        var a = angle.Double;
        // Outside radians the angle is first reduced into one turn, so -90 becomes 270, a
        // quarter-turn index of 3, with a sine of exactly -1. An exact multiple of a quarter turn
        // returns an exact value, and the tangent of 90 or 270 sets overflow and returns Num.Max.
        if (angleMode != AngleMode.Radians)
        {
            var turn = 2 * HalfTurn;
            var rem = angle.Double % turn;
            if (rem < 0) rem += turn;
            var step = turn / 4;
            if (rem % step == 0)
            {
                var q = (int)(rem / step) % 4;   // 0, 90, 180, 270 — or 0, 100, 200, 300
                int[] sine = [0, 1, 0, -1];
                int[] cosine = [1, 0, -1, 0];
                switch (kind)
                {
                    case 0: return Num.Of(sine[q]);
                    case 1: return Num.Of(cosine[q]);
                    default:
                        if (q % 2 == 1) { Num.Overflow = true; return Num.Max; }
                        return Num.Zero;
                }
            }
            // Other angles are converted to radians from the reduced value.
            a = rem * Math.PI / HalfTurn;
        }
        return kind switch
        {
            0 => Num.Of(Math.Sin(a)),
            1 => Num.Of(Math.Cos(a)),
            _ => Num.Of(Math.Tan(a)),
        };
    }

    Num InverseTrig(Num a, bool cosine)
    {
        // Arguments outside -1..1 give Error 0; the result is in current units, so asin 1 is 90 in
        // degrees.
        if (a.Magnitude > Num.Of(1)) throw new CalcError(0);
        var v = a.Double;
        return Num.Of((cosine ? Math.Acos(v) : Math.Asin(v)) * HalfTurn / Math.PI);
    }

    void RegisterArithmetic(int r, Func<Num, Num, Num> f)
    {
        CheckRegister(r);
        Num.Overflow = false;
        // The register is the left operand: STO − 3 stores R3 - x.
        var result = f(registers[r], x);
        // An overflow gives Error 1 and leaves the register unchanged, with the flag cleared so it
        // does not also stop a program.
        if (Num.Overflow)
        {
            Num.Overflow = false;
            throw new CalcError(1);
        }
        registers[r] = result;
    }

    // Σ+ and Σ− add or remove n, x, x², y, y² and xy in R0..R5.
    void Accumulate(bool negative)
    {
        // R0..R5 must all be free; once the program reaches 44 lines or more, fewer than six
        // remain and Error 3 follows.
        if (RegistersAvailable < 6) throw new CalcError(3);
        // The overflow flag is put back afterwards, so an overflowing sum neither stops a program
        // nor shows an error.
        var priorOverflow = Num.Overflow;
        Num[] terms = [Num.Of(1), x, x * x, y, y * y, x * y];
        for (var i = 0; i < terms.Length; i++)
            registers[i] = negative ? registers[i] - terms[i] : registers[i] + terms[i];
        Num.Overflow = priorOverflow;
        lastX = x;
        // X shows the new count n; y is untouched, and the stack-lift pass then disables lift so
        // the next number replaces it.
        x = registers[0];
    }

    Sums Statistics()
    {
        if (RegistersAvailable < 6) throw new CalcError(3);
        // Reads all registers as doubles, of which only R0..R5 are used.
        var s = registers.Select(v => v.Double).ToArray();
        return new Sums(s[0], s[1], s[2], s[3], s[4], s[5]);
    }

    public enum DisplayMode { Fix, Sci, Eng }
    public enum AngleMode { Degrees, Radians, Grads }

    /// <summary>
    /// Pr selects "Pr Error"; otherwise Code is shown as "Error n".
    /// </summary>
    public readonly record struct Message(bool Pr, int Code)
    {
        public static Message Error(int code) => new(false, code);
        public static readonly Message PrError = new(true, 0);
    }

    /// <summary>
    /// Digits has no leading zeros, Point counts the digits typed before the radix, and Exponent
    /// holds at most two digits, 0..99.
    /// </summary>
    public struct Entry
    {
        public string Digits { get; set; } = "";
        public int? Point { get; set; }
        public bool Negative { get; set; }
        public int? Exponent { get; set; }
        public bool ExponentNegative { get; set; }
        public bool FromProgram { get; set; }

        public Entry() { }
    }

    enum PrefixKind { F, Fix, Sci, Eng, Sto, StoArith, Rcl, Gto, GtoLine, GtoDot, GtoDotLine }
    readonly record struct Prefix(PrefixKind Kind, int Arg = 0);

    enum HoldKind { Line, Mem, Mantissa }
    readonly record struct Hold(HoldKind Kind, int Line = 0);

    enum RunKind { Idle, Running, Pausing }
    enum FlowKind { Next, Skip, Jump, Stop, Pause }
    readonly record struct Flow(FlowKind Kind, int Line = 0);
    /// <summary>
    /// Code is the number shown in "Error n".
    /// </summary>
    sealed class CalcError(int code) : Exception { public int Code { get; } = code; }

    /// <summary>
    /// The statistics registers R0..R5: n, Σx, Σx², Σy, Σy², Σxy.
    /// </summary>
    readonly record struct Sums(double N, double Sx, double Sx2, double Sy, double Sy2, double Sxy)
    {
        /// <summary>
        /// M, NN and P are n·Σx² − (Σx)², n·Σy² − (Σy)² and n·Σxy − Σx·Σy, shared by the deviation,
        /// regression and estimate formulas.
        /// </summary>
        public double M => N * Sx2 - Sx * Sx;
        public double NN => N * Sy2 - Sy * Sy;
        public double P => N * Sxy - Sx * Sy;
    }

    /// <summary>
    /// One display position: a character with its point and comma.
    /// </summary>
    public record struct Cell(char Char, bool Point = false, bool Comma = false);

    /// <summary>
    /// Ten cells for display positions 1..10; Minus is position 0, and Annunciators holds position
    /// numbers in 1..10.
    /// </summary>
    public sealed class Screen
    {
        public bool Minus;
        public bool Blank;
        public Cell[] Cells = Enumerable.Repeat(new Cell(' '), 10).ToArray();
        public HashSet<int> Annunciators = [];
    }
}
