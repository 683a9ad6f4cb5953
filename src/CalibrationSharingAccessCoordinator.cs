/*
 * Gives sharing and rating a sharing token. The token comes from the activation session; without
 * one, the user is asked for a current activation code, which the activation controller checks
 * with the licence service (only an accepted reply puts a token in the session). When the library
 * rejects a token (401), the token is cleared from the session and a code is asked for once more.
 * The WinForms prompt is the small modal dialog that asks for the code.
 */
namespace GameAuto;

internal interface ICalibrationSharingReconnectPrompt
{
    /// <summary>Shows why a code is needed and returns the typed code, or null when cancelled.</summary>
    /// <param name="openActivationPage">Opens the page that issues codes; returns a message when it fails.</param>
    string? RequestActivationCode(string reason, Func<string?> openActivationPage);
}

internal sealed class CalibrationSharingAccessCoordinator
{
    private readonly ActivationSession _session;
    private readonly ActivationController _controller;
    private readonly ICalibrationLibraryClient _client;
    private readonly ICalibrationSharingReconnectPrompt _prompt;

    internal CalibrationSharingAccessCoordinator(
        ActivationSession activationSession,
        ActivationController activationController,
        ICalibrationLibraryClient client,
        ICalibrationSharingReconnectPrompt reconnectPrompt)
    {
        _session = activationSession;
        _controller = activationController;
        _client = client;
        _prompt = reconnectPrompt;
    }

    internal Task<CalibrationPublishResult> ShareAsync(
        CalibrationLibrarySubmission submission,
        CancellationToken cancellationToken) =>
        WithAccessAsync(token => _client.PublishAsync(submission, token, cancellationToken), cancellationToken);

    internal Task<CalibrationRatingResult> RateAsync(
        string calibrationId,
        CalibrationRatingValue rating,
        CancellationToken cancellationToken)
    {
        if (_client is not ICalibrationRatingClient ratingClient)
        {
            throw new InvalidOperationException("This calibration library does not take ratings.");
        }

        return WithAccessAsync(token => ratingClient.RateAsync(calibrationId, rating, token, cancellationToken), cancellationToken);
    }

    // No ConfigureAwait(false) here: the prompt is a dialog and must open on the caller's UI thread.
    private async Task<T> WithAccessAsync<T>(Func<string, Task<T>> call, CancellationToken cancellationToken)
    {
        var token = await GetTokenAsync(_session.CalibrationSharingAccessMessage, cancellationToken);
        try
        {
            return await call(token);
        }
        catch (CalibrationServiceException exception) when (exception.Failure == CalibrationServiceFailure.Unauthorized)
        {
            // The session would keep offering a token the service has dropped, so it goes first.
            _session.ClearRejectedCalibrationAccessToken(token);
            token = await GetTokenAsync(exception.Message, cancellationToken);
            return await call(token);
        }
    }

    private async Task<string> GetTokenAsync(string reason, CancellationToken cancellationToken)
    {
        if (_session.TryGetCalibrationAccessToken(out var token))
        {
            return token;
        }

        // A cancelled prompt is reported like a missing token, as a message the form shows.
        var code = _prompt.RequestActivationCode(reason, _controller.OpenActivationPage) ??
            throw new CalibrationServiceException(CalibrationServiceFailure.Unauthorized, reason);
        var result = await _controller.ActivateAsync(code, cancellationToken);
        // A refused code, or an accepted one without sharing access, leaves no token behind.
        return _session.TryGetCalibrationAccessToken(out token)
            ? token
            : throw new CalibrationServiceException(CalibrationServiceFailure.Unauthorized, result.Message);
    }
}

internal sealed class WinFormsCalibrationSharingReconnectPrompt : ICalibrationSharingReconnectPrompt
{
    private readonly Form _owner;

    internal WinFormsCalibrationSharingReconnectPrompt(Form owner)
    {
        _owner = owner;
    }

    public string? RequestActivationCode(string reason, Func<string?> openActivationPage)
    {
        using var dialog = new Form
        {
            Text = "Reconnect calibration sharing",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(440, 170),
            BackColor = FuturisticPalette.Canvas,
            ForeColor = FuturisticPalette.Text,
            Font = new Font("Segoe UI", 9F),
        };
        var reasonLabel = new Label { Text = reason, Location = new Point(14, 12), Size = new Size(412, 48) };
        var codeTextBox = new TextBox
        {
            Location = new Point(14, 66),
            Width = 412,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = FuturisticPalette.SurfaceRaised,
            ForeColor = FuturisticPalette.Text,
        };
        var getCodeLink = new LinkLabel
        {
            Text = "Get a code",
            Location = new Point(14, 104),
            AutoSize = true,
            LinkColor = FuturisticPalette.Accent,
            ActiveLinkColor = FuturisticPalette.Accent,
        };
        // A failure to open the page replaces the reason, so the user learns why nothing opened.
        getCodeLink.LinkClicked += (_, _) => reasonLabel.Text = openActivationPage() ?? reasonLabel.Text;
        var okButton = new FuturisticButton
        {
            Text = "OK", DialogResult = DialogResult.OK, Location = new Point(246, 128), Size = new Size(86, 30),
        };
        var cancelButton = new FuturisticButton
        {
            Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(340, 128), Size = new Size(86, 30),
        };
        dialog.Controls.AddRange([reasonLabel, codeTextBox, getCodeLink, okButton, cancelButton]);
        dialog.AcceptButton = okButton;
        dialog.CancelButton = cancelButton;
        return dialog.ShowDialog(_owner) == DialogResult.OK ? codeTextBox.Text : null;
    }
}
