/*
 * Builds the header column of the reading pane for one message, plus a modal read-only text window
 * with copy and close buttons. Which header fields are expanded, and whether the "all fields"
 * group is open, are kept in two static dictionaries that outlive each rebuild. A toggle writes
 * the new state there and then calls the supplied redraw action, which rebuilds this column from
 * that state. The size line splits the message size into text and attachments, using the sizes
 * listed in the archive.
 */
namespace PrileRix;

/// <summary>
/// Costruzione del riquadro intestazioni di lettura e della finestra copia-incollabile
/// per un testo.
/// </summary>
internal static class IntestazioneLettura
{
    /// <summary>
    /// Keyed by message id; a missing key means the group is closed.
    /// </summary>
    private static readonly Dictionary<long, bool> Glocompletiaperti = [];
    /// <summary>
    /// Keyed by message id plus field name, e.g. message 42's Cc row uses "42_Cc"; a missing key
    /// means the field is collapsed.
    /// </summary>
    private static readonly Dictionary<string, bool> Glocampiespansi = [];

    internal static void Mostratestofnz(IWin32Window proprietario, string titolo, string testo)
    {
        // Opened from background work (the source action), the window is shown on its owner's thread.
        if (Componenti.Sulthreaddellafinestrafnz(proprietario, () => Mostratestofnz(proprietario, titolo, testo))) return;
        // The using disposes the form once ShowDialog returns.
        using var finestra = new Form { Text = titolo, FormBorderStyle = FormBorderStyle.Sizable, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, BackColor = Tema.Glocolorepannello, Width = 620, Height = 480, MinimizeBox = false };
        // With wrapping off, a monospace font and both scrollbars, long lines keep their layout
        // and scroll instead of reflowing.
        var testoBox = new Testosenzabordo { Text = testo, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font("Consolas", Tema.Glotagliafontnormale), BackColor = Tema.Glocoloresfondoinput, ForeColor = Tema.Glocoloretesto };
        var barraBasso = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(8) };
        var pulsanteChiudi = new Button { Text = "Chiudi", FlatStyle = FlatStyle.Flat, ForeColor = Tema.Glocoloretesto, BackColor = Tema.Glocolorepannello };
        pulsanteChiudi.FlatAppearance.BorderSize = 0;
        pulsanteChiudi.Click += (_, _) => finestra.Close();
        var pulsanteCopia = new Button { Text = "Copia tutto", FlatStyle = FlatStyle.Flat, ForeColor = Tema.Glocoloreaccento, BackColor = Tema.Glocolorepannello };
        pulsanteCopia.FlatAppearance.BorderSize = 0;
        // The copy takes the string that was passed in, not the box contents, which are read-only
        // anyway.
        pulsanteCopia.Click += (_, _) => Componenti.Copiatestofnz(testo);
        // The flow runs right to left, so "Chiudi", added first, sits at the right edge with
        // "Copia tutto" to its left.
        barraBasso.Controls.Add(pulsanteChiudi);
        barraBasso.Controls.Add(pulsanteCopia);
        // The fill control is added before the bottom bar, so the bar docks to the bottom edge
        // first and the text takes the rest.
        finestra.Controls.Add(Componenti.Creacamporadfnz(testoBox, 0, DockStyle.Fill, new Padding(8)));
        finestra.Controls.Add(barraBasso);
        finestra.ShowDialog(proprietario);
    }

    internal static Control Costruiscifnz(FormPrincipale host, Messaggio m, Action ridisegnasidebarfnz)
    {
        bool Campoespansofnz(string campo) => Glocampiespansi.TryGetValue(m.Id + "_" + campo, out bool v) && v;
        void Invertecampofnz(string campo) { Glocampiespansi[m.Id + "_" + campo] = !Campoespansofnz(campo); ridisegnasidebarfnz(); }
        // The open state is captured once per build. The toggle stores its negation, which stays
        // correct only because every toggle triggers a full rebuild.
        bool aperto = Glocompletiaperti.TryGetValue(m.Id, out bool valoreAperto) && valoreAperto;
        // Oggetto del messaggio in intestazione.
        var etichettaOggetto = new Label { Text = m.Oggetto.Length > 0 ? m.Oggetto : "(senza oggetto)", Dock = DockStyle.Top, AutoSize = false, Height = 64, Font = new Font("Segoe UI", Tema.Glotagliafonttitolo, FontStyle.Bold), ForeColor = Tema.Glocoloretesto, BackColor = Color.Transparent, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(4, 4, 4, 0), UseCompatibleTextRendering = true };
        // Intestazioni di mittente e destinatari compresse, espandibili con click.
        var rigaDa = Componenti.Crearigacampoespandibilefnz("Da", m.Mittente, Campoespansofnz("Da"), () => Invertecampofnz("Da"));
        // An empty recipient list shows "-" so the row is never blank.
        var rigaA = Componenti.Crearigacampoespandibilefnz("A", m.Destinatari.Length > 0 ? m.Destinatari : "-", Campoespansofnz("A"), () => Invertecampofnz("A"));
        // The Cc row exists only when Cc is non-empty, so it is nullable and added conditionally
        // below.
        Panel? rigaCc = m.Cc.Length > 0 ? Componenti.Crearigacampoespandibilefnz("Cc", m.Cc, Campoespansofnz("Cc"), () => Invertecampofnz("Cc")) : null;
        var rigaData = Componenti.Crearigaelencofnz("Data", Stampa.Formatadatalungafnz(m.Dataora));
        long dimAllegati = ArchivioAccesso.Archiviofnz().Elencaallegatifnz(m.Id).Sum(al => al.Dimensione);
        // Text size is the message size minus the summed attachment sizes, clamped at 0. For
        // example, 120000 minus 100000 gives 20000, and attachments larger than the message give
        // 0.
        long dimTesti = Math.Max(0, m.Dimensione - dimAllegati);
        // The attachment suffix appears only when the attachments add up to more than zero bytes.
        var rigaPeso = Componenti.Crearigaelencofnz("Peso", Stampa.Formatadimensionefnz(dimTesti) + (dimAllegati > 0 ? " (+" + Stampa.Formatadimensionefnz(dimAllegati) + " allegati)" : ""));
        // Pulsante "Mostra tutti i campi" piegabile: Message-ID
        var tutti = Componenti.Creagruppofisarmonicafnz("Mostra tutti i campi", null, aperto, () => { Glocompletiaperti[m.Id] = !aperto; ridisegnasidebarfnz(); }, () => Componenti.Creacolonnafnz([Componenti.Crearigaelencofnz("Message-ID", m.Messageid.Length > 0 ? m.Messageid : "-")]));
        // Row order is subject, sender, recipients, optional Cc, date, size, then the collapsible
        // group.
        var elementi = new List<Control> { etichettaOggetto, rigaDa, rigaA };
        if (rigaCc != null) elementi.Add(rigaCc);
        elementi.Add(rigaData);
        elementi.Add(rigaPeso);
        elementi.Add(tutti);
        return Componenti.Creacolonnafnz(elementi);
    }
}
