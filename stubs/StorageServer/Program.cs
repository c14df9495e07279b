// Stand-in for Google Cloud Storage, which cannot be reached here. A small loopback HTTP server
// that answers only what the Google.Cloud.Storage.V1 client sends for UploadObject (a resumable
// upload), DownloadObject and DeleteObject. Usage: StorageServer HOST:PORT ROOT. Each bucket is a
// folder under ROOT, which must exist beforehand, and each object is one file in it.
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Force.Crc32;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: StorageServer HOST:PORT ROOT");
    return 2;
}
string root = Path.GetFullPath(args[1]);
var uploads = new Dictionary<string, (string Bucket, string Name)>();
var listener = new HttpListener();
listener.Prefixes.Add("http://" + args[0] + "/");
listener.Start();
Console.WriteLine("Listening on " + args[0] + ", root " + root);

while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerRequest request = context.Request;
    HttpListenerResponse response = context.Response;
    Console.WriteLine(request.HttpMethod + " " + request.RawUrl);
    // The path's segments, still escaped, so that an object name's "/" stays within its segment.
    string[] parts = request.Url!.AbsolutePath.Trim('/').Split('/');
    try
    {
        if (request.HttpMethod == "POST" && parts is ["upload", "storage", "v1", "b", var escapedBucket, "o"])
        {
            Stream body = request.Headers["Content-Encoding"] == "gzip" ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream;
            string name = JsonDocument.Parse(body).RootElement.GetProperty("name").GetString()!;
            string bucket = Uri.UnescapeDataString(escapedBucket);
            if (!Directory.Exists(Path.Combine(root, bucket)))
            {
                Answer(response, 404, "The specified bucket does not exist.");
                continue;
            }
            string id = Guid.NewGuid().ToString("N");
            uploads[id] = (bucket, name);
            // Real Cloud Storage shows an object only after its upload is finished, but this stub
            // creates the empty file at once, so the object exists and can be read or deleted
            // mid-upload.
            File.WriteAllBytes(ObjectPath(bucket, name), []);
            response.AddHeader("Location", "http://" + args[0] + "/upload/storage/v1/b/" + Uri.EscapeDataString(bucket) + "/o?uploadType=resumable&upload_id=" + id);
            Answer(response, 200, null);
        }
        else if (request.HttpMethod == "PUT" && uploads.TryGetValue(request.QueryString["upload_id"] ?? "", out var upload))
        {
            // A chunk: "bytes FIRST-LAST/TOTAL", or "bytes */TOTAL" when nothing is left to send.
            string range = request.Headers["Content-Range"] ?? "bytes */*";
            string path = ObjectPath(upload.Bucket, upload.Name);
            long length;
            using (FileStream file = new FileStream(path, FileMode.Open))
            {
                string[] span = range.Substring(6).Split('/')[0].Split('-');
                file.Position = span[0] == "*" ? file.Length : long.Parse(span[0]);
                request.InputStream.CopyTo(file);
                file.SetLength(file.Position);
                length = file.Length;
            }
            if (range.EndsWith("/*") || long.Parse(range.Split('/')[1]) > length)
            {
                if (length > 0)
                {
                    response.AddHeader("Range", "bytes=0-" + (length - 1));
                }
                Answer(response, 308, null);
                continue;
            }
            uploads.Remove(request.QueryString["upload_id"]!);
            AnswerObject(response, upload.Bucket, upload.Name, File.ReadAllBytes(path));
        }
        else if (parts is ["b", var b, "o", var o] && (request.HttpMethod == "GET" || request.HttpMethod == "DELETE"))
        {
            string bucket = Uri.UnescapeDataString(b), name = Uri.UnescapeDataString(o);
            string path = ObjectPath(bucket, name);
            if (!File.Exists(path))
            {
                Answer(response, 404, "No such object: " + bucket + "/" + name);
            }
            else if (request.HttpMethod == "DELETE")
            {
                File.Delete(path);
                Answer(response, 204, null);
            }
            else
            {
                // A GET on this path from the real JSON API returns object metadata unless
                // alt=media is given, while this stub always sends the content and ignores the
                // query.
                byte[] data = File.ReadAllBytes(path);
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data);
                response.Close();
            }
        }
        else
        {
            Answer(response, 404, "Not served by this stand-in: " + request.HttpMethod + " " + request.RawUrl);
        }
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex);
        Answer(response, 500, ex.Message);
    }
}

// The object's file: its name escaped, so that "/" and a leading "/" stay within the bucket folder.
string ObjectPath(string bucket, string name) => Path.Combine(root, bucket, Uri.EscapeDataString(name));

static void AnswerObject(HttpListenerResponse response, string bucket, string name, byte[] data)
{
    byte[] crc = BitConverter.GetBytes(Crc32CAlgorithm.Compute(data));
    if (BitConverter.IsLittleEndian)
    {
        Array.Reverse(crc);
    }
    // The metadata holds only these fields, whereas real objects also carry others such as
    // generation and md5Hash.
    Answer(response, 200, null, JsonSerializer.Serialize(new
    {
        kind = "storage#object",
        bucket,
        name,
        size = data.Length.ToString(),
        crc32c = Convert.ToBase64String(crc),
    }));
}

static void Answer(HttpListenerResponse response, int status, string? error, string? json = null)
{
    response.StatusCode = status;
    if (error != null)
    {
        json = JsonSerializer.Serialize(new { error = new { code = status, message = error } });
    }
    if (json != null)
    {
        byte[] body = System.Text.Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
    response.Close();
}
