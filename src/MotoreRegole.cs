/*
 * Rules are lists of conditions and actions on messages. Each condition compares one message
 * field, lowercased, with its value, and a rule needs all of them (TUTTE) or just one.
 * Applicaregolefnz runs the active rules in the order the archive returns them, runs the actions
 * of each rule that matches, and stops after a matching rule with Fermazione set. The fixed spam
 * rule keeps its sender list as the semicolon-joined value of its first condition. The bulk
 * methods first collect every archived message on a worker thread, then report progress through
 * Gloavanzamentoregole and by incrementing Sincronizzazione.Gloaggiornamento.
 */
using System.Text.RegularExpressions;

namespace PrileRix;

// REGOLE DEL CLIENT: condizioni ("se è così") e azioni ("fai questo") sui messaggi.

internal class Regola
{
    public long Id;
    public string Nome = "";
    public bool Attiva = true;

    // TUTTE = devono valere tutte le condizioni, altrimenti ne basta una.
    public string Combinazione = "TUTTE";

    // FERMAZIONE = "Non applicare le regole successive" (come in molti client e-mail).
    public bool Fermazione;
    public int Ordine;
    /// <summary>
    /// Marks the spam rule. Every spam method below uses the first rule returned with this flag
    /// set.
    /// </summary>
    public bool Fissa;
    public List<CondizioneRegola> Condizioni = new List<CondizioneRegola>();
    public List<AzioneRegola> Azioni = new List<AzioneRegola>();
}

internal class CondizioneRegola
{
    public long Id;
    public long Regolaid;
    /// <summary>
    /// Must be one of the names handled in Valutacondizionefnz; any other name yields an empty
    /// field value.
    /// </summary>
    public string Campo = "";

    // Come la confronta: contiene, uguale, inizia con, maggiore, minore e simili.
    public string Operatore = "";
    /// <summary>
    /// For IN_ELENCO this holds several entries separated by semicolons.
    /// </summary>
    public string Valore = "";
}

internal class AzioneRegola
{
    public long Id;
    public long Regolaid;

    // SPOSTA, ETICHETTA, INOLTRA, SEGNA_LETTO, ELIMINA, SPAM e simili.
    public string Tipo = "";
    /// <summary>
    /// Holds the folder name for SPOSTA, the recipient for INOLTRA, and "importante" or "1" for
    /// ETICHETTA.
    /// </summary>
    public string Valore1 = "";
    public string Valore2 = "";
}

internal class AvanzamentoRegole
{
    /// <summary>
    /// Set true while a bulk run is under way; its final snapshot sets it false.
    /// </summary>
    public bool Attivo;
    public int Fatte;
    public int Totali;
    public int Tocchi;  // Messaggi su cui hanno agito le regole.
    public string Fase = "";  // applicazione.
}

internal static class MotoreRegole
{
    // STATO DELL'APPLICAZIONE DELLE REGOLE, letto dall'interfaccia.
    internal static AvanzamentoRegole Gloavanzamentoregole = new AvanzamentoRegole();

    // RICHIESTA DI INTERRUZIONE dell'applicazione delle regole a tutta la posta.
    internal static bool Gloregolefermarichiesta = false;

    // Valuta una condizione sul messaggio: il campo scelto soddisfa l'operatore?
    internal static bool Valutacondizionefnz(CondizioneRegola c, Messaggio m, Account a, ArchivioDb archivio)
    {
        // Both sides are lowercased, so every text comparison below ignores case. REGEX instead
        // takes the unlowered pattern and uses IgnoreCase.
        string valore = c.Valore.ToLowerInvariant();
        // DIMENSIONE and DATA are turned into text so the numeric operators can parse them. An
        // unknown field gives "", which CONTIENE matches only when the value is also empty.
        string campovalore = c.Campo switch
        {
            "MITTENTE" => m.Mittente.ToLowerInvariant(),
            "DESTINATARIO" => m.Destinatari.ToLowerInvariant(),
            "CC" => m.Cc.ToLowerInvariant(),
            "OGGETTO" => m.Oggetto.ToLowerInvariant(),
            "CORPO" => m.Corpotesto.ToLowerInvariant(),
            "ACCOUNT" => a.Indirizzo.ToLowerInvariant(),
            "DIMENSIONE" => m.Dimensione.ToString(),
            "DATA" => m.Dataora.ToString(),
            "SEMAFORO" => archivio.Semaforopermessaggiofnz(m.Id).ToLowerInvariant(),
            "ALLEGATO" => m.Conallegati ? "si" : "no",
            _ => "",
        };

        return c.Operatore switch
        {
            "CONTIENE" => campovalore.Contains(valore),
            "NON_CONTIENE" => !campovalore.Contains(valore),
            "UGUALE" => campovalore == valore,
            "INIZIA_CON" => campovalore.StartsWith(valore, StringComparison.Ordinal),
            "FINISCE_CON" => campovalore.EndsWith(valore, StringComparison.Ordinal),
            "REGEX" => Regexsicurafnz(c.Valore, campovalore),
            "MAGGIORE" => long.TryParse(campovalore, out long n) && n > (long.TryParse(valore, out long v) ? v : 0L),
            "MINORE" => long.TryParse(campovalore, out long n2) && n2 < (long.TryParse(valore, out long v2) ? v2 : long.MaxValue),
            "IN_ELENCO" => c.Valore.Split(';').Select(v => v.Trim().ToLowerInvariant()).Where(v => v.Length > 0).Any(v => campovalore.Contains(v)),
            _ => false,
        };
    }

    // CONFRONTO REGEX SICURO: nessun errore se l'espressione non è valida.
    static bool Regexsicurafnz(string modello, string campovalore)
    {
        // An invalid pattern makes Regex throw, and that case counts as no match instead of
        // stopping the rule pass.
        try { return Regex.IsMatch(campovalore, modello, RegexOptions.IgnoreCase); }
        catch (Exception) { return false; }
    }

    // Dice se una regola vale per il messaggio: tutte le condizioni, o almeno una.
    internal static bool Regolasoddisfattafnz(Regola r, Messaggio m, Account a, ArchivioDb archivio)
    {
        // A rule with no conditions never matches, so its actions cannot run on every message by
        // default.
        if (r.Condizioni.Count == 0) return false;
        return r.Combinazione == "TUTTE"
            ? r.Condizioni.All(c => Valutacondizionefnz(c, m, a, archivio))
            : r.Condizioni.Any(c => Valutacondizionefnz(c, m, a, archivio));
    }

    // APPLICA L'AZIONE DELLA REGOLA al messaggio; gli errori finiscono nel registro.
    internal static void Eseguiazioneregolafnz(AzioneRegola az, Messaggio m, Account a, ArchivioDb archivio)
    {
        try
        {
            // An unknown Tipo does nothing.
            switch (az.Tipo)
            {
                case "SPOSTA":
                    // The folder name can match either the internal name or the display name, and
                    // the first folder that matches wins.
                    var destinazione = archivio.Elencacartellefnz(a.Id).FirstOrDefault(c => c.Nome == az.Valore1 || c.Nomevisibile == az.Valore1);
                    // No move happens when the message is already in the target folder or the
                    // folder does not exist.
                    if (destinazione is not null && destinazione.Id != m.Cartellaid)
                        AzioniMessaggio.Spostamessaggiofnz(m, destinazione);
                    break;

                case "SEGNA_LETTO":
                    AzioniMessaggio.Segnalalettofnz(m, true);
                    break;

                case "SEGNA_IMPORTANTE":
                    AzioniMessaggio.Segnalacontrassegnofnz(m, true);
                    break;

                case "ETICHETTA":
                    // ETICHETTA sets the flag when Valore1 is "importante" or "1" and clears it
                    // for any other value.
                    AzioniMessaggio.Segnalacontrassegnofnz(m, az.Valore1 == "importante" || az.Valore1 == "1");
                    break;

                case "ELIMINA":
                    AzioniMessaggio.Eliminamessaggioserverfnz(m);
                    break;

                case "SPAM":
                    // The spam folder is found by its type, not by its name, so renaming it does
                    // not break this action.
                    var spam = archivio.Cartellapertipofnz(a.Id, "SPAM");
                    if (spam is not null && spam.Id != m.Cartellaid)
                        AzioniMessaggio.Spostamessaggiofnz(m, spam);
                    break;

                case "INOLTRA":
                    // The forward draft gets Valore1 as its only recipient. The send runs later
                    // through Lanciasicurofnz, so the catch below covers only building the draft.
                    var bozza = Invio.Preparabozzafnz(m, "inoltra");
                    bozza.A = az.Valore1;
                    AzioniMessaggio.Lanciasicurofnz("Eseguiazioneregolafnz.INOLTRA", async () =>
                    {
                        await Invio.Inviamessaggiofnz(a, bozza, null);
                    });
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only the type name of the exception is logged, not its message.
            Credenziali.Registralogfnz("Eseguiazioneregolafnz", az.Tipo, "errore", ex.GetType().Name);
        }
    }

    // APPLICA LE REGOLE ATTIVE a un messaggio, nell'ordine, fino a una regola che ferma le altre.
    internal static void Applicaregolefnz(Messaggio m, Account a)
    {
        // A global switch turns off automatic rules for incoming messages.
        if (!Impostazioni.Gloregoleattive) return;

        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        // Rules run in the order Elencoregolefnz returns them; Ordine is not used for sorting
        // here.
        var regole = archivio.Elencoregolefnz().Where(r => r.Attiva).ToList();
        foreach (var r in regole)
        {
            if (!Regolasoddisfattafnz(r, m, a, archivio)) continue;
            foreach (var az in r.Azioni) Eseguiazioneregolafnz(az, m, a, archivio);
            if (r.Fermazione) break;  // Si smette se la regola ferma le successive.
        }
    }

    // CREA LA REGOLA FISSA DELLO SPAM se non esiste: mittenti in elenco spostati nello spam.
    internal static void Assicuraregolaspamfnz()
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        // Returns early if any fixed rule exists, so repeated calls create only one spam rule.
        Regola? spam = archivio.Elencoregolefnz().FirstOrDefault(r => r.Fissa);
        if (spam is not null) return;

        var regola = new Regola { Nome = "Spam (fissa)", Attiva = true, Combinazione = "TUTTE", Fermazione = false, Ordine = 0, Fissa = true };
        // The rule is saved once to get its id, then saved again with a condition and an action
        // that carry that id in Regolaid.
        long rid = archivio.Salvaregolafnz(regola);
        regola.Id = rid;
        // An empty list makes IN_ELENCO match nothing, so the new rule moves no mail until senders
        // are added.
        regola.Condizioni = new List<CondizioneRegola> { new CondizioneRegola { Regolaid = rid, Campo = "MITTENTE", Operatore = "IN_ELENCO", Valore = "" } };
        regola.Azioni = new List<AzioneRegola> { new AzioneRegola { Regolaid = rid, Tipo = "SPAM", Valore1 = "", Valore2 = "" } };
        archivio.Salvaregolafnz(regola);
    }

    // ELENCO DEI MITTENTI SPAM: sta nella condizione della regola fissa.
    internal static List<string> Elencomittentispamfnz()
    {
        Regola? regolaspam = ArchivioAccesso.Archiviofnz().Elencoregolefnz().FirstOrDefault(r => r.Fissa);
        // A missing rule or condition gives an empty list.
        string valore = regolaspam?.Condizioni.FirstOrDefault()?.Valore ?? "";
        return valore.Split(';').Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
    }

    internal static bool Mittenteinelencospamfnz(string indirizzo)
    {
        string cercato = indirizzo.Trim().ToLowerInvariant();
        if (cercato.Length == 0) return false;
        // The match is exact after trimming and ignores case, unlike IN_ELENCO, which matches
        // substrings.
        return Elencomittentispamfnz().Any(v => v.ToLowerInvariant() == cercato);
    }

    internal static void Aggiungimittentespamfnz(string indirizzo)
    {
        string indirizzopulito = indirizzo.Trim();
        if (indirizzopulito.Length == 0 || Mittenteinelencospamfnz(indirizzopulito)) return;

        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        Regola? regola = archivio.Elencoregolefnz().FirstOrDefault(r => r.Fissa);
        if (regola is null) return;

        var elenco = Elencomittentispamfnz();
        elenco.Add(indirizzopulito);
        // If the rule has no conditions, a MITTENTE/IN_ELENCO condition is created.
        var condizione = regola.Condizioni.FirstOrDefault() ?? new CondizioneRegola { Regolaid = regola.Id, Campo = "MITTENTE", Operatore = "IN_ELENCO" };
        condizione.Valore = string.Join(";", elenco);
        // The condition list is replaced by this single condition, so any other conditions on the
        // fixed rule are dropped.
        regola.Condizioni = new List<CondizioneRegola> { condizione };
        archivio.Salvaregolafnz(regola);
    }

    internal static void Rimuovimittentespamfnz(string indirizzo)
    {
        string indirizzopulito = indirizzo.Trim().ToLowerInvariant();
        if (indirizzopulito.Length == 0) return;

        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        Regola? regola = archivio.Elencoregolefnz().FirstOrDefault(r => r.Fissa);
        CondizioneRegola? condizione = regola?.Condizioni.FirstOrDefault();
        if (regola is null || condizione is null) return;

        // Removes every entry equal to the address when case is ignored.
        var elenco = Elencomittentispamfnz().Where(v => v.ToLowerInvariant() != indirizzopulito).ToList();
        condizione.Valore = string.Join(";", elenco);
        regola.Condizioni = new List<CondizioneRegola> { condizione };
        archivio.Salvaregolafnz(regola);
    }

    // ANTEPRIMA: conta i messaggi archiviati e quanti di essi verrebbero toccati dalle regole attive.
    internal static async Task<(int Messaggi, int Tocchi)> Anteprimaregolesullamailfnz()
    {
        // Runs on a worker thread. A message counts once if any active rule matches it; Fermazione
        // is ignored and no action is run.
        return await Task.Run(() =>
        {
            ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
            var regole = archivio.Elencoregolefnz().Where(r => r.Attiva).ToList();
            var account = archivio.Elencacontifnz();
            int totale = 0, tocchi = 0;
            foreach (var a in account)
            {
                foreach (var c in archivio.Elencacartellefnz(a.Id))
                {
                    var messaggi = archivio.Elencamessaggifnz(c.Id, int.MaxValue, 0);
                    totale += messaggi.Count;
                    foreach (var m in messaggi)
                    {
                        if (regole.Any(r => Regolasoddisfattafnz(r, m, a, archivio))) tocchi++;
                    }
                }
            }
            return (totale, tocchi);
        });
    }

    // APPLICA LE REGOLE A TUTTI I MESSAGGI ARCHIVIATI (aggiorna l'avanzamento ogni 50).
    internal static async Task Applicaregoleatuttalamailfnz()
    {
        // The stop flag is cleared at the start, so a stop requested before this call has no
        // effect.
        Gloregolefermarichiesta = false;
        await Task.Run(() =>
        {
            ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
            var regole = archivio.Elencoregolefnz().Where(r => r.Attiva).ToList();
            var account = archivio.Elencacontifnz();

            // RACCOGLI PRIMA L'ELENCO COMPLETO: messaggio + suo account.
            var messaggi = new List<(Messaggio M, Account A)>();
            foreach (var a in account)
            {
                foreach (var c in archivio.Elencacartellefnz(a.Id))
                {
                    foreach (var m in archivio.Elencamessaggifnz(c.Id, int.MaxValue, 0))
                        messaggi.Add((m, a));
                }
            }

            // Messages that arrive after the list is collected are not processed in this run.
            int totali = messaggi.Count;
            int fatte = 0, tocchi = 0;
            Gloavanzamentoregole = new AvanzamentoRegole { Attivo = true, Fase = "applicazione", Fatte = 0, Totali = totali, Tocchi = 0 };
            Sincronizzazione.Gloaggiornamento++;

            foreach (var par in messaggi)
            {
                // The stop flag is checked before each message; actions already run on earlier
                // messages stay in place.
                if (Gloregolefermarichiesta) break;

                bool toccato = false;
                foreach (var r in regole)
                {
                    if (!Regolasoddisfattafnz(r, par.M, par.A, archivio)) continue;
                    foreach (var az in r.Azioni) Eseguiazioneregolafnz(az, par.M, par.A, archivio);
                    // A message counts as touched when a rule matches, even if its actions changed
                    // nothing, such as a move to the folder it is already in.
                    toccato = true;
                    if (r.Fermazione) break;
                }

                if (toccato) tocchi++;
                fatte++;
                // With 120 messages, progress is published at 50, 100 and 120, which keeps UI
                // refreshes rare.
                if (fatte % 50 == 0 || fatte == totali)
                {
                    Gloavanzamentoregole = new AvanzamentoRegole { Attivo = true, Fase = "applicazione", Fatte = fatte, Totali = totali, Tocchi = tocchi };
                    Sincronizzazione.Gloaggiornamento++;
                }
            }

            // After a stop, the final snapshot shows Attivo false with Fatte below Totali.
            Gloavanzamentoregole = new AvanzamentoRegole { Attivo = false, Fase = "applicazione", Fatte = fatte, Totali = totali, Tocchi = tocchi };
            Sincronizzazione.Gloaggiornamento++;
        });
    }
}
