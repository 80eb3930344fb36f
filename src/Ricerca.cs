using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace PrileRix;

/// Ambito della ricerca: account e cartella, se valorizzati, limitano la ricerca online.
internal class OpzioneAmbito
{
    internal long Contoid;
    internal long Cartellaid;
    internal string Etichetta = "";
}

/// Motore di ricerca: combina testo, mittente, data di inizio e se non lette nella ricerca online su server IMAP.
internal static class Ricerca
{
    /// Cerca online i messaggi corrispondenti ai criteri nelle cartelle degli account selezionati:
    /// testo (in oggetto, corpo o ovunque secondo l'ambito, parole combinate per AND oppure per OR),
    /// mittente o destinatari, data di inizio e se non lette,
    /// inserendo i nuovi risultati nell'archivio locale e restituendone gli identificatori. Le ricerche
    /// per cartella usano il nome: le cartelle Tutti e Cestino sono escluse con l'ambito generico. La ricerca
    /// si interrompe al raggiungimento del limite massimo configurato.
    internal static async Task<List<long>> Cercaonlinefnz(OpzioneAmbito ambito, string testo, string mittente, long dalmillis, bool conallegati, bool nonlette, bool operatoreor = false, bool esatta = false, int ambitotesto = 0, int ambitoindirizzo = 0, Action<long>? alnuovoid = null, Action<int, int, int, int>? alprogresso = null, Func<bool>? continua = null)
    {
        var trovati = new List<long>();
        var archivio = ArchivioAccesso.Archiviofnz();
        // predicati derivati dal testo, combinati con i criteri
        var predicati = new List<SearchQuery>();
        // Splitting on null separators breaks on any whitespace; empty entries are dropped, so a
        // blank or whitespace-only text yields no words and adds no text predicate.
        var parole = testo.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (parole.Count > 0)
        {
            // le parole sono combinate per AND, oppure per OR con l'operatore OR
            var testiparola = parole.Select<string, SearchQuery>(parola => ambitotesto switch
            {
                // senza ambito il testo va cercato in oggetto, mittente, corpo e destinatari
                1 => SearchQuery.SubjectContains(parola),
                2 => SearchQuery.BodyContains(parola),
                _ => SearchQuery.SubjectContains(parola).Or(SearchQuery.FromContains(parola)).Or(SearchQuery.BodyContains(parola)).Or(SearchQuery.ToContains(parola))
            }).ToList();
            // The word list is non-empty here, so index 0 is safe; for words a, b, c with OR the
            // result is (a OR b) OR c, otherwise (a AND b) AND c.
            var predicatotesto = testiparola[0];
            for (var i = 1; i < testiparola.Count; i++)
                predicatotesto = operatoreor ? predicatotesto.Or(testiparola[i]) : predicatotesto.And(testiparola[i]);
            predicati.Add(predicatotesto);
        }
        if (!string.IsNullOrWhiteSpace(mittente))
        {
            var m = mittente.Trim();
            // Values 1 and 2 search only To or Cc, 3 searches From, To and Cc together, and any
            // other value falls back to From only.
            SearchQuery mittenteq = ambitoindirizzo switch
            {
                1 => SearchQuery.ToContains(m),
                2 => SearchQuery.CcContains(m),
                3 => SearchQuery.FromContains(m).Or(SearchQuery.ToContains(m)).Or(SearchQuery.CcContains(m)),
                _ => SearchQuery.FromContains(m)
            };
            predicati.Add(mittenteq);
        }
        // Zero or a negative value means no start date; the milliseconds are read as Unix epoch
        // time and turned into UTC before the date criterion is built.
        if (dalmillis > 0)
            predicati.Add(SearchQuery.DeliveredAfter(DateTimeOffset.FromUnixTimeMilliseconds(dalmillis).UtcDateTime));
        if (nonlette)
            predicati.Add(SearchQuery.NotSeen);
        // With no text, address, date or unread criterion there is nothing to send, so no account
        // is contacted and the list is empty; the attachment flag alone never starts a search.
        if (predicati.Count == 0)
            return trovati;
        SearchQuery predicato = predicati[0];
        for (var i = 1; i < predicati.Count; i++)
            predicato = predicato.And(predicati[i]);
        // A chosen account id that is not found gives an empty list, so the search ends after
        // reporting zero total folders.
        List<Account> conti = ambito.Contoid != 0 ? (archivio.Contoperidfnz(ambito.Contoid) is Account scelto ? [scelto] : []) : archivio.Elencacontifnz();
        // One filter for the progress total, the folders visited and an account that cannot be
        // reached, so the total agrees with the folders counted as done.
        List<Cartella> Cartelledacercarefnz(long contoid) => archivio.Elencacartellefnz(contoid).Where(k => k.Tipo != "TUTTI" && (ambito.Cartellaid != 0 ? k.Id == ambito.Cartellaid : k.Tipo != "CESTINO")).ToList();
        var cartelletotali = conti.Sum(c => Cartelledacercarefnz(c.Id).Count);
        var cartellefatte = 0;
        alprogresso?.Invoke(cartellefatte, cartelletotali, 0, 0);
        Exception? erroreconto = null;
        foreach (var conto in conti)
        {
            // Both the cancel callback and the result cap are checked before each account and
            // again before each folder, so the list can pass the cap by at most one folder's
            // results.
            if (continua?.Invoke() == false || trovati.Count >= Glolimitemassimoricercaonline)
                break;
            ImapClient? imap = null;
            try
            {
                var password = await Credenziali.Passwordcontofnz(conto);
                // connessione online dedicata invece del servizio di sync, non disturbato dalla ricerca
                imap = await Connessioni.Connettiimapfnz(conto, password);
                var cartelle = Cartelledacercarefnz(conto.Id);
                foreach (var k in cartelle)
                {
                    if (continua?.Invoke() == false || trovati.Count >= Glolimitemassimoricercaonline)
                        break;
                    IMailFolder? cartella = null;
                    try
                    {
                        // The folder is looked up by its stored name, so a folder renamed on the
                        // server since it was saved fails here and is logged and skipped.
                        cartella = await imap.GetFolderAsync(k.Nome);
                        await cartella.OpenAsync(FolderAccess.ReadOnly);
                        var uidrisultato = await cartella.SearchAsync(predicato);
                        // Only the 100 highest UIDs per folder are kept, usually the newest
                        // messages, whatever the result cap.
                        var uidrecenti = uidrisultato.OrderByDescending(u => u.Id).Take(100).ToList();
                        if (uidrecenti.Count > 0)
                        {
                            // solo le intestazioni, senza recuperare il corpo
                            var importati = await cartella.FetchAsync(uidrecenti, Sincronizzazione.Profilointestazionifnz());
                            alprogresso?.Invoke(cartellefatte, cartelletotali, 0, importati.Count);
                            var completati = 0;
                            foreach (var riassunto in importati)
                            {
                                if (continua?.Invoke() == false)
                                    break;
                                completati++;
                                alprogresso?.Invoke(cartellefatte, cartelletotali, completati, importati.Count);
                                // The whole-word check runs only for subject-only searches with at
                                // least one word; other scopes keep the server's substring
                                // matches.
                                if (esatta && ambitotesto == 1 && parole.Count > 0)
                                {
                                    // sul server la ricerca in oggetto è per sottostringa, quindi il confronto
                                    // esatto deve essere re-filtrato in locale
                                    var oggetto = riassunto.Envelope?.Subject ?? "";
                                    // Each word is regex-escaped and wrapped in word boundaries,
                                    // case-insensitive: "ora" matches "Ora di" but not "ancora".
                                    // With OR any word is enough, otherwise all are needed.
                                    if ((operatoreor ? parole.Any(parola => System.Text.RegularExpressions.Regex.IsMatch(oggetto, "\\b" + System.Text.RegularExpressions.Regex.Escape(parola) + "\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) : parole.All(parola => System.Text.RegularExpressions.Regex.IsMatch(oggetto, "\\b" + System.Text.RegularExpressions.Regex.Escape(parola) + "\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))) == false)
                                        continue;
                                }
                                try
                                {
                                    var uid = (long)riassunto.UniqueId.Id;
                                    // A message already stored for this folder and UID is reused,
                                    // not inserted again; its stored attachment flag decides
                                    // whether it counts.
                                    if (archivio.Messaggioperuidfnz(k.Id, uid) is Messaggio esistente)
                                    {
                                        if (!conallegati || esistente.Conallegati)
                                        {
                                            trovati.Add(esistente.Id);
                                            alnuovoid?.Invoke(esistente.Id);
                                        }
                                    }
                                    else
                                    {
                                        var m = Sincronizzazione.Costruiscimessaggiofnz(conto.Id, k.Id, riassunto);
                                        // con il filtro allegati il messaggio senza allegati non viene importato
                                        if (conallegati && !m.Conallegati)
                                            continue;
                                        var nuovo = archivio.Inseriscimessaggiofnz(m);
                                        // Only a positive id is counted as inserted; any other
                                        // return adds nothing.
                                        if (nuovo > 0)
                                        {
                                            trovati.Add(nuovo);
                                            alnuovoid?.Invoke(nuovo);
                                        }
                                    }
                                }
                                catch (Exception em) { Credenziali.Registralogfnz("Cercaonlinefnz", "messaggio", "errore", em.GetType().Name); }
                            }
                        }
                    }
                    catch (Exception ek) { Credenziali.Registralogfnz("Cercaonlinefnz", k.Nome, "errore", ek.GetType().Name); }
                    finally
                    {
                        try { if (cartella is not null && cartella.IsOpen) await cartella.CloseAsync(); }
                        catch (Exception) { }  // sessione già chiusa o in errore: il conteggio va comunque aggiornato
                        // The counter goes up even when the folder failed or was cancelled, so
                        // progress can reach the total.
                        cartellefatte++;
                        alprogresso?.Invoke(cartellefatte, cartelletotali, 0, 0);
                    }
                }
            }
            catch (Exception econto)
            {
                Credenziali.Registralogfnz("Cercaonlinefnz", $"account {conto.Id}", "errore", econto.GetType().Name);
                // An account that could not be reached counts its folders as done, so progress still reaches the total.
                cartellefatte += Cartelledacercarefnz(conto.Id).Count;
                alprogresso?.Invoke(cartellefatte, cartelletotali, 0, 0);
                erroreconto = econto;
            }
            finally
            {
                // Each account gets its own connection, released here even after an error, before
                // the next account.
                if (imap is not null) { try { imap.Dispose(); } catch (Exception) { } }
            }
        }
        // An account that could not be searched is reported once the others are done: its results
        // are not "none".
        if (erroreconto is not null) throw erroreconto;
        return trovati;
    }

    /// <summary>Righe per blocco della ricerca locale nell'archivio.</summary>
    internal static int Glodimensionebloccoricerca = 50;
    internal static int Glolimitemassimoricercaonline = 500;
}
