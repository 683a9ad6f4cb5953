/*
 * Keeps the calibration subject credential in a per-user file protected with DPAPI for the current
 * user. Load never throws, since the session reads it while the program starts; Save lets its
 * protection and file errors through for the session to handle. IsValid is the one rule for any
 * opaque credential or token that goes into a header.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GameAuto;

internal interface ICalibrationSubjectCredentialStore
{
    string? Load();

    void Save(string credential);
}

internal enum CalibrationSharingAccessState
{
    Missing,
    Available,
    Expired,
    InvalidResponse,
    NotAuthorized,
    Malformed,
}

internal sealed class ProtectedCalibrationSubjectCredentialStore : ICalibrationSubjectCredentialStore
{
    private static readonly Regex TokenPattern = new(@"^[A-Za-z0-9\-._~+/]+=*$", RegexOptions.CultureInvariant);
    private readonly string _path;

    /// <param name="path">The credential file; null means the user's local application data folder.</param>
    public ProtectedCalibrationSubjectCredentialStore(string? path)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameAuto", "calibration-subject.bin");
    }

    /// <summary>16 to 4096 characters of the RFC 6750 token alphabet, so no white space or controls.</summary>
    internal static bool IsValid(string credential)
        => credential.Length is >= 16 and <= 4096 && TokenPattern.IsMatch(credential);

    public string? Load()
    {
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            var credential = Encoding.UTF8.GetString(plain);
            return IsValid(credential) ? credential : null;
        }
        catch (Exception)
        {
            // A missing, damaged or foreign file means no credential yet.
            return null;
        }
    }

    public void Save(string credential)
    {
        if (!IsValid(credential))
        {
            throw new ArgumentException("The credential is not a valid token.", nameof(credential));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, ProtectedData.Protect(Encoding.UTF8.GetBytes(credential), null, DataProtectionScope.CurrentUser));
    }
}
