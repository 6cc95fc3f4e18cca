/*
 * Forwards an IAwsStorage transfer-progress event to unmanaged callers. The constructor subscribes
 * to the event, and SetTransferCallback stores a native transfer object, an exception function
 * pointer and that function's sender. On each event, any async exception goes to the exception
 * function first, and then the first entry of the native object's function table receives percent
 * done and status. Dispose unsubscribes, so the storage stops calling this object.
 */
using System;

namespace QualaBex
{
  internal partial class HolderCallback: IDisposable
  {
    private IAwsStorage storage;
    private unsafe IAWSTransfer* callback;
    private unsafe delegate* <void *, Exception, void> exCallback;
    private unsafe void* exSender;

    public HolderCallback(IAwsStorage storage)
    {
      this.storage = storage;
      this.storage.TransferProgress += OnTransferProgress;
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        storage.TransferProgress -= OnTransferProgress;
      }
    }

    // Must manually release the listener and callbacks
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Hands a transfer's failure to the exception callback, then its progress to the host.
    /// </summary>
    private unsafe void OnTransferProgress(object sender, AWSTransferProgressArgs args)
    {
      // Until SetTransferCallback has run, both pointers are null, so events are ignored.
      if (args.AsyncException != null && exCallback != null)
      {
        exCallback(exSender, args.AsyncException);
      }
      if (callback != null)
      {
        ((delegate* unmanaged[Thiscall]<IAWSTransfer*, int, int, void>)callback->functions[0])(callback, args.PercentDone, args.Status);
      }
    }

    public unsafe void SetTransferCallback(IAWSTransfer* callback, delegate* <void *, Exception, void> exceptionHandler, void* exSender)
    {
      this.callback = callback;
      exCallback = exceptionHandler;
      this.exSender = exSender;
    }
  }
}
