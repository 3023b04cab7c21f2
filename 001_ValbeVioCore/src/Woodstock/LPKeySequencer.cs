namespace ValbeVio.Woodstock;

using System.Linq;

/// <summary>
/// LP-family function-key emulation: buffers key presses until they match a
/// <see cref="HP25LP.Sequence"/>, performs the function's action, and runs the
/// scroll-key handler while an action's text is scrolling.
/// </summary>
public sealed class LPKeySequencer
{
    private readonly List<int> pending = new();

    /// <summary>True while an action's text is scrolling on the display.</summary>
    public bool ShowsText => text is not null;

    // Text starts scrolling at 3 characters per second; keys pressed while it
    // runs scale the speed by 1.5 up or down within these bounds.
    private byte[]? text;
    private int? textFunction;
    private int scrollOffset;
    private double scrollTime;
    private double scrollSpeed = 3;
    private const double MinScrollSpeed = 1;
    private const double MaxScrollSpeed = 12;

    /// <summary>Discards an in-progress key sequence and scrolling text.</summary>
    public void Reset()
    {
        pending.Clear();
        text = null;
        textFunction = null;
    }

    /// <summary>Handles a key press.</summary>
    public Outcome KeyDown(int code, HP25LP.Mode mode, bool running, Action beep)
    {
        // While text is showing, every key goes to the scroll handler whatever the mode or running
        // state, and none reaches the calculator.
        if (textFunction is { } function)
        {
            TextKey(code, function);
            return new Outcome.Consumed();
        }

        // A sequence can only start while not running. Once keys are pending, later keys are
        // matched even while running.
        if (running && pending.Count == 0) return new Outcome.Forward(new[] { code });

        pending.Add(code);
        var candidates = HP25LP.Sequences
            .Where(s => s.Mode == mode && s.Keys.Length >= pending.Count && s.Keys.Take(pending.Count).SequenceEqual(pending))
            .ToList();
        // A full-length match fires at once, ahead of longer sequences with the same prefix.
        if (candidates.FirstOrDefault(s => s.Keys.Length == pending.Count) is { } sequence)
        {
            pending.Clear();
            Perform(sequence.Function, beep);
            return new Outcome.Consumed();
        }
        if (candidates.Count > 0) return new Outcome.Consumed();

        // When no sequence matches, all buffered keys are replayed in press order, so 15 then 7 in
        // Run mode forwards {15, 7}.
        var replayed = pending.ToArray();
        pending.Clear();
        return new Outcome.Forward(replayed);
    }

    /// <summary>What the sequencer decided for a key press.</summary>
    public abstract record Outcome
    {
        /// <summary>The key opened, continued or completed a function-key
        /// sequence, or drove a scrolling text; nothing is sent to the calculator.</summary>
        public sealed record Consumed : Outcome;

        /// <summary>Keycodes to send to the calculator.</summary>
        public sealed record Forward(int[] Keys) : Outcome;
    }

    private void Perform(int function, Action beep)
    {
        switch (HP25LP.ActionFor(function))
        {
            case HP25LP.Action.Text say:
                text = say.Codes;
                textFunction = function;
                // New text starts at its first character. scrollSpeed is kept from earlier texts,
                // and Reset does not change it either.
                scrollOffset = 0;
                scrollTime = 0;
                break;
            case HP25LP.Action.Beep:
                beep();
                break;
        }
    }

    // While scrolling: keycode 34 clears the text, keycode 51 speeds the scroll
    // up, keycode 41 slows it down, and any other key is ignored.
    private void TextKey(int code, int function)
    {
        switch (code)
        {
            case 0x22: text = null; textFunction = null; break;
            // From 3, speeding up gives 4.5, 6.75, 10.125, then 12. Slowing down gives 2, 1.33,
            // then 1.
            case 0x33: scrollSpeed = Math.Min(scrollSpeed * 1.5, MaxScrollSpeed); break;
            case 0x29: scrollSpeed = Math.Max(scrollSpeed / 1.5, MinScrollSpeed); break;
        }
    }

    /// <summary>Advances the text scroll by the elapsed real time.</summary>
    public void Advance(double seconds)
    {
        // Text that fits the 12 cells never scrolls.
        if (text is null || text.Length <= 12) return;
        scrollTime += seconds * scrollSpeed;
        // scrollTime counts characters, so 0.5 s at speed 3 adds 1.5: one step, with 0.5 carried
        // over. The modulus covers the text plus the blank gap appended in Cells.
        while (scrollTime >= 1)
        {
            scrollTime -= 1;
            scrollOffset = (scrollOffset + 1) % (text.Length + 1);
        }
    }

    /// <summary>The scrolled text's current 12-character window, or null when
    /// no text is showing. Texts longer than the display wrap after a blank gap.</summary>
    public DisplayCell[]? Cells()
    {
        if (text is null) return null;
        byte[] window;
        if (text.Length > 12)
        {
            var loop = text.Append((byte)' ').ToArray();
            window = Enumerable.Range(0, 12).Select(i => loop[(scrollOffset + i) % loop.Length]).ToArray();
        }
        else
        {
            // Short text is left-aligned and padded with spaces.
            window = [.. text, .. Enumerable.Repeat((byte)' ', 12 - text.Length)];
        }
        return window.Select(HP25LP.Cell).ToArray();
    }
}
