/*
 * Encrypts and decrypts connector sign-in text with AES-GCM under one 32-byte key fixed at
 * construction. From chooses the key: a base64 key from the app if it decodes to 32 bytes,
 * otherwise a key file in the data folder, written with random bytes on first use. Protect returns
 * base64 of nonce, tag and ciphertext, and Unprotect splits them back apart.
 */
using System.Security.Cryptography;

namespace Sollanex.Api.Modules.Connectors;

/// <summary>The sign-ins the app keeps for the app's sake — the connectors'.</summary>
public sealed class ConnectorSecrets
{
    private readonly byte[] _key;

    public ConnectorSecrets(byte[] key)
    {
        // AesGcm itself takes 16, 24 or 32 byte keys; only 32 is allowed here.
        if (key.Length != 32)
            throw new ArgumentException("The connectors' key is 32 bytes.", nameof(key));

        _key = key;
    }

    /// <summary>Adopts the app's key when there is one to adopt, and otherwise the one it has
    /// always used: the data folder's, made with it.</summary>
    public static ConnectorSecrets From(string? fromApp, string dataPath, ILogger logger)
    {
        if (!string.IsNullOrEmpty(fromApp))
        {
            try { return new ConnectorSecrets(Convert.FromBase64String(fromApp)); }
            catch (Exception e) when (e is FormatException or ArgumentException)
            {
                logger.LogWarning("The app's connectors key couldn't be read; using the data folder's own");
            }
        }

        var path = Path.Combine(dataPath, "connectors.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(dataPath);
            File.WriteAllText(path, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        }

        return new ConnectorSecrets(Convert.FromBase64String(File.ReadAllText(path).Trim()));
    }

    public string Protect(string plain)
    {
        // A fresh random nonce per call makes the same text encrypt differently each time.
        // Example: 10 bytes of text give 12 + 16 + 10 = 38 bytes, or 52 base64 characters.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = System.Text.Encoding.UTF8.GetBytes(plain);
        var sealedData = new byte[data.Length];
        var tag = new byte[16];

        using var gcm = new AesGcm(_key, 16);
        gcm.Encrypt(nonce, data, sealedData, tag);

        return Convert.ToBase64String([.. nonce, .. tag, .. sealedData]);
    }

    public string? Unprotect(string sealedText)
    {
        try
        {
            var bytes = Convert.FromBase64String(sealedText);
            var nonce = bytes[..12];
            // Input shorter than 28 bytes makes these slices throw ArgumentOutOfRangeException, an
            // ArgumentException, so null is returned; a wrong key or altered data fails the tag
            // check and also yields null.
            var tag = bytes[12..28];
            var data = bytes[28..];

            var plain = new byte[data.Length];
            using var gcm = new AesGcm(_key, 16);
            gcm.Decrypt(nonce, data, tag, plain);

            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        {
            return null;
        }
    }
}
