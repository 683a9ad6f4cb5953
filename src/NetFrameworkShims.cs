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
