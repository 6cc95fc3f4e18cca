using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// What the native host does around each call: its strings in native memory with their lengths,
/// fixed-length space-padded buffers for outputs, and its IAWSTransfer object.
/// </summary>
internal static unsafe class Host
{
    public const int BufferSize = 1000;

    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    private delegate void ProgressMethod(IntPtr self, int percentDone, int status);

    private static readonly ProgressMethod progressMethod = (self, percentDone, status) => OnProgress(percentDone, status);

    /// <summary>What the host's progress method does with (percentDone, status).</summary>
    public static Action<int, int> OnProgress = (percentDone, status) => Console.WriteLine("progress " + percentDone + " " + status);

    /// <summary>The host's object: its first field points to its function table.</summary>
    public static readonly IAWSTransfer* Transfer = MakeTransfer();

    /// <summary>The outputs of the current call, by name.</summary>
    public static readonly List<KeyValuePair<string, IntPtr>> Outputs = new List<KeyValuePair<string, IntPtr>>();

    private static IAWSTransfer* MakeTransfer()
    {
        IAWSTransfer* transfer = (IAWSTransfer*)Marshal.AllocHGlobal(sizeof(IAWSTransfer));
        transfer->functions = (void**)Marshal.AllocHGlobal(IntPtr.Size);
        transfer->functions[0] = (void*)Marshal.GetFunctionPointerForDelegate(progressMethod);
        return transfer;
    }

    /// <summary>A string as the host holds it: ANSI bytes ending in a zero.</summary>
    public static sbyte* In(string text)
    {
        byte[] bytes = Encoding.Default.GetBytes(text ?? "");
        sbyte* buffer = (sbyte*)Marshal.AllocHGlobal(bytes.Length + 1);
        Marshal.Copy(bytes, 0, (IntPtr)buffer, bytes.Length);
        buffer[bytes.Length] = 0;
        return buffer;
    }

    public static int Len(string text)
    {
        return Encoding.Default.GetByteCount(text ?? "");
    }

    /// <summary>A new output buffer of BufferSize spaces (and a zero after them), kept under name.</summary>
    public static sbyte* Out(string name)
    {
        sbyte* buffer = (sbyte*)Marshal.AllocHGlobal(BufferSize + 1);
        for (int i = 0; i < BufferSize; i++)
        {
            buffer[i] = (sbyte)' ';
        }
        buffer[BufferSize] = 0;
        Outputs.Add(new KeyValuePair<string, IntPtr>(name, (IntPtr)buffer));
        return buffer;
    }

    /// <summary>A buffer's text, up to a zero if any, without the padding.</summary>
    public static string Read(sbyte* buffer)
    {
        string text = new string(buffer, 0, BufferSize, Encoding.Default);
        int end = text.IndexOf('\0');
        return (end < 0 ? text : text.Substring(0, end)).TrimEnd();
    }

    /// <summary>The named output of the current call.</summary>
    public static string Output(string name)
    {
        return Read((sbyte*)Outputs.Find(o => o.Key == name).Value);
    }
}
