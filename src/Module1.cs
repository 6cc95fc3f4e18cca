/*
 * Exposes storage, mail, HTTP and image operations to a native host. Strings arrive as
 * pointer-and-length pairs, results go back through fixed-length output buffers, and outcomes are
 * reported as integer status codes. ConnectToS3 allocates an unmanaged Holder block whose
 * GC-handle slots keep the storage object, two lazily started iterators and a transfer callback
 * reachable until DisconnectFromS3 frees them. Each storage export has an underscore-prefixed
 * worker that converts arguments and calls the storage object, plus a wrapper that catches every
 * exception, writes its text and service error code into the caller's buffers, and turns it into a
 * status. Mail, SMS and HTTP exports funnel into _SendMail, _HttpUploadFile or
 * _MakeHttpWebRequest, and the image exports open the input file with shared access and save a new
 * file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Windows.Forms;

internal partial class Module1
{
    /// <summary>
    /// Allocates raw native memory from the C runtime. _ConnectToS3 uses it for the Holder block,
    /// and a block obtained here must be released only through delete below.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* @new(uint size);

    [DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void delete(void* ptr);

    /// <summary>
    /// Size-limited copy of a null-terminated ANSI string. The HTTP exports use it to move an
    /// unmanaged copy of the response or error text into the host buffer.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int strcpy_s(sbyte* destination, uint destinationSize, sbyte* source);

    /// <summary>
    /// Returns 1 with the next region's names copied into the two buffers, or 0 when the
    /// enumeration is finished or the call failed. The host can tell a failure from the end only by
    /// the error buffer, which receives the exception chain text; no error code is produced here.
    /// </summary>
    internal unsafe static int GetAWSRegion(sbyte* displayName, int displayNameLen, sbyte* systemName, int systemNameLen, sbyte* errorMessage, int errMessageLen)
    {
        int result;
        string message;
        try
        {
            result = _GetAWSRegion(displayName, displayNameLen, systemName, systemNameLen);
        }
        catch (Exception ex)
        {
            // Both branches return 0; the check only avoids writing when the host passed no error
            // buffer or a zero length.
            if (errorMessage != null && errMessageLen != 0)
            {
                message = GetErrorMessage(ex);
                CopyString(errorMessage, errMessageLen, message);
                return 0;
            }
            return 0;
        }
        return result;
    }

    /// <summary>
    /// Advances the shared RegionEnumerator.Self by one region per call, so the host keeps calling
    /// until it gets 0. Both names are space-padded into their buffers by CopyString.
    /// </summary>
    internal unsafe static int _GetAWSRegion(sbyte* displayName, int displayNameLen, sbyte* systemName, int systemNameLen)
    {
        string regionDisplayName = null;
        string regionSystemName = null;
        if (QualaBex.RegionEnumerator.Self.NextRegion(out regionDisplayName, out regionSystemName))
        {
            Module1.CopyString(displayName, displayNameLen, regionDisplayName);
            Module1.CopyString(systemName, systemNameLen, regionSystemName);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Single point that chooses the concrete storage type. _ConnectToS3 treats a null result as a
    /// failed connection and returns 0.
    /// </summary>
    internal static QualaBex.IAwsStorage CreateStorage(string key, string secretKey)
    {
        return new QualaBex.S3(key, secretKey);
    }

    /// <summary>
    /// Has the shape of the error callback registered in SetTransferCallback. exSender is the
    /// Holder passed there as context, so a transfer error is written into whichever error buffers
    /// the latest upload or download registered; if none have been registered yet, the null buffers
    /// mean nothing is written.
    /// </summary>
    internal unsafe static void StoreTransferException(void* exSender, Exception ex)
    {
        Holder* holder = (Holder*)exSender;
        Module1.StoreExceptionDetails(ex, holder->errorMessage, holder->errMessageLen, holder->errorCode, holder->errorCodeLen);
    }

    /// <summary>
    /// Reads the storage object back out of the Holder's storage handle slot.
    /// </summary>
    internal unsafe static QualaBex.IAwsStorage HolderStorage(Holder* holder)
    {
        return Module1.GetStorage(&holder->storage);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool HasFileIterator(Holder* holder)
    {
        // True between StartFileIterator and EndFileIterator; _GetNextFile uses this to decide
        // whether its container and folder arguments should start a new listing.
        return Module1.GetFileIteratorRoot(&holder->fileIterator) != null;
    }

    /// <summary>
    /// Converts the padded container and folder names and parks the iterator returned by the
    /// storage in the Holder's file-iterator slot, where it stays until EndFileIterator clears it.
    /// </summary>
    internal unsafe static void StartFileIterator(Holder* holder, sbyte* container, int containerLen, sbyte* parentFolder, int parentFolderLen)
    {
        string parentFolderString;
        string containerString = Module1.MakeString(container, containerLen);
        parentFolderString = Module1.MakeString(parentFolder, parentFolderLen);
        Module1.SetFileIteratorRoot(&holder->fileIterator, Module1.GetStorageTarget(&holder->storage).StartFolderIterator(containerString, parentFolderString));
    }

    internal unsafe static QualaBex.IAwsFileIterator HolderFileIterator(Holder* holder)
    {
        return Module1.GetFileIteratorRoot(&holder->fileIterator);
    }

    /// <summary>
    /// Disposes the current file iterator and clears the slot, so the next _GetNextFile call starts
    /// a fresh listing. A slot with no iterator is skipped by the null check, which lets
    /// DestructHolder call this unconditionally.
    /// </summary>
    internal unsafe static void EndFileIterator(Holder* holder)
    {
        FileIteratorRoot* root = &holder->fileIterator;
        IDisposable disposable = (IDisposable)Module1.GetFileIteratorRoot(root);
        if (disposable != null)
        {
            disposable.Dispose();
        }
        Module1.SetFileIteratorRoot(root, null);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool HasMetaDataIterator(Holder* holder)
    {
        // Same role as HasFileIterator, for metadata listings.
        return Module1.GetMetaDataIteratorRoot(&holder->metaDataIterator) != null;
    }

    /// <summary>
    /// Starts a metadata listing for one file and keeps the iterator in the Holder's metadata slot
    /// until EndMetaDataIterator.
    /// </summary>
    internal unsafe static void StartMetaDataIterator(Holder* holder, sbyte* container, int containerLen, sbyte* file, int fileLen)
    {
        string fileString;
        string containerString = Module1.MakeString(container, containerLen);
        fileString = Module1.MakeString(file, fileLen);
        Module1.SetMetaDataIteratorRoot(&holder->metaDataIterator, Module1.GetStorageTarget(&holder->storage).StartMetaDataIterator(containerString, fileString));
    }

    internal unsafe static QualaBex.IAwsMetaDataIterator HolderMetaDataIterator(Holder* holder)
    {
        return Module1.GetMetaDataIteratorRoot(&holder->metaDataIterator);
    }

    /// <summary>
    /// Disposes and clears the metadata iterator. It tolerates an empty slot, because
    /// DestructHolder always calls it.
    /// </summary>
    internal unsafe static void EndMetaDataIterator(Holder* holder)
    {
        MetaDataIteratorRoot* root = &holder->metaDataIterator;
        IDisposable disposable = (IDisposable)Module1.GetMetaDataIteratorRoot(root);
        if (disposable != null)
        {
            disposable.Dispose();
        }
        Module1.SetMetaDataIteratorRoot(root, null);
    }

    /// <summary>
    /// The host's error buffers are recorded in the Holder before the callback is registered, so
    /// that StoreTransferException, called later with holder as context, writes into this
    /// transfer's buffers. Those buffers must stay valid for as long as the transfer can still
    /// report an error. For an asynchronous transfer that is longer than this call.
    /// </summary>
    internal unsafe static void SetTransferCallback(Holder* holder, IAWSTransfer* callback, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        holder->errorMessage = errorMessage;
        holder->errMessageLen = errMessageLen;
        holder->errorCode = errorCode;
        holder->errorCodeLen = errorCodeLen;
        // Gives the storage callback object the host's IAWSTransfer pointer, the address of
        // StoreTransferException and the Holder as context.
        Module1.GetCallbackTarget(&holder->callback).SetTransferCallback(callback, &StoreTransferException, holder);
    }

    internal unsafe static nint _ConnectToS3(sbyte* key, int keyLen, sbyte* secretKey, int secretKeyLen)
    {
        Holder* holder;
        nint result;
        bool constructed;
        string keyString = Module1.MakeString(key, keyLen);
        string secretKeyString = Module1.MakeString(secretKey, secretKeyLen);
        QualaBex.IAwsStorage awsStorage = Module1.CreateStorage(keyString, secretKeyString);
        if (awsStorage != null)
        {
            // Raw allocation with no initialisation: the handle slots hold garbage until
            // ConstructHolder runs, so nothing may read them before that call.
            holder = (Holder*)Module1.@new((uint)sizeof(Holder));
            constructed = false;
            try
            {
                // A null block yields 0 without an exception. constructed is also set on this
                // path, so the catch below would not try to delete a null pointer.
                if (holder != null)
                {
                    result = (nint)Module1.ConstructHolder(holder, awsStorage);
                    constructed = true;
                }
                else
                {
                    result = 0;
                    constructed = true;
                }
            }
            catch
            {
                // Only a block whose construction threw is freed here, and the exception is
                // rethrown for ConnectToS3 to report.
                if (!constructed)
                {
                    Module1.delete((void*)holder);
                }
                throw;
            }
            return result;
        }
        return 0;
    }

    /// <summary>
    /// Returns 1 and fills the three buffers with the next container, or 0 once the listing is
    /// exhausted. The cursor lives in the storage object, so successive calls with the same netPtr
    /// walk one list.
    /// </summary>
    internal unsafe static int _GetContainer(nint netPtr, sbyte* container, int containerLen, sbyte* regionDisplayName, int regionDisplayNameLen, sbyte* regionSystemName, int regionSystemNameLen)
    {
        string regionSystemNameString = null;
        string containerString = null;
        string regionDisplayNameString = null;
        // Casting netPtr to StorageRoot* reads the same slot that other methods reach as
        // &holder->storage. Every netPtr-based call in this class therefore needs storage to stay
        // the first field of Holder.
        if (Module1.GetStorage((StorageRoot*)netPtr).NextContainer(out containerString, out regionDisplayNameString, out regionSystemNameString))
        {
            Module1.CopyString(container, containerLen, containerString);
            Module1.CopyString(regionDisplayName, regionDisplayNameLen, regionDisplayNameString);
            Module1.CopyString(regionSystemName, regionSystemNameLen, regionSystemNameString);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Like the workers that follow, it converts each padded argument with MakeString and returns
    /// the storage object's status unchanged; exceptions pass to the matching wrapper, which maps
    /// them.
    /// </summary>
    internal unsafe static int _CreateContainer(nint netPtr, sbyte* container, int containerLen, sbyte* region, int regionLen)
    {
        string regionString;
        string containerString = Module1.MakeString(container, containerLen);
        regionString = Module1.MakeString(region, regionLen);
        return Module1.GetStorage((StorageRoot*)netPtr).CreateContainer(containerString, regionString);
    }

    internal unsafe static int _DeleteContainer(nint netPtr, sbyte* container, int containerLen)
    {
        string containerString = Module1.MakeString(container, containerLen);
        return Module1.GetStorage((StorageRoot*)netPtr).DeleteContainer(containerString);
    }

    internal unsafe static int _CreateFolder(nint netPtr, sbyte* container, int containerLen, sbyte* folder, int folderLen)
    {
        string folderString;
        string containerString = Module1.MakeString(container, containerLen);
        folderString = Module1.MakeString(folder, folderLen);
        return Module1.GetStorage((StorageRoot*)netPtr).CreateFolder(containerString, folderString);
    }

    internal unsafe static int _DeleteFolder(nint netPtr, sbyte* container, int containerLen, sbyte* folder, int folderLen)
    {
        string folderString;
        string containerString = Module1.MakeString(container, containerLen);
        folderString = Module1.MakeString(folder, folderLen);
        return Module1.GetStorage((StorageRoot*)netPtr).DeleteFolder(containerString, folderString);
    }

    internal unsafe static int _DeleteFile(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen)
    {
        string fileNameString;
        string containerString = Module1.MakeString(container, containerLen);
        fileNameString = Module1.MakeString(fileName, fileNameLen);
        return Module1.GetStorage((StorageRoot*)netPtr).DeleteFile(containerString, fileNameString);
    }

    internal unsafe static int _FileExists(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen)
    {
        string fileNameString;
        string containerString = Module1.MakeString(container, containerLen);
        fileNameString = Module1.MakeString(fileName, fileNameLen);
        return Module1.GetStorage((StorageRoot*)netPtr).FileExists(containerString, fileNameString);
    }

    /// <summary>
    /// No arguments to convert; the storage object decides what is cancelled and what status to
    /// return.
    /// </summary>
    internal unsafe static int _CancelTransfer(nint netPtr)
    {
        return Module1.GetStorage((StorageRoot*)netPtr).CancelTransfer();
    }

    /// <summary>
    /// The URL is written into ret, space-padded to retLen. If GetTemporaryURL throws, nothing is
    /// written, because the copy runs only after it returns.
    /// </summary>
    internal unsafe static void _GetTemporaryURL(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, int days, int hours, int minutes, sbyte* ret, int retLen)
    {
        string url;
        string fileNameString;
        string containerString = Module1.MakeString(container, containerLen);
        fileNameString = Module1.MakeString(fileName, fileNameLen);
        url = Module1.GetStorage((StorageRoot*)netPtr).GetTemporaryURL(containerString, fileNameString, days, hours, minutes);
        Module1.CopyString(ret, retLen, url);
    }

    /// <summary>
    /// Same flow as _GetTemporaryURL; ret is written only when GetPermanentURL returns.
    /// </summary>
    internal unsafe static void _GetPermanentURL(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* ret, int retLen)
    {
        string url;
        string fileNameString;
        string containerString = Module1.MakeString(container, containerLen);
        fileNameString = Module1.MakeString(fileName, fileNameLen);
        url = Module1.GetStorage((StorageRoot*)netPtr).GetPermanentURL(containerString, fileNameString);
        Module1.CopyString(ret, retLen, url);
    }

    /// <summary>
    /// setPublic is a C-style flag: any non-zero value requests public access, and 0 requests the
    /// opposite.
    /// </summary>
    internal unsafe static int _AllowPublicAccess(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, int setPublic)
    {
        string fileNameString;
        string containerString = Module1.MakeString(container, containerLen);
        fileNameString = Module1.MakeString(fileName, fileNameLen);
        return Module1.GetStorage((StorageRoot*)netPtr).AllowPublicAccess(containerString, fileNameString, setPublic != 0);
    }

    /// <summary>
    /// Turns the storage object's boolean answer into 1 or 0 for the host.
    /// </summary>
    internal unsafe static int _HasPublicAccess(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen)
    {
        string fileNameString;
        string containerString = Module1.MakeString(container, containerLen);
        fileNameString = Module1.MakeString(fileName, fileNameLen);
        return Module1.GetStorage((StorageRoot*)netPtr).HasPublicAccess(containerString, fileNameString) ? 1 : 0;
    }

    /// <summary>
    /// Returns the storage status. The value is copied into ret only when that status is 0, so
    /// after any other status ret keeps whatever it held before.
    /// </summary>
    internal unsafe static int _GetMetaData(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* key, int keyLen, sbyte* ret, int retLen)
    {
        int result;
        string value = null;
        string containerString = Module1.MakeString(container, containerLen);
        string fileNameString = Module1.MakeString(fileName, fileNameLen);
        string keyString = Module1.MakeString(key, keyLen);
        result = Module1.GetStorage((StorageRoot*)netPtr).GetMetaData(containerString, fileNameString, keyString, out value);
        if (result == 0)
        {
            Module1.CopyString(ret, retLen, value);
        }
        return result;
    }

    /// <summary>
    /// Several entries travel in one string, separated by the character with code 2. Empty pieces
    /// are dropped: pieces A, B, empty, C give the array A, B, C, and a string made only of
    /// separators gives an empty array. The storage object decides how each entry is interpreted.
    /// </summary>
    internal unsafe static int _SetAllMetaData(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* metaData, int metaDataLen)
    {
        char[] separators;
        string[] metaDataArray;
        string containerString = Module1.MakeString(container, containerLen);
        string fileNameString = Module1.MakeString(fileName, fileNameLen);
        string metaDataString = Module1.MakeString(metaData, metaDataLen);
        separators = new char[1];
        separators[0] = Convert.ToChar(2);
        metaDataArray = metaDataString.Split(separators, StringSplitOptions.RemoveEmptyEntries);
        return Module1.GetStorage((StorageRoot*)netPtr).SetAllMetaData(containerString, fileNameString, metaDataArray);
    }

    /// <summary>
    /// Key and value both lose trailing whitespace in MakeString, so a value meant to end in spaces
    /// arrives without them.
    /// </summary>
    internal unsafe static int _SetMetaData(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* key, int keyLen, sbyte* value, int valueLen)
    {
        string valueString;
        string fileNameString;
        string containerString = Module1.MakeString(container, containerLen);
        fileNameString = Module1.MakeString(fileName, fileNameLen);
        string keyString = Module1.MakeString(key, keyLen);
        valueString = Module1.MakeString(value, valueLen);
        return Module1.GetStorage((StorageRoot*)netPtr).SetMetaData(containerString, fileNameString, keyString, valueString);
    }

    internal unsafe static int _RemoveMetaData(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* key, int keyLen)
    {
        string keyString;
        string containerString = Module1.MakeString(container, containerLen);
        string fileNameString = Module1.MakeString(fileName, fileNameLen);
        keyString = Module1.MakeString(key, keyLen);
        return Module1.GetStorage((StorageRoot*)netPtr).RemoveMetaData(containerString, fileNameString, keyString);
    }

    /// <summary>
    /// Returns 1 per entry and 0 when the listing ends. Only the call that starts a listing uses
    /// container and parentFolder; later calls ignore them until the iterator runs dry and is
    /// ended. The host must therefore drain one listing before asking for another folder.
    /// </summary>
    internal unsafe static int _GetNextFile(nint netPtr, sbyte* container, int containerLen, sbyte* parentFolder, int parentFolderLen, sbyte* file, int fileLen, int* isFolder, int* modifiedDate, int* modifiedTime, uint* loSize, int* highSize)
    {
        Holder* holder = (Holder*)netPtr;
        if (!Module1.HasFileIterator(holder))
        {
            Module1.StartFileIterator(holder, container, containerLen, parentFolder, parentFolderLen);
        }
        QualaBex.FileInfo fileInfo = Module1.HolderFileIterator(holder).NextFile();
        // End of the listing: dispose and clear the iterator, so the next call starts over from
        // the arguments it is given.
        if (fileInfo == null)
        {
            Module1.EndFileIterator(holder);
            return 0;
        }
        // After the name, the folder flag and zeroed date and time are written. The 64-bit size is
        // then split: loSize gets the low 32 bits and highSize the rest, so 5,000,000,000 bytes
        // gives loSize 705032704 and highSize 1.
        Module1.CopyString(file, fileLen, fileInfo.name);
        *isFolder = fileInfo.isFolder ? 1 : 0;
        *modifiedDate = 0;
        *modifiedTime = 0;
        // Without a timestamp, date and time stay 0.
        if (fileInfo.lastModified.HasValue)
        {
            // The date is packed as decimal digits, year*10000 + month*100 + day, and the time
            // likewise, so 13:05:09 becomes 130509.
            DateTime lastModified = fileInfo.lastModified.Value;
            *modifiedDate = lastModified.Year * 10000 + lastModified.Month * 100 + lastModified.Day;
            *modifiedTime = lastModified.Hour * 10000 + lastModified.Minute * 100 + lastModified.Second;
        }
        *loSize = (uint)fileInfo.size;
        *highSize = (int)(fileInfo.size >> 32);
        return 1;
    }

    /// <summary>
    /// SetTransferCallback runs first, before any argument is converted, so errors the transfer
    /// raises, including ones arriving after an asynchronous start returns, land in this call's
    /// buffers. asynchronous and encrypted are treated as true when non-zero.
    /// </summary>
    internal unsafe static int _UploadFile(nint netPtr, sbyte* sourceFile, int sourceFileLen, sbyte* container, int containerLen, sbyte* destinationFile, int destinationFileLen, int asynchronous, int encrypted, IAWSTransfer* callback, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        Module1.SetTransferCallback((Holder*)netPtr, callback, errorMessage, errMessageLen, errorCode, errorCodeLen);
        string sourceFileString = Module1.MakeString(sourceFile, sourceFileLen);
        string containerString = Module1.MakeString(container, containerLen);
        string destinationFileString = Module1.MakeString(destinationFile, destinationFileLen);
        return Module1.GetStorage((StorageRoot*)netPtr).UploadFile(sourceFileString, containerString, destinationFileString, asynchronous != 0, encrypted != 0);
    }

    /// <summary>
    /// The storage DownloadFile takes sourceFile before container, unlike this method's parameter
    /// order, so the two must not be swapped when editing the call.
    /// </summary>
    internal unsafe static int _DownloadFile(nint netPtr, sbyte* container, int containerLen, sbyte* sourceFile, int sourceFileLen, sbyte* destinationFile, int destinationFileLen, int asynchronous, IAWSTransfer* callback, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        Module1.SetTransferCallback((Holder*)netPtr, callback, errorMessage, errMessageLen, errorCode, errorCodeLen);
        string containerString = Module1.MakeString(container, containerLen);
        string sourceFileString = Module1.MakeString(sourceFile, sourceFileLen);
        string destinationFileString = Module1.MakeString(destinationFile, destinationFileLen);
        return Module1.GetStorage((StorageRoot*)netPtr).DownloadFile(sourceFileString, containerString, destinationFileString, asynchronous != 0);
    }

    /// <summary>
    /// Same lazy pattern as _GetNextFile: container and fileName matter only for the call that
    /// starts the listing.
    /// </summary>
    internal unsafe static int _GetNextMetaData(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* key, int keyLen, sbyte* value, int valueLen)
    {
        Holder* holder = (Holder*)netPtr;
        if (!Module1.HasMetaDataIterator(holder))
        {
            Module1.StartMetaDataIterator(holder, container, containerLen, fileName, fileNameLen);
        }
        // NextMetaData hands back a boxed KeyValuePair of two strings, or null to mark the end of
        // the listing.
        ValueType metaData = Module1.HolderMetaDataIterator(holder).NextMetaData();
        if (metaData == null)
        {
            Module1.EndMetaDataIterator(holder);
            return 0;
        }
        System.Collections.Generic.KeyValuePair<string, string> pair = (System.Collections.Generic.KeyValuePair<string, string>)metaData;
        Module1.CopyString(key, keyLen, pair.Key);
        Module1.CopyString(value, valueLen, pair.Value);
        return 1;
    }

    /// <summary>
    /// Writes the message chain of ex and, for an AmazonServiceException, its ErrorCode. Any other
    /// exception fills the code buffer with spaces, which the host reads as no code.
    /// </summary>
    internal unsafe static void StoreExceptionDetails(Exception ex, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        Module1.CopyString(errorMessage, errMessageLen, Module1.GetErrorMessage(ex));
        Amazon.Runtime.AmazonServiceException serviceException = ex as Amazon.Runtime.AmazonServiceException;
        Module1.CopyString(errorCode, errorCodeLen, (serviceException != null) ? serviceException.ErrorCode : "");
    }

    /// <summary>
    /// Combines the steps the wrappers below spell out one by one: details are stored first,
    /// service errors are translated by the storage object's MapError for op, and any other
    /// exception becomes 90.
    /// </summary>
    internal unsafe static int ProcessException(Exception ex, nint netPtr, QualaBex.StorageOp op, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
        if (ex is Amazon.Runtime.AmazonServiceException)
        {
            Amazon.Runtime.AmazonServiceException serviceException = (Amazon.Runtime.AmazonServiceException)ex;
            result = Module1.GetStorage((StorageRoot*)netPtr).MapError(op, serviceException.ErrorCode);
        }
        else
        {
            result = 90;
        }
        return result;
    }

    /// <summary>
    /// Returns the handle from _ConnectToS3 or 0. An exception fills the error buffers and also
    /// returns 0, the same value as a null storage or a failed allocation, so only a written error
    /// buffer tells these cases apart.
    /// </summary>
    internal unsafe static nint ConnectToS3(sbyte* key, int keyLen, sbyte* secretKey, int secretKeyLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        nint result;
        try
        {
            result = Module1._ConnectToS3(key, keyLen, secretKey, secretKeyLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            return 0;
        }
        return result;
    }

    /// <summary>
    /// Accepts 0 as a no-op. After this call the handle must not be used again, because the block
    /// has been returned to the C runtime.
    /// </summary>
    internal unsafe static void DisconnectFromS3(nint ptr)
    {
        if (ptr != 0)
        {
            Module1.DestructHolder((Holder*)ptr);
            Module1.delete((void*)ptr);
        }
    }

    /// <summary>
    /// Every handle slot is allocated empty before any gets a target. The error-buffer fields start
    /// null and 0, so StoreTransferException writes nothing until an upload or download registers
    /// buffers.
    /// </summary>
    internal unsafe static Holder* ConstructHolder(Holder* holder, QualaBex.IAwsStorage storage)
    {
        Module1.InitStorageRoot(&holder->storage);
        Module1.InitFileIteratorRoot(&holder->fileIterator);
        Module1.InitMetaDataIteratorRoot(&holder->metaDataIterator);
        Module1.InitCallbackRoot(&holder->callback);
        Module1.SetStorageRoot(&holder->storage, storage);
        // The callback object is built around the same storage instance that the storage slot
        // holds.
        Module1.SetCallbackRoot(&holder->callback, new QualaBex.HolderCallback(storage));
        holder->errorMessage = null;
        holder->errMessageLen = 0;
        holder->errorCode = null;
        holder->errorCodeLen = 0;
        return holder;
    }

    /// <summary>
    /// Iterators are ended first. The callback is disposed while the storage it was built with
    /// still exists, and the storage is disposed next. Finally the handles are freed in reverse
    /// allocation order, leaving each slot at 0 and the block ready for delete.
    /// </summary>
    internal unsafe static void DestructHolder(Holder* holder)
    {
        Module1.EndFileIterator(holder);
        Module1.EndMetaDataIterator(holder);
        Module1.GetCallbackRoot(&holder->callback).Dispose();
        Module1.GetStorage(&holder->storage).Dispose();
        Module1.FreeCallbackRoot(&holder->callback);
        Module1.FreeMetaDataIteratorRoot(&holder->metaDataIterator);
        Module1.FreeFileIteratorRoot(&holder->fileIterator);
        Module1.FreeStorageRoot(&holder->storage);
    }

    /// <summary>
    /// Always destructs; the memory is released too only when bit 0 of flags is set, and with flags
    /// 0 the block stays allocated for the caller. Returns the same pointer in both cases.
    /// </summary>
    internal unsafe static void* DestroyHolder(Holder* holder, uint flags)
    {
        Module1.DestructHolder(holder);
        if ((flags & 1U) != 0U)
        {
            Module1.delete((void*)holder);
        }
        return holder;
    }

    /// <summary>
    /// Returns 0 both at the end of the list and on an exception; in the latter case the error
    /// buffers hold the message and code.
    /// </summary>
    internal unsafe static int GetContainer(nint netPtr, sbyte* container, int containerLen, sbyte* regionDisplayName, int regionDisplayNameLen, sbyte* regionSystemName, int regionSystemNameLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        try
        {
            result = Module1._GetContainer(netPtr, container, containerLen, regionDisplayName, regionDisplayNameLen, regionSystemName, regionSystemNameLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// A successful call returns the storage object's own status. A service error is mapped with
    /// StorageOp.Create, and any other exception becomes 90.
    /// </summary>
    internal unsafe static int CreateContainer(nint netPtr, sbyte* container, int containerLen, sbyte* region, int regionLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._CreateContainer(netPtr, container, containerLen, region, regionLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.Create, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// Service errors are mapped with StorageOp.Delete; anything else becomes 90.
    /// </summary>
    internal unsafe static int DeleteContainer(nint netPtr, sbyte* container, int containerLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._DeleteContainer(netPtr, container, containerLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.Delete, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// Folders use StorageOp.Create, the same operation as containers, when mapping service errors.
    /// </summary>
    internal unsafe static int CreateFolder(nint netPtr, sbyte* container, int containerLen, sbyte* folder, int folderLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._CreateFolder(netPtr, container, containerLen, folder, folderLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.Create, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// Service errors are mapped with StorageOp.Delete; anything else becomes 90.
    /// </summary>
    internal unsafe static int DeleteFolder(nint netPtr, sbyte* container, int containerLen, sbyte* folder, int folderLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._DeleteFolder(netPtr, container, containerLen, folder, folderLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.Delete, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// A failure returns 0 just like the end of a listing. The open iterator is not ended here, so
    /// a following call continues that same listing.
    /// </summary>
    internal unsafe static int GetNextFile(nint netPtr, sbyte* container, int containerLen, sbyte* parentFolder, int parentFolderLen, sbyte* file, int fileLen, int* isFolder, int* modifiedDate, int* modifiedTime, uint* loSize, int* highSize, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        try
        {
            result = Module1._GetNextFile(netPtr, container, containerLen, parentFolder, parentFolderLen, file, fileLen, isFolder, modifiedDate, modifiedTime, loSize, highSize);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// Errors thrown while starting the transfer are reported here and mapped with
    /// StorageOp.Upload. Errors the transfer reports later reach the same buffers through the
    /// Holder callback.
    /// </summary>
    internal unsafe static int UploadFile(nint netPtr, sbyte* sourceFile, int sourceFileLen, sbyte* container, int containerLen, sbyte* destinationFile, int destinationFileLen, int asynchronous, int encrypted, IAWSTransfer* callback, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._UploadFile(netPtr, sourceFile, sourceFileLen, container, containerLen, destinationFile, destinationFileLen, asynchronous, encrypted, callback, errorMessage, errMessageLen, errorCode, errorCodeLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.Upload, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// Same split as UploadFile: immediate errors are mapped with StorageOp.Download, and later
    /// ones arrive through the callback.
    /// </summary>
    internal unsafe static int DownloadFile(nint netPtr, sbyte* container, int containerLen, sbyte* sourceFile, int sourceFileLen, sbyte* destinationFile, int destinationFileLen, int asynchronous, IAWSTransfer* callback, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._DownloadFile(netPtr, container, containerLen, sourceFile, sourceFileLen, destinationFile, destinationFileLen, asynchronous, callback, errorMessage, errMessageLen, errorCode, errorCodeLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.Download, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// Service errors are mapped with StorageOp.Delete.
    /// </summary>
    internal unsafe static int DeleteFile(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._DeleteFile(netPtr, container, containerLen, fileName, fileNameLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.Delete, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// Service errors from the existence check are mapped with StorageOp.Delete.
    /// </summary>
    internal unsafe static int FileExists(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._FileExists(netPtr, container, containerLen, fileName, fileNameLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.Delete, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// Service errors are mapped with StorageOp.Cancel.
    /// </summary>
    internal unsafe static int CancelTransfer(nint netPtr, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._CancelTransfer(netPtr);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.Cancel, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// No status is returned: the host sees a failure only as text in errorMessage and a code in
    /// errorCode, with ret left untouched.
    /// </summary>
    internal unsafe static void GetTemporaryURL(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, int days, int hours, int minutes, sbyte* ret, int retLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        try
        {
            Module1._GetTemporaryURL(netPtr, container, containerLen, fileName, fileNameLen, days, hours, minutes, ret, retLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
        }
    }

    /// <summary>
    /// Same as GetTemporaryURL: errors show only in the error buffers.
    /// </summary>
    internal unsafe static void GetPermanentURL(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* ret, int retLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        try
        {
            Module1._GetPermanentURL(netPtr, container, containerLen, fileName, fileNameLen, ret, retLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
        }
    }

    /// <summary>
    /// Service errors are mapped with StorageOp.PublicAccess.
    /// </summary>
    internal unsafe static int AllowPublicAccess(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, int setPublic, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._AllowPublicAccess(netPtr, container, containerLen, fileName, fileNameLen, setPublic);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.PublicAccess, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// The normal result is 1 or 0, but a mapped error code is returned on the same channel, so the
    /// host must read it together with errorMessage.
    /// </summary>
    internal unsafe static int HasPublicAccess(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._HasPublicAccess(netPtr, container, containerLen, fileName, fileNameLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.PublicAccess, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// As in GetNextFile, an exception returns 0 and leaves the metadata iterator open for the next
    /// call.
    /// </summary>
    internal unsafe static int GetNextMetaData(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* key, int keyLen, sbyte* value, int valueLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        try
        {
            result = Module1._GetNextMetaData(netPtr, container, containerLen, fileName, fileNameLen, key, keyLen, value, valueLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// A non-zero status, mapped with StorageOp.GetMetaData or set to 90, means ret was not
    /// written.
    /// </summary>
    internal unsafe static int GetMetaData(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* key, int keyLen, sbyte* ret, int retLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._GetMetaData(netPtr, container, containerLen, fileName, fileNameLen, key, keyLen, ret, retLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.GetMetaData, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// Service errors are mapped with StorageOp.SetMetaData.
    /// </summary>
    internal unsafe static int SetAllMetaData(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* metaData, int metaDataLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._SetAllMetaData(netPtr, container, containerLen, fileName, fileNameLen, metaData, metaDataLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.SetMetaData, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// Shares StorageOp.SetMetaData with SetAllMetaData for mapping.
    /// </summary>
    internal unsafe static int SetMetaData(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* key, int keyLen, sbyte* value, int valueLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._SetMetaData(netPtr, container, containerLen, fileName, fileNameLen, key, keyLen, value, valueLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.SetMetaData, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    /// <summary>
    /// Service errors are mapped with StorageOp.RemoveMetaData.
    /// </summary>
    internal unsafe static int RemoveMetaData(nint netPtr, sbyte* container, int containerLen, sbyte* fileName, int fileNameLen, sbyte* key, int keyLen, sbyte* errorMessage, int errMessageLen, sbyte* errorCode, int errorCodeLen)
    {
        int result;
        Amazon.Runtime.AmazonServiceException serviceException;
        try
        {
            result = Module1._RemoveMetaData(netPtr, container, containerLen, fileName, fileNameLen, key, keyLen);
        }
        catch (Exception ex)
        {
            Module1.StoreExceptionDetails(ex, errorMessage, errMessageLen, errorCode, errorCodeLen);
            serviceException = ex as Amazon.Runtime.AmazonServiceException;
            if (serviceException != null)
            {
                result = Module1.GetStorage((StorageRoot*)netPtr).MapError(QualaBex.StorageOp.RemoveMetaData, serviceException.ErrorCode);
            }
            else
            {
                result = 90;
            }
        }
        return result;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static StorageRoot* InitStorageRoot(StorageRoot* root)
    {
        // Allocates an empty normal GCHandle and keeps its value in the int handle field.
        // SetStorageRoot later gives it a target, and the handle keeps that object reachable while
        // unmanaged code holds only the Holder.
        IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
        root->handle = (int)ptr.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeStorageRoot(StorageRoot* root)
    {
        // Frees the handle and zeroes the field; Get or Set must not be called on this root
        // afterwards.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        gchandle.Free();
        root->handle = 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static StorageRoot* SetStorageRoot(StorageRoot* root, QualaBex.IAwsStorage value)
    {
        // Replaces the target in place. The handle value does not change, so the Holder remains
        // valid across assignments.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        gchandle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal unsafe static QualaBex.IAwsStorage GetStorage(StorageRoot* root)
    {
        // Yields null while no target has been assigned.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        return (QualaBex.IAwsStorage)gchandle.Target;
    }

    [SecuritySafeCritical]
    internal unsafe static QualaBex.IAwsStorage GetStorageTarget(StorageRoot* root)
    {
        // Performs the same read as GetStorage; the two can be used interchangeably.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        return (QualaBex.IAwsStorage)gchandle.Target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static FileIteratorRoot* InitFileIteratorRoot(FileIteratorRoot* root)
    {
        // Same empty-handle setup as InitStorageRoot, for the file-iterator slot.
        IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
        root->handle = (int)ptr.ToPointer();
        return root;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeFileIteratorRoot(FileIteratorRoot* root)
    {
        // Frees the file-iterator handle and zeroes its field.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        gchandle.Free();
        root->handle = 0;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static FileIteratorRoot* SetFileIteratorRoot(FileIteratorRoot* root, QualaBex.IAwsFileIterator value)
    {
        // Assigning null, as EndFileIterator does, drops the reference and marks the slot as idle
        // for HasFileIterator.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        gchandle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal unsafe static QualaBex.IAwsFileIterator GetFileIteratorRoot(FileIteratorRoot* root)
    {
        // A null result means no file listing is in progress.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        return (QualaBex.IAwsFileIterator)gchandle.Target;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static MetaDataIteratorRoot* InitMetaDataIteratorRoot(MetaDataIteratorRoot* root)
    {
        // Same empty-handle setup, for the metadata-iterator slot.
        IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
        root->handle = (int)ptr.ToPointer();
        return root;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeMetaDataIteratorRoot(MetaDataIteratorRoot* root)
    {
        // Frees the metadata-iterator handle and zeroes its field.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        gchandle.Free();
        root->handle = 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static MetaDataIteratorRoot* SetMetaDataIteratorRoot(MetaDataIteratorRoot* root, QualaBex.IAwsMetaDataIterator value)
    {
        // Null marks the metadata slot as idle for HasMetaDataIterator.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        gchandle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal unsafe static QualaBex.IAwsMetaDataIterator GetMetaDataIteratorRoot(MetaDataIteratorRoot* root)
    {
        // A null result means no metadata listing is in progress.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        return (QualaBex.IAwsMetaDataIterator)gchandle.Target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static CallbackRoot* InitCallbackRoot(CallbackRoot* root)
    {
        // Same empty-handle setup, for the callback slot.
        IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
        root->handle = (int)ptr.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeCallbackRoot(CallbackRoot* root)
    {
        // Frees the callback handle and zeroes its field.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        gchandle.Free();
        root->handle = 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static CallbackRoot* SetCallbackRoot(CallbackRoot* root, QualaBex.HolderCallback value)
    {
        // Set once by ConstructHolder and then read by SetTransferCallback for each transfer.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        gchandle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal unsafe static QualaBex.HolderCallback GetCallbackRoot(CallbackRoot* root)
    {
        // Used by DestructHolder to dispose the callback object.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        return (QualaBex.HolderCallback)gchandle.Target;
    }

    [SecuritySafeCritical]
    internal unsafe static QualaBex.HolderCallback GetCallbackTarget(CallbackRoot* root)
    {
        // Same read as GetCallbackRoot; SetTransferCallback uses this one.
        IntPtr gptr = new IntPtr(root->handle);
        GCHandle gchandle = (GCHandle)gptr;
        return (QualaBex.HolderCallback)gchandle.Target;
    }

    /// <summary>
    /// Without an encoding the text goes straight to MailAddress. With one, the form "name
    /// &lt;address&gt;" is split at '&lt;' so the display name can be encoded: for "X Y &lt;z&gt;"
    /// the bracket index is 4, the address argument is "&lt;z&gt;" and the name is "X Y", with the
    /// character before '&lt;' dropped as the separating space. A '&lt;' at index 0, or none at
    /// all, falls back to plain parsing.
    /// </summary>
    internal static MailAddress ToMailAddress(string address, Encoding encoding)
    {
        int bracket;
        if (encoding == null)
        {
            return new MailAddress(address);
        }
        bracket = address.IndexOf('<');
        if (bracket > 0)
        {
            return new MailAddress(address.Substring(bracket), address.Substring(0, bracket - 1), encoding);
        }
        return new MailAddress(address);
    }

    /// <summary>
    /// Splits on commas, trims each entry and adds it. The first entry that parsing rejects throws
    /// out of this method, and entries after it are not added.
    /// </summary>
    internal static void AddAddresses(MailAddressCollection collection, string address, Encoding encoding)
    {
        int i;
        string[] addresses;
        char[] separators = new char[1];
        separators[0] = ',';
        addresses = address.Split(separators);
        for (i = 0; i < addresses.Length; ++i)
        {
            string oneAddress = addresses[i];
            collection.Add(ToMailAddress(oneAddress.Trim(), encoding));
        }
    }

    /// <summary>
    /// Accepts a server certificate only when no SSL policy errors were reported.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool _RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Returns 0 on success, 2 for a FormatException (reported with the text and field being
    /// parsed), 1 for an SmtpException and 99 for anything else. errMsg gets the same message, and
    /// a dialog appears when showErrorMessage is non-zero. A missing from, to or host value is
    /// rejected before anything is built and ends as 99.
    /// </summary>
    internal static int _SendMail(string SMTPServerHost, string SMTPLoginUserName, string SMTPLoginPassword, int SMTPPort, int SMTPEnableSsl, int SMTPForceCertChek, int showErrorMessage, int receiveRequest, string textMessageEncoding, string fromAddress, string toAddress, string replyToAddress, string subject, string htmlMessage, string embeddedImageFileNames, string textMessage, string attachedFileNames, string ccList, string bccList, out string errMsg)
    {
        int result = 0;
        SmtpClient smtpClient = null;
        NetworkCredential networkCredential = null;
        MailMessage mailMessage = null;
        string fieldName = null;
        string address = null;
        Encoding encoding = null;
        string errorMessage;
        errMsg = null;
        try
        {
            try
            {
                if (string.IsNullOrEmpty(fromAddress))
                {
                    throw new ArgumentNullException("fromAddress");
                }
                if (string.IsNullOrEmpty(toAddress))
                {
                    throw new ArgumentNullException("toAddress");
                }
                if (string.IsNullOrEmpty(SMTPServerHost))
                {
                    throw new ArgumentNullException("SMTPServerHost");
                }
                // Subject, encoding name and HTML are made non-null. textMessage, ccList and
                // bccList may stay null, since they are only tested with IsNullOrEmpty or assigned
                // as they are.
                if (subject == null)
                {
                    subject = "";
                }
                if (textMessageEncoding == null)
                {
                    textMessageEncoding = "";
                }
                if (htmlMessage == null)
                {
                    htmlMessage = "";
                }
                smtpClient = new SmtpClient(SMTPServerHost, SMTPPort);
                networkCredential = new NetworkCredential(SMTPLoginUserName, SMTPLoginPassword);
                mailMessage = new MailMessage();
                // Any encoding name except "DEFAULT", in any letter case, sets both the body
                // encoding and the encoding ToMailAddress uses for display names. Otherwise the
                // body is ASCII and addresses are parsed without an encoding. An unknown name
                // makes GetEncoding throw, ending as 99.
                if (!string.IsNullOrEmpty(textMessageEncoding) && textMessageEncoding.ToUpper() != "DEFAULT")
                {
                    encoding = Encoding.GetEncoding(textMessageEncoding);
                    mailMessage.BodyEncoding = encoding;
                }
                else
                {
                    mailMessage.BodyEncoding = Encoding.ASCII;
                }
                // The plain-text body is set only when there is no HTML; otherwise the HTML branch
                // below sets Body and IsBodyHtml.
                if (string.IsNullOrEmpty(htmlMessage))
                {
                    mailMessage.Subject = subject;
                    mailMessage.Body = textMessage;
                    mailMessage.IsBodyHtml = false;
                }

                // address and fieldName are updated before each parse, so the FormatException
                // handler can name the value and field that failed.
                address = toAddress;
                fieldName = "toAddress";
                Module1.AddAddresses(mailMessage.To, toAddress, encoding);
                address = fromAddress;
                fieldName = "fromAddress";
                mailMessage.From = Module1.ToMailAddress(fromAddress, encoding);
                smtpClient.Credentials = networkCredential;
                // Any positive value turns SSL on; 0 or a negative value leaves it off.
                if (SMTPEnableSsl > 0)
                {
                    smtpClient.EnableSsl = true;
                    SMTPForceCertChek = 0;
                }
                else
                {
                    smtpClient.EnableSsl = false;
                }
                if (!string.IsNullOrEmpty(replyToAddress))
                {
                    address = replyToAddress;
                    fieldName = "replyToAddress";
                    mailMessage.ReplyTo = Module1.ToMailAddress(replyToAddress, encoding);
                }
                mailMessage.Subject = subject;
                // Any positive receiveRequest adds a header asking the recipient's client to send
                // a read notice to the from address.
                if (receiveRequest > 0)
                {
                    mailMessage.Headers.Add("Disposition-Notification-To", fromAddress);
                }
                mailMessage.Priority = MailPriority.Normal;
                if (!string.IsNullOrEmpty(ccList))
                {
                    address = ccList;
                    fieldName = "ccList";
                    Module1.AddAddresses(mailMessage.CC, ccList, encoding);
                }
                if (!string.IsNullOrEmpty(bccList))
                {
                    address = bccList;
                    fieldName = "bccList";
                    Module1.AddAddresses(mailMessage.Bcc, bccList, encoding);
                }
                if (!string.IsNullOrEmpty(htmlMessage))
                {
                    mailMessage.Body = htmlMessage;
                    mailMessage.IsBodyHtml = true;
                    // The HTML becomes an alternate view, and each ';'-separated file becomes a
                    // linked resource with Content-ID "imageId1", "imageId2" and so on in list
                    // order, so the HTML must refer to images by those ids. The MIME type is
                    // "image/" plus the extension without its dot, so "logo.png" gives
                    // "image/png". A name with no extension makes Substring(1) throw, ending as
                    // 99.
                    if (!string.IsNullOrEmpty(embeddedImageFileNames))
                    {
                        string[] imageFileNames;
                        int imageNumber = 0;
                        AlternateView alternateView = AlternateView.CreateAlternateViewFromString(htmlMessage, mailMessage.BodyEncoding, "text/html");
                        char[] separators = new char[1];
                        separators[0] = ';';
                        imageFileNames = embeddedImageFileNames.Split(separators);
                        for (int i = 0; i < imageFileNames.Length; i++)
                        {
                            string imageFileName = imageFileNames[i];
                            LinkedResource resource = new LinkedResource(imageFileName, new System.Net.Mime.ContentType("image/" + Path.GetExtension(imageFileName).Substring(1)));
                            imageNumber++;
                            resource.ContentId = "imageId" + imageNumber;
                            alternateView.LinkedResources.Add(resource);
                        }
                        mailMessage.AlternateViews.Add(alternateView);
                        // Only in this images case is textMessage sent alongside HTML, as a
                        // text/plain alternate view.
                        if (!string.IsNullOrEmpty(textMessage))
                        {
                            AlternateView textView = AlternateView.CreateAlternateViewFromString(textMessage, new System.Net.Mime.ContentType("text/plain"));
                            mailMessage.AlternateViews.Add(textView);
                        }
                    }
                }
                Attachment attachment = null;
                // Attachment paths may be separated by ';' or '|'. Every piece, including an empty
                // one left by a trailing separator, is opened as a file, so a trailing separator
                // makes Attachment throw and the send ends as 99.
                if (!string.IsNullOrEmpty(attachedFileNames))
                {
                    char[] separators = new char[2];
                    separators[0] = ';';
                    separators[1] = '|';
                    string[] fileNames = attachedFileNames.Split(separators);
                    for (int j = 0; j < fileNames.Length; j++)
                    {
                        string path = fileNames[j];
                        attachment = new Attachment(path);
                        mailMessage.Attachments.Add(attachment);
                    }
                }
                // Sends synchronously; any exception from building or sending the message lands in
                // the handlers below.
                smtpClient.Send(mailMessage);
            }
            catch (FormatException)
            {
                // For example, a bad entry in the copy list yields the message with the whole
                // ccList text and the field name "ccList".
                errorMessage = string.Format("{0} is an invalid email address format for {1}.", address, fieldName);
                errMsg = errorMessage;
                Module1.ShowErrorMessage(showErrorMessage, errorMessage, "Send Message - Error in Format");
                result = 2;
            }
            catch (SmtpException ex)
            {
                errorMessage = Module1.GetErrorMessage(ex);
                errMsg = errorMessage;
                Module1.ShowErrorMessage(showErrorMessage, errorMessage, "Send Message - Smtp Error");
                result = 1;
            }
            catch (Exception ex)
            {
                errorMessage = Module1.GetErrorMessage(ex);
                errMsg = errorMessage;
                Module1.ShowErrorMessage(showErrorMessage, errorMessage, "Send Message - Error");
                result = 99;
            }
        }
        finally
        {
            // Disposing the message also releases its attachments and alternate views, which
            // closes the files they opened.
            if (smtpClient != null)
            {
                smtpClient.Dispose();
            }
            if (mailMessage != null)
            {
                mailMessage.Dispose();
            }
            if (networkCredential != null)
            {
                IDisposable disposable = networkCredential as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Converts every pointer and length pair, trims the addresses and host, and delegates to
    /// _SendMail. The error text is written into errMessage, space-padded, only for a non-zero
    /// status, so on success the buffer keeps its prior contents. Exceptions raised before
    /// _SendMail runs show a dialog directly and return 99.
    /// </summary>
    internal unsafe static int SendMail(sbyte* SMTPServerHost, int hostLen, sbyte* SMTPLoginUserName, int userLen, sbyte* SMTPLoginPassword, int pwdLen, int SMTPPort, int SMTPEnableSsl, int SMTPForceCertChek, int showErrorMessage, int receiveRequest, sbyte* textMessageEncoding, int encodingLen, sbyte* fromAddress, int fromLen, sbyte* toAddress, int toLen, sbyte* replyToAddress, int replyLen, sbyte* subject, int subjectLen, sbyte* htmlMessage, int htmlLen, sbyte* embeddedImageFileNames, int imagesLen, sbyte* textMessage, int textLen, sbyte* attachedFileNames, int attachmentsLen, sbyte* ccList, int ccLen, sbyte* bccList, int bccLen, sbyte* errMessage, int errMessageLen)
    {
        int result;
        string toAddressString;
        string serverHostString;
        string fromAddressString;
        string replyToAddressString;
        string message;
        string errMsg = null;
        try
        {
            string bccListString;
            string ccListString;
            string attachedFileNamesString;
            string textMessageString;
            string imageFileNamesString;
            string htmlMessageString;
            string subjectString;
            string passwordString;
            string userNameString;
            string encodingString = Module1.MakeString(textMessageEncoding, encodingLen);
            serverHostString = Module1.MakeString(SMTPServerHost, hostLen);
            userNameString = Module1.MakeString(SMTPLoginUserName, userLen);
            passwordString = Module1.MakeString(SMTPLoginPassword, pwdLen);
            fromAddressString = Module1.MakeString(fromAddress, fromLen);
            toAddressString = Module1.MakeString(toAddress, toLen);
            replyToAddressString = Module1.MakeString(replyToAddress, replyLen);
            subjectString = Module1.MakeString(subject, subjectLen);
            htmlMessageString = Module1.MakeString(htmlMessage, htmlLen);
            imageFileNamesString = Module1.MakeString(embeddedImageFileNames, imagesLen);
            textMessageString = Module1.MakeString(textMessage, textLen);
            attachedFileNamesString = Module1.MakeString(attachedFileNames, attachmentsLen);
            ccListString = Module1.MakeString(ccList, ccLen);
            bccListString = Module1.MakeString(bccList, bccLen);
            errMsg = null;
            // These trims remove leading spaces; MakeString has already cut trailing whitespace
            // from every argument.
            fromAddressString = fromAddressString.Trim();
            toAddressString = toAddressString.Trim();
            replyToAddressString = replyToAddressString.Trim();
            serverHostString = serverHostString.Trim();
            int status = Module1._SendMail(serverHostString, userNameString, passwordString, SMTPPort, SMTPEnableSsl, SMTPForceCertChek, showErrorMessage, receiveRequest, encodingString, fromAddressString, toAddressString, replyToAddressString, subjectString, htmlMessageString, imageFileNamesString, textMessageString, attachedFileNamesString, ccListString, bccListString, out errMsg);
            // ReturnError writes nothing for status 0, and a null errMessage, as passed by the
            // short overload, also writes nothing.
            Module1.ReturnError(status, errMessage, errMessageLen, errMsg);
            result = status;
        }
        catch (Exception ex)
        {
            message = Module1.GetErrorMessage(ex);
            if (showErrorMessage != 0)
            {
                MessageBox.Show(message, "Send Message - Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            Module1.ReturnError(99, errMessage, errMessageLen, message);
            result = 99;
        }
        return result;
    }

    /// <summary>
    /// Builds the recipient address from the phone number and the carrier string, then sends a
    /// plain-text mail with no HTML, reply-to, read request, copies or attachments. Status codes
    /// and error buffer handling match SendMail.
    /// </summary>
    internal unsafe static int SendSMS(sbyte* SMTPServerHost, int hostLen, sbyte* SMTPLoginUserName, int nameLen, sbyte* SMTPLoginPassword, int pwdLen, int SMTPPort, int SMTPEnableSsl, int SMTPForceCertChek, int showErrorMessage, sbyte* fromAddress, int fromLen, sbyte* toPhoneNumber, int toLen, sbyte* toCarrier, int carrierLen, sbyte* subject, int subjectLen, sbyte* textMessage, int textLen, sbyte* errorMessage, int errorMessageLen)
    {
        int result;
        string toAddressString;
        string phoneNumberString;
        string errMsg = null;
        try
        {
            string serverHostString = Module1.MakeString(SMTPServerHost, hostLen);
            string userNameString = Module1.MakeString(SMTPLoginUserName, nameLen);
            string passwordString = Module1.MakeString(SMTPLoginPassword, pwdLen);
            string fromAddressString = Module1.MakeString(fromAddress, fromLen);
            fromAddressString = fromAddressString.Trim();
            toAddressString = "";
            phoneNumberString = Module1.MakeString(toPhoneNumber, toLen);
            string carrierString = Module1.MakeString(toCarrier, carrierLen);
            // A carrier template containing "{number}" has it replaced ("{number}@gw" with number
            // 123 gives "123@gw"). A string starting with '@' is appended ("@gw" gives "123@gw"),
            // and anything else gets '@' inserted ("gw" gives "123@gw"). An empty carrier string
            // fails on carrierString[0] and is reported as 99 by the catch below.
            if (carrierString.Contains("{number}"))
            {
                toAddressString = carrierString.Replace("{number}", phoneNumberString);
            }
            else if (carrierString[0] == '@')
            {
                toAddressString = phoneNumberString + carrierString;
            }
            else
            {
                toAddressString = phoneNumberString + "@" + carrierString;
            }
            string subjectString = Module1.MakeString(subject, subjectLen);
            string textMessageString = Module1.MakeString(textMessage, textLen);
            errMsg = null;
            // Receipt request 0 and empty encoding, reply-to, HTML, image and attachment arguments
            // switch those features off in _SendMail.
            int status = Module1._SendMail(serverHostString, userNameString, passwordString, SMTPPort, SMTPEnableSsl, SMTPForceCertChek, showErrorMessage, 0, "", fromAddressString, toAddressString, "", subjectString, "", "", textMessageString, "", null, null, out errMsg);
            Module1.ReturnError(status, errorMessage, errorMessageLen, errMsg);
            result = status;
        }
        catch (Exception ex)
        {
            string message = Module1.GetErrorMessage(ex);
            Module1.ShowErrorMessage(showErrorMessage, message, "Send Message - Error");
            Module1.ReturnError(99, errorMessage, errorMessageLen, message);
            result = 99;
        }
        return result;
    }

    /// <summary>
    /// Overload without an error buffer: it passes SMTPForceCertChek 1 and a null buffer, so
    /// failures reach the host only as the return code and the optional dialog.
    /// </summary>
    internal unsafe static int SendMail(sbyte* SMTPServerHost, int hostLen, sbyte* SMTPLoginUserName, int userLen, sbyte* SMTPLoginPassword, int pwdLen, int SMTPPort, int SMTPEnableSsl, int showErrorMessage, int receiveRequest, sbyte* textMessageEncoding, int encodingLen, sbyte* fromAddress, int fromLen, sbyte* toAddress, int toLen, sbyte* replyToAddress, int replyLen, sbyte* subject, int subjectLen, sbyte* htmlMessage, int htmlLen, sbyte* embeddedImageFileNames, int imagesLen, sbyte* textMessage, int textLen, sbyte* attachedFileNames, int attachmentsLen, sbyte* ccList, int ccLen, sbyte* bccList, int bccLen)
    {
        return Module1.SendMail(SMTPServerHost, hostLen, SMTPLoginUserName, userLen, SMTPLoginPassword, pwdLen, SMTPPort, SMTPEnableSsl, 1, showErrorMessage, receiveRequest, textMessageEncoding, encodingLen, fromAddress, fromLen, toAddress, toLen, replyToAddress, replyLen, subject, subjectLen, htmlMessage, htmlLen, embeddedImageFileNames, imagesLen, textMessage, textLen, attachedFileNames, attachmentsLen, ccList, ccLen, bccList, bccLen, null, 0);
    }

    /// <summary>
    /// Variant for null-terminated strings without lengths. Trailing whitespace is not trimmed,
    /// there are no copy lists, and the error text from _SendMail is discarded. It has no catch of
    /// its own: _SendMail handles its own exceptions, but a failure while converting strings
    /// propagates.
    /// </summary>
    internal unsafe static int SendMail(sbyte* SMTPServerHost, sbyte* SMTPLoginUserName, sbyte* SMTPLoginPassword, int SMTPPort, int SMTPEnableSsl, int showErrorMessage, int receiveRequest, sbyte* textMessageEncoding, sbyte* fromAddress, sbyte* toAddress, sbyte* replyToAddress, sbyte* subject, sbyte* htmlMessage, sbyte* embeddedImageFileNames, sbyte* textMessage, sbyte* attachedFileNames)
    {
        string encodingString = new string(textMessageEncoding);
        string serverHostString = new string(SMTPServerHost);
        string userNameString = new string(SMTPLoginUserName);
        string passwordString = new string(SMTPLoginPassword);
        string fromAddressString = new string(fromAddress);
        string toAddressString = new string(toAddress);
        string replyToAddressString = new string(replyToAddress);
        string subjectString = new string(subject);
        string htmlMessageString = new string(htmlMessage);
        string imageFileNamesString = new string(embeddedImageFileNames);
        string textMessageString = new string(textMessage);
        string attachedFileNamesString = new string(attachedFileNames);
        fromAddressString = fromAddressString.Trim();
        toAddressString = toAddressString.Trim();
        replyToAddressString = replyToAddressString.Trim();
        serverHostString = serverHostString.Trim();
        string errorMessage = null;
        int result = _SendMail(serverHostString, userNameString, passwordString, SMTPPort, SMTPEnableSsl, 1, showErrorMessage, receiveRequest, encodingString, fromAddressString, toAddressString, replyToAddressString, subjectString, htmlMessageString, imageFileNamesString, textMessageString, attachedFileNamesString, null, null, out errorMessage);
        return result;
    }

    /// <summary>
    /// Overload without an error buffer: SMTPForceCertChek 1 and a null buffer are passed on.
    /// </summary>
    internal unsafe static int SendSMS(sbyte* SMTPServerHost, int hostLen, sbyte* SMTPLoginUserName, int nameLen, sbyte* SMTPLoginPassword, int pwdLen, int SMTPPort, int SMTPEnableSsl, int showErrorMessage, sbyte* fromAddress, int fromLen, sbyte* toPhoneNumber, int toLen, sbyte* toCarrier, int carrierLen, sbyte* subject, int subjectLen, sbyte* textMessage, int textLen)
    {
        return Module1.SendSMS(SMTPServerHost, hostLen, SMTPLoginUserName, nameLen, SMTPLoginPassword, pwdLen, SMTPPort, SMTPEnableSsl, 1, showErrorMessage, fromAddress, fromLen, toPhoneNumber, toLen, toCarrier, carrierLen, subject, subjectLen, textMessage, textLen, null, 0);
    }

    /// <summary>
    /// Null-terminated SMS variant with the same three carrier forms. Without a catch here, an
    /// empty carrier string throws to the caller instead of returning 99.
    /// </summary>
    internal unsafe static int SendSMS(sbyte* SMTPServerHost, sbyte* SMTPLoginUserName, sbyte* SMTPLoginPassword, int SMTPPort, int SMTPEnableSsl, int showErrorMessage, sbyte* fromAddress, sbyte* toPhoneNumber, sbyte* toCarrier, sbyte* subject, sbyte* textMessage)
    {
        string errorMessage = null;
        string serverHostString = new string(SMTPServerHost);
        string userNameString = new string(SMTPLoginUserName);
        string passwordString = new string(SMTPLoginPassword);
        string fromAddressString = new string(fromAddress);
        fromAddressString = fromAddressString.Trim();
        string phoneNumberString = new string(toPhoneNumber);
        string carrierString = new string(toCarrier);
        string toAddress;
        if (carrierString.Contains("{number}"))
        {
            toAddress = carrierString.Replace("{number}", phoneNumberString);
        }
        else if (carrierString[0] == '@')
        {
            toAddress = phoneNumberString + carrierString;
        }
        else
        {
            toAddress = phoneNumberString + "@" + carrierString;
        }
        string subjectString = new string(subject);
        string textMessageString = new string(textMessage);
        errorMessage = null;
        return _SendMail(serverHostString, userNameString, passwordString, SMTPPort, SMTPEnableSsl, 1, showErrorMessage, 0, "", fromAddressString, toAddress, "", subjectString, "", "", textMessageString, "", null, null, out errorMessage);
    }

    /// <summary>
    /// Appends the outermost message, then each inner exception's message on its own line, so "A"
    /// wrapping "B" wrapping "C" yields three lines A, B, C.
    /// </summary>
    internal static void AddException(StringBuilder sb, Exception ex)
    {
        sb.Append(ex.Message);
        if (ex.InnerException != null)
        {
            do
            {
                sb.AppendLine();
                ex = ex.InnerException;
                sb.Append(ex.Message);
            }
            while (ex.InnerException != null);
        }
    }

    /// <summary>
    /// Gives the whole chain as one string; both the storage error buffers and the mail errors use
    /// this text.
    /// </summary>
    internal static string GetErrorMessage(Exception ex)
    {
        StringBuilder sb = new StringBuilder();
        AddException(sb, ex);
        return sb.ToString();
    }

    /// <summary>
    /// A null pointer gives the empty string. Otherwise exactly len bytes are decoded and trailing
    /// whitespace is cut, because TrimEnd with an empty array trims whitespace; this strips the
    /// space padding of fixed-length host fields. Leading whitespace is kept.
    /// </summary>
    internal unsafe static string MakeString(sbyte* str, int len)
    {
        char[] trimChars;
        if (str == null)
        {
            return string.Empty;
        }
        trimChars = new char[0];
        return new string(str, 0, len).TrimEnd(trimChars);
    }

    /// <summary>
    /// Writes text into the host's fixed-length buffer: ANSI bytes cut to length, the rest filled
    /// with spaces.
    /// </summary>
    internal unsafe static void ReturnError(int status, sbyte* buffer, int length, string text)
    {
        // Writes nothing for status 0 or a null buffer, which is how the SendMail exports leave
        // the error field alone on success. No terminating zero is added: with length 5, "abcdefg"
        // becomes "abcde". The cut counts bytes, so a multi-byte ANSI character can be split.
        if (status != 0 && buffer != null)
        {
            byte[] bytes = Encoding.Default.GetBytes(text ?? "");
            for (int i = 0; i < length; i++)
            {
                buffer[i] = (sbyte)((i < bytes.Length) ? bytes[i] : (byte)' ');
            }
        }
    }

    /// <summary>
    /// A fixed non-zero status makes the copy happen whenever the buffer is non-null; all storage
    /// outputs go through here.
    /// </summary>
    internal unsafe static void CopyString(sbyte* buffer, int length, string text)
    {
        Module1.ReturnError(1, buffer, length, text);
    }

    /// <summary>
    /// A failure to show the dialog is swallowed so the caller's status code still reaches the
    /// host.
    /// </summary>
    internal static void ShowErrorMessage(int showErrorMessage, string errMsg, string titleMsg)
    {
        if (showErrorMessage != 0)
        {
            try
            {
                MessageBox.Show(errMsg, titleMsg, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Posts the named file under paramNameIn with the given content type and optional headers;
    /// otherParameters goes to MakeRequest. Returns the response text.
    /// </summary>
    internal static string _HttpUploadFile(string endpoint, string fileNameIn, string paramNameIn, string contenttype, string otherParameters, string headers)
    {
        PridaRio.HttpWebRequestWrap httpWebRequestWrap = new PridaRio.HttpWebRequestWrap(endpoint, PridaRio.HttpVerb._POST_);
        if (!string.IsNullOrEmpty(headers))
        {
            httpWebRequestWrap.AddHeaders(headers);
        }
        httpWebRequestWrap.ContentType = contenttype;
        httpWebRequestWrap.PostDataFileName = fileNameIn;
        httpWebRequestWrap.PostDataParamName = paramNameIn;
        string result = httpWebRequestWrap.MakeRequest(otherParameters);
        return result;
    }

    /// <summary>
    /// Returns 0 when the whole response fits in responseOut, the full response length when it was
    /// cut, and -1 on an exception with the exception text in responseOut. With responseOutStrLen
    /// 10, a 25-character response is cut to 9 characters plus a terminator and 25 is returned; a
    /// 4-character response is copied whole and 0 is returned.
    /// </summary>
    internal unsafe static int HttpUploadFilePW(sbyte* urlIn, sbyte* fileNameIn, sbyte* paramNameIn, sbyte* contentTypeIn, sbyte* otherParametersIn, sbyte* basicUserName, sbyte* basicPassword, sbyte* headersIn, uint responseOutStrLen, sbyte* responseOut)
    {
        string response;
        int result;
        try
        {
            string endpoint = new string(urlIn);
            string fileNameString = new string(fileNameIn);
            string paramNameString = new string(paramNameIn);
            string contenttype = new string(contentTypeIn);
            string otherParameters = new string(otherParametersIn);
            string headers = new string(headersIn);
            string userName = new string(basicUserName);
            string password = new string(basicPassword);
            // Headers are a '|'-separated list of names and values. An Authorization entry with
            // Basic and the Base64 of UTF-8 "user:password" goes first, joined to any host headers
            // by '|'. User "u" with password "p" gives "dTpw".
            if (!string.IsNullOrEmpty(userName))
            {
                if (!string.IsNullOrEmpty(headers))
                {
                    headers = "|" + headers;
                }
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
                headers = "Authorization|Basic " + credentials + headers;
            }
            response = Module1._HttpUploadFile(endpoint, fileNameString, paramNameString, contenttype, otherParameters, headers);
            int fullLength = 0;
            // Testing with >= reserves room for the terminator: a response exactly as long as the
            // buffer is also cut and reported by its length.
            if (response.Length >= (int)responseOutStrLen)
            {
                fullLength = response.Length;
                response = response.Substring(0, (int)responseOutStrLen - 1);
            }
            else
            {
                responseOutStrLen = (uint)response.Length;
            }
            // The ANSI copy is unmanaged memory made only for strcpy_s and freed right after.
            IntPtr intPtr = Marshal.StringToHGlobalAnsi(response);
            Module1.strcpy_s(responseOut, responseOutStrLen + 1U, (sbyte*)intPtr);
            Marshal.FreeHGlobal(intPtr);
            result = fullLength;
        }
        catch (Exception ex)
        {
            // Uses the full ToString text, stack trace included, trimmed and cut to the buffer the
            // same way as a response.
            string message = ex.ToString().Trim();
            if (message.Length >= (int)responseOutStrLen)
            {
                message = message.Substring(0, (int)responseOutStrLen - 1);
            }
            else
            {
                responseOutStrLen = (uint)message.Length;
            }
            IntPtr intPtr = Marshal.StringToHGlobalAnsi(message);
            Module1.strcpy_s(responseOut, responseOutStrLen + 1U, (sbyte*)intPtr);
            Marshal.FreeHGlobal(intPtr);
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// disableCertificateValidation arrives boxed and is assigned as it is to the wrapper. Without
    /// outputFileName the response text is returned; with one the response is saved to that file
    /// and null is returned.
    /// </summary>
    internal static string _MakeHttpWebRequest(ValueType disableCertificateValidation, string endpoint, PridaRio.HttpVerb method, string postData, string parameters, string contenttype, string headers, string outputFileName)
    {
        PridaRio.HttpWebRequestWrap httpWebRequestWrap = new PridaRio.HttpWebRequestWrap(endpoint, method, postData);
        httpWebRequestWrap.DisableCertificateValidation = disableCertificateValidation;
        if (!string.IsNullOrEmpty(headers))
        {
            httpWebRequestWrap.AddHeaders(headers);
        }
        if (!string.IsNullOrEmpty(contenttype))
        {
            httpWebRequestWrap.ContentType = contenttype;
        }
        if (string.IsNullOrEmpty(outputFileName))
        {
            string result = httpWebRequestWrap.MakeRequest(parameters);
            return result;
        }
        httpWebRequestWrap.MakeRequestSaveResponse(parameters, outputFileName);
        return null;
    }

    /// <summary>
    /// methodIn 1 is POST, 2 PUT, 3 DELETE, 4 PATCH and anything else GET. Adding 100 (100 to 104)
    /// also disables certificate validation, so 102 is PUT without validation and 100 is GET
    /// without it. Success returns as in HttpUploadFilePW. On failure -1 is returned, with an
    /// ApplicationException's message as plain text and every other error as JSON.
    /// </summary>
    internal unsafe static int MakeHttpWebRequestExtPW(sbyte* endpointIn, int methodIn, sbyte* postDataIn, sbyte* parametersIn, sbyte* contentTypeIn, sbyte* basicUserName, sbyte* basicPassword, sbyte* headersIn, uint responseOutStrLen, sbyte* responseOut)
    {
        string msg;
        // Stays false unless methodIn is one of the 100-series codes.
        ValueType disableCertificateValidation = false;
        try
        {
            string endpoint = new string(endpointIn);
            string postData = new string(postDataIn);
            string parameters = new string(parametersIn);
            string contenttype = new string(contentTypeIn);
            string headers = new string(headersIn);
            string userName = new string(basicUserName);
            string password = new string(basicPassword);
            if (!string.IsNullOrEmpty(userName))
            {
                if (!string.IsNullOrEmpty(headers))
                {
                    headers = "|" + headers;
                }
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
                headers = "Authorization|Basic " + credentials + headers;
            }
            switch (methodIn)
            {
                case 100:
                case 101:
                case 102:
                case 103:
                case 104:
                    disableCertificateValidation = true;
                    break;
            }
            PridaRio.HttpVerb method;
            switch (methodIn)
            {
                case 1:
                case 101:
                    method = PridaRio.HttpVerb._POST_;
                    break;
                case 2:
                case 102:
                    method = PridaRio.HttpVerb._PUT_;
                    break;
                case 3:
                case 103:
                    method = PridaRio.HttpVerb._DELETE_;
                    break;
                case 4:
                case 104:
                    method = PridaRio.HttpVerb._PATCH_;
                    break;
                default:
                    method = PridaRio.HttpVerb._GET_;
                    break;
            }
            // No output file is passed, so the response comes back as text to copy into
            // responseOut.
            string response = Module1._MakeHttpWebRequest(disableCertificateValidation, endpoint, method, postData, parameters, contenttype, headers, null);
            int fullLength = 0;
            if (response.Length >= (int)responseOutStrLen)
            {
                fullLength = response.Length;
                response = response.Substring(0, (int)responseOutStrLen - 1);
            }
            else
            {
                responseOutStrLen = (uint)response.Length;
            }
            IntPtr intPtr = Marshal.StringToHGlobalAnsi(response);
            Module1.strcpy_s(responseOut, responseOutStrLen + 1U, (sbyte*)intPtr);
            Marshal.FreeHGlobal(intPtr);
            return fullLength;
        }
        catch (ApplicationException ex)
        {
            // Only this handler returns plain text; the handlers below build JSON.
            msg = ex.Message;
            if (msg.Length >= (int)responseOutStrLen)
            {
                msg = msg.Substring(0, (int)responseOutStrLen - 1);
            }
            else
            {
                responseOutStrLen = (uint)msg.Length;
            }
            IntPtr intPtr = Marshal.StringToHGlobalAnsi(msg);
            Module1.strcpy_s(responseOut, responseOutStrLen + 1U, (sbyte*)intPtr);
            Marshal.FreeHGlobal(intPtr);
            return -1;
        }
        catch (WebException exception)
        {
            string json;
            // A WebException becomes an object with the escaped message, the status name and its
            // number, for example "ProtocolError" with 7. JavaScriptStringEncode keeps quotes and
            // line breaks valid inside the JSON strings.
            if (!string.IsNullOrEmpty(exception.Message))
            {
                int statusNumber = (int)exception.Status;
                json = "{" + string.Format("\"message\": \"{0}\", \"status\": \"{1}\", \"statusnumber\": {2}", HttpUtility.JavaScriptStringEncode(exception.Message), exception.Status.ToString(), statusNumber.ToString()) + "}";
            }
            else
            {
                // With an empty message, an "exception" field carrying the full escaped exception
                // text is added so the object still says something.
                object[] formatArgs = new object[4];
                formatArgs[0] = HttpUtility.JavaScriptStringEncode(exception.Message);
                formatArgs[1] = exception.Status.ToString();
                formatArgs[2] = ((int)exception.Status).ToString();
                formatArgs[3] = HttpUtility.JavaScriptStringEncode(exception.ToString().Trim());
                json = "{" + string.Format("\"message\": \"{0}\", \"status\": \"{1}\", \"statusnumber\": {2}, \"exception\": \"{3}\"", formatArgs) + "}";
            }
            // A short buffer cuts the JSON mid-object, after which it no longer parses.
            if (json.Length >= (int)responseOutStrLen)
            {
                json = json.Substring(0, (int)responseOutStrLen - 1);
            }
            else
            {
                responseOutStrLen = (uint)json.Length;
            }
            IntPtr intPtr = Marshal.StringToHGlobalAnsi(json);
            Module1.strcpy_s(responseOut, responseOutStrLen + 1U, (sbyte*)intPtr);
            Marshal.FreeHGlobal(intPtr);
            return -1;
        }
        catch (Exception ex)
        {
            // Any other exception uses its type name as the status and -1 as the status number.
            object[] formatArgs = new object[4];
            formatArgs[0] = HttpUtility.JavaScriptStringEncode(ex.Message);
            formatArgs[1] = ex.GetType().ToString();
            formatArgs[2] = -1;
            formatArgs[3] = HttpUtility.JavaScriptStringEncode(ex.ToString().Trim());
            string json = "{" + string.Format("\"message\": \"{0}\", \"status\": \"{1}\", \"statusnumber\": {2}, \"exception\": \"{3}\"", formatArgs) + "}";
            if (json.Length >= (int)responseOutStrLen)
            {
                json = json.Substring(0, (int)responseOutStrLen - 1);
            }
            else
            {
                responseOutStrLen = (uint)json.Length;
            }
            IntPtr intPtr = Marshal.StringToHGlobalAnsi(json);
            Module1.strcpy_s(responseOut, responseOutStrLen + 1U, (sbyte*)intPtr);
            Marshal.FreeHGlobal(intPtr);
            return -1;
        }
    }

    /// <summary>
    /// Uses the same method codes, certificate flag and authorization handling as
    /// MakeHttpWebRequestExtPW, but writes the response body to outputFilename and returns 0.
    /// errorOutStr receives only error text, and those paths return -1.
    /// </summary>
    internal unsafe static int MakeHttpWebRequestToFileExtPW(sbyte* endpointIn, int methodIn, sbyte* postDataIn, sbyte* parametersIn, sbyte* contentTypeIn, sbyte* basicUserName, sbyte* basicPassword, sbyte* headersIn, uint errorOutStrLen, sbyte* errorOutStr, sbyte* outputFilename)
    {
        string msg;
        ValueType disableCertificateValidation = false;
        try
        {
            string endpoint = new string(endpointIn);
            string postData = new string(postDataIn);
            string parameters = new string(parametersIn);
            string contenttype = new string(contentTypeIn);
            string headers = new string(headersIn);
            string outputFileName = new string(outputFilename);
            string userName = new string(basicUserName);
            string password = new string(basicPassword);
            if (!string.IsNullOrEmpty(userName))
            {
                if (!string.IsNullOrEmpty(headers))
                {
                    headers = "|" + headers;
                }
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
                headers = "Authorization|Basic " + credentials + headers;
            }
            switch (methodIn)
            {
                case 100:
                case 101:
                case 102:
                case 103:
                case 104:
                    disableCertificateValidation = true;
                    break;
            }
            PridaRio.HttpVerb method;
            switch (methodIn)
            {
                case 1:
                case 101:
                    method = PridaRio.HttpVerb._POST_;
                    break;
                case 2:
                case 102:
                    method = PridaRio.HttpVerb._PUT_;
                    break;
                case 3:
                case 103:
                    method = PridaRio.HttpVerb._DELETE_;
                    break;
                case 4:
                case 104:
                    method = PridaRio.HttpVerb._PATCH_;
                    break;
                default:
                    method = PridaRio.HttpVerb._GET_;
                    break;
            }
            // The return value is null here, since the response went to the file.
            Module1._MakeHttpWebRequest(disableCertificateValidation, endpoint, method, postData, parameters, contenttype, headers, outputFileName);
            return 0;
        }
        catch (ApplicationException ex)
        {
            msg = ex.Message;
            if (msg.Length >= (int)errorOutStrLen)
            {
                msg = msg.Substring(0, (int)errorOutStrLen - 1);
            }
            else
            {
                errorOutStrLen = (uint)msg.Length;
            }
            IntPtr intPtr = Marshal.StringToHGlobalAnsi(msg);
            Module1.strcpy_s(errorOutStr, errorOutStrLen + 1U, (sbyte*)intPtr);
            Marshal.FreeHGlobal(intPtr);
            return -1;
        }
        catch (WebException exception)
        {
            string json;
            if (!string.IsNullOrEmpty(exception.Message))
            {
                int statusNumber = (int)exception.Status;
                json = "{" + string.Format("\"message\": \"{0}\", \"status\": \"{1}\", \"statusnumber\": {2}", HttpUtility.JavaScriptStringEncode(exception.Message), exception.Status.ToString(), statusNumber.ToString()) + "}";
            }
            else
            {
                object[] formatArgs = new object[4];
                formatArgs[0] = HttpUtility.JavaScriptStringEncode(exception.Message);
                formatArgs[1] = exception.Status.ToString();
                formatArgs[2] = ((int)exception.Status).ToString();
                formatArgs[3] = HttpUtility.JavaScriptStringEncode(exception.ToString().Trim());
                json = "{" + string.Format("\"message\": \"{0}\", \"status\": \"{1}\", \"statusnumber\": {2}, \"exception\": \"{3}\"", formatArgs) + "}";
            }
            if (json.Length >= (int)errorOutStrLen)
            {
                json = json.Substring(0, (int)errorOutStrLen - 1);
            }
            else
            {
                errorOutStrLen = (uint)json.Length;
            }
            IntPtr intPtr = Marshal.StringToHGlobalAnsi(json);
            Module1.strcpy_s(errorOutStr, errorOutStrLen + 1U, (sbyte*)intPtr);
            Marshal.FreeHGlobal(intPtr);
            return -1;
        }
        catch (Exception ex)
        {
            object[] formatArgs = new object[4];
            formatArgs[0] = HttpUtility.JavaScriptStringEncode(ex.Message);
            formatArgs[1] = ex.GetType().ToString();
            formatArgs[2] = -1;
            formatArgs[3] = HttpUtility.JavaScriptStringEncode(ex.ToString().Trim());
            string json = "{" + string.Format("\"message\": \"{0}\", \"status\": \"{1}\", \"statusnumber\": {2}, \"exception\": \"{3}\"", formatArgs) + "}";
            if (json.Length >= (int)errorOutStrLen)
            {
                json = json.Substring(0, (int)errorOutStrLen - 1);
            }
            else
            {
                errorOutStrLen = (uint)json.Length;
            }
            IntPtr intPtr = Marshal.StringToHGlobalAnsi(json);
            Module1.strcpy_s(errorOutStr, errorOutStrLen + 1U, (sbyte*)intPtr);
            Marshal.FreeHGlobal(intPtr);
            return -1;
        }
    }

    /// <summary>
    /// Same rule as _RemoteCertificateValidationCallback: accept only when no policy errors were
    /// reported.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Returns 1 when the input file is missing and 0 after writing the PNG; decoding and saving
    /// errors propagate to the caller. Below imageRes 120, pixel size and resolution are kept. From
    /// 120 up the image is resampled to imageRes dpi, so an 800-pixel-wide image at 96 dpi with
    /// imageRes 192 becomes 1600 pixels at 192 dpi.
    /// </summary>
    internal static int _ImageToPNG(string fileNameInString, string fileNameOutString, int imageRes)
    {
        int result;
        if (File.Exists(fileNameInString))
        {
            Bitmap bitmap;
            int height;
            int width;
            using FileStream stream = new FileStream(fileNameInString, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using Image image = Image.FromStream(stream);
            width = image.Width;
            height = image.Height;
            // libgdiplus reports 0 for a BMP or JPEG where GDI+ reports its default of 96 dpi.
            float horizontalResolution = (image.HorizontalResolution > 0) ? image.HorizontalResolution : 96;
            float verticalResolution = (image.VerticalResolution > 0) ? image.VerticalResolution : 96;
            if (imageRes >= 120)
            {
                // The pixel count is multiplied by imageRes before dividing by the current
                // resolution, scaling each axis by its own dpi.
                width = (int)((double)(float)(width * imageRes) / (double)horizontalResolution);
                horizontalResolution = imageRes;
                height = (int)((double)(float)(height * imageRes) / (double)verticalResolution);
                verticalResolution = imageRes;
            }
            // Icons go onto a 32-bit ARGB canvas so transparency survives; other inputs are drawn
            // onto 24-bit RGB, which drops alpha.
            if (fileNameInString.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
            {
                bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }
            else
            {
                bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            }
            // Records the chosen resolution in the PNG, so the file reports imageRes dpi when
            // resampled and the original dpi otherwise.
            bitmap.SetResolution(horizontalResolution, verticalResolution);
            using Graphics graphics = Graphics.FromImage(bitmap);
            // A metafile may leave parts of the canvas undrawn; clearing to white first gives
            // those areas a white background.
            if (image.GetType().ToString() == "System.Drawing.Imaging.Metafile")
            {
                graphics.Clear(Color.White);
            }
            graphics.DrawImage(image, 0, 0, width, height);
            // The format is given explicitly, so the output is PNG whatever extension
            // fileNameOutString has.
            bitmap.Save(fileNameOutString, System.Drawing.Imaging.ImageFormat.Png);
            bitmap.Dispose();
            stream.Close();
            result = 0;
        }
        else
        {
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Converts at the original size and resolution.
    /// </summary>
    internal static int _ImageToPNG(string fileNameInString, string fileNameOutString)
    {
        return _ImageToPNG(fileNameInString, fileNameOutString, 0);
    }

    internal static int _ImageToPNG(string fileNameInString)
    {
        // Writes next to the input with the extension replaced, so "a.jpg" becomes "a.PNG".
        string fileNameOutString = Path.ChangeExtension(fileNameInString, "PNG");
        return _ImageToPNG(fileNameInString, fileNameOutString, 0);
    }

    /// <summary>
    /// Unlike MakeString, these names are not trimmed, so the lengths must be exact and unpadded. A
    /// null pointer returns 1, the same code as a missing input file.
    /// </summary>
    internal unsafe static int ImageToPNG3(sbyte* strNameIn, int inLen, sbyte* strNameOut, int outLen, int imageRes)
    {
        if (strNameIn == null)
        {
            return 1;
        }
        if (strNameOut == null)
        {
            return 1;
        }
        string fileNameInString = new string(strNameIn, 0, inLen);
        string fileNameOutString = new string(strNameOut, 0, outLen);
        int result = Module1._ImageToPNG(fileNameInString, fileNameOutString, imageRes);
        return result;
    }

    /// <summary>
    /// Same checks as ImageToPNG3, with no resampling.
    /// </summary>
    internal unsafe static int ImageToPNG2(sbyte* strNameIn, int inLen, sbyte* strNameOut, int outLen)
    {
        if (strNameIn == null)
        {
            return 1;
        }
        if (strNameOut == null)
        {
            return 1;
        }
        string fileNameInString = new string(strNameIn, 0, inLen);
        string fileNameOutString = new string(strNameOut, 0, outLen);
        int result = Module1._ImageToPNG(fileNameInString, fileNameOutString, 0);
        return result;
    }

    /// <summary>
    /// The PNG goes beside the input, as in the one-argument _ImageToPNG.
    /// </summary>
    internal unsafe static int ImageToPNG1(sbyte* str, int len)
    {
        if (str == null)
        {
            return 1;
        }
        int result = Module1._ImageToPNG(new string(str, 0, len));
        return result;
    }

    /// <summary>
    /// GetThumbnailImage requires an abort delegate; returning false means generation is never
    /// aborted.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool thumbnailCallback()
    {
        return false;
    }

    /// <summary>
    /// Returns 1 for a null name or missing file and 0 after saving. When pixelsWidth is between 0
    /// and the original width, the image is scaled to that width with the aspect ratio kept;
    /// otherwise it is re-saved at full size. Image.Save without a format does not choose the
    /// format from the output extension.
    /// </summary>
    internal unsafe static int SaveThumbnailPix(sbyte* strNameIn, int inLen, sbyte* strNameOut, int outLen, int pixelsWidth)
    {
        int result;
        if (strNameIn == null)
        {
            result = 1;
        }
        else if (strNameOut == null)
        {
            result = 1;
        }
        else
        {
            string fileNameInString = new string(strNameIn, 0, inLen);
            string fileNameOutString = new string(strNameOut, 0, outLen);
            if (File.Exists(fileNameInString))
            {
                using FileStream stream = new FileStream(fileNameInString, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using Image image = Image.FromStream(stream);
                int width = image.Width;
                if (pixelsWidth > 0 && pixelsWidth < width)
                {
                    Image.GetThumbnailImageAbort thumbnailImageAbort = new Image.GetThumbnailImageAbort(Module1.thumbnailCallback);
                    // Integer division rounds the height down: 1000x750 at width 200 gives 150,
                    // and 1000x333 gives 66.
                    int height = image.Height * pixelsWidth / width;
                    using Image thumbnail = image.GetThumbnailImage(pixelsWidth, height, thumbnailImageAbort, IntPtr.Zero);
                    thumbnail.Save(fileNameOutString);
                }
                else
                {
                    image.Save(fileNameOutString);
                }
                stream.Close();
                result = 0;
            }
            else
            {
                result = 1;
            }
        }
        return result;
    }

    /// <summary>
    /// A percentage from 1 to 99 scales both sides, so 640x480 at 25 becomes 160x120. Values of 0
    /// or 100 and above re-save the image at full size. A null name or missing file returns 1.
    /// </summary>
    internal unsafe static int SaveThumbnail(sbyte* strNameIn, int inLen, sbyte* strNameOut, int outLen, int percentage)
    {
        int result;
        if (strNameIn == null)
        {
            result = 1;
        }
        else if (strNameOut == null)
        {
            result = 1;
        }
        else
        {
            string fileNameInString = new string(strNameIn, 0, inLen);
            string fileNameOutString = new string(strNameOut, 0, outLen);
            if (File.Exists(fileNameInString))
            {
                using FileStream stream = new FileStream(fileNameInString, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using Image image = Image.FromStream(stream);
                if (percentage >= 1 && percentage <= 99)
                {
                    Image.GetThumbnailImageAbort thumbnailImageAbort = new Image.GetThumbnailImageAbort(Module1.thumbnailCallback);
                    int width = image.Width * percentage / 100;
                    int height = image.Height * percentage / 100;
                    using Image thumbnail = image.GetThumbnailImage(width, height, thumbnailImageAbort, IntPtr.Zero);
                    thumbnail.Save(fileNameOutString);
                }
                else
                {
                    image.Save(fileNameOutString);
                }
                stream.Close();
                result = 0;
            }
            else
            {
                result = 1;
            }
        }
        return result;
    }

    /// <summary>
    /// Codes 1 to 3 rotate by 90, 180 or 270 degrees. Codes 4 to 7 add a horizontal flip to
    /// rotations of 0 to 270, codes 8 to 11 a vertical flip, and 12 to 15 both flips. Code 0 or any
    /// other value leaves the image unchanged but still re-saves it.
    /// </summary>
    internal unsafe static int RotateFlip(sbyte* strNameIn, int inLen, sbyte* strNameOut, int outLen, int _RotateFlipType)
    {
        int result;
        if (strNameIn == null)
        {
            result = 1;
        }
        else if (strNameOut == null)
        {
            result = 1;
        }
        else
        {
            RotateFlipType rotateFlipType;
            string fileNameInString = new string(strNameIn, 0, inLen);
            string fileNameOutString = new string(strNameOut, 0, outLen);
            if (File.Exists(fileNameInString))
            {
                using FileStream stream = new FileStream(fileNameInString, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using Image image = Image.FromStream(stream);
                rotateFlipType = RotateFlipType.RotateNoneFlipNone;
                if (_RotateFlipType == 1)
                {
                    rotateFlipType = RotateFlipType.Rotate90FlipNone;
                }
                else if (_RotateFlipType == 2)
                {
                    rotateFlipType = RotateFlipType.Rotate180FlipNone;
                }
                else if (_RotateFlipType == 3)
                {
                    rotateFlipType = RotateFlipType.Rotate270FlipNone;
                }
                else if (_RotateFlipType == 4)
                {
                    rotateFlipType = RotateFlipType.RotateNoneFlipX;
                }
                else if (_RotateFlipType == 5)
                {
                    rotateFlipType = RotateFlipType.Rotate90FlipX;
                }
                else if (_RotateFlipType == 6)
                {
                    rotateFlipType = RotateFlipType.Rotate180FlipX;
                }
                else if (_RotateFlipType == 7)
                {
                    rotateFlipType = RotateFlipType.Rotate270FlipX;
                }
                else if (_RotateFlipType == 8)
                {
                    rotateFlipType = RotateFlipType.RotateNoneFlipY;
                }
                else if (_RotateFlipType == 9)
                {
                    rotateFlipType = RotateFlipType.Rotate90FlipY;
                }
                else if (_RotateFlipType == 10)
                {
                    rotateFlipType = RotateFlipType.Rotate180FlipY;
                }
                else if (_RotateFlipType == 11)
                {
                    rotateFlipType = RotateFlipType.Rotate270FlipY;
                }
                else if (_RotateFlipType == 12)
                {
                    rotateFlipType = RotateFlipType.RotateNoneFlipXY;
                }
                else if (_RotateFlipType == 13)
                {
                    rotateFlipType = RotateFlipType.Rotate90FlipXY;
                }
                else if (_RotateFlipType == 14)
                {
                    rotateFlipType = RotateFlipType.Rotate180FlipXY;
                }
                else if (_RotateFlipType == 15)
                {
                    rotateFlipType = RotateFlipType.Rotate270FlipXY;
                }
                // The rotation changes only the decoded image in memory; the input file is
                // untouched unless the output names the same path.
                image.RotateFlip(rotateFlipType);
                image.Save(fileNameOutString);
                stream.Close();
                result = 0;
            }
            else
            {
                result = 1;
            }
        }
        return result;
    }
}
