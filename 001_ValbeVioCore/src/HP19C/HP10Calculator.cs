/*
 * Emulates the HP-10 printing adding machine by wrapping an HP10 core: KeyDown passes each key to
 * the core and queues the lines it outputs, and Tick moves at most one queued line per call onto
 * the paper tape and appends it to a log file. The power switch and print mode decide both which
 * lines get printed and whether the display shows anything. The constructor restores the power and
 * mode settings, the tape and the torn flag from AppSettings, and SaveContinuousMemory writes them
 * back. Changed is raised after a display change, a switch change, a tear-off or a printed line,
 * so a view can redraw.
 */
using ValbeVio.Woodstock;

namespace ValbeVio.HP19C;

// HP-10 running-tape printing adding machine.
public sealed class HP10Calculator
{
    public const double SecondsPerLine =1.0;	//The printer is not all that quick 
    /// <summary>
    /// Width of every display array; Blank pads to it and UpdateDisplay right-justifies into it.
    /// </summary>
    public const int CellCount = 13;

    public bool IsActive {get; set;}
    /// <summary>
    /// Replaced with a new array only when the contents differ, so a new reference means something
    /// visible changed.
    /// </summary>
    public DisplayCell[] DisplayCells {get; private set;} = Blank();
    public HP10Power Power {get; private set;} = HP10Power.On;
    public HP10PrintMode PrintMode {get; private set;} = HP10PrintMode.All;

    /// <summary>
    /// Tape lines, oldest first, capped at MaxPaperLines by Tick and by restore.
    /// </summary>
    private readonly List<string> paper = [];
    public IReadOnlyList<string> Paper
    {
        get
        {
            return paper;
        }
    }
    /// <summary>
    /// Goes up on every printed line and on each tear-off, so a viewer can compare it with its last
    /// value to detect a tape change.
    /// </summary>
    public int PaperChanges { get; private set; }
    public bool PaperTorn { get; private set; }				// the tape has been torn off somewhere near the printer
    public bool IsOn
    {
        get { return Power == HP10Power.On;}
    }

    public event Action? Changed;

    public static HP10Calculator Shared {get;} = new();
    private HP10Calculator()
    {
        // A missing key or malformed JSON leaves the defaults in place, and undefined enum values
        // fall back to On and All.
        if (AppSettings.Shared.State.TryGetValue(StateKey, out string? json))  
        {
            try 
            {
                SavedState? saved = System.Text.Json.JsonSerializer.Deserialize<SavedState>(json);
                if (saved != null) 
                {
                    Power = Enum.IsDefined(saved.Power) ? saved.Power : HP10Power.On;
                    PrintMode = Enum.IsDefined(saved.PrintMode) ? saved.PrintMode : HP10PrintMode.All;
                    // Keeps only the most recent 500 lines of a saved tape.
                    paper.AddRange(saved.Paper.TakeLast(MaxPaperLines));
                    PaperTorn = saved.PaperTorn;
                }
            } 
            catch (System.Text.Json.JsonException) { }
        }
        
        // Runs after the restore so the first display matches the restored power and mode.
        UpdateDisplay();
    }

    /// <summary>
    /// Not readonly because SetPower swaps in a fresh core on each switch change.
    /// </summary>
    private HP10 core = new();
    private readonly Queue<string> printQueue = new();
    /// <summary>
    /// Stopwatch timestamp before which Tick prints nothing; it starts at zero, so the first queued
    /// line prints on the first Tick.
    /// </summary>
    private long nextPrint;
    private const string StateKey = "state.hp10";
    private const string LogFile = "HP10Printer.txt";
    private const int MaxPaperLines = 500;

    public void KeyDown(byte code)
    {
        if (!IsOn) {return;}
        // Codes with no keyboard mapping are ignored.
        if (HP10Keyboard.Function(code) is not HP10.Key key) {return;}
        core.Press(key);
        foreach (HP10.PrintLine line in core.TakeOutput())
        {
            // In Display mode only lines the core marks as requested reach the queue; in any other
            // mode every output line is queued.
            if (line.Requested || PrintMode != HP10PrintMode.Display)
            { 
                printQueue.Enqueue(line.Text);
            }
        }
        UpdateDisplay();
    }
    //Does nothing
    public void KeyUp() {}

    public void SetPower(HP10Power value)
    {
        if (value == Power) 
        {
            return;
        }
        Power = value;
        core = new HP10();                // clears the register, as power off / on does on the real machine
        // Lines that are queued but not yet printed are dropped along with the core.
        printQueue.Clear();
        if (value == HP10Power.Off) 
        {
            SaveContinuousMemory();
        }
        UpdateDisplay();
        Changed?.Invoke();
    }

    /// <summary>
    /// Has no equality check, so Changed fires even when the mode is unchanged; UpdateDisplay
    /// blanks the display in Print mode.
    /// </summary>
    public void SetPrintMode(HP10PrintMode mode)
    {
        PrintMode = mode;
        UpdateDisplay();
        Changed?.Invoke();
    }
    
    public void TearOffPaper()
    {
        PaperChanges++;
        PaperTorn = true;
        paper.Clear();
        // Saved at once so that the emptied tape survives a restart.
        SaveContinuousMemory();
        Changed?.Invoke();
    }

    // Only what the machine stores continuously: the switch positions and the printed tape.
    public void SaveContinuousMemory()
    {
        AppSettings settings = AppSettings.Shared;
        settings.State[StateKey] = System.Text.Json.JsonSerializer.Serialize(new SavedState 
        { 
            Power = Power, 
            PrintMode = PrintMode, 
            Paper = [.. paper], 
            PaperTorn = PaperTorn, 
        });
        settings.Save();
    }
    // The printer pulls a line off its queue every SecondsPerLine.
    public void Tick()
    {
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Spacing is measured from the last print, so if Tick is called less often than once per
        // second, lines come out at the Tick rate instead.
        if (!IsOn || printQueue.Count == 0 || now < nextPrint) {return;}
        
        string line = printQueue.Dequeue();
        nextPrint = now + (long)(SecondsPerLine*System.Diagnostics.Stopwatch.Frequency);
        
        //Store the line
        PaperChanges++;
        paper.Add(line);
        if (paper.Count > MaxPaperLines) 
        {
            paper.RemoveRange(0, paper.Count-MaxPaperLines);
        }
        PrinterLog.Append(line, LogFile);
        
        Changed?.Invoke();
    }

    /// <summary>
    /// JSON shape of the persisted state; a property missing from the JSON keeps its initializer
    /// value.
    /// </summary>
    private sealed class SavedState
    {
        public HP10Power Power {get; set;} = HP10Power.On;
        public HP10PrintMode PrintMode {get; set;} = HP10PrintMode.All;
        public List<string> Paper {get; set;} = [];
        public bool PaperTorn {get; set;} = false;
    }
    private static DisplayCell[] Blank() => [.. Enumerable.Repeat(DisplayCell.Blank, CellCount)];

    // The display text is right-justified in CellCount cells; a decimal point becomes a marked blank cell.
    private void UpdateDisplay()
    {
        DisplayCell[] cells;
        if (!IsOn || PrintMode == HP10PrintMode.Print) 
        {
            cells = Blank();
        } 
        else 
        {
            // For example "12.5" becomes '1', '2', a marked blank and '5', then nine blanks are
            // put in front; text longer than 13 cells keeps its rightmost 13.
            List<DisplayCell> list = [.. core.DisplayText.Select(ch => ch == '.' ? new DisplayCell(' ', true) : new DisplayCell(ch))];
            if (list.Count > CellCount)
            {
                list = [.. list.TakeLast(CellCount)];
            }
            cells = [.. Enumerable.Repeat(DisplayCell.Blank, CellCount-list.Count), .. list];
        }
        // Skips both the assignment and the event when the new cells equal the current ones.
        if (cells.AsSpan().SequenceEqual(DisplayCells)) {return;}
        DisplayCells = cells;
        Changed?.Invoke();
    }
}
