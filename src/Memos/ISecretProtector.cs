/*
 * A two-way byte transform: Protect takes plain bytes and Unprotect takes the protected bytes
 * back.
 */
using System.Security.Cryptography;

namespace selvanex.App.Memos;

public interface ISecretProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] cipher);
}
