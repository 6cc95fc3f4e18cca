/*
 * Declares the contract for a storage wrapper built on Amazon S3 types. It covers containers with
 * region names, folders, files, transfers, URLs, public access and per-file metadata. Most
 * operations report through an int result, and MapError turns a StorageOp plus an error code
 * string into such an int. Listing goes through disposable iterator objects returned by
 * StartFolderIterator and StartMetaDataIterator, and transfer progress goes out through the
 * TransferProgress event. Every bool parameter and bool return is marshalled as a single byte, for
 * callers across a native interop boundary.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Amazon.S3;
using Amazon.S3.Model;
using System.Net.Security;

namespace QualaBex
{
	#region Interface IAwsStorage
	internal interface IAwsStorage : System.IDisposable
	{
		/// <summary>
		/// U1 marshals the bool as one byte instead of the default four-byte Win32 BOOL.
		/// </summary>
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		bool NextContainer(out string container, out string regionDisplayName, out string regionSystemName); 
		int CreateContainer(string container, string region);
		int DeleteContainer(string container);
		int CreateFolder(string container, string folder);
		int DeleteFolder(string container, string folder);
		/// <summary>
		/// The returned iterator is IDisposable, so callers must dispose it when they finish
		/// listing.
		/// </summary>
		IAwsFileIterator StartFolderIterator(string container, string parentFolder);

		event AWSTransferProgressEventHandler TransferProgress;
		int DeleteFile(string container, string file);
		int FileExists(string container, string file);
		/// <summary>
		/// Both flags are marshalled as one byte each, matching the other bool members.
		/// </summary>
		int UploadFile(string sourceFile, string container, string destinationFile, [MarshalAs(UnmanagedType.U1)] bool asynchronous, [MarshalAs(UnmanagedType.U1)] bool encrypted);
		int DownloadFile(string sourceFile, string container, string destinationFile, [MarshalAs(UnmanagedType.U1)] bool asynchronous);
		string GetTemporaryURL(string container, string file, int days, int hours, int minutes);
		string GetPermanentURL(string container, string file);

		int AllowPublicAccess(string container, string file, [MarshalAs(UnmanagedType.U1)] bool setPublic);
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		bool HasPublicAccess(string container, string file);

		IAwsMetaDataIterator StartMetaDataIterator(string container, string file);
		/// <summary>
		/// The metadata value comes back through the out parameter, separately from the int result.
		/// </summary>
		int GetMetaData(string container, string file, string key, out string value); 
		int SetAllMetaData(string container, string file, string[] metaData);
		int SetMetaData(string container, string file, string key, string value); 
		int RemoveMetaData(string container, string file, string key);

		/// <summary>
		/// Takes no transfer identifier, so the implementation decides which transfer it cancels.
		/// </summary>
		int CancelTransfer();
		/// <summary>
		/// The StorageOp argument lets the same error code string map to a different result
		/// depending on the operation that failed.
		/// </summary>
		int MapError(StorageOp op, string errorCode);
		
	}
	#endregion

	#region Interface IAwsFileIterator
	internal interface IAwsFileIterator : IDisposable
	{
		FileInfo NextFile();
	}
	#endregion

	#region Interface IAwsMetaDataIterator
	internal interface IAwsMetaDataIterator : IDisposable
	{
		/// <summary>
		/// Returns ValueType, so the metadata entry comes back boxed, and callers must cast it to
		/// the concrete struct.
		/// </summary>
		ValueType NextMetaData();
	}
	#endregion

	#region Enum StorageOp
	/// <summary>
	/// The operation whose error MapError maps.
	/// </summary>
	internal enum StorageOp
	{
		/// <summary>
		/// Each StorageOp value names one operation group whose errors MapError translates.
		/// </summary>
		Create,
		Delete,
		Upload,
		Download,
		Cancel,
		PublicAccess,
		GetMetaData,
		SetMetaData,
		RemoveMetaData
	}
	#endregion

	#region Delegate AWSTransferProgressEventHandler
	internal delegate void AWSTransferProgressEventHandler(object sender, AWSTransferProgressArgs args);
	#endregion

}
