/*
 * Exercises PGP between accounts of the program on the local mail servers: a signed and encrypted
 * mail is decrypted, a tampered ciphertext is refused, a signed mail's detached signature
 * verifies, a mail started from an account set to PGP but sent from one with no keys leaves
 * unsigned, and a clear-signed text is judged by the reader's "Verifica firma" button. Chiavidi
 * generates a key pair once per account name and stores it again in each test's fresh archive.
 * Arrivato waits for delivery, syncs and downloads the body before a mail is inspected.
 */
using System.Text;
using MimeKit;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace PrileRix.Tests;

/// <summary>PGP tra due utenti del programma e la verifica delle firme in chiaro dal lettore.</summary>
public class CifraturaTest : Ambiente
{
    private static ArchivioDb Archivio => ArchivioAccesso.Archiviofnz();
    /// <summary>
    /// Static, so a pair generated for a name in one test is reused by later tests even though each
    /// test starts from an empty archive.
    /// </summary>
    private static readonly Dictionary<string, (ChiaveCritto pubblica, ChiaveCritto privata)> Glocoppie = new();

    /// <summary>La coppia dell'account (generata una volta per nome) in archivio, la pubblica fidata, la privata scelta sull'account.</summary>
    private static ChiaveCritto Chiavidi(Account conto)
    {
        if (!Glocoppie.TryGetValue(conto.Nome, out var coppia))
            Glocoppie[conto.Nome] = coppia = MotoreCifratura.Generachiavifnz(conto.Nome, conto.Indirizzo).Result!.Value;
        // Resetting both ids before saving lets the same pair be stored again in this test's fresh
        // archive, where ids kept from an earlier test would not exist.
        coppia.pubblica.Id = coppia.privata.Id = 0;
        Archivio.Salvachiavefnz(coppia.pubblica);
        // The account points at its private key through the id returned by the save, kept as a
        // string, and is saved again so the change reaches the archive.
        conto.Cifraturachiaveid = Archivio.Salvachiavefnz(coppia.privata).ToString();
        Archivio.Salvacontofnz(conto);
        return coppia.privata;
    }

    private static Messaggio Arrivato(Account conto, string oggetto)
    {
        Attendiconsegna(conto, oggetto);
        Sincronizzazione.Sincronizzaaccountfnz(conto.Id).Wait();
        Messaggio m = Archivio.Elencamessaggifnz(Archivio.Cartellapertipofnz(conto.Id, "INBOX").Id, 500, 0).Single(x => x.Oggetto == oggetto);
        // Syncing only lists the message; the body is fetched separately and the message is reread
        // by id to get the stored body.
        AzioniMessaggio.Scaricacorpofnz(m).Wait();
        return Archivio.Messaggioperidfnz(m.Id);
    }

    [Fact]
    public void Una_mail_firmata_e_cifrata_si_decifra_e_una_solo_firmata_mostra_il_corpo_e_la_firma_regge_e_da_un_account_senza_chiave_parte_in_chiaro()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        Chiavidi(bruno);
        Chiavidi(carla);
        string cifrata = "Cifrata " + Guid.NewGuid().ToString("N"), firmata = "Firmata " + Guid.NewGuid().ToString("N");
        Invio.Inviamessaggiofnz(bruno, new Bozza { A = "carla@posta.test", Oggetto = cifrata, Testo = "Il codice e' 4711.", Firmapgp = true, Cifrapgp = true }, null).Wait();
        Invio.Inviamessaggiofnz(bruno, new Bozza { A = "carla@posta.test", Oggetto = firmata, Testo = "Firmato da bruno.", Firmapgp = true }, null).Wait();

        Messaggio m = Arrivato(carla, cifrata);
        Assert.Equal("pgp-cifra", MotoreCifratura.Tipocrittografiadamessaggiofnz(m));
        Assert.Equal("Il codice e' 4711.", MotoreCifratura.Deciframessaggiofnz(m.Corpotesto, carla.Id).Result);
        // Un byte cambiato per strada: il pacchetto d'integrita' non torna e il testo non si da' per buono.
        var binario = new MemoryStream();
        // The armored ciphertext is dearmored into raw packet bytes so that a single byte can be
        // changed.
        PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.ASCII.GetBytes(m.Corpotesto))).CopyTo(binario);
        byte[] alterato = binario.ToArray();
        // Flips the lowest bit of the byte 60 positions before the end of the binary message.
        alterato[alterato.Length - 60] ^= 1;
        var armato = new MemoryStream();
        // Re-armoring the altered bytes gives text in the same form as a received body; null is
        // the refused result.
        using (var armatura = new ArmoredOutputStream(armato)) armatura.Write(alterato, 0, alterato.Length);
        Assert.Null(MotoreCifratura.Deciframessaggiofnz(Encoding.ASCII.GetString(armato.ToArray()), carla.Id).Result);

        Messaggio f = Arrivato(carla, firmata);
        Assert.Contains("Firmato da bruno.", f.Corpotesto);
        // The raw source of the signed mail is parsed as a multipart whose first part is the
        // signed content and second part the detached signature.
        var firmato = (Multipart)MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(AzioniMessaggio.Scaricasorgentefnz(f).Result))).Body;
        var parte = new MemoryStream();
        // The signed part is written out with CRLF line endings, the canonical form a PGP/MIME
        // signature is computed over.
        firmato[0].WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, parte);
        var firma = new MemoryStream();
        ((MimePart)firmato[1]).Content.DecodeTo(firma);
        // ("verde", "") is the expected result of checking the signature against bruno's address,
        // whose public key was stored by Chiavidi.
        Assert.Equal(("verde", ""), MotoreCifratura.Verificafirmaingressofnz(Encoding.ASCII.GetString(parte.ToArray()), Encoding.ASCII.GetString(firma.ToArray()), "bruno@posta.test").Result);

        // Iniziata da bruno, che firma e cifra da se', e spedita da anna, che non ha chiavi: parte e arriva in chiaro.
        bruno.Cifraturastandard = MotoreCifratura.Glostandardpgp;
        // Saved so the editor opened below starts from bruno's PGP setting, which the Firma PGP
        // box must show checked.
        Archivio.Salvacontofnz(bruno);
        Conto("anna");
        string inchiaro = "In chiaro " + Guid.NewGuid().ToString("N");
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Editor(0, bruno.Id));
            finestra.Applicaschermatacorrentefnz();
            Assert.True(Ui.Trova<CheckBox>(finestra, "Firma PGP").Checked);
            // Picking anna as sender: she has no key, so the mail must leave without bruno's
            // signature.
            Ui.Clic(Ui.Trova<RadioButton>(finestra, "anna"));
            Ui.Trova<TextBox>(finestra, "A").Text = "carla@posta.test";
            Ui.Trova<TextBox>(finestra, "Oggetto").Text = inchiaro;
            Ui.Clic(Ui.Trova<Button>(finestra, "Invia"));
            // Waits up to 60 seconds for the screen stack to drop back to one entry, taken as the
            // send having finished.
            Ui.Attendi(() => Navigazione.Glopilaschermate.Count == 1, 60000);
            finestra.Close();
        });
        Messaggio c = Arrivato(carla, inchiaro);
        Assert.Contains("anna@posta.test", c.Mittente);
        // No pgp-signature part in the raw source confirms the mail went out unsigned.
        Assert.DoesNotContain("pgp-signature", AzioniMessaggio.Scaricasorgentefnz(c).Result);
    }

    /// <summary>Il testo firmato in chiaro come lo scrive un programma PGP: le righe che iniziano con "-" escono come "- -".</summary>
    private static string Firmainchiaro(ChiaveCritto privata, string testo)
    {
        // The stored private key is credential-encrypted text; decrypting it gives Base64 of a
        // secret key ring, whose key is unlocked with an empty passphrase.
        PgpSecretKey chiave = new PgpSecretKeyRing(Convert.FromBase64String(CifraturaCredenziali.Decifracredenzialefnz(Encoding.UTF8.GetString(privata.Materialecifrato)))).GetSecretKey();
        var generatore = new PgpSignatureGenerator(chiave.PublicKey.Algorithm, HashAlgorithmTag.Sha256);
        generatore.InitSign(PgpSignature.CanonicalTextDocument, chiave.ExtractPrivateKey(Array.Empty<char>()));
        var uscita = new MemoryStream();
        using (var armatura = new ArmoredOutputStream(uscita))
        {
            armatura.BeginClearText(HashAlgorithmTag.Sha256);
            // Each line goes to the armor with CRLF, while the signature hashes it with trailing
            // spaces and tabs removed and CRLF only between lines; the armor dash-escapes lines
            // starting with "-", so "-- " is written as "- -- " but hashed as "--".
            string[] righe = testo.Split('\n');
            for (int i = 0; i < righe.Length; i++)
            {
                byte[] riga = Encoding.UTF8.GetBytes(righe[i] + "\r\n");
                armatura.Write(riga, 0, riga.Length);
                generatore.Update(Encoding.UTF8.GetBytes((i > 0 ? "\r\n" : "") + righe[i].TrimEnd(' ', '\t')));
            }
            armatura.EndClearText();
            // The signature packet is encoded after EndClearText inside the same armor, giving the
            // signature block that follows the text.
            generatore.Generate().Encode(new BcpgOutputStream(armatura));
        }
        return Encoding.ASCII.GetString(uscita.ToArray());
    }

    /// <summary>Quel che il lettore dice premendo "Verifica firma" su una mail col testo dato.</summary>
    private static string Verificadallettore(Account conto, string mittente, string corpo)
    {
        // Reuses the account's INBOX if there is one, else creates it, so the helper can be called
        // twice for the same account.
        long inbox = Archivio.Cartellapertipofnz(conto.Id, "INBOX")?.Id
            ?? Archivio.Salvacartellafnz(new Cartella { Contoid = conto.Id, Nome = "INBOX", Nomevisibile = "Posta in arrivo", Tipo = "INBOX" });
        // Uid is one past the number of stored messages, so a second call for the same account
        // gets a distinct uid; the Message-Id is unique through a new Guid.
        var m = new Messaggio { Contoid = conto.Id, Cartellaid = inbox, Uid = Archivio.Elencamessaggifnz(inbox, 100, 0).Count + 1, Messageid = "<" + Guid.NewGuid().ToString("N") + "@posta.test>", Mittente = mittente, Oggetto = "Firmata in chiaro", Corpotesto = corpo, Scaricato = true, Letto = true };
        m.Id = Archivio.Inseriscimessaggiofnz(m);
        string esito = "";
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Lettura(m.Id));
            finestra.Applicaschermatacorrentefnz();
            // Armed before the click: if the verification dialog opens modally the click does not
            // return until it closes, and the timer ticking inside that modal loop collects its
            // labels joined by "|" and presses OK.
            Ui.Rispondi("OK", d => esito = string.Join("|", Ui.Tutti(d).OfType<Label>().Select(l => l.Text)));
            Ui.Clic(Ui.Trova<Button>(finestra, "Verifica firma"));
            Ui.Attendi(() => esito.Length > 0, 30000);
            finestra.Close();
        });
        return esito;
    }

    [Fact]
    public void La_firma_in_chiaro_con_una_riga_col_trattino_vale_e_senza_la_chiave_del_mittente_non_e_verificabile()
    {
        // Un account senza server raggiungibile: la mail e' gia' in archivio.
        Account dora = Contosenzaserver();
        // The body ends with the "-- " separator line, the one that must come out dash-escaped.
        string firmato = Firmainchiaro(Chiavidi(dora), "Ciao Irene,\n\nci vediamo domani.\n-- \nDora");
        Assert.Contains("\r\n- -- \r\n", firmato);
        Assert.Contains("Firma valida e chiave fidata.", Verificadallettore(dora, "Dora <dora@altrove.test>", firmato));
        // Only the From address differs from the call above, and that alone turns the result into
        // an unverifiable signature.
        Assert.Contains("Firma non verificabile.", Verificadallettore(dora, "Ugo <ugo@altrove.test>", firmato));
    }
}
