using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit.Utils;

namespace PrileRix;

/// <summary>Mail programmata: una bozza accodata per l'invio a un'ora prestabilita.</summary>
internal class Programmata
{
    public long Id;
    public long Contoid;
    public long Datainvio;        // prossimo tentativo di invio (ms Unix)
    public int Tentativi;
    /// <summary>
    /// Holds one of the Glostati* constants of InvioProgrammato.
    /// </summary>
    public string Stato = InvioProgrammato.Glostatiinattesa;
    public string Messageid = "";
    public string Dati = "";      // bozza in JSON
    public bool Notificato;
}

/// <summary>
/// Row lifecycle: inattesa -&gt; ininvio -&gt; inviata, or back to inattesa for a retry, or
/// fallita.
/// </summary>
internal static class InvioProgrammato
{
    internal const string Glostatiinattesa = "inattesa";
    internal const string Glostatiininvio = "ininvio";
    internal const string Glostatiinviata = "inviata";
    internal const string Glostatifallita = "fallita";
    internal const string Glostatiannullata = "annullata";

    /// <summary>Riapre la Bozza da una riga del programmatore.</summary>
    internal static Bozza Bozzadaprogrammatafnz(Programmata p) =>
        Invio.Bozzadadbfnz(new BozzaDb { Id = 0, Contoid = p.Contoid, Dati = p.Dati });

    /// <summary>Gli allegati della bozza vengono copiati in una cartella dedicata della mail programmata;
    /// a invio effettuato la cartella viene cancellata.</summary>
    private static List<AllegatoBozza> Copiaallegatiperprogrammazionefnz(Bozza b)
    {
        // With no attachments no folder is created, which matches the early return in the cleanup.
        if (b.Allegati.Count == 0) return [];
        var cartella = Path.Combine(Archivio.Cartelladatifnz(), "mailprogrammate", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(cartella);
        var copie = new List<AllegatoBozza>();
        foreach (var a in b.Allegati)
        {
            try
            {
                var dest = Path.Combine(cartella, a.Nome);
                // On a name clash inside the folder, a GUID prefix keeps both files instead of
                // overwriting one.
                if (File.Exists(dest)) dest = Path.Combine(cartella, Guid.NewGuid().ToString("N") + "_" + a.Nome);
                File.Copy(a.Uri, dest, true);
                copie.Add(new AllegatoBozza(dest, a.Nome, a.Mime, a.Dimensione));
            }
            catch (Exception ex)
            {
                Credenziali.Registralogfnz(nameof(Copiaallegatiperprogrammazionefnz), "copia " + a.Nome, "errore", ex.GetType().Name);
                // Without the copy the mail is not scheduled: the draft stays as it is, attachment included, and the
                // copies made so far go.
                Directory.Delete(cartella, true);
                throw new InvalidOperationException("allegato " + a.Nome + " non leggibile", ex);
            }
        }
        return copie;
    }

    internal static void Pulisciallegatiprogrammatafnz(Programmata p)
    {
        try
        {
            var b = Bozzadaprogrammatafnz(p);
            if (b.Allegati.Count == 0) return;
            // Every copy is placed in one per-message folder, so the first attachment's directory
            // is that whole folder and deleting it recursively removes all copies.
            var cartella = Path.GetDirectoryName(b.Allegati[0].Uri);
            if (cartella != null && Directory.Exists(cartella)) Directory.Delete(cartella, true);
        }
        catch (Exception ex) { Credenziali.Registralogfnz(nameof(Pulisciallegatiprogrammatafnz), "pulizia id " + p.Id.ToString(), "errore", ex.GetType().Name); }
    }

    /// <summary>Accoda una bozza per l'invio all'ora indicata e cancella la bozza di origine.</summary>
    internal static void Programmamailfnz(Bozza b, long idbozzaoriginale, DateTimeOffset datainvio)
    {
        // A new Bozza is built so that its attachment paths point to the private copies and not to
        // the original draft's files.
        var copia = new Bozza
        {
            Contoid = b.Contoid, A = b.A, Cc = b.Cc, Ccn = b.Ccn, Oggetto = b.Oggetto, Testo = b.Testo,
            Inrispostaa = b.Inrispostaa, Riferimenti = b.Riferimenti, Firmapgp = b.Firmapgp, Cifrapgp = b.Cifrapgp,
        };
        copia.Allegati.AddRange(Copiaallegatiperprogrammazionefnz(b));
        var archivio = ArchivioAccesso.Archiviofnz();
        archivio.Salvaprogrammatafnz(b.Contoid, datainvio.ToUnixTimeMilliseconds(), Invio.Bozzajsonfnz(copia));
        // The original draft is deleted only after the scheduled row has been saved. An id of 0
        // means there is no stored draft to remove.
        if (idbozzaoriginale != 0) archivio.Eliminabozzafnz(idbozzaoriginale);
    }

    /// <summary>Controlla se la cartella Inviata del conto contiene gia' un messaggio con quel Message-Id.</summary>
    private static async Task<bool> Giamessaggioinviatofnz(Account conto, string messageid)
    {
        var archivio = ArchivioAccesso.Archiviofnz();
        var cartella = archivio.Cartellapertipofnz(conto.Id, "SENT");
        if (cartella == null) return false;
        ImapClient? imap = null;
        try
        {
            var password = await Credenziali.Passwordcontofnz(conto);
            imap = await Connessioni.Connettiimapfnz(conto, password, false);
            var inviata = await imap.GetFolderAsync(cartella.Nome);
            await inviata.OpenAsync(FolderAccess.ReadOnly);
            var trovati = await inviata.SearchAsync(SearchQuery.HeaderContains("Message-Id", messageid));
            return trovati.Count > 0;
        }
        catch (Exception ex) { Credenziali.Registralogfnz(nameof(Giamessaggioinviatofnz), "ricerca Message-Id", "errore", ex.GetType().Name); return false; }
        finally { try { imap?.Dispose(); } catch (Exception) { } }
    }

    /// <summary>Invia una mail programmata: prima assicura l'idempotenza col Message-Id salvato (un crash dopo
    /// l'invio reale lascerebbe altrimenti la mail inviata due volte), poi SMTP e aggiornamento della riga.</summary>
    internal static async Task<bool> Inviamailprogrammatafnz(Programmata p)
    {
        var archivio = ArchivioAccesso.Archiviofnz();
        var conto = archivio.Contoperidfnz(p.Contoid);
        // If the account is missing, the row fails at once with no retry, since a later attempt
        // could not succeed either.
        if (conto == null)
        {
            archivio.Aggiornastatoprogrammatafnz(p.Id, Glostatifallita);
            Credenziali.Registralogfnz(nameof(Inviamailprogrammatafnz), "invio id " + p.Id.ToString(), "errore", "account " + p.Contoid.ToString() + " non trovato");
            return false;
        }
        // The Message-Id is created only once and saved before the row becomes "ininvio" and
        // before any send. A retry after a crash then reuses the same id, so the Sent folder
        // lookup can recognise a message that already went out.
        var messageid = p.Messageid.Length > 0 ? p.Messageid : MimeUtils.GenerateMessageId(conto.Smtphost);
        if (messageid != p.Messageid) archivio.Aggiornamessageidprogrammatafnz(p.Id, messageid);
        archivio.Aggiornastatoprogrammatafnz(p.Id, Glostatiininvio);
        try
        {
            // Any error in the Sent lookup (connection, login, missing folder) counts as "not
            // found", so the send goes ahead anyway.
            if (await Giamessaggioinviatofnz(conto, messageid))
            {
                archivio.Aggiornastatoprogrammatafnz(p.Id, Glostatiinviata);
                Pulisciallegatiprogrammatafnz(p);
                Credenziali.Registralogfnz(nameof(Inviamailprogrammatafnz), "invio id " + p.Id.ToString(), "ok", "gia' presente in Inviata (recupero da crash)");
                return true;
            }
            var b = Bozzadaprogrammatafnz(p);
            await Invio.Inviamessaggiofnz(conto, b, messageid);
            archivio.Aggiornastatoprogrammatafnz(p.Id, Glostatiinviata);
            Pulisciallegatiprogrammatafnz(p);
            Credenziali.Registralogfnz(nameof(Inviamailprogrammatafnz), "invio id " + p.Id.ToString(), "ok", conto.Indirizzo + " -> " + b.A);
            return true;
        }
        catch (Exception ex)
        {
            Credenziali.Registralogfnz(nameof(Inviamailprogrammatafnz), "invio id " + p.Id.ToString(), "errore", ex.GetType().Name);
            var tentativi = p.Tentativi + 1;
            // Once the attempt count reaches Gloinviodifferitotentativi, the row is marked failed
            // and Datainvio is left as it was. Otherwise it goes back to waiting, with the next
            // attempt set to now plus the retry interval in minutes.
            if (tentativi >= Impostazioni.Gloinviodifferitotentativi)
                archivio.Aggiornaretryprogrammatafnz(p.Id, tentativi, p.Datainvio, Glostatifallita);
            else
                archivio.Aggiornaretryprogrammatafnz(p.Id, tentativi,
                    DateTimeOffset.UtcNow.AddMinutes(Impostazioni.Gloinviodifferitointervallotentativimin).ToUnixTimeMilliseconds(),
                    Glostatiinattesa);
            return false;
        }
    }

    /// <summary>All'avvio una riga rimasta "ininvio" (chiusura o crash durante un invio) torna "inattesa"; il
    /// Message-Id salvato mantiene il riprovo idempotente.</summary>
    internal static void Recuperainvioprogrammatoaavviofnz()
    {
        var archivio = ArchivioAccesso.Archiviofnz();
        // Only rows left in "ininvio" are reset. Rows that are waiting, sent, failed or cancelled
        // are left untouched.
        foreach (var p in archivio.Elencaprogrammatefnz().Where(x => x.Stato == Glostatiininvio))
            archivio.Aggiornastatoprogrammatafnz(p.Id, Glostatiinattesa);
    }
}
