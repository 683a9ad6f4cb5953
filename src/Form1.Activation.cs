/*
 * The main window's activation group: the typed code goes to the ActivationController, and the
 * status line shows the reply's message with the session's calibration-sharing message. "Get a
 * code" opens the activation page.
 */
namespace GameAuto;

internal sealed partial class Form1
{
    private ActivationController _activationController = null!;

    private void InitializeActivation()
    {
        _activationController = new ActivationController(
            _activationSession,
            ActivationVerificationClient.CreateDefault(),
            new SystemExternalActivationPageLauncher());
        Disposed += (_, _) => _activationController.Dispose();
        btnActivate.Click += (_, _) => ActivateFromCodeBox();
        lnkGetActivationCode.LinkClicked += (_, _) =>
        {
            if (_activationController.OpenActivationPage() is { } failure)
            {
                ShowActivationStatus(failure);
            }
        };
        ShowActivationStatus("Not activated. Enter the code shown on the website.");
    }

    private async void ActivateFromCodeBox()
    {
        btnActivate.Enabled = false;
        var result = await _activationController.ActivateAsync(txtActivationCode.Text, CancellationToken.None);
        // The window may have closed while the service was answering.
        if (IsDisposed)
        {
            return;
        }

        btnActivate.Enabled = true;
        ShowActivationStatus(result.Message);
    }

    private void ShowActivationStatus(string message)
    {
        lblActivationStatus.ForeColor = _activationSession.IsActivated ? FuturisticPalette.Success : FuturisticPalette.Warning;
        // An accepted reply without sharing access already carries the sharing message.
        lblActivationStatus.Text = string.Join(
            Environment.NewLine,
            new[] { message, _activationSession.CalibrationSharingAccessMessage }.Distinct());
    }
}
