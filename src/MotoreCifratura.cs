/*
 * Generates, imports and uses OpenPGP keys to sign, encrypt, check and decrypt mail, with
 * BouncyCastle building the packets and MimeKit the MIME structure, plus helpers that spot PGP or
 * S/MIME markers, warn of keys close to expiry and pick default sign and encrypt toggles. Keys
 * live as ChiaveCritto records reached through ArchivioAccesso. Public material is stored as
 * binary key-ring bytes, and private material as a base64 secret ring passed through
 * CifraturaCredenziali, so generation's encoding must stay the exact inverse of what signing and
 * decryption undo. The async methods run on Task.Run and, on failure, log the exception type and
 * return null, or "rosso" from verification. A time-limited passphrase cache is the only mutable
 * shared state.
 */
using MimeKit;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using System.Text;

namespace PrileRix;

internal static class MotoreCifratura
{
    /// <summary>
    /// Standard identifiers compared against ChiaveCritto.Tipo and Account.Cifraturastandard;
    /// import, encryption and verification accept only the pgp value.
    /// </summary>
    internal const string Glostandardnessuno = "nessuno";
    internal const string Glostandardpgp     = "pgp";
    internal const string Glostandardsmime   = "smime";
    /// <summary>
    /// Cached passphrase; an empty string means nothing is cached.
    /// </summary>
    private static string Glopasswordchiaveinmemoria = "";
    /// <summary>
    /// Unix time in milliseconds after which the cached passphrase is no longer returned; 0 once
    /// cleared.
    /// </summary>
    private static long Glopasswordchiavescadenza = 0;

    internal static string? Passwordchiavedamemoriafnz()
    {
        // Both conditions are needed: an empty value is never returned even before expiry, and an
        // expired value yields null even though it is still held in the field.
        if (Glopasswordchiaveinmemoria.Length > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < Glopasswordchiavescadenza)
            return Glopasswordchiaveinmemoria;
        return null;
    }

    internal static void Salvapasswordchiaveinmemoriafnz(string pw)
    {
        Glopasswordchiaveinmemoria = pw;
        // Expiry counts from the moment of saving, e.g. with Glocifraturapasswordmemoriasec at 300
        // the passphrase is served for the next 300000 ms.
        Glopasswordchiavescadenza = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (Impostazioni.Glocifraturapasswordmemoriasec * 1000L);
    }

    /// <summary>
    /// Resetting both fields makes Passwordchiavedamemoriafnz return null at once.
    /// </summary>
    internal static void Svuotapasswordchiavefnz() { Glopasswordchiaveinmemoria = ""; Glopasswordchiavescadenza = 0; }

    /// <summary>
    /// Fingerprint as uppercase hex with two characters per byte and no separators, e.g. bytes
    /// 0x0A, 0xFF give "0AFF"; Impronta in both stored records comes from here.
    /// </summary>
    private static string Improntafnz(PgpPublicKey chiave) => chiave.GetFingerprint().Select(b => b.ToString("X2")).Aggregate(new StringBuilder(), (sb, s) => sb.Append(s)).ToString();

    internal static Task<(ChiaveCritto pubblica, ChiaveCritto privata)?> Generachiavifnz(string nome, string indirizzo) =>
        Task.Run(() =>
        {
            try
            {
                RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
                // RSA with public exponent 65537, a 3072-bit modulus and prime certainty 80.
                gen.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), 3072, 80));
                AsymmetricCipherKeyPair keyPair = gen.GenerateKeyPair();
                // The "name <address>" form is the one Importachiavepubblicafnz splits on '<' when
                // reading a user ID back.
                string userId = $"{nome} <{indirizzo}>";
                // The secret key is protected with an empty passphrase, which is why signing and
                // decryption unlock it with Array.Empty<char>().
                PgpSecretKey secKey = new PgpSecretKey(PgpSignature.DefaultCertification, PublicKeyAlgorithmTag.RsaGeneral, keyPair.Public, keyPair.Private,
                    DateTime.UtcNow, userId, SymmetricKeyAlgorithmTag.Aes256, Array.Empty<char>(), null, null, new SecureRandom());

                using MemoryStream pubStream = new MemoryStream();
                secKey.PublicKey.Encode(pubStream);
                byte[] pubBytes = pubStream.ToArray();

                using MemoryStream secStream = new MemoryStream();
                secKey.Encode(secStream);
                byte[] secBytes = secStream.ToArray();

                string impronta = Improntafnz(secKey.PublicKey);
                // Expiry is 0 when the key carries no validity period; 0 means "never expires" to
                // the verification and warning code below.
                long scadenza = secKey.PublicKey.GetValidSeconds() > 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (secKey.PublicKey.GetValidSeconds() * 1000L) : 0;

                // Secret bytes go to base64 first because the credential cipher takes a string;
                // readers reverse this as UTF-8 decode, Decifracredenzialefnz, then base64 decode.
                string secCifrata = CifraturaCredenziali.Cifracredenzialefnz(Convert.ToBase64String(secBytes));

                ChiaveCritto pubblica = new()
                {
                    Tipo = Glostandardpgp, Impronta = impronta, Nome = nome, Indirizzo = indirizzo, Datascadenza = scadenza,
                    Livellofiducia = 1, Privata = 0, Materialecifrato = pubBytes
                };
                ChiaveCritto privata = new()
                {
                    Tipo = Glostandardpgp, Impronta = impronta, Nome = nome, Indirizzo = indirizzo, Datascadenza = scadenza,
                    Livellofiducia = 1, Privata = 1, Materialecifrato = Encoding.UTF8.GetBytes(secCifrata)
                };
                // The explicit nullable cast lets the lambda return either this pair or null from
                // the catch block as one Task result type.
                return ((ChiaveCritto pubblica, ChiaveCritto privata)?)(pubblica, privata);
            }
            catch (Exception ex)
            {
                Credenziali.Registralogfnz(nameof(Generachiavifnz), "generazione chiave", "errore", ex.GetType().Name);
                return null;
            }
        });

    internal static Task<ChiaveCritto?> Importachiavepubblicafnz(byte[] bytes, string tipo)
    {
        return Task.Run<ChiaveCritto?>(() =>
        {
            try
            {
                // Any other standard is not parsed; the caller sees null just as for malformed
                // input.
                if (tipo != Glostandardpgp) return null;

                using MemoryStream ms = new MemoryStream(bytes);
                using Stream decStream = PgpUtilities.GetDecoderStream(ms);
                PgpObjectFactory fact = new PgpObjectFactory(decStream);
                PgpPublicKeyRing? ring = null;
                object? nextObj;
                // GetDecoderStream accepts armored or binary input; objects other than a ring or
                // bundle are skipped until the first ring is found.
                while ((nextObj = fact.NextPgpObject()) != null)
                {
                    if (nextObj is PgpPublicKeyRing r) { ring = r; break; }
                    if (nextObj is PgpPublicKeyRingBundle bundle) { ring = bundle.GetKeyRings().FirstOrDefault(); break; }
                }

                if (ring == null) return null;

                // The ring's primary key supplies the fingerprint, user ID and validity period.
                PgpPublicKey key = ring.GetPublicKey();
                string userId = key.GetUserIds().FirstOrDefault() ?? "";
                string impronta = Improntafnz(key);
                // Expiry is counted from the key's creation time, as the validity period is.
                long scadenza = key.GetValidSeconds() > 0 ? new DateTimeOffset(key.CreationTime, TimeSpan.Zero).ToUnixTimeMilliseconds() + (key.GetValidSeconds() * 1000L) : 0;

                int apertura = userId.IndexOf('<');
                // From a user ID "x <y>" the text after '<' is taken and the trailing '>' trimmed,
                // giving "y"; without '<' the whole user ID, possibly empty, becomes the address.
                string indirizzo = apertura >= 0 ? userId.Substring(apertura + 1).TrimEnd('>') : userId;

                using MemoryStream norm = new MemoryStream();
                // Re-encoding stores binary ring bytes even when armored text was imported,
                // because the readers build PgpPublicKeyRing straight from Materialecifrato
                // without a decoder stream.
                ring.Encode(norm);

                return new ChiaveCritto()
                {
                    Tipo = Glostandardpgp, Impronta = impronta, Nome = userId, Indirizzo = indirizzo, Datascadenza = scadenza,
                    Livellofiducia = Impostazioni.Glocifraturafiduciapredefinita, Privata = 0, Materialecifrato = norm.ToArray()
                };
            }
            catch (Exception ex)
            {
                Credenziali.Registralogfnz(nameof(Importachiavepubblicafnz), "importazione", "errore", ex.GetType().Name);
                return null;
            }
        });
    }

    internal static Task<MimeMessage?> Firmamessaggiofnz(MimeMessage msg, long contoid)
    {
        return Task.Run<MimeMessage?>(() =>
        {
            try
            {
                // The account's private key record; with none stored the message is not signed and
                // null is returned.
                ChiaveCritto? privataDb = ArchivioAccesso.Archiviofnz().Chiaveprivataperaccountfnz(contoid);
                if (privataDb == null) return null;

                string decrypted = CifraturaCredenziali.Decifracredenzialefnz(Encoding.UTF8.GetString(privataDb.Materialecifrato));
                using MemoryStream secMs = new MemoryStream(Convert.FromBase64String(decrypted));
                PgpSecretKeyRing secRing = new PgpSecretKeyRing(secMs);
                PgpSecretKey secKey = secRing.GetSecretKey();
                PgpPrivateKey priKey = secKey.ExtractPrivateKey(Array.Empty<char>());

                // The signature covers the message body exactly as it is sent: made 7-bit safe and
                // written with CRLF line ends. The same bytes, parsed back, become the first part of
                // the signed multipart.
                PgpSignatureGenerator sigGen = new PgpSignatureGenerator(secKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);
                // BinaryDocument signs the bytes as they are with no line-end canonicalisation, so
                // the CRLF serialisation below decides exactly what a receiver must hash.
                sigGen.InitSign(PgpSignature.BinaryDocument, priKey);

                msg.Body.Prepare(EncodingConstraint.SevenBit);
                using MemoryStream bodyMs = new MemoryStream();
                msg.Body.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, bodyMs);
                byte[] msgBytes = bodyMs.ToArray();
                sigGen.Update(msgBytes);
                PgpSignature signature = sigGen.Generate();

                using MemoryStream sigMs = new MemoryStream();
                // The armor stream must be disposed, which writes the closing armor line, before
                // its bytes are read.
                using (ArmoredOutputStream armor = new ArmoredOutputStream(sigMs)) { signature.Encode(armor); }
                string signatureAsc = Encoding.ASCII.GetString(sigMs.ToArray());

                // The signed message is a new object: only the headers copied here are carried
                // over from the original.
                MimeMessage signedMsg = new MimeMessage();
                signedMsg.From.AddRange(msg.From);
                signedMsg.To.AddRange(msg.To);
                signedMsg.Cc.AddRange(msg.Cc);
                signedMsg.Bcc.AddRange(msg.Bcc);
                signedMsg.Subject = msg.Subject;
                signedMsg.Date = msg.Date;
                signedMsg.MessageId = msg.MessageId;
                if (msg.InReplyTo != null) signedMsg.InReplyTo = msg.InReplyTo;
                signedMsg.References.AddRange(msg.References);

                Multipart signedMp = new Multipart("signed");
                // protocol and micalg follow the PGP/MIME multipart/signed layout; micalg must
                // name the SHA-256 hash chosen for the generator.
                signedMp.ContentType.Parameters.Add("protocol", "application/pgp-signature");
                signedMp.ContentType.Parameters.Add("micalg", "pgp-sha256");

                // Reloading the very bytes that were signed keeps the first part byte-identical to
                // what the signature covers.
                MimeEntity bodyPart = MimeEntity.Load(new MemoryStream(msgBytes));
                MimePart sigPart = new MimePart("application", "pgp-signature")
                {
                    Content = new MimeContent(new MemoryStream(Encoding.ASCII.GetBytes(signatureAsc)), ContentEncoding.Default),
                    FileName = "signature.asc"
                };

                signedMp.Add(bodyPart);
                signedMp.Add(sigPart);
                signedMsg.Body = signedMp;
                return signedMsg;
            }
            catch (Exception ex)
            {
                Credenziali.Registralogfnz(nameof(Firmamessaggiofnz), "firma", "errore", ex.GetType().Name);
                return null;
            }
        });
    }

    internal static Task<MimeMessage?> Ciframessaggiofnz(MimeMessage msg, List<string> destinatari, long contoid)
    {
        return Task.Run<MimeMessage?>(() =>
        {
            try
            {
                ArchivioDb db = ArchivioAccesso.Archiviofnz();
                List<PgpPublicKey> chiaviPubbliche = new List<PgpPublicKey>();
                foreach (string dest in destinatari)
                {
                    // One recipient without a stored PGP public key aborts the whole encryption
                    // with null rather than sending to a subset.
                    ChiaveCritto? chiaveDb = db.Chiavepubblicaperindirizzofnz(dest, Glostandardpgp);
                    if (chiaveDb == null)
                    {
                        return null;
                    }
                    PgpPublicKeyRing ring = new PgpPublicKeyRing(new MemoryStream(chiaveDb.Materialecifrato));
                    chiaviPubbliche.Add(ring.GetPublicKey());
                }

                using MemoryStream bodyMs = new MemoryStream();
                // The whole message, headers included, becomes the plaintext; Deciframessaggiofnz
                // relies on this by loading the result as a MimeMessage.
                msg.WriteTo(bodyMs);
                byte[] msgBytes = bodyMs.ToArray();

                // The true argument adds an integrity packet, which Deciframessaggiofnz demands
                // before it returns any plaintext.
                PgpEncryptedDataGenerator cifraGen = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, new SecureRandom());
                // Each recipient key gets its own session-key packet, so any one of the matching
                // private keys can decrypt.
                foreach (PgpPublicKey pub in chiaviPubbliche) { cifraGen.AddMethod(pub); }

                using MemoryStream encStream = new MemoryStream();
                // The encrypted packet holds the literal packet, header included, so it is written in
                // partial-length chunks; only the literal packet declares msgBytes.Length.
                using (Stream flussocifrato = cifraGen.Open(encStream, new byte[1 << 16]))
                {
                    PgpLiteralDataGenerator literalGen = new PgpLiteralDataGenerator();
                    using (Stream flussoletterale = literalGen.Open(flussocifrato, PgpLiteralData.Binary, "", msgBytes.Length, DateTime.UtcNow))
                    {
                        flussoletterale.Write(msgBytes, 0, msgBytes.Length);
                    }
                }

                using MemoryStream armorMs = new MemoryStream();
                using (ArmoredOutputStream armor = new ArmoredOutputStream(armorMs))
                {
                    // Writing left the stream at its end; rewinding is needed or CopyTo would copy
                    // nothing.
                    encStream.Position = 0;
                    encStream.CopyTo(armor);
                }
                string armatoAsc = Encoding.ASCII.GetString(armorMs.ToArray());

                MimeMessage encMsg = new MimeMessage();
                encMsg.From.AddRange(msg.From);
                encMsg.To.AddRange(msg.To);
                encMsg.Cc.AddRange(msg.Cc);
                encMsg.Bcc.AddRange(msg.Bcc);
                encMsg.Subject = msg.Subject;
                encMsg.Date = msg.Date;
                encMsg.MessageId = msg.MessageId;

                // PGP/MIME multipart/encrypted layout: a control part with "Version: 1" first,
                // then the armored data.
                Multipart encMp = new Multipart("encrypted");
                encMp.ContentType.Parameters.Add("protocol", "application/pgp-encrypted");

                MimePart versionPart = new MimePart("application", "pgp-encrypted") { Content = new MimeContent(new MemoryStream(Encoding.ASCII.GetBytes("Version: 1\r\n")), ContentEncoding.Default) };
                MimePart cipherPart = new MimePart("application", "octet-stream") { Content = new MimeContent(new MemoryStream(Encoding.ASCII.GetBytes(armatoAsc)), ContentEncoding.Default), FileName = "encrypted.asc" };

                encMp.Add(versionPart);
                encMp.Add(cipherPart);
                encMsg.Body = encMp;
                return encMsg;
            }
            catch (Exception ex)
            {
                Credenziali.Registralogfnz(nameof(Ciframessaggiofnz), "cifratura", "errore", ex.GetType().Name);
                return null;
            }
        });
    }

    internal static Task<(string stato, string motivo)> Verificafirmaingressofnz(string corpo, string firma, string mittente)
    {
        return Task.Run(() =>
        {
            try
            {
                ArchivioDb db = ArchivioAccesso.Archiviofnz();
                // The first public PGP key whose address matches the sender case-insensitively is
                // used.
                ChiaveCritto? chiaveDb = db.Elencachiavifnz().FirstOrDefault(k => string.Equals(k.Indirizzo, mittente, StringComparison.OrdinalIgnoreCase) && k.Tipo == Glostandardpgp && k.Privata == 0);
                // Without a stored key of the sender the signature cannot be checked at all.
                if (chiaveDb == null) return ("giallo", "chiaveassente");

                using MemoryStream firmaIn = new MemoryStream(Encoding.ASCII.GetBytes(firma));
                using Stream decIn = PgpUtilities.GetDecoderStream(firmaIn);
                PgpObjectFactory factIn = new PgpObjectFactory(decIn);
                // Only the first object after armor decoding is read; anything other than a
                // signature list counts as an invalid signature.
                PgpSignatureList? sigList = factIn.NextPgpObject() as PgpSignatureList;

                if (sigList == null || sigList.Count == 0) return ("rosso", "firmanonvalida");

                // Only the first signature of the list is checked.
                PgpSignature primafirma = sigList[0];
                PgpPublicKeyRing ring = new PgpPublicKeyRing(new MemoryStream(chiaveDb.Materialecifrato));
                PgpPublicKey pub = ring.GetPublicKey();

                primafirma.InitVerify(pub);
                // The body is hashed as its UTF-8 bytes exactly as passed in.
                primafirma.Update(Encoding.UTF8.GetBytes(corpo));
                if (!primafirma.Verify()) return ("rosso", "firmanonvalida");

                // A stored expiry overrides a valid signature: once past it the result is "rosso";
                // an expiry of 0 skips the check.
                if (chiaveDb.Datascadenza > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > chiaveDb.Datascadenza)
                    return ("rosso", "firmanonvalida");

                // Order of outcomes: missing key "giallo", bad or expired signature "rosso", trust
                // level 0 "giallo", otherwise "verde" with an empty reason.
                if (chiaveDb.Livellofiducia == 0) return ("giallo", "chiavenonfidata");

                return ("verde", "");
            }
            catch (Exception) { return ("rosso", "firmanonvalida"); }
        });
    }

    internal static Task<string?> Deciframessaggiofnz(string corpo, long contoid)
    {
        return Task.Run<string?>(() =>
        {
            try
            {
                ChiaveCritto? chiaveDb = ArchivioAccesso.Archiviofnz().Chiaveprivataperaccountfnz(contoid);
                if (chiaveDb == null) return null;

                string decrypted = CifraturaCredenziali.Decifracredenzialefnz(Encoding.UTF8.GetString(chiaveDb.Materialecifrato));
                PgpSecretKeyRing secRing = new PgpSecretKeyRing(new MemoryStream(Convert.FromBase64String(decrypted)));

                using MemoryStream bodyMs = new MemoryStream(Encoding.UTF8.GetBytes(corpo));
                using Stream decIn = PgpUtilities.GetDecoderStream(bodyMs);
                PgpObjectFactory fact = new PgpObjectFactory(decIn);
                PgpObject next = fact.NextPgpObject();
                // A leading marker packet is skipped so the encrypted-data list that follows it is
                // reached.
                if (next is PgpMarker) next = fact.NextPgpObject();

                if (next is not PgpEncryptedDataList encList) return null;

                PgpPublicKeyEncryptedData? trovato = null;
                PgpPrivateKey? priKey = null;

                // The first session-key packet whose key ID matches a secret key in the account's
                // ring is used; other packets are ignored.
                foreach (PgpEncryptedData enc in encList.GetEncryptedDataObjects())
                {
                    if (enc is PgpPublicKeyEncryptedData pkEnc)
                    {
                        PgpSecretKey sk = secRing.GetSecretKey(pkEnc.KeyId);
                        if (sk != null)
                        {
                            priKey = sk.ExtractPrivateKey(Array.Empty<char>());
                            trovato = pkEnc;
                            break;
                        }
                    }
                }

                if (trovato == null || priKey == null) return null;

                using var plain = trovato.GetDataStream(priKey);
                PgpObjectFactory litFact = new PgpObjectFactory(plain);
                PgpObject lit = litFact.NextPgpObject();

                // Compressed data is unwrapped once; a literal packet is then expected directly
                // inside it.
                if (lit is PgpCompressedData cmp) lit = new PgpObjectFactory(cmp.GetDataStream()).NextPgpObject();

                if (lit is not PgpLiteralData ld) return null;

                using var lds = ld.GetInputStream();
                using MemoryStream chiaro = new MemoryStream();
                // The plaintext must be read fully before Verify, since the integrity check is
                // only available after the data stream has been consumed.
                lds.CopyTo(chiaro);
                // The integrity packet is checked once the data is read: data changed on the way, or
                // sent without the packet, is not returned as the message.
                if (!trovato.IsIntegrityProtected() || !trovato.Verify()) return null;
                // PGP/MIME (as Ciframessaggiofnz sends it) decrypts to a whole MIME message: its text is
                // returned, not its source. Inline PGP decrypts to the text itself.
                chiaro.Position = 0;
                try
                {
                    MimeMessage interno = MimeMessage.Load(chiaro);
                    // A body with a Content-Type header counts as MIME: plain text is preferred,
                    // then HTML, then an empty string.
                    if (interno.Body?.Headers.Contains(HeaderId.ContentType) == true) return interno.TextBody ?? interno.HtmlBody ?? "";
                }
                catch (FormatException) { }
                // Reached for non-MIME text or when loading threw FormatException; ToArray returns
                // every byte regardless of the stream position.
                return Encoding.UTF8.GetString(chiaro.ToArray());
            }
            catch (Exception ex)
            {
                Credenziali.Registralogfnz(nameof(Deciframessaggiofnz), "decifratura", "errore", ex.GetType().Name);
                return null;
            }
        });
    }

    internal static string Tipocrittografiadamessaggiofnz(Messaggio m)
    {
        // Plain and HTML text are searched together in lower case, so the markers below are
        // written in lower case.
        string testo = (m.Corpotesto + " " + m.Corpohtml).ToLowerInvariant();
        // Checks run in this order and the first match wins, e.g. text holding both a
        // signed-message and a message armor header yields "pgp-firma"; no match gives "".
        if (testo.Contains("-----begin pgp signed message-----")) return "pgp-firma";
        if (testo.Contains("-----begin pgp message-----")) return "pgp-cifra";
        if (testo.Contains("application/pkcs7-signature")) return "smime-firma";
        if (testo.Contains("application/pkcs7-mime")) return "smime-cifra";
        return "";
    }

    internal static List<string> Verificascadenzachiavifnz()
    {
        List<string> avvisi = new List<string>();
        ArchivioDb db = ArchivioAccesso.Archiviofnz();
        // Warning window in milliseconds: days times 86400000, e.g. 7 days is 604800000.
        long finestraMs = Impostazioni.Glocifraturapreavvisoscadenzagiorni * 86400000L;

        // Only private keys with a set expiry are considered; 0 means none.
        foreach (ChiaveCritto ck in db.Elencachiavifnz().Where(k => k.Privata == 1 && k.Datascadenza > 0))
        {
            long scadMs = ck.Datascadenza - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Already expired keys (negative remainder) get no warning. Days are truncated, e.g.
            // 36 hours left gives 129600000 / 86400000 = 1.
            if (scadMs >= 0 && scadMs <= finestraMs)
                avvisi.Add("La chiave di " + ck.Nome + " scade in " + (scadMs / 86400000L).ToString() + " giorni.");
        }
        return avvisi;
    }

    internal static (bool firma, bool cifra) Inizialivaloritogglefirmacifrafnz(Account conto)
    {
        // Short-circuiting means a null account never gets dereferenced and yields false; both
        // toggles also need the global switch on and a standard other than "nessuno".
        bool fir = Impostazioni.Glocifraturaattiva && conto != null && conto.Cifraturastandard != Glostandardnessuno && conto.Cifraturafirmaauto == 1;
        bool cif = Impostazioni.Glocifraturaattiva && conto != null && conto.Cifraturastandard != Glostandardnessuno && conto.Cifraturacifraauto == 1;
        return (fir, cif);
    }
}
