/*
 * Checks the HTTP request functions against a local HttpListener that answers exactly one request.
 * Each test compares what the server received (method, path, headers, body) with the arguments
 * given to Call, and checks what comes back in responseOut or errorOutStr. Each test builds its
 * own Server on a free loopback port, so no two tests share a listener. The values a server
 * recorded are complete only after Text has waited for its request.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static Calls;
using static Host;

/// <summary>
/// Sharing one xUnit collection with the mail and S3 tests keeps these classes from running in
/// parallel with each other.
/// </summary>
[Collection("stand-ins")]
public class HttpTests
{
    /// <summary>A local server that answers one request and keeps what it received.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Task served;
        public readonly string Url;
        public string Method, RawUrl;
        public NameValueCollection Headers;
        public byte[] Body;

        public Server(int status, string answer, bool gzip = false)
        {
            // Binding to port 0 lets the system pick a free port. The probe is then stopped so
            // that HttpListener can take that port under its prefix.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // GetContext is called once, so a second request to this server would never be
            // answered.
            served = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                Method = context.Request.HttpMethod;
                RawUrl = context.Request.RawUrl;
                Headers = context.Request.Headers;
                MemoryStream body = new MemoryStream();
                // The whole request body is read before replying, so Body is set once the task
                // ends.
                context.Request.InputStream.CopyTo(body);
                Body = body.ToArray();
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                if (gzip)
                {
                    MemoryStream packed = new MemoryStream();
                    // The GZipStream must be closed before packed.ToArray, or the compressed data
                    // would lack its final block.
                    using (GZipStream zip = new GZipStream(packed, CompressionMode.Compress))
                        zip.Write(bytes, 0, bytes.Length);
                    bytes = packed.ToArray();
                    context.Response.AddHeader("Content-Encoding", "gzip");
                }
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
        }

        /// <summary>
        /// Waits up to five seconds for the request. If none arrived, Body is still null and
        /// GetString throws, which fails the test.
        /// </summary>
        public string Text { get { served.Wait(5000); return Encoding.UTF8.GetString(Body); } }

        public void Dispose() { listener.Close(); }
    }

    private static string Basic(string user, string password)
    {
        // Builds the header of Basic authentication: "Basic " followed by the Base64 of
        // "user:password" in UTF-8.
        return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
    }

    [Fact]
    public void MakeHttpWebRequestExtPWPostsAndReturnsTheResponse()
    {
        using (Server server = new Server(200, "{\"ok\":true}"))
        {
            // Method 1 sends a POST. The fourth argument is appended to the server URL, and the
            // last field is split into header name and value pairs.
            Assert.Equal(0, Call("MakeHttpWebRequestExtPW", server.Url, 1, "name=value", "items?id=7", "application/x-www-form-urlencoded", "user", "secret", "Accept|application/json|X-Trace|abc"));
            Assert.Equal("{\"ok\":true}", Output("responseOut"));
            Assert.Equal("name=value", server.Text);
            Assert.Equal("POST", server.Method);
            Assert.Equal("/items?id=7", server.RawUrl);
            Assert.Equal("application/x-www-form-urlencoded", server.Headers["Content-Type"]);
            Assert.Equal("application/json", server.Headers["Accept"]);
            Assert.Equal("abc", server.Headers["X-Trace"]);
            Assert.Equal(Basic("user", "secret"), server.Headers["Authorization"]);
        }
    }

    /// <summary>
    /// 0, 2, 3 and 4 choose GET, PUT, DELETE and PATCH. 104 still sends PATCH like 4; adding 100
    /// changes only the certificate check, as a later test shows.
    /// </summary>
    [Theory]
    [InlineData(0, "GET", "")]
    [InlineData(2, "PUT", "put body")]
    [InlineData(3, "DELETE", "")]
    [InlineData(4, "PATCH", "patch body")]
    [InlineData(104, "PATCH", "patch body")]
    public void MakeHttpWebRequestExtPWUsesTheMethod(int methodIn, string method, string postData)
    {
        using (Server server = new Server(204, ""))
        {
            // Empty user and password must send no Authorization header, and a 204 with no body
            // still counts as success. responseOut becomes the failure text.
            Assert.True(0 == Call("MakeHttpWebRequestExtPW", server.Url, methodIn, postData, "", "", "", "", ""), Output("responseOut"));
            Assert.Equal(postData, server.Text);
            Assert.Equal(method, server.Method);
            Assert.Null(server.Headers["Authorization"]);
        }
    }

    [Fact]
    public void AGzipResponseIsDecompressed()
    {
        using (Server server = new Server(200, "packed text", gzip: true))
        {
            Assert.Equal(0, Call("MakeHttpWebRequestExtPW", server.Url, 0, "", "", "", "", "", ""));
            Assert.Equal("packed text", Output("responseOut"));
        }
    }

    [Fact]
    public void MakeHttpWebRequestToFileExtPWSavesTheBody()
    {
        string file = Path.Combine(Folder(), "saved.txt");
        using (Server server = new Server(200, "file body"))
        {
            // Here the response goes to the file named in the last field instead of a buffer.
            Assert.Equal(0, Call("MakeHttpWebRequestToFileExtPW", server.Url, 0, "", "report", "", "u", "p", "", file));
            Assert.Equal("GET", server.Method);
            Assert.Equal("/report", server.RawUrl);
            Assert.Equal(Basic("u", "p"), server.Headers["Authorization"]);
            Assert.Equal("file body", File.ReadAllText(file));
        }
    }

    [Fact]
    public void HttpUploadFilePWSendsTheFileAsAPart()
    {
        string file = Path.Combine(Folder(), "notes.txt");
        File.WriteAllText(file, "file content");
        using (Server server = new Server(200, "stored"))
        {
            // The arguments are URL, local file, form field name, content type, relative path,
            // user, password and headers.
            Assert.Equal(0, Call("HttpUploadFilePW", server.Url, file, "upload", "text/plain", "files", "user", "pw", "X-Trace|9"));
            Assert.Equal("stored", Output("responseOut"));
            string body = server.Text;
            Assert.Equal("POST", server.Method);
            Assert.Equal("/files", server.RawUrl);
            Assert.StartsWith("multipart/form-data; boundary=", server.Headers["Content-Type"]);
            // The client chooses the boundary, so the test reads it from Content-Type. It then
            // compares the exact body: one part with the file name and type, then the closing
            // boundary.
            string boundary = server.Headers["Content-Type"].Substring("multipart/form-data; boundary=".Length);
            Assert.Equal("--" + boundary + "\r\nContent-Disposition: form-data; name=\"upload\"; filename=\"notes.txt\"\r\nContent-Type: text/plain\r\n\r\nfile content\r\n--" + boundary + "--\r\n", body);
            Assert.Equal(Basic("user", "pw"), server.Headers["Authorization"]);
            Assert.Equal("9", server.Headers["X-Trace"]);
        }
    }

    [Fact]
    public void ARefusedRequestReturnsMinusOneWithTheStatus()
    {
        using (Server server = new Server(404, "missing"))
        {
            // A 404 makes the call return -1. responseOut then holds an error text with the status
            // code and the WebException status name.
            Assert.Equal(-1, Call("MakeHttpWebRequestExtPW", server.Url, 0, "", "", "", "", "", ""));
            Assert.Contains("(404)", Output("responseOut"));
            Assert.Contains("\"status\": \"ProtocolError\"", Output("responseOut"));
        }
        string file = Path.Combine(Folder(), "saved.txt");
        using (Server server = new Server(500, "broken"))
        {
            // In the file form the error goes to errorOutStr, and no file is created.
            Assert.Equal(-1, Call("MakeHttpWebRequestToFileExtPW", server.Url, 0, "", "", "", "", "", "", file));
            Assert.Contains("(500)", Output("errorOutStr"));
            Assert.False(File.Exists(file));
        }
    }

    [Fact]
    public unsafe void ALongerResponseIsCutAndItsLengthReturned()
    {
        string answer = new string('x', 1500);
        using (Server server = new Server(200, answer))
        {
            // The return value is the full length of the response, while the buffer keeps
            // BufferSize - 1 characters. This assert relies on 1500 being more than BufferSize.
            Assert.Equal(1500, Call("MakeHttpWebRequestExtPW", server.Url, 0, "", "", "", "", "", ""));
            Assert.Equal(answer.Substring(0, Host.BufferSize - 1), Output("responseOut"));
        }
        // One exactly as long as the buffer is cut as well, leaving the byte after the buffer alone.
        using (Server server = new Server(200, new string('x', BufferSize)))
        {
            // Module1 is called directly, so the test holds the responseOut pointer and can place
            // a marker just past the BufferSize bytes it passes in.
            Outputs.Clear();
            sbyte* response = Out("responseOut");
            response[BufferSize] = (sbyte)'#';
            Assert.Equal(BufferSize, Module1.MakeHttpWebRequestExtPW(In(server.Url), 0, In(""), In(""), In(""), In(""), In(""), In(""), BufferSize, response));
            Assert.Equal((sbyte)'#', response[BufferSize]);
            Assert.Equal(BufferSize - 1, Output("responseOut").Length);
        }
    }

    [Fact]
    public void MethodsFrom100SkipTheCertificateCheck()
    {
        // The S3 stand-in's certificate names 127.0.0.1, not localhost.
        Assert.Equal(-1, Call("MakeHttpWebRequestExtPW", "https://localhost:5055/", 0, "", "", "", "", "", ""));
        Assert.Contains("\"status\": \"TrustFailure\"", Output("responseOut"));
        // Method 100 skips the certificate check. The result only has to be at least 0, because a
        // response longer than the buffer returns its length instead.
        Assert.True(Call("MakeHttpWebRequestExtPW", "https://localhost:5055/", 100, "", "", "", "", "", "") >= 0);
        Assert.Contains("ListAllMyBucketsResult", Output("responseOut"));
    }

    [Fact]
    public void AnUnreachableAddressReturnsMinusOne()
    {
        // Nothing listens on port 1, so the connection is refused.
        Assert.Equal(-1, Call("MakeHttpWebRequestExtPW", "http://127.0.0.1:1/", 0, "", "", "", "", "", ""));
        Assert.Contains("\"status\": \"ConnectFailure\"", Output("responseOut"));
    }
}
