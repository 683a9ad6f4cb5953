/*
 * Activates the session from a typed code: the code is normalized locally, checked with the
 * licence service together with the stored subject credential, and only an accepted reply is
 * applied to the session. It also opens the page where codes are issued. The main window owns it
 * and later hands it to the calibration forms, which reconnect sharing through it.
 */
using System.ComponentModel;

namespace GameAuto;

internal interface IExternalActivationPageLauncher
{
    void OpenActivationPage();
}

internal sealed class ActivationController : IDisposable
{
    private readonly ActivationSession _session;
    private readonly IActivationVerificationClient _client;
    private readonly IExternalActivationPageLauncher _pageLauncher;
    // The main window and a sharing reconnect can both ask; one check at a time keeps their
    // replies from overwriting each other's sharing state out of order.
    private readonly SemaphoreSlim _checkGate = new(1, 1);

    internal ActivationController(
        ActivationSession session,
        IActivationVerificationClient client,
        IExternalActivationPageLauncher pageLauncher)
    {
        _session = session;
        _client = client;
        _pageLauncher = pageLauncher;
    }

    internal async Task<ActivationVerificationResult> ActivateAsync(string? code, CancellationToken cancellationToken)
    {
        if (!ActivationCodeNormalizer.TryNormalize(code, out var normalizedCode))
        {
            return ActivationResults.InvalidFormat;
        }

        await _checkGate.WaitAsync(cancellationToken);
        try
        {
            var result = await _client.VerifyAsync(normalizedCode, _session.GetCalibrationSubjectCredential(), cancellationToken);
            // The session activates on any call of ApplyAcceptedActivation, so this test is the
            // licence check itself.
            if (result.IsAccepted)
            {
                _session.ApplyAcceptedActivation(
                    result.CalibrationAccessToken,
                    result.CalibrationAccessTokenExpiresAt,
                    result.CalibrationSharingAccessState,
                    result.CalibrationSubjectCredential);
            }

            return result;
        }
        finally
        {
            _checkGate.Release();
        }
    }

    /// <summary>Returns null when the page was handed to the shell, else the message to show.</summary>
    internal string? OpenActivationPage()
    {
        try
        {
            _pageLauncher.OpenActivationPage();
            return null;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return "The activation page could not be opened: " + exception.Message;
        }
    }

    // The gate is left undisposed: a check still running when the window closes releases it.
    public void Dispose()
    {
        (_client as IDisposable)?.Dispose();
    }
}
