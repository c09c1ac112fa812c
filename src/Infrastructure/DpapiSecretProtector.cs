/*
 * Encrypts and decrypts byte arrays with Windows DPAPI scoped to the current user, mixing in a
 * fixed entropy value. Protect always uses the current entropy, while Unprotect tries the current
 * entropy first and, on CryptographicException, retries with the legacy entropy, so data written
 * under either value can be read back.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using selvanex.App.Memos;

namespace selvanex.App.Infrastructure;

/// <summary>用 Windows DPAPI（当前用户范围）加解密敏感数据。</summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("selvanex.ai-naming.v1");
    private static readonly byte[] LegacyEntropy = Encoding.UTF8.GetBytes("weibianji.ai-naming.v1");

    public byte[] Protect(byte[] plain)
    {
        ArgumentNullException.ThrowIfNull(plain);
        return ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] cipher)
    {
        ArgumentNullException.ThrowIfNull(cipher);
        try
        {
            return ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // 兼容旧版熵值加密的数据
            return ProtectedData.Unprotect(cipher, LegacyEntropy, DataProtectionScope.CurrentUser);
        }
    }
}
