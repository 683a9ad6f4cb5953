/*
 * Stand-in for the online game that Game Auto drives. The real game cannot run here, so this small
 * window draws what Game Auto's readers look for and reacts to the keys and clicks Game Auto sends:
 * - an 800x600 client area with the HP/SP/MP gauges and the target gauge where the default
 *   settings read them, "current/max" text in the OCR text boxes and a name in the top-left corner;
 * - combat (attack key Tab, skill keys 1-9), potions (F1/F2/F3), HP drain while fighting, death
 *   with a gold respawn window, a map with a green player marker (M), a party invite (F12 or
 *   --invite-after SECONDS) and, after Accept, a gold party marker with a member-1 gauge;
 * - with --server HOST:PORT, one TCP connection held open to the service stand-in, so the server
 *   link check sees an established connection owned by this process.
 * Keys: Tab attack (a click on the Attack button acts the same), 1-9 skills, F1/F2/F3 potions,
 * M map, R mount, Esc closes the map and clears the target, F12 invite; W and F9 (emergency) are
 * only logged. Every key, click and state change is printed to standard output, one flushed line.
 */
using System.Drawing;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace StandInGame;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        string? server = null;
        var inviteAfter = 0;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--server") server = args[i + 1];
            else if (args[i] == "--invite-after") inviteAfter = int.Parse(args[i + 1]);
        }

        if (server is not null) StartServerLink(server);
        Application.EnableVisualStyles();
        Application.Run(new GameForm(inviteAfter));
    }

    internal static void Log(string text) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {text}");

    // The service stand-in keeps an idle connection open, so one read that blocks until the peer
    // closes is enough; after a drop or a refused connect the link is tried again.
    private static void StartServerLink(string address)
    {
        var separator = address.LastIndexOf(':');
        var host = address.Substring(0, separator);
        var port = int.Parse(address.Substring(separator + 1));
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var client = new TcpClient();
                    client.Connect(host, port);
                    Log($"server link connected to {address}");
                    while (client.GetStream().Read(new byte[256], 0, 256) > 0) { }
                    Log("server link closed by peer");
                }
                catch (Exception exception)
                {
                    Log($"server link down: {exception.Message}");
                }

                Thread.Sleep(3000);
            }
        }) { IsBackground = true }.Start();
    }
}

internal sealed class GameForm : Form
{
    private const int HpMax = 1000, MpMax = 500, SpMax = 300;
    private static readonly Rectangle HpBar = new(48, 23, 250, 18), SpBar = new(48, 44, 250, 18), MpBar = new(48, 65, 250, 17);
    private static readonly Rectangle TargetBar = new(320, 28, 180, 14);
    private static readonly Rectangle PartyPanel = new(8, 112, 112, 48), PartyMarker = new(14, 118, 50, 14), Member1Bar = new(12, 146, 100, 8);
    private static readonly Rectangle AttackButton = new(700, 530, 80, 50);
    private static readonly Rectangle Map = new(120, 100, 560, 480);
    private static readonly Rectangle RespawnWindow = new(160, 100, 480, 420), TitleBand = new(200, 120, 400, 6);
    // Staggered rows: the detector keeps one run per row, so side-by-side buttons would read as one.
    private static readonly Rectangle RespawnButton = new(302, 420, 90, 36), LeaderButton = new(408, 466, 90, 36);
    private static readonly Rectangle InvitePanel = new(259, 150, 282, 210), InviteBar = new(279, 189, 242, 3);
    private static readonly Rectangle InviteAccept = new(279, 300, 114, 37), InviteDecline = new(407, 300, 114, 37);
    private static readonly Point Town = new(180, 520);

    private static readonly Color Background = Color.FromArgb(24, 24, 30), GaugeBack = Color.FromArgb(40, 40, 40);
    private static readonly Color Gold = Color.FromArgb(200, 150, 60), WarmDark = Color.FromArgb(40, 30, 20);
    private static readonly Color Panel = Color.FromArgb(30, 32, 40), Navy = Color.FromArgb(20, 40, 70);
    private static readonly Font TextFont = new("DejaVu Sans", 17f, FontStyle.Bold, GraphicsUnit.Pixel);
    private static readonly Font NameFont = new("DejaVu Sans", 16f, FontStyle.Bold, GraphicsUnit.Pixel);
    private static readonly Font LabelFont = new("DejaVu Sans", 11f, FontStyle.Bold, GraphicsUnit.Pixel);

    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 250 };
    private readonly System.Windows.Forms.Timer _inviteTimer = new();
    private int _hp = HpMax, _mp = MpMax, _sp = SpMax, _targetHp;
    private bool _target, _dead, _mapOpen, _invite, _inParty, _mounted;
    private Point _marker = new(400, 340);

    public GameForm(int inviteAfterSeconds)
    {
        Text = "StandInGame";
        ClientSize = new Size(800, 600);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(60, 40);
        BackColor = Background;
        DoubleBuffered = true;
        KeyPreview = true;
        KeyDown += OnGameKeyDown;
        KeyUp += (_, e) => Program.Log($"key up {e.KeyCode}");
        MouseDown += OnGameMouseDown;
        MouseUp += (_, e) => Program.Log($"mouse up {e.Button} {e.X},{e.Y}");
        _tick.Tick += (_, _) => Drain();
        _tick.Start();
        if (inviteAfterSeconds > 0)
        {
            _inviteTimer.Interval = inviteAfterSeconds * 1000;
            _inviteTimer.Tick += (_, _) => { _inviteTimer.Stop(); ShowInvite(); };
            _inviteTimer.Start();
        }

        Program.Log($"started: client 800x600, hp {_hp}/{HpMax} mp {_mp}/{MpMax} sp {_sp}/{SpMax}");
    }

    private void OnGameKeyDown(object? sender, KeyEventArgs e)
    {
        Program.Log($"key down {e.KeyCode}");
        var key = e.KeyCode;
        if (key == Keys.Escape)
        {
            if (_mapOpen) Change("map closed (Esc)", () => _mapOpen = false);
            if (_target) Change("target cleared (Esc)", () => _target = false);
        }
        else if (key == Keys.F12) ShowInvite();
        else if (_dead) return;
        else if (key == Keys.Tab) Attack();
        else if (key is >= Keys.D1 and <= Keys.D9) Hit(25, $"skill {key}", () => _mp = Math.Max(0, _mp - MpMax / 20));
        else if (key == Keys.F1) Change("potion HP", () => _hp = Math.Min(HpMax, _hp + HpMax * 3 / 10));
        else if (key == Keys.F2) Change("potion MP", () => _mp = Math.Min(MpMax, _mp + MpMax * 3 / 10));
        else if (key == Keys.F3) Change("potion SP", () => _sp = Math.Min(SpMax, _sp + SpMax * 3 / 10));
        else if (key == Keys.M) Change(_mapOpen ? "map closed" : "map opened", () => _mapOpen = !_mapOpen);
        else if (key == Keys.R) Change(_mounted ? "dismounted" : "mounted", () => _mounted = !_mounted);
        else if (key == Keys.F9) Program.Log("emergency key received (no effect)");
    }

    private void OnGameMouseDown(object? sender, MouseEventArgs e)
    {
        Program.Log($"mouse down {e.Button} {e.X},{e.Y}");
        var p = e.Location;
        if (e.Button != MouseButtons.Left) return;
        if (_invite && InviteAccept.Contains(p)) Change("invite accepted: in party", () => { _invite = false; _inParty = true; });
        else if (_invite && InviteDecline.Contains(p)) Change("invite declined", () => _invite = false);
        else if (_dead && (RespawnButton.Contains(p) || LeaderButton.Contains(p)))
        {
            var button = RespawnButton.Contains(p) ? "Respawn" : "Leader";
            Change($"respawned ({button}): hp full, marker at town {Town.X},{Town.Y}", () => { _dead = false; _hp = HpMax; _marker = Town; });
        }
        // The helper reopens the map to check arrival, so a move order closes it as in the game.
        else if (_mapOpen && Map.Contains(p)) Change($"marker moved to {p.X},{p.Y}; map closed", () => { _marker = p; _mapOpen = false; });
        else if (!_dead && !_mapOpen && AttackButton.Contains(p)) Attack();
    }

    private void Attack()
    {
        if (_target) Hit(10, "attack", () => _sp = Math.Max(0, _sp - SpMax / 30));
        else Change("target selected (100%)", () => { _target = true; _targetHp = 100; });
    }

    private void Hit(int damage, string source, Action cost)
    {
        if (!_target)
        {
            Program.Log($"{source}: no target");
            return;
        }

        cost();
        _targetHp = Math.Max(0, _targetHp - damage);
        if (_targetHp == 0) _target = false;
        Change(_target ? $"{source}: target hp {_targetHp}%" : $"{source}: target defeated, target gone", () => { });
    }

    private void Drain()
    {
        if (!_target || _dead) return;
        var before = _hp * 10 / HpMax;
        _hp = Math.Max(0, _hp - HpMax * 12 / 1000);
        if (_hp == 0) Change("hp 0: dead, respawn window shown", () => { _dead = true; _target = false; _mapOpen = false; });
        else if (_hp * 10 / HpMax != before) Change($"hp drained to {_hp}/{HpMax}", () => { });
        else Invalidate();
    }

    private void ShowInvite() => Change("party invite shown", () => _invite = true);

    private void Change(string what, Action apply)
    {
        apply();
        Program.Log($"{what} | hp {_hp}/{HpMax} mp {_mp}/{MpMax} sp {_sp}/{SpMax}");
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Background);
        Gauge(g, HpBar, Color.FromArgb(255, 0, 0), GaugeBack, _hp, HpMax, true);
        Gauge(g, SpBar, Color.FromArgb(255, 255, 0), GaugeBack, _sp, SpMax, true);
        Gauge(g, MpBar, Color.FromArgb(0, 0, 255), GaugeBack, _mp, MpMax, true);
        if (_target) Gauge(g, TargetBar, Color.FromArgb(255, 0, 0), GaugeBack, _targetHp, 100, false);
        g.DrawString("Aldric", NameFont, Brushes.White, 48, 88);
        if (_inParty)
        {
            Fill(g, PartyPanel, WarmDark);
            Fill(g, PartyMarker, Color.FromArgb(200, 150, 50));
            Fill(g, Rectangle.Inflate(PartyMarker, -2, -2), WarmDark);
            Gauge(g, Member1Bar, Color.FromArgb(255, 0, 0), WarmDark, 100, 100, false);
        }

        Fill(g, AttackButton, Color.FromArgb(70, 70, 80));
        g.DrawString("Attack", LabelFont, Brushes.White, 719, 548);
        if (_mapOpen)
        {
            Fill(g, Map, Navy);
            using var grid = new Pen(Color.FromArgb(70, 70, 80));
            for (var x = Map.Left; x < Map.Right; x += 40) g.DrawLine(grid, x, Map.Top, x, Map.Bottom - 1);
            for (var y = Map.Top; y < Map.Bottom; y += 40) g.DrawLine(grid, Map.Left, y, Map.Right - 1, y);
            using var green = new SolidBrush(Color.FromArgb(0, 230, 0));
            g.FillEllipse(green, _marker.X - 5, _marker.Y - 5, 11, 11);
        }

        if (_dead)
        {
            Fill(g, RespawnWindow, Gold);
            Fill(g, Rectangle.Inflate(RespawnWindow, -2, -2), Panel);
            Fill(g, TitleBand, Gold);
            using var gold = new SolidBrush(Gold);
            g.DrawString("You have fallen", NameFont, gold, 336, 140);
            Button(g, RespawnButton, Gold, "Respawn", Panel);
            Button(g, LeaderButton, Gold, "Leader", Panel);
        }

        if (_invite)
        {
            Fill(g, InvitePanel, Color.FromArgb(36, 36, 44));
            // Cyan, not gold, so the dialog never reads as a respawn window, and not white, so the
            // name reader never takes its title for a name.
            using var cyan = new SolidBrush(Color.FromArgb(0x78, 0xC8, 0xDC));
            g.DrawString("Party Invitation", NameFont, cyan, 279, 163);
            Fill(g, InviteBar, cyan.Color);
            g.DrawString("Borin invites you to a party", LabelFont, Brushes.Gray, 279, 220);
            Button(g, InviteAccept, Color.FromArgb(0x3C, 0xB4, 0x3C), "Accept", Color.White);
            Button(g, InviteDecline, Color.FromArgb(0xC8, 0x3C, 0x3C), "Decline", Color.White);
        }
    }

    private static void Gauge(Graphics g, Rectangle bar, Color fill, Color back, int value, int max, bool showText)
    {
        Fill(g, bar, back);
        Fill(g, new Rectangle(bar.X, bar.Y, bar.Width * value / max, bar.Height), fill);
        // Spaced around the slash: tesseract, the OCR stand-in, misreads digits run into it.
        if (showText) g.DrawString($"{value} / {max}", TextFont, Brushes.White, 130, bar.Y);
    }

    private static void Fill(Graphics g, Rectangle area, Color color)
    {
        using var brush = new SolidBrush(color);
        g.FillRectangle(brush, area);
    }

    private static void Button(Graphics g, Rectangle area, Color face, string label, Color ink)
    {
        Fill(g, area, face);
        using var brush = new SolidBrush(ink);
        var size = g.MeasureString(label, LabelFont);
        g.DrawString(label, LabelFont, brush, area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2);
    }
}
