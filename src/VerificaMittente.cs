using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PrileRix;

/// <summary>
/// Verifica del mittente a due livelli: modalita "A" (leggera) riusa l'Authentication-Results gia'
/// presente nell'intestazione della mail e il confronto di dominio contro la lista dei mittenti
/// fidati, con un livello intermedio di "sospetto" per domini vicini (distanza di Levenshtein) a
/// quelli fidati; modalita "B" (a fondo, su richiesta) riesegue i tre controlli SPF/DKIM/DMARC
/// interrogando direttamente il DNS per i record pubblicati.
/// </summary>
internal static class VerificaMittente
{
    internal const int Livelloverde = 0;

    internal const int Livellogiallo = 1;

    internal const int Livellorosso = 2;

    /// <summary>Avanzamento dell'ultima verifica a fondo, campo statico condiviso da tutte le
    /// verifiche in corso</summary>
    internal static AvanzamentoVerificaMittente Gloavanzamentoverificamittente = new();

    /// <summary>Mittenti fidati predefiniti, costruiti una volta al lancio</summary>
    private static readonly List<string> Glomittentifidaticostruiti =
    [
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "hotmail.it", "live.com",
        "msn.com", "yahoo.com", "yahoo.it", "libero.it", "virgilio.it", "alice.it", "tim.it",
        "poste.it", "posteitaliane.it", "aruba.it", "pec.it", "legalmail.it", "icloud.com",
        "me.com", "protonmail.com", "proton.me", "gmx.com", "gmx.it", "zoho.com"
    ];

    private static readonly List<string> Glosuffissidoppi =
    [
        "co.uk", "org.uk", "me.uk", "ac.uk", "gov.uk", "ltd.uk", "plc.uk", "co.jp", "ne.jp",
        "or.jp", "ac.jp", "go.jp", "co.kr", "co.in", "net.in", "org.in", "com.br", "net.br",
        "org.br", "com.au", "net.au", "org.au", "edu.au", "gov.au", "co.nz", "net.nz", "org.nz",
        "com.cn", "net.cn", "org.cn", "com.hk", "org.hk", "co.za", "org.za", "com.mx", "com.ar",
        "com.tr", "com.sg"
    ];

    internal static bool Attivafnz(long contoid)
    {
        return Impostazioni.Leggibooldoppiofnz(
            "verificaattiva", Impostazioni.Gloverificamittenteattiva, contoid);
    }

    internal static bool Automaticaafondofnz(long contoid, double dimensionemegabyte)
    {
        bool attivaautomatica = Impostazioni.Leggibooldoppiofnz(
            "verificamodobauto", Impostazioni.Gloverificamodobautomatica, contoid);
        int soglia = Impostazioni.Leggiintdoppiofnz(
            "verificasogliamb", Impostazioni.Gloverificasogliamb, contoid);
        return attivaautomatica && dimensionemegabyte <= soglia;
    }

    /// <summary>Elenco completo dei mittenti fidati: quelli predefiniti piu' quelli aggiunti
    /// dall'utente nelle impostazioni, questi ultimi in minuscolo</summary>
    internal static List<string> Elencomittentifidatifnz()
    {
        IEnumerable<string> personalizzati = Impostazioni.Glomittentifidati
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => d.ToLowerInvariant());
        return [.. Glomittentifidaticostruiti.Concat(personalizzati).Distinct()];
    }

    internal static int Livellopeggiorefnz(int a, int b)
    {
        // Il livello piu' alto vince: verde < giallo < rosso, e l'escalation puo' solo peggiorare
        return a >= b ? a : b;
    }

    internal static Verdetto Unisciverdettifnz(List<Verdetto> parziali)
    {
        var combinato = new Verdetto();
        foreach (Verdetto p in parziali)
        {
            combinato.Livello = Livellopeggiorefnz(combinato.Livello, p.Livello);
            if (p.Modalita == "B")
            {
                combinato.Modalita = "B";
            }
            combinato.Motivi.AddRange(p.Motivi);
        }
        return combinato;
    }

    /// <summary>Riconduce un dominio al suo dominio organizzativo ("registrabile"), per
    /// confrontare mittenti veri ma serviti da host di invio diversi: "mail.example.com",
    /// "mx.example.com" e "example.com" sono la stessa organizzazione; "gmail.com" e
    /// "google.com" no. Deliberatamente semplificata rispetto alla Public Suffix List completa:
    /// gestisce solo un elenco fisso dei suffissi a due parole piu' comuni</summary>
    internal static string Dominioorganizzativofnz(string dominio)
    {
        string pulito = dominio.ToLowerInvariant().Trim().TrimEnd('.');
        string[] parti = pulito.Split('.');
        if (parti.Length <= 2)
        {
            return pulito;
        }
        string ultimidue = string.Join(".", parti.Skip(parti.Length - 2));
        if (Glosuffissidoppi.Contains(ultimidue) && parti.Length >= 3)
        {
            return string.Join(".", parti.Skip(parti.Length - 3));
        }
        return ultimidue;
    }

    internal static int Distanzalevenshteinfnz(string primo, string secondo)
    {
        int r = primo.Length + 1, c = secondo.Length + 1;
        int[,] m = new int[r, c];
        for (int i = 0; i < r; i++)
        {
            m[i, 0] = i;
        }
        for (int j = 0; j < c; j++)
        {
            m[0, j] = j;
        }
        for (int i = 1; i < r; i++)
        {
            for (int j = 1; j < c; j++)
            {
                int costo = primo[i - 1] == secondo[j - 1] ? 0 : 1;
                m[i, j] = Math.Min(Math.Min(m[i - 1, j] + 1, m[i, j - 1] + 1), m[i - 1, j - 1] + costo);
            }
        }
        return m[r - 1, c - 1];
    }

    /// <summary>Cerca tra i dominii fidati uno troppo simile ma non identico al dominio del
    /// mittente (anche dopo la riconduzione al dominio organizzativo, cosi' gli host di invio
    /// non contano): la soglia di Levenshtein (1 se il fidato e' corto, 2 se lungo) e' il
    /// compromesso tra "gmai.com" (un carattere mancante -> sospetto) e due aziende diverse
    /// che casualmente differiscono per qualche lettera. Restituisce null se non c'e' un
    /// candidato abbastanza vicino da considerarlo sospetto</summary>
    internal static string? Dominiosospettosimilarefnz(string dominiomittente, List<string> elencofidati)
    {
        string organizzativomittente = Dominioorganizzativofnz(dominiomittente);
        foreach (string fidato in elencofidati)
        {
            string organizzativofidato = Dominioorganizzativofnz(fidato);
            if (organizzativomittente == organizzativofidato)
            {
                continue; // gia' gestito come dominio fidato a monte
            }
            int distanza = Distanzalevenshteinfnz(organizzativomittente, organizzativofidato);
            int soglia = organizzativofidato.Length <= 8 ? 1 : 2;
            if (distanza >= 1 && distanza <= soglia)
            {
                return organizzativofidato;
            }
        }
        return null;
    }

    /// <summary>Estrae il dominio dall'indirizzo del mittente, gestendo sia il formato
    /// "Nome <utente@dominio>" sia un indirizzo nudo</summary>
    internal static string Estraidominiomittentefnz(string mittente)
    {
        Match tra = Regex.Match(mittente, @"<([^@>]+)@([^>]+)>");
        if (tra.Success)
        {
            return tra.Groups[2].Value.ToLowerInvariant().Trim();
        }
        Match nudo = Regex.Match(mittente, @"([^@\s]+)@([^@\s]+)");
        return nudo.Success ? nudo.Groups[2].Value.ToLowerInvariant().Trim() : "";
    }

    /// <summary>Cerca un valore di autenticazione (spf=pass, dkim=fail, dmarc=pass...) dentro la
    /// prima intestazione Authentication-Results delle intestazioni grezze, righe di
    /// continuazione comprese</summary>
    internal static string? Valoreautenticazionericevutafnz(string intestazionigrezze, string chiave)
    {
        Match record = Regex.Match(intestazionigrezze,
            @"^Authentication-Results:.*?(?=\r?\n[^ \t]|\z)",
            RegexOptions.Multiline | RegexOptions.Singleline);
        if (!record.Success)
        {
            return null;
        }
        Match v = Regex.Match(record.Value, chiave + @"=(\w+)",
            RegexOptions.IgnoreCase);
        return v.Success ? v.Groups[1].Value.ToLowerInvariant() : null;
    }

    private static Verdetto Verdettoesitofnz(string risultato, string etichetta)
    {
        return risultato switch
        {
            "pass" => new Verdetto { Livello = Livelloverde, Modalita = "A", Motivi = { $"{etichetta} superato" } },
            "fail" => new Verdetto { Livello = Livellorosso, Modalita = "A", Motivi = { $"{etichetta} non superato" } },
            // softfail/neutral/none/temperror/permerror: il test non ha dato un esito netto
            _ => new Verdetto { Livello = Livellogiallo, Modalita = "A", Motivi = { $"{etichetta}: esito debole o incerto" } },
        };
    }

    /// <summary>Modalita "A": legge l'Authentication-Results dell'intestazione (o ne fa a meno se
    /// il server ha omesso quel campo) e confronta il dominio del mittente con i fidati. Un
    /// mittente nella lista dei fidati chiude subito l'analisi se il DMARC ricevuto e' superato
    /// (il dominio nel From e' allineato e non contraffatto): chi scrive da un dominio gia'
    /// conosciuto non va penalizzato per un SPF imperfetto. Senza quell'esito il dominio fidato
    /// da solo non prova nulla e valgono gli altri risultati</summary>
    internal static Verdetto Verificaleggerafnz(string mittente, string intestazionigrezze)
    {
        string dominiomittente = Estraidominiomittentefnz(mittente);
        if (dominiomittente.Length == 0)
        {
            return new Verdetto { Livello = Livellogiallo, Modalita = "A", Motivi = { "indirizzo del mittente non valido o assente" } };
        }

        string? spf = Valoreautenticazionericevutafnz(intestazionigrezze, "spf");
        string? dkim = Valoreautenticazionericevutafnz(intestazionigrezze, "dkim");
        string? dmarc = Valoreautenticazionericevutafnz(intestazionigrezze, "dmarc");

        List<string> elencofidati = Elencomittentifidatifnz();
        if (elencofidati.Any(f => Dominioorganizzativofnz(dominiomittente) == Dominioorganizzativofnz(f))
            && dmarc == "pass")
        {
            return new Verdetto { Livello = Livelloverde, Modalita = "A", Motivi = { $"dominio fidato ({dominiomittente})" } };
        }

        string? quasiFidato = Dominiosospettosimilarefnz(dominiomittente, elencofidati);
        if (quasiFidato is not null)
        {
            return new Verdetto
            {
                Livello = Livellorosso,
                Modalita = "A",
                Motivi = { $"dominio '{dominiomittente}' sospettosamente simile al dominio fidato '{quasiFidato}'" }
            };
        }

        var parziali = new List<Verdetto>();
        if (spf is not null)
        {
            parziali.Add(Verdettoesitofnz(spf, "SPF"));
        }
        if (dkim is not null)
        {
            parziali.Add(Verdettoesitofnz(dkim, "DKIM"));
        }
        if (dmarc is not null)
        {
            parziali.Add(Verdettoesitofnz(dmarc, "DMARC"));
        }

        if (parziali.Count == 0)
        {
            return new Verdetto { Livello = Livellogiallo, Modalita = "A", Motivi = { "nessuna informazione di autenticazione disponibile" } };
        }
        return Unisciverdettifnz(parziali);
    }

    /// <summary>Testo dell'avanzamento della verifica a fondo (operazione lenta perche' ogni
    /// controllo passa dal DNS): "SPF (0 di 3)" ecc, da mostrare sul pulsante per non far
    /// sembrare la finestra bloccata su una rete lenta</summary>
    internal static string Testoavanzamentoverificamittentefnz(AvanzamentoVerificaMittente av)
    {
        return av.Totali <= 0
            ? "Verifica a fondo in corso..."
            : $"Verifica a fondo: {av.Fase} ({av.Fatte} di {av.Totali})";
    }

    /// <summary>Estrae il dominio della busta SMTP (Return-Path) dalle intestazioni grezze,
    /// quando presente e valido; in alternativa ripiega sul dominio predefinito passato</summary>
    internal static string Estraidominioritornopercorsofnz(string intestazionigrezze, string dominiopredefinito)
    {
        Match rp = Regex.Match(intestazionigrezze, @"(?i)Return-Path:\s*<([^>]*)>");
        if (!rp.Success)
        {
            return dominiopredefinito;
        }
        string bustasmtp = rp.Groups[1].Value;
        int chiocciola = bustasmtp.LastIndexOf('@');
        string dominio = chiocciola >= 0 ? bustasmtp[(chiocciola + 1)..].Trim().ToLowerInvariant() : "";
        return dominio.Length > 0 ? dominio : dominiopredefinito;
    }

    /// <summary>Estrae dominio (d=) e selettore (s=) dal testo che parte dall'intestazione
    /// DKIM-Signature (al massimo 2000 caratteri), non da tutte le intestazioni</summary>
    internal static (string dominio, string selettore)? Estraidkimfnz(string intestazionigrezze)
    {
        int indice = intestazionigrezze.IndexOf("DKIM-Signature", StringComparison.OrdinalIgnoreCase);
        if (indice < 0)
        {
            return null;
        }
        string intestazione = intestazionigrezze[indice..Math.Min(intestazionigrezze.Length, indice + 2000)];
        Match d = Regex.Match(intestazione, @"(?i)[;\s]d=([a-zA-Z0-9.\-]+)");
        Match s = Regex.Match(intestazione, @"(?i)[;\s]s=([a-zA-Z0-9.\-]+)");
        if (!d.Success || !s.Success)
        {
            return null;
        }
        return (d.Groups[1].Value.Trim().ToLowerInvariant().TrimEnd(';'), s.Groups[1].Value.Trim().ToLowerInvariant().TrimEnd(';'));
    }

    /// <summary>Modalita "B", controllo SPF: interroga il record TXT del dominio di invio
    /// indicato</summary>
    internal static async Task<Verdetto> Verificaspfafondofnz(string dominiospf)
    {
        List<string> risposte = await DnsLeggero.Interrogadnsfnz(dominiospf, DnsLeggero.Glotipodnstxt);
        string? spf = risposte.FirstOrDefault(r => r.Contains("v=spf1", StringComparison.OrdinalIgnoreCase));
        if (spf is null)
        {
            return new Verdetto { Livello = Livellogiallo, Modalita = "B", Motivi = { "SPF: il dominio non pubblica nessun record SPF" } };
        }
        if (spf.Contains("-all", StringComparison.OrdinalIgnoreCase))
        {
            return new Verdetto { Livello = Livelloverde, Modalita = "B", Motivi = { "SPF: record pubblicato con politica restrittiva (-all)" } };
        }
        if (spf.Contains("~all", StringComparison.OrdinalIgnoreCase) || spf.Contains("?all", StringComparison.OrdinalIgnoreCase))
        {
            return new Verdetto { Livello = Livellogiallo, Modalita = "B", Motivi = { "SPF: record pubblicato ma con politica permissiva (~all/?all)" } };
        }
        return new Verdetto { Livello = Livellogiallo, Modalita = "B", Motivi = { "SPF: record pubblicato senza una clausola finale (all) chiara" } };
    }

    /// <summary>Modalita "B", controllo DKIM: legge dominio e selettore dalla firma della mail e
    /// cerca il record pubblico del selettore, <c>selettore._domainkey.dominio</c>.
    /// Non e' un verificatore crittografico completo, ma distingue "il dominio ha una chiave
    /// pubblica pubblicata" da "assente o revocata"</summary>
    internal static async Task<Verdetto> Verificadkimafondofnz(string intestazionigrezze)
    {
        (string dominio, string selettore)? dkim = Estraidkimfnz(intestazionigrezze);
        if (dkim is null)
        {
            return new Verdetto { Livello = Livellogiallo, Modalita = "B", Motivi = { "DKIM: nessuna firma presente nella mail" } };
        }
        string nome = $"{dkim.Value.selettore}._domainkey.{dkim.Value.dominio}";
        List<string> risposte = await DnsLeggero.Interrogadnsfnz(nome, DnsLeggero.Glotipodnstxt);
        string? record = risposte.FirstOrDefault(r => r.Contains("p=", StringComparison.OrdinalIgnoreCase));
        if (record is null)
        {
            return new Verdetto { Livello = Livellorosso, Modalita = "B", Motivi = { "DKIM: chiave pubblica del selettore assente o revocata, la firma non e' verificabile" } };
        }
        Match chiave = Regex.Match(record, @"(?i)p=([a-zA-Z0-9+/=]*)");
        if (!chiave.Success || chiave.Groups[1].Value.Length == 0)
        {
            return new Verdetto { Livello = Livellorosso, Modalita = "B", Motivi = { "DKIM: chiave pubblica del selettore revocata (valore vuoto)" } };
        }
        return new Verdetto { Livello = Livelloverde, Modalita = "B", Motivi = { "DKIM: chiave pubblica del selettore trovata nel DNS" } };
    }

    /// <summary>Modalita "B", controllo DMARC: legge il record di politica del dominio
    /// organizzativo del mittente, con una sola query sul dominio principale</summary>
    internal static async Task<Verdetto> Verificadmarcafondofnz(string dominiomittente)
    {
        string organizzativo = Dominioorganizzativofnz(dominiomittente);
        List<string> risposte = await DnsLeggero.Interrogadnsfnz("_dmarc." + organizzativo, DnsLeggero.Glotipodnstxt);
        string? dmarc = risposte.FirstOrDefault(r => r.Contains("v=DMARC1", StringComparison.OrdinalIgnoreCase));
        if (dmarc is null)
        {
            return new Verdetto { Livello = Livellogiallo, Modalita = "B", Motivi = { "DMARC: il dominio non pubblica nessuna politica" } };
        }
        Match politica = Regex.Match(dmarc, @"(?i)p=(\w+)");
        string p = politica.Success ? politica.Groups[1].Value.ToLowerInvariant() : "";
        if (p == "reject" || p == "quarantine")
        {
            return new Verdetto { Livello = Livelloverde, Modalita = "B", Motivi = { $"DMARC: politica pubblicata e restrittiva ({p})" } };
        }
        if (p == "none")
        {
            return new Verdetto { Livello = Livellogiallo, Modalita = "B", Motivi = { "DMARC: politica pubblicata ma permissiva (p=none)" } };
        }
        return new Verdetto { Livello = Livellogiallo, Modalita = "B", Motivi = { "DMARC: politica dichiarata non riconosciuta" } };
    }

    /// <summary>Modalita "B": interroga il DNS su SPF (dominio del Return-Path se presente),
    /// DKIM e DMARC, aggiornando l'avanzamento, e combina i tre esiti</summary>
    internal static async Task<Verdetto> Verificaafondofnz(string mittente, string intestazionigrezze)
    {
        string dominiomittente = Estraidominiomittentefnz(mittente);
        if (dominiomittente.Length == 0)
        {
            return new Verdetto { Livello = Livellogiallo, Modalita = "B", Motivi = { "Indirizzo del mittente non valido o assente" } };
        }

        Gloavanzamentoverificamittente = new AvanzamentoVerificaMittente { Incorso = true, Fase = "SPF", Fatte = 0, Totali = 3 };
        Verdetto spf = await Verificaspfafondofnz(Estraidominioritornopercorsofnz(intestazionigrezze, dominiomittente));
        Gloavanzamentoverificamittente = new AvanzamentoVerificaMittente { Incorso = true, Fase = "DKIM", Fatte = 1, Totali = 3 };
        Verdetto dkim = await Verificadkimafondofnz(intestazionigrezze);
        Gloavanzamentoverificamittente = new AvanzamentoVerificaMittente { Incorso = true, Fase = "DMARC", Fatte = 2, Totali = 3 };
        Verdetto dmarc = await Verificadmarcafondofnz(dominiomittente);
        Gloavanzamentoverificamittente = new AvanzamentoVerificaMittente { Incorso = false, Fase = "", Fatte = 3, Totali = 3 };

        return Unisciverdettifnz([spf, dkim, dmarc]);
    }

    /// <summary>Colore del punto/badge secondo il livello del verdetto: riusa Glocoloreok/
    /// Glocoloreavviso/Glocoloreerrore del tema</summary>
    internal static Color Coloreverdettofnz(int livello)
    {
        return livello switch
        {
            Livelloverde => Tema.Glocoloreok,
            Livellorosso => Tema.Glocoloreerrore,
            _ => Tema.Glocoloreavviso,
        };
    }

    internal static string Etichettaverdettofnz(Verdetto? verdetto)
    {
        if (verdetto is null)
        {
            return "Mittente non ancora verificato";
        }
        if (verdetto.Livello == Livelloverde)
        {
            return "Mittente verificato";
        }
        if (verdetto.Livello == Livellorosso)
        {
            return "Mittente sospetto";
        }
        return verdetto.Modalita == "B" ? "Verifica a fondo: parzialmente superata" : "Mittente non verificato a fondo";
    }

    /// <summary>Blocco con l'esito della verifica: etichetta dell'esito, eventuali motivi
    /// leggibili e, se la verifica e' attiva nelle impostazioni, il pulsante "Verifica a fondo"
    /// (che mostra lo stato di avanzamento mentre gira)</summary>
    internal static Control Costruiscibloccofnz(Verdetto? verdetto, bool verificando, long contoid, Action alrichiedifnz)
    {
        var r = new FlowLayoutPanel {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Color.Transparent,
            Padding = new Padding(14, 2, 14, 6),
        };

        var rigaesito = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            BackColor = Color.Transparent,
        };
        var puntoEtich = new Panel {
            Width = 10,
            Height = 10,
            Margin = new Padding(0, 5, 6, 0),
            BackColor = verdetto is null ? Tema.Glocoloretestoattenuato : Coloreverdettofnz(verdetto.Livello),
        };
        var lab = Componenti.Creaetichettafnz(
            verificando ? Testoavanzamentoverificamittentefnz(Gloavanzamentoverificamittente) : Etichettaverdettofnz(verdetto),
            null,
            false,
            null,
            null,
            null,
            null,
            null,
            false);
        lab.Padding = new Padding(0, 2, 0, 0);
        rigaesito.Controls.Add(puntoEtich);
        rigaesito.Controls.Add(lab);
        r.Controls.Add(rigaesito);

        if (verdetto is not null && verdetto.Motivi.Count > 0)
        {
            string dettaglio = string.Join(" - ", verdetto.Motivi);
            var labDettaglio = Componenti.Creaetichettafnz(
                dettaglio, null, false, Tema.Glocoloretestoattenuato, null,
                new Padding(16, 0, 0, 4), new Size(420, 0), null, false);
            r.Controls.Add(labDettaglio);
        }

        if (Attivafnz(contoid))
        {
            string testoperbottone = verificando
                ? Testoavanzamentoverificamittentefnz(Gloavanzamentoverificamittente)
                : "Verifica a fondo il mittente";
            var bottone = Componenti.Creapulsantetestofnz(testoperbottone, Tema.Glocoloreaccento, alrichiedifnz);
            bottone.Enabled = !verificando;
            bottone.Margin = new Padding(0, 2, 0, 0);
            r.Controls.Add(bottone);
        }

        return r;
    }

    /// <summary>Piccolo badge colorato per la riga del mittente nella lista mail: niente testo,
    /// il colore da solo vale da segnalazione visiva</summary>
    internal static Control Creapuntinofnz(Verdetto? verdetto)
    {
        return new Panel {
            Width = 8,
            Height = 8,
            Margin = new Padding(0, 6, 4, 0),
            BackColor = verdetto is null ? Color.Transparent : Coloreverdettofnz(verdetto.Livello),
        };
    }
}

internal class AvanzamentoVerificaMittente
{
    internal bool Incorso;

    internal int Fatte;

    internal int Totali;

    internal string Fase = "";
}

/// <summary>Client DNS minimale (query UDP, solo record di tipo A/TXT/MX), senza dipendenze
/// esterne. Non implementa cache ne' ripiego su TCP: serve alla verifica del mittente, non e'
/// un resolver di produzione completo</summary>
internal static class DnsLeggero
{
    internal static int Glodnstentativi = 2;

    internal static long Glodnsattesainiziale = 400L;

    internal static long Glodnsattesamassima = 1500L;

    internal static int Glodnstimeoutms = 3000;

    /// <summary>Server DNS pubblici aggiunti in coda a quelli di sistema, per quando questi non
    /// rispondono (per esempio proxy aziendali che bloccano le query UDP verso l'esterno); la variabile
    /// d'ambiente PRILERIX_DNS, letta all'avvio, li sostituisce entrambi</summary>
    internal static string Glodnsserverpubblicoprimario = Environment.GetEnvironmentVariable("PRILERIX_DNS") ?? "1.1.1.1";

    internal static string Glodnsserverpubblicosecondario = Environment.GetEnvironmentVariable("PRILERIX_DNS") ?? "8.8.8.8";

    internal static int Glodnsporta = 53;

    internal static int Glotipodnsa = 1;

    internal static int Glotipodnsmx = 15;

    internal static int Glotipodnstxt = 16;

    internal static List<string> Serverdnsretefnz()
    {
        var server = new List<string>();
        try
        {
            foreach (var rete in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (rete.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || rete.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (System.Net.IPAddress dns in rete.GetIPProperties().DnsAddresses)
                {
                    if (dns.AddressFamily == AddressFamily.InterNetwork)
                    {
                        server.Add(dns.ToString());
                    }
                }
            }
        }
        catch (Exception e)
        {
            Credenziali.Registralogfnz("Serverdnsretefnz", "lettura DNS di rete", "errore", e.GetType().Name);
        }
        server.Add(Glodnsserverpubblicoprimario);
        server.Add(Glodnsserverpubblicosecondario);
        return [.. server.Distinct()];
    }

    internal static byte[] Costruiscidomandadnsfnz(string dominio, int tipo)
    {
        var dati = new List<byte>();
        int id = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 65536);
        dati.Add((byte)(id >> 8));
        dati.Add((byte)(id & 0xFF));
        dati.Add(0x01);
        dati.Add(0x00);
        dati.Add(0x00);
        dati.Add(0x01);
        dati.Add(0); dati.Add(0); dati.Add(0); dati.Add(0); dati.Add(0); dati.Add(0);
        foreach (string parte in dominio.Trim().TrimEnd('.').Split('.'))
        {
            byte[] etichetta = System.Text.Encoding.ASCII.GetBytes(parte);
            dati.Add((byte)etichetta.Length);
            dati.AddRange(etichetta);
        }
        dati.Add(0x00);
        dati.Add((byte)(tipo >> 8));
        dati.Add((byte)(tipo & 0xFF));
        dati.Add(0x00);
        dati.Add(0x01);
        return dati.ToArray();
    }

    /// <summary>Decodifica un nome di dominio nella risposta DNS, compressione inclusa
    /// (riferimenti tramite puntatori a 0xC0, come da RFC 1035). Restituisce anche la
    /// posizione subito dopo il nome: se il nome era compresso e' quella successiva al
    /// primo puntatore, non la fine del nome a cui il puntatore rimanda</summary>
    internal static (string Testo, int Posizione) Decodificanomednsfnz(byte[] dati, int posizioneiniziale)
    {
        var etichette = new List<string>();
        int pos = posizioneiniziale;
        int posprecedenteasalto = -1;
        int sicurezza = 0;
        while (pos < dati.Length && sicurezza < 20)
        {
            int lunghezza = dati[pos];
            if (lunghezza == 0)
            {
                pos++;
                break;
            }
            if ((lunghezza & 0xC0) == 0xC0)
            {
                if (posprecedenteasalto < 0)
                {
                    posprecedenteasalto = pos + 2;
                }
                pos = ((lunghezza & 0x3F) << 8) | dati[pos + 1];
                sicurezza++;
                continue;
            }
            pos++;
            if (pos + lunghezza > dati.Length)
            {
                break;
            }
            etichette.Add(System.Text.Encoding.ASCII.GetString(dati, pos, lunghezza));
            pos += lunghezza;
        }
        int posfinale = posprecedenteasalto >= 0 ? posprecedenteasalto : pos;
        return (string.Join(".", etichette), posfinale);
    }

    internal static async Task<byte[]> Interrogaudpfnz(string server, byte[] domanda)
    {
        using var socket = new UdpClient();
        var destinazione = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(server), Glodnsporta);
        await socket.SendAsync(domanda, domanda.Length, destinazione);
        var ricezione = socket.ReceiveAsync();
        var sonda = await Task.WhenAny(ricezione, Task.Delay(Glodnstimeoutms));
        if (!ReferenceEquals(sonda, ricezione))
        {
            throw new TimeoutException($"Nessuna risposta DNS da {server}");
        }
        return ricezione.Result.Buffer;
    }

    internal static List<string> Analizzarispostadnsfnz(byte[] dati, int tipo)
    {
        var risultato = new List<string>();
        if (dati.Length < 12)
        {
            return risultato;
        }
        int nresponses = (dati[6] << 8) | dati[7];
        int nqueries = (dati[4] << 8) | dati[5];
        int indice = 12;
        for (int i = 0; i < nqueries; i++)
        {
            indice = Decodificanomednsfnz(dati, indice).Posizione + 4;
        }
        for (int i = 0; i < nresponses; i++)
        {
            if (indice >= dati.Length)
            {
                break;
            }
            indice = Decodificanomednsfnz(dati, indice).Posizione;
            if (indice + 10 > dati.Length)
            {
                break;
            }
            int rtype = (dati[indice] << 8) | dati[indice + 1];
            indice += 8;
            int rdlength = (dati[indice] << 8) | dati[indice + 1];
            indice += 2;
            if (indice + rdlength > dati.Length)
            {
                break;
            }
            if (rtype == tipo)
            {
                if (tipo == Glotipodnstxt)
                {
                    var sb = new System.Text.StringBuilder();
                    int fine = indice + rdlength;
                    int pos = indice;
                    while (pos < fine)
                    {
                        int lungo = dati[pos];
                        pos++;
                        if (pos + lungo > fine)
                        {
                            break;
                        }
                        sb.Append(System.Text.Encoding.ASCII.GetString(dati, pos, lungo));
                        pos += lungo;
                    }
                    risultato.Add(sb.ToString());
                }
                else if (tipo == Glotipodnsmx)
                {
                    (string nomeMx, int _) = Decodificanomednsfnz(dati, indice + 2);
                    risultato.Add(nomeMx);
                }
                else if (tipo == Glotipodnsa && rdlength == 4)
                {
                    risultato.Add($"{dati[indice]}.{dati[indice + 1]}.{dati[indice + 2]}.{dati[indice + 3]}");
                }
            }
            indice += rdlength;
        }
        return risultato;
    }

    internal static async Task<List<string>> Interrogadnsfnz(string dominio, int tipo)
    {
        byte[] domanda = Costruiscidomandadnsfnz(dominio, tipo);
        bool risposta = false;
        foreach (string server in Serverdnsretefnz())
        {
            try
            {
                byte[] dati = await Credenziali.Eseguiconriprovefnz(Glodnstentativi, Glodnsattesainiziale, Glodnsattesamassima,
                    "Interrogadnsfnz", () => Interrogaudpfnz(server, domanda));
                // Solo NOERROR o NXDOMAIN dicono se il record c'e'; SERVFAIL o REFUSED (un resolver che non
                // raggiunge la rete) non sono una risposta, ne' lo e' una troncata (TC: oltre i 512 byte dell'UDP)
                risposta |= (dati[2] & 0x02) == 0 && (dati[3] & 0x0F) is 0 or 3;
                List<string> risultato = Analizzarispostadnsfnz(dati, tipo);
                if (risultato.Count > 0)
                {
                    return risultato;
                }
            }
            catch (Exception ex)
            {
                Credenziali.Registralogfnz("Interrogadnsfnz", $"server {server} dominio {dominio}", "errore", ex.GetType().Name);
            }
        }
        // Senza nessuna risposta il record non risulta assente: l'esito resta indeterminato
        return risposta ? [] : throw new TimeoutException($"Nessun server DNS ha risposto per {dominio}");
    }
}
