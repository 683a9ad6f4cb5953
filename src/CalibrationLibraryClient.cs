/*
 * Speaks the community calibration library's HTTP protocol at the activation service's base
 * address: browse and get need no token; publish, rate and automatic publish send the sharing
 * token as a bearer token. Bodies are web JSON (camelCase, enums as numbers). Every failure reaches
 * the caller as a CalibrationServiceException, an InvalidOperationException that the library form
 * catches, except a cancellation the caller asked for.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

namespace GameAuto;

internal enum CalibrationRatingValue
{
    Down = -1,
    None = 0,
    Up = 1,
}

internal enum CalibrationServiceFailure
{
    NetworkUnavailable,
    Timeout,
    ServiceUnavailable,
    InvalidResponse,
    /// <summary>The sharing token is missing, expired or rejected; a new code renews it.</summary>
    Unauthorized,
    NotFound,
    AlreadyRated,
    RateLimited,
    PayloadTooLarge,
    ValidationFailed,
}

internal interface ICalibrationRatingClient
{
    Task<CalibrationRatingResult> RateAsync(
        string calibrationId,
        CalibrationRatingValue rating,
        string accessToken,
        CancellationToken cancellationToken);
}

internal sealed class CalibrationLibraryClient : ICalibrationLibraryClient, ICalibrationRatingClient, IDisposable
{
    /// <summary>
    /// Ten seconds per request, set on the HttpClient by the constructor, so a client passed in by
    /// a caller is changed as well; HttpClient throws if Timeout is set after that client has
    /// already sent a request.
    /// </summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Used both to write bodies and to read replies: property names go out camelCase, and reply
    /// names match case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    /// <summary>Null when the build names no usable HTTPS address; every call then fails.</summary>
    private readonly Uri? _baseUri;
    /// <summary>
    /// True only from CreateDefault; a client handed in by a caller stays open after Dispose.
    /// </summary>
    private readonly bool _ownsHttpClient;

    internal CalibrationLibraryClient(HttpClient httpClient, Uri? baseUri, bool ownsHttpClient = false)
    {
        _httpClient = httpClient;
        // The default response buffering makes this timeout cover the body as well as the headers.
        _httpClient.Timeout = RequestTimeout;
        _baseUri = baseUri;
        _ownsHttpClient = ownsHttpClient;
    }

    /// <summary>
    /// The bool from TryResolveBaseUri is not checked. Whatever baseUri it yields is kept, and a
    /// null one makes SendAsync fail every call with ServiceUnavailable.
    /// </summary>
    internal static ICalibrationLibraryClient CreateDefault()
    {
        ActivationEndpointConfiguration.TryResolveBaseUri(out var baseUri);
        // Same handler settings and User-Agent as the activation client: the library lives on
        // the same service.
        HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false });
        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"GameAuto/{version.ToString(3)}");
        // Owning the client means Dispose also releases the handler created just above.
        return new CalibrationLibraryClient(client, baseUri, ownsHttpClient: true);
    }

    public Task<IReadOnlyList<CalibrationLibrarySummary>> BrowseAsync(string? search, CancellationToken cancellationToken)
    {
        // A blank or whitespace search sends no query at all. Otherwise the text is trimmed and
        // escaped, so " red gold " becomes ?search=red%20gold.
        var query = string.IsNullOrWhiteSpace(search) ? string.Empty : "?search=" + Uri.EscapeDataString(search!.Trim());
        return SendAsync<IReadOnlyList<CalibrationLibrarySummary>>(
            HttpMethod.Get, "/api/calibrations" + query, null, null, cancellationToken);
    }

    /// <summary>
    /// Escaping keeps the id inside one path segment: an id of a/b is requested as a%2Fb.
    /// </summary>
    public Task<CalibrationLibraryDocument> GetAsync(string id, CancellationToken cancellationToken) =>
        SendAsync<CalibrationLibraryDocument>(
            HttpMethod.Get, "/api/calibrations/" + Uri.EscapeDataString(id), null, null, cancellationToken);

    public Task<CalibrationPublishResult> PublishAsync(
        CalibrationLibrarySubmission submission,
        string accessToken,
        CancellationToken cancellationToken) =>
        SendAsync<CalibrationPublishResult>(HttpMethod.Post, "/api/calibrations", submission, accessToken, cancellationToken);

    /// <summary>
    /// Without an address, the returned task faults with NotSupportedException instead of the
    /// ServiceUnavailable failure that SendAsync would raise.
    /// </summary>
    public Task<AutomaticCalibrationPublishResult> PublishAutomaticAsync(
        CalibrationLibrarySubmission submission,
        string accessToken,
        CancellationToken cancellationToken) =>
        _baseUri is null
            ? Task.FromException<AutomaticCalibrationPublishResult>(
                new NotSupportedException("Automatic calibration publishing is unavailable."))
            : SendAsync<AutomaticCalibrationPublishResult>(
                HttpMethod.Post, "/api/calibrations/automatic", submission, accessToken, cancellationToken);

    /// <summary>
    /// The anonymous body serializes as {"rating":1} for Up, or {"rating":-1} for Down, under the
    /// web options.
    /// </summary>
    public Task<CalibrationRatingResult> RateAsync(
        string calibrationId,
        CalibrationRatingValue rating,
        string accessToken,
        CancellationToken cancellationToken) =>
        SendAsync<CalibrationRatingResult>(
            HttpMethod.Post,
            "/api/calibrations/" + Uri.EscapeDataString(calibrationId) + "/ratings",
            new { Rating = rating },
            accessToken,
            cancellationToken);

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// Steps run in this order: address check, serialization and size check, then headers, send,
    /// body read, status check, deserialization. The failures raised before the try block are not
    /// rewrapped by its catches. The leading slash in each path makes it replace any path the base
    /// address carries.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        string? accessToken,
        CancellationToken cancellationToken)
    {
        if (_baseUri is null)
        {
            throw new CalibrationServiceException(
                CalibrationServiceFailure.ServiceUnavailable, "The calibration library address is not configured.");
        }

        using HttpRequestMessage request = new(method, new Uri(_baseUri, path));
        if (body is not null)
        {
            // Serializing to bytes once means the size that is checked is exactly the body that is
            // sent.
            var payload = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
            // Refused here, so an upload the service would turn away never costs the transfer.
            if (payload.Length > CalibrationLibraryContract.MaximumPayloadBytes)
            {
                throw new CalibrationServiceException(
                    CalibrationServiceFailure.PayloadTooLarge,
                    $"This calibration is too large to share ({payload.Length:N0} bytes; the limit is {CalibrationLibraryContract.MaximumPayloadBytes:N0}).");
            }

            request.Content = new ByteArrayContent(payload);
            // The header goes out as application/json; charset=utf-8, which matches
            // SerializeToUtf8Bytes.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }

        // Browse and get pass null here, so those requests carry no Authorization header.
        if (accessToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        try
        {
            // The default completion option buffers the whole body inside SendAsync, so the
            // timeout covers the read below too.
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so that CreateFailure can take the
            // service's message from an error reply.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw CreateFailure(response, text);
            }

            // A reply of literal null deserializes to null and becomes InvalidResponse through the
            // JsonException catch. An empty body fails the same way.
            return JsonSerializer.Deserialize<T>(text, JsonOptions) ??
                throw new JsonException("The reply holds no value.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a cancellation nobody asked for.
            throw new CalibrationServiceException(
                CalibrationServiceFailure.Timeout, "The calibration library did not answer in time. Try again later.");
        }
        catch (HttpRequestException)
        {
            // This covers failures before any HTTP status arrives, such as name resolution, a
            // refused connection or a TLS error.
            throw new CalibrationServiceException(
                CalibrationServiceFailure.NetworkUnavailable, "The calibration library could not be reached. Check the network connection.");
        }
        catch (JsonException)
        {
            // Reached for a malformed body, a shape that does not fit T, and the null reply above.
            throw new CalibrationServiceException(
                CalibrationServiceFailure.InvalidResponse, "The calibration library sent a reply that could not be read.");
        }
    }

    private static CalibrationServiceException CreateFailure(HttpResponseMessage response, string text)
    {
        // Examples of the mapping: 400 and 422 become ValidationFailed with the service's own
        // message when it has one. 409 becomes AlreadyRated. Any unlisted status, such as 503,
        // becomes ServiceUnavailable with the code in the text.
        return response.StatusCode switch
        {
            HttpStatusCode.BadRequest or (HttpStatusCode)422 => new CalibrationServiceException(
                CalibrationServiceFailure.ValidationFailed,
                ReadMessage(text) ?? "The calibration library refused this calibration."),
            HttpStatusCode.Unauthorized => new CalibrationServiceException(
                CalibrationServiceFailure.Unauthorized, CalibrationSharingMessages.Expired),
            HttpStatusCode.NotFound => new CalibrationServiceException(
                CalibrationServiceFailure.NotFound, "This calibration is no longer in the library."),
            // The library form looks for "already rated" to keep the rating buttons off.
            HttpStatusCode.Conflict => new CalibrationServiceException(
                CalibrationServiceFailure.AlreadyRated, "You have already rated this calibration."),
            HttpStatusCode.RequestEntityTooLarge => new CalibrationServiceException(
                CalibrationServiceFailure.PayloadTooLarge, "This calibration is too large to share."),
            (HttpStatusCode)429 => RateLimited(response.Headers.RetryAfter),
            _ => new CalibrationServiceException(
                CalibrationServiceFailure.ServiceUnavailable,
                $"The calibration library is unavailable ({(int)response.StatusCode}). Try again later."),
        };
    }

    /// <summary>
    /// The computed delay is passed on with the exception so a caller can wait. With no Retry-After
    /// header, the delay stays null and the text says later.
    /// </summary>
    private static CalibrationServiceException RateLimited(RetryConditionHeaderValue? retryAfter)
    {
        // Retry-After comes either as seconds or as a date.
        var delay = retryAfter?.Delta ?? retryAfter?.Date - DateTimeOffset.UtcNow;
        // A Retry-After date already in the past gives a zero delay, not a negative one.
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        // Seconds are rounded up to at least 1: a date 90.4 seconds ahead reads "in 91 seconds",
        // and a zero delay reads "in 1 seconds".
        var wait = delay is { } known ? $"in {Math.Max(1, (int)Math.Ceiling(known.TotalSeconds))} seconds" : "later";
        return new CalibrationServiceException(
            CalibrationServiceFailure.RateLimited, $"The calibration library is busy. Try again {wait}.", delay);
    }

    /// <summary>The service explains a refusal in a {"message": "..."} body; anything else yields null.</summary>
    private static string? ReadMessage(string text)
    {
        try
        {
            // The document is disposed on return, but GetString has already copied the message out
            // of it.
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("message", out var message) &&
                message.ValueKind == JsonValueKind.String
                    ? message.GetString()
                    : null;
        }
        catch (JsonException)
        {
            // A non-JSON body, such as an HTML error page or an empty reply, ends here, and
            // CreateFailure falls back to its fixed text.
            return null;
        }
    }
}
