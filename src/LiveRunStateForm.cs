/*
 * Shows one automation snapshot at a time and turns user actions into two events. A caller pushes
 * data through ApplySnapshot and UpdateStatus, which overwrite label text and recolour some labels
 * when their value matches a fixed phrase. Closing from the title bar, minimizing and the tray
 * button all raise MoveToTrayRequested instead of closing. The form only really closes after
 * CloseForAutomationStop sets _allowClose. Subscribers do any hiding or stopping; the form never
 * hides itself.
 */
using System;
using System.Windows.Forms;

namespace GameAuto;

public partial class LiveRunStateForm : Form
{
    /// <summary>
    /// Set only by CloseForAutomationStop; while it is false, every close attempt is cancelled.
    /// </summary>
    private bool _allowClose;

    internal event EventHandler? StopRequested;

    internal event EventHandler? MoveToTrayRequested;

    public LiveRunStateForm()
    {
        InitializeComponent();

        btnStopAutomation.Click += (_, _) => StopRequested?.Invoke(this, EventArgs.Empty);
        btnMoveToTray.Click += (_, _) => MoveToTrayRequested?.Invoke(this, EventArgs.Empty);
        FormClosing += LiveRunStateForm_FormClosing;
        Resize += LiveRunStateForm_Resize;
    }

    /// <summary>
    /// Every label is rewritten on each call, so nothing from a previous snapshot remains. The
    /// colour checks compare whole strings and ignore case. For example, "not joined" gives Party
    /// the warning colour, but "Not joined yet" or a null value gives the normal text colour.
    /// </summary>
    internal void ApplySnapshot(AutomationDashboardSnapshot snapshot)
    {
        SetLabelText(lblState, snapshot.State);
        SetLabelText(lblAction, snapshot.LastAction);
        SetLabelText(lblTarget, snapshot.Target);
        SetLabelText(lblAlive, snapshot.Alive);
        SetLabelText(lblPlayerStats, Form1.FormatDashboardPlayerStats(snapshot));
        SetLabelText(lblTargetHp, snapshot.TargetHp);
        SetLabelText(lblParty, snapshot.Party);
        SetLabelText(lblEmergency, snapshot.Emergency);
        SetLabelText(lblServerConnection, "●  " + FormatServerConnection(snapshot.ServerConnection));

        lblServerConnection.ForeColor = snapshot.ServerConnection switch
        {
            ServerConnectionState.Connected => FuturisticPalette.Success,
            ServerConnectionState.Disconnected => FuturisticPalette.Danger,
            ServerConnectionState.Checking => FuturisticPalette.Warning,
            _ => FuturisticPalette.TextMuted
        };
        lblParty.ForeColor = string.Equals(snapshot.Party, "Not joined", StringComparison.OrdinalIgnoreCase)
            ? FuturisticPalette.Warning
            : FuturisticPalette.Text;
        lblEmergency.ForeColor = string.Equals(snapshot.Emergency, "Active", StringComparison.OrdinalIgnoreCase)
            ? FuturisticPalette.Danger
            : FuturisticPalette.Text;
        lblTarget.ForeColor = string.Equals(snapshot.Target, "Missing", StringComparison.OrdinalIgnoreCase)
            ? FuturisticPalette.Warning
            : FuturisticPalette.Text;
        lblAlive.ForeColor = string.Equals(snapshot.Alive, "Not alive", StringComparison.OrdinalIgnoreCase)
            ? FuturisticPalette.Danger
            : FuturisticPalette.Text;
    }

    /// <summary>
    /// The status must not be null, because it is upper-cased. For example, "Error: timeout" shows
    /// as "ERROR: TIMEOUT" in the danger colour; any other text uses the success colour.
    /// </summary>
    internal void UpdateStatus(string status)
    {
        SetLabelText(lblStatus, "●  STATUS  •  " + status.ToUpperInvariant());
        lblStatus.ForeColor = status.StartsWith("Error:", StringComparison.OrdinalIgnoreCase)
            ? FuturisticPalette.Danger
            : FuturisticPalette.Success;
    }

    internal void CloseForAutomationStop()
    {
        // The flag must be set before Close; otherwise the FormClosing handler would cancel the
        // close and raise a tray request instead.
        _allowClose = true;
        Close();
    }

    static string FormatServerConnection(ServerConnectionState state)
    {
        return state switch
        {
            ServerConnectionState.Connected => "Connected",
            ServerConnectionState.Disconnected => "Disconnected",
            ServerConnectionState.Checking => "Checking",
            _ => "Unknown"
        };
    }

    void LiveRunStateForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_allowClose)
            return;

        // Cancelling keeps the form and its labels alive rather than disposing them.
        e.Cancel = true;
        MoveToTrayRequested?.Invoke(this, EventArgs.Empty);
    }

    void LiveRunStateForm_Resize(object? sender, EventArgs e)
    {
        // Only minimizing raises the request; restoring or other resizes do nothing here.
        if (WindowState == FormWindowState.Minimized)
            MoveToTrayRequested?.Invoke(this, EventArgs.Empty);
    }
}
