/*
 * The single-instance guard and the subject credential store that the program start relies on.
 */
namespace GameAuto.Tests;

public sealed class StartupTests
{
    [Fact]
    public void A_second_guard_is_refused_while_the_first_holds_and_the_holder_hears_of_it()
    {
        var name = "Local\\GameAuto.Tests." + Guid.NewGuid().ToString("N");
        Assert.True(SingleInstanceGuard.TryAcquire(name, out var first));
        using var heard = new ManualResetEventSlim();
        first.SecondInstanceStarted += (_, _) => heard.Set();

        Assert.False(SingleInstanceGuard.TryAcquire(name, out _));
        Assert.True(heard.Wait(TimeSpan.FromSeconds(10)));

        first.Dispose();
        Assert.True(SingleInstanceGuard.TryAcquire(name, out var again));
        again.Dispose();
    }

    [Fact]
    public void Credential_store_round_trips_only_valid_credentials()
    {
        Assert.False(ProtectedCalibrationSubjectCredentialStore.IsValid(string.Empty));
        Assert.False(ProtectedCalibrationSubjectCredentialStore.IsValid("short"));
        Assert.False(ProtectedCalibrationSubjectCredentialStore.IsValid("has white space inside it"));
        Assert.True(ProtectedCalibrationSubjectCredentialStore.IsValid("abcDEF0123456789-._~+/=="));

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "subject.bin");
        var store = new ProtectedCalibrationSubjectCredentialStore(path);
        Assert.Null(store.Load());
        Assert.Throws<ArgumentException>(() => store.Save("bad value"));
        store.Save("subject-0123456789abcdef");
        Assert.Equal("subject-0123456789abcdef", new ProtectedCalibrationSubjectCredentialStore(path).Load());
        File.WriteAllBytes(path, [1, 2, 3]);
        Assert.Null(store.Load());
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
