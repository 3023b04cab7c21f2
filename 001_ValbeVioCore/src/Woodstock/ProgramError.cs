/*
 * Represents program errors as a closed set of records, whose Text property turns each case and
 * its fields into a message from Strings.
 */
namespace ValbeVio.Woodstock
{
    public abstract record ProgramError
    {
        public sealed record StepExpected(int Expected, int Found) : ProgramError;

        public sealed record UnknownMnemonic(int Step, string Mnemonic) : ProgramError;

        public sealed record TooManySteps(int MaxSteps) : ProgramError;

        public sealed record UnknownKeyCode(int Step, string Keys) : ProgramError;

        /// <summary>
        /// Each case passes its own fields to the matching Strings method; a subclass not listed
        /// here falls to the discard arm and gives an empty text.
        /// </summary>
        public string Text => this switch
        {
            StepExpected se => Strings.StepExpected(se.Expected, se.Found),
            UnknownMnemonic um => Strings.UnknownMnemonic(um.Step, um.Mnemonic),
            TooManySteps tms => Strings.TooManySteps(tms.MaxSteps),
            UnknownKeyCode ukc => Strings.UnknownKeyCode(ukc.Step, ukc.Keys),
            _ => ""
        };
    }
}
