/*
 * Builds the main screen as a fresh control from the archive's current state: a header of action
 * buttons, a thin sync bar, a status line and a scrolling column with the combined inbox, each
 * account's folders with unread counts, and the drafts. Every click goes through Vaifnz, which
 * sets the navigation target and then asks the host to apply the current screen. A half-second
 * timer polls the shared Sincronizzazione fields to update the bar and status text. Once a sync
 * has ended with changed counters, the timer stops itself and asks the host to rebuild.
 */
namespace PrileRix;

/// <summary>
/// Schermata principale: in alto la posta in arrivo di tutti gli account, poi le cartelle di ogni account col numero
/// delle mail da leggere, le bozze e "Scrivi una nuova mail"; nell'intestazione Cerca, Rubrica, Account,
/// Impostazioni e Guida. Mostra lo stato della sincronizzazione e si ridisegna quando arriva posta.
/// </summary>
internal static class SchermataPrincipale
{
    private static void Vaifnz(FormPrincipale host, Schermata schermata)
    {
        // The target is set before the host applies the current screen, so the host shows the new
        // screen rather than the old one.
        Navigazione.Vaifnz(schermata);
        host.Applicaschermatacorrentefnz();
    }

    /// <summary>Riga di una voce con la sua icona a sinistra e, se ci sono, le mail da leggere.</summary>
    private static Control Rigavocefnz(string titolo, string? sottotitolo, int nonlette, Color colore, Action<Graphics, Rectangle, Color> icona, Action alclic)
    {
        // A positive count is appended in parentheses, e.g. "Spam" with 3 unread becomes "Spam
        // (3)"; with 0 the title stays bare and false is passed on.
        Panel riga = Componenti.Crearigaelencofnz(titolo + (nonlette > 0 ? "  (" + nonlette + ")" : ""), sottotitolo, nonlette > 0, colore, null, alclic);
        var disegno = new IconaBottone(icona, 20) { Dock = DockStyle.Left, Width = 36, Colore = colore };
        // In WinForms a click on a child control does not reach its parent's Click handler, so the
        // icon needs its own handler.
        disegno.Click += (_, _) => alclic();
        // Aggiunta per ultima, si aggancia a sinistra prima del testo che riempie il resto.
        riga.Controls.Add(disegno);
        return riga;
    }

    /// <summary>Nuova mail: con piu' account si sceglie da quale inviare; senza account parte la configurazione guidata.</summary>
    private static void Scrivifnz(FormPrincipale host, List<Account> conti)
    {
        // With zero accounts this opens the guided setup, with one it opens the editor on that
        // account with no draft, and with more it asks which account to use.
        if (conti.Count == 0) { Vaifnz(host, new Schermata.ConfigurazioneGuidata()); return; }
        if (conti.Count == 1) { Vaifnz(host, new Schermata.Editor(null, conti[0].Id)); return; }
        // The button shows the account's name, or its address when the name is empty; each lambda
        // captures its own account.
        var scelte = conti.Select(c => new PulsanteDialogo(c.Nome.Length > 0 ? c.Nome : c.Indirizzo, "secondario", () => Vaifnz(host, new Schermata.Editor(null, c.Id)))).ToList();
        scelte.Add(new PulsanteDialogo("Annulla", "annulla", () => { }));
        Componenti.Mostrafinestraruolifnz(host, "Scrivi una nuova mail", "Da quale account?", scelte);
    }

    internal static Control Costruiscifnz(FormPrincipale host)
    {
        // The accounts, folders, counts and drafts read here are a snapshot that only changes when
        // the screen is rebuilt.
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        List<Account> conti = archivio.Elencacontifnz();
        var azioni = new List<Control>
        {
            Componenti.Creapulsanteazionefnz(new AzioneDiretta { Chiave = "cerca", Etichetta = "Cerca", Icona = Icone.Disegnacercafnz, Onclic = () => Vaifnz(host, new Schermata.Ricerca()) }),
            Componenti.Creapulsanteazionefnz(new AzioneDiretta { Chiave = "rubrica", Etichetta = "Rubrica", Icona = Icone.Disegnarubricafnz, Onclic = () => Vaifnz(host, new Schermata.Rubrica()) }),
            Componenti.Creapulsanteazionefnz(new AzioneDiretta { Chiave = "account", Etichetta = "Account", Icona = Icone.Disegnacasafnz, Onclic = () => Vaifnz(host, new Schermata.Account()) }),
            Componenti.Creapulsanteazionefnz(new AzioneDiretta { Chiave = "impostazioni", Etichetta = "Impostazioni", Icona = Icone.Disegnaingranaggiofnz, Onclic = () => Vaifnz(host, new Schermata.Impostazioni()) }),
            Componenti.Creapulsanteazionefnz(new AzioneDiretta { Chiave = "guida", Etichetta = "Guida", Icona = Icone.Disegnaaiutofnz, Onclic = () => Vaifnz(host, new Schermata.Guida()) }),
        };
        Panel intestazione = Componenti.Creaintestazioneschermofnz(Tema.Titolofnz(), null, null, null, azioni);

        var righe = new List<Control>
        {
            Componenti.Creapulsanteazionefnz(new AzioneDiretta { Chiave = "scrivi", Etichetta = "Scrivi una nuova mail", Icona = Icone.Disegnapiufnz, Onclic = () => Scrivifnz(host, conti) }),
        };
        // This sums the unread mail of each account's INBOX and skips accounts that have none. For
        // example, 2 and 5 give 7, which appears on the row that opens Lista(0, 0).
        int nonletteinarrivo = conti.Select(c => archivio.Cartellapertipofnz(c.Id, "INBOX")).Where(k => k != null).Sum(k => archivio.Contanonlettifnz(k!.Id));
        righe.Add(Rigavocefnz("Posta in arrivo di tutti gli account", null, nonletteinarrivo, Tema.Glocoloreaccento, Icone.Disegnacasafnz, () => Vaifnz(host, new Schermata.Lista(0, 0))));
        if (conti.Count == 0)
            righe.Add(Componenti.Crearigaelencofnz("Nessun account. Tocca Account per collegare una casella di posta.", null, false, Tema.Glocoloretestoattenuato, null, null, false));
        foreach (Account conto in conti)
        {
            // A colour of 0 means none is set, so the normal text colour is used.
            Color colore = conto.Colore != 0 ? Tema.Coloreaccountfnz(conto.Colore) : Tema.Glocoloretesto;
            righe.Add(Componenti.Creaetichettafnz(conto.Nome.Length > 0 ? conto.Nome + " - " + conto.Indirizzo : conto.Indirizzo, Tema.Glotagliafontsezione, true, colore, DockStyle.Top, new Padding(0, 14, 0, 4), null, null, false));
            foreach (Cartella cartella in archivio.Elencacartellefnz(conto.Id))
                righe.Add(Rigavocefnz(cartella.Nomevisibile, null, archivio.Contanonlettifnz(cartella.Id), Tema.Glocoloretesto, Icone.Disegnacartellafnz, () => Vaifnz(host, new Schermata.Lista(conto.Id, cartella.Id))));
        }
        List<BozzaDb> bozze = archivio.Elencabozzefnz();
        if (bozze.Count > 0)
        {
            righe.Add(Componenti.Creaetichettafnz("Bozze", Tema.Glotagliafontsezione, true, Tema.Glocoloretesto, DockStyle.Top, new Padding(0, 14, 0, 4), null, null, false));
            foreach (BozzaDb riga in bozze)
            {
                Bozza bozza = Invio.Bozzadadbfnz(riga);
                // An empty subject shows "(senza oggetto)", and the "A:" line appears only when
                // there are recipients. A click reopens the editor on this draft and its account.
                righe.Add(Rigavocefnz(bozza.Oggetto.Length > 0 ? bozza.Oggetto : "(senza oggetto)", bozza.A.Length > 0 ? "A: " + bozza.A : null, 0, Tema.Glocoloretesto, Icone.Disegnainoltrafnz, () => Vaifnz(host, new Schermata.Editor(riga.Id, riga.Contoid))));
            }
        }

        var barra = new BarraSincronizzazione();
        Label stato = Componenti.Creaetichettafnz("", null, false, Tema.Glocolorenota, DockStyle.Fill, new Padding(16, 0, 0, 0), null, ContentAlignment.MiddleLeft, false);
        // The rows are 68 px for the header, 4 for the bar, 22 for the status line, and the
        // remaining height for the list.
        var radice = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Tema.Glocoloresfondo };
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 4));
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        radice.Controls.Add(intestazione, 0, 0);
        radice.Controls.Add(barra, 0, 1);
        radice.Controls.Add(stato, 0, 2);
        radice.Controls.Add(Componenti.Creacolonnascorrevolefnz(righe), 0, 3);

        // Come la lista: stato ogni mezzo secondo, e ridisegno quando una sincronizzazione finita ha portato novita'.
        int aggiornamento = Sincronizzazione.Gloaggiornamento, nuovamail = Sincronizzazione.Glosegnalenuovamail;
        var timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += (_, _) =>
        {
            // The timer stops and disposes itself once the layout has been detached or disposed,
            // so a discarded screen does not keep polling.
            if (radice.Parent == null || radice.IsDisposed) { timer.Stop(); timer.Dispose(); return; }
            bool attiva = Sincronizzazione.Glosincronizzazioneattiva;
            barra.Impostastatofnz(attiva, Tema.Glocolorenota);
            // When the folder total is known this reads, e.g., "Sincronizzazione: cartella 2 di
            // 5".
            stato.Text = !attiva ? "" : Sincronizzazione.Glocartellatotale > 0
                ? "Sincronizzazione: cartella " + Sincronizzazione.Glocartellaposizione + " di " + Sincronizzazione.Glocartellatotale
                : "Sincronizzazione in corso...";
            // The rebuild waits until no sync is running. The timer is stopped first, and the
            // rebuilt screen starts its own timer with fresh baselines.
            if (!attiva && (Sincronizzazione.Gloaggiornamento != aggiornamento || Sincronizzazione.Glosegnalenuovamail != nuovamail))
            {
                timer.Stop(); timer.Dispose();
                host.Applicaschermatacorrentefnz();
            }
        };
        timer.Start();
        return radice;
    }
}
