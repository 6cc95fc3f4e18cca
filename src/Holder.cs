/// <summary>
/// The native block that _ConnectToS3 allocates and hands to the host as its handle. Each slot
/// holds a GC handle: the storage at +0, the file iterator at +4, the metadata iterator at +8 and
/// the HolderCallback at +12; then the host's error buffers that SetTransferCallback stores.
/// </summary>
internal unsafe struct Holder
{
    public StorageRoot storage;
    public FileIteratorRoot fileIterator;
    public MetaDataIteratorRoot metaDataIterator;
    public CallbackRoot callback;
    public sbyte* errorMessage;
    public int errMessageLen;
    public sbyte* errorCode;
    public int errorCodeLen;
}

internal struct StorageRoot
{
    public int handle;
}

internal struct FileIteratorRoot
{
    public int handle;
}

internal struct MetaDataIteratorRoot
{
    public int handle;
}

internal struct CallbackRoot
{
    public int handle;
}

/// <summary>
/// The host's progress interface: its object's first field points to its function table, whose
/// first entry is the progress method taking (this, percentDone, status).
/// </summary>
internal unsafe struct IAWSTransfer
{
    public void** functions;
}
