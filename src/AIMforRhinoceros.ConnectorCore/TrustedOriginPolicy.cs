/*
 * Decides which URIs the WebView may navigate to and which may be opened outside it.
 */
using System;
using System.Collections.Generic;

namespace Welrolio.Runtime.Windows;

/// <summary>
/// WebView 导航与外部链接的来源白名单策略。
/// </summary>
public static class TrustedOriginPolicy
{
    private static readonly HashSet<string> TrustedHosts =
        new(StringComparer.OrdinalIgnoreCase) { "render.example", "www.landing.example" };

    public static bool IsTrustedUri(string value)
    {
        // Only absolute https on the default port with no user info and a listed host passes. Host
        // matching ignores case, so http or :8443 fails.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
            uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) && TrustedHosts.Contains(uri.Host);
    }

    public static bool IsSafeExternalUri(string value)
    {
        // Any host passes here; only the scheme and absent user info are checked.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && string.IsNullOrEmpty(uri.UserInfo);
    }
}
