/*
 * Resolves the activation service's base address from assembly metadata when the build supplies
 * one, or from the built-in constant otherwise.
 */
using System.Reflection;

namespace GameAuto;

internal static class ActivationEndpointConfiguration
{
    internal const string MetadataKey = "GameAutoActivationBaseUrl";
    internal const string ProductionBaseUrl = "https://licensing-portal.example";

    internal static bool TryResolveBaseUri(out Uri? baseUri)
    {
        var metadataValue = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, MetadataKey, StringComparison.Ordinal))
            ?.Value;
        return TryCreateSecureBaseUri(metadataValue ?? ProductionBaseUrl, out baseUri);
    }

    /// <summary>
    /// Rejects a value that is not absolute HTTPS or that has a path other than "/", a query, a
    /// fragment or user info. It then rebuilds the URI from scheme, host and port alone, dropping
    /// any trailing slash and surrounding whitespace.
    /// </summary>
    internal static bool TryCreateSecureBaseUri(string? value, out Uri? baseUri)
    {
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.AbsolutePath != "/"
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            baseUri = null;
            return false;
        }

        baseUri = new Uri(uri.GetLeftPart(UriPartial.Authority));
        return true;
    }
}
