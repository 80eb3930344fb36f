/*
 * Builds the Statistics screen for one account id. It reads the account, that account's stored
 * message count and the space used by the whole local archive once, when the screen is built, so
 * the figures are a snapshot. An unknown id produces a single notice. Otherwise the body stacks
 * two bordered boxes, one naming the account and one holding stat tiles, in a scrollable column
 * under the fixed header.
 */
namespace PrileRix;

/// <summary>
/// Schermata Statistiche: numero di mail salvate per l'account indicato e spazio occupato sul PC.
/// Lo spazio occupato e' quello dell'intero archivio locale di tutti gli account.
/// </summary>
internal static class SchermataStatistiche
{
    internal static Control Costruiscifnz(FormPrincipale host, long contoid)
    {
        // Count and space are queried even when the account lookup returns null; only the account
        // decides which body is shown.
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        Account? account = archivio.Contoperidfnz(contoid);
        long conteggio = archivio.Contamessaggicontofnz(contoid);
        // This figure covers the data of every account, not just contoid, as the note on its tile
        // states.
        long spazio = archivio.Spaziooccupatofnz();

        TableLayoutPanel radice = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Tema.Glocoloresfondo,
        };
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));
        radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Panel intestazione = Componenti.Creaintestazioneschermofnz("Statistiche", () =>
        {
            Navigazione.Indietrofnz();
            host.Applicaschermatacorrentefnz();
        });

        Control corpo;
        if (account == null)
        {
            corpo = Componenti.Creaetichettafnz("Account non trovato.", colore: Tema.Glocoloretestoattenuato, dock: DockStyle.Top, padding: new Padding(16));
        }
        else
        {
            // A colour value of 0 means the account has no colour of its own, so the normal text
            // colour is used for both name and address.
            Color coloreaccount = account.Colore != 0 ? Tema.Coloreaccountfnz(account.Colore) : Tema.Glocoloretesto;

            FlowLayoutPanel testoaccount = new()
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent,
            };
            testoaccount.Controls.Add(new Label
            {
                Text = account.Nome,
                AutoSize = true,
                Font = new Font("Segoe UI", Tema.Glotagliafonttitologrande, FontStyle.Bold),
                ForeColor = coloreaccount,
                BackColor = Color.Transparent,
            });
            // The address line is added only when it differs from the name, so an account named
            // with its own address shows a single line.
            if (account.Nome != account.Indirizzo)
            {
                testoaccount.Controls.Add(new Label
                {
                    Text = account.Indirizzo,
                    AutoSize = true,
                    Font = new Font("Segoe UI", Tema.Glotagliafontmedia),
                    ForeColor = coloreaccount,
                    BackColor = Color.Transparent,
                });
            }

            FlowLayoutPanel testostatistiche = new()
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent,
            };
            // The count is printed as plain digits with no grouping, so 1234 shows as "1234"; the
            // empty note means this tile has no note line.
            testostatistiche.Controls.Add(Tesserastatisticafnz(conteggio.ToString(), "mail totali", "", Tema.Glocoloreaccento));
            // Invisible panel 10 pixels high, used as vertical spacing between the two tiles.
            testostatistiche.Controls.Add(new Panel { Width = 1, Height = 10, BackColor = Color.Transparent });
            testostatistiche.Controls.Add(Tesserastatisticafnz(Stampa.Formatadimensionefnz(spazio), "spazio occupato", "intero archivio locale, tutti gli account", Tema.Glocoloreok));

            corpo = Componenti.Creacolonnafnz(new List<Control>
            {
                Riquadrostatisticafnz("Account", testoaccount),
                Riquadrostatisticafnz("Archivio locale", testostatistiche),
            });
            // Padding is set on the column after it is created, keeping both boxes 16 pixels
            // inside the body.
            corpo.Padding = new Padding(16);
        }

        Panel corpocontenitore = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Tema.Glocoloresfondo,
        };
        // Whichever branch produced the body, it goes into a one-element scrollable column.
        corpocontenitore.Controls.Add(Componenti.Creacolonnascorrevolefnz(new[] { corpo }));

        radice.Controls.Add(intestazione, 0, 0);
        radice.Controls.Add(corpocontenitore, 0, 1);
        return radice;
    }

    /// <summary>
    /// Card with an upper-case caption above the given content, framed by a hand-drawn rounded
    /// outline and followed by a 12-pixel gap.
    /// </summary>
    private static Panel Riquadrostatisticafnz(string titolo, Control contenuto)
    {
        Panel radice = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 12),
            Padding = new Padding(14),
            BackColor = Tema.Glocolorepannello,
        };
        // The outline is redrawn on every Paint with a new pen and path, and both are disposed
        // when the handler ends.
        radice.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using Pen pennarettangolo = new(Tema.Glocoloreseparatore);
            using System.Drawing.Drawing2D.GraphicsPath forma = Forme.Rettangoloarrotondatofnz(new Rectangle(0, 0, radice.Width - 1, radice.Height - 1), Tema.Gloraggio);
            // The path rectangle is one pixel narrower and shorter than the panel, so the right
            // and bottom strokes fall inside the client area.
            e.Graphics.DrawPath(pennarettangolo, forma);
        };

        // FlowLayout verticale: titolo e contenuto si impilano senza sovrapporsi.
        FlowLayoutPanel colonna = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Top,
            BackColor = Color.Transparent,
        };
        // The caption is upper-cased with invariant rules, so "Archivio locale" becomes "ARCHIVIO
        // LOCALE" whatever the machine's culture.
        colonna.Controls.Add(new Label
        {
            Text = titolo.ToUpperInvariant(),
            AutoSize = true,
            Font = new Font("Segoe UI", Tema.Glotagliafontnotamedia, FontStyle.Bold),
            ForeColor = Tema.Glocolorenota,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 8),
        });
        colonna.Controls.Add(contenuto);
        radice.Controls.Add(colonna);
        return radice;
    }

    /// <summary>
    /// Tile showing a large coloured value with a label under it, plus a wrapped note line only
    /// when nota is non-empty.
    /// </summary>
    private static Panel Tesserastatisticafnz(string valore, string etichetta, string nota, Color colore)
    {
        Panel radice = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(12),
            BackColor = Tema.Glocoloreareascura,
        };

        // Has no Dock, so the text column keeps its auto-sized width inside the tile padding.
        FlowLayoutPanel testo = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Color.Transparent,
        };
        testo.Controls.Add(new Label
        {
            Text = valore,
            AutoSize = true,
            Font = new Font("Segoe UI", Tema.Glotagliafontstatistica, FontStyle.Bold),
            ForeColor = colore,
            BackColor = Color.Transparent,
        });
        testo.Controls.Add(new Label
        {
            Text = etichetta,
            AutoSize = true,
            Font = new Font("Segoe UI", Tema.Glotagliafontmedia),
            ForeColor = Tema.Glocoloretesto,
            BackColor = Color.Transparent,
        });
        if (nota.Length > 0)
        {
            // A maximum size of 380 by 0 caps the width at 380 pixels with no height limit, so a
            // long note wraps onto more lines instead of widening the tile.
            testo.Controls.Add(new Label
            {
                Text = nota,
                AutoSize = true,
                MaximumSize = new Size(380, 0),
                Font = new Font("Segoe UI", Tema.Glotagliafontnotamedia),
                ForeColor = Tema.Glocolorenota,
                BackColor = Color.Transparent,
            });
        }
        radice.Controls.Add(testo);
        return radice;
    }
}
