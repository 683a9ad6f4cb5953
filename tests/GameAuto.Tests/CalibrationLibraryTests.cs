/*
 * The calibration library client against a local listener, the sharing access coordinator, and
 * the share flood guard's rules.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace GameAuto.Tests;

public sealed class CalibrationLibraryTests
{
    /// <summary>
    /// The Listener records the Authorization header, so the publish and rate requests are checked
    /// for "Bearer " followed by this token.
    /// </summary>
    private const string Token = "token-0123456789abcdef";

    [Fact]
    public async Task Client_speaks_each_route_of_the_library_protocol()
    {
        // The id contains a space so the path escaping can be checked. Its 3 up votes and 1 down
        // vote give a RatingScore of 2 at the assertion below.
        const string summary = """{"id":"a b","name":"Bars","description":"HUD bars","createdAt":"2025-01-10T12:00:00+00:00","sourceClientWidth":800,"sourceClientHeight":600,"createdWithVersion":"1.0.0","processName":"StandInGame","regionCount":1,"upVotes":3,"downVotes":1}""";
        // Anchor 5 and detectionMode 1 are sent as numbers and must come back as Proportional and
        // MissingHpBackground; accuracyRating 97.5 must survive as a decimal.
        const string region = """{"id":"player_hp","x":48,"y":23,"width":250,"height":18,"anchor":5,"color":"Red","colorTolerancePercent":18,"minimumPercent":2,"detectionMode":1,"accuracyRating":97.5}""";
        // The six replies are used in order, one for each client call below, so the calls must be
        // made in this sequence.
        using var service = new Listener(
            (200, $"[{summary}]", null),
            (200, "[]", null),
            (200, $$"""{"schemaVersion":1,"id":"a b","name":"Bars","description":"HUD bars","createdAt":"2025-01-10T12:00:00Z","sourceClientWidth":800,"sourceClientHeight":600,"createdWithVersion":"1.0.0","processName":"StandInGame","regions":[{{region}}]}""", null),
            (201, """{"id":"n1","status":"pending"}""", null),
            (200, """{"calibrationId":"a b","upVotes":4,"downVotes":1,"userRating":-1}""", null),
            (200, """{"id":"auto","status":"approved","acceptedRegionCount":1,"replacedRegionCount":0}""", null));
        using var client = service.CreateClient();

        // The search text is trimmed before it is sent, which shows up at Requests[0] as
        // "search=hud%20bars".
        var listed = Assert.Single(await client.BrowseAsync(" hud bars ", CancellationToken.None));
        Assert.Equal(("a b", 2, 800), (listed.Id, listed.RatingScore, listed.SourceClientWidth));
        // A search that is only whitespace sends no search parameter (Requests[1]), and an empty
        // JSON array parses to an empty list.
        Assert.Empty(await client.BrowseAsync("  ", CancellationToken.None));
        // The id "a b" is escaped in the path as "a%20b" (Requests[2]).
        var document = await client.GetAsync("a b", CancellationToken.None);
        var got = Assert.Single(document.Regions);
        Assert.Equal((ScreenRegionAnchor.Proportional, ScreenGaugeDetectionMode.MissingHpBackground, 97.5m), (got.Anchor, got.DetectionMode!.Value, got.AccuracyRating));
        // The 201 reply's status "pending" is passed back as it stands.
        Assert.Equal("pending", (await client.PublishAsync(Submission(Gauge("player_hp")), Token, CancellationToken.None)).Status);
        // The reply's userRating of -1 maps to Down, and Requests[4] shows Down is sent as -1 in
        // the request body.
        var rated = await client.RateAsync("a b", CalibrationRatingValue.Down, Token, CancellationToken.None);
        Assert.Equal((4, CalibrationRatingValue.Down), (rated.UpVotes, rated.UserRating));
        Assert.Equal(1, (await client.PublishAutomaticAsync(Submission(Gauge("player_hp")), Token, CancellationToken.None)).AcceptedRegionCount);

        // Each request line holds the method, the raw URL, the Authorization header and the body,
        // with runs of spaces collapsed, so GETs without a token or body end right after the URL.
        Assert.Equal("GET /api/calibrations?search=hud%20bars", service.Requests[0]);
        Assert.Equal("GET /api/calibrations", service.Requests[1]);
        Assert.Equal("GET /api/calibrations/a%20b", service.Requests[2]);
        // The client puts schemaVersion 1 first in the body, ahead of the submission's own name.
        Assert.StartsWith($"POST /api/calibrations Bearer {Token} {{\"schemaVersion\":1,\"name\":\"My bars\"", service.Requests[3]);
        // Regions are written with camel-case names, and the anchor enum is written as its number
        // 5.
        Assert.Contains("\"regions\":[{\"id\":\"player_hp\",\"x\":48,\"y\":23,\"width\":250,\"height\":18,\"anchor\":5,", service.Requests[3]);
        Assert.Equal($"POST /api/calibrations/a%20b/ratings Bearer {Token} {{\"rating\":-1}}", service.Requests[4]);
        Assert.StartsWith($"POST /api/calibrations/automatic Bearer {Token} {{", service.Requests[5]);
    }

    [Fact]
    public async Task Client_failures_become_service_exceptions_the_form_catches()
    {
        // Seven scripted replies, one for each failing call that reaches the network; the
        // oversized publish below sends nothing, which is why the request count at the end is 7.
        using var service = new Listener(
            (401, """{"message":"A calibration sharing token is required."}""", null),
            (409, """{"message":"conflict"}""", null),
            (429, "", "30"),
            (400, """{"message":"Name must be 3 to 80 characters."}""", null),
            (200, "not json", null),
            (200, """[{"id":"x"}]""", null),
            (503, "", null));
        using var client = service.CreateClient();
        // Awaits the call and returns the CalibrationServiceException it throws; any other
        // exception, or none at all, fails the test.
        async Task<CalibrationServiceException> Fails(Func<Task> call) => await Assert.ThrowsAsync<CalibrationServiceException>(call);

        // 401 becomes the Unauthorized failure.
        Assert.Equal(CalibrationServiceFailure.Unauthorized, (await Fails(() => client.PublishAsync(Submission(Gauge("player_hp")), Token, default))).Failure);
        // 409 on a rating produces a message about having already rated, not the server's
        // "conflict" text.
        Assert.Contains("already rated", (await Fails(() => client.RateAsync("a", CalibrationRatingValue.Up, Token, default))).Message);
        // 429 with Retry-After "30" becomes RateLimited, with a RetryAfter of thirty seconds.
        var limited = await Fails(() => client.BrowseAsync(null, default));
        Assert.Equal((CalibrationServiceFailure.RateLimited, TimeSpan.FromSeconds(30)), (limited.Failure, limited.RetryAfter!.Value));
        // The message in the JSON body of a 400 is passed through as the exception message.
        Assert.Equal("Name must be 3 to 80 characters.", (await Fails(() => client.PublishAsync(Submission(Gauge("player_hp")), Token, default))).Message);
        // A body that is not JSON, and on the next line an array item missing the required fields,
        // both become InvalidResponse.
        Assert.Equal(CalibrationServiceFailure.InvalidResponse, (await Fails(() => client.BrowseAsync(null, default))).Failure);
        Assert.Equal(CalibrationServiceFailure.InvalidResponse, (await Fails(() => client.BrowseAsync(null, default))).Failure);
        // 503 becomes ServiceUnavailable.
        Assert.Equal(CalibrationServiceFailure.ServiceUnavailable, (await Fails(() => client.GetAsync("a", default))).Failure);

        // The colour string alone is MaximumPayloadBytes characters long, so the serialized
        // submission must exceed the limit.
        var oversized = Submission(Gauge("player_hp") with { Color = new string('F', CalibrationLibraryContract.MaximumPayloadBytes) });
        // PayloadTooLarge is raised before sending, so the request count stays at the seven
        // scripted replies.
        Assert.Equal(CalibrationServiceFailure.PayloadTooLarge, (await Fails(() => client.PublishAsync(oversized, Token, default))).Failure);
        Assert.Equal(7, service.Requests.Count);
    }

    [Fact]
    public async Task Sharing_without_a_token_asks_for_a_code_and_stops_when_cancelled_or_refused()
    {
        // A session built without a credential store starts unactivated and without a token.
        var session = new ActivationSession();
        var library = new FakeLibrary();
        var licence = new FakeLicence(ActivationResults.InvalidOrExpired);
        // The first prompt is answered with null, as if cancelled, and the second with a code.
        var prompt = new FakePrompt(null, "GAP-AB12-CD34");
        var coordinator = new CalibrationSharingAccessCoordinator(session, new ActivationController(session, licence, new NoLauncher()), library, prompt);

        // With no token the coordinator prompts with the Missing reason. A null answer ends the
        // share with that message, and the licence is never called.
        var cancelled = await Assert.ThrowsAsync<CalibrationServiceException>(() => coordinator.ShareAsync(Submission(Gauge("player_hp")), default));
        Assert.Equal((CalibrationSharingMessages.Missing, 0), (cancelled.Message, licence.Calls));
        // The second prompt yields a code; the licence refuses it, the refusal's message is
        // thrown, and the licence has been called exactly once.
        var refused = await Assert.ThrowsAsync<CalibrationServiceException>(() => coordinator.RateAsync("a", CalibrationRatingValue.Up, default));
        Assert.Equal((ActivationResults.InvalidOrExpired.Message, 1), (refused.Message, licence.Calls));
        Assert.Equal([CalibrationSharingMessages.Missing, CalibrationSharingMessages.Missing], prompt.Reasons);
        Assert.False(session.IsActivated);
        // Neither attempt got as far as the library.
        Assert.Empty(library.Tokens);
    }

    [Fact]
    public async Task A_rejected_token_is_cleared_and_renewed_by_one_reconnect()
    {
        var session = new ActivationSession();
        // The session starts with a token that has not yet expired, which the library will reject
        // anyway.
        session.Activate("token-old-0123456789", DateTimeOffset.UtcNow.AddHours(1));
        // Publishing with the old token throws Unauthorized with the Expired message; any other
        // token is approved.
        var library = new FakeLibrary { Rejected = "token-old-0123456789" };
        var licence = new FakeLicence(ActivationResults.Accepted with
        {
            CalibrationAccessToken = "token-new-0123456789",
            CalibrationAccessTokenExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
            CalibrationSharingAccessState = CalibrationSharingAccessState.Available,
        });
        // Only one code is scripted, so a second reconnect prompt would index past the array and
        // throw, which bounds the retry to one.
        var prompt = new FakePrompt("GAP-AB12-CD34");
        var coordinator = new CalibrationSharingAccessCoordinator(session, new ActivationController(session, licence, new NoLauncher()), library, prompt);

        Assert.Equal("approved", (await coordinator.ShareAsync(Submission(Gauge("player_hp")), default)).Status);
        // The publish is tried twice: once with the rejected token, then once with the token from
        // the reconnect.
        Assert.Equal(["token-old-0123456789", "token-new-0123456789"], library.Tokens);
        // The reconnect prompt gives Expired as its reason, not Missing.
        Assert.Equal([CalibrationSharingMessages.Expired], prompt.Reasons);
        // The renewed token replaces the old one in the session.
        Assert.True(session.TryGetCalibrationAccessToken(out var token) && token == "token-new-0123456789");
    }

    [Fact]
    public void Flood_guard_allows_one_share_per_ten_minutes_and_no_repeat_within_a_day()
    {
        // The guard reads the time only from this clock, so advancing Now drives the waits below.
        var clock = new Clock { Now = new DateTimeOffset(2025, 1, 1, 12, 0, 0, TimeSpan.Zero) };
        var store = new Dictionary<string, string>();
        // The guard keeps its history through these read and write delegates; reading a missing
        // key returns the fallback.
        var guard = new CalibrationShareFloodGuard(clock, (key, fallback) => store.TryGetValue(key, out var value) ? value : fallback, (key, value) => store[key] = value);
        // first has two regions; other moves player_hp to y 44, so it counts as a different
        // calibration.
        var first = Submission(Gauge("player_hp"), Gauge("player_mp", y: 65));
        var other = Submission(Gauge("player_hp", y: 44));

        guard.ValidateCanSubmit(first);
        guard.RecordSuccessfulSubmission(first);
        clock.Now += TimeSpan.FromMinutes(7.5);
        // 7.5 minutes after the recorded share, the 2.5 minutes left are reported as "wait 3
        // minutes".
        Assert.Contains("wait 3 minutes", Assert.Throws<CalibrationLibraryContractException>(() => guard.ValidateCanSubmit(other)).Message);
        clock.Now += TimeSpan.FromMinutes(3);
        // 10.5 minutes have now passed, so other is allowed; validation alone records nothing, so
        // first is still the only entry in the history.
        guard.ValidateCanSubmit(other);
        // The same regions in another order are the same calibration.
        var reordered = first with { Regions = first.Regions.Reverse().ToArray() };
        // first was recorded at 12:00, so the reordered copy is refused as a recent repeat.
        Assert.Contains("shared recently", Assert.Throws<CalibrationLibraryContractException>(() => guard.ValidateCanSubmit(reordered)).Message);
        clock.Now = clock.Now.AddHours(24);
        // 24 hours later the same content is accepted again.
        guard.ValidateCanSubmit(reordered);
    }

    /// <summary>
    /// Fixed metadata at 800x600; only the regions change from test to test.
    /// </summary>
    private static CalibrationLibrarySubmission Submission(params SharedCalibrationRegion[] regions) => new()
    {
        Name = "My bars",
        Description = "The HUD bars of the stand-in game.",
        SourceClientWidth = 800,
        SourceClientHeight = 600,
        CreatedWithVersion = "1.0.0",
        ProcessName = "StandInGame",
        Regions = regions,
    };

    /// <summary>
    /// A red fill-colour gauge of 250x18 at x 48; only the id and y change.
    /// </summary>
    private static SharedCalibrationRegion Gauge(string id, int y = 23) => new()
    {
        Id = id, X = 48, Y = y, Width = 250, Height = 18, Anchor = ScreenRegionAnchor.Proportional,
        Color = "Red", ColorTolerancePercent = 18, MinimumPercent = 2, DetectionMode = ScreenGaugeDetectionMode.FillColor,
    };

    /// <summary>
    /// Only PublishAsync works; the other routes throw NotSupportedException, so an unexpected call
    /// by the coordinator fails the test.
    /// </summary>
    private sealed class FakeLibrary : ICalibrationLibraryClient, ICalibrationRatingClient
    {
        internal string? Rejected { get; init; }

        /// <summary>
        /// Every token passed to PublishAsync, in call order.
        /// </summary>
        internal List<string> Tokens { get; } = [];

        public Task<IReadOnlyList<CalibrationLibrarySummary>> BrowseAsync(string? search, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<CalibrationLibraryDocument> GetAsync(string id, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<AutomaticCalibrationPublishResult> PublishAutomaticAsync(CalibrationLibrarySubmission submission, string accessToken, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<CalibrationRatingResult> RateAsync(string calibrationId, CalibrationRatingValue rating, string accessToken, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<CalibrationPublishResult> PublishAsync(CalibrationLibrarySubmission submission, string accessToken, CancellationToken cancellationToken)
        {
            Tokens.Add(accessToken);
            // The rejection is thrown from the call itself rather than returned as a faulted task.
            return accessToken == Rejected
                ? throw new CalibrationServiceException(CalibrationServiceFailure.Unauthorized, CalibrationSharingMessages.Expired)
                : Task.FromResult(new CalibrationPublishResult("n1", "approved"));
        }
    }

    /// <summary>
    /// Counts the verification calls and gives the same reply each time.
    /// </summary>
    private sealed class FakeLicence(ActivationVerificationResult reply) : IActivationVerificationClient
    {
        internal int Calls { get; private set; }

        public Task<ActivationVerificationResult> VerifyAsync(string normalizedCode, CancellationToken cancellationToken) => VerifyAsync(normalizedCode, null, cancellationToken);

        public Task<ActivationVerificationResult> VerifyAsync(string normalizedCode, string? calibrationSubjectCredential, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(reply);
        }
    }

    private sealed class FakePrompt(params string?[] codes) : ICalibrationSharingReconnectPrompt
    {
        internal List<string> Reasons { get; } = [];

        /// <summary>
        /// Records the reason and returns the code scripted for this request; it never uses the
        /// page opener, and a request beyond the script throws IndexOutOfRangeException.
        /// </summary>
        public string? RequestActivationCode(string reason, Func<string?> openActivationPage)
        {
            Reasons.Add(reason);
            return codes[Reasons.Count - 1];
        }
    }

    private sealed class NoLauncher : IExternalActivationPageLauncher
    {
        public void OpenActivationPage()
        {
        }
    }

    /// <summary>
    /// A TimeProvider whose current UTC time is whatever Now is set to.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; }

        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>Answers each request on 127.0.0.1 with the next scripted reply and notes what it got.</summary>
    private sealed class Listener : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Uri _baseUri;

        internal Listener(params (int Status, string Body, string? RetryAfter)[] replies)
        {
            // A TcpListener on port 0 is used to find a free port, which is released again before
            // the HttpListener takes it as its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _baseUri = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            _listener.Prefixes.Add(_baseUri.AbsoluteUri);
            _listener.Start();
            // Serving runs in the background and the task is discarded, so the constructor returns
            // once the listener has started.
            _ = ServeAsync(replies);
        }

        internal List<string> Requests { get; } = [];

        internal CalibrationLibraryClient CreateClient() => new(new HttpClient(), _baseUri, ownsHttpClient: true);

        public void Dispose() => _listener.Close();

        /// <summary>
        /// Answers exactly one request per scripted reply, in order; requests beyond the script are
        /// never answered.
        /// </summary>
        private async Task ServeAsync((int Status, string Body, string? RetryAfter)[] replies)
        {
            foreach (var (status, body, retryAfter) in replies)
            {
                var context = await _listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    // The Authorization header and the body are empty when absent, and the split
                    // and join below removes the gaps they would leave.
                    var line = $"{context.Request.HttpMethod} {context.Request.RawUrl} {context.Request.Headers["Authorization"]} {await reader.ReadToEndAsync()}";
                    Requests.Add(string.Join(" ", line.Split([' '], StringSplitOptions.RemoveEmptyEntries)));
                }

                context.Response.StatusCode = status;
                // Retry-After is added only when the script gives one, for the 429 case.
                if (retryAfter is not null) context.Response.AddHeader("Retry-After", retryAfter);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Closing the response sends it and ends that exchange.
                context.Response.Close();
            }
        }
    }
}
