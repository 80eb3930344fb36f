namespace PrileRix
{
    /// <summary>Configurazione automatica dei server per un provider di posta riconosciuto dall'indirizzo (server IMAP/SMTP, porte, sicurezza).</summary>
    internal class ParametriProvider
    {
        /// <summary>
        /// Default values match the usual implicit-TLS settings (IMAP 993, SMTP 465, "SSL"); a
        /// provider that uses STARTTLS must override both its port and its security string.
        /// </summary>
        internal string Nome = "", Imaphost = "", Imapsicurezza = "SSL", Smtphost = "", Smtpsicurezza = "SSL", Istruzioni = "";
        internal int Imapporta = 993, Smtpporta = 465;
        /// <summary>Indica se dopo l'invio va salvata una copia della mail nella cartella della posta inviata (false per i provider che la salvano da soli).</summary>
        internal bool Salvainviata = true;
    }

    /// <summary>Riconosce automaticamente il provider di posta dall'indirizzo inserito e restituisce i parametri dei server corrispondenti; per i provider
    /// piu' diffusi (Gmail, Libero, Hotmail/Outlook, Yahoo, iCloud) i server sono fissi e gia' noti: l'utente non deve inserirli a mano.</summary>
    internal static class RiconoscimentoProvider
    {
        /// <summary>Cerca i parametri del provider per l'indirizzo di posta inserito o restituisce null se il provider non e' riconosciuto automaticamente.</summary>
        internal static ParametriProvider? Riconosciproviderfnz(string indirizzo)
        {
            // Everything after the first '@' is the domain; with no '@' the domain is empty and no
            // rule below matches, so the result is null.
            int chiocciola = indirizzo.IndexOf('@');
            string dominio = (chiocciola >= 0 ? indirizzo.Substring(chiocciola + 1) : "").ToLowerInvariant().Trim();
            if (dominio == "gmail.com" || dominio == "googlemail.com")
            {
                return new ParametriProvider { Nome = "Gmail", Imaphost = "imap.gmail.com", Imapporta = 993, Imapsicurezza = "SSL",
                    Smtphost = "smtp.gmail.com", Smtpporta = 465, Smtpsicurezza = "SSL", Salvainviata = false,
                    Istruzioni = "Gmail: attiva la verifica in due passaggi sull'account Google, poi crea una password per le app (myaccount.google.com/apppasswords) e incollala qui." };
            }
            if (dominio == "libero.it" || dominio == "iol.it" || dominio == "inwind.it" || dominio == "blu.it" || dominio == "giallo.it")
            {
                return new ParametriProvider { Nome = "Libero", Imaphost = "imapmail.libero.it", Imapporta = 993, Imapsicurezza = "SSL",
                    Smtphost = "smtp.libero.it", Smtpporta = 465, Smtpsicurezza = "SSL", Salvainviata = true,
                    Istruzioni = "Libero: se l'account ha la verifica in due passaggi, crea una password per app dalle impostazioni di sicurezza dell'account Libero; altrimenti usa la password dell'account." };
            }
            // All Microsoft consumer domains share one IMAP/SMTP pair; SMTP here uses port 587
            // with STARTTLS, not 465.
            if (dominio == "hotmail.com" || dominio == "hotmail.it" || dominio == "outlook.com" || dominio == "outlook.it" || dominio == "live.com" || dominio == "live.it" || dominio == "msn.com")
            {
                return new ParametriProvider { Nome = "Hotmail / Outlook", Imaphost = "outlook.office365.com", Imapporta = 993, Imapsicurezza = "SSL",
                    Smtphost = "smtp-mail.outlook.com", Smtpporta = 587, Smtpsicurezza = "STARTTLS", Salvainviata = false,
                    Istruzioni = "Hotmail / Outlook: attiva la verifica in due passaggi sull'account Microsoft, poi crea una password per app (Sicurezza > Opzioni di sicurezza avanzate) e incollala qui." };
            }
            if (dominio == "yahoo.com" || dominio == "yahoo.it")
            {
                return new ParametriProvider { Nome = "Yahoo", Imaphost = "imap.mail.yahoo.com", Imapporta = 993, Imapsicurezza = "SSL",
                    Smtphost = "smtp.mail.yahoo.com", Smtpporta = 465, Smtpsicurezza = "SSL", Salvainviata = false,
                    Istruzioni = "Yahoo: crea una password per app dalle impostazioni di sicurezza dell'account Yahoo e incollala qui." };
            }
            // iCloud keeps Salvainviata true, so the client itself stores a copy of each sent
            // message in the sent folder.
            if (dominio == "icloud.com" || dominio == "me.com")
            {
                return new ParametriProvider { Nome = "iCloud", Imaphost = "imap.mail.me.com", Imapporta = 993, Imapsicurezza = "SSL",
                    Smtphost = "smtp.mail.me.com", Smtpporta = 587, Smtpsicurezza = "STARTTLS", Salvainviata = true,
                    Istruzioni = "iCloud: crea una password specifica per app su appleid.apple.com e incollala qui." };
            }
            // A null result means the caller has to ask for the servers by hand and show the
            // generic app-password message.
            return null;
        }

        /// <summary>Messaggio per il provider non riconosciuto automaticamente dall'indirizzo: spiega che la password normale dell'account non basta se la
        /// verifica in due passaggi e' attiva, e come crearne una specifica per le app dal sito del proprio provider di posta.</summary>
        internal static string Gloistruzionipasswordappgenerica = "Provider non riconosciuto automaticamente: controlla i parametri dei server. Se il tuo account ha la verifica in due passaggi attiva " +
            "(chiamata anche \"verifica in due passaggi\", \"autenticazione a due fattori\" o \"2FA\"), la password normale del tuo account non funzionera' qui: devi creare una \"password per le app\" " +
            "(in inglese \"app password\" o \"application password\") dalle impostazioni di sicurezza del tuo account online. Di solito si trova in una sezione chiamata \"Sicurezza\", \"Accesso e sicurezza\" " +
            "o \"Privacy e sicurezza\" del sito del tuo provider di posta, cercando la voce \"Password per le app\" / \"App passwords\". Se invece non hai la verifica in due passaggi attiva, prova con la password normale del tuo account.";
    }
}
