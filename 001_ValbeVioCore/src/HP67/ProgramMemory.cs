/*
 * Describes a program memory layout and maps each step index to the register and digit holding it,
 * seven steps per register.
 */
namespace ValbeVio.HP67
{
    public sealed record ProgramMemory(string Library, string UserFile, string Folder, string Header, ProgramCodeTable Codes,
        int Steps, int FirstRegister, bool Descending, byte[] LoadKeysPRGM, byte[] LoadKeysRUN)
    {
        public int StepDigits => Steps < 100 ? 2 : 3;

        /// <summary>
        /// With FirstRegister 20, index 9 gives (19, 2) descending and (21, 4) ascending.
        /// </summary>
        public (int Register, int Digit) Location(int index) => Descending
            ? (FirstRegister - index / 7, index % 7)
            : (FirstRegister + index / 7, 6 - index % 7);
    }
}
