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
    private FuturisticGroupBox groupActivation = null!;
    private TextBox txtActivationCode = null!;
    private FuturisticButton btnActivate = null!;
    private LinkLabel lnkGetActivationCode = null!;
    private Label lblActivationStatus = null!;
    private FuturisticGroupBox groupProcess = null!;
    private ComboBox cboProcess = null!;
    private FuturisticButton btnRefreshProcesses = null!;
    private FuturisticButton btnReadCharacterName = null!;
    private Label lblCharacterName = null!;
    private NotifyIcon notifyIcon = null!;
    private ContextMenuStrip trayMenu = null!;
    private ToolStripMenuItem trayShowMenuItem = null!;
    private ToolStripMenuItem trayExitMenuItem = null!;
    private ToolStripMenuItem trayStartStopMenuItem = null!;
    private FuturisticGroupBox groupRun = null!;
    private FuturisticButton btnStartStop = null!;
    private Label lblRunStatus = null!;
    private FuturisticGroupBox groupCalibration = null!;
    private FuturisticButton btnCalibrate = null!;
    private Label lblCalibrationStatus = null!;
    private FuturisticGroupBox groupSkills = null!;
    private Label lblCombatMode = null!;
    private FuturisticComboBox cboCombatMode = null!;
    private Label lblAttackInput = null!;
    private FuturisticComboBox cboAttackInput = null!;
    private Label lblAttackKey = null!;
    private TextBox txtAttackKey = null!;
    private Label lblSkillRules = null!;
    private TextBox txtSkillRules = null!;
    private Label lblSkillMetadata = null!;
    private TextBox txtSkillCastDelays = null!;
    private TextBox txtSkillPriorities = null!;
    private Label lblSupportRules = null!;
    private TextBox txtSupportRules = null!;
    private Label lblSupportMetadata = null!;
    private TextBox txtSupportCastDelays = null!;
    private TextBox txtSupportPriorities = null!;
    private Label lblBuffRules = null!;
    private TextBox txtBuffRules = null!;
    private Label lblBuffMetadata = null!;
    private TextBox txtBuffCastDelays = null!;
    private TextBox txtBuffPriorities = null!;
    private Label lblEqualPriority = null!;
    private FuturisticComboBox cboEqualPriority = null!;
    private Label lblTargetAcquire = null!;
    private ProgressValueBar barTargetAcquire = null!;
    private Label lblAttackInterval = null!;
    private ProgressValueBar barAttackInterval = null!;
    private FuturisticGroupBox groupPotions = null!;
    private CheckBox chkPotions = null!;
    private Label lblHpPotion = null!;
    private ProgressValueBar barHpPotion = null!;
    private TextBox txtHpPotionKey = null!;
    private Label lblMpPotion = null!;
    private ProgressValueBar barMpPotion = null!;
    private TextBox txtMpPotionKey = null!;
    private Label lblSpPotion = null!;
    private ProgressValueBar barSpPotion = null!;
    private TextBox txtSpPotionKey = null!;
    private FuturisticGroupBox groupAwareness = null!;
    private CheckBox chkTargetMonitor = null!;
    private CheckBox chkAliveDetector = null!;
    private CheckBox chkEmergency = null!;
    private Label lblEmergencyHp = null!;
    private ProgressValueBar barEmergencyHp = null!;
    private Label lblEmergencyKey = null!;
    private TextBox txtEmergencyKey = null!;
    private Label lblEmergencyCooldown = null!;
    private FuturisticNumericUpDown numEmergencyCooldown = null!;
    private Label lblEmergencyPause = null!;
    private FuturisticNumericUpDown numEmergencyPause = null!;
    private FuturisticGroupBox groupRespawn = null!;
    private Label lblRespawn = null!;
    private FuturisticComboBox cboRespawn = null!;
    private CheckBox chkReturnToSpot = null!;
    private CheckBox chkReturnAfterLeader = null!;
    private Label lblMapKey = null!;
    private TextBox txtMapKey = null!;
    private Label lblReturnStops = null!;
    private FuturisticNumericUpDown numReturnStops = null!;
    private CheckBox chkMount = null!;
    private TextBox txtMountKey = null!;
    private Label lblMountDelay = null!;
    private FuturisticNumericUpDown numMountDelay = null!;
    private Label lblPartyInvite = null!;
    private FuturisticComboBox cboPartyInvite = null!;
    private FuturisticGroupBox groupSave = null!;
    private Label lblHotkey = null!;
    private FuturisticComboBox cboHotkey = null!;
    private FuturisticButton btnSaveSettings = null!;
    private Label lblSettingsStatus = null!;
    private FuturisticGroupBox groupScheduledExit = null!;
    private CheckBox chkScheduledExit = null!;
    private DateTimePicker dtpExitTime = null!;
    private CheckBox chkShutdownPc = null!;
    private Label lblScheduledExitStatus = null!;
    private System.Windows.Forms.Timer scheduleTimer = null!;
    private System.Windows.Forms.Timer hotkeyTimer = null!;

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
        groupActivation = new FuturisticGroupBox();
        txtActivationCode = new TextBox();
        btnActivate = new FuturisticButton();
        lnkGetActivationCode = new LinkLabel();
        lblActivationStatus = new Label();
        groupProcess = new FuturisticGroupBox();
        cboProcess = new ComboBox();
        btnRefreshProcesses = new FuturisticButton();
        btnReadCharacterName = new FuturisticButton();
        lblCharacterName = new Label();
        notifyIcon = new NotifyIcon(components);
        trayMenu = new ContextMenuStrip(components);
        trayShowMenuItem = new ToolStripMenuItem();
        trayExitMenuItem = new ToolStripMenuItem();
        trayStartStopMenuItem = new ToolStripMenuItem();
        groupRun = new FuturisticGroupBox();
        btnStartStop = new FuturisticButton();
        lblRunStatus = new Label();
        groupCalibration = new FuturisticGroupBox();
        btnCalibrate = new FuturisticButton();
        lblCalibrationStatus = new Label();
        groupSkills = new FuturisticGroupBox();
        lblCombatMode = new Label();
        cboCombatMode = new FuturisticComboBox();
        lblAttackInput = new Label();
        cboAttackInput = new FuturisticComboBox();
        lblAttackKey = new Label();
        txtAttackKey = new TextBox();
        lblSkillRules = new Label();
        txtSkillRules = new TextBox();
        lblSkillMetadata = new Label();
        txtSkillCastDelays = new TextBox();
        txtSkillPriorities = new TextBox();
        lblSupportRules = new Label();
        txtSupportRules = new TextBox();
        lblSupportMetadata = new Label();
        txtSupportCastDelays = new TextBox();
        txtSupportPriorities = new TextBox();
        lblBuffRules = new Label();
        txtBuffRules = new TextBox();
        lblBuffMetadata = new Label();
        txtBuffCastDelays = new TextBox();
        txtBuffPriorities = new TextBox();
        lblEqualPriority = new Label();
        cboEqualPriority = new FuturisticComboBox();
        lblTargetAcquire = new Label();
        barTargetAcquire = new ProgressValueBar();
        lblAttackInterval = new Label();
        barAttackInterval = new ProgressValueBar();
        groupPotions = new FuturisticGroupBox();
        chkPotions = new CheckBox();
        lblHpPotion = new Label();
        barHpPotion = new ProgressValueBar();
        txtHpPotionKey = new TextBox();
        lblMpPotion = new Label();
        barMpPotion = new ProgressValueBar();
        txtMpPotionKey = new TextBox();
        lblSpPotion = new Label();
        barSpPotion = new ProgressValueBar();
        txtSpPotionKey = new TextBox();
        groupAwareness = new FuturisticGroupBox();
        chkTargetMonitor = new CheckBox();
        chkAliveDetector = new CheckBox();
        chkEmergency = new CheckBox();
        lblEmergencyHp = new Label();
        barEmergencyHp = new ProgressValueBar();
        lblEmergencyKey = new Label();
        txtEmergencyKey = new TextBox();
        lblEmergencyCooldown = new Label();
        numEmergencyCooldown = new FuturisticNumericUpDown();
        lblEmergencyPause = new Label();
        numEmergencyPause = new FuturisticNumericUpDown();
        groupRespawn = new FuturisticGroupBox();
        lblRespawn = new Label();
        cboRespawn = new FuturisticComboBox();
        chkReturnToSpot = new CheckBox();
        chkReturnAfterLeader = new CheckBox();
        lblMapKey = new Label();
        txtMapKey = new TextBox();
        lblReturnStops = new Label();
        numReturnStops = new FuturisticNumericUpDown();
        chkMount = new CheckBox();
        txtMountKey = new TextBox();
        lblMountDelay = new Label();
        numMountDelay = new FuturisticNumericUpDown();
        lblPartyInvite = new Label();
        cboPartyInvite = new FuturisticComboBox();
        groupSave = new FuturisticGroupBox();
        lblHotkey = new Label();
        cboHotkey = new FuturisticComboBox();
        btnSaveSettings = new FuturisticButton();
        lblSettingsStatus = new Label();
        groupScheduledExit = new FuturisticGroupBox();
        chkScheduledExit = new CheckBox();
        dtpExitTime = new DateTimePicker();
        chkShutdownPc = new CheckBox();
        lblScheduledExitStatus = new Label();
        scheduleTimer = new System.Windows.Forms.Timer(components);
        hotkeyTimer = new System.Windows.Forms.Timer(components);
        groupsPanel.SuspendLayout();
        groupProfiles.SuspendLayout();
        groupSkills.SuspendLayout();
        groupPotions.SuspendLayout();
        groupAwareness.SuspendLayout();
        groupRespawn.SuspendLayout();
        groupSave.SuspendLayout();
        groupActivation.SuspendLayout();
        groupProcess.SuspendLayout();
        groupScheduledExit.SuspendLayout();
        groupRun.SuspendLayout();
        groupCalibration.SuspendLayout();
        trayMenu.SuspendLayout();
        SuspendLayout();
        // 
        // groupsPanel
        // 
        groupsPanel.AutoScroll = true;
        groupsPanel.Controls.Add(groupProfiles);
        groupsPanel.Controls.Add(groupSkills);
        groupsPanel.Controls.Add(groupPotions);
        groupsPanel.Controls.Add(groupAwareness);
        groupsPanel.Controls.Add(groupRespawn);
        groupsPanel.Controls.Add(groupCalibration);
        groupsPanel.Controls.Add(groupSave);
        groupsPanel.Controls.Add(groupActivation);
        groupsPanel.Controls.Add(groupProcess);
        groupsPanel.Controls.Add(groupScheduledExit);
        groupsPanel.Controls.Add(groupRun);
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
        // groupSkills
        // 
        groupSkills.Controls.Add(lblCombatMode);
        groupSkills.Controls.Add(cboCombatMode);
        groupSkills.Controls.Add(lblAttackInput);
        groupSkills.Controls.Add(cboAttackInput);
        groupSkills.Controls.Add(lblAttackKey);
        groupSkills.Controls.Add(txtAttackKey);
        groupSkills.Controls.Add(lblSkillRules);
        groupSkills.Controls.Add(txtSkillRules);
        groupSkills.Controls.Add(lblSkillMetadata);
        groupSkills.Controls.Add(txtSkillCastDelays);
        groupSkills.Controls.Add(txtSkillPriorities);
        groupSkills.Controls.Add(lblSupportRules);
        groupSkills.Controls.Add(txtSupportRules);
        groupSkills.Controls.Add(lblSupportMetadata);
        groupSkills.Controls.Add(txtSupportCastDelays);
        groupSkills.Controls.Add(txtSupportPriorities);
        groupSkills.Controls.Add(lblBuffRules);
        groupSkills.Controls.Add(txtBuffRules);
        groupSkills.Controls.Add(lblBuffMetadata);
        groupSkills.Controls.Add(txtBuffCastDelays);
        groupSkills.Controls.Add(txtBuffPriorities);
        groupSkills.Controls.Add(lblEqualPriority);
        groupSkills.Controls.Add(cboEqualPriority);
        groupSkills.Controls.Add(lblTargetAcquire);
        groupSkills.Controls.Add(barTargetAcquire);
        groupSkills.Controls.Add(lblAttackInterval);
        groupSkills.Controls.Add(barAttackInterval);
        groupSkills.Name = "groupSkills";
        groupSkills.Size = new Size(360, 390);
        groupSkills.TabIndex = 1;
        groupSkills.TabStop = false;
        groupSkills.Text = "Skill rotation";
        // 
        // lblCombatMode
        // 
        lblCombatMode.AutoSize = true;
        lblCombatMode.Location = new Point(12, 28);
        lblCombatMode.Name = "lblCombatMode";
        lblCombatMode.Text = "Combat mode";
        // 
        // cboCombatMode
        // 
        cboCombatMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cboCombatMode.Location = new Point(136, 24);
        cboCombatMode.Name = "cboCombatMode";
        cboCombatMode.Size = new Size(212, 23);
        cboCombatMode.TabIndex = 0; 
        // 
        // lblAttackInput
        // 
        lblAttackInput.AutoSize = true;
        lblAttackInput.Location = new Point(12, 58);
        lblAttackInput.Name = "lblAttackInput";
        lblAttackInput.Text = "Attack input";
        // 
        // cboAttackInput
        // 
        cboAttackInput.DropDownStyle = ComboBoxStyle.DropDownList;
        cboAttackInput.Location = new Point(136, 54);
        cboAttackInput.Name = "cboAttackInput";
        cboAttackInput.Size = new Size(212, 23);
        cboAttackInput.TabIndex = 1; 
        // 
        // lblAttackKey
        // 
        lblAttackKey.AutoSize = true;
        lblAttackKey.Location = new Point(12, 88);
        lblAttackKey.Name = "lblAttackKey";
        lblAttackKey.Text = "Attack key";
        // 
        // txtAttackKey
        // 
        txtAttackKey.Location = new Point(136, 84);
        txtAttackKey.Name = "txtAttackKey";
        txtAttackKey.Size = new Size(212, 23);
        txtAttackKey.TabIndex = 2; 
        // 
        // lblSkillRules
        // 
        lblSkillRules.AutoSize = true;
        lblSkillRules.Location = new Point(12, 118);
        lblSkillRules.Name = "lblSkillRules";
        lblSkillRules.Text = "Skills (key:ms)";
        // 
        // txtSkillRules
        // 
        txtSkillRules.Location = new Point(136, 114);
        txtSkillRules.Name = "txtSkillRules";
        txtSkillRules.Size = new Size(212, 23);
        txtSkillRules.TabIndex = 3; 
        // 
        // lblSkillMetadata
        // 
        lblSkillMetadata.AutoSize = true;
        lblSkillMetadata.Location = new Point(12, 148);
        lblSkillMetadata.Name = "lblSkillMetadata";
        lblSkillMetadata.Text = "  delays ms / priority";
        // 
        // txtSkillCastDelays
        // 
        txtSkillCastDelays.Location = new Point(136, 144);
        txtSkillCastDelays.Name = "txtSkillCastDelays";
        txtSkillCastDelays.Size = new Size(140, 23);
        txtSkillCastDelays.TabIndex = 4; 
        // 
        // txtSkillPriorities
        // 
        txtSkillPriorities.Location = new Point(282, 144);
        txtSkillPriorities.Name = "txtSkillPriorities";
        txtSkillPriorities.Size = new Size(66, 23);
        txtSkillPriorities.TabIndex = 5; 
        // 
        // lblSupportRules
        // 
        lblSupportRules.AutoSize = true;
        lblSupportRules.Location = new Point(12, 178);
        lblSupportRules.Name = "lblSupportRules";
        lblSupportRules.Text = "Support (key:ms:hp)";
        // 
        // txtSupportRules
        // 
        txtSupportRules.Location = new Point(136, 174);
        txtSupportRules.Name = "txtSupportRules";
        txtSupportRules.Size = new Size(212, 23);
        txtSupportRules.TabIndex = 6; 
        // 
        // lblSupportMetadata
        // 
        lblSupportMetadata.AutoSize = true;
        lblSupportMetadata.Location = new Point(12, 208);
        lblSupportMetadata.Name = "lblSupportMetadata";
        lblSupportMetadata.Text = "  delays ms / priority";
        // 
        // txtSupportCastDelays
        // 
        txtSupportCastDelays.Location = new Point(136, 204);
        txtSupportCastDelays.Name = "txtSupportCastDelays";
        txtSupportCastDelays.Size = new Size(140, 23);
        txtSupportCastDelays.TabIndex = 7; 
        // 
        // txtSupportPriorities
        // 
        txtSupportPriorities.Location = new Point(282, 204);
        txtSupportPriorities.Name = "txtSupportPriorities";
        txtSupportPriorities.Size = new Size(66, 23);
        txtSupportPriorities.TabIndex = 8; 
        // 
        // lblBuffRules
        // 
        lblBuffRules.AutoSize = true;
        lblBuffRules.Location = new Point(12, 238);
        lblBuffRules.Name = "lblBuffRules";
        lblBuffRules.Text = "Buffs (key:ms)";
        // 
        // txtBuffRules
        // 
        txtBuffRules.Location = new Point(136, 234);
        txtBuffRules.Name = "txtBuffRules";
        txtBuffRules.Size = new Size(212, 23);
        txtBuffRules.TabIndex = 9; 
        // 
        // lblBuffMetadata
        // 
        lblBuffMetadata.AutoSize = true;
        lblBuffMetadata.Location = new Point(12, 268);
        lblBuffMetadata.Name = "lblBuffMetadata";
        lblBuffMetadata.Text = "  delays ms / priority";
        // 
        // txtBuffCastDelays
        // 
        txtBuffCastDelays.Location = new Point(136, 264);
        txtBuffCastDelays.Name = "txtBuffCastDelays";
        txtBuffCastDelays.Size = new Size(140, 23);
        txtBuffCastDelays.TabIndex = 10; 
        // 
        // txtBuffPriorities
        // 
        txtBuffPriorities.Location = new Point(282, 264);
        txtBuffPriorities.Name = "txtBuffPriorities";
        txtBuffPriorities.Size = new Size(66, 23);
        txtBuffPriorities.TabIndex = 11; 
        // 
        // lblEqualPriority
        // 
        lblEqualPriority.AutoSize = true;
        lblEqualPriority.Location = new Point(12, 298);
        lblEqualPriority.Name = "lblEqualPriority";
        lblEqualPriority.Text = "Equal priority";
        // 
        // cboEqualPriority
        // 
        cboEqualPriority.DropDownStyle = ComboBoxStyle.DropDownList;
        cboEqualPriority.Location = new Point(136, 294);
        cboEqualPriority.Name = "cboEqualPriority";
        cboEqualPriority.Size = new Size(212, 23);
        cboEqualPriority.TabIndex = 12; 
        // 
        // lblTargetAcquire
        // 
        lblTargetAcquire.AutoSize = true;
        lblTargetAcquire.Location = new Point(12, 328);
        lblTargetAcquire.Name = "lblTargetAcquire";
        lblTargetAcquire.Text = "Target acquire delay";
        // 
        // barTargetAcquire
        // 
        barTargetAcquire.Maximum = 80;
        barTargetAcquire.Minimum = 50;
        barTargetAcquire.Step = 5;
        barTargetAcquire.UnitText = "ms";
        barTargetAcquire.Location = new Point(136, 322);
        barTargetAcquire.Name = "barTargetAcquire";
        barTargetAcquire.Size = new Size(212, 26);
        barTargetAcquire.TabIndex = 13; 
        // 
        // lblAttackInterval
        // 
        lblAttackInterval.AutoSize = true;
        lblAttackInterval.Location = new Point(12, 358);
        lblAttackInterval.Name = "lblAttackInterval";
        lblAttackInterval.Text = "Attack interval";
        // 
        // barAttackInterval
        // 
        barAttackInterval.Maximum = 2000;
        barAttackInterval.Minimum = 200;
        barAttackInterval.Step = 100;
        barAttackInterval.PageStep = 500;
        barAttackInterval.UnitText = "ms";
        barAttackInterval.Location = new Point(136, 352);
        barAttackInterval.Name = "barAttackInterval";
        barAttackInterval.Size = new Size(212, 26);
        barAttackInterval.TabIndex = 14; 
        // 
        // groupPotions
        // 
        groupPotions.Controls.Add(chkPotions);
        groupPotions.Controls.Add(lblHpPotion);
        groupPotions.Controls.Add(barHpPotion);
        groupPotions.Controls.Add(txtHpPotionKey);
        groupPotions.Controls.Add(lblMpPotion);
        groupPotions.Controls.Add(barMpPotion);
        groupPotions.Controls.Add(txtMpPotionKey);
        groupPotions.Controls.Add(lblSpPotion);
        groupPotions.Controls.Add(barSpPotion);
        groupPotions.Controls.Add(txtSpPotionKey);
        groupPotions.Name = "groupPotions";
        groupPotions.Size = new Size(360, 150);
        groupPotions.TabIndex = 2;
        groupPotions.TabStop = false;
        groupPotions.Text = "Potions";
        // 
        // chkPotions
        // 
        chkPotions.AutoSize = true;
        chkPotions.Location = new Point(12, 28);
        chkPotions.Name = "chkPotions";
        chkPotions.TabIndex = 15; 
        chkPotions.Text = "Use potions";
        // 
        // lblHpPotion
        // 
        lblHpPotion.AutoSize = true;
        lblHpPotion.Location = new Point(12, 58);
        lblHpPotion.Name = "lblHpPotion";
        lblHpPotion.Text = "HP below / key";
        // 
        // barHpPotion
        // 
        barHpPotion.Maximum = 100;
        barHpPotion.Minimum = 0;
        barHpPotion.UnitText = "%";
        barHpPotion.Location = new Point(136, 52);
        barHpPotion.Name = "barHpPotion";
        barHpPotion.Size = new Size(146, 26);
        barHpPotion.TabIndex = 16; 
        // 
        // txtHpPotionKey
        // 
        txtHpPotionKey.Location = new Point(288, 54);
        txtHpPotionKey.Name = "txtHpPotionKey";
        txtHpPotionKey.Size = new Size(60, 23);
        txtHpPotionKey.TabIndex = 17; 
        // 
        // lblMpPotion
        // 
        lblMpPotion.AutoSize = true;
        lblMpPotion.Location = new Point(12, 88);
        lblMpPotion.Name = "lblMpPotion";
        lblMpPotion.Text = "MP below / key";
        // 
        // barMpPotion
        // 
        barMpPotion.Maximum = 100;
        barMpPotion.Minimum = 0;
        barMpPotion.UnitText = "%";
        barMpPotion.Location = new Point(136, 82);
        barMpPotion.Name = "barMpPotion";
        barMpPotion.Size = new Size(146, 26);
        barMpPotion.TabIndex = 18; 
        // 
        // txtMpPotionKey
        // 
        txtMpPotionKey.Location = new Point(288, 84);
        txtMpPotionKey.Name = "txtMpPotionKey";
        txtMpPotionKey.Size = new Size(60, 23);
        txtMpPotionKey.TabIndex = 19; 
        // 
        // lblSpPotion
        // 
        lblSpPotion.AutoSize = true;
        lblSpPotion.Location = new Point(12, 118);
        lblSpPotion.Name = "lblSpPotion";
        lblSpPotion.Text = "SP below / key";
        // 
        // barSpPotion
        // 
        barSpPotion.Maximum = 100;
        barSpPotion.Minimum = 0;
        barSpPotion.UnitText = "%";
        barSpPotion.Location = new Point(136, 112);
        barSpPotion.Name = "barSpPotion";
        barSpPotion.Size = new Size(146, 26);
        barSpPotion.TabIndex = 20; 
        // 
        // txtSpPotionKey
        // 
        txtSpPotionKey.Location = new Point(288, 114);
        txtSpPotionKey.Name = "txtSpPotionKey";
        txtSpPotionKey.Size = new Size(60, 23);
        txtSpPotionKey.TabIndex = 21; 
        // 
        // groupAwareness
        // 
        groupAwareness.Controls.Add(chkTargetMonitor);
        groupAwareness.Controls.Add(chkAliveDetector);
        groupAwareness.Controls.Add(chkEmergency);
        groupAwareness.Controls.Add(lblEmergencyHp);
        groupAwareness.Controls.Add(barEmergencyHp);
        groupAwareness.Controls.Add(lblEmergencyKey);
        groupAwareness.Controls.Add(txtEmergencyKey);
        groupAwareness.Controls.Add(lblEmergencyCooldown);
        groupAwareness.Controls.Add(numEmergencyCooldown);
        groupAwareness.Controls.Add(lblEmergencyPause);
        groupAwareness.Controls.Add(numEmergencyPause);
        groupAwareness.Name = "groupAwareness";
        groupAwareness.Size = new Size(360, 210);
        groupAwareness.TabIndex = 3;
        groupAwareness.TabStop = false;
        groupAwareness.Text = "Combat awareness";
        // 
        // chkTargetMonitor
        // 
        chkTargetMonitor.AutoSize = true;
        chkTargetMonitor.Location = new Point(12, 28);
        chkTargetMonitor.Name = "chkTargetMonitor";
        chkTargetMonitor.TabIndex = 22; 
        chkTargetMonitor.Text = "Target monitor";
        // 
        // chkAliveDetector
        // 
        chkAliveDetector.AutoSize = true;
        chkAliveDetector.Location = new Point(136, 28);
        chkAliveDetector.Name = "chkAliveDetector";
        chkAliveDetector.TabIndex = 23; 
        chkAliveDetector.Text = "Alive detector";
        // 
        // chkEmergency
        // 
        chkEmergency.AutoSize = true;
        chkEmergency.Location = new Point(12, 58);
        chkEmergency.Name = "chkEmergency";
        chkEmergency.TabIndex = 24; 
        chkEmergency.Text = "Emergency escape";
        // 
        // lblEmergencyHp
        // 
        lblEmergencyHp.AutoSize = true;
        lblEmergencyHp.Location = new Point(12, 88);
        lblEmergencyHp.Name = "lblEmergencyHp";
        lblEmergencyHp.Text = "Escape at HP";
        // 
        // barEmergencyHp
        // 
        barEmergencyHp.Maximum = 100;
        barEmergencyHp.Minimum = 1;
        barEmergencyHp.UnitText = "%";
        barEmergencyHp.Location = new Point(136, 82);
        barEmergencyHp.Name = "barEmergencyHp";
        barEmergencyHp.Size = new Size(212, 26);
        barEmergencyHp.TabIndex = 25; 
        // 
        // lblEmergencyKey
        // 
        lblEmergencyKey.AutoSize = true;
        lblEmergencyKey.Location = new Point(12, 118);
        lblEmergencyKey.Name = "lblEmergencyKey";
        lblEmergencyKey.Text = "Escape key";
        // 
        // txtEmergencyKey
        // 
        txtEmergencyKey.Location = new Point(136, 114);
        txtEmergencyKey.Name = "txtEmergencyKey";
        txtEmergencyKey.Size = new Size(212, 23);
        txtEmergencyKey.TabIndex = 26; 
        // 
        // lblEmergencyCooldown
        // 
        lblEmergencyCooldown.AutoSize = true;
        lblEmergencyCooldown.Location = new Point(12, 148);
        lblEmergencyCooldown.Name = "lblEmergencyCooldown";
        lblEmergencyCooldown.Text = "Cooldown (ms)";
        // 
        // numEmergencyCooldown
        // 
        numEmergencyCooldown.Increment = 250;
        numEmergencyCooldown.Maximum = 3600000;
        numEmergencyCooldown.Minimum = 250;
        numEmergencyCooldown.Location = new Point(136, 144);
        numEmergencyCooldown.Name = "numEmergencyCooldown";
        numEmergencyCooldown.Size = new Size(212, 23);
        numEmergencyCooldown.TabIndex = 27; 
        // 
        // lblEmergencyPause
        // 
        lblEmergencyPause.AutoSize = true;
        lblEmergencyPause.Location = new Point(12, 178);
        lblEmergencyPause.Name = "lblEmergencyPause";
        lblEmergencyPause.Text = "Pause (ms)";
        // 
        // numEmergencyPause
        // 
        numEmergencyPause.Increment = 100;
        numEmergencyPause.Maximum = 600000;
        numEmergencyPause.Minimum = 0;
        numEmergencyPause.Location = new Point(136, 174);
        numEmergencyPause.Name = "numEmergencyPause";
        numEmergencyPause.Size = new Size(212, 23);
        numEmergencyPause.TabIndex = 28; 
        // 
        // groupRespawn
        // 
        groupRespawn.Controls.Add(lblRespawn);
        groupRespawn.Controls.Add(cboRespawn);
        groupRespawn.Controls.Add(chkReturnToSpot);
        groupRespawn.Controls.Add(chkReturnAfterLeader);
        groupRespawn.Controls.Add(lblMapKey);
        groupRespawn.Controls.Add(txtMapKey);
        groupRespawn.Controls.Add(lblReturnStops);
        groupRespawn.Controls.Add(numReturnStops);
        groupRespawn.Controls.Add(chkMount);
        groupRespawn.Controls.Add(txtMountKey);
        groupRespawn.Controls.Add(lblMountDelay);
        groupRespawn.Controls.Add(numMountDelay);
        groupRespawn.Controls.Add(lblPartyInvite);
        groupRespawn.Controls.Add(cboPartyInvite);
        groupRespawn.Name = "groupRespawn";
        groupRespawn.Size = new Size(360, 240);
        groupRespawn.TabIndex = 4;
        groupRespawn.TabStop = false;
        groupRespawn.Text = "Respawn and party invite";
        // 
        // lblRespawn
        // 
        lblRespawn.AutoSize = true;
        lblRespawn.Location = new Point(12, 28);
        lblRespawn.Name = "lblRespawn";
        lblRespawn.Text = "Auto respawn";
        // 
        // cboRespawn
        // 
        cboRespawn.DropDownStyle = ComboBoxStyle.DropDownList;
        cboRespawn.Location = new Point(136, 24);
        cboRespawn.Name = "cboRespawn";
        cboRespawn.Size = new Size(212, 23);
        cboRespawn.TabIndex = 29; 
        // 
        // chkReturnToSpot
        // 
        chkReturnToSpot.AutoSize = true;
        chkReturnToSpot.Location = new Point(12, 58);
        chkReturnToSpot.Name = "chkReturnToSpot";
        chkReturnToSpot.TabIndex = 30; 
        chkReturnToSpot.Text = "Return to spot";
        // 
        // chkReturnAfterLeader
        // 
        chkReturnAfterLeader.AutoSize = true;
        chkReturnAfterLeader.Location = new Point(136, 58);
        chkReturnAfterLeader.Name = "chkReturnAfterLeader";
        chkReturnAfterLeader.TabIndex = 31; 
        chkReturnAfterLeader.Text = "Also after Leader";
        // 
        // lblMapKey
        // 
        lblMapKey.AutoSize = true;
        lblMapKey.Location = new Point(12, 88);
        lblMapKey.Name = "lblMapKey";
        lblMapKey.Text = "Map key";
        // 
        // txtMapKey
        // 
        txtMapKey.Location = new Point(136, 84);
        txtMapKey.Name = "txtMapKey";
        txtMapKey.Size = new Size(212, 23);
        txtMapKey.TabIndex = 32; 
        // 
        // lblReturnStops
        // 
        lblReturnStops.AutoSize = true;
        lblReturnStops.Location = new Point(12, 118);
        lblReturnStops.Name = "lblReturnStops";
        lblReturnStops.Text = "Route stops";
        // 
        // numReturnStops
        // 
        numReturnStops.Maximum = 10;
        numReturnStops.Minimum = 0;
        numReturnStops.Location = new Point(136, 114);
        numReturnStops.Name = "numReturnStops";
        numReturnStops.Size = new Size(212, 23);
        numReturnStops.TabIndex = 33; 
        // 
        // chkMount
        // 
        chkMount.AutoSize = true;
        chkMount.Location = new Point(12, 148);
        chkMount.Name = "chkMount";
        chkMount.TabIndex = 34; 
        chkMount.Text = "Mount, key";
        // 
        // txtMountKey
        // 
        txtMountKey.Location = new Point(136, 144);
        txtMountKey.Name = "txtMountKey";
        txtMountKey.Size = new Size(212, 23);
        txtMountKey.TabIndex = 35; 
        // 
        // lblMountDelay
        // 
        lblMountDelay.AutoSize = true;
        lblMountDelay.Location = new Point(12, 178);
        lblMountDelay.Name = "lblMountDelay";
        lblMountDelay.Text = "Mount delay (ms)";
        // 
        // numMountDelay
        // 
        numMountDelay.Increment = 100;
        numMountDelay.Maximum = 60000;
        numMountDelay.Minimum = 0;
        numMountDelay.Location = new Point(136, 174);
        numMountDelay.Name = "numMountDelay";
        numMountDelay.Size = new Size(212, 23);
        numMountDelay.TabIndex = 36; 
        // 
        // lblPartyInvite
        // 
        lblPartyInvite.AutoSize = true;
        lblPartyInvite.Location = new Point(12, 208);
        lblPartyInvite.Name = "lblPartyInvite";
        lblPartyInvite.Text = "Party invite";
        // 
        // cboPartyInvite
        // 
        cboPartyInvite.DropDownStyle = ComboBoxStyle.DropDownList;
        cboPartyInvite.Location = new Point(136, 204);
        cboPartyInvite.Name = "cboPartyInvite";
        cboPartyInvite.Size = new Size(212, 23);
        cboPartyInvite.TabIndex = 37; 
        // 
        // groupSave
        // 
        groupSave.Controls.Add(lblHotkey);
        groupSave.Controls.Add(cboHotkey);
        groupSave.Controls.Add(btnSaveSettings);
        groupSave.Controls.Add(lblSettingsStatus);
        groupSave.Name = "groupSave";
        groupSave.Size = new Size(360, 144);
        groupSave.TabIndex = 5;
        groupSave.TabStop = false;
        groupSave.Text = "Hotkey and save";
        // 
        // lblHotkey
        // 
        lblHotkey.AutoSize = true;
        lblHotkey.Location = new Point(12, 28);
        lblHotkey.Name = "lblHotkey";
        lblHotkey.Text = "Start/stop hotkey";
        // 
        // cboHotkey
        // 
        cboHotkey.DropDownStyle = ComboBoxStyle.DropDownList;
        cboHotkey.Location = new Point(136, 24);
        cboHotkey.Name = "cboHotkey";
        cboHotkey.Size = new Size(212, 23);
        cboHotkey.TabIndex = 38; 
        // 
        // btnSaveSettings
        // 
        btnSaveSettings.Location = new Point(136, 52);
        btnSaveSettings.Name = "btnSaveSettings";
        btnSaveSettings.Size = new Size(212, 28);
        btnSaveSettings.TabIndex = 39; 
        btnSaveSettings.Text = "Save settings";
        // 
        // lblSettingsStatus
        // 
        lblSettingsStatus.Location = new Point(12, 84);
        lblSettingsStatus.Name = "lblSettingsStatus";
        lblSettingsStatus.Size = new Size(336, 50);
        // groupActivation
        // 
        groupActivation.Controls.Add(txtActivationCode);
        groupActivation.Controls.Add(btnActivate);
        groupActivation.Controls.Add(lnkGetActivationCode);
        groupActivation.Controls.Add(lblActivationStatus);
        groupActivation.Name = "groupActivation";
        groupActivation.Size = new Size(360, 176);
        groupActivation.TabIndex = 1;
        groupActivation.TabStop = false;
        groupActivation.Text = "Activation";
        // 
        // txtActivationCode
        // 
        txtActivationCode.Location = new Point(12, 24);
        txtActivationCode.Name = "txtActivationCode";
        txtActivationCode.Size = new Size(200, 23);
        txtActivationCode.TabIndex = 0;
        // 
        // btnActivate
        // 
        btnActivate.Location = new Point(222, 22);
        btnActivate.Name = "btnActivate";
        btnActivate.Size = new Size(126, 28);
        btnActivate.TabIndex = 1;
        btnActivate.Text = "Activate";
        // 
        // lnkGetActivationCode
        // 
        lnkGetActivationCode.ActiveLinkColor = FuturisticPalette.Text;
        lnkGetActivationCode.AutoSize = true;
        lnkGetActivationCode.LinkColor = FuturisticPalette.Accent;
        lnkGetActivationCode.Location = new Point(12, 56);
        lnkGetActivationCode.Name = "lnkGetActivationCode";
        lnkGetActivationCode.TabIndex = 2;
        lnkGetActivationCode.TabStop = true;
        lnkGetActivationCode.Text = "Get a code";
        // 
        // lblActivationStatus
        // 
        lblActivationStatus.Location = new Point(12, 80);
        lblActivationStatus.Name = "lblActivationStatus";
        lblActivationStatus.Size = new Size(336, 88);
        lblActivationStatus.TabIndex = 3;
        // groupProcess
        // 
        groupProcess.Controls.Add(cboProcess);
        groupProcess.Controls.Add(btnRefreshProcesses);
        groupProcess.Controls.Add(btnReadCharacterName);
        groupProcess.Controls.Add(lblCharacterName);
        groupProcess.Name = "groupProcess";
        groupProcess.Size = new Size(360, 124);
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
        // groupScheduledExit
        // 
        groupScheduledExit.Controls.Add(chkScheduledExit);
        groupScheduledExit.Controls.Add(dtpExitTime);
        groupScheduledExit.Controls.Add(chkShutdownPc);
        groupScheduledExit.Controls.Add(lblScheduledExitStatus);
        groupScheduledExit.Name = "groupScheduledExit";
        groupScheduledExit.Size = new Size(360, 116);
        groupScheduledExit.TabIndex = 1;
        groupScheduledExit.TabStop = false;
        groupScheduledExit.Text = "Scheduled exit";
        // 
        // chkScheduledExit
        // 
        chkScheduledExit.AutoSize = true;
        chkScheduledExit.Location = new Point(12, 26);
        chkScheduledExit.Name = "chkScheduledExit";
        chkScheduledExit.TabIndex = 0;
        chkScheduledExit.Text = "Close the game at";
        // 
        // dtpExitTime
        // 
        dtpExitTime.CustomFormat = "yyyy-MM-dd HH:mm";
        dtpExitTime.Format = DateTimePickerFormat.Custom;
        dtpExitTime.Location = new Point(160, 24);
        dtpExitTime.Name = "dtpExitTime";
        dtpExitTime.Size = new Size(188, 23);
        dtpExitTime.TabIndex = 1;
        // 
        // chkShutdownPc
        // 
        chkShutdownPc.AutoSize = true;
        chkShutdownPc.Location = new Point(12, 56);
        chkShutdownPc.Name = "chkShutdownPc";
        chkShutdownPc.TabIndex = 2;
        chkShutdownPc.Text = "Then shut down the computer";
        // 
        // lblScheduledExitStatus
        // 
        lblScheduledExitStatus.Location = new Point(12, 84);
        lblScheduledExitStatus.Name = "lblScheduledExitStatus";
        lblScheduledExitStatus.Size = new Size(336, 24);
        // 
        // scheduleTimer
        // 
        scheduleTimer.Interval = 1000;
        // 
        // hotkeyTimer
        // 
        hotkeyTimer.Interval = 50;
        // groupRun
        // 
        groupRun.Controls.Add(btnStartStop);
        groupRun.Controls.Add(lblRunStatus);
        groupRun.Name = "groupRun";
        groupRun.Size = new Size(360, 120);
        groupRun.TabIndex = 2;
        groupRun.TabStop = false;
        groupRun.Text = "Run";
        // 
        // btnStartStop
        // 
        btnStartStop.BackColor = FuturisticPalette.AccentDark;
        btnStartStop.FlatAppearance.BorderColor = FuturisticPalette.Accent;
        btnStartStop.Location = new Point(12, 24);
        btnStartStop.Name = "btnStartStop";
        btnStartStop.Size = new Size(336, 32);
        btnStartStop.TabIndex = 0;
        btnStartStop.Text = "Start";
        // 
        // lblRunStatus
        // 
        lblRunStatus.Location = new Point(12, 62);
        lblRunStatus.Name = "lblRunStatus";
        lblRunStatus.Size = new Size(336, 50);
        lblRunStatus.TabIndex = 1;
        // 
        // groupCalibration
        // 
        groupCalibration.Controls.Add(btnCalibrate);
        groupCalibration.Controls.Add(lblCalibrationStatus);
        groupCalibration.Name = "groupCalibration";
        groupCalibration.Size = new Size(360, 104);
        groupCalibration.TabIndex = 3;
        groupCalibration.TabStop = false;
        groupCalibration.Text = "Calibration";
        // 
        // btnCalibrate
        // 
        btnCalibrate.Location = new Point(12, 24);
        btnCalibrate.Name = "btnCalibrate";
        btnCalibrate.Size = new Size(336, 32);
        btnCalibrate.TabIndex = 0;
        btnCalibrate.Text = "Calibrate";
        // 
        // lblCalibrationStatus
        // 
        lblCalibrationStatus.Location = new Point(12, 62);
        lblCalibrationStatus.Name = "lblCalibrationStatus";
        lblCalibrationStatus.Size = new Size(336, 36);
        lblCalibrationStatus.TabIndex = 1;
        // btnReadCharacterName
        // 
        btnReadCharacterName.Location = new Point(12, 56);
        btnReadCharacterName.Name = "btnReadCharacterName";
        btnReadCharacterName.Size = new Size(92, 28);
        btnReadCharacterName.TabIndex = 2;
        btnReadCharacterName.Text = "Read name";
        // 
        // lblCharacterName
        // 
        lblCharacterName.Location = new Point(112, 56);
        lblCharacterName.Name = "lblCharacterName";
        lblCharacterName.Size = new Size(236, 60);
        lblCharacterName.TabIndex = 3;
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
        trayMenu.Items.AddRange(new ToolStripItem[] { trayStartStopMenuItem, trayShowMenuItem, trayExitMenuItem });
        trayMenu.Name = "trayMenu";
        // 
        // trayShowMenuItem
        // 
        trayShowMenuItem.Name = "trayShowMenuItem";
        trayShowMenuItem.Text = "Show";
        // 
        // trayStartStopMenuItem
        // 
        trayStartStopMenuItem.Name = "trayStartStopMenuItem";
        trayStartStopMenuItem.Text = "Start";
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
        ClientSize = new Size(1120, 760);
        Controls.Add(groupsPanel);
        Font = new Font("Segoe UI", 9F);
        ForeColor = FuturisticPalette.Text;
        Icon = (Icon)resources.GetObject("$this.Icon");
        Name = "Form1";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Game Auto";
        groupProfiles.ResumeLayout(false);
        groupProfiles.PerformLayout();
        groupSkills.ResumeLayout(false);
        groupSkills.PerformLayout();
        groupPotions.ResumeLayout(false);
        groupPotions.PerformLayout();
        groupAwareness.ResumeLayout(false);
        groupAwareness.PerformLayout();
        groupRespawn.ResumeLayout(false);
        groupRespawn.PerformLayout();
        groupSave.ResumeLayout(false);
        groupSave.PerformLayout();
        groupActivation.ResumeLayout(false);
        groupActivation.PerformLayout();
        groupProcess.ResumeLayout(false);
        groupScheduledExit.ResumeLayout(false);
        groupScheduledExit.PerformLayout();
        groupRun.ResumeLayout(false);
        groupCalibration.ResumeLayout(false);
        groupsPanel.ResumeLayout(false);
        trayMenu.ResumeLayout(false);
        ResumeLayout(false);
    }

    #endregion
}
