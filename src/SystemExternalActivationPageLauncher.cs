/*
 * Opens the fixed activation page through the Windows shell; CreateStartInfo builds the start
 * settings without launching anything.
 */
using System.Diagnostics;

namespace GameAuto;

internal sealed class SystemExternalActivationPageLauncher : IExternalActivationPageLauncher
{
    internal static readonly Uri ActivationPageUri = new("https://product-site.example/activate");

    public void OpenActivationPage()
    {
        Process.Start(CreateStartInfo());
    }

    internal static ProcessStartInfo CreateStartInfo()
    {
        return new ProcessStartInfo(ActivationPageUri.AbsoluteUri)
        {
            UseShellExecute = true,
        };
    }
}
