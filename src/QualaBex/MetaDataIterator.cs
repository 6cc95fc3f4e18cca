/*
 * Lists one stored object's headers and then its user metadata as name/value pairs, from a single
 * metadata request made on the first call of a round. retrievalState orders the walk: 0 before the
 * request, 1 while headers remain, and 2 while user metadata remains. After the last pair the
 * response is released and the state returns to 0, so the next call fetches the metadata again.
 * Dispose releases a response still held partway through a walk.
 */
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace QualaBex
{
	internal class MetaDataIterator : IAwsMetaDataIterator
	{
        private string bucket;
        private string file;
        private AmazonS3Client client;
        private GetObjectMetadataResponse response;
        private IEnumerator<string> headers;
        private IEnumerator<string> metaData;
        private int retrievalState;

        public MetaDataIterator(AmazonS3Client client, string container, string file)
        {
            this.client = client;
            this.bucket = container;
            this.file = file;
        }

        /// <summary>
        /// Fetches the metadata once, then returns each header and each user metadata entry as a
        /// boxed KeyValuePair; null after the last, releasing the response.
        /// </summary>
        public virtual ValueType NextMetaData()
        {
            if (this.retrievalState == 0)
            {
                GetObjectMetadataRequest request = new GetObjectMetadataRequest();
                request.BucketName = this.bucket;
                request.Key = this.file;
                // If the request throws, the state stays 0, so the next call retries the request.
                this.response = this.client.GetObjectMetadata(request);
                this.headers = this.response.Headers.Keys.GetEnumerator();
                this.metaData = this.response.Metadata.Keys.GetEnumerator();
                this.retrievalState = 1;
            }
            if (this.retrievalState == 1)
            {
                if (this.headers.MoveNext())
                {
                    // Each value is looked up by the enumerated key. The pair is boxed into the
                    // ValueType return, so callers must unbox it as KeyValuePair<string, string>.
                    return new KeyValuePair<string, string>(this.headers.Current, this.response.Headers[this.headers.Current]);
                }
                this.retrievalState = 2;
            }
            // An object without headers passes from state 1 to 2 in the same call. One with no
            // headers and no metadata returns null on the very first call.
            if (this.retrievalState == 2 && this.metaData.MoveNext())
            {
                return new KeyValuePair<string, string>(this.metaData.Current, this.response.Metadata[this.metaData.Current]);
            }
            this.ReleaseResponse();
            this.retrievalState = 0;
            return null;
        }

        private void ReleaseResponse()
        {
            IDisposable disposable = this.response as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
            this.response = null;
        }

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
