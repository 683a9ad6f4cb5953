/*
 * The main window: profiles, the tray icon, activation, the game process, the settings groups and
 * the run. Closing the window exits; the tray icon's menu shows the window again or exits.
 */
namespace GameAuto;

internal sealed partial class Form1 : Form
{
    /// <summary>
    /// StartRun checks IsActivated before a run and calls DemandActivated just before starting the
    /// service.
    /// </summary>
    private readonly ActivationSession _activationSession;

    /// <summary>
    /// Order matters here. LoadProfiles calls AutomationProfileStore.Initialize before
    /// InitializeSettings reads any config. InitializeHotkey comes after InitializeSettings and
    /// InitializeRun, because its ticks read the hotkey box and call ToggleRun, which uses the
    /// service.
    /// </summary>
    internal Form1(ActivationSession activationSession)
    {
        _activationSession = activationSession;
        InitializeComponent();
        InitializeActivation();

        // The tray's Show item and the icon's double-click both go through the restore path, so
        // during a run they bring up the live window instead of this one.
        trayShowMenuItem.Click += (_, _) => RestoreAfterSecondInstanceLaunch();
        trayExitMenuItem.Click += (_, _) => Close();
        notifyIcon.DoubleClick += (_, _) => RestoreAfterSecondInstanceLaunch();
        // Copies the selected profile's name into the box for renaming; an empty selection clears
        // it.
        lstProfiles.SelectedIndexChanged += (_, _) => txtProfileName.Text = (lstProfiles.SelectedItem as ProfileItem)?.Name ?? string.Empty;
        btnAddProfile.Click += (_, _) => AddProfile();
        btnRenameProfile.Click += (_, _) => RenameProfile();
        btnDeleteProfile.Click += (_, _) => DeleteProfile();
        // Hidden on close so the icon does not stay in the notification area after exit.
        FormClosed += (_, _) => notifyIcon.Visible = false;
        LoadProfiles();
        InitializeSettings();
        InitializeProcessPicker();
        InitializeRun();
        InitializeCalibration();
        InitializeScheduledExit();
        InitializeHotkey();
        InitializeCharacterName();
    }

    /// <summary>
    /// Also called by EndRunInUi once the live window is cleared, so this window comes back after a
    /// run.
    /// </summary>
    internal void RestoreAfterSecondInstanceLaunch()
    {
        if (ShowLiveRunWindow())
        {
            return;
        }

        Show();
        // Show alone would leave a minimized window minimized.
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        Activate();
    }

    /// <summary>
    /// Runs after every profile save as well, so the store is initialized again and the list
    /// rebuilt; the active profile is matched by name, ignoring case.
    /// </summary>
    private void LoadProfiles()
    {
        var loadResult = AutomationProfileStore.Initialize();
        lstProfiles.Items.Clear();
        foreach (var profile in AutomationProfileStore.Load())
        {
            var isActive = string.Equals(profile.Name, loadResult.Document.ActiveProfileName, StringComparison.OrdinalIgnoreCase);
            lstProfiles.Items.Add(new ProfileItem(profile.Name, isActive));
        }

        // A read-only load turns every save into a no-op, so the buttons say so up front.
        btnAddProfile.Enabled = btnRenameProfile.Enabled = btnDeleteProfile.Enabled = !loadResult.IsReadOnly;
    }

    /// <summary>
    /// An empty name, or one matching an existing profile when case is ignored, is ignored without
    /// a message.
    /// </summary>
    private void AddProfile()
    {
        var name = txtProfileName.Text.Trim();
        var profiles = AutomationProfileStore.Load();
        if (name.Length == 0 || profiles.Any(profile => string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        profiles.Add(new AutomationProfileConfiguration { Name = name });
        SaveProfiles(profiles);
    }

    /// <summary>
    /// A name that matches any profile, ignoring case, is refused, including the selected profile
    /// itself: renaming "Main" to "main" does nothing.
    /// </summary>
    private void RenameProfile()
    {
        var name = txtProfileName.Text.Trim();
        if (lstProfiles.SelectedItem is not ProfileItem selected || name.Length == 0)
        {
            return;
        }

        var profiles = AutomationProfileStore.Load();
        if (profiles.Any(profile => string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The store keeps the active profile by name; a renamed active profile gives way to the
        // first name in order, as the store's save rule says.
        profiles.First(profile => string.Equals(profile.Name, selected.Name, StringComparison.OrdinalIgnoreCase)).Name = name;
        SaveProfiles(profiles);
    }

    /// <summary>
    /// Removes every profile whose name matches the selection, ignoring case.
    /// </summary>
    private void DeleteProfile()
    {
        if (lstProfiles.SelectedItem is not ProfileItem selected)
        {
            return;
        }

        var profiles = AutomationProfileStore.Load();
        profiles.RemoveAll(profile => string.Equals(profile.Name, selected.Name, StringComparison.OrdinalIgnoreCase));
        SaveProfiles(profiles);
    }

    /// <summary>
    /// Reloads after the save, so the list and the active mark show what the store kept.
    /// </summary>
    private void SaveProfiles(List<AutomationProfileConfiguration> profiles)
    {
        AutomationProfileStore.Save(profiles);
        LoadProfiles();
    }

    /// <summary>
    /// The list shows ToString, while Name stays separate, so the "(active)" suffix never reaches
    /// the name box or the name matching.
    /// </summary>
    private sealed record ProfileItem(string Name, bool IsActive)
    {
        public override string ToString() => IsActive ? Name + "  (active)" : Name;
    }
}
