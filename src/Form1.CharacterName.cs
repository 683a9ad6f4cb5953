/*
 * The main window's character name: "Read name" reads the name the picked game draws in its
 * top-left corner and shows it, or the reader's reason for not finding one.
 */
namespace GameAuto;

internal sealed partial class Form1
{
    private void InitializeCharacterName()
    {
        btnReadCharacterName.Click += async (_, _) =>
        {
            // The reader copies screen pixels, so this window must not cover the game while it
            // reads; the pause lets the game repaint what the window uncovered.
            Hide();
            try
            {
                await Task.Delay(300);
                lblCharacterName.Text = CharacterNameReader.TryRead(SelectedProcessText, out var name, out var failureReason)
                    ? name
                    : failureReason;
            }
            finally
            {
                Show();
            }
        };
    }
}
