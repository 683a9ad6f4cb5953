using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GameAuto;

partial class LiveRunStateForm
{
    private IContainer? components;
    private TableLayoutPanel? rootLayoutPanel;
    private Panel? headerPanel;
    private TableLayoutPanel? liveStateLayoutPanel;
    private Label? lblStateTitle;
    private Label? lblState;
    private Label? lblActionTitle;
    private Label? lblAction;
    private Label? lblTargetTitle;
    private Label? lblTarget;
    private Label? lblAliveTitle;
    private Label? lblAlive;
    private Label? lblPlayerStatsTitle;
    private Label? lblPlayerStats;
    private Label? lblTargetHpTitle;
    private Label? lblTargetHp;
    private Label? lblPartyTitle;
    private Label? lblParty;
    private Label? lblEmergencyTitle;
    private Label? lblEmergency;
    private Label? lblServerConnectionTitle;
    private Label? lblServerConnection;
    private TableLayoutPanel? footerLayoutPanel;
    private Label? lblStatus;
    private FuturisticGroupBox? groupLiveRunState;
    private FuturisticButton? btnStopAutomation;
    private FuturisticButton? btnMoveToTray;
    private ToolTip? buttonToolTip;
    private PictureBox? pictureBox1;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            components?.Dispose();

        base.Dispose(disposing);
    }
    #region Windows Form Designer generated code
    
    /// <summary>
    /// Required method for Designer support – do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LiveRunStateForm));
        rootLayoutPanel = new TableLayoutPanel();
        headerPanel = new Panel();
        pictureBox1 = new PictureBox();
        groupLiveRunState = new FuturisticGroupBox();
        liveStateLayoutPanel = new TableLayoutPanel();
        lblStateTitle = new Label();
        lblState = new Label();
        lblActionTitle = new Label();
        lblAction = new Label();
        lblTargetTitle = new Label();
        lblTarget = new Label();
        lblAliveTitle = new Label();
        lblAlive = new Label();
        lblPlayerStatsTitle = new Label();
        lblPlayerStats = new Label();
        lblTargetHpTitle = new Label();
        lblTargetHp = new Label();
        lblPartyTitle = new Label();
        lblParty = new Label();
        lblEmergencyTitle = new Label();
        lblEmergency = new Label();
        lblServerConnectionTitle = new Label();
        lblServerConnection = new Label();
        footerLayoutPanel = new TableLayoutPanel();
        lblStatus = new Label();
        btnStopAutomation = new FuturisticButton();
        btnMoveToTray = new FuturisticButton();
        buttonToolTip = new ToolTip(components);
        rootLayoutPanel.SuspendLayout();
        headerPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
        groupLiveRunState.SuspendLayout();
        liveStateLayoutPanel.SuspendLayout();
        footerLayoutPanel.SuspendLayout();
        SuspendLayout();
        // 
        // rootLayoutPanel
        // 
        rootLayoutPanel.BackColor = Color.FromArgb(7, 16, 24);
        rootLayoutPanel.ColumnCount = 1;
        rootLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        rootLayoutPanel.Controls.Add(headerPanel, 0, 0);
        rootLayoutPanel.Controls.Add(groupLiveRunState, 0, 1);
        rootLayoutPanel.Controls.Add(footerLayoutPanel, 0, 2);
        rootLayoutPanel.Dock = DockStyle.Fill;
        rootLayoutPanel.Location = new Point(0, 0);
        rootLayoutPanel.Name = "rootLayoutPanel";
        rootLayoutPanel.Padding = new Padding(14, 10, 14, 12);
        rootLayoutPanel.RowCount = 3;
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
        rootLayoutPanel.Size = new Size(460, 433);
        rootLayoutPanel.TabIndex = 0;
        // 
        // headerPanel
        // 
        headerPanel.Controls.Add(pictureBox1);
        headerPanel.Dock = DockStyle.Fill;
        headerPanel.Location = new Point(14, 10);
        headerPanel.Margin = new Padding(0);
        headerPanel.Name = "headerPanel";
        headerPanel.Size = new Size(432, 70);
        headerPanel.TabIndex = 0;
        // 
        // pictureBox1
        // 
        pictureBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
        pictureBox1.Location = new Point(74, -36);
        pictureBox1.Name = "pictureBox1";
        pictureBox1.Size = new Size(280, 280);
        pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
        pictureBox1.TabIndex = 20;
        pictureBox1.TabStop = false;
        // 
        // groupLiveRunState
        // 
        groupLiveRunState.BackColor = Color.FromArgb(13, 25, 36);
        groupLiveRunState.Controls.Add(liveStateLayoutPanel);
        groupLiveRunState.Dock = DockStyle.Fill;
        groupLiveRunState.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
        groupLiveRunState.ForeColor = Color.FromArgb(233, 244, 247);
        groupLiveRunState.Location = new Point(14, 80);
        groupLiveRunState.Margin = new Padding(0, 0, 0, 8);
        groupLiveRunState.Name = "groupLiveRunState";
        groupLiveRunState.Padding = new Padding(16, 20, 16, 16);
        groupLiveRunState.Size = new Size(432, 269);
        groupLiveRunState.TabIndex = 0;
        groupLiveRunState.TabStop = false;
        groupLiveRunState.Text = "LIVE RUN STATE";
        // 
        // liveStateLayoutPanel
        // 
        liveStateLayoutPanel.BackColor = Color.FromArgb(13, 25, 36);
        liveStateLayoutPanel.ColumnCount = 2;
        liveStateLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
        liveStateLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        liveStateLayoutPanel.Controls.Add(lblStateTitle, 0, 0);
        liveStateLayoutPanel.Controls.Add(lblState, 1, 0);
        liveStateLayoutPanel.Controls.Add(lblActionTitle, 0, 1);
        liveStateLayoutPanel.Controls.Add(lblAction, 1, 1);
        liveStateLayoutPanel.Controls.Add(lblTargetTitle, 0, 2);
        liveStateLayoutPanel.Controls.Add(lblTarget, 1, 2);
        liveStateLayoutPanel.Controls.Add(lblAliveTitle, 0, 3);
        liveStateLayoutPanel.Controls.Add(lblAlive, 1, 3);
        liveStateLayoutPanel.Controls.Add(lblPlayerStatsTitle, 0, 4);
        liveStateLayoutPanel.Controls.Add(lblPlayerStats, 1, 4);
        liveStateLayoutPanel.Controls.Add(lblTargetHpTitle, 0, 5);
        liveStateLayoutPanel.Controls.Add(lblTargetHp, 1, 5);
        liveStateLayoutPanel.Controls.Add(lblPartyTitle, 0, 6);
        liveStateLayoutPanel.Controls.Add(lblParty, 1, 6);
        liveStateLayoutPanel.Controls.Add(lblEmergencyTitle, 0, 7);
        liveStateLayoutPanel.Controls.Add(lblEmergency, 1, 7);
        liveStateLayoutPanel.Controls.Add(lblServerConnectionTitle, 0, 8);
        liveStateLayoutPanel.Controls.Add(lblServerConnection, 1, 8);
        liveStateLayoutPanel.Dock = DockStyle.Fill;
        liveStateLayoutPanel.Font = new Font("Segoe UI", 9F);
        liveStateLayoutPanel.Location = new Point(16, 38);
        liveStateLayoutPanel.Name = "liveStateLayoutPanel";
        liveStateLayoutPanel.RowCount = 10;
        liveStateLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
        liveStateLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
        liveStateLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
        liveStateLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
        liveStateLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
        liveStateLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
        liveStateLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
        liveStateLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
        liveStateLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
        liveStateLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        liveStateLayoutPanel.Size = new Size(400, 215);
        liveStateLayoutPanel.TabIndex = 0;
        // 
        // lblStateTitle
        // 
        lblStateTitle.AutoSize = true;
        lblStateTitle.Dock = DockStyle.Right;
        lblStateTitle.ForeColor = Color.FromArgb(138, 165, 181);
        lblStateTitle.Location = new Point(71, 0);
        lblStateTitle.Margin = new Padding(3, 0, 0, 0);
        lblStateTitle.Name = "lblStateTitle";
        lblStateTitle.Size = new Size(33, 23);
        lblStateTitle.TabIndex = 0;
        lblStateTitle.Text = "State";
        lblStateTitle.TextAlign = ContentAlignment.MiddleRight;
        // 
        // lblState
        // 
        lblState.AutoEllipsis = true;
        lblState.Dock = DockStyle.Fill;
        lblState.ForeColor = Color.FromArgb(233, 244, 247);
        lblState.Location = new Point(107, 0);
        lblState.Name = "lblState";
        lblState.Size = new Size(290, 23);
        lblState.TabIndex = 1;
        lblState.Text = "Ready";
        lblState.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lblActionTitle
        // 
        lblActionTitle.AutoSize = true;
        lblActionTitle.Dock = DockStyle.Right;
        lblActionTitle.ForeColor = Color.FromArgb(138, 165, 181);
        lblActionTitle.Location = new Point(62, 23);
        lblActionTitle.Margin = new Padding(3, 0, 0, 0);
        lblActionTitle.Name = "lblActionTitle";
        lblActionTitle.Size = new Size(42, 23);
        lblActionTitle.TabIndex = 2;
        lblActionTitle.Text = "Action";
        lblActionTitle.TextAlign = ContentAlignment.MiddleRight;
        // 
        // lblAction
        // 
        lblAction.AutoEllipsis = true;
        lblAction.Dock = DockStyle.Fill;
        lblAction.ForeColor = Color.FromArgb(233, 244, 247);
        lblAction.Location = new Point(107, 23);
        lblAction.Name = "lblAction";
        lblAction.Size = new Size(290, 23);
        lblAction.TabIndex = 3;
        lblAction.Text = "None";
        lblAction.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lblTargetTitle
        // 
        lblTargetTitle.AutoSize = true;
        lblTargetTitle.Dock = DockStyle.Right;
        lblTargetTitle.ForeColor = Color.FromArgb(138, 165, 181);
        lblTargetTitle.Location = new Point(65, 46);
        lblTargetTitle.Margin = new Padding(3, 0, 0, 0);
        lblTargetTitle.Name = "lblTargetTitle";
        lblTargetTitle.Size = new Size(39, 23);
        lblTargetTitle.TabIndex = 4;
        lblTargetTitle.Text = "Target";
        lblTargetTitle.TextAlign = ContentAlignment.MiddleRight;
        // 
        // lblTarget
        // 
        lblTarget.AutoEllipsis = true;
        lblTarget.Dock = DockStyle.Fill;
        lblTarget.ForeColor = Color.FromArgb(233, 244, 247);
        lblTarget.Location = new Point(107, 46);
        lblTarget.Name = "lblTarget";
        lblTarget.Size = new Size(290, 23);
        lblTarget.TabIndex = 5;
        lblTarget.Text = "Unknown";
        lblTarget.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lblAliveTitle
        // 
        lblAliveTitle.AutoSize = true;
        lblAliveTitle.Dock = DockStyle.Right;
        lblAliveTitle.ForeColor = Color.FromArgb(138, 165, 181);
        lblAliveTitle.Location = new Point(71, 69);
        lblAliveTitle.Margin = new Padding(3, 0, 0, 0);
        lblAliveTitle.Name = "lblAliveTitle";
        lblAliveTitle.Size = new Size(33, 23);
        lblAliveTitle.TabIndex = 6;
        lblAliveTitle.Text = "Alive";
        lblAliveTitle.TextAlign = ContentAlignment.MiddleRight;
        // 
        // lblAlive
        // 
        lblAlive.AutoEllipsis = true;
        lblAlive.Dock = DockStyle.Fill;
        lblAlive.ForeColor = Color.FromArgb(233, 244, 247);
        lblAlive.Location = new Point(107, 69);
        lblAlive.Name = "lblAlive";
        lblAlive.Size = new Size(290, 23);
        lblAlive.TabIndex = 7;
        lblAlive.Text = "Unknown";
        lblAlive.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lblPlayerStatsTitle
        // 
        lblPlayerStatsTitle.AutoSize = true;
        lblPlayerStatsTitle.Dock = DockStyle.Right;
        lblPlayerStatsTitle.ForeColor = Color.FromArgb(138, 165, 181);
        lblPlayerStatsTitle.Location = new Point(37, 92);
        lblPlayerStatsTitle.Margin = new Padding(3, 0, 0, 0);
        lblPlayerStatsTitle.Name = "lblPlayerStatsTitle";
        lblPlayerStatsTitle.Size = new Size(67, 23);
        lblPlayerStatsTitle.TabIndex = 8;
        lblPlayerStatsTitle.Text = "Player Stats";
        lblPlayerStatsTitle.TextAlign = ContentAlignment.MiddleRight;
        // 
        // lblPlayerStats
        // 
        lblPlayerStats.AutoEllipsis = true;
        lblPlayerStats.Dock = DockStyle.Fill;
        lblPlayerStats.ForeColor = Color.FromArgb(233, 244, 247);
        lblPlayerStats.Location = new Point(107, 92);
        lblPlayerStats.Name = "lblPlayerStats";
        lblPlayerStats.Size = new Size(290, 23);
        lblPlayerStats.TabIndex = 9;
        lblPlayerStats.Text = "HP n/a   MP n/a   SP n/a";
        lblPlayerStats.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lblTargetHpTitle
        // 
        lblTargetHpTitle.AutoSize = true;
        lblTargetHpTitle.Dock = DockStyle.Right;
        lblTargetHpTitle.ForeColor = Color.FromArgb(138, 165, 181);
        lblTargetHpTitle.Location = new Point(46, 115);
        lblTargetHpTitle.Margin = new Padding(3, 0, 0, 0);
        lblTargetHpTitle.Name = "lblTargetHpTitle";
        lblTargetHpTitle.Size = new Size(58, 23);
        lblTargetHpTitle.TabIndex = 10;
        lblTargetHpTitle.Text = "Target HP";
        lblTargetHpTitle.TextAlign = ContentAlignment.MiddleRight;
        // 
        // lblTargetHp
        // 
        lblTargetHp.AutoEllipsis = true;
        lblTargetHp.Dock = DockStyle.Fill;
        lblTargetHp.ForeColor = Color.FromArgb(233, 244, 247);
        lblTargetHp.Location = new Point(107, 115);
        lblTargetHp.Name = "lblTargetHp";
        lblTargetHp.Size = new Size(290, 23);
        lblTargetHp.TabIndex = 11;
        lblTargetHp.Text = "n/a";
        lblTargetHp.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lblPartyTitle
        // 
        lblPartyTitle.AutoSize = true;
        lblPartyTitle.Dock = DockStyle.Right;
        lblPartyTitle.ForeColor = Color.FromArgb(138, 165, 181);
        lblPartyTitle.Location = new Point(70, 138);
        lblPartyTitle.Margin = new Padding(3, 0, 0, 0);
        lblPartyTitle.Name = "lblPartyTitle";
        lblPartyTitle.Size = new Size(34, 23);
        lblPartyTitle.TabIndex = 12;
        lblPartyTitle.Text = "Party";
        lblPartyTitle.TextAlign = ContentAlignment.MiddleRight;
        // 
        // lblParty
        // 
        lblParty.AutoEllipsis = true;
        lblParty.Dock = DockStyle.Fill;
        lblParty.ForeColor = Color.FromArgb(233, 244, 247);
        lblParty.Location = new Point(107, 138);
        lblParty.Name = "lblParty";
        lblParty.Size = new Size(290, 23);
        lblParty.TabIndex = 13;
        lblParty.Text = "Unknown";
        lblParty.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lblEmergencyTitle
        // 
        lblEmergencyTitle.AutoSize = true;
        lblEmergencyTitle.Dock = DockStyle.Right;
        lblEmergencyTitle.ForeColor = Color.FromArgb(138, 165, 181);
        lblEmergencyTitle.Location = new Point(38, 161);
        lblEmergencyTitle.Margin = new Padding(3, 0, 0, 0);
        lblEmergencyTitle.Name = "lblEmergencyTitle";
        lblEmergencyTitle.Size = new Size(66, 23);
        lblEmergencyTitle.TabIndex = 14;
        lblEmergencyTitle.Text = "Emergency";
        lblEmergencyTitle.TextAlign = ContentAlignment.MiddleRight;
        // 
        // lblEmergency
        // 
        lblEmergency.AutoEllipsis = true;
        lblEmergency.Dock = DockStyle.Fill;
        lblEmergency.ForeColor = Color.FromArgb(233, 244, 247);
        lblEmergency.Location = new Point(107, 161);
        lblEmergency.Name = "lblEmergency";
        lblEmergency.Size = new Size(290, 23);
        lblEmergency.TabIndex = 15;
        lblEmergency.Text = "Idle";
        lblEmergency.TextAlign = ContentAlignment.MiddleLeft;
        // 
      	// lblServerConnectionTitle
      	      // 
      	      lblServerConnectionTitle.AutoSize = true;
      	      lblServerConnectionTitle.Dock = DockStyle.Right;
      	      lblServerConnectionTitle.ForeColor = Color.FromArgb(138, 165, 181);
      	      lblServerConnectionTitle.Location = new Point(40, 184);
      	      lblServerConnectionTitle.Margin = new Padding(3, 0, 0, 0);
      	      lblServerConnectionTitle.Name = "lblServerConnectionTitle";
      	      lblServerConnectionTitle.Size = new Size(64, 23);
      	      lblServerConnectionTitle.TabIndex = 16;
      	      lblServerConnectionTitle.Text = "Server Link";
      	      lblServerConnectionTitle.TextAlign = ContentAlignment.MiddleRight;
      	      // 
      	      // lblServerConnection
      	      // 
      	      lblServerConnection.AccessibleDescription = "Based on established TCP connections owned by the selected target process.";
      	      lblServerConnection.AutoEllipsis = true;
      	      lblServerConnection.Dock = DockStyle.Fill;
      	      lblServerConnection.ForeColor = Color.FromArgb(247, 183, 49);
      	      lblServerConnection.Location = new Point(107, 184);
      	      lblServerConnection.Name = "lblServerConnection";
      	      lblServerConnection.Size = new Size(290, 23);
      	      lblServerConnection.TabIndex = 17;
      	      lblServerConnection.Text = "●  Checking";
      	      lblServerConnection.TextAlign = ContentAlignment.MiddleLeft;
      	      // 
      	      // footerLayoutPanel
      	      // 
      	      footerLayoutPanel.ColumnCount = 3;
      	      footerLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      	      footerLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75F));
      	      footerLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
      	      footerLayoutPanel.Controls.Add(lblStatus, 0, 0);
      	      footerLayoutPanel.Controls.Add(btnStopAutomation, 2, 0);
      	      footerLayoutPanel.Controls.Add(btnMoveToTray, 1, 0);
      	      footerLayoutPanel.Dock = DockStyle.Fill;
      	      footerLayoutPanel.Location = new Point(14, 357);
      	      footerLayoutPanel.Margin = new Padding(0);
      	      footerLayoutPanel.Name = "footerLayoutPanel";
      	      footerLayoutPanel.RowCount = 2;
      	      footerLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
      	      footerLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
      	      footerLayoutPanel.Size = new Size(432, 64);
      	      footerLayoutPanel.TabIndex = 1;
      	      // 
      	      // lblStatus
      	      // 
      	      lblStatus.AutoEllipsis = true;
      	      lblStatus.Dock = DockStyle.Fill;
      	      lblStatus.ForeColor = Color.FromArgb(66, 227, 154);
      	      lblStatus.Location = new Point(3, 0);
      	      lblStatus.Name = "lblStatus";
      	      footerLayoutPanel.SetRowSpan(lblStatus, 2);
      	      lblStatus.Size = new Size(221, 64);
      	      lblStatus.TabIndex = 0;
      	      lblStatus.Text = "●  STATUS  •  RUNNING";
      	      lblStatus.TextAlign = ContentAlignment.MiddleLeft;
      	      // 
      	      // btnStopAutomation
      	      // 
      	      btnStopAutomation.AccessibleName = "Stop automation";
      	      btnStopAutomation.BackColor = Color.FromArgb(151, 43, 58);
      	      btnStopAutomation.Dock = DockStyle.Fill;
      	      btnStopAutomation.FlatAppearance.BorderSize = 0;
      	      btnStopAutomation.FlatStyle = FlatStyle.Flat;
      	      btnStopAutomation.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
      	      btnStopAutomation.ForeColor = Color.White;
      	      btnStopAutomation.Image = (Image)resources.GetObject("btnStopAutomation.Image");
      	      btnStopAutomation.Location = new Point(308, 3);
      	      btnStopAutomation.Margin = new Padding(6, 3, 0, 3);
      	      btnStopAutomation.Name = "btnStopAutomation";
      	      footerLayoutPanel.SetRowSpan(btnStopAutomation, 2);
      	      btnStopAutomation.Size = new Size(124, 58);
      	      btnStopAutomation.TabIndex = 1;
      	      buttonToolTip.SetToolTip(btnStopAutomation, "Stop automation.");
      	      btnStopAutomation.UseVisualStyleBackColor = false;
      	      // 
      	      // btnMoveToTray
      	      // 
      	      btnMoveToTray.AccessibleName = "Minimize to system tray";
      	      btnMoveToTray.BackColor = Color.FromArgb(18, 35, 49);
      	      btnMoveToTray.Dock = DockStyle.Fill;
      	      btnMoveToTray.FlatAppearance.BorderColor = Color.FromArgb(30, 74, 92);
      	      btnMoveToTray.FlatStyle = FlatStyle.Flat;
      	      btnMoveToTray.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
      	      btnMoveToTray.ForeColor = Color.FromArgb(233, 244, 247);
      	      btnMoveToTray.Image = (Image)resources.GetObject("btnMoveToTray.Image");
      	      btnMoveToTray.Location = new Point(235, 3);
      	      btnMoveToTray.Margin = new Padding(8, 3, 0, 3);
      	      btnMoveToTray.Name = "btnMoveToTray";
      	      footerLayoutPanel.SetRowSpan(btnMoveToTray, 2);
      	      btnMoveToTray.Size = new Size(67, 58);
      	      btnMoveToTray.TabIndex = 2;
      	      buttonToolTip.SetToolTip(btnMoveToTray, "Minimize to the system tray.");
      	      btnMoveToTray.UseVisualStyleBackColor = false;
      	      // 
      	      // LiveRunStateForm
      	      // 
      	      AutoScaleDimensions = new SizeF(7F, 15F);
      	      AutoScaleMode = AutoScaleMode.Font;
      	      BackColor = Color.FromArgb(7, 16, 24);
      	      ClientSize = new Size(460, 433);
      	      Controls.Add(rootLayoutPanel);
      	      Font = new Font("Segoe UI", 9F);
      	      FormBorderStyle = FormBorderStyle.FixedSingle;
      	      Icon = (Icon)resources.GetObject("$this.Icon");
      	      MaximizeBox = false;
      	      Name = "LiveRunStateForm";
      	      StartPosition = FormStartPosition.CenterScreen;
      	      Text = "Game Auto Pilot";
      	      TopMost = true;
      	      rootLayoutPanel.ResumeLayout(false);
      	      headerPanel.ResumeLayout(false);
      	      ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
      	      groupLiveRunState.ResumeLayout(false);
      	      liveStateLayoutPanel.ResumeLayout(false);
      	      liveStateLayoutPanel.PerformLayout();
      	      footerLayoutPanel.ResumeLayout(false);
      	      ResumeLayout(false);
    }

    private static void SetLabelText(Label label, string text)
    {
        label.Text = text;
    }
    
    #endregion
}
