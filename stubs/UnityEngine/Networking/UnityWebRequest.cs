// Stand-in for Unity's UnityWebRequest (UnityEngine.Networking): a real HTTP GET with HttpClient on a background task,
// honouring timeout. With WEB_MIRROR=http://127.0.0.1:PORT set, https://host/path?query is fetched from
// http://127.0.0.1:PORT/host/path?query instead.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    /// <summary>
    /// Unity's UnityWebRequest.Result also has DataProcessingError; this stub has no such member,
    /// so no request here ever reports it.
    /// </summary>
    public enum Result
    {
        InProgress,
        Success,
        ConnectionError,
        ProtocolError
    }

    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly string url;
    private readonly CancellationTokenSource cancel = new();
    private bool disposed;

    private UnityWebRequest(string url)
    {
        this.url = url;
    }

    public static UnityWebRequest Get(string url) => new(url);

    // Seconds; 0 waits as long as it takes.
    public int timeout { get; set; }

    public Result result { get; private set; }

    public long responseCode { get; private set; }

    public string error { get; private set; }

    public DownloadHandler downloadHandler { get; } = new();

    /// <summary>
    /// Each call here starts another fetch, whereas Unity throws InvalidOperationException when a
    /// request is sent a second time.
    /// </summary>
    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        var operation = new UnityWebRequestAsyncOperation();
        if (timeout > 0)
            cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
        Task.Run(async () =>
        {
            await Fetch();
            operation.Finish();
        });
        return operation;
    }

    private async Task Fetch()
    {
        try
        {
            using var response = await Client.GetAsync(Mirrored(url), cancel.Token);
            downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
            responseCode = (long)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                result = Result.Success;
            }
            else
            {
                error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                result = Result.ProtocolError;
            }
        }
        catch (Exception e)
        {
            responseCode = 0;
            error = disposed ? "Request aborted"
                : cancel.IsCancellationRequested ? "Request timeout"
                : "Cannot connect to destination host: " + (e.GetBaseException().Message);
            result = Result.ConnectionError;
        }
    }

    private static string Mirrored(string url)
    {
        var mirror = Environment.GetEnvironmentVariable("WEB_MIRROR");
        const string secure = "https://";
        if (string.IsNullOrEmpty(mirror) || !url.StartsWith(secure, StringComparison.OrdinalIgnoreCase))
            return url;
        return mirror.TrimEnd('/') + "/" + url.Substring(secure.Length);
    }

    public void Dispose()
    {
        disposed = true;
        cancel.Cancel();
    }
}

public class UnityWebRequestAsyncOperation : AsyncOperation
{
    private volatile bool finished;

    internal void Finish() => finished = true;

    public override bool isDone => finished;
}

public class DownloadHandler
{
    public byte[] data { get; internal set; }

    public string text => data == null ? null : Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
}
