// Replacements for .NET members that net48 (run under Mono) lacks and the program calls: AesGcm, Rfc2898DeriveBytes.Pbkdf2,
// StringSplitOptions.TrimEntries (with a Split that honours it) and string.Replace with a StringComparison. AES-GCM and PBKDF2 hand on to BouncyCastle.
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography
{
    /// <summary>AES in Galois/Counter mode with a separate tag, through BouncyCastle's GcmBlockCipher.</summary>
    internal sealed class AesGcm : IDisposable
    {
        private readonly byte[] chiave;
        private readonly int lunghezzatag;

        public AesGcm(byte[] key, int tagSizeInBytes)
        {
            chiave = (byte[])key.Clone();
            lunghezzatag = tagSizeInBytes;
        }

        public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
        {
            byte[] uscita = Esegui(true, nonce, plaintext, associatedData);
            Buffer.BlockCopy(uscita, 0, ciphertext, 0, plaintext.Length);
            Buffer.BlockCopy(uscita, plaintext.Length, tag, 0, lunghezzatag);
        }

        public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
        {
            byte[] ingresso = new byte[ciphertext.Length + tag.Length];
            Buffer.BlockCopy(ciphertext, 0, ingresso, 0, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, ingresso, ciphertext.Length, tag.Length);
            try
            {
                Buffer.BlockCopy(Esegui(false, nonce, ingresso, associatedData), 0, plaintext, 0, ciphertext.Length);
            }
            catch (InvalidCipherTextException errore)
            {
                throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", errore);
            }
        }

        private byte[] Esegui(bool cifra, byte[] nonce, byte[] ingresso, byte[]? associati)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(cifra, new AeadParameters(new KeyParameter(chiave), lunghezzatag * 8, nonce, associati));
            byte[] uscita = new byte[gcm.GetOutputSize(ingresso.Length)];
            int scritti = gcm.ProcessBytes(ingresso, 0, ingresso.Length, uscita, 0);
            gcm.DoFinal(uscita, scritti);
            return uscita;
        }

        public void Dispose() => Array.Clear(chiave, 0, chiave.Length);
    }

    internal static class Rfc2898DeriveBytesPbkdf2
    {
        extension(Rfc2898DeriveBytes)
        {
            /// <summary>PBKDF2 with the given hash (SHA-256 or SHA-1), through BouncyCastle's Pkcs5S2ParametersGenerator.</summary>
            public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                var generatore = new Pkcs5S2ParametersGenerator(hashAlgorithm == HashAlgorithmName.SHA1 ? new Sha1Digest() : new Sha256Digest());
                generatore.Init(password, salt, iterations);
                return ((KeyParameter)generatore.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
            }
        }
    }
}

namespace System
{
    internal static class StringSplitOptionsTrim
    {
        extension(StringSplitOptions)
        {
            /// <summary>Same value as in newer .NET; net48's Split rejects it, so PrileRix's Split handles it.</summary>
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }
    }

    internal static class StringReplaceComparison
    {
        /// <summary>Replaces every occurrence of vecchio found with the given comparison.</summary>
        public static string Replace(this string testo, string vecchio, string? nuovo, StringComparison confronto)
        {
            var risultato = new StringBuilder();
            int inizio = 0, trovato;
            while (vecchio.Length > 0 && (trovato = testo.IndexOf(vecchio, inizio, confronto)) >= 0)
            {
                risultato.Append(testo, inizio, trovato - inizio).Append(nuovo);
                inizio = trovato + vecchio.Length;
            }
            return risultato.Append(testo, inizio, testo.Length - inizio).ToString();
        }
    }
}

namespace PrileRix
{
    internal static class SplitConTrim
    {
        /// <summary>
        /// Split on one character that also honours TrimEntries. Declared in the program's namespace, so the callers
        /// there find it before the one Polyfill adds for net48, which hands TrimEntries to a Split that rejects it.
        /// </summary>
        public static string[] Split(this string testo, char separatore, StringSplitOptions opzioni = StringSplitOptions.None)
        {
            IEnumerable<string> parti = testo.Split(new[] { separatore });
            if ((opzioni & StringSplitOptions.TrimEntries) != 0) parti = parti.Select(p => p.Trim());
            if ((opzioni & StringSplitOptions.RemoveEmptyEntries) != 0) parti = parti.Where(p => p.Length > 0);
            return parti.ToArray();
        }
    }
}
