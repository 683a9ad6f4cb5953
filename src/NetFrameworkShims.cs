/*
 * The few modern .NET members the code calls that net48 lacks, each written over what net48 has.
 */
namespace GameAuto;

/// <summary>What the WinForms source generator emits on modern .NET.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>.NET 7's decimal.Clamp, over Math.Clamp.</summary>
internal static class DecimalClampShim
{
    extension(decimal)
    {
        public static decimal Clamp(decimal value, decimal min, decimal max) => Math.Clamp(value, min, max);
    }
}

/// <summary>
/// net48's TextBox has no PlaceholderText; a muted label inside the box shows the hint while the
/// box is empty and unfocused, as the modern property does.
/// </summary>
internal static class TextBoxPlaceholderShim
{
    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            set
            {
                if (textBox.Controls.OfType<PlaceholderLabel>().FirstOrDefault() is not { } label)
                {
                    label = new PlaceholderLabel { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent };
                    void Update(object? sender, EventArgs e) => label.Visible = textBox.TextLength == 0 && !textBox.Focused;
                    label.Click += (_, _) => textBox.Focus();
                    textBox.TextChanged += Update;
                    textBox.GotFocus += Update;
                    textBox.LostFocus += Update;
                    textBox.Controls.Add(label);
                }

                label.Text = value;
            }
        }
    }

    private sealed class PlaceholderLabel : Label;
}

/// <summary>
/// .NET 8's PeriodicTimer over a TimeProvider (Microsoft.Bcl.TimeProvider has only the provider).
/// Ticks that pass while nobody waits count as one, and a cancelled token ends the wait even with a
/// tick pending, as in .NET. A waiter goes on, where the runtime inlines it (no synchronization
/// context), on the thread that fires the tick, so a test clock that fires ticks itself steps the
/// loop in turn.
/// </summary>
internal sealed class PeriodicTimer : IDisposable
{
    private readonly object _sync = new();
    private readonly ITimer _timer;
    private TaskCompletionSource<bool>? _waiter;
    private bool _tickPending;
    private bool _disposed;

    public PeriodicTimer(TimeSpan period, TimeProvider timeProvider)
    {
        _timer = timeProvider.CreateTimer(_ => Tick(), null, period, period);
    }

    public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        TaskCompletionSource<bool> waiter;
        lock (_sync)
        {
            if (_disposed)
            {
                return false;
            }

            if (_tickPending)
            {
                _tickPending = false;
                return true;
            }

            waiter = _waiter = new TaskCompletionSource<bool>();
        }

        using (cancellationToken.Register(() => waiter.TrySetCanceled(cancellationToken)))
        {
            return await waiter.Task.ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        TaskCompletionSource<bool>? waiter;
        lock (_sync)
        {
            _disposed = true;
            waiter = _waiter;
            _waiter = null;
        }

        _timer.Dispose();
        waiter?.TrySetResult(false);
    }

    private void Tick()
    {
        TaskCompletionSource<bool>? waiter;
        lock (_sync)
        {
            waiter = _waiter;
            _waiter = null;
            _tickPending = waiter is null;
        }

        waiter?.TrySetResult(true);
    }
}
