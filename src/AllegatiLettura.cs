namespace PrileRix;

/// <summary>
/// Lista allegati per il riquadro di lettura e azioni per-allegato, sia
/// immagine sia generico: salvataggio, apertura e anteprima delle
/// immagini.
/// </summary>
internal static class AllegatiLettura
{
    /// <summary>
    /// Open/closed state of the group for each message id, kept for the process lifetime so a
    /// redraw keeps the user's choice. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<long, bool> Glogruppoaperto = [];

    /// <summary>
    /// Anteprima dell'immagine in una finestra modale.
    /// </summary>
    private static void Mostraimmaginefnz(IWin32Window proprietario, string percorso)
    {
        if (Componenti.Sulthreaddellafinestrafnz(proprietario, () => Mostraimmaginefnz(proprietario, percorso))) return;
        // The form is disposed when the dialog closes, and the image with it, so the file is free again.
        using var finestra = new Form { Text = Path.GetFileName(percorso), FormBorderStyle = FormBorderStyle.Sizable, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, BackColor = Tema.Glocoloreareascura, Width = 820, Height = 640 };
        var immagine = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Tema.Glocoloreareascura };
        // A file that can't be decoded is only logged, and the window still opens with an empty
        // image.
        try { immagine.Image = Image.FromFile(percorso); }
        catch (Exception eccezione) { Credenziali.Registralogfnz(nameof(AllegatiLettura), "anteprima", "errore", eccezione.GetType().Name); }
        finestra.Controls.Add(immagine);
        finestra.ShowDialog(proprietario);
        immagine.Image?.Dispose();
    }

    /// <summary>
    /// Ottiene il percorso locale dell'allegato scaricandolo; null se il messaggio
    /// non esiste o lo scaricamento fallisce.
    /// </summary>
    private static async Task<string?> Ottienipercorsoallegatofnz(FormPrincipale host, Allegato al)
    {
        // The message is looked up again by id, so a message deleted in the meantime yields null
        // with no warning to the user.
        var messaggio = ArchivioAccesso.Archiviofnz().Messaggioperidfnz(al.Messaggioid);
        if (messaggio == null) return null;
        // A download failure is logged and shown to the user here, so callers only need to check
        // for null.
        try { return await AzioniMessaggio.Scaricaallegatofnz(messaggio, al); }
        catch (Exception eccezione)
        {
            Credenziali.Registralogfnz(nameof(AllegatiLettura), "scarico", "errore", eccezione.GetType().Name);
            Componenti.Mostraavvisofnz(host, Tema.Titolofnz(), "Impossibile scaricare l'allegato: " + Credenziali.Traducierrorefnz(eccezione));
            return null;
        }
    }

    private static Control Crearigaallegatofnz(FormPrincipale host, Allegato al)
    {
        // Dock Top with a fixed 40 px height lets the rows stack inside the column.
        var riga = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(4, 2, 4, 2) };
        string descrizione = al.Nome + "  (" + Stampa.Formatadimensionefnz(al.Dimensione) + ")";
        var etichetta = Componenti.Creaetichettafnz(descrizione, null, false, null, DockStyle.Fill, null, null, ContentAlignment.MiddleLeft);
        etichetta.AutoEllipsis = true;
        etichetta.UseCompatibleTextRendering = true;
        var pannelloAzioni = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, WrapContents = false };
        // The preview button is offered only for MIME types starting with "image/", in any case.
        bool immagine = al.Tipomime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        // Each action downloads again through the same helper; a null path means the error was
        // already reported, so the action just returns.
        var pulsanteSalva = Componenti.Creapulsantetestofnz("Salva", Tema.Glocoloreaccento, () => AzioniMessaggio.Lanciasicurofnz("AllegatiLettura.Salvafnz", async () =>
        {
            var percorso = await Ottienipercorsoallegatofnz(host, al);
            if (percorso == null) return;
            // A null destination means the user cancelled the save dialog.
            string? destinazione = SelettoreFile.Salvaconnomefnz(host, al.Nome);
            if (destinazione != null) SelettoreFile.Copiafilefnz(host, percorso, destinazione);
        }));
        var pulsanteApri = Componenti.Creapulsantetestofnz("Apri", Tema.Glocoloretesto, () => AzioniMessaggio.Lanciasicurofnz("AllegatiLettura.Aprifnz", async () =>
        {
            var percorso = await Ottienipercorsoallegatofnz(host, al);
            if (percorso == null) return;
            // The file opens with the program associated with its type, through the same opener as links (which also
            // covers Mono, where shell execution does not reach the desktop's opener); failures are logged there.
            Tema.Apriurlfnz(percorso);
        }));
        // With RightToLeft flow, the first control added appears rightmost, so Salva ends up at
        // the right edge.
        pannelloAzioni.Controls.Add(pulsanteSalva);
        pannelloAzioni.Controls.Add(pulsanteApri);
        if (immagine)
        {
            var pulsanteAnteprima = Componenti.Creapulsantetestofnz("Anteprima", Tema.Glocoloreaccento, () => AzioniMessaggio.Lanciasicurofnz("AllegatiLettura.Anteprimafnz", async () =>
            {
                var percorso = await Ottienipercorsoallegatofnz(host, al);
                if (percorso != null) Mostraimmaginefnz(host, percorso);
            }));
            pannelloAzioni.Controls.Add(pulsanteAnteprima);
        }
        // The Fill label is added before the Right-docked panel, so the panel claims its width
        // first and the label takes the rest.
        riga.Controls.Add(etichetta);
        riga.Controls.Add(pannelloAzioni);
        return riga;
    }

    /// <summary>Link CreaLink nel corpo del testo, ciascuno apre il browser al click.</summary>
    private static IEnumerable<Control> Righelinkcrealinkfnz(string corpotesto)
    {
        // Text that isn't recognised produces no rows.
        if (!Impostazioni.Eunlinkcrealinkfnz(corpotesto)) yield break;
        var link = Impostazioni.Linkcrealinkfnz(corpotesto);
        for (int i = 0; i < link.Count; i++)
        {
            // The URL is copied into a local variable so each row's click handler opens its own
            // link.
            string url = link[i];
            // Rows are numbered from 1 in display order.
            yield return Componenti.Crearigaelencofnz("Link CreaLink " + (i + 1), null, false, null, null, () => Tema.Apriurlfnz(url));
        }
    }

    /// <summary>
    /// Costruisce il pannello allegati + Link CreaLink del gruppo "a fisarmonica": restituisce
    /// null se non ci sono né allegati né link, così il chiamante sa quando saltare il
    /// gruppo.
    /// </summary>
    internal static Control? Costruiscifnz(FormPrincipale host, Messaggio m, Action ridisegnasidebarfnz)
    {
        var allegati = ArchivioAccesso.Archiviofnz().Elencaallegatifnz(m.Id);
        // A null body is treated as empty. ToList runs the lazy sequence once, so the count check
        // and the rows use the same controls.
        var righelink = Righelinkcrealinkfnz(m.Corpotesto ?? "").ToList();
        if (allegati.Count == 0 && righelink.Count == 0) return null;
        // A message with no stored state starts closed.
        bool aperto = Glogruppoaperto.TryGetValue(m.Id, out bool valore) && valore;
        // The title always shows the attachment count, including "(0)" when only links exist,
        // while the badge is null in that case. The toggle stores the inverse of the state
        // captured at build time, then the sidebar is rebuilt.
        return Componenti.Creagruppofisarmonicafnz("Allegati (" + allegati.Count + ")", allegati.Count > 0 ? allegati.Count : null, aperto, () => { Glogruppoaperto[m.Id] = !aperto; ridisegnasidebarfnz(); }, () =>
        {
            var elementi = new List<Control>();
            // Attachments come first, then the links.
            elementi.AddRange(allegati.Select(al => Crearigaallegatofnz(host, al)));
            elementi.AddRange(righelink);
            return Componenti.Creacolonnafnz(elementi);
        });
    }
}
