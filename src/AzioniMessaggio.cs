using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MailKit;
using MimeKit;
using Windows.UI.Notifications;

namespace PrileRix;

/// <summary>Azioni sui messaggi fatte dall'utente: aggiornano subito il database locale
/// (la vista è istantanea) e poi propagano la modifica al server IMAP in background.</summary>
internal static class AzioniMessaggio
{
    /// <summary>Lancia un'operazione di rete senza poterla mai far crashare: qualsiasi
    /// eccezione non prevista viene trattenuta e registrata nel diario (visibile in
    /// Assistenza → registro delle operazioni), invece di diventare non osservata e
    /// ammazzare tutta l'applicazione.</summary>
    internal static void Lanciasicurofnz(string procedura, Func<Task> blocco)
    {
        // Fire-and-forget: the task is discarded on purpose, so the try/catch inside is the only
        // thing that observes its failures.
        _ = Task.Run(async () =>
        {
            try
            {
                await blocco();
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, not its message.
                Credenziali.Registralogfnz(procedura, "tentativo immediato", "errore", ex.GetType().Name);
            }
        });
    }

    // ---------------------------------------------------------------- Flag letto / contrassegno

    internal static void Segnalalettofnz(Messaggio m, bool letto)
    {
        // Order matters in every action below: the local store and the in-memory object change
        // first so the view updates at once, then the server work is queued and launched.
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        archivio.Impostalettolocalefnz(m.Id, letto);
        m.Letto = letto;
        // Incrementing this counter is how the views learn that something changed and must be
        // redrawn.
        Sincronizzazione.Gloaggiornamento++;
        // The action is queued in the database before the network call. It is removed only after
        // the server call succeeds, so a failed or interrupted call leaves it in the queue.
        long pendenteid = archivio.Accodaazionependentefnz(m.Contoid, m.Cartellaid, m.Uid, "letto", "", letto, m.Id);
        Lanciasicurofnz("Segnalalettofnz", async () =>
        {
            await Sincronizzazione.Eseguiflagserverfnz(m.Contoid, m.Cartellaid, m.Uid, MessageFlags.Seen, letto);
            // Reached only if the server call did not throw. On failure the pending row stays.
            archivio.Rimuoviazionependentefnz(pendenteid);
        });
    }

    /// <summary>
    /// Same sequence as Segnalalettofnz, applied to the Flagged flag instead of Seen.
    /// </summary>
    internal static void Segnalacontrassegnofnz(Messaggio m, bool contrassegnato)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        archivio.Impostacontrassegnolocalefnz(m.Id, contrassegnato);
        m.Contrassegnato = contrassegnato;
        Sincronizzazione.Gloaggiornamento++;
        long pendenteid = archivio.Accodaazionependentefnz(m.Contoid, m.Cartellaid, m.Uid, "contrassegno", "", contrassegnato, m.Id);
        Lanciasicurofnz("Segnalacontrassegnofnz", async () =>
        {
            await Sincronizzazione.Eseguiflagserverfnz(m.Contoid, m.Cartellaid, m.Uid, MessageFlags.Flagged, contrassegnato);
            archivio.Rimuoviazionependentefnz(pendenteid);
        });
    }

    // ------------------------------------------------------------- Sposta ed elimina messaggi

    /// <summary>Sposta un messaggio in un'altra cartella dello stesso account.</summary>
    internal static void Spostamessaggiofnz(Messaggio m, Cartella destinazione)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        // Folder and UID are captured before the local move overwrites them on m. The server must
        // be addressed with the message's old location, not its new one.
        long contoid = m.Contoid;
        long cartellaidorigine = m.Cartellaid;
        long uidorigine = m.Uid;
        archivio.Spostamessaggiolocalefnz(m.Id, destinazione.Id);
        m.Cartellaid = destinazione.Id;
        // The UID the server will assign in the destination is not known yet. The negated local id
        // stands in for it and cannot clash with a real IMAP UID, which is never negative. For
        // example, message 57 gets Uid -57.
        m.Uid = -m.Id;
        Sincronizzazione.Gloaggiornamento++;
        // The queued action records the origin folder and UID, plus the destination by name,
        // because the server works with folder names.
        long pendenteid = archivio.Accodaazionependentefnz(contoid, cartellaidorigine, uidorigine, "sposta", destinazione.Nome, false, m.Id);
        Lanciasicurofnz("Spostamessaggiofnz", async () =>
        {
            await Sincronizzazione.Eseguispostaserverfnz(contoid, cartellaidorigine, uidorigine, destinazione.Nome);
            archivio.Rimuoviazionependentefnz(pendenteid);
        });
    }

    /// <summary>Elimina un messaggio. Se la cartella non è il cestino, in locale lo sposta
    /// nel cestino dell'account (se esiste); se è già nel cestino, o l'account non ne ha
    /// uno, lo cancella dal database locale. L'eliminazione sul server segue in
    /// background.</summary>
    internal static void Eliminamessaggioserverfnz(Messaggio m)
    {
        try
        {
            // The toast for this message was shown with its id as tag. Removing it stops a
            // notification for a deleted message from lingering. A failure here is only logged, so
            // the deletion goes on.
            ToastNotificationManager.History.Remove(m.Id.ToString());
        }
        catch (Exception ex)
        {
            Credenziali.Registralogfnz("Eliminamessaggioserverfnz", "rimozione notifica", "errore", ex.GetType().Name);
        }

        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        // The origin values are saved before any local change, as in Spostamessaggiofnz.
        long contoid = m.Contoid;
        long cartellaidorigine = m.Cartellaid;
        long uidorigine = m.Uid;
        Cartella? sorgente = archivio.Cartellaperidfnz(m.Cartellaid);
        // A message already in the trash is not moved again: deleting it locally is the final step.
        if (sorgente != null && sorgente.Tipo == "CESTINO")
        {
            archivio.Eliminamessaggiolocalefnz(m.Id);
        }
        else
        {
            Cartella? cestino = archivio.Cartellapertipofnz(contoid, "CESTINO");
            if (cestino != null)
            {
                // With a trash folder, the local copy is moved there and gets the negative
                // placeholder UID until the next sync.
                archivio.Spostamessaggiolocalefnz(m.Id, cestino.Id);
                m.Cartellaid = cestino.Id;
                m.Uid = -m.Id;
            }
            else
            {
                archivio.Eliminamessaggiolocalefnz(m.Id);
            }
        }
        Sincronizzazione.Gloaggiornamento++;

        // Whatever happened locally, the server is always asked to delete at the original folder
        // and UID.
        long pendenteid = archivio.Accodaazionependentefnz(contoid, cartellaidorigine, uidorigine, "elimina", "", false, m.Id);
        Lanciasicurofnz("Eliminamessaggioserverfnz", async () =>
        {
            await Sincronizzazione.Eseguieliminaserverfnz(contoid, cartellaidorigine, uidorigine);
            archivio.Rimuoviazionependentefnz(pendenteid);
        });
    }

    /// <summary>Elimina un messaggio e, fuori dal cestino e dallo spam, mostra per qualche
    /// secondo una notifica col tasto "Annulla": se si annulla, il messaggio torna nella
    /// cartella da cui l'utente lo aveva cancellato.</summary>
    internal static void Eliminaconannullafnz(FormPrincipale host, Messaggio m, Action ridisegnafnz)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        // The folder is read before deleting, because the deletion changes m.Cartellaid and the
        // original folder would be lost.
        Cartella? cartellaoriginale = archivio.Cartellaperidfnz(m.Cartellaid);
        // Deletions from the trash or from spam cannot be undone. A folder that is not found also
        // makes the deletion final, and so does an account without a trash, where the message is
        // deleted at once.
        bool annullabile = cartellaoriginale != null && cartellaoriginale.Tipo != "CESTINO" && cartellaoriginale.Tipo != "SPAM"
            && archivio.Cartellapertipofnz(m.Contoid, "CESTINO") != null;
        Eliminamessaggioserverfnz(m);
        ridisegnafnz();
        if (!annullabile)
        {
            return;
        }

        Componenti.Mostraavvisoannullafnz(host, "Messaggio eliminato.", () =>
        {
            // Undo is a normal move back to the original folder, so the server also gets a queued
            // move after its queued delete. The move bumps Gloaggiornamento, which redraws the list
            // on screen; ridisegnafnz is the reader's way back and must not run twice.
            Spostamessaggiofnz(m, cartellaoriginale!);
        }, Impostazioni.Glodurataavvisoannullaeliminazionesec * 1000);
    }

    /// <summary>Rimanda un messaggio in spam (o lo riporta dallo spam alla posta in arrivo),
    /// spostandolo nella cartella del tipo opposto. Restituisce false se l'account non
    /// ha una cartella adatta a cui spostarlo.</summary>
    internal static bool Azionespamfnz(Messaggio m)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        Cartella? attuale = archivio.Cartellaperidfnz(m.Cartellaid);
        // Only a message in spam goes back to INBOX. Any other folder, including one not found,
        // sends the message to SPAM.
        string tipoDestinazione = attuale != null && attuale.Tipo == "SPAM" ? "INBOX" : "SPAM";
        Cartella? destinazione = archivio.Cartellapertipofnz(m.Contoid, tipoDestinazione);
        if (destinazione == null)
        {
            return false;
        }

        Spostamessaggiofnz(m, destinazione);
        // Il mittente entra nell'elenco dello spam, e ne esce quando la mail torna nella posta in arrivo.
        if (tipoDestinazione == "SPAM") MotoreRegole.Aggiungimittentespamfnz(Rubrica.Soloindirizzofnz(m.Mittente));
        else MotoreRegole.Rimuovimittentespamfnz(Rubrica.Soloindirizzofnz(m.Mittente));
        return true;
    }

    // ------------------------------------------------------------------ Corpo dei messaggi

    /// <summary>Soglia oltre la quale le immagini di una mail restano allegati invece di
    /// essere inserite nel corpo: 3 MB per immagine.</summary>
    internal static long Glolimiteimmagineinline = 3_000_000;

    /// <summary>Soglia oltre la quale la versione HTML di una mail non viene tenuta:
    /// si tiene solo il testo.</summary>
    internal static long Glolimitehtml = 10_000_000;

    /// <summary>Scompone ricorsivamente il corpo di un messaggio estraendo testo,
    /// HTML, immagini da mostrare nella mail e allegati, sommandoli nella raccolta
    /// passata (che può già contenere il corpo di altre parti messe prima).
    /// Le parti «testo» e «HTML» incontrate si accodano una dopo l'altra.</summary>
    internal static void Esplorapartefnz(MimeEntity p, string percorso, RaccoltaCorpo r, long messaggioid)
    {
        // Multipart containers carry no content of their own, so only their children are visited.
        if (p is Multipart mp)
        {
            // PGP/MIME: the armoured second part of multipart/encrypted is the body the reader's
            // badge and Decifra look for.
            if (p is MimeKit.Cryptography.MultipartEncrypted && mp.Count > 1 && mp[1] is MimePart cifrato)
            {
                using var armatura = new MemoryStream();
                cifrato.Content?.DecodeTo(armatura);
                r.Testo.Append(Encoding.ASCII.GetString(armatura.ToArray()));
                return;
            }
            for (int i = 0; i < mp.Count; i++)
            {
                // The path lists the child indices from the root, joined by dots. For example,
                // "1.0" is the first child of the root's second child. Scaricaallegatofnz walks
                // the same path to find the part again.
                Esplorapartefnz(mp[i], percorso.Length == 0 ? i.ToString() : percorso + "." + i, r, messaggioid);
            }
            return;
        }

        string? nomefile = (p as MimePart)?.FileName;
        bool inallegato = p.ContentDisposition != null
            && string.Equals(p.ContentDisposition.Disposition, "attachment", StringComparison.OrdinalIgnoreCase);
        // A part counts as body text or HTML only if it is neither marked as an attachment nor
        // named. A named text file is kept as an attachment.
        if (!inallegato && nomefile == null)
        {
            if (p is TextPart tp && tp.IsPlain)
            {
                r.Testo.Append(tp.Text);
                return;
            }
            if (p is TextPart hp && hp.IsHtml)
            {
                r.Html.Append(hp.Text);
                return;
            }
        }

        // A part with no content type is handled as generic binary.
        string tipomime = p.ContentType != null
            ? (p.ContentType.MediaType + "/" + p.ContentType.MediaSubtype).ToLowerInvariant()
            : "application/octet-stream";
        // Identificativo dell'immagine, usato dalle mail HTML per inserirla nel corpo
        // con riferimenti tipo «cid:...» che il navigatore non saprebbe risolvere.
        string cidbase = (p.ContentId ?? "").Trim().TrimStart('<').TrimEnd('>');
        // A part that is neither MimePart nor MessagePart ends up with empty content.
        byte[] contenuto = Array.Empty<byte>();
        if (p is MimePart partemime)
        {
            using var ms = new MemoryStream();
            partemime.Content?.DecodeTo(ms);
            contenuto = ms.ToArray();
        }
        else if (p is MessagePart partemessaggio)
        {
            using var ms = new MemoryStream();
            partemessaggio.Message.WriteTo(ms);
            contenuto = ms.ToArray();
        }

        long dimensioneparte = contenuto.Length;
        // Inline images must be at most 3,000,000 bytes and not empty. An image with no
        // Content-Id, or one that is larger or empty, falls through and becomes an attachment.
        if (!inallegato && cidbase.Length > 0 && tipomime.StartsWith("image/") && dimensioneparte >= 1 && dimensioneparte <= Glolimiteimmagineinline)
        {
            // A repeated Content-Id overwrites the earlier image.
            r.Immagini[cidbase] = "data:" + tipomime + ";base64," + Convert.ToBase64String(contenuto);
            return;
        }
        // Unnamed parts get a numbered fallback name. For example, with two attachments already
        // collected, the next one is "allegato3".
        string nomeallegato = nomefile ?? ((tipomime == "message/rfc822") ? "messaggio.eml" : "allegato" + (r.Allegati.Count + 1));
        string percorsolocale = "";
        try
        {
            // Gli allegati si salvano su disco già qui: sono a portata di mano (si stanno
            // già decodificando), non si devono più andare a riscaricare dal server uno a
            // uno quando l'utente li apre.
            string cartella = Path.Combine(Archivio.Cartelladatifnz(), "allegati", messaggioid.ToString());
            // Characters not allowed in Windows file names become underscores. For example,
            // "a/b:c.pdf" becomes "a_b_c.pdf". A later part with the same name in one message, in any
            // case as Windows file names are, gets its position in front, so each keeps its own file.
            string nomepulito = Regex.Replace(nomeallegato, "[\\\\/:*?\"<>|]", "_");
            Directory.CreateDirectory(cartella);
            percorsolocale = Path.Combine(cartella, nomepulito);
            if (r.Allegati.Any(x => string.Equals(x.Percorsolocale, percorsolocale, StringComparison.OrdinalIgnoreCase))) percorsolocale = Path.Combine(cartella, (r.Allegati.Count + 1) + "_" + nomepulito);
            File.WriteAllBytes(percorsolocale, contenuto);
        }
        catch (Exception ex)
        {
            Credenziali.Registralogfnz("Esplorapartefnz", "salva allegato " + nomeallegato, "errore", ex.GetType().Name);
            // An empty path means nothing is on disk. Scaricaallegatofnz then downloads the part
            // when it is opened.
            percorsolocale = "";
        }

        r.Allegati.Add(new Allegato
        {
            Nome = nomeallegato,
            Tipomime = tipomime,
            Dimensione = dimensioneparte,
            Percorsoparte = percorso,
            Percorsolocale = percorsolocale,
        });
    }

    /// <summary>Versione in testo semplice, grezza ma leggibile, del corpo HTML di un
    /// messaggio: togliendo i tag, l'anteprima nella lista e la ricerca nel testo
    /// trovano anche quelle mail che arrivano solo in HTML.</summary>
    internal static string Htmlatestofnz(string html)
    {
        // Script and style blocks go first, so their code does not survive into the text once the
        // tags around it are stripped.
        string senzascript = Regex.Replace(html, "<(script|style)[^>]*>[\\s\\S]*?</\\1>", "", RegexOptions.IgnoreCase);
        // Line breaks are turned into newlines before the generic tag removal would turn them into
        // spaces.
        string acapo = Regex.Replace(senzascript, "<br\\s*/?>", "\r\n", RegexOptions.IgnoreCase);
        string senzatag = Regex.Replace(acapo, "<[^>]+>", " ", RegexOptions.IgnoreCase);
        // Entities are decoded last, so a decoded "&lt;" can no longer be taken for a tag.
        return WebUtility.HtmlDecode(senzatag);
    }

    /// <summary>Scarica il corpo del messaggio direttamente da una cartella IMAP già
    /// aperta su un client già connesso (quello del ciclo di scarico, così si evita
    /// una connessione nuova per ogni messaggio).</summary>
    internal static async Task Scaricacorpodacartellafnz(IMailFolder cartella, Messaggio m)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        MimeMessage mime;
        try
        {
            mime = await cartella.GetMessageAsync(new UniqueId((uint)m.Uid));
        }
        catch (MessageNotFoundException)
        {
            // Il server non ha più il messaggio (un altro client lo ha cancellato):
            // non è un guasto, il ciclo di sincronizzazione lo toglierà dall'archivio
            // al giro successivo.
            return;
        }
        // A new collection for each message, so nothing carries over between messages in the
        // download loop.
        RaccoltaCorpo raccolta = new RaccoltaCorpo();
        if (mime.Body != null)
        {
            Esplorapartefnz(mime.Body, "", raccolta, m.Id);
        }

        string html = raccolta.Html.ToString();
        foreach (KeyValuePair<string, string> immagine in raccolta.Immagini)
        {
            // Every occurrence is replaced, case-insensitively, so "CID:" references also resolve.
            html = html.Replace("cid:" + immagine.Key, immagine.Value, StringComparison.OrdinalIgnoreCase);
        }
        // Le immagini rimaste con un riferimento «cid:» (troppo grandi per restare
        // dentro il messaggio) risulterebbero rotte: si tolgono.
        html = Regex.Replace(html, "<img[^>]*\\ssrc\\s*=\\s*[\"']cid:[^\"']*[\"'][^>]*>", "", RegexOptions.IgnoreCase);
        string testo = raccolta.Testo.ToString();
        // Text is derived from HTML only when the message has no plain-text part.
        if (testo.Length == 0 && html.Length > 0)
        {
            testo = Htmlatestofnz(html);
        }

        // The text is capped at 400,000 characters before the HTML size check, which may prepend a
        // short notice after the cap.
        if (testo.Length > 400_000)
        {
            testo = testo.Substring(0, 400_000);
        }
        // Le mail con un HTML enorme non tengono la versione HTML: resta solo il testo.
        if (html.Length > 0 && Encoding.UTF8.GetByteCount(html) > Glolimitehtml)
        {
            html = "";
            testo = "[Mail troppo grande per la vista HTML]\n" + testo;
        }
        // All whitespace runs, newlines included, collapse to one space so the preview fits on one
        // line. It is then cut to at most 160 characters.
        string anteprima = Regex.Replace(testo, "\\s+", " ").Trim();

        // Solo le vere parti allegato contano come allegati nella lista dei messaggi:
        // le immagini inline di una mail HTML non sono allegati dell'utente.
        bool conallegati = raccolta.Allegati.Count > 0;
        if (anteprima.Length > 160)
        {
            anteprima = anteprima.Substring(0, 160);
        }

        // The database is written before the object fields, and the suspicion analysis runs last,
        // on the filled-in message.
        archivio.Aggiornacorpofnz(m.Id, testo, html, anteprima, conallegati);
        archivio.Salvaallegatifnz(m.Id, raccolta.Allegati);
        m.Corpotesto = testo;
        m.Corpohtml = html;
        m.Anteprima = anteprima;
        m.Conallegati = conallegati;
        m.Scaricato = true;
        AnalisiSospetta.Analizzamessaggiofnz(m);
    }

    /// <summary>Restituisce il messaggio con il corpo già scaricato: se manca nel database
    /// locale, lo scarica al volo dal server in quel momento.</summary>
    internal static async Task<Messaggio?> Messaggiocompletoperidfnz(long id)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        Messaggio? m = archivio.Messaggioperidfnz(id);
        if (m == null)
        {
            return null;
        }

        if (!m.Scaricato)
        {
            await Scaricacorpofnz(m);
            // The message is read again so the caller gets the stored values.
            m = archivio.Messaggioperidfnz(id);
        }
        return m;
    }

    /// <summary>Scarica dal server il corpo di un singolo messaggio, con una connessione
    /// aperta apposta e chiusa alla fine.</summary>
    internal static async Task Scaricacorpofnz(Messaggio m)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        // A missing account or folder throws before any connection is opened.
        Account conto = archivio.Contoperidfnz(m.Contoid) ?? throw new Exception("contoid " + m.Contoid + " non trovato");
        Cartella cartella = archivio.Cartellaperidfnz(m.Cartellaid) ?? throw new Exception("cartellaid " + m.Cartellaid + " non trovata");
        MailKit.Net.Imap.ImapClient? store = null;
        IMailFolder? aperta = null;
        try
        {
            string passwordpulita = await Credenziali.Passwordcontofnz(conto);
            store = await Connessioni.Connettiimapfnz(conto, passwordpulita, false);
            aperta = await store.GetFolderAsync(cartella.Nome);
            await aperta.OpenAsync(FolderAccess.ReadOnly);
            await Scaricacorpodacartellafnz(aperta, m);
        }
        catch (Exception ex)
        {
            Credenziali.Registralogfnz("Scaricacorpofnz", "messaggio " + m.Id, "errore", ex.GetType().Name);
            // The error is logged and then rethrown, so callers such as Messaggiocompletoperidfnz
            // see the failure.
            throw;
        }
        finally
        {
            try
            {
                if (aperta != null)
                {
                    // CloseAsync(false) does not expunge. The folder was opened read-only anyway.
                    // Cleanup errors are swallowed so they cannot hide the original exception.
                    await aperta.CloseAsync(false);
                }
            }
            catch (Exception) {}

            try
            {
                store?.Dispose();
            }
            catch (Exception) {}
        }
    }

    /// <summary>Scarica il corpo di ogni messaggio di un account che ne è ancora privo,
    /// escluse le cartelle «tutti i messaggi» e spam, con una sola connessione, e poi
    /// aggiorna le videate. Così i messaggi sono già pronti ad aprirsi senza ritardi.</summary>
    internal static async Task Scaricacorpirecentifnz(long contoid)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        Account? conto = archivio.Contoperidfnz(contoid);
        if (conto == null)
        {
            return;
        }

        Dictionary<long, Cartella> percartellaid = new Dictionary<long, Cartella>();
        List<Messaggio> tutti = new List<Messaggio>();
        // "All mail" and spam folders are skipped. Folders with nothing left to download are not
        // recorded and never opened.
        foreach (Cartella c in archivio.Elencacartellefnz(contoid).Where(x => x.Tipo != "TUTTI" && x.Tipo != "SPAM"))
        {
            List<Messaggio> nonscaricati = archivio.Elencamessagginonscaricatifnz(c.Id);
            if (nonscaricati.Count == 0)
            {
                continue;
            }
            percartellaid[c.Id] = c;
            tutti.AddRange(nonscaricati);
        }

        int totale = tutti.Count;
        if (totale == 0)
        {
            return;
        }

        int fatti = 0;
        MailKit.Net.Imap.ImapClient? store = null;
        try
        {
            string passwordpulita = await Credenziali.Passwordcontofnz(conto);
            store = await Connessioni.Connettiimapfnz(conto, passwordpulita, false);
            // Si comincia dalle cartelle con i messaggi più recenti e, in ciascuna, dai
            // messaggi più recenti: così la mail di oggi è pronta per prima.
            foreach (IGrouping<long, Messaggio> gruppo in tutti.GroupBy(m => m.Cartellaid).OrderByDescending(g => g.Max(m => m.Dataora)))
            {
                Cartella c = percartellaid[gruppo.Key];
                Sincronizzazione.Gloavanzamentoscarico = new AvanzamentoScarico
                {
                    Incorso = true,
                    Contoid = contoid,
                    Cartella = c.Nomevisibile,
                    Fase = "corpi",
                    Scaricati = fatti,
                    Dascaricare = totale,
                };
                IMailFolder? aperta = null;
                try
                {
                    aperta = await store.GetFolderAsync(c.Nome);
                    await aperta.OpenAsync(FolderAccess.ReadOnly);
                    foreach (Messaggio m in gruppo.OrderByDescending(m => m.Dataora))
                    {
                        // A failure on one message is logged and the loop goes on with the next.
                        try
                        {
                            await Scaricacorpodacartellafnz(aperta, m);
                        }
                        catch (Exception ex)
                        {
                            Credenziali.Registralogfnz("Scaricacorpirecentifnz", "messaggio " + m.Id, "errore", ex.GetType().Name);
                        }

                        fatti++;
                        Sincronizzazione.Gloavanzamentoscarico = new AvanzamentoScarico
                        {
                            Incorso = true,
                            Contoid = contoid,
                            Cartella = c.Nomevisibile,
                            Fase = "corpi",
                            Scaricati = fatti,
                            Dascaricare = totale,
                        };
                    }
                }
                catch (Exception ex)
                {
                    Credenziali.Registralogfnz("Scaricacorpirecentifnz", "cartella " + c.Nome, "errore", ex.GetType().Name);
                    // If the folder cannot be opened, all its messages count as done, so progress
                    // can still reach the total.
                    fatti += gruppo.Count();
                }
                finally
                {
                    // Chiude la cartella in un suo try: se la connessione è già caduta,
                    // l'errore va ignorato senza interrompere il ciclo.
                    try
                    {
                        if (aperta != null)
                        {
                            await aperta.CloseAsync(false);
                        }
                    }
                    catch (Exception) {}
                }
            }
        }
        catch (Exception ex)
        {
            // A connection or login failure ends the whole run, but the finally block still resets
            // progress.
            Credenziali.Registralogfnz("Scaricacorpirecentifnz", "account " + contoid, "errore", ex.GetType().Name);
        }
        finally
        {
            try
            {
                store?.Dispose();
            }
            catch (Exception) {}

            // Progress always ends with Incorso false, even after an error, so the indicator does
            // not stay on.
            Sincronizzazione.Gloavanzamentoscarico = new AvanzamentoScarico
            {
                Incorso = false,
                Contoid = contoid,
                Cartella = "",
                Fase = "corpi",
                Scaricati = fatti,
                Dascaricare = totale,
            };
        }

        // The redraw signal is sent only once, at the end. It is not reached when the account is
        // missing or nothing needs downloading.
        Sincronizzazione.Gloaggiornamento++;
    }

    /// <summary>Inizio del testo che Scaricasorgentefnz restituisce al posto del sorgente quando non lo scarica.</summary>
    private const string Gloerroresorgente = "[Impossibile recuperare il sorgente: ";

    /// <summary>Scarica dal server il sorgente completo di un messaggio (o solo le sue
    /// intestazioni) come testo. In caso di errore restituisce un testo che lo descrive.</summary>
    internal static async Task<string> Scaricasorgentefnz(Messaggio m, bool soloheader = false)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        try
        {
            Account conto = archivio.Contoperidfnz(m.Contoid) ?? throw new Exception("contoid " + m.Contoid + " non trovato");
            Cartella cartella = archivio.Cartellaperidfnz(m.Cartellaid) ?? throw new Exception("cartellaid " + m.Cartellaid + " non trovata");
            string passwordpulita = await Credenziali.Passwordcontofnz(conto);
            using var store = await Connessioni.Connettiimapfnz(conto, passwordpulita, false);
            IMailFolder aperta = await store.GetFolderAsync(cartella.Nome);
            await aperta.OpenAsync(FolderAccess.ReadOnly);
            try
            {
                MimeMessage mime = await aperta.GetMessageAsync(new UniqueId((uint)m.Uid));
                if (soloheader)
                {
                    // Each header is on its own line, joined with CRLF as in a mail source.
                    return string.Join("\r\n", mime.Headers.Select(h => h.ToString()));
                }

                using (var ms = new MemoryStream())
                {
                    mime.WriteTo(ms);
                    // The raw bytes are read as UTF-8 to produce the text shown.
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            finally
            {
                try
                {
                    await aperta.CloseAsync(false);
                }
                catch (Exception) {}
            }
        }
        catch (Exception ex)
        {
            // Errors come back as readable text rather than an exception, so the caller can show
            // them directly.
            return Gloerroresorgente + Credenziali.Traducierrorefnz(ex) + "]";
        }
    }

    /// <summary>Scarica le sole intestazioni per la verifica del mittente. Quelle che non si scaricano
    /// non danno un verdetto: il testo d'errore al loro posto non ne ha, quindi qui diventa un'eccezione.</summary>
    internal static async Task<string> Scaricaintestazionifnz(Messaggio m)
    {
        string sorgente = await Scaricasorgentefnz(m, true);
        return sorgente.StartsWith(Gloerroresorgente, StringComparison.Ordinal) ? throw new IOException(sorgente) : sorgente;
    }

    /// <summary>Scarica i byte MIME completi dell'e-mail per salvarli in un file .eml.</summary>
    internal static async Task<byte[]?> Scaricaemlfnz(Messaggio m)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        try
        {
            Account conto = archivio.Contoperidfnz(m.Contoid) ?? throw new Exception("contoid " + m.Contoid + " non trovato");
            Cartella cartella = archivio.Cartellaperidfnz(m.Cartellaid) ?? throw new Exception("cartellaid " + m.Cartellaid + " non trovata");
            string passwordpulita = await Credenziali.Passwordcontofnz(conto);
            using var store = await Connessioni.Connettiimapfnz(conto, passwordpulita, false);
            IMailFolder aperta = await store.GetFolderAsync(cartella.Nome);
            await aperta.OpenAsync(FolderAccess.ReadOnly);
            try
            {
                MimeMessage mime = await aperta.GetMessageAsync(new UniqueId((uint)m.Uid));
                using var ms = new MemoryStream();
                mime.WriteTo(ms);
                return ms.ToArray();
            }
            finally
            {
                try
                {
                    await aperta.CloseAsync(false);
                }
                catch (Exception) {}
            }
        }
        catch (Exception ex)
        {
            Credenziali.Registralogfnz("Scaricaemlfnz", "messaggio " + m.Id, "errore", ex.GetType().Name);
            // Null means the download failed; the reason is only in the log.
            return null;
        }
    }

    /// <summary>Scarica al volo il singolo allegato di un messaggio e lo salva nella
    /// cartella dei dati dell'applicazione. Se il file è già stato scaricato lo riusa.
    /// Restituisce il percorso locale del file.</summary>
    internal static async Task<string> Scaricaallegatofnz(Messaggio m, Allegato al)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        // A recorded path is reused only if the file still exists, otherwise it is downloaded
        // again.
        if (al.Percorsolocale.Length > 0 && File.Exists(al.Percorsolocale))
        {
            return al.Percorsolocale;
        }

        string cartella = Path.Combine(Archivio.Cartelladatifnz(), "allegati", m.Id.ToString());
        string nomepulito = Regex.Replace(al.Nome, "[\\\\/:*?\"<>|]", "_");
        string percorso = Path.Combine(cartella, nomepulito);
        // Another attachment of the message with the same name keeps its file: this one gets its own.
        if (archivio.Elencaallegatifnz(m.Id).Any(x => x.Id != al.Id && string.Equals(x.Percorsolocale, percorso, StringComparison.OrdinalIgnoreCase))) percorso = Path.Combine(cartella, al.Id + "_" + nomepulito);
        Account conto = archivio.Contoperidfnz(m.Contoid) ?? throw new Exception("contoid " + m.Contoid + " non trovato");
        Cartella cartellamsg = archivio.Cartellaperidfnz(m.Cartellaid) ?? throw new Exception("cartellaid " + m.Cartellaid + " non trovata");
        string passwordpulita = await Credenziali.Passwordcontofnz(conto);
        using var store = await Connessioni.Connettiimapfnz(conto, passwordpulita, false);
        IMailFolder aperta = await store.GetFolderAsync(cartellamsg.Nome);
        await aperta.OpenAsync(FolderAccess.ReadOnly);
        try
        {
            MimeMessage mime = await aperta.GetMessageAsync(new UniqueId((uint)m.Uid));
            MimeEntity? p = mime.Body;
            if (al.Percorsoparte.Length > 0)
            {
                foreach (string pezzo in al.Percorsoparte.Split('.'))
                {
                    // Each path segment is an index into a Multipart, mirroring how
                    // Esplorapartefnz built the path. An empty path means the root body itself.
                    int pos = int.Parse(pezzo);
                    p = ((Multipart)p!)[pos];
                }
            }

            Directory.CreateDirectory(cartella);
            // File.Create replaces any older file at the same path.
            using (FileStream fs = File.Create(percorso))
            {
                if (p is MimePart mp)
                {
                    await mp.Content.DecodeToAsync(fs);
                }
                else if (p is MessagePart mpart)
                {
                    await mpart.Message.WriteToAsync(fs);
                }
            }

            // The path is stored so the next open finds the file without connecting.
            archivio.Impostapercorsoallegatofnz(al.Id, percorso);
            al.Percorsolocale = percorso;
            return percorso;
        }
        finally
        {
            try
            {
                await aperta.CloseAsync(false);
            }
            catch (Exception) {}
        }
    }
}
