using System.Net;
using System.Net.Sockets;

namespace selvanex.App.Infrastructure;

/// <summary>检查用户填写的接口地址：公网需 https，本机 / 内网可用 http。</summary>
public static class HttpEndpointValidator
{
    /// <summary>合格时 <paramref name="normalized" /> 为完整地址；否则 <paramref name="error" /> 给出原因。</summary>
    public static bool TryNormalize(string? url, out string normalized, out string error)
    {
        normalized = string.Empty;
        var text = (url ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            error = "地址为空。";
            return false;
        }
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || uri.Host.Length == 0)
        {
            error = "必须是以 http:// 或 https:// 开头的完整地址。";
            return false;
        }
        if (uri.Scheme == Uri.UriSchemeHttp && !IsLocalOrPrivate(uri))
        {
            error = "公网地址需使用 https，http 只能用于本机或内网。";
            return false;
        }

        normalized = uri.AbsoluteUri;
        error = string.Empty;
        return true;
    }

    /// <summary>本机（localhost、127/8、::1）或内网（10/8、172.16/12、192.168/16、链路本地、fc00::/7、单段名或 .local）。</summary>
    private static bool IsLocalOrPrivate(Uri uri)
    {
        if (uri.IsLoopback)
        {
            return true;
        }
        var host = uri.DnsSafeHost;
        if (!IPAddress.TryParse(host, out var address))
        {
            return !host.Contains('.') || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
        }
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal;
        }
        var b = address.GetAddressBytes();
        return b[0] == 10
            || b[0] == 127
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254);
    }
}
