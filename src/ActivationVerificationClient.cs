/*
 * Posts an activation code, plus an optional stored subject credential, as JSON to a fixed HTTPS
 * endpoint and turns the reply into an ActivationVerificationResult. The request never throws for
 * expected failures: the status code, the body shape, cancellation and transport errors each map
 * to a fixed ActivationResults outcome. When the code is accepted, the reply's calibration token
 * and expiry are checked together against the injected clock, and the subject credential is read
 * independently. The client disposes the HttpClient only when it owns it, which CreateDefault
 * arranges.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameAuto;

internal sealed class ActivationVerificationClient : IActivationVerificationClient, IDisposable
{
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Null properties are left out, so a request without a valid credential has no
    /// calibrationSubjectCredential key at all.
    /// </summary>
    private static readonly JsonSerializerOptions ActivationJsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    private readonly HttpClient _httpClient;
    private readonly Uri _activationUri;
    private readonly bool _ownsHttpClient;
    private readonly TimeProvider _timeProvider;

    internal ActivationVerificationClient(
        HttpClient httpClient,
        Uri baseUri,
        bool ownsHttpClient = false,
        TimeSpan? timeout = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(baseUri);
        // Only HTTPS base addresses are accepted; any other scheme fails at construction instead
        // of on the first request.
        if (baseUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException(
                "The activation endpoint must use HTTPS.",
                nameof(baseUri));
        }

        _httpClient = httpClient;
        // This sets the timeout on the supplied HttpClient itself, so the change also applies to
        // any other user of that instance.
        _httpClient.Timeout = timeout ?? RequestTimeout;
        _activationUri = new Uri(baseUri, "/api/activation");
        _ownsHttpClient = ownsHttpClient;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    internal static IActivationVerificationClient CreateDefault()
    {
        if (!ActivationEndpointConfiguration.TryResolveBaseUri(out Uri? baseUri))
        {
            return new UnavailableActivationVerificationClient();
        }

        // Redirects are not followed, so a 3xx reply reaches the status checks below and is
        // reported as ServiceUnavailable.
        HttpClient client = new(new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        // If the assembly has no version, the user agent falls back to 1.0.0.
        Version? version = Assembly.GetExecutingAssembly().GetName().Version ??
            new Version(1, 0, 0);
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"GameAuto/{version.ToString(3)}");
        return new ActivationVerificationClient(
            client,
            baseUri!,
            ownsHttpClient: true);
    }

    public async Task<ActivationVerificationResult> VerifyAsync(
        string normalizedCode,
        CancellationToken cancellationToken)
    {
        return await VerifyAsync(
            normalizedCode,
            calibrationSubjectCredential: null,
            cancellationToken);
    }

    public async Task<ActivationVerificationResult> VerifyAsync(
        string normalizedCode,
        string? calibrationSubjectCredential,
        CancellationToken cancellationToken)
    {
        ActivationRequest payload = new(
            normalizedCode,
            NormalizeCredentialForRequest(calibrationSubjectCredential));
        using HttpRequestMessage request = new(HttpMethod.Post, _activationUri)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(payload, ActivationJsonOptions),
                Encoding.UTF8,
                "application/json")
        };

        // Headers are read first, so the status code decides the outcome before any body is
        // downloaded.
        try
        {
            using HttpResponseMessage response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return ActivationResults.InvalidOrExpired;
            }

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                return ActivationResults.InvalidRequest;
            }

            // Only 200 continues to body parsing; 401 and 400 have their own outcomes, and every
            // other status counts as an outage.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return ActivationResults.ServiceUnavailable;
            }

            try
            {
                using Stream content = await response.Content
                    .ReadAsStreamAsync(cancellationToken);
                ActivationResponse? result = await JsonSerializer.DeserializeAsync<ActivationResponse>(
                    content,
                    cancellationToken: cancellationToken);
                // A missing body or valid: false is treated as a service fault, not a rejected
                // code; rejection arrives only as 401.
                if (result?.Valid != true)
                {
                    return ActivationResults.ServiceUnavailable;
                }

                // The clock is read once and passed in, so an injected TimeProvider controls
                // expiry checks.
                ParsedCalibrationAccess calibrationAccess = ParseCalibrationAccess(
                    result,
                    _timeProvider.GetUtcNow());
                string? responseSubjectCredential =
                    TryReadCredential(result.CalibrationSubjectCredential);
                // The result copies Accepted; its message is replaced with the calibration-sharing
                // message for every state other than Available.
                return ActivationResults.Accepted with
                {
                    Message = calibrationAccess.State == CalibrationSharingAccessState.Available
                        ? ActivationResults.Accepted.Message
                        : CalibrationSharingMessages.For(calibrationAccess.State),
                    CalibrationAccessToken = calibrationAccess.AccessToken,
                    CalibrationAccessTokenExpiresAt = calibrationAccess.ExpiresAt,
                    CalibrationSharingAccessState = calibrationAccess.State,
                    CalibrationSubjectCredential = responseSubjectCredential
                };
            }
            catch (JsonException)
            {
                // Raised, for example, when the body is not JSON or when "valid" is not a boolean.
                return ActivationResults.ServiceUnavailable;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ActivationResults.Cancelled;
        }
        catch (OperationCanceledException)
        {
            return ActivationResults.NetworkUnavailable;
        }
        catch (HttpRequestException)
        {
            return ActivationResults.NetworkUnavailable;
        }
        catch (IOException)
        {
            return ActivationResults.NetworkUnavailable;
        }
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// Blank or invalid credentials become null, which the serializer options then drop from the
    /// request.
    /// </summary>
    private static string? NormalizeCredentialForRequest(string? value)
    {
        string normalized = value?.Trim() ?? string.Empty;
        return ProtectedCalibrationSubjectCredentialStore.IsValid(normalized)
            ? normalized
            : null;
    }

    private static ParsedCalibrationAccess ParseCalibrationAccess(
        ActivationResponse payload,
        DateTimeOffset now)
    {
        // JsonElement is Undefined when the key is absent and Null when it is explicitly null;
        // both count as no value.
        bool hasToken = payload.CalibrationAccessToken.ValueKind is not (
            JsonValueKind.Undefined or JsonValueKind.Null);
        bool hasExpiry = payload.CalibrationAccessTokenExpiresAt.ValueKind is not (
            JsonValueKind.Undefined or JsonValueKind.Null);
        // Missing both token and expiry means not authorized. Having only one of them, or one that
        // cannot be read, means Malformed.
        if (!hasToken && !hasExpiry)
        {
            return new ParsedCalibrationAccess(
                CalibrationSharingAccessState.NotAuthorized,
                AccessToken: null,
                ExpiresAt: null);
        }

        string? accessToken = TryReadCredential(payload.CalibrationAccessToken);
        DateTimeOffset? expiresAt = TryReadExpiry(
            payload.CalibrationAccessTokenExpiresAt);
        if (accessToken is null || expiresAt is null)
        {
            return new ParsedCalibrationAccess(
                CalibrationSharingAccessState.Malformed,
                AccessToken: null,
                ExpiresAt: null);
        }

        // The expiry must be strictly later than now plus the safety margin: a token expiring
        // exactly at that instant is Expired, and one a tick later is Available.
        DateTimeOffset usableThrough = now + ActivationSession.CalibrationAccessSafetyMargin;
        if (expiresAt <= usableThrough)
        {
            return new ParsedCalibrationAccess(
                CalibrationSharingAccessState.Expired,
                AccessToken: null,
                ExpiresAt: null);
        }

        return new ParsedCalibrationAccess(
            CalibrationSharingAccessState.Available,
            accessToken,
            expiresAt);
    }

    /// <summary>
    /// The access token and the subject credential are both checked against the same IsValid rule
    /// used for outgoing credentials.
    /// </summary>
    private static string? TryReadCredential(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string normalized = value.GetString()?.Trim() ?? string.Empty;
        return ProtectedCalibrationSubjectCredentialStore.IsValid(normalized)
            ? normalized
            : null;
    }

    private static DateTimeOffset? TryReadExpiry(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string normalized = value.GetString()?.Trim() ?? string.Empty;
        // Requires an explicit zone: a "Z" suffix in either case, or an offset such as "+02:00",
        // which has a sign six characters from the end and a colon three from the end. Text
        // without either is rejected, so it is never parsed as local time.
        bool hasTimezoneDesignator = normalized.EndsWith("Z", StringComparison.OrdinalIgnoreCase) ||
            normalized.Length >= 6 &&
            (normalized[^6] == '+' || normalized[^6] == '-') &&
            normalized[^3] == ':';
        return hasTimezoneDesignator &&
            DateTimeOffset.TryParse(
                normalized,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTimeOffset expiresAt)
                ? expiresAt
                : null;
    }

    private sealed record ActivationRequest(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("calibrationSubjectCredential")]
        string? CalibrationSubjectCredential);

    /// <summary>
    /// The response is read with default serializer options, so these attribute names must match
    /// case-sensitively. Absent calibration keys become default JsonElements and are handled as
    /// missing.
    /// </summary>
    private sealed record ActivationResponse(
        [property: JsonPropertyName("valid")] bool Valid,
        [property: JsonPropertyName("calibrationAccessToken")] JsonElement CalibrationAccessToken,
        [property: JsonPropertyName("calibrationAccessTokenExpiresAt")] JsonElement CalibrationAccessTokenExpiresAt,
        [property: JsonPropertyName("calibrationSubjectCredential")]
        JsonElement CalibrationSubjectCredential);

    /// <summary>
    /// Token and expiry are non-null only when State is Available.
    /// </summary>
    private sealed record ParsedCalibrationAccess(
        CalibrationSharingAccessState State,
        string? AccessToken,
        DateTimeOffset? ExpiresAt);
}
