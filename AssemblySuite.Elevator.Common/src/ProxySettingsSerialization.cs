using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AssemblySuite.Elevator.Common;

/// <summary>
/// Turns proxy settings into one command-line token: Base64 of their JSON. The encrypted token
/// is Base64 of a 16-byte IV followed by that JSON encrypted with AES-CBC under ProxyKey.
/// </summary>
public static class ProxySettingsSerialization
{
    internal const string ProxyKey = "aZ7QaitgOlhaEDIJdMsogGEzel8nTbKb8kg6U8Rcvsk=";

    public static string Serialize(ProxySettings proxySettings)
    {
        return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(proxySettings));
    }

    /// <summary>
    /// The token that DeserializeEncrypted reads, with a new random IV each time.
    /// </summary>
    public static string SerializeEncrypted(ProxySettings proxySettings)
    {
        using var aes = Aes.Create();
        aes.Key = Convert.FromBase64String(ProxyKey);
        return Convert.ToBase64String([.. aes.IV, .. aes.EncryptCbc(JsonSerializer.SerializeToUtf8Bytes(proxySettings), aes.IV)]);
    }

    /// <summary>
    /// False for a token that is not Base64 of proxy settings' JSON.
    /// </summary>
    public static bool Deserialize(string proxyBase64, out ProxySettings? proxySettings)
    {
        return TryRead(() => Convert.FromBase64String(proxyBase64), out proxySettings);
    }

    public static bool DeserializeEncrypted(string proxyAesBase64, out ProxySettings? proxySettings)
    {
        return TryRead(() =>
        {
            var encrypted = Convert.FromBase64String(proxyAesBase64);
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(ProxyKey);
            return aes.DecryptCbc(encrypted.AsSpan(16), encrypted.AsSpan(0, 16));
        }, out proxySettings);
    }

    private static bool TryRead(Func<byte[]> readJson, out ProxySettings? proxySettings)
    {
        try
        {
            proxySettings = JsonSerializer.Deserialize<ProxySettings>(readJson());
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            proxySettings = null;
        }

        return proxySettings != null;
    }
}
