using System.ComponentModel;

namespace GameAuto;

partial class Form1
{
    private IContainer components = null!;
    private FlowLayoutPanel groupsPanel = null!;
    private FuturisticGroupBox groupProfiles = null!;
    private ListBox lstProfiles = null!;
    private TextBox txtProfileName = null!;
    private FuturisticButton btnAddProfile = null!;
    private FuturisticButton btnRenameProfile = null!;
    private FuturisticButton btnDeleteProfile = null!;
    private FuturisticGroupBox groupProcess = null!;
    private ComboBox cboProcess = null!;
    private FuturisticButton btnRefreshProcesses = null!;
    private NotifyIcon notifyIcon = null!;
    private ContextMenuStrip trayMenu = null!;
    private ToolStripMenuItem trayShowMenuItem = null!;
    private ToolStripMenuItem trayExitMenuItem = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            components?.Dispose();

        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
        groupsPanel = new FlowLayoutPanel();
        groupProfiles = new FuturisticGroupBox();
        lstProfiles = new ListBox();
        txtProfileName = new TextBox();
        btnAddProfile = new FuturisticButton();
        btnRenameProfile = new FuturisticButton();
        btnDeleteProfile = new FuturisticButton();
        groupProcess = new FuturisticGroupBox();
        cboProcess = new ComboBox();
        btnRefreshProcesses = new FuturisticButton();
        notifyIcon = new NotifyIcon(components);
        trayMenu = new ContextMenuStrip(components);
        trayShowMenuItem = new ToolStripMenuItem();
        trayExitMenuItem = new ToolStripMenuItem();
        groupsPanel.SuspendLayout();
        groupProfiles.SuspendLayout();
        groupProcess.SuspendLayout();
        trayMenu.SuspendLayout();
        SuspendLayout();
        // 
        // groupsPanel
        // 
        groupsPanel.AutoScroll = true;
        groupsPanel.Controls.Add(groupProfiles);
        groupsPanel.Controls.Add(groupProcess);
        groupsPanel.Dock = DockStyle.Fill;
        groupsPanel.FlowDirection = FlowDirection.TopDown;
        groupsPanel.Name = "groupsPanel";
        groupsPanel.Padding = new Padding(6);
        groupsPanel.TabIndex = 0;
        // 
        // groupProfiles
        // 
        groupProfiles.Controls.Add(lstProfiles);
        groupProfiles.Controls.Add(txtProfileName);
        groupProfiles.Controls.Add(btnAddProfile);
        groupProfiles.Controls.Add(btnRenameProfile);
        groupProfiles.Controls.Add(btnDeleteProfile);
        groupProfiles.Name = "groupProfiles";
        groupProfiles.Size = new Size(360, 176);
        groupProfiles.TabIndex = 0;
        groupProfiles.TabStop = false;
        groupProfiles.Text = "Profiles";
        // 
        // lstProfiles
        // 
        lstProfiles.BackColor = FuturisticPalette.SurfaceRaised;
        lstProfiles.ForeColor = FuturisticPalette.Text;
        lstProfiles.Location = new Point(12, 22);
        lstProfiles.Name = "lstProfiles";
        lstProfiles.Size = new Size(200, 139);
        lstProfiles.TabIndex = 0;
        // 
        // txtProfileName
        // 
        txtProfileName.Location = new Point(222, 22);
        txtProfileName.Name = "txtProfileName";
        txtProfileName.Size = new Size(126, 23);
        txtProfileName.TabIndex = 1;
        // 
        // btnAddProfile
        // 
        btnAddProfile.Location = new Point(222, 54);
        btnAddProfile.Name = "btnAddProfile";
        btnAddProfile.Size = new Size(126, 28);
        btnAddProfile.TabIndex = 2;
        btnAddProfile.Text = "Add";
        // 
        // btnRenameProfile
        // 
        btnRenameProfile.Location = new Point(222, 88);
        btnRenameProfile.Name = "btnRenameProfile";
        btnRenameProfile.Size = new Size(126, 28);
        btnRenameProfile.TabIndex = 3;
        btnRenameProfile.Text = "Rename";
        // 
        // btnDeleteProfile
        // 
        btnDeleteProfile.Location = new Point(222, 122);
        btnDeleteProfile.Name = "btnDeleteProfile";
        btnDeleteProfile.Size = new Size(126, 28);
        btnDeleteProfile.TabIndex = 4;
        btnDeleteProfile.Text = "Delete";
        // 
        // groupProcess
        // 
        groupProcess.Controls.Add(cboProcess);
        groupProcess.Controls.Add(btnRefreshProcesses);
        groupProcess.Name = "groupProcess";
        groupProcess.Size = new Size(360, 64);
        groupProcess.TabIndex = 1;
        groupProcess.TabStop = false;
        groupProcess.Text = "Game process";
        // 
        // cboProcess
        // 
        cboProcess.BackColor = FuturisticPalette.SurfaceRaised;
        cboProcess.ForeColor = FuturisticPalette.Text;
        cboProcess.Location = new Point(12, 24);
        cboProcess.Name = "cboProcess";
        cboProcess.Size = new Size(236, 23);
        cboProcess.TabIndex = 0;
        // 
        // btnRefreshProcesses
        // 
        btnRefreshProcesses.Location = new Point(256, 22);
        btnRefreshProcesses.Name = "btnRefreshProcesses";
        btnRefreshProcesses.Size = new Size(92, 28);
        btnRefreshProcesses.TabIndex = 1;
        btnRefreshProcesses.Text = "Refresh";
        // 
        // notifyIcon
        // 
        notifyIcon.ContextMenuStrip = trayMenu;
        notifyIcon.Icon = SystemIcons.Application;
        notifyIcon.Text = "Game Auto";
        notifyIcon.Visible = true;
        // 
        // trayMenu
        // 
        trayMenu.Items.AddRange(new ToolStripItem[] { trayShowMenuItem, trayExitMenuItem });
        trayMenu.Name = "trayMenu";
        // 
        // trayShowMenuItem
        // 
        trayShowMenuItem.Name = "trayShowMenuItem";
        trayShowMenuItem.Text = "Show";
        // 
        // trayExitMenuItem
        // 
        trayExitMenuItem.Name = "trayExitMenuItem";
        trayExitMenuItem.Text = "Exit";
        // 
        // Form1
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = FuturisticPalette.Canvas;
        ClientSize = new Size(760, 560);
        Controls.Add(groupsPanel);
        Font = new Font("Segoe UI", 9F);
        ForeColor = FuturisticPalette.Text;
        Icon = (Icon)resources.GetObject("$this.Icon");
        Name = "Form1";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Game Auto";
        groupProfiles.ResumeLayout(false);
        groupProfiles.PerformLayout();
        groupProcess.ResumeLayout(false);
        groupsPanel.ResumeLayout(false);
        trayMenu.ResumeLayout(false);
        ResumeLayout(false);
    }

    #endregion
}
