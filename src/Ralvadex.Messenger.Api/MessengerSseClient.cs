/*
 * Keeps a long-lived Server-Sent Events connection to the messenger events endpoint and turns each
 * event into a (type, JSON) callback. Start cancels any previous run and launches RunAsync on the
 * thread pool under a new generation number. Stop and Start both bump that number, so a loop left
 * over from an earlier start can finish without raising events. RunAsync reads the bearer token
 * and base URL from SessionStore, refreshes the token on 401 through the injected callback, parses
 * the stream line by line, and reconnects with exponential backoff after errors or 45 seconds of
 * silence. Events fire on a pool thread, except the "stopped" raised by Stop itself.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ralvadex.Messenger.Core.Logging;

namespace Ralvadex.Messenger.Api;

/// <summary>SSE GET /bff/api/messenger/events с авто-reconnect.</summary>
public sealed class MessengerSseClient : IAsyncDisposable
{
    private readonly SessionStore _session;
    /// <summary>
    /// Called once per connection attempt, and its result is disposed after that attempt, so it
    /// must return a client that may be disposed each time.
    /// </summary>
    private readonly Func<HttpClient> _httpFactory;
    /// <summary>
    /// Optional; returns true when a new access token was obtained. Without it, a 401 is handled
    /// like a failed refresh and retried with backoff.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>>? _refreshAccessToken;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Incremented by Start and Stop; each loop keeps the value it started with and raises events
    /// only while that value is still current.
    /// </summary>
    private int _generation;

    /// <summary>Без данных дольше этого времени — переподключение.</summary>
    private const int IdleTimeoutMs = 45_000;

    public event Action<string, JsonElement>? EventReceived;
    public event Action<string>? ConnectionChanged;

    public MessengerSseClient(
        SessionStore session,
        Func<HttpClient> httpFactory,
        Func<CancellationToken, Task<bool>>? refreshAccessToken = null)
    {
        _session = session;
        _httpFactory = httpFactory;
        _refreshAccessToken = refreshAccessToken;
    }

    /// <summary>
    /// False before the first Start and after Stop, since Stop drops the token source.
    /// </summary>
    public bool IsRunning => _cts is { IsCancellationRequested: false };

    public void Start()
    {
        var gen = Interlocked.Increment(ref _generation);
        try
        {
            // The old loop is cancelled but not awaited; it may run a little longer, but its
            // generation is now stale, so it stays silent.
            _cts?.Cancel();
        }
        catch
        {
            /* ignore */
        }

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        AppLog.Info("sse", $"Start gen={gen}");
        _loop = Task.Run(() => RunAsync(gen, token));
    }

    public void Stop()
    {
        Interlocked.Increment(ref _generation);
        try
        {
            _cts?.Cancel();
        }
        catch
        {
            /* ignore */
        }

        _cts = null;
        _loop = null;
        AppLog.Info("sse", "Stop");
        // Raised on the caller's thread; the cancelled loop then sees a newer generation and does
        // not raise a second "stopped".
        ConnectionChanged?.Invoke("stopped");
    }

    /// <summary>Быстрый reconnect.</summary>
    public void ForceReconnect()
    {
        // With no session this does nothing; with one, it restarts the loop even if Stop was
        // called earlier.
        if (!_session.State.HasSession)
            return;
        AppLog.Info("sse", "ForceReconnect");
        Start();
    }

    private async Task RunAsync(int generation, CancellationToken ct)
    {
        // The backoff delay doubles after each failure (1000, 2000, 4000, 8000, 16000, then capped
        // at 30000 ms) and drops back to 1000 after a successful connect or token refresh.
        var delayMs = 1000;
        while (!ct.IsCancellationRequested)
        {
            // Polls every two seconds until a session exists, instead of failing for lack of a
            // token.
            if (!_session.State.HasSession)
            {
                await Task.Delay(2000, ct).ConfigureAwait(false);
                continue;
            }

            try
            {
                RaiseConnection(generation, "connecting");
                using var http = _httpFactory();
                // The stream stays open indefinitely, so HttpClient's own timeout is turned off
                // and the per-line idle timer below takes its place.
                http.Timeout = Timeout.InfiniteTimeSpan;

                var url = new Uri(
                    new Uri(_session.State.BaseUrl.TrimEnd('/') + "/"),
                    "bff/api/messenger/events");
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                // Bearer must be a full header value that AuthenticationHeaderValue.Parse accepts;
                // otherwise Parse throws, and the attempt falls into the generic catch and backs
                // off.
                req.Headers.Authorization = AuthenticationHeaderValue.Parse(_session.State.Bearer);

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // as a stream instead of being buffered.
                using var resp = await http
                    .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);

                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    AppLog.Warn("sse", "401 Unauthorized → refresh");
                    RaiseConnection(generation, "reconnecting");
                    var refreshed = _refreshAccessToken is not null
                        && await _refreshAccessToken(ct).ConfigureAwait(false);
                    if (!refreshed)
                    {
                        AppLog.Warn("sse", "token refresh failed");
                        await Task.Delay(delayMs, ct).ConfigureAwait(false);
                        delayMs = Math.Min(delayMs * 2, 30_000);
                        continue;
                    }

                    // After a successful refresh the loop reconnects at once with the new token,
                    // without any delay.
                    delayMs = 1000;
                    continue;
                }

                // Any other non-success status throws HttpRequestException, which the catch below
                // turns into a delayed reconnect.
                resp.EnsureSuccessStatusCode();
                RaiseConnection(generation, "connected");
                delayMs = 1000;

                await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                // The event name defaults to "message", and data lines accumulate until a blank
                // line ends the event.
                var eventName = "message";
                var data = new StringBuilder();
                while (!ct.IsCancellationRequested)
                {
                    string? line;
                    // A fresh linked source per line gives each read its own 45-second window, so
                    // any line, including a comment keep-alive, resets the idle timer.
                    using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        readCts.CancelAfter(IdleTimeoutMs);
                        try
                        {
                            line = await reader.ReadLineAsync(readCts.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // The linked token fired while the outer one did not, which means the
                            // idle timer ran out. Rethrowing as TimeoutException sends it to the
                            // generic catch for a reconnect instead of the cancellation exit.
                            throw new TimeoutException("SSE idle timeout");
                        }
                    }

                    // Null means the server closed the stream. The outer loop then reconnects
                    // right away, since delayMs is only waited on after errors.
                    if (line is null)
                        break;
                    if (line.Length == 0)
                    {
                        if (data.Length > 0)
                        {
                            // Each data line was added with AppendLine, so multi-line data is
                            // joined by newlines and Trim drops the last one; for a single line
                            // data: {"a":1} the payload is {"a":1}.
                            var payload = data.ToString().Trim();
                            data.Clear();
                            var name = eventName ?? "message";
                            eventName = "message";
                            DispatchPayload(generation, name, payload);
                        }

                        continue;
                    }

                    // Lines starting with a colon are SSE comments; their only effect here is
                    // resetting the idle timer.
                    if (line.StartsWith(':'))
                        continue;

                    if (line.StartsWith("event:", StringComparison.OrdinalIgnoreCase))
                    {
                        eventName = line["event:".Length..].Trim();
                        continue;
                    }

                    // Values are trimmed, so leading spaces after the colon are dropped; other
                    // fields such as id: or retry: match nothing and are ignored.
                    if (line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    {
                        data.AppendLine(line["data:".Length..].Trim());
                    }
                }

                AppLog.Warn("sse", "stream ended (null line)");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation from Stop or a newer Start ends the loop without backoff.
                break;
            }
            catch (Exception ex)
            {
                AppLog.Warn("sse", $"loop error → reconnect in {delayMs}ms", ex);
                RaiseConnection(generation, "reconnecting");
                try
                {
                    await Task.Delay(delayMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }

                delayMs = Math.Min(delayMs * 2, 30_000);
            }
        }

        // Only the current generation reports "stopped"; a loop replaced by Start or ended by Stop
        // stays silent, since Stop has already raised it.
        if (Volatile.Read(ref _generation) == generation)
            ConnectionChanged?.Invoke("stopped");
    }

    private void DispatchPayload(int generation, string sseEventName, string payload)
    {
        // Events that arrive after a restart or Stop are dropped.
        if (Volatile.Read(ref _generation) != generation)
            return;
        try
        {
            // An empty payload is parsed as {}, so the event still fires under the SSE event name.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(payload) ? "{}" : payload);
            var root = doc.RootElement;
            // A string "type" in the JSON wins over the SSE event name: for event: chat with data
            // {"type":"typing"}, handlers get "typing", and a blank or missing type falls back to
            // "chat".
            var type = root.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String
                ? typeEl.GetString() ?? sseEventName
                : sseEventName;
            if (string.IsNullOrWhiteSpace(type))
                type = sseEventName;
            // Clone keeps the element valid after the JsonDocument is disposed at the end of this
            // block.
            EventReceived?.Invoke(type, root.Clone());
        }
        catch (Exception ex)
        {
            // This catch also covers exceptions thrown by EventReceived handlers, which are logged
            // under the same message; neither kind breaks the connection.
            AppLog.Warn("sse", "malformed payload", ex);
        }
    }

    private void RaiseConnection(int generation, string state)
    {
        if (Volatile.Read(ref _generation) == generation)
            ConnectionChanged?.Invoke(state);
    }

    /// <summary>
    /// Cancels through Stop and returns at once, without waiting for the loop task to finish.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Stop();
        return ValueTask.CompletedTask;
    }
}
