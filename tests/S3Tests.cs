using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;
using static Calls;
using static Host;

[Collection("stand-ins")]
public class S3Tests
{
    /// <summary>
    /// "qb-" plus 20 hex digits makes a 23-character lowercase name, within the 3 to 63 characters
    /// that S3 allows.
    /// </summary>
    private readonly string bucket = "qb-" + Guid.NewGuid().ToString("N").Substring(0, 20);
    private readonly string folder = Folder();
    /// <summary>
    /// The progress callback fills this list and may run on another thread, so it and FinalStatuses
    /// lock it.
    /// </summary>
    private readonly List<int> statuses = new List<int>();

    public S3Tests()
    {
        // A nonzero handle means the connection succeeded. Otherwise errorMessage becomes the
        // failure text.
        Assert.True(Call("ConnectToS3", "AKIDEXAMPLE", "secret") != 0, Output("errorMessage"));
        // Only the status is kept; percentDone is ignored.
        Host.OnProgress = (percentDone, status) => { lock (statuses) statuses.Add(status); };
    }

    private string Local(string name, string text = null)
    {
        string path = Path.Combine(folder, name);
        // Text is written only when given, so the same helper also names download targets.
        if (text != null)
            File.WriteAllText(path, text);
        return path;
    }

    private void MakeBucketWith(params string[] keys)
    {
        Assert.Equal(0, Call("CreateContainer", bucket, "us-east-1"));
        // Each key is uploaded synchronously from the same local file, rewritten just before, so
        // key k holds "content of k".
        foreach (string key in keys)
            Assert.Equal(0, Call("UploadFile", Local("up.txt", "content of " + key), bucket, key, 0, 0));
    }

    /// <summary>Waits until the host's progress method has been given a final status.</summary>
    private List<int> FinalStatuses()
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Polls for up to 20 seconds until any nonzero status arrives, then returns a copy taken
        // under the lock.
        while (watch.Elapsed.TotalSeconds < 20)
        {
            lock (statuses)
                if (statuses.Any(s => s != 0))
                    return new List<int>(statuses);
            Thread.Sleep(50);
        }
        throw new TimeoutException("no final progress");
    }

    [Fact]
    public void GetAWSRegionListsEachRegionOnceThenStartsOver()
    {
        List<string> names = new List<string>();
        string first = null;
        // The listing ends when the call returns anything other than 1. The cap of 500 stops the
        // loop if that never happens.
        while (Call("GetAWSRegion") == 1 && names.Count < 500)
        {
            names.Add(Output("systemName"));
            first = first ?? Output("displayName");
        }
        Assert.Equal(1, names.Count(n => n == "us-east-1"));
        Assert.Contains("eu-west-1", names);
        Assert.DoesNotContain("cn-north-1", names);
        Assert.Equal("qualabex-test", names.Last());
        Assert.Equal(names.Count, names.Distinct().Count());
        // After the end, the next call starts again from the first region.
        Assert.Equal(1, Call("GetAWSRegion"));
        Assert.Equal(first, Output("displayName"));
    }

    /// <summary>
    /// Port 5056 answers but rejects the key, which gives an S3 error code. Port 1 cannot be
    /// reached, so there is a message but no code.
    /// </summary>
    [Theory]
    [InlineData("https://127.0.0.1:5056", "InvalidAccessKeyId")]
    [InlineData("https://127.0.0.1:1", "")]
    public void ConnectToS3FailsWhenTheServerRefusesOrCannotBeReached(string server, string errorCode)
    {
        string endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3");
        // The variable is restored in finally so that later tests connect to the usual endpoint.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", server);
        try
        {
            Assert.Equal(0, Call("ConnectToS3", "AKIDEXAMPLE", "secret"));
            Assert.NotEqual("", Output("errorMessage"));
            Assert.Equal(errorCode, Output("errorCode"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", endpoint);
        }
    }

    [Fact]
    public void ContainersAreCreatedListedAndDeleted()
    {
        Assert.Equal(0, Call("CreateContainer", bucket, "us-east-1"));
        Dictionary<string, string> regions = new Dictionary<string, string>();
        while (Call("GetContainer") == 1)
            regions[Output("container")] = Output("regionDisplayName") + "/" + Output("regionSystemName");
        Assert.Equal("US East (N. Virginia)/us-east-1", regions[bucket]);
        Assert.Equal(1, Call("GetContainer"));
        while (Call("GetContainer") == 1) { }
        Assert.Equal(0, Call("DeleteContainer", bucket));
        // Deleting again returns 2 with the service's NoSuchBucket code.
        Assert.Equal(2, Call("DeleteContainer", bucket));
        Assert.Equal("NoSuchBucket", Output("errorCode"));
    }

    [Fact]
    public void ARefusedNameLeavesTheRegionUsable()
    {
        MakeBucketWith("a.txt");
        // "ab" is shorter than the three characters a bucket name needs, so the call returns 45.
        // The later calls show the connection still works for existing and new buckets.
        Assert.Equal(45, Call("CreateContainer", "ab", "us-east-1"));
        Assert.Equal("InvalidBucketName", Output("errorCode"));
        Assert.NotEqual("", Output("errorMessage"));
        Assert.Equal(1, Call("FileExists", bucket, "a.txt"));
        Assert.Equal(0, Call("CreateContainer", bucket + "-2", "us-east-1"));
    }

    [Fact]
    public void GetNextFileListsFoldersThenFilesThenStartsOver()
    {
        MakeBucketWith("top.txt", "docs/a.txt");
        Assert.Equal(0, Call("CreateFolder", bucket, "empty"));
        // With prefix "", folders come first, then files. A folder reports all its numbers as 0.
        Assert.Equal(1, Call("GetNextFile", bucket, ""));
        Assert.Equal("docs", Output("file"));
        Assert.Contains(" isFolder=1 modifiedDate=0 modifiedTime=0 loSize=0 ", Printed);
        Assert.Equal(1, Call("GetNextFile", bucket, ""));
        Assert.Equal("empty", Output("file"));
        Assert.Equal(1, Call("GetNextFile", bucket, ""));
        Assert.Equal("top.txt", Output("file"));
        // The date is yyyyMMdd in local time. The 18 bytes of "content of top.txt" give loSize=18
        // and highSize=0.
        Assert.Contains(" isFolder=0 modifiedDate=" + DateTime.Now.ToString("yyyyMMdd") + " ", Printed);
        Assert.Contains(" loSize=" + "content of top.txt".Length + " highSize=0", Printed);
        // 0 marks the end; the next call with the same prefix starts over.
        Assert.Equal(0, Call("GetNextFile", bucket, ""));
        // A folder prefix lists the keys below it by their names relative to it.
        Assert.Equal(1, Call("GetNextFile", bucket, "docs"));
        Assert.Equal("a.txt", Output("file"));
        Assert.Equal(0, Call("GetNextFile", bucket, "docs"));
        // Once deleted, the empty folder no longer appears.
        Assert.Equal(0, Call("DeleteFolder", bucket, "empty"));
        Assert.Equal(1, Call("GetNextFile", bucket, ""));
        Assert.Equal("docs", Output("file"));
        Assert.Equal(1, Call("GetNextFile", bucket, ""));
        Assert.Equal("top.txt", Output("file"));
        Assert.Equal(0, Call("GetNextFile", bucket, ""));
    }

    [Fact]
    public void FilesAreUploadedAndDownloadedInBothModes()
    {
        MakeBucketWith("plain.txt");
        Assert.Equal(0, Call("UploadFile", Local("secret.txt", "sealed"), bucket, "sealed.txt", 0, 1));
        Assert.Equal(0, Call("DownloadFile", bucket, "sealed.txt", Local("sealed.txt"), 0));
        Assert.Equal("sealed", File.ReadAllText(Local("sealed.txt")));
        // With the first number 1, the call returns 0 at once and success arrives as the final
        // status 1.
        Assert.Equal(0, Call("UploadFile", Local("async.txt", "in the background"), bucket, "async.txt", 1, 0));
        Assert.Equal(new[] { 1 }, FinalStatuses().Where(s => s != 0));
        // Cleared so that the upload's final status is not counted for the download.
        statuses.Clear();
        Assert.Equal(0, Call("DownloadFile", bucket, "async.txt", Local("back.txt"), 1));
        Assert.Equal(new[] { 1 }, FinalStatuses().Where(s => s != 0));
        Assert.Equal("in the background", File.ReadAllText(Local("back.txt")));
        // A missing bucket fails with 2.
        Assert.Equal(2, Call("DownloadFile", "qb-no-such-bucket-here", "x", Local("none.txt"), 0));
    }

    [Fact]
    public void AFailedAsynchronousTransferFillsTheErrorBuffers()
    {
        MakeBucketWith();
        string missing = Local("missing.txt");
        // The call itself does not refuse a missing local file. The failure arrives as status 3,
        // and the error buffers given with the call are filled afterwards.
        Assert.Equal(0, Call("UploadFile", missing, bucket, "missing.txt", 1, 0));
        Assert.Equal(new[] { 3 }, FinalStatuses().Where(s => s != 0));
        Assert.Contains("missing.txt", Output("errorMessage"));
        Assert.Equal("", Output("errorCode"));
    }

    [Fact]
    public void CancelTransferStopsADownloadAndRemovesItsFile()
    {
        // With nothing running, cancelling succeeds and leaves no message.
        Assert.Equal(0, Call("CancelTransfer"));
        Assert.Equal("", Output("errorMessage"));
        MakeBucketWith();
        // 40 MiB of zeros makes the download last long enough for the cancel to reach it.
        File.WriteAllBytes(Local("big.bin"), new byte[40 * 1024 * 1024]);
        Assert.Equal(0, Call("UploadFile", Local("big.bin"), bucket, "big.bin", 0, 0));
        Assert.Equal(0, Call("DownloadFile", bucket, "big.bin", Local("copy.bin"), 1));
        Assert.Equal(0, Call("CancelTransfer"));
        Assert.Contains(2, FinalStatuses());
        // Waits so that a late status 3 would be seen. A cancel must report 2, leave no error and
        // remove the partial file.
        Thread.Sleep(500);
        Assert.DoesNotContain(3, statuses);
        Assert.Equal("", Output("errorMessage"));
        Assert.False(File.Exists(Local("copy.bin")));
    }

    [Fact]
    public void DeleteFileRemovesOnlyThatFile()
    {
        MakeBucketWith("a.txt", "a.txt.bak");
        Assert.Equal(1, Call("FileExists", bucket, "a.txt"));
        Assert.Equal(0, Call("DeleteFile", bucket, "a.txt"));
        Assert.Equal(0, Call("FileExists", bucket, "a.txt"));
        // Deleting a.txt leaves a.txt.bak, so the whole key must match, not only a prefix.
        Assert.Equal(1, Call("FileExists", bucket, "a.txt.bak"));
    }

    [Fact]
    public void UrlsPointAtTheFile()
    {
        MakeBucketWith("shared.txt");
        // Neither URL call sets the printed result, so only url is checked, and the temporary URL
        // must fetch the file's content.
        Call("GetTemporaryURL", bucket, "shared.txt", 0, 1, 0);
        Assert.Equal("content of shared.txt", new WebClient().DownloadString(Output("url")));
        Call("GetPermanentURL", bucket, "shared.txt");
        Assert.Equal("https://" + bucket + ".127.0.0.1:5055/shared.txt", Output("url"));
    }

    [Fact]
    public void PublicAccessIsGrantedAndRemoved()
    {
        MakeBucketWith("open.txt");
        Assert.Equal(0, Call("HasPublicAccess", bucket, "open.txt"));
        // Granting is the first call of a new connection.
        Assert.True(Call("ConnectToS3", "AKIDEXAMPLE", "secret") != 0, Output("errorMessage"));
        // 1 grants public access and 0 removes it, as HasPublicAccess confirms.
        Assert.Equal(0, Call("AllowPublicAccess", bucket, "open.txt", 1));
        Assert.Equal(1, Call("HasPublicAccess", bucket, "open.txt"));
        Assert.Equal(0, Call("AllowPublicAccess", bucket, "open.txt", 0));
        Assert.Equal(0, Call("HasPublicAccess", bucket, "open.txt"));
    }

    [Fact]
    public void MetaDataIsSetReadListedAndRemoved()
    {
        MakeBucketWith("meta.txt");
        Assert.Equal(0, Call("SetMetaData", bucket, "meta.txt", "owner", "me"));
        Assert.Equal(0, Call("SetAllMetaData", bucket, "meta.txt", "Content-Type\u0002text/plain\u0002team\u0002blue"));
        // User keys are read back with the x-amz-meta- prefix, and owner survives SetAllMetaData.
        Assert.Equal(0, Call("GetMetaData", bucket, "meta.txt", "x-amz-meta-owner"));
        Assert.Equal("me", Output("value"));
        Assert.Equal(0, Call("GetMetaData", bucket, "meta.txt", "Content-Type"));
        Assert.Equal("text/plain", Output("value"));
        List<string> pairs = new List<string>();
        while (Call("GetNextMetaData", bucket, "meta.txt") == 1)
            pairs.Add(Output("key") + "=" + Output("value"));
        Assert.Contains("Content-Type=text/plain", pairs);
        // The two user pairs come last but in no fixed order, so they are sorted before comparing.
        Assert.Equal(new[] { "x-amz-meta-owner=me", "x-amz-meta-team=blue" }, pairs.Skip(pairs.Count - 2).OrderBy(p => p));
        // After the end, the listing starts over with its first pair.
        Assert.Equal(1, Call("GetNextMetaData", bucket, "meta.txt"));
        Assert.Equal(pairs[0], Output("key") + "=" + Output("value"));
        while (Call("GetNextMetaData", bucket, "meta.txt") == 1) { }
        Assert.Equal(0, Call("RemoveMetaData", bucket, "meta.txt", "x-amz-meta-owner"));
        // A removed key still returns 0, now with an empty value, and the other keys remain.
        Assert.Equal(0, Call("GetMetaData", bucket, "meta.txt", "x-amz-meta-owner"));
        Assert.Equal("", Output("value"));
        Assert.Equal(0, Call("GetMetaData", bucket, "meta.txt", "x-amz-meta-team"));
        Assert.Equal("blue", Output("value"));
    }
}
