/*
 * Starts the app as a single instance: a second launch shows a notice and exits, and the running
 * copy is asked to bring its window back. Once the guard is held, profiles are loaded and any load
 * message is shown before the main form runs. The guard stays held until the form's message loop
 * ends.
 */
using System;
using System.Windows.Forms;

namespace GameAuto;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (!SingleInstanceGuard.TryAcquire("Local\\GameAuto.Application.3F11880A-806B-4D6C-BD5B-C4865E02B893", out var singleInstanceGuard))
        {
            MessageBox.Show(
                "Game Auto is already running. Use the existing window or tray icon.",
                "Game Auto",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        using (singleInstanceGuard)
        {
            var activationSession = new ActivationSession(new ProtectedCalibrationSubjectCredentialStore(null), null);
            var profileLoadResult = AutomationProfileStore.Initialize();
            if (!string.IsNullOrWhiteSpace(profileLoadResult.Message))
            {
                // IsReadOnly picks a warning title and icon; otherwise the message is shown as an
                // informational recovery notice.
                MessageBox.Show(
                    profileLoadResult.Message,
                    profileLoadResult.IsReadOnly ? "Profile compatibility warning" : "Profile recovery",
                    MessageBoxButtons.OK,
                    profileLoadResult.IsReadOnly ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }

            using var mainForm = new Form1(activationSession);
            EventHandler secondInstanceStarted = (_, _) => RestoreMainForm(mainForm);
            singleInstanceGuard.SecondInstanceStarted += secondInstanceStarted;

            try
            {
                Application.Run(mainForm);
            }
            finally
            {
                // This finally runs before the form and then the guard are disposed at the end of
                // the block, so a late launch signal no longer reaches the form.
                singleInstanceGuard.SecondInstanceStarted -= secondInstanceStarted;
            }
        }
    }

    private static void RestoreMainForm(Form1 form)
    {
        InvokeOnForm(form, form.RestoreAfterSecondInstanceLaunch);
    }

    private static void InvokeOnForm(Form form, Action action)
    {
        // BeginInvoke needs a live window handle, so a form that is gone or not yet shown is
        // skipped. BeginInvoke queues the action on the form's UI thread and returns at once.
        if (form.IsDisposed || form.Disposing || !form.IsHandleCreated)
        {
            return;
        }

        try
        {
            form.BeginInvoke(action);
        }
        catch (InvalidOperationException)
        {
            // The visible UI is already shutting down.
        }
    }
}
