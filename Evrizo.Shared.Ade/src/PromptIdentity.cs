using System;
using System.Security.Cryptography;
using System.Text;

namespace Evrizo.Shared.Ade;

// Derives a stable identity from a session and a key.
public static class PromptIdentity
{
    /// <summary>
    /// The session and key are joined with a colon before hashing, so "a:b"+"c" and "a"+"b:c" give
    /// the same lowercase 64-character hex result.
    /// </summary>
    public static string ForKey(string session, string key) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{session}:{key}")));
}
