/*
 * Reads call lines from standard input until it ends and passes each one to Run. Run splits the
 * line on '|', chooses the Module1 function by the first field, and feeds the other fields through
 * S, L, N and Rest in that function's own argument order. The fields are kept in the static args
 * array and the S3 handle in a static field, so both carry over from one line to the next. Any S3
 * call made before ConnectToS3, or after DisconnectFromS3, passes 0.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using ImageToPNGHelper;
using static Host;

/// <summary>
/// Plays the native host: reads lines "Function|arg|arg..." and calls that Module1 function with
/// the line's inputs in the function's own order, the lengths, output and error buffers, the
/// handle from the last ConnectToS3 and its own IAWSTransfer object; then prints
/// "Function -> result" and each output that is not blank.
/// </summary>
internal static unsafe class Program
{
    /// <summary>
    /// Each Run replaces this array. S, L, N, Rest and the error report in Main all read it, so
    /// Main's catch names the function of the line that failed.
    /// </summary>
    private static string[] args = new string[0];
    /// <summary>
    /// Only ConnectToS3 sets it and DisconnectFromS3 clears it, so it stays 0 until the first
    /// connect.
    /// </summary>
    private static nint handle;

    /// <summary>
    /// An index past the end of the line gives the empty string. A line with fewer fields than the
    /// function takes still makes the call instead of throwing.
    /// </summary>
    private static sbyte* S(int i) { return In(i < args.Length ? args[i] : ""); }
    private static int L(int i) { return Len(i < args.Length ? args[i] : ""); }
    /// <summary>The inputs from i on, less the last trailing ones, as one: the headers "name|value|...".</summary>
    private static sbyte* Rest(int i, int trailing) { return In(i < args.Length - trailing ? string.Join("|", args, i, args.Length - trailing - i) : ""); }
    /// <summary>
    /// Missing or empty fields count as 0. Any other text goes to int.Parse, and its
    /// FormatException ends the call and is printed by Main.
    /// </summary>
    private static int N(int i) { return i < args.Length && args[i].Length > 0 ? int.Parse(args[i]) : 0; }

    private static void Main()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Blank lines are skipped without touching args or Outputs.
            if (line.Trim().Length > 0)
            {
                try
                {
                    Console.WriteLine(Run(line));
                }
                catch (Exception ex)
                {
                    // Any exception, from parsing an argument or from the called function, becomes
                    // one line of the form "Function -> TypeName: message", and the loop goes on
                    // with the next line.
                    Console.WriteLine(args[0] + " -> " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }

    /// <summary>Makes one call as the host does and returns the line it prints.</summary>
    public static string Run(string line)
    {
        // Split always yields at least one field, so args[0] exists from here on. No field can
        // contain '|' itself, which is why headers arrive as separate fields and are joined again
        // by Rest.
        args = line.Split('|');
        // Clearing first keeps buffers from the previous line out of this line's result.
        Outputs.Clear();
        // Most calls get both buffers, each with BufferSize as its capacity. SendMail and SendSMS
        // take only err, and the image and HTTP calls take neither.
        sbyte* err = Out("errorMessage");
        sbyte* code = Out("errorCode");
        // Only GetNextFile writes through these addresses; for every other call they stay 0 and
        // are never printed.
        int isFolder = 0, date = 0, time = 0, high = 0;
        uint low = 0;
        long r = 0;
        string numbers = "";
        switch (args[0])
        {
            case "GetAWSRegion": r = Module1.GetAWSRegion(Out("displayName"), BufferSize, Out("systemName"), BufferSize, err, BufferSize); break;
            // The chained assignment prints the new handle and also keeps it for later lines. A
            // result of 0 means the connect failed, and later S3 calls then pass 0.
            case "ConnectToS3": r = handle = Module1.ConnectToS3(S(1), L(1), S(2), L(2), err, BufferSize, code, BufferSize); break;
            case "DisconnectFromS3": Module1.DisconnectFromS3(handle); handle = 0; break;
            case "GetContainer": r = Module1.GetContainer(handle, Out("container"), BufferSize, Out("regionDisplayName"), BufferSize, Out("regionSystemName"), BufferSize, err, BufferSize, code, BufferSize); break;
            case "CreateContainer": r = Module1.CreateContainer(handle, S(1), L(1), S(2), L(2), err, BufferSize, code, BufferSize); break;
            case "DeleteContainer": r = Module1.DeleteContainer(handle, S(1), L(1), err, BufferSize, code, BufferSize); break;
            case "CreateFolder": r = Module1.CreateFolder(handle, S(1), L(1), S(2), L(2), err, BufferSize, code, BufferSize); break;
            case "DeleteFolder": r = Module1.DeleteFolder(handle, S(1), L(1), S(2), L(2), err, BufferSize, code, BufferSize); break;
            case "GetNextFile":
                r = Module1.GetNextFile(handle, S(1), L(1), S(2), L(2), Out("file"), BufferSize, &isFolder, &date, &time, &low, &high, err, BufferSize, code, BufferSize);
                // Only this case fills numbers, which is printed right after the result, for
                // example " isFolder=0 ... loSize=18 highSize=0".
                numbers = " isFolder=" + isFolder + " modifiedDate=" + date + " modifiedTime=" + time + " loSize=" + low + " highSize=" + high;
                break;
            case "UploadFile": r = Module1.UploadFile(handle, S(1), L(1), S(2), L(2), S(3), L(3), N(4), N(5), Transfer, err, BufferSize, code, BufferSize); break;
            case "DownloadFile": r = Module1.DownloadFile(handle, S(1), L(1), S(2), L(2), S(3), L(3), N(4), Transfer, err, BufferSize, code, BufferSize); break;
            case "DeleteFile": r = Module1.DeleteFile(handle, S(1), L(1), S(2), L(2), err, BufferSize, code, BufferSize); break;
            case "FileExists": r = Module1.FileExists(handle, S(1), L(1), S(2), L(2), err, BufferSize, code, BufferSize); break;
            case "CancelTransfer": r = Module1.CancelTransfer(handle, err, BufferSize, code, BufferSize); break;
            // These two calls give r no value, so their line always shows 0 and the outcome is
            // read from url and the error outputs.
            case "GetTemporaryURL": Module1.GetTemporaryURL(handle, S(1), L(1), S(2), L(2), N(3), N(4), N(5), Out("url"), BufferSize, err, BufferSize, code, BufferSize); break;
            case "GetPermanentURL": Module1.GetPermanentURL(handle, S(1), L(1), S(2), L(2), Out("url"), BufferSize, err, BufferSize, code, BufferSize); break;
            case "AllowPublicAccess": r = Module1.AllowPublicAccess(handle, S(1), L(1), S(2), L(2), N(3), err, BufferSize, code, BufferSize); break;
            case "HasPublicAccess": r = Module1.HasPublicAccess(handle, S(1), L(1), S(2), L(2), err, BufferSize, code, BufferSize); break;
            case "GetNextMetaData": r = Module1.GetNextMetaData(handle, S(1), L(1), S(2), L(2), Out("key"), BufferSize, Out("value"), BufferSize, err, BufferSize, code, BufferSize); break;
            case "GetMetaData": r = Module1.GetMetaData(handle, S(1), L(1), S(2), L(2), S(3), L(3), Out("value"), BufferSize, err, BufferSize, code, BufferSize); break;
            case "SetAllMetaData": r = Module1.SetAllMetaData(handle, S(1), L(1), S(2), L(2), S(3), L(3), err, BufferSize, code, BufferSize); break;
            case "SetMetaData": r = Module1.SetMetaData(handle, S(1), L(1), S(2), L(2), S(3), L(3), S(4), L(4), err, BufferSize, code, BufferSize); break;
            case "RemoveMetaData": r = Module1.RemoveMetaData(handle, S(1), L(1), S(2), L(2), S(3), L(3), err, BufferSize, code, BufferSize); break;
            case "SendMail":
                // The inputs are three strings, five numbers from N(4) to N(8), then eleven
                // strings, followed only by an error message buffer.
                r = Module1.SendMail(S(1), L(1), S(2), L(2), S(3), L(3), N(4), N(5), N(6), N(7), N(8), S(9), L(9), S(10), L(10), S(11), L(11), S(12), L(12), S(13), L(13),
                    S(14), L(14), S(15), L(15), S(16), L(16), S(17), L(17), S(18), L(18), S(19), L(19), err, BufferSize);
                break;
            case "SendSMS": r = Module1.SendSMS(S(1), L(1), S(2), L(2), S(3), L(3), N(4), N(5), N(6), N(7), S(8), L(8), S(9), L(9), S(10), L(10), S(11), L(11), S(12), L(12), err, BufferSize); break;
            // These calls take no lengths. Every field from the eighth on is joined back into the
            // header list, and BufferSize is the capacity of responseOut.
            case "MakeHttpWebRequestExtPW": r = Module1.MakeHttpWebRequestExtPW(S(1), N(2), S(3), S(4), S(5), S(6), S(7), Rest(8, 0), BufferSize, Out("responseOut")); break;
            // The last field is the target file, so Rest leaves it out. For
            // "MakeHttpWebRequestToFileExtPW|url|0||report||u|p||file", args has 10 fields,
            // Rest(8, 1) joins only args[8] (no headers) and S(9) is the file.
            case "MakeHttpWebRequestToFileExtPW": r = Module1.MakeHttpWebRequestToFileExtPW(S(1), N(2), S(3), S(4), S(5), S(6), S(7), Rest(8, 1), BufferSize, Out("errorOutStr"), S(args.Length - 1)); break;
            case "HttpUploadFilePW": r = Module1.HttpUploadFilePW(S(1), S(2), S(3), S(4), S(5), S(6), S(7), Rest(8, 0), BufferSize, Out("responseOut")); break;
            case "ImageToPNG1": r = Module1.ImageToPNG1(S(1), L(1)); break;
            case "ImageToPNG2": r = Module1.ImageToPNG2(S(1), L(1), S(2), L(2)); break;
            case "ImageToPNG3": r = Module1.ImageToPNG3(S(1), L(1), S(2), L(2), N(3)); break;
            case "SaveThumbnail": r = Module1.SaveThumbnail(S(1), L(1), S(2), L(2), N(3)); break;
            case "SaveThumbnailPix": r = Module1.SaveThumbnailPix(S(1), L(1), S(2), L(2), N(3)); break;
            case "RotateFlip": r = Module1.RotateFlip(S(1), L(1), S(2), L(2), N(3)); break;
            // The only case that calls no Module1 function. It converts the image in the first
            // field to 24-bit RGB and saves it as PNG under the second field, and the usings
            // dispose both bitmaps. A missing field throws, and Main reports it.
            case "EncoderHelper":
                using (Bitmap input = new Bitmap(args[1]))
                using (Bitmap output = EncoderHelper.ChangePixelFormat(input, PixelFormat.Format24bppRgb))
                {
                    output.Save(args[2], EncoderHelper.PNGCodec, EncoderHelper.InterlacedEncoder);
                }
                break;
            // An unknown name returns before any outputs are read.
            default: return args[0] + " -> unknown function";
        }
        string result = args[0] + " -> " + r + numbers;
        foreach (var output in Outputs)
        {
            string text = Read((sbyte*)output.Value);
            // Empty buffers are left off, so a call that fills nothing prints only "Function ->
            // result".
            if (text.Length > 0)
            {
                result += " " + output.Key + "=" + text;
            }
        }
        return result;
    }
}
