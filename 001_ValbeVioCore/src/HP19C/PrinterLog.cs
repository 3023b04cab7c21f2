namespace ValbeVio.HP19C;
using System.IO;
//Printer log files as text
public static class PrinterLog
{
    //Record each printed line.
    public static void Append(string line, string file) 
    {
        // I/O and permission failures are swallowed, so printing carries on.
        try 
        {
            Directory.CreateDirectory(AppSettings.Folder);
            File.AppendAllText(Path.Combine(AppSettings.Folder, file), line+"\n");
        } 
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {}
    }
}
