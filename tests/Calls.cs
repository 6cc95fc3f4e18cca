using System;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>Calls Module1 through the example host, as the native host does.</summary>
internal static class Calls
{
    /// <summary>The line the example printed for the last call.</summary>
    public static string Printed;

    /// <summary>Runs one "Function|arg|..." line and returns the function's result.</summary>
    public static long Call(params object[] parts)
    {
        Printed = Program.Run(string.Join("|", parts));
        return long.Parse(Regex.Match(Printed, " -> (-?\\d+)").Groups[1].Value);
    }

    /// <summary>A new empty folder for a test's files.</summary>
    public static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "qualabex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
