/*
 * Stand-in for two remote services that Game Auto reaches over HTTPS at one base address:
 * - the licence service: POST /api/activation refuses every code with 401, so the licence check
 *   stays in force;
 * - the community calibration library service: browse, fetch, publish, rate and automatic publish
 *   under /api/calibrations, kept by CalibrationStore.
 * It listens with HTTPS on localhost only and prints one line per request (method, path, status).
 * Usage: ServiceStandIn --port N --cert localhost.crt --key localhost.key [--data FILE]
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ServiceStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index + 1 < args.Length; index += 2)
            settings[args[index]] = args[index + 1];
        if (!settings.TryGetValue("--port", out var portText) || !int.TryParse(portText, out var port) ||
            !settings.TryGetValue("--cert", out var certPath) || !settings.TryGetValue("--key", out var keyPath))
        {
            Console.Error.WriteLine("usage: ServiceStandIn --port N --cert localhost.crt --key localhost.key [--data FILE]");
            return 2;
        }

        var certificate = X509Certificate2.CreateFromPemFile(certPath, keyPath);
        var store = new CalibrationStore(settings.GetValueOrDefault("--data"));

        // No args are passed on, so "--port" is not read as host configuration.
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // A body that does not bind should answer 400, whatever environment the host reports.
        builder.Services.Configure<RouteHandlerOptions>(options => options.ThrowOnBadRequest = false);
        // The game's held link would otherwise keep a stop waiting for the default 30 s.
        builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(1));
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // Kestrel answers 413 above the contract's payload limit before any handler runs.
            kestrel.Limits.MaxRequestBodySize = CalibrationStore.MaximumPayloadBytes;
            // The stand-in game holds one idle connection to this port as its "server link". A
            // plain TCP connection never finishes a TLS handshake, so the handshake timeout (10 s
            // by default) decides how long it stays; the keep-alive covers a client that does
            // finish it. Kestrel 10 rejects an infinite handshake timeout, hence a day.
            var linkLifetime = TimeSpan.FromDays(1);
            kestrel.Limits.KeepAliveTimeout = linkLifetime;
            kestrel.ListenLocalhost(port, listen => listen.UseHttps(
                certificate, https => https.HandshakeTimeout = linkLifetime));
        });

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
                Log(context, context.Response.StatusCode);
            }
            catch
            {
                Log(context, StatusCodes.Status500InternalServerError);
                throw;
            }
        });

        app.MapPost("/api/activation", async (HttpRequest request) =>
        {
            var code = "(none)";
            try
            {
                using var body = await JsonDocument.ParseAsync(request.Body);
                if (body.RootElement.ValueKind == JsonValueKind.Object &&
                    body.RootElement.TryGetProperty("code", out var value))
                    code = value.ToString();
            }
            catch (Exception exception) when (exception is JsonException or BadHttpRequestException)
            {
                code = "(unreadable body)";
            }

            Console.WriteLine($"activation refused for code {code}");
            return Message(StatusCodes.Status401Unauthorized, "The activation code is invalid or expired.");
        });

        app.MapGet("/api/calibrations", (string? search) => Results.Ok(store.Browse(search)));

        app.MapGet("/api/calibrations/{id}", (string id) =>
            store.Get(id) is { } document
                ? Results.Ok(document)
                : Message(StatusCodes.Status404NotFound, "No calibration has this id."));

        app.MapPost("/api/calibrations", (HttpRequest request, CalibrationSubmission submission) =>
        {
            if (BearerToken(request) is null) return Unauthorized();
            if (CalibrationStore.Validate(submission) is { } error) return Message(StatusCodes.Status400BadRequest, error);
            var result = store.Publish(submission);
            return Results.Created($"/api/calibrations/{result.Id}", result);
        });

        app.MapPost("/api/calibrations/{id}/ratings", (HttpRequest request, string id, RatingRequest body) =>
        {
            if (BearerToken(request) is not { } token) return Unauthorized();
            if (body.Rating is not (1 or -1)) return Message(StatusCodes.Status400BadRequest, "The rating must be 1 or -1.");
            var result = store.Rate(id, token, body.Rating, out var alreadyRated);
            if (alreadyRated) return Message(StatusCodes.Status409Conflict, "You have already rated this calibration.");
            return result is null
                ? Message(StatusCodes.Status404NotFound, "No calibration has this id.")
                : Results.Ok(result);
        });

        app.MapPost("/api/calibrations/automatic", (HttpRequest request, CalibrationSubmission submission) =>
        {
            if (BearerToken(request) is null) return Unauthorized();
            if (CalibrationStore.Validate(submission) is { } error) return Message(StatusCodes.Status400BadRequest, error);
            return Results.Ok(store.PublishAutomatic(submission));
        });

        Console.WriteLine($"ServiceStandIn listening on https://localhost:{port}");
        app.Run();
        return 0;
    }

    private static void Log(HttpContext context, int status) =>
        Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {status}");

    private static IResult Message(int status, string message) =>
        Results.Json(new { message }, statusCode: status);

    private static IResult Unauthorized() =>
        Message(StatusCodes.Status401Unauthorized, "A calibration sharing token is required.");

    /// <summary>
    /// Any RFC 6750 shaped token is taken as a sharing token: the real service would check it with
    /// the licence service, which here never issues one.
    /// </summary>
    private static string? BearerToken(HttpRequest request)
    {
        const string Prefix = "Bearer ";
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var token = header[Prefix.Length..].Trim();
        var body = token.TrimEnd('=');
        return body.Length > 0 && body.All(c => char.IsAsciiLetterOrDigit(c) || "-._~+/".Contains(c)) ? token : null;
    }
}
