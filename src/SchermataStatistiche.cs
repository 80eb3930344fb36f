using System.Collections.Generic;

namespace PrileRix;

/// <summary>
/// Schermata Statistiche: numero di mail salvate per l'account indicato e spazio occupato sul PC.
/// Lo spazio occupato e' quello dell'intero archivio locale di tutti gli account.
/// </summary>
internal static class SchermataStatistiche
{
    /// <summary>
    /// Builds the Statistiche screen for one account: a fixed-height header row and a body that
    /// fills the rest. The data is read once, when the screen is built, so the figures do not
    /// refresh while the screen stays open.
    /// </summary>
    internal static System.Windows.Forms.Control Costruiscifnz(FormPrincipale host, long contoid)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        // May return null when no account has this id. That case is handled below with a message,
        // but the counts are still queried first.
        Account? account = archivio.Contoperidfnz(contoid);
        long conteggio = archivio.Contamessaggicontofnz(contoid);
        // Disk space is measured for the whole local archive, not for this account, so two
        // accounts show the same value here.
        long spazio = archivio.Spaziooccupatofnz();

        System.Windows.Forms.TableLayoutPanel radice = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Tema.Glocoloresfondo,
        };
        // Row 0 has a fixed 68-pixel height for the header. Row 1 takes all the remaining height
        // for the body.
        radice.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 68f));
        radice.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
        System.Windows.Forms.Panel intestazione = Componenti.Creaintestazioneschermofnz("Statistiche", () =>
        {
            // The back action first moves navigation back, then asks the host to show whatever
            // screen is now current. Swapping the two calls would redraw the screen being left.
            Navigazione.Indietrofnz();
            host.Applicaschermatacorrentefnz();
        });

        System.Windows.Forms.Control corpo;
        if (account == null)
        {
            corpo = Componenti.Creaetichettafnz("Account non trovato.", colore: Tema.Glocoloretestoattenuato, dock: System.Windows.Forms.DockStyle.Top, padding: new System.Windows.Forms.Padding(16));
        }
        else
        {
            // A zero Colore means the account has no colour of its own, so the normal text colour
            // is used. Any other value is turned into a colour by Tema.
            System.Drawing.Color coloreaccount = account.Colore != 0 ? Tema.Coloreaccountfnz(account.Colore) : Tema.Glocoloretesto;

            System.Windows.Forms.FlowLayoutPanel testoaccount = new()
            {
                FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Dock = System.Windows.Forms.DockStyle.Top,
                BackColor = System.Drawing.Color.Transparent,
            };
            testoaccount.Controls.Add(new System.Windows.Forms.Label
            {
                Text = account.Nome,
                AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", Tema.Glotagliafonttitologrande, System.Drawing.FontStyle.Bold),
                ForeColor = coloreaccount,
                BackColor = System.Drawing.Color.Transparent,
            });
            // The address line is shown only when it differs from the name. This avoids printing
            // the same text twice when the account has no separate display name.
            if (account.Nome != account.Indirizzo)
            {
                testoaccount.Controls.Add(new System.Windows.Forms.Label
                {
                    Text = account.Indirizzo,
                    AutoSize = true,
                    Font = new System.Drawing.Font("Segoe UI", Tema.Glotagliafontmedia),
                    ForeColor = coloreaccount,
                    BackColor = System.Drawing.Color.Transparent,
                });
            }

            System.Windows.Forms.FlowLayoutPanel testostatistiche = new()
            {
                FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Dock = System.Windows.Forms.DockStyle.Top,
                BackColor = System.Drawing.Color.Transparent,
            };
            // The third argument is empty, so this tile shows no note line.
            testostatistiche.Controls.Add(Tesserastatisticafnz(conteggio.ToString(), "mail totali", "", Tema.Glocoloreaccento));
            // A transparent 1x10 panel acts as a vertical gap between the two tiles.
            testostatistiche.Controls.Add(new System.Windows.Forms.Panel { Width = 1, Height = 10, BackColor = System.Drawing.Color.Transparent });
            // The note makes clear that this figure covers every account.
            testostatistiche.Controls.Add(Tesserastatisticafnz(Stampa.Formatadimensionefnz(spazio), "spazio occupato", "intero archivio locale, tutti gli account", Tema.Glocoloreok));

            corpo = Componenti.Creacolonnafnz(new System.Collections.Generic.List<System.Windows.Forms.Control>
            {
                Riquadrostatisticafnz("Account", testoaccount),
                Riquadrostatisticafnz("Archivio locale", testostatistiche),
            });
            // The padding is set after the column is built, so it replaces any padding the column
            // already had.
            corpo.Padding = new System.Windows.Forms.Padding(16);
        }

        System.Windows.Forms.Panel corpocontenitore = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = Tema.Glocoloresfondo,
        };
        // The body sits inside a scrolling column, so the boxes can still be reached when the
        // window is shorter than they are.
        corpocontenitore.Controls.Add(Componenti.Creacolonnascorrevolefnz(new[] { corpo }));

        radice.Controls.Add(intestazione, 0, 0);
        radice.Controls.Add(corpocontenitore, 0, 1);
        return radice;
    }

    /// <summary>
    /// Builds a panel box with a rounded border, an upper-case title and the given content stacked
    /// under the title.
    /// </summary>
    private static System.Windows.Forms.Panel Riquadrostatisticafnz(string titolo, System.Windows.Forms.Control contenuto)
    {
        System.Windows.Forms.Panel radice = new()
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 12),
            Padding = new System.Windows.Forms.Padding(14),
            BackColor = Tema.Glocolorepannello,
        };
        // The border is drawn again on every paint using the current size, so it follows AutoSize
        // growth.
        radice.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using System.Drawing.Pen pennarettangolo = new(Tema.Glocoloreseparatore);
            // Width and height are reduced by 1 so the right and bottom edges of the outline fall
            // inside the panel and are not clipped.
            using System.Drawing.Drawing2D.GraphicsPath forma = Forme.Rettangoloarrotondatofnz(new System.Drawing.Rectangle(0, 0, radice.Width - 1, radice.Height - 1), 10);
            e.Graphics.DrawPath(pennarettangolo, forma);
        };

        // FlowLayout verticale: titolo e contenuto si impilano senza sovrapporsi.
        System.Windows.Forms.FlowLayoutPanel colonna = new()
        {
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = System.Windows.Forms.DockStyle.Top,
            BackColor = System.Drawing.Color.Transparent,
        };
        colonna.Controls.Add(new System.Windows.Forms.Label
        {
            Text = titolo.ToUpperInvariant(),
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", Tema.Glotagliafontnotamedia, System.Drawing.FontStyle.Bold),
            ForeColor = Tema.Glocolorenota,
            BackColor = System.Drawing.Color.Transparent,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 8),
        });
        colonna.Controls.Add(contenuto);
        radice.Controls.Add(colonna);
        return radice;
    }

    /// <summary>
    /// Builds one statistic tile: a large value, a label, and an optional note. An empty nota
    /// leaves the note out.
    /// </summary>
    private static System.Windows.Forms.Panel Tesserastatisticafnz(string valore, string etichetta, string nota, System.Drawing.Color colore)
    {
        System.Windows.Forms.Panel radice = new()
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            AutoSize = true,
            Padding = new System.Windows.Forms.Padding(12),
            BackColor = Tema.Glocoloreareascura,
        };

        System.Windows.Forms.FlowLayoutPanel testo = new()
        {
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = System.Drawing.Color.Transparent,
        };
        testo.Controls.Add(new System.Windows.Forms.Label
        {
            Text = valore,
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", Tema.Glotagliafontstatistica, System.Drawing.FontStyle.Bold),
            ForeColor = colore,
            BackColor = System.Drawing.Color.Transparent,
        });
        testo.Controls.Add(new System.Windows.Forms.Label
        {
            Text = etichetta,
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", Tema.Glotagliafontmedia),
            ForeColor = Tema.Glocoloretesto,
            BackColor = System.Drawing.Color.Transparent,
        });
        // The note is added only when it is non-empty.
        if (nota.Length > 0)
        {
            testo.Controls.Add(new System.Windows.Forms.Label
            {
                Text = nota,
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(380, 0),
                Font = new System.Drawing.Font("Segoe UI", Tema.Glotagliafontnotamedia),
                ForeColor = Tema.Glocolorenota,
                BackColor = System.Drawing.Color.Transparent,
            });
        }
        radice.Controls.Add(testo);
        return radice;
    }
}
