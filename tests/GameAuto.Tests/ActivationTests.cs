/*
 * Activation: the controller's licence check (format first, then the service, and only an
 * accepted reply activates), the client's outcome for each kind of reply, and the code and
 * address rules they rest on.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace GameAuto.Tests;

public sealed class ActivationTests
{
    /// <summary>
    /// FakeClient records the controller's calls, and StoredCredential returns this value, so the
    /// first test can check that the controller sends the session's stored credential along with
    /// the normalized code.
    /// </summary>
    private const string Credential = "subject-0123456789abcdef";

    /// <summary>
    /// Records every verification call with its code and credential, and answers each one with the
    /// same fixed reply. The one-credential overload forwards a null credential, so calls through
    /// either overload end up in Calls.
    /// </summary>
    private sealed class FakeClient(ActivationVerificationResult reply) : IActivationVerificationClient
    {
        public List<(string Code, string? Credential)> Calls { get; } = [];

        public Task<ActivationVerificationResult> VerifyAsync(string normalizedCode, CancellationToken cancellationToken)
            => VerifyAsync(normalizedCode, null, cancellationToken);

        public Task<ActivationVerificationResult> VerifyAsync(string normalizedCode, string? calibrationSubjectCredential, CancellationToken cancellationToken)
        {
            Calls.Add((normalizedCode, calibrationSubjectCredential));
            return Task.FromResult(reply);
        }
    }

    private sealed class StoredCredential : ICalibrationSubjectCredentialStore
    {
        /// <summary>
        /// Always returns the fixed credential, so every session built here starts with one; Save
        /// discards what it is given.
        /// </summary>
        public string? Load() => Credential;

        public void Save(string credential) { }
    }

    /// <summary>
    /// Throws a Win32Exception with code 2 and the text "no browser", so the first test can check
    /// that the controller turns a launch failure into returned text instead of letting it escape.
    /// </summary>
    private sealed class FailingLauncher : IExternalActivationPageLauncher
    {
        public void OpenActivationPage() => throw new Win32Exception(2, "no browser");
    }

    /// <summary>
    /// Answers each request from the given function without touching the network, so that function
    /// can also assert on the request the client built.
    /// </summary>
    private sealed class ReplyHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(reply(request));
    }

    /// <summary>
    /// Builds a session over the stored credential, a fake client that gives the chosen reply, and
    /// the failing launcher, and returns all three so a test can inspect both the calls and the
    /// session state.
    /// </summary>
    private static (ActivationSession Session, FakeClient Client, ActivationController Controller) Controller(ActivationVerificationResult reply)
    {
        var session = new ActivationSession(new StoredCredential());
        var client = new FakeClient(reply);
        return (session, client, new ActivationController(session, client, new FailingLauncher()));
    }

    [Fact]
    public async Task A_malformed_code_sends_nothing_and_a_refused_one_leaves_the_session_unactivated()
    {
        // The reply is a refusal, so the second activation reaches the client but must leave the
        // session unactivated.
        var (session, client, controller) = Controller(ActivationResults.InvalidOrExpired);

        // "abc" fails the format check, so the controller returns the shared InvalidFormat
        // instance and Calls stays empty, which shows nothing was sent.
        Assert.Same(ActivationResults.InvalidFormat, await controller.ActivateAsync("abc", CancellationToken.None));
        Assert.Empty(client.Calls);

        // Lower case with a single dash still normalizes to "GAP-AB12-CD34", and that form is what
        // reaches the client, together with the stored credential.
        Assert.Same(ActivationResults.InvalidOrExpired, await controller.ActivateAsync("gap-ab12cd34", CancellationToken.None));
        Assert.Equal(("GAP-AB12-CD34", (string?)Credential), Assert.Single(client.Calls));
        Assert.False(session.IsActivated);

        // The launcher throws, and the controller reports the exception message as a string
        // instead of throwing.
        Assert.Contains("no browser", controller.OpenActivationPage());
    }

    [Fact]
    public async Task An_accepted_reply_activates_the_session()
    {
        var expiresAt = DateTimeOffset.UtcNow.AddHours(1);
        // Copies the shared Accepted result and adds a token, an expiry one hour ahead and
        // Available sharing access, the fields an activation stores.
        var (session, client, controller) = Controller(ActivationResults.Accepted with
        {
            CalibrationAccessToken = "token-0123456789abcdef",
            CalibrationAccessTokenExpiresAt = expiresAt,
            CalibrationSharingAccessState = CalibrationSharingAccessState.Available,
        });

        Assert.True((await controller.ActivateAsync("GAP-AB12-CD34", CancellationToken.None)).IsAccepted);

        Assert.Single(client.Calls);
        Assert.True(session.IsActivated);
        // The session must hand back the token and expiry exactly as the reply gave them.
        Assert.True(session.TryGetCalibrationAccessToken(out var token, out var expiry));
        Assert.Equal(("token-0123456789abcdef", (DateTimeOffset?)expiresAt), (token, expiry));
    }

    [Fact]
    public async Task The_client_turns_each_reply_into_its_outcome()
    {
        // Each call builds a fresh client over a handler with a fixed status and body. The handler
        // asserts that every request is a POST to /api/activation under the base address, so the
        // client adds that path itself.
        static Task<ActivationVerificationResult> Reply(HttpStatusCode status, string body = "")
        {
            var http = new HttpClient(new ReplyHandler(request =>
            {
                Assert.Equal((HttpMethod.Post, "https://licence.test/api/activation"), (request.Method, request.RequestUri!.AbsoluteUri));
                return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            }));
            return new ActivationVerificationClient(http, new Uri("https://licence.test")).VerifyAsync("GAP-AB12-CD34", CancellationToken.None);
        }

        // 401 maps to InvalidOrExpired, 400 to InvalidRequest and 500 to ServiceUnavailable; a 200
        // whose JSON is cut short also counts as ServiceUnavailable, not as acceptance.
        Assert.Same(ActivationResults.InvalidOrExpired, await Reply(HttpStatusCode.Unauthorized));
        Assert.Same(ActivationResults.InvalidRequest, await Reply(HttpStatusCode.BadRequest));
        Assert.Same(ActivationResults.ServiceUnavailable, await Reply(HttpStatusCode.InternalServerError));
        Assert.Same(ActivationResults.ServiceUnavailable, await Reply(HttpStatusCode.OK, "{\"valid\":"));

        // A valid reply that carries a token and an expiry gives Accepted with sharing Available
        // and passes the token through.
        var usable = await Reply(HttpStatusCode.OK,
            "{\"valid\":true,\"calibrationAccessToken\":\"token-0123456789abcdef\",\"calibrationAccessTokenExpiresAt\":\"2099-01-01T00:00:00Z\"}");
        Assert.Equal((ActivationVerificationStatus.Accepted, CalibrationSharingAccessState.Available, "token-0123456789abcdef"),
            (usable.Status, usable.CalibrationSharingAccessState, usable.CalibrationAccessToken));

        // "valid" alone is still Accepted, but with no token sharing comes out NotAuthorized and
        // the message is the Missing sharing text.
        var bare = await Reply(HttpStatusCode.OK, "{\"valid\":true}");
        Assert.Equal((ActivationVerificationStatus.Accepted, CalibrationSharingAccessState.NotAuthorized, CalibrationSharingMessages.Missing, (string?)null),
            (bare.Status, bare.CalibrationSharingAccessState, bare.Message, bare.CalibrationAccessToken));

        // A port that was just free refuses the connection.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS choose a free port; stopping the listener afterwards means nothing is
        // accepting connections there.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var refused = new ActivationVerificationClient(new HttpClient(), new Uri($"https://127.0.0.1:{port}"), ownsHttpClient: true);
        // A refused connection gives NetworkUnavailable, which is kept apart from the
        // ServiceUnavailable returned for bad HTTP replies.
        Assert.Same(ActivationResults.NetworkUnavailable, await refused.VerifyAsync("GAP-AB12-CD34", CancellationToken.None));
    }

    [Fact]
    public void Codes_and_service_addresses_are_normalized_or_refused()
    {
        // An exact code, a lower-case code with spaces and no dashes, and a code without its
        // prefix in mixed case all normalize to the same canonical form.
        foreach (var input in new[] { "GAP-AB12-CD34", " gapab12cd34 ", "ab12-CD34" })
        {
            Assert.True(ActivationCodeNormalizer.TryNormalize(input, out var code));
            Assert.Equal("GAP-AB12-CD34", code);
        }

        // Null, empty, one character short, a non-ASCII last character and an underscore separator
        // are all refused.
        Assert.All(new[] { null, "", "GAP-AB12-CD3", "GAP-AB12-CD3É", "GAP_AB12CD34" }, input => Assert.False(ActivationCodeNormalizer.TryNormalize(input, out _)));

        // Surrounding spaces are trimmed, and an https URL with only a host and port is accepted
        // with a root path.
        Assert.True(ActivationEndpointConfiguration.TryCreateSecureBaseUri(" https://localhost:7443/ ", out var baseUri));
        Assert.Equal("https://localhost:7443/", baseUri!.AbsoluteUri);
        // A plain http scheme, a path, a query, user info and text that is not a URL are each
        // refused.
        Assert.All(new[] { "http://localhost:7443", "https://localhost/api", "https://host/?q=1", "https://user@host", "not a url" },
            value => Assert.False(ActivationEndpointConfiguration.TryCreateSecureBaseUri(value, out _)));
    }
}
