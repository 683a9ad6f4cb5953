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
