/*
 * Walks the entries directly under one folder of an S3 bucket, one per NextFile call, fetching
 * listing pages of up to 1000 keys with "/" as the delimiter. Each page yields its subfolder
 * prefixes first and then its object keys, with names made relative to the folder. The page and
 * the enumerators over it are shared state between calls, so a walk must be driven by one caller.
 * When the last page is used up, NextFile releases the response and returns null, and the next
 * call starts a new listing from the first page.
 */
using System;
using System.Collections.Generic;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace QualaBex
{
	internal class FileIterator : IAwsFileIterator, IDisposable
	{
        /// <summary>
        /// Enumerators over the current page's keys and folder prefixes; doingFolders stays true
        /// while prefixes of this page are still being returned.
        /// </summary>
        private IEnumerator<S3Object> objects;
        private IEnumerator<string> folders;
        private bool doingFolders;
        /// <summary>
        /// The page being walked; null means no walk is in progress, so the next NextFile call
        /// lists from the start.
        /// </summary>
        private ListObjectsResponse response;
        private string bucket;
        private string parentFolder;
        private AmazonS3Client client;

        public FileIterator(AmazonS3Client client, string container, string folder)
        {
            this.client = client;
            this.bucket = container;
            // The trailing "/" makes folder "a/b" list the children of "a/b/" rather than sibling
            // keys such as "a/bc"; an empty folder lists the bucket's top level.
            if (!string.IsNullOrEmpty(folder) && !folder.EndsWith("/"))
            {
                folder += "/";
            }
            this.parentFolder = folder;
        }

        public virtual FileInfo NextFile()
        {
            // Set whenever response holds a page whose enumerators haven't been built yet.
            bool newPage = false;
            if (this.response == null)
            {
                this.response = this.ListFiles(0, null);
                newPage = true;
            }
            while (true)
            {
                if (newPage)
                {
                    this.folders = this.response.CommonPrefixes.GetEnumerator();
                    this.objects = this.response.S3Objects.GetEnumerator();
                    // A page without prefixes goes straight to its objects.
                    this.doingFolders = this.response.CommonPrefixes.Count > 0;
                    this.folders.Reset();
                    this.objects.Reset();
                    newPage = false;
                }
                if (this.doingFolders)
                {
                    if (this.folders.MoveNext())
                    {
                        FileInfo fileInfo = new FileInfo();
                        string prefix = this.folders.Current;
                        fileInfo.name = prefix;
                        // Folder prefixes end in the delimiter; trimming it and the parent prefix
                        // leaves only the child name, e.g. "a/b/c/" under "a/b/" gives "c". The
                        // prefix is the one requested: a server may leave an empty one out of its
                        // answer.
                        if (prefix.EndsWith("/"))
                        {
                            fileInfo.name = fileInfo.name.Substring(0, fileInfo.name.Length - 1);
                        }
                        if (fileInfo.name.StartsWith(this.parentFolder))
                        {
                            fileInfo.name = fileInfo.name.Substring(this.parentFolder.Length);
                        }
                        fileInfo.isFolder = true;
                        return fileInfo;
                    }
                    // Once this page's prefixes run out it moves to its objects and doesn't return
                    // to prefixes until a new page is loaded.
                    this.doingFolders = false;
                }
                while (this.objects.MoveNext())
                {
                    // Keys ending in "/" are skipped, such as a placeholder key "a/b/" listed
                    // under "a/b/", which would otherwise come back with an empty name.
                    if (!this.objects.Current.Key.EndsWith("/"))
                    {
                        S3Object s3Object = this.objects.Current;
                        FileInfo fileInfo = new FileInfo();
                        fileInfo.name = s3Object.Key;
                        if (fileInfo.name.StartsWith(this.parentFolder))
                        {
                            fileInfo.name = fileInfo.name.Substring(this.parentFolder.Length);
                        }
                        fileInfo.isFolder = false;
                        // Only objects set a time and size; folder entries keep a null time and
                        // size 0.
                        fileInfo.lastModified = s3Object.LastModified;
                        fileInfo.size = s3Object.Size;
                        return fileInfo;
                    }
                }
                // A null NextMarker ends the walk; otherwise the next page resumes after that
                // marker. A page with nothing to return just loops on to the next one.
                if (this.response.NextMarker == null)
                {
                    break;
                }
                this.response = this.ListFiles(0, this.response.NextMarker);
                newPage = true;
            }
            // Clearing response makes the call after this null start a fresh listing.
            IDisposable disposable = this.response as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
            this.response = null;
            return null;
        }

        /// <summary>
        /// Probes for any key under parentFolder + folder + "/", asking for at most one; for
        /// example "c" under "a/b/" probes "a/b/c/". The response is disposed even when the request
        /// throws, and the exception still propagates.
        /// </summary>
        private bool IsFolder(string folder)
        {
            ListObjectsRequest listObjectsRequest = new ListObjectsRequest();
            listObjectsRequest.BucketName = this.bucket;
            if (!folder.EndsWith("/"))
            {
                folder += "/";
            }
            listObjectsRequest.Prefix = this.parentFolder + folder;
            listObjectsRequest.MaxKeys = 1;
            ListObjectsResponse listObjectsResponse = null;
            bool result;
            try
            {
                listObjectsResponse = this.client.ListObjects(listObjectsRequest);
                result = (listObjectsResponse.S3Objects.Count > 0);
            }
            finally
            {
                IDisposable disposable = listObjectsResponse as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            return result;
        }

        private ListObjectsResponse ListFiles(int howMany)
        {
            return this.ListFiles(howMany, null);
        }

        private ListObjectsResponse ListFiles()
        {
            return this.ListFiles(0, null);
        }

        /// <summary>
        /// howMany 0 means 1000 keys per page. When nextFile is given it becomes the Marker, so the
        /// listing resumes after that key. The "/" delimiter groups deeper keys into
        /// CommonPrefixes, so only direct children come back.
        /// </summary>
        private ListObjectsResponse ListFiles(int howMany, string nextFile)
        {
            ListObjectsRequest listObjectsRequest = new ListObjectsRequest();
            listObjectsRequest.BucketName = this.bucket;
            listObjectsRequest.Prefix = this.parentFolder;
            listObjectsRequest.Delimiter = "/";
            listObjectsRequest.MaxKeys = (howMany == 0) ? 1000 : howMany;
            if (nextFile != null)
            {
                listObjectsRequest.Marker = nextFile;
            }
            return this.client.ListObjects(listObjectsRequest);
        }

        /// <summary>
        /// Disposes the current page if it is disposable and clears it, so a later NextFile call
        /// starts over.
        /// </summary>
        private void ReleaseResponse()
        {
            IDisposable disposable = this.response as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
            this.response = null;
        }

        /// <summary>
        /// Only the explicit Dispose path (disposing true) releases the page.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResponse();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
