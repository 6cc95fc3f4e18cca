/*
 * Implements IAwsStorage on the Amazon S3 client: containers are buckets, folders and files are
 * object keys, and metadata and public access are object headers, user metadata and ACL grants.
 * Each operation on an existing bucket first calls SetClient. SetClient looks up the bucket's
 * region once, caches a client per region, and leaves that client and region in shared fields that
 * the operation then reads. Uploads and downloads can run on a background thread and report
 * through TransferProgress with state 0 for progress, 1 for finished and 2 after a cancel.
 * putRequest, getResponse and transferThread hold a single transfer at a time.
 */
using System;
using System.IO;
using Amazon.S3;
using Amazon.S3.Model;
using System.Collections.Generic;
using System.Threading;

namespace QualaBex
{
  internal class S3: IAwsStorage
  {
    /// <summary>
    /// Maps a bucket name to the client and region resolved for it. SetClient and CreateContainer
    /// fill it, and nothing here removes entries.
    /// </summary>
    private Dictionary<string, KeyValuePair<AmazonS3Client, string>> clients = new Dictionary<string, KeyValuePair<AmazonS3Client, string>>();
    /// <summary>
    /// Maps a region name to one client, so buckets in the same region share it; Dispose releases
    /// these clients.
    /// </summary>
    private Dictionary<string, AmazonS3Client> connections = new Dictionary<string, AmazonS3Client>();
    /// <summary>
    /// Held across NextContainer calls; null means the next call starts a new listing.
    /// </summary>
    private IEnumerator<S3Bucket> buckets;
    /// <summary>
    /// Set by SetClient for the bucket of the current call, so client and region always reflect the
    /// last bucket resolved.
    /// </summary>
    private AmazonS3Client client;
    /// <summary>
    /// Client with a fixed region, used to list buckets, look up bucket locations and check
    /// credentials in the constructor.
    /// </summary>
    private AmazonS3Client containerListClient;
    private AWSTransferProgressEventHandler progressEventHandler;
    /// <summary>
    /// Non-null from UploadFile until CleanupUpload runs; CancelTransfer reads it to tell whether
    /// an upload is running.
    /// </summary>
    private PutObjectRequest putRequest;
    /// <summary>
    /// Non-null from DownloadFile until CleanupDownload runs; DoDownload and CancelTransfer both
    /// use it.
    /// </summary>
    private GetObjectResponse getResponse;
    private string key;
    private string secret;
    private IAsyncResult transferResult;
    private Thread transferThread;
    private string destFile;
    private string region;
    private static S3Region eu;

    /// <summary>
    /// Failures do not pass through here; they are raised with the exception form of
    /// AWSTransferProgressArgs instead of a state.
    /// </summary>
    private void DoProgressEvent(int percDone, int state)
    {
      if (progressEventHandler != null)
      {
        progressEventHandler(this, new AWSTransferProgressArgs(percDone, state));
      }
    }

    // Progress event
    private void DoStreamTransferProgress(object sender, Amazon.Runtime.StreamTransferProgressArgs args)
    {
      DoProgressEvent(args.PercentDone, 0);
    }

    // Upload file asynchronous implementation
    private void DoUpload()
    {
      try
      {
        // Runs on the transfer thread. The handler is detached and putRequest cleared before the
        // finished event, so listeners get state 1 only after the fields are reset.
        client.PutObject(putRequest);
        putRequest.StreamTransferProgress = null;
        CleanupUpload();
        DoProgressEvent(100, 1);
      }
      catch (Exception e)
      {
        // A failure is reported with the exception args, with no finished event. The request is
        // still released, so a later CancelTransfer finds no upload.
        if (progressEventHandler != null)
        {
          progressEventHandler(this, new AWSTransferProgressArgs(e));
        }
        putRequest.StreamTransferProgress = null;
        CleanupUpload();
      }
    }

    // Thread delegate
    private static void DoUpload(object self)
    {
      ((S3)self).DoUpload();
    }

    // Download file asynchronous implementation
    private void DoDownload()
    {
      try
      {
        // Writes the whole object to destFile on this thread, and the SDK raises
        // WriteObjectProgressEvent as data arrives.
        getResponse.WriteResponseStreamToFile(destFile);
        getResponse.WriteObjectProgressEvent -= OnWriteObjectProgressEvent;
        CleanupDownload ();
        DoProgressEvent (100, 1);
      }
      catch (Exception e)
      {
        // An aborted thread during cancel surfaces as ThreadAbortException (under Mono) or as an
        // exception wrapping it; it is not reported as a failure because CancelTransfer raises its
        // own cancelled event.
        if ((progressEventHandler != null) && !(e is ThreadAbortException) &&
           !((e.InnerException != null) && (e.InnerException is ThreadAbortException)))
        {
          progressEventHandler (this, new AWSTransferProgressArgs (e));
        }

        // On any failure, cancel included, the partial file is deleted before the response is
        // released.
        getResponse.WriteObjectProgressEvent -= OnWriteObjectProgressEvent;
        RemovePartialDownload ();
        CleanupDownload ();
      }
    }

    // Thread delegate
    private static void DoDownload(object self)
    {
      ((S3) self).DoDownload ();
    }

    // Progress event
    private void OnWriteObjectProgressEvent(object sender, WriteObjectProgressArgs e)
    {
      DoProgressEvent(e.PercentDone, 0);
    }

    // Cleanup upload after async or failure
    private void CleanupUpload()
    {
      if (putRequest is IDisposable)
      {
        ((IDisposable)putRequest).Dispose();
      }
      putRequest = null;
    }

    // Cleanup download after async or failure
    private void CleanupDownload()
    {
      if (getResponse != null)
      {
        ((IDisposable)getResponse).Dispose();
      }
      getResponse = null;
    }

    // Remove partially downloaded file
    private void RemovePartialDownload()
    {
      // Errors from File.Delete are swallowed, so cleanup never throws out of DoDownload's catch
      // block or out of CancelTransfer.
      try
      {
        File.Delete(destFile);
      }
      catch (Exception)
      {
      }
    }

    // Get client for a particular bucket
    private AmazonS3Client GetClient(string region)
    {
      AmazonS3Client thisClient = null;
      // For example, two buckets in eu-west-1 share one client: the first lookup builds it, and
      // the second gets it back from connections.
      if (connections.TryGetValue(region, out thisClient))
      {
        return thisClient;
      }
      AmazonS3Config clientConfig = QualaBexRegion.Configuration(region);
      thisClient = new AmazonS3Client(key, secret, clientConfig);
      connections.Add(region, thisClient);
      return thisClient;
    }

    // Set client for a particular bucket operation
    private void SetClient(string bucket)
    {
      AmazonS3Client thisClient;
      string        thisRegion;
      KeyValuePair<AmazonS3Client, string> current;

      if (!clients.TryGetValue(bucket, out current))
      {
        // The client isn't cached, create it from scratch.
        // The region property doesn't return the REAL endpoint if the bucket is in eu-west-1 as it uses the default region endpoint
        // so we have to redo this to ensure that the client has the correct endpoint (sigh)
        GetBucketLocationRequest request = new GetBucketLocationRequest();
        request.BucketName = bucket;
        // An uncached bucket costs one GetBucketLocation call; later calls only read the cache.
        // The location is stored as returned, so it may be empty or "EU", which NextContainer
        // normalises.
        thisRegion = containerListClient.GetBucketLocation(request).Location;
        region = thisRegion;
        thisClient = GetClient(thisRegion);
        client = thisClient;
        current = new KeyValuePair<AmazonS3Client, string>(thisClient, region);
        clients.Add(bucket, current);
      }
      else
      {
        // Use the cached client
        client = current.Key;
        region = current.Value;
      }
    }

    // Check if the grantee isn't specifically named which means it's public access
    private static bool IsPublicAccess (S3Grant grant)
    {
      // A grant counts as public only when it has no display name and its URI ends with
      // "AllUsers", such as the group grant that AllowPublicAccess adds. Other group grants do not
      // match.
      return string.IsNullOrEmpty (grant.Grantee.DisplayName) &&
             !string.IsNullOrEmpty (grant.Grantee.URI) &&
             grant.Grantee.URI.EndsWith ("AllUsers");
    }

    // Get a non metadata meta-property value
    private static bool GetNonMetaData(GetObjectMetadataResponse response, string key, out string value)
    {
      // These six keys are standard object headers rather than user metadata. Here they match
      // exactly and case-sensitively, while GetMetaData's user-key search ignores case.
      if (key == "Cache-Control")
      {
        value = response.Headers.CacheControl;
        return true;
      }
      if (key == "Content-Disposition")
      {
        value = response.Headers.ContentDisposition;
        return true;
      }
      if (key == "Content-Encoding")
      {
        value = response.Headers.ContentEncoding;
        return true;
      }
      if (key == "Content-MD5")
      {
        value = response.Headers.ContentMD5;
        return true;
      }
      if (key == "Content-Type")
      {
        value = response.Headers.ContentType;
        return true;
      }
      if (key == "Expires")
      {
        // DateTime.MinValue stands for no Expires header and is returned as null. Otherwise the
        // value is written in the sortable "s" format, which Convert.ToDateTime in SetNonMetaData
        // can read back.
        value = (response.Expires.Equals(DateTime.MinValue))? null: response.Expires.ToString("s");
        return true;
      }
      value = null;
      return false;
    }

    // Set a non metadata meta-property value
    private static bool SetNonMetaData(CopyObjectRequest request, string key, string value)
    {
      if (key == "Cache-Control")
      {
        request.Headers.CacheControl = value;
        return true;
      }
      if (key == "Content-Disposition")
      {
        request.Headers.ContentDisposition = value;
        return true;
      }
      if (key == "Content-Encoding")
      {
        request.Headers.ContentEncoding = value;
        return true;
      }
      if (key == "Content-MD5")
      {
        request.Headers.ContentMD5 = value;
        return true;
      }
      if (key == "Content-Type")
      {
        request.Headers.ContentType = value;
        return true;
      }
      if (key == "Expires")
      {
        // A null or empty value clears Expires; RemoveMetaData uses this to drop the header.
        if (string.IsNullOrEmpty(value))
        {
          request.Headers.Expires = null;
        }
        else
        {
          request.Headers.Expires = Convert.ToDateTime(value);
        }
        return true;
      }
      // False tells AddMetaData that the key is user metadata.
      return false;
    }

    // Add a metadata meta-property
    private static void AddMetaData(CopyObjectRequest request, string key, string value)
    {
      if (!SetNonMetaData(request, key, value))
      {
        // Overwrites a key already copied in by GetCopyRequest, so it is replaced rather than
        // added twice.
        if (request.Metadata.Keys.Contains(key))
        {
          request.Metadata[key] = value;
        }
        else
        {
          request.Metadata.Add(key, value);
        }
      }
    }

    // Get a copy request for all properties of an object
    private CopyObjectRequest GetCopyRequest(string container, string file, string keyToRemove)
    {
      // S3 metadata is changed by copying an object onto itself, and this method builds that
      // self-copy from the object's current state.
      CopyObjectRequest request;
      GetObjectMetadataRequest readRequest;
      GetObjectMetadataResponse readResponse;
      GetACLRequest aclRequest;
      GetACLResponse aclResponse;

      readRequest = new GetObjectMetadataRequest();
      readRequest.BucketName = container;
      readRequest.Key = file;

      readResponse = client.GetObjectMetadata(readRequest);
      request = new CopyObjectRequest();
      request.DestinationBucket = container;
      request.SourceBucket = container;
      request.DestinationKey = file;
      request.SourceKey = file;
      // With REPLACE, S3 takes headers and metadata only from this request, so every existing
      // header, user key and ACL grant is copied here; anything left out is dropped.
      request.MetadataDirective = S3MetadataDirective.REPLACE;
      request.Headers.CacheControl = readResponse.Headers.CacheControl;
      request.Headers.ContentDisposition = readResponse.Headers.ContentDisposition;
      request.Headers.ContentEncoding = readResponse.Headers.ContentEncoding;
      request.Headers.ContentMD5 = readResponse.Headers.ContentMD5;
      request.Headers.ContentType = readResponse.Headers.ContentType;
      request.Headers.Expires = readResponse.Expires;

      foreach (string key in readResponse.Metadata.Keys)
      {
        // keyToRemove is skipped, which is how RemoveMetaData deletes a user key. The comparison
        // is case-sensitive, and null skips nothing.
        if (key != keyToRemove)
        {
          request.Metadata.Add(key, readResponse.Metadata[key]);
        }
      }

      aclRequest = new GetACLRequest();
      aclRequest.BucketName = container;
      aclRequest.Key = file;

      aclResponse = client.GetACL(aclRequest);
      request.Grants = aclResponse.AccessControlList.Grants;

      return request;
    }

    // EU is no longer a real constant so we need to fudge it since the C# enum doesn't have it defined.
    private static S3Region EU
    {
      get
      {
        if (eu == null)
        {
          eu = new S3Region("eu-west-1");
        }
        return eu;
      }
    }

    // Constructor
    public S3(string key, string secretKey)
    {
      this.key = key;
      this.secret = secretKey;
      // The constructor checks the credentials by listing buckets. Only a bad key ID or a
      // signature mismatch fails construction; any other S3 error from the check is swallowed, and
      // the object is still built.
      containerListClient = new AmazonS3Client(key, secretKey, Amazon.RegionEndpoint.USWest1);  // Region doesn't mean anything for this call to list containers
      try
      {
        containerListClient.ListBuckets();  // Try to list the buckets to validate credentials
      }
      catch (AmazonS3Exception e)
      {
        if ((e.ErrorCode == "InvalidAccessKeyId") || (e.ErrorCode == "SignatureDoesNotMatch"))
        {
          containerListClient.Dispose();
          throw;
        }
      }
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Every client cached in clients also sits in connections, except those made by
        // CreateContainer, which share the same per-region entries. Disposing connections
        // therefore releases all per-bucket clients.
        foreach (IDisposable connection in connections.Values)
        {
          if (connection != null)
          {
            connection.Dispose();
          }
        }
        if (containerListClient != null)
        {
          containerListClient.Dispose();
        }
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public virtual bool NextContainer(out string container, out string regionDisplayName, out string regionSystemName)
    {
      // The first call lists all buckets, and each call then returns one. At the end the
      // enumerator is reset to null and false is returned, so the next call lists again.
      if (buckets == null)
      {
        buckets = containerListClient.ListBuckets().Buckets.GetEnumerator();
      }
      if (!buckets.MoveNext())
      {
        buckets = null;
        container = regionDisplayName = regionSystemName = null;
        return false;
      }
      container = buckets.Current.BucketName;
      // Resolving each bucket here also caches its region, so listing costs one location call per
      // uncached bucket.
      SetClient(container);
      // An empty location is us-east-1; "EU" is the old name of eu-west-1.
      regionSystemName = string.IsNullOrEmpty(region) ? "us-east-1" : region;
      if (regionSystemName.Equals("EU", StringComparison.OrdinalIgnoreCase))
      {
        regionSystemName = EU.Value;
      }
      regionDisplayName = Amazon.RegionEndpoint.GetBySystemName(regionSystemName).DisplayName;
      return true;
    }

    public virtual int CreateContainer(string container, string region)
    {
      KeyValuePair<AmazonS3Client, string> current;
      // Uses the region the caller gives rather than a lookup, and caches the bucket so later
      // SetClient calls skip GetBucketLocation.
      AmazonS3Client thisClient = GetClient(region);
      PutBucketRequest request = new PutBucketRequest();
      request.BucketName = container;
      // A refused request leaves the region's shared client open for its other buckets.
      thisClient.PutBucket(request);
      current = new KeyValuePair<AmazonS3Client, string>(thisClient, region);
      clients.Add(container, current);
      return 0;
    }

    public virtual int DeleteContainer(string container)
    {
      DeleteBucketRequest request;

      SetClient(container);

      request = new DeleteBucketRequest();
      request.BucketName = container;

      client.DeleteBucket(request);

      return 0;
    }

    public virtual IAwsFileIterator StartFolderIterator(string container, string parentFolder)
    {
      SetClient(container);
      return new FileIterator(client, container, parentFolder);
    }

    public virtual int CreateFolder(string container, string folder)
    {
      PutObjectRequest request;

      // Folders are zero-length objects whose key ends in "/"; for example, "photos" becomes
      // "photos/".
      if (!folder.EndsWith("/"))
      {
        folder += "/";
      }

      SetClient(container);
      request = new PutObjectRequest();
      request.BucketName = container;
      request.StorageClass = S3StorageClass.Standard;
      request.ServerSideEncryptionMethod = ServerSideEncryptionMethod.None;
      request.Key = folder;
      request.ContentBody = string.Empty;
      client.PutObject(request);

      return 0;
    }

    public virtual int DeleteFolder(string container, string folder)
    {
      // Normalised the same way, so only the marker object is deleted, and keys under the folder
      // remain.
      if (!folder.EndsWith("/"))
      {
        folder += "/";
      }

      return DeleteFile(container, folder);
    }

    public virtual int DeleteFile(string container, string fileName)
    {
      SetClient (container);

      DeleteObjectRequest request = new DeleteObjectRequest();
      request.BucketName = container;
      request.Key = fileName;

      client.DeleteObject (request);

      return 0;
    }

    public virtual int FileExists(string container, string fileName)
    {
      ListObjectsRequest request;
      ListObjectsResponse response;

      SetClient(container);

      // Listing by prefix with a "/" delimiter returns keys at that level. An exact ordinal match
      // is still needed, because the prefix "a.txt" also lists "a.txt.bak". Only the single page
      // of up to 1000 keys is checked.
      request = new ListObjectsRequest();
      request.BucketName = container;
      request.Prefix = fileName;
      request.Delimiter = "/";
      request.MaxKeys = 1000;
      response = client.ListObjects(request);
      foreach (var current in response.S3Objects)
      {
        if (current.Key.Equals(fileName, StringComparison.Ordinal))
        {
          return 1;
        }
      }
      return 0;
    }

    public virtual int UploadFile(string sourceFile, string container, string destinationFile, bool asynchronous, bool encrypted)
    {
      SetClient(container);
      putRequest = new PutObjectRequest();
      putRequest.ServerSideEncryptionMethod = (encrypted)? ServerSideEncryptionMethod.AES256: ServerSideEncryptionMethod.None;
      putRequest.BucketName = container;
      putRequest.FilePath = sourceFile;
      putRequest.Key = destinationFile;

      // When asynchronous, the method returns 0 at once. The thread receives this instance through
      // the static DoUpload overload, and the outcome arrives only through TransferProgress.
      if (asynchronous)
      {
        putRequest.StreamTransferProgress = DoStreamTransferProgress;
        var thread = new Thread(new ParameterizedThreadStart(DoUpload));
        transferThread = thread;
        thread.Start(this);
      }
      else
      {
        client.PutObject(putRequest);
        CleanupUpload();
      }

      return 0;
    }

    public virtual int DownloadFile(string sourceFile, string container, string destinationFile, bool asynchronous)
    {
      SetClient(container);
      GetObjectRequest request = new GetObjectRequest();
      request.BucketName = container;
      request.Key = sourceFile;

      // GetObject runs on the calling thread in both modes, so a missing key throws here before
      // any thread starts; only writing the body moves to the thread.
      getResponse = client.GetObject(request);
      if (asynchronous)
      {
        getResponse.WriteObjectProgressEvent += OnWriteObjectProgressEvent;
        destFile = destinationFile;
        var thread = new Thread(new ParameterizedThreadStart(DoDownload));
        transferThread = thread;
        thread.Start (this);
      }
      else
      {
        try
        {
          getResponse.WriteResponseStreamToFile(destinationFile);
        }
        finally
        {
          // The response is released even when writing the file fails.
          CleanupDownload();
        }
      }

      return 0;
    }

    public virtual IAwsMetaDataIterator StartMetaDataIterator(string container, string file)
    {
      SetClient(container);
      return new MetaDataIterator(client, container, file);
    }

    public virtual int GetMetaData(string container, string file, string key, out string value)
    {
      SetClient(container);
      GetObjectMetadataRequest request;
      GetObjectMetadataResponse response;

      request = new GetObjectMetadataRequest();
      request.BucketName = container;
      request.Key = file;

      response = client.GetObjectMetadata(request);
      // Standard headers come from GetNonMetaData; otherwise a user key is matched ignoring case.
      // If nothing matches, value stays null, and 0 is still returned.
      if (!GetNonMetaData(response, key, out value))
      {
        foreach (string metaDataKey in response.Metadata.Keys)
        {
          if (metaDataKey.Equals(key, StringComparison.OrdinalIgnoreCase))
          {
            value = response.Metadata[metaDataKey];
            break;
          }
        }
      }

      return 0;
    }

    public virtual int SetAllMetaData(string container, string file, string[] metaData)
    {
      SetClient(container);

      CopyObjectRequest request;
      int idx;

      request = GetCopyRequest (container, file, null);

      // metaData is a flat list of key, value pairs; for example,
      // {"Content-Type","text/plain","owner","a"} makes two AddMetaData calls. An odd length
      // throws IndexOutOfRangeException on the last key.
      for (idx = 0; idx < metaData.Length; idx +=2)
      {
        AddMetaData (request, metaData[idx], metaData[idx+1]);        
      }

      client.CopyObject(request);
      return 0;
    }

    public virtual int SetMetaData(string container, string file, string key, string value)
    {
      SetClient(container);
      CopyObjectRequest request;

      request = GetCopyRequest (container, file, null);

      // Each call costs one metadata read, one ACL read and one copy.
      AddMetaData (request, key, value);
      client.CopyObject(request);
      return 0;
    }

    public virtual int RemoveMetaData(string container, string file, string key)
    {
      SetClient(container);
      CopyObjectRequest request;

      request = GetCopyRequest(container, file, key);

      // For a standard header this nulls it. For a user key it returns false and changes nothing,
      // because GetCopyRequest already left that key out.
      SetNonMetaData(request, key, null);

      client.CopyObject(request);
      return 0;
    }

    public virtual bool HasPublicAccess(string container, string file)
    {
      SetClient(container);
      GetACLRequest request;
      GetACLResponse response;

      request = new GetACLRequest();
      request.BucketName = container;
      request.Key = file;

      response = client.GetACL(request);

      foreach (S3Grant grant in response.AccessControlList.Grants)
      {
        // Only READ grants count, so a public grant with any other permission returns false.
        if (grant.Permission == S3Permission.READ)
        {
          if (IsPublicAccess (grant))
          {
            return true;
          }
        }
      }

      return false;
    }

    public virtual string GetTemporaryURL(string container, string file, int days, int hours, int minutes)
    {
      SetClient(container);
      GetPreSignedUrlRequest request = new GetPreSignedUrlRequest();
      request.BucketName = container;
      request.Key = file;

      // The expiry is local now plus the three parts added together; for example, 1 day, 2 hours
      // and 30 minutes gives 26.5 hours from now. HTTPS is always used.
      request.Expires = DateTime.Now.AddDays (days).AddHours (hours).AddMinutes (minutes);
      request.Protocol = Protocol.HTTPS;
      return client.GetPreSignedURL(request);
    }

    public virtual string GetPermanentURL(string container, string file)
    {
      SetClient(container);
      // The URL has the form bucket.host/key, with the host taken from the region that SetClient
      // just set and the key URL-encoded in path mode.
      return "https://" + container + "." + QualaBexRegion.URL(region) + "/" + Amazon.Util.AWSSDKUtils.UrlEncode(file, true);
    }

    public virtual int AllowPublicAccess(string container, string file, bool setPublic)
    {
      PutACLRequest putAclRequest;
      GetACLRequest getAclRequest;
      GetACLResponse getAclResponse;

      SetClient(container);
      getAclRequest = new GetACLRequest();
      getAclRequest.BucketName = container;
      getAclRequest.Key = file;

      getAclResponse = client.GetACL(getAclRequest);
      putAclRequest = new PutACLRequest();
      putAclRequest.BucketName = container;
      putAclRequest.Key = file;

      if (setPublic)
      {
        // Making an object public keeps every existing grant and appends a READ grant for the
        // AllUsers group.
        putAclRequest.AccessControlList = getAclResponse.AccessControlList;
        S3Grantee allUsers = new S3Grantee();
        allUsers.URI = "http://acs.amazonaws.com/groups/global/AllUsers";
        putAclRequest.AccessControlList.AddGrant(allUsers, S3Permission.READ);
      }
      else
      {
        // Making it private rebuilds the list with the same owner and every grant except those
        // IsPublicAccess matches.
        putAclRequest.AccessControlList = new S3AccessControlList();
        putAclRequest.AccessControlList.Owner = getAclResponse.AccessControlList.Owner;
        foreach (S3Grant grant in getAclResponse.AccessControlList.Grants)
        {
          if (!IsPublicAccess (grant))
          {
            putAclRequest.AccessControlList.AddGrant(grant.Grantee, grant.Permission);
          }
        }
      }
      client.PutACL(putAclRequest);
      return 0;
    }

    public virtual int CancelTransfer()
    {
      // A non-null putRequest means an upload is running, a non-null getResponse a download;
      // with neither, no transfer is running.
      if (putRequest != null)
      {
        // Handlers are detached before the abort, so progress from the stopping transfer does not
        // reach listeners after the cancel event.
        putRequest.StreamTransferProgress = null;
      }
      else if (getResponse != null)
      {
        getResponse.WriteObjectProgressEvent -= OnWriteObjectProgressEvent;
        RemovePartialDownload();
      }

      // The thread is aborted even if it has already finished, and the state-2 event is raised
      // even when no transfer ran.
      Thread thread = transferThread;
      if (thread != null)
      {
        thread.Abort();
      }

      DoProgressEvent(100, 2);
      return 0;
    }

    public virtual event AWSTransferProgressEventHandler TransferProgress
    {
      add
      {
        // Worker threads and DoProgressEvent invoke this stored delegate.
        progressEventHandler += value;
      }
      remove
      {
        progressEventHandler -= value;
      }
    }

    public virtual int MapError(StorageOp op, string errorCode)
    {
      // Only errorCode decides the result, and op is not read. Unknown codes, null included, map
      // to 90.
      if (errorCode == "InvalidBucketName")
      {
        return 45;
      }
      if (errorCode == "MethodNotAllowed")
      {
        return 45;
      }
      if (errorCode == "NoSuchBucket")
      {
        return 2;
      }
      if (errorCode == "BucketAlreadyOwnedByYou")
      {
        return 52;
      }
      if (errorCode == "BucketAlreadyExists")
      {
        return 52;
      }
      if (errorCode == "PermanentRedirect")
      {
        return 5;
      }
      return 90;
    }
  }
}
