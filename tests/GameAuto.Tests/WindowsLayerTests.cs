/*
 * The Windows layer over its stand-ins: the process picker's text and its lookup by name, and,
 * with the stand-in game running on the test display, the game's client bounds, a capture of its
 * HP gauge, keys and clicks dispatched to it, and the network probe counting its server link.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GameAutoSkill;

namespace GameAuto.Tests;

[CollectionDefinition(nameof(StandInGameCollection), DisableParallelization = true)]
public sealed class StandInGameCollection;

public sealed class WindowsLayerTests
{
    [Fact]
    public void Process_selection_text_round_trips()
    {
        using var current = Process.GetCurrentProcess();
        var text = ProcessSelection.FromProcess(current).DisplayText;
        Assert.Equal($"{current.ProcessName}.exe - PID {current.Id}", text);
        var parsed = ProcessSelection.Parse(text);
        Assert.Equal((current.ProcessName, current.Id), (parsed.ProcessName, parsed.ProcessId));
        Assert.Equal(current.Id, parsed.TryGetProcess()?.Id);
        // A target restarted under a new PID is found by its name.
        using var exited = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        exited.WaitForExit();
        Assert.Equal(current.ProcessName, new ProcessSelection(current.ProcessName, exited.Id).TryGetProcess()?.ProcessName);

        Assert.Equal(("game", (int?)null), (ProcessSelection.Parse(" game.EXE ").ProcessName, ProcessSelection.Parse("game.exe").ProcessId));
        Assert.Equal("tool PID x", ProcessSelection.Parse("tool PID x").ProcessName);
        Assert.Equal(string.Empty, ProcessSelection.Parse("  ").DisplayText);
    }

    [Fact]
    public void A_missing_process_gives_reasons_not_exceptions()
    {
        Assert.False(WindowHelper.TryGetProcessClientBounds("NoSuchGame.exe", out _, out var reason));
        Assert.Contains("not running", reason);
        Assert.False(WindowHelper.IsProcessInForeground("NoSuchGame.exe - PID 999999"));
        Assert.False(new WindowsProcessNetworkConnectionProbe().Probe("NoSuchGame").ProcessFound);
    }
}

[Collection(nameof(StandInGameCollection))]
public sealed class StandInGameTests : IDisposable
{
    private readonly string _runtimeFolder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
    private readonly ConcurrentQueue<string> _output = new();
    private readonly TcpListener _server;
    private readonly Process _game;
    private readonly string _target;

    public StandInGameTests()
    {
        // A copy of the runtime named after the game makes the process list show it by that name.
        Directory.CreateDirectory(_runtimeFolder);
        var runtime = Path.Combine(_runtimeFolder, "StandInGame");
        using (var self = Process.GetCurrentProcess())
        {
            File.Copy(self.MainModule!.FileName, runtime);
        }

        // The service listens only when a test starts it: Mono hands the game every open socket
        // of this process, and an inherited listener would outlive its Stop.
        _server = new TcpListener(IPAddress.Loopback, 0);
        _server.Start();
        var port = ((IPEndPoint)_server.LocalEndpoint).Port;
        _server.Stop();
        _server = new TcpListener(IPAddress.Loopback, port);
        var exe = Path.Combine(AppContext.BaseDirectory, "StandInGame.exe");
        var start = new ProcessStartInfo(runtime, $"\"{exe}\" --server 127.0.0.1:{port}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        _game = Process.Start(start)!;
        _game.OutputDataReceived += (_, e) => _output.Enqueue(e.Data ?? string.Empty);
        _game.BeginOutputReadLine();
        _target = $"StandInGame.exe - PID {_game.Id}";
        var reason = string.Empty;
        if (!Eventually(() => WindowHelper.TryGetProcessClientBounds(_target, out _, out reason)))
        {
            Dispose();
            Assert.Fail(reason + string.Join("\n", _output));
        }
    }

    public void Dispose()
    {
        _game.Kill();
        _game.WaitForExit(5000);
        _game.Dispose();
        _server.Stop();
        Directory.Delete(_runtimeFolder, true);
    }

    private static bool Eventually(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            Thread.Sleep(100);
        }

        return true;
    }

    private bool Printed(string text) => Eventually(() => _output.Any(line => line.Contains(text)));

    [Fact]
    public void Capture_reads_the_games_client_area_and_its_red_hp_gauge()
    {
        Assert.True(WindowHelper.TryGetProcessClientBounds("StandInGame.exe", out var bounds, out var reason));
        Assert.Equal((new Size(800, 600), string.Empty), (bounds.Size, reason));

        Assert.True(new ScreenCaptureService().TryCapture(_target, out var frame, out _));
        using (frame)
        {
            Assert.Equal(bounds, frame!.ClientBounds);
            Assert.Equal(Color.FromArgb(255, 0, 0), frame.Pixels.GetPixel(50, 32));
            Assert.Equal(Color.FromArgb(255, 0, 0), frame.Pixels.GetPixel(290, 32));
            Assert.NotEqual(Color.FromArgb(255, 0, 0), frame.Pixels.GetPixel(40, 32));
        }
    }

    [Fact]
    public void Dispatched_keys_and_clicks_reach_the_game_only_inside_its_client_area()
    {
        WindowHelper.TryGetProcessClientBounds(_target, out var bounds, out _);
        var dispatcher = new ForegroundInputDispatcher();
        dispatcher.BeginSession();
        AutomationInputAction Action(AutomationInputKind kind, Keys key = Keys.None, Point? point = null)
            => new(_target, kind, AutomationInputPriority.Potion, DateTimeOffset.UtcNow, key, point);

        // With no window manager the foreground is the window under the pointer.
        MouseInput.ClickLeft(new Point(bounds.X + 400, bounds.Y + 300));
        Assert.True(Printed("mouse down Left 400,300"));
        Assert.True(Eventually(() => WindowHelper.IsProcessInForeground(_target)));
        Assert.False(WindowHelper.IsCurrentProcessInForeground());

        // A modifier goes down before the key and up after it.
        Assert.True(dispatcher.TryDispatch(Action(AutomationInputKind.PressKey, Keys.Shift | Keys.F1), out _));
        Assert.True(Printed("key up ShiftKey"));
        Assert.Equal(
            ["key down ShiftKey", "key down F1", "key up F1", "key up ShiftKey"],
            _output.Select(line => line.Substring(line.IndexOf(']') + 2)).Where(line => line.StartsWith("key ")));
        Assert.True(dispatcher.TryDispatch(Action(AutomationInputKind.ClickLeft, point: new Point(bounds.X + 420, bounds.Y + 310)), out _));
        Assert.True(Printed("mouse up Left 420,310"));
        Assert.False(dispatcher.TryDispatch(Action(AutomationInputKind.ClickLeft, point: new Point(bounds.Right, bounds.Y + 10)), out var reason));
        Assert.Contains("outside", reason);
        dispatcher.EndSession();
    }

    [Fact]
    public void Probe_counts_the_games_server_link_until_the_service_stops()
    {
        // The sockets the game inherited from this process stay open throughout: the baseline.
        var probe = new WindowsProcessNetworkConnectionProbe();
        var baseline = probe.Probe(_target);
        Assert.True(baseline.ProcessFound);

        _server.Start();
        Assert.True(Eventually(_server.Pending));
        using var link = _server.AcceptTcpClient();
        Assert.Equal(baseline with { EstablishedConnections = baseline.EstablishedConnections + 1 }, probe.Probe(_target));

        link.Close();
        _server.Stop();
        Assert.True(Eventually(() => probe.Probe(_target) == baseline));
    }
}
