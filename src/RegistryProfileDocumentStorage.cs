/*
 * Maps the storage calls onto UserConfigurationStore raw values: a missing key reads as an empty
 * string, and legacy settings are every raw value.
 */
namespace GameAuto;

/// <summary>既存のHKCU設定キーに対する最小の永続化アダプタ。</summary>
internal sealed class RegistryProfileDocumentStorage : IAutomationProfileDocumentStorage
{
    public string Read(string name) => UserConfigurationStore.GetRawString(name, string.Empty);
    public bool Write(string name, string value) => UserConfigurationStore.TrySetRawString(name, value);

    public IReadOnlyDictionary<string, string> ReadLegacySettings()
        => UserConfigurationStore.GetRawValues();
}
