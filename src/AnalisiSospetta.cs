using System.Text.RegularExpressions;

namespace PrileRix;

// ANALISI SOSPETTA: controlli adattivi su link e allegati di ogni messaggio.
// Restituisce un verdetto (livello, modalità, motivi) salvato come semaforo del messaggio.

internal static class AnalisiSospetta
{
    // Domini noti, usati per smascherare il typosquatting. Un dominio simile ma non
    // identico è il segno di frode più tipico (tipicamente phishing).
    static readonly List<string> Glodomininoti = new()
    {
        "google.com", "gmail.com", "yahoo.com", "outlook.com", "hotmail.com", "live.com",
        "microsoft.com", "apple.com", "amazon.com", "paypal.com", "ebay.com", "facebook.com",
        "instagram.com", "twitter.com", "linkedin.com", "netflix.com", "amazon.it",
        "poste.it", "bancaintesa.it", "unicredit.it", "fineco.it",
    };

    // Estensioni di allegato ritenute pericolose.
    static readonly List<string> Gloestensionisospette = new()
    {
        ".exe", ".scr", ".bat", ".cmd", ".com", ".pif", ".vbs", ".js", ".jse",
        ".wsf", ".wsh", ".ps1", ".msi", ".dll", ".lnk", ".hta", ".reg", ".jar", ".vbe", ".cpl"
    };

    // Tipi MIME associati ad archivi potenzialmente nocivi.
    static readonly List<string> Glotipiarchiviosospetti = new()
    {
        "application/x-rar-compressed", "application/x-zip-compressed",
        "application/zip", "application/x-7z-compressed",
        "application/x-tar", "application/x-msdownload"
    };

    // SCOVA TUTTI I LINK nell'HTML: appesi a href, src e action (href="...", src='...').
    internal static List<string> Estrailinkhtmlfnz(string html)
    {
        var link = new List<string>();
        var visti = new HashSet<string>();
        // Only quoted attribute values are captured; an unquoted href is skipped, and a value
        // ending at the first quote of either kind stops there.
        foreach (Match mm in Regex.Matches(html, @"(?:href|src|action)\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase))
        {
            string u = mm.Groups[1].Value.Trim();
            // Only absolute http(s) links are kept, so relative paths, mailto: and data: URIs
            // never reach the link checks; the set drops exact duplicates while keeping first-seen
            // order.
            if ((u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) && visti.Add(u))
            {
                link.Add(u);
            }
        }
        return link;
    }

    // CACCIA GLI URL LIBERI nel testo in chiaro (quelli che non sono dentro un tag HTML).
    internal static List<string> Estrailinktestofnz(string testo)
    {
        var link = new List<string>();
        var visti = new HashSet<string>();
        foreach (Match mm in Regex.Matches(testo, @"https?://[^\s""'<>)\]]+"))
        {
            string u = mm.Value.TrimEnd('.', ',', ';', ')', ']');
            if (visti.Add(u)) link.Add(u);
        }
        return link;
    }

    // CONTROLLA UN LINK sospetto: annota un motivo per ogni indizio trovato nell'indirizzo.
    internal static Verdetto Controllalinkfnz(string url)
    {
        var motivi = new List<string>();
        try
        {
            Uri u = new Uri(url);
            string host = u.Host;
            // A parsed URI with no host (a file-style URI, for example) gives an empty verdict
            // rather than a reason.
            if (host.Length == 0) return new Verdetto();

            // -1 stands for "port not written"; an explicit :443 on https is the default and also
            // becomes -1.
            int porta = u.IsDefaultPort ? -1 : u.Port;

            // INDIRIZZO IP DIRETTO invece di un dominio: segno da manuale per il phishing.
            if (Regex.IsMatch(host, @"^\d{1,3}(\.\d{1,3}){3}$"))
                motivi.Add("Indirizzo IP diretto (nessun nome dominio)");

            // PORTA NON STANDARD: capita sui link usa-e-getta di phishing e malware.
            if (porta != -1 && porta != 80 && porta != 443)
                motivi.Add("Porta non standard: " + porta);

            // SOTTODOMINIO ECCESSIVO o dominio lunghissimo: tecniche per mascherare l'origine.
            if (host.Length > 60) motivi.Add("Dominio molto lungo");
            // For "a.b.c.d.e.f.com" there are seven parts, which counts as too many subdomains.
            string[] parti = host.Split('.');
            if (parti.Length > 5) motivi.Add("Troppi sottodomini");

            // SIMILITUDINE VISIVA con un marchio noto (es. "paypa1.com" imita "paypal.com"):
            // il secondo livello somiglia a uno dei domini celebri senza coincidere.
            if (parti.Length >= 2)
            {
                // Only the last two labels are compared, so "paypal.co.uk" is reduced to "co.uk"
                // and "login.paypa1.com" to "paypa1.com".
                string secondoLivello = parti[^2] + "." + parti[^1];
                string? simile = VerificaMittente.Dominiosospettosimilarefnz(secondoLivello, Glodomininoti);
                // An exact match with a known domain is not a finding; only a near miss is
                // reported.
                if (simile != null && simile != secondoLivello)
                    motivi.Add("Dominio simile a \"" + simile + "\" (possibile typosquatting)");
            }
        }
        catch (Exception) { motivi.Add("URL non leggibile"); }

        // A relative or malformed URL ends up here with the single reason "URL non leggibile", so
        // it is still flagged at level 1.
        if (motivi.Count == 0) return new Verdetto();
        return new Verdetto { Livello = VerificaMittente.Livellogiallo, Modalita = "A", Motivi = motivi };
    }

    // CONTROLLA IL NOME di un allegato: estensione eseguibile o doppia estensione ingannevole.
    internal static Verdetto Controllanomeallegatofnz(string nome)
    {
        // The first listed extension that matches wins, so list order matters when one extension
        // is a suffix of another.
        string n = nome.ToLowerInvariant();
        foreach (var e in Gloestensionisospette)
            if (n.EndsWith(e))
            {
                // DOPPIA ESTENSIONE: "fattura.pdf.exe". Si finge un documento per ingannare chi apre.
                string radice = n[..^e.Length];
                // The root must itself end in a 2-5 character extension: "fattura.pdf.exe" is
                // level 2, "setup.exe" is level 1.
                if (Regex.IsMatch(radice, @"\.[a-z0-9]{2,5}$"))
                    return new Verdetto { Livello = VerificaMittente.Livellorosso, Modalita = "A", Motivi = new List<string> { "Doppia estensione + eseguibile: inganno probabile (" + e + ")" } };
                return new Verdetto { Livello = VerificaMittente.Livellogiallo, Modalita = "A", Motivi = new List<string> { "Tipo eseguibile o script: " + e } };
            }
        return new Verdetto();
    }

    // CONTROLLA IL TIPO MIME di un allegato: archivi compressi e il tipo binario generico.
    internal static Verdetto Controllatipomimefnz(string tipomime)
    {
        // Parameters such as "; name=x.zip" are dropped before comparing, so only the bare type is
        // matched.
        string t = tipomime.ToLowerInvariant().Split(';')[0].Trim();
        if (Glotipiarchiviosospetti.Contains(t))
            return new Verdetto { Livello = VerificaMittente.Livellogiallo, Modalita = "A", Motivi = new List<string> { "Archivio compresso: verificare il contenuto" } };
        if (t == "application/octet-stream")
            return new Verdetto { Livello = VerificaMittente.Livellogiallo, Modalita = "A", Motivi = new List<string> { "Tipo sconosciuto (binario generico)" } };
        return new Verdetto();
    }

    // DECODIFICA il semaforo "livello:modalita:motivi" nel verdetto che conosce l'interfaccia.
    internal static Verdetto Semaforoaverdettofnz(string semaforo)
    {
        if (semaforo.Length == 0) return new Verdetto();
        // The split is limited to three parts so that colons inside the reasons survive; the
        // reasons are separated by '|'.
        string[] s = semaforo.Split(':', 3);
        // Fewer than three fields, or an empty string, decode as the empty verdict rather than
        // throwing.
        if (s.Length < 3) return new Verdetto();
        // A non-numeric level falls back to 0, which the rest of the code treats as "no finding".
        int livello = int.TryParse(s[0], out int l) ? l : 0;
        var motivi = s[2].Length == 0 ? new List<string>() : s[2].Split('|').ToList();
        return new Verdetto { Livello = livello, Modalita = s[1], Motivi = motivi };
    }

    // IL CONTRARIO: riscrive un verdetto nel formato con cui lo salviamo nell'archivio.
    static string Verdettoasemaforofnz(Verdetto v) =>
        v.Livello + ":" + v.Modalita + ":" + string.Join("|", v.Motivi);

    // ANALIZZA UN MESSAGGIO nella sua integrità (link e allegati) e aggiorna il suo semaforo.
    internal static void Analizzamessaggiofnz(Messaggio m)
    {
        // Niente da fare se entrambe le analisi sono spente.
        if (!Impostazioni.Gloanalisilinkattiva && !Impostazioni.Gloanalisiallegatiattiva) return;

        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        var verdetti = new List<Verdetto>();

        // GIRA TUTTI I LINK (in HTML e testo) UNO PER UNO e accumula i verdetti sospetti.
        if (Impostazioni.Gloanalisilinkattiva)
        {
            // Links found in both the HTML and the text are checked only once, because of the
            // Distinct.
            foreach (string link in Estrailinkhtmlfnz(m.Corpohtml).Concat(Estrailinktestofnz(m.Corpotesto)).Distinct())
            {
                var v = Controllalinkfnz(link);
                if (v.Livello > VerificaMittente.Livelloverde) verdetti.Add(v);
            }
        }

        // GUARDA OGNI ALLEGATO: prima il nome, poi il tipo MIME, e unisce le due letture.
        if (Impostazioni.Gloanalisiallegatiattiva)
        {
            foreach (Allegato a in archivio.Elencaallegatifnz(m.Id))
            {
                // The name check and the MIME check are merged into one verdict per attachment
                // before they are combined with the link verdicts.
                var v = VerificaMittente.Unisciverdettifnz(new List<Verdetto>
                    { Controllanomeallegatofnz(a.Nome), Controllatipomimefnz(a.Tipomime) });
                if (v.Livello > VerificaMittente.Livelloverde) verdetti.Add(v);
            }
        }

        // PESA TUTTO INSIEME: i verdetti uniti diventano il semaforo del messaggio.
        Verdetto finale = verdetti.Count == 0 ? new Verdetto() : VerificaMittente.Unisciverdettifnz(verdetti);
        // Level 0 is stored as an empty string, which the decoder turns back into the empty
        // verdict.
        string semaforo = finale.Livello == VerificaMittente.Livelloverde ? "" : Verdettoasemaforofnz(finale);
        archivio.Impostasemaforofnz(m.Id, semaforo);
    }
}
