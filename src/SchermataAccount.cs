/*
 * Builds the account management screen as a tree of WinForms controls. Costruiscifnz reads the
 * account list from the archive once and adds a header with back, guided setup and add buttons.
 * Below it comes one row per account, or a single notice row when the list is empty, inside a
 * scrolling column. Each callback built here changes the archive or the navigation state and then
 * calls host.Applicaschermatacorrentefnz; no control is updated in place. Each row receives its
 * position in the list, so the first row cannot move up and the last cannot move down.
 */
namespace PrileRix
{
    /// <summary>
    /// Schermata Gestione account: elenco dei conti, nell'ordine scelto.
    /// Ogni conto appare come riga (indirizzo, eventuale nome, colore), con le frecce su e
    /// giu per riordinarlo, un tocco per aprirlo in modifica, il pulsante Elimina con
    /// conferma e il pulsante Statistiche per vedere le statistiche di quel conto.
    /// In intestazione ci sono Aggiungi e Configurazione guidata.
    /// </summary>
    internal static class SchermataAccount
    {
        /// <summary>
        /// Crea il pulsante Alza o Abbassa un conto nell'ordine. Abilitato solo se
        /// c'e un conto nella direzione richiesta (su o giu): altrimenti e disattivato.
        /// </summary>
        internal static IconaBottone Creafrecciaordinefnz(bool abilitato, bool su, Action onclic)
        {
            // A disabled arrow gets a transparent colour instead of the accent colour, so a move
            // that cannot happen is not shown as available.
            Color colore = abilitato ? Tema.Glocoloreaccento : Color.Transparent;
            IconaBottone p = new IconaBottone((g, area, colo) =>
            {
                if (su)
                {
                    // The up arrow reuses the down-arrow drawing, rotated 180 degrees about the
                    // centre of the area. The origin moves to the centre, the drawing rotates,
                    // then it shifts back by half the size. For a 16x16 area at (4,4), the origin
                    // goes to (12,12) and then shifts by (-8,-8), so the rectangle at (0,0) covers
                    // 4..20 again, flipped. Save and Restore keep the transform from affecting
                    // later drawing on the same Graphics.
                    System.Drawing.Drawing2D.GraphicsState stato = g.Save();
                    g.TranslateTransform(area.X + area.Width / 2f, area.Y + area.Height / 2f);
                    g.RotateTransform(180);
                    g.TranslateTransform(-area.Width / 2f, -area.Height / 2f);
                    Icone.Disegnafrecciafnz(g, new Rectangle(0, 0, area.Width, area.Height), colo, true);
                    g.Restore(stato);
                }
                else Icone.Disegnafrecciafnz(g, area, colo, true);
            }, 16)
            {
                Colore = colore,
                Enabled = abilitato
            };
            p.Click += delegate { onclic(); };
            return p;
        }

        /// <summary>
        /// Takes the whole list and an index, not just the account, so the arrows can compare the
        /// index with the list length. The row is a three-column grid: a fixed 28-pixel arrow
        /// column, a centre that takes the remaining width, and action buttons sized to their
        /// content.
        /// </summary>
        private static Control Crearigacontofnz(FormPrincipale host, List<Account> elenco, int indice)
        {
            // The archive is fetched once per row and captured by the move and delete callbacks
            // below.
            ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
            Account conto = elenco[indice];
            // A Colore of zero means no colour is set, so the address uses the normal text colour;
            // any other value goes through the theme's account palette.
            Color colore = conto.Colore == 0 ? Tema.Glocoloretesto : Tema.Coloreaccountfnz(conto.Colore);

            TableLayoutPanel riga = new TableLayoutPanel();
            riga.Dock = DockStyle.Top; riga.Height = 58; riga.ColumnCount = 3; riga.RowCount = 1;
            riga.Padding = new Padding(20, 6, 12, 6); riga.BackColor = Tema.Glocoloresfondo;
            riga.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
            riga.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            riga.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            riga.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Frecce per riordinare, impilate, in una colonna stretta a sinistra.
            TableLayoutPanel colonnafrecce = new TableLayoutPanel();
            colonnafrecce.Dock = DockStyle.Fill; colonnafrecce.ColumnCount = 1; colonnafrecce.RowCount = 2;
            colonnafrecce.BackColor = Color.Transparent;
            colonnafrecce.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            colonnafrecce.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Up is enabled only when indice > 0, and down only when indice < Count - 1. With
            // three accounts, index 2 gives up enabled and down disabled, because 2 < 2 is false.
            // With one account, both arrows are disabled.
            IconaBottone su = Creafrecciaordinefnz(indice > 0, true, delegate
            {
                archivio.Spostacontofnz(conto.Id, true);
                host.Applicaschermatacorrentefnz();
            });
            IconaBottone giu = Creafrecciaordinefnz(indice < elenco.Count - 1, false, delegate
            {
                archivio.Spostacontofnz(conto.Id, false);
                host.Applicaschermatacorrentefnz();
            });
            // Anchor None centres each 24-pixel button inside its half-height cell instead of
            // stretching it.
            su.Anchor = AnchorStyles.None; giu.Anchor = AnchorStyles.None;
            su.Width = 24; su.Height = 24; giu.Width = 24; giu.Height = 24;
            colonnafrecce.Controls.Add(su, 0, 0);
            colonnafrecce.Controls.Add(giu, 0, 1);

            // Mentre le frecce sono a un lato, la colonna al centro apre il conto per
            // modificarlo: tocco o clic del mouse. Indirizzo e nome impilati dentro.
            TableLayoutPanel colonnacentrale = new TableLayoutPanel();
            colonnacentrale.Dock = DockStyle.Fill; colonnacentrale.ColumnCount = 1; colonnacentrale.RowCount = 2;
            colonnacentrale.Padding = new Padding(10, 0, 8, 0); colonnacentrale.BackColor = Color.Transparent;
            colonnacentrale.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            colonnacentrale.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // AutoSize is off and AutoEllipsis is on, so a long address is cut with an ellipsis
            // inside the centre column rather than pushing the action buttons aside.
            Label indirizzo = new Label
            {
                Text = conto.Indirizzo,
                ForeColor = colore,
                AutoSize = false,
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", Tema.Glotagliafontnormale)
            };
            colonnacentrale.Controls.Add(indirizzo, 0, 0);
            // The name label is added only for a non-empty name; otherwise the second row of the
            // centre column stays empty.
            if (conto.Nome.Length > 0)
            {
                Label nome = new Label
                {
                    Text = conto.Nome,
                    ForeColor = Tema.Glocoloretestoattenuato,
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    AutoEllipsis = true,
                    TextAlign = ContentAlignment.MiddleLeft,
                    BackColor = Color.Transparent,
                    Font = new Font("Segoe UI", Tema.Glotagliafontnota)
                };
                colonnacentrale.Controls.Add(nome, 0, 1);
            }

            // Collega il clic alla colonna al centro, cosi un tocco in quella cella apre
            // il conto. Le frecce e i pulsanti a destra restano fuori, con i loro propri clic.
            Componenti.Collegaclicfnz(colonnacentrale, delegate
            {
                // Opens the editor with this account's Id; the Aggiungi button in the header
                // passes null instead.
                Navigazione.Vaifnz(new Schermata.ModificaAccount(conto.Id));
                host.Applicaschermatacorrentefnz();
            }, null);

            // Pulsanti a destra impilati in orizzontale: Elimina a destra, poi alla sua sinistra il pulsante Statistiche.
            FlowLayoutPanel azioni = new FlowLayoutPanel();
            // With right-to-left flow, the first control added sits at the right edge. This is why
            // elimina is added before statistiche.
            azioni.FlowDirection = FlowDirection.RightToLeft;
            azioni.AutoSize = true; azioni.WrapContents = false; azioni.Anchor = AnchorStyles.Right;
            Button elimina = Componenti.Creapulsantetestofnz("Elimina", Tema.Glocoloreerrore, delegate
            {
                // Eliminacontofnz runs only inside the confirmation callback, so pressing Elimina
                // by itself changes nothing until the dialog is confirmed.
                Componenti.Mostradialogoconfermafnz(host, "Elimina account", "Eliminare " + conto.Indirizzo + " e la sua copia locale? Le mail sul server non vengono toccate.", "Elimina", delegate
                {
                    archivio.Eliminacontofnz(conto.Id);
                    host.Applicaschermatacorrentefnz();
                });
            });
            IconaBottone statistiche = new IconaBottone(Icone.Disegnastatistichefnz, 24)
            {
                Colore = Tema.Glocoloretesto,
                Margin = new Padding(0, 0, 6, 0)
            };
            statistiche.Click += delegate
            {
                Navigazione.Vaifnz(new Schermata.Statistiche(conto.Id));
                host.Applicaschermatacorrentefnz();
            };
            azioni.Controls.Add(elimina);
            azioni.Controls.Add(statistiche);

            riga.Controls.Add(colonnafrecce, 0, 0);
            riga.Controls.Add(colonnacentrale, 1, 0);
            riga.Controls.Add(azioni, 2, 0);
            return riga;
        }

        /// <summary>Costruisce l'intera schermata Gestione account.</summary>
        internal static Control Costruiscifnz(FormPrincipale host)
        {
            // The list is read once per build. The row indices and arrow states refer to this
            // snapshot, which is why every change rebuilds the screen rather than editing rows.
            List<Account> elenco = ArchivioAccesso.Archiviofnz().Elencacontifnz();
            string titolo = Tema.Titolofnz() + " - Account";
            Action indietro = delegate
            {
                Navigazione.Indietrofnz();
                host.Applicaschermatacorrentefnz();
            };
            Panel intestazione = Componenti.Creaintestazioneschermofnz(titolo, indietro, null, null, new List<Control>
            {
                Componenti.Creapulsantetestofnz("Configurazione guidata", Tema.Glocoloreaccento, delegate
                {
                    Navigazione.Vaifnz(new Schermata.ConfigurazioneGuidata());
                    host.Applicaschermatacorrentefnz();
                }),
                Componenti.Creapulsantetestofnz("Aggiungi", Tema.Glocoloreaccento, delegate
                {
                    Navigazione.Vaifnz(new Schermata.ModificaAccount(null));
                    host.Applicaschermatacorrentefnz();
                })
            });

            List<Control> righe = new List<Control>();
            // An empty list shows one muted notice row in place of account rows, so the scrolling
            // column is never empty.
            if (elenco.Count == 0)
            {
                righe.Add(Componenti.Crearigaelencofnz("Nessun account. Tocca Aggiungi per collegare una casella di posta.",
                    null, false, Tema.Glocoloretestoattenuato, null, null, false));
            }
            else
            {
                for (int i = 0; i < elenco.Count; i++) righe.Add(Crearigacontofnz(host, elenco, i));
            }

            Panel colonna = Componenti.Creacolonnascorrevolefnz(righe);

            TableLayoutPanel radice = new TableLayoutPanel();
            radice.Dock = DockStyle.Fill; radice.ColumnCount = 1; radice.RowCount = 2;
            radice.BackColor = Tema.Glocoloresfondo;
            // The header row is fixed at 68 pixels, and the scrolling list takes all remaining
            // height.
            radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            radice.Controls.Add(intestazione, 0, 0);
            radice.Controls.Add(colonna, 0, 1);
            return radice;
        }
    }
}
