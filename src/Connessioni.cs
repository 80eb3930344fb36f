/*
 * Holds the plain data records the mail code passes around, and opens authenticated MailKit IMAP
 * and SMTP connections for an account. Both connect methods use implicit TLS when the security
 * string is exactly "SSL" and STARTTLS for any other value. When the access type is
 * "oauth2microsoft" they switch to an OAuth2 SASL login, and the password argument then carries
 * the access token. Testaconnessionefnz connects IMAP first and SMTP second, reports progress
 * through an optional callback and turns a failure into a translated message. It disposes
 * whichever clients were opened.
 */
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace PrileRix
{
    internal class Account
    {
        public long Id;
        public string Nome = "";
        public string Indirizzo = "";
        public string Imaphost = "";
        public int Imapporta = 993;
        /// <summary>
        /// The connect methods compare this with "SSL" only; any other text, including a different
        /// case, selects STARTTLS.
        /// </summary>
        public string Imapsicurezza = "SSL";
        public string Smtphost = "";
        public int Smtpporta = 465;
        public string Smtpsicurezza = "SSL";
        public string Utente = "";
        public string Passwordcifrata = "";
        public string Firma = "";
        public int Notifiche = 1;
        public bool Salvainviata = true;
        public long Limiteallegati = 0L;
        public int Colore = 0;
        public string Suoneriauri = "";
        public bool Sincronizzatuttecartelle = true;
        /// <summary>
        /// "oauth2microsoft" is the one value the connect methods treat specially; any other value
        /// means a login with user name and password.
        /// </summary>
        public string Tipoaccesso = "password";
        public string Tokenaccessocifrato = "";
        public string Tokenrefreshcifrato = "";
        public long Tokenscadenza = 0L;
        public int Ordine = 0;
        public string Tokenaccessografocifrato = "";
        public string Tokenrefreshgrafocifrato = "";
        public long Tokenscadenzagrafo = 0L;
        public string Cifraturastandard = MotoreCifratura.Glostandardnessuno;
        public int Cifraturafirmaauto = 1;
        public int Cifraturacifraauto = 1;
        public string Cifraturachiaveid = "";
    }

    internal class Cartella
    {
        public long Id;
        public long Contoid;
        public string Nome = "";
        public string Nomevisibile = "";
        public string Tipo = "ALTRO";
        public long Uidvalidity = 0L;
        public long Ultimouid = 0L;
        public long Totaleserver = 0L;
        public bool Attivasync = true;
    }

    internal class Messaggio
    {
        public long Id;
        public long Contoid;
        public long Cartellaid;
        public long Uid;
        public string Messageid = "";
        public string Mittente = "";
        public string Destinatari = "";
        public string Cc = "";
        public string Oggetto = "";
        public long Dataora;
        public string Anteprima = "";
        public string Corpotesto = "";
        public string Corpohtml = "";
        public bool Letto;
        public bool Contrassegnato;
        public bool Conallegati;
        public bool Scaricato;
        public long Dimensione;
    }

    internal class Allegato
    {
        public long Id;
        public long Messaggioid;
        public string Nome = "";
        public string Tipomime = "";
        public long Dimensione;
        public string Percorsoparte = "";
        public string Percorsolocale = "";
    }

    internal class BozzaDb
    {
        public long Id;
        public long Contoid;
        public string Dati = "";
        public long Modificata;
    }

    internal class Contatto
    {
        public long Id;
        public string Indirizzo = "";
        public string Nome = "";
        public string Provenienza = "locale";
        public long Ultimouso;
        public int Numeroinvii = 0;
    }

    internal class AzionePendente
    {
        public long Id;
        public long Contoid;
        public long Cartellaid;
        public long Uid;
        public string Tipo = "";
        public bool Valore;
        public string Destinazionenome = "";
        public long Creazione;
        public long Messaggioid;
    }

    internal class IdFlagLocale
    {
        public long Id;
        public long Uid;
        public bool Letto;
        public bool Contrassegnato;
    }

    internal static class Connessioni
    {
        internal static async Task<ImapClient> Connettiimapfnz(Account a, string password, bool inattesa = false)
        {
            ImapClient client = new ImapClient();
            // With inattesa the client never times out; otherwise each operation is limited to 40
            // s.
            client.Timeout = inattesa ? Timeout.Infinite : 40000;
            SecureSocketOptions opzioni = a.Imapsicurezza == "SSL" ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
            try
            {
                await client.ConnectAsync(a.Imaphost, a.Imapporta, opzioni);
                // For OAuth accounts the password argument is sent as the OAuth2 access token,
                // together with the user name.
                if (a.Tipoaccesso == "oauth2microsoft")
                {
                    await client.AuthenticateAsync(new SaslMechanismOAuth2(a.Utente, password));
                }
                else
                {
                    await client.AuthenticateAsync(a.Utente, password);
                }
            }
            // A client that could not connect or sign in never reaches the caller: it is closed here.
            catch (Exception) { client.Dispose(); throw; }
            return client;
        }

        internal static async Task<SmtpClient> Connettismtpfnz(Account a, string password)
        {
            SmtpClient client = new SmtpClient();
            // SMTP allows 60 s per operation, against 40 s for a normal IMAP connection.
            client.Timeout = 60000;
            SecureSocketOptions opzioni = a.Smtpsicurezza == "SSL" ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
            try
            {
                await client.ConnectAsync(a.Smtphost, a.Smtpporta, opzioni);
                if (a.Tipoaccesso == "oauth2microsoft")
                {
                    await client.AuthenticateAsync(new SaslMechanismOAuth2(a.Utente, password));
                }
                else
                {
                    await client.AuthenticateAsync(a.Utente, password);
                }
            }
            catch (Exception) { client.Dispose(); throw; }
            return client;
        }

        /// <summary>
        /// Returns the SIZE limit the server advertises, in bytes. It returns 0 when SIZE is not
        /// advertised, when MaxSize is not positive, or when reading the capabilities throws, so 0
        /// means no known limit.
        /// </summary>
        internal static long Leggilimitesmtpfnz(SmtpClient smtp)
        {
            try
            {
                if (smtp.Capabilities.HasFlag(SmtpCapabilities.Size) && smtp.MaxSize > 0)
                {
                    return smtp.MaxSize;
                }
                return 0L;
            }
            catch (Exception)
            {
                return 0L;
            }
        }

        /// <summary>
        /// On success it returns a null error and the SMTP limit. If either connection fails, it
        /// returns a translated message and a limit of 0, because the limit is read only after SMTP
        /// connects.
        /// </summary>
        internal static async Task<(string erroremesso, long limitesmtpbyte)> Testaconnessionefnz(Account a, string password, Action<int, int> alpasso = null)
        {
            string erroremesso = null;
            long limitesmtpbyte = 0L;
            ImapClient imap = null;
            SmtpClient smtp = null;
            try
            {
                try
                {
                    // Progress is reported as (step, total): (1,2) before IMAP and (2,2) before
                    // SMTP. A failed IMAP login means step 2 is never reported.
                    alpasso?.Invoke(1, 2);
                    imap = await Connettiimapfnz(a, password);
                    alpasso?.Invoke(2, 2);
                    smtp = await Connettismtpfnz(a, password);
                    limitesmtpbyte = Leggilimitesmtpfnz(smtp);
                }
                catch (Exception ex)
                {
                    // Only the exception type name goes to the log; the user sees the translated
                    // text.
                    Credenziali.Registralogfnz("Testaconnessionefnz", "test", "errore", ex.GetType().Name);
                    erroremesso = Credenziali.Traducierrorefnz(ex);
                }
            }
            finally
            {
                // Each Dispose has its own empty catch, so a failure closing IMAP neither skips
                // closing SMTP nor replaces the returned result.
                try
                {
                    imap?.Dispose();
                }
                catch (Exception)
                {
                }
                try
                {
                    smtp?.Dispose();
                }
                catch (Exception)
                {
                }
            }
            return (erroremesso, limitesmtpbyte);
        }
    }
}
