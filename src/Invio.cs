using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using MailKit;
using MimeKit;
using MimeKit.Utils;

namespace PrileRix;

/// <summary>
/// Bozze e invio: la bozza come JSON nell'archivio, risposte e inoltri preparati da un messaggio, firma
/// dell'account, pesi e limiti degli allegati, e l'invio SMTP con la copia in Inviata.
/// </summary>
internal static class Invio
{
    /// <summary>Testo fisso che apre la parte inoltrata: l'editor lo cerca per rimettere la firma prima.</summary>
    internal const string Gloseparatoreinoltro = "\n\n---------- Messaggio inoltrato ----------\n";

    /// <summary>Testo fisso che apre la citazione della risposta; costante perche' l'editor lo cerca.</summary>
    internal const string Gloattribuzionerisposta = "\n\n---------- Messaggio originale ----------\n";

    /// <summary>Separatore della firma in testo, secondo l'uso della posta ("-- ").</summary>
    private const string Glosegnofirma = "\n\n-- \n";

    internal static string Bozzajsonfnz(Bozza b)
    {
        var allegati = new JsonArray();
        foreach (AllegatoBozza al in b.Allegati)
            allegati.Add(new JsonObject { ["uri"] = al.Uri, ["nome"] = al.Nome, ["mime"] = al.Mime, ["dimensione"] = al.Dimensione });
        var link = new JsonArray();
        foreach (string nome in b.Inattesalink) link.Add(nome);
        return new JsonObject
        {
            ["a"] = b.A, ["cc"] = b.Cc, ["ccn"] = b.Ccn, ["oggetto"] = b.Oggetto, ["testo"] = b.Testo,
            ["allegatidaoriginale"] = b.Allegatidaoriginale, ["cursorinizio"] = b.Cursorinizio, ["focoa"] = b.Focoa,
            ["inrispostaa"] = b.Inrispostaa, ["riferimenti"] = b.Riferimenti, ["firmapgp"] = b.Firmapgp, ["cifrapgp"] = b.Cifrapgp,
            ["allegati"] = allegati, ["inattesalink"] = link
        }.ToJsonString();
    }

    /// <summary>Riapre una bozza salvata; Id e conto vengono dalla riga, il resto dal JSON.</summary>
    internal static Bozza Bozzadadbfnz(BozzaDb db)
    {
        var b = new Bozza { Id = db.Id, Contoid = db.Contoid };
        JsonObject? o = null;
        try { o = JsonNode.Parse(db.Dati)?.AsObject(); }
        catch (Exception e) { Credenziali.Registralogfnz("Bozzadadbfnz", "lettura bozza " + db.Id, "errore", e.GetType().Name); }
        if (o == null) return b;
        string Testofnz(string k) => o[k]?.GetValue<string>() ?? "";
        bool Boolfnz(string k) => o[k]?.GetValue<bool>() ?? false;
        b.A = Testofnz("a"); b.Cc = Testofnz("cc"); b.Ccn = Testofnz("ccn"); b.Oggetto = Testofnz("oggetto"); b.Testo = Testofnz("testo");
        b.Allegatidaoriginale = o["allegatidaoriginale"]?.GetValue<long>() ?? 0;
        b.Cursorinizio = Boolfnz("cursorinizio"); b.Focoa = Boolfnz("focoa");
        b.Inrispostaa = Testofnz("inrispostaa"); b.Riferimenti = Testofnz("riferimenti");
        b.Firmapgp = Boolfnz("firmapgp"); b.Cifrapgp = Boolfnz("cifrapgp");
        foreach (JsonNode? al in o["allegati"]?.AsArray() ?? new JsonArray())
            b.Allegati.Add(new AllegatoBozza(al?["uri"]?.GetValue<string>() ?? "", al?["nome"]?.GetValue<string>() ?? "",
                al?["mime"]?.GetValue<string>() ?? "", al?["dimensione"]?.GetValue<long>() ?? 0));
        foreach (JsonNode? nome in o["inattesalink"]?.AsArray() ?? new JsonArray())
            b.Inattesalink.Add(nome?.GetValue<string>() ?? "");
        return b;
    }

    /// <summary>Bozza nuova dell'account: il testo porta gia' la firma automatica, la firma e la cifratura PGP partono dai valori del conto.</summary>
    internal static Bozza Nuovabozzafnz(long contoid)
    {
        Account? conto = ArchivioAccesso.Archiviofnz().Contoperidfnz(contoid);
        var b = new Bozza { Contoid = contoid, Testo = Testofirmamailfnz(conto) };
        (b.Firmapgp, b.Cifrapgp) = MotoreCifratura.Inizialivaloritogglefirmacifrafnz(conto!);
        return b;
    }

    /// <summary>Vuota se destinatari, oggetto e allegati mancano e il testo, tolta la firma automatica, e' bianco.</summary>
    internal static bool Bozzavuotafnz(Bozza b, string firmaautomatica)
    {
        string testo = firmaautomatica.Length > 0 ? b.Testo.Replace(firmaautomatica, "") : b.Testo;
        return string.IsNullOrWhiteSpace(b.A) && string.IsNullOrWhiteSpace(b.Cc) && string.IsNullOrWhiteSpace(b.Ccn)
            && string.IsNullOrWhiteSpace(b.Oggetto) && b.Allegati.Count == 0 && string.IsNullOrWhiteSpace(testo);
    }

    /// <summary>Null se la bozza si puo' inviare; altrimenti il messaggio per l'editor.</summary>
    internal static string? Controllabozzafnz(Bozza b)
    {
        List<string> tutti = Rubrica.Separaindirizzifnz(b.A + "," + b.Cc + "," + b.Ccn);
        if (tutti.Count == 0) return "Inserisci almeno un destinatario.";
        string? errato = tutti.FirstOrDefault(d => !Rubrica.Indirizzovalidofnz(Rubrica.Soloindirizzofnz(d)));
        return errato != null ? "Indirizzo non valido: " + errato : null;
    }

    /// <summary>Firma HTML dell'account, o quella generale se l'account non ne ha una.</summary>
    internal static string Firmaaccountfnz(Account? conto)
    {
        if (conto == null) return "";
        return conto.Firma.Trim().Length > 0 ? conto.Firma : Impostazioni.Glofirmagenerale;
    }

    /// <summary>Marcatore della firma nel testo della bozza: la firma in testo semplice dopo "-- "; vuoto senza firma.</summary>
    internal static string Testofirmamailfnz(Account? conto)
    {
        string firma = AzioniMessaggio.Htmlatestofnz(Firmaaccountfnz(conto)).Trim();
        return firma.Length > 0 ? Glosegnofirma + firma : "";
    }

    /// <summary>Risposta, risposta a tutti o inoltro di un messaggio, come bozza dell'account del messaggio.</summary>
    internal static Bozza Preparabozzafnz(Messaggio m, string azione)
    {
        Account? conto = ArchivioAccesso.Archiviofnz().Contoperidfnz(m.Contoid);
        string proprio = (conto?.Indirizzo ?? "").Trim().ToLowerInvariant();
        var b = new Bozza { Contoid = m.Contoid };
        (b.Firmapgp, b.Cifrapgp) = MotoreCifratura.Inizialivaloritogglefirmacifrafnz(conto!);
        string corpo = m.Corpotesto.Length > 0 ? m.Corpotesto : AzioniMessaggio.Htmlatestofnz(m.Corpohtml);
        string intestazione = "Da: " + m.Mittente + "\nData: " + Stampa.Formatadatalungafnz(m.Dataora) + "\nA: " + m.Destinatari
            + (m.Cc.Length > 0 ? "\nCc: " + m.Cc : "") + "\nOggetto: " + m.Oggetto + "\n\n";
        if (azione == "inoltra")
        {
            b.Oggetto = Prefissofnz("Fwd: ", m.Oggetto);
            b.Testo = Testofirmamailfnz(conto) + Gloseparatoreinoltro + intestazione + corpo;
            b.Allegatidaoriginale = m.Id;
            b.Focoa = true;
            return b;
        }
        var destinatari = new List<string> { m.Mittente };
        if (azione == "rispondiatutti") destinatari.AddRange(Rubrica.Separaindirizzifnz(m.Destinatari + "," + m.Cc));
        // Ognuno una volta sola, senza l'indirizzo dell'account stesso.
        var visti = new HashSet<string>();
        b.A = string.Join(", ", destinatari.Where(d =>
        {
            string indirizzo = Rubrica.Soloindirizzofnz(d).ToLowerInvariant();
            return indirizzo.Length > 0 && (indirizzo != proprio || d == m.Mittente) && visti.Add(indirizzo);
        }));
        b.Oggetto = Prefissofnz("Re: ", m.Oggetto);
        b.Inrispostaa = m.Messageid;
        b.Riferimenti = m.Messageid;
        b.Testo = Testofirmamailfnz(conto) + Gloattribuzionerisposta + intestazione
            + string.Join("\n", corpo.Replace("\r\n", "\n").Split('\n').Select(riga => "> " + riga));
        b.Cursorinizio = true;
        return b;
    }

    /// <summary>"Re: "/"Fwd: " davanti all'oggetto, se non c'e' gia'.</summary>
    private static string Prefissofnz(string prefisso, string oggetto) =>
        oggetto.StartsWith(prefisso.Trim(), StringComparison.OrdinalIgnoreCase) ? oggetto : prefisso + oggetto;

    /// <summary>Scarica gli allegati del messaggio originale e li aggiunge alla bozza.</summary>
    internal static async Task Importaallegatioriginalefnz(Bozza b, long messaggioid)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        Messaggio? m = archivio.Messaggioperidfnz(messaggioid);
        if (m == null) return;
        foreach (Allegato al in archivio.Elencaallegatifnz(messaggioid))
        {
            string percorso = await AzioniMessaggio.Scaricaallegatofnz(m, al);
            lock (b.Allegati) b.Allegati.Add(new AllegatoBozza(percorso, al.Nome, al.Tipomime, al.Dimensione));
        }
    }

    /// <summary>
    /// Invia la bozza dall'account: MIME con allegati, firma e cifratura PGP se chieste, SMTP, copia in Inviata se il
    /// conto la salva, e conteggio degli invii di ogni destinatario. Gli errori arrivano al chiamante.
    /// </summary>
    internal static async Task Inviamessaggiofnz(Account conto, Bozza b, string? messageid)
    {
        if (b.Allegatidaoriginale != 0)
        {
            await Importaallegatioriginalefnz(b, b.Allegatidaoriginale);
            b.Allegatidaoriginale = 0;
        }
        var messaggio = new MimeMessage();
        messaggio.From.Add(new MailboxAddress(conto.Nome, conto.Indirizzo));
        messaggio.To.AddRange(Indirizzifnz(b.A));
        messaggio.Cc.AddRange(Indirizzifnz(b.Cc));
        messaggio.Bcc.AddRange(Indirizzifnz(b.Ccn));
        messaggio.Subject = b.Oggetto;
        messaggio.Date = DateTimeOffset.Now;
        messaggio.MessageId = messageid ?? MimeUtils.GenerateMessageId(conto.Smtphost);
        if (b.Inrispostaa.Length > 0) messaggio.InReplyTo = b.Inrispostaa;
        foreach (string riferimento in b.Riferimenti.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)) messaggio.References.Add(riferimento);
        // Testo semplice com'e' scritto; la versione HTML porta la firma HTML al posto del marcatore.
        string marcatore = Testofirmamailfnz(conto);
        int posizione = marcatore.Length > 0 ? b.Testo.IndexOf(marcatore, StringComparison.Ordinal) : -1;
        string Htmlfnz(string testo) => WebUtility.HtmlEncode(testo).Replace("\r\n", "\n").Replace("\n", "<br>");
        var corpo = new BodyBuilder
        {
            TextBody = b.Testo,
            HtmlBody = posizione < 0 ? Htmlfnz(b.Testo)
                : Htmlfnz(b.Testo.Substring(0, posizione)) + "<br><br>" + Firmaaccountfnz(conto) + Htmlfnz(b.Testo.Substring(posizione + marcatore.Length)),
        };
        foreach (AllegatoBozza al in b.Allegati)
            corpo.Attachments.Add(al.Nome.Length > 0 ? al.Nome : Path.GetFileName(al.Uri), File.ReadAllBytes(al.Uri),
                ContentType.TryParse(al.Mime, out ContentType? tipo) ? tipo : new ContentType("application", "octet-stream"));
        messaggio.Body = corpo.ToMessageBody();
        List<MailboxAddress> tutti = messaggio.To.Mailboxes.Concat(messaggio.Cc.Mailboxes).Concat(messaggio.Bcc.Mailboxes).ToList();
        List<string> destinatari = tutti.Select(d => d.Address.ToLowerInvariant()).ToList();
        if (b.Firmapgp)
            messaggio = await MotoreCifratura.Firmamessaggiofnz(messaggio, conto.Id) ?? throw new InvalidOperationException("Firma PGP non riuscita: controlla la chiave privata dell'account.");
        if (b.Cifrapgp)
            messaggio = await MotoreCifratura.Ciframessaggiofnz(messaggio, destinatari, conto.Id) ?? throw new InvalidOperationException("Cifratura PGP non riuscita: serve la chiave pubblica di ogni destinatario.");
        string password = await Credenziali.Passwordcontofnz(conto);
        using (var smtp = await Connessioni.Connettismtpfnz(conto, password))
        {
            await smtp.SendAsync(messaggio);
            await smtp.DisconnectAsync(true);
        }
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        Cartella? inviata = conto.Salvainviata ? archivio.Cartellapertipofnz(conto.Id, "SENT") : null;
        if (inviata != null)
        {
            // The mail has already gone: a copy that Inviata does not take is only logged, so the send
            // does not fail and is not made again.
            try
            {
                using var imap = await Connessioni.Connettiimapfnz(conto, password);
                IMailFolder cartella = await imap.GetFolderAsync(inviata.Nome);
                await cartella.AppendAsync(messaggio, MessageFlags.Seen);
                await imap.DisconnectAsync(true);
            }
            catch (Exception eccezione)
            {
                Credenziali.Registralogfnz("Inviamessaggiofnz", "copia in Inviata", "errore", eccezione.GetType().Name);
            }
        }
        foreach (MailboxAddress d in tutti)
            archivio.Incrementafrequenzainviofnz(d.Address.ToLowerInvariant(), d.Name ?? "");
    }

    private static IEnumerable<InternetAddress> Indirizzifnz(string elenco) =>
        Rubrica.Separaindirizzifnz(elenco).Select(d => new MailboxAddress(Rubrica.Nomedaindirizzofnz(d), Rubrica.Soloindirizzofnz(d)));

    /// <summary>Quanto pesa un allegato nella mail: base64 (4 byte ogni 3) piu' un a capo ogni 76 caratteri.</summary>
    internal static long Pesomailfnz(long dimensione)
    {
        long base64 = (dimensione + 2) / 3 * 4;
        return base64 + base64 / 76 * 2;
    }

    /// <summary>Limite della casella in byte: quello dichiarato dal server (SIZE), altrimenti la soglia del provider.</summary>
    internal static long Limitebytescontofnz(Account conto)
    {
        if (conto.Limiteallegati > 0) return conto.Limiteallegati;
        (string chiave, int generale) = RiconoscimentoProvider.Riconosciproviderfnz(conto.Indirizzo)?.Nome switch
        {
            "Gmail" => ("sogliagmail", Impostazioni.Glosogliagmail),
            "Hotmail / Outlook" => ("sogliaoutlook", Impostazioni.Glosoglieoutlook),
            "Libero" => ("sogliolibero", Impostazioni.Glosoglielibero),
            _ => ("sogliaaltri", Impostazioni.Glosoglialtri),
        };
        return Impostazioni.Leggiintdoppiofnz(chiave, generale, conto.Id) * 1048576L;
    }

    internal static AllegatoBozza Leggiinfofilefnz(string percorso)
    {
        string nome = Path.GetFileName(percorso);
        return new AllegatoBozza(percorso, nome, MimeTypes.GetMimeType(nome), new FileInfo(percorso).Length);
    }

    /// <summary>Un solo .zip con tutti gli allegati, in una cartella propria dei dati; lancia se non riesce.</summary>
    internal static AllegatoBozza Zippaallegatifnz(List<AllegatoBozza> allegati)
    {
        string cartella = Path.Combine(Archivio.Cartelladatifnz(), "zip", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(cartella);
        string percorso = Path.Combine(cartella, "allegati.zip");
        using (ZipArchive zip = ZipFile.Open(percorso, ZipArchiveMode.Create))
        {
            var nomi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AllegatoBozza al in allegati)
            {
                string nome = al.Nome.Length > 0 ? al.Nome : Path.GetFileName(al.Uri);
                // Due file con lo stesso nome restano entrambi.
                while (!nomi.Add(nome)) nome = "_" + nome;
                zip.CreateEntryFromFile(al.Uri, nome);
            }
        }
        return new AllegatoBozza(percorso, "allegati.zip", "application/zip", new FileInfo(percorso).Length);
    }
}
