namespace PrileRix;

/// <summary>
/// Costruzione del riquadro intestazioni di lettura e della finestra copia-incollabile
/// per un testo.
/// </summary>
internal static class IntestazioneLettura
{
    /// <summary>
    /// Per-message open state of "Mostra tutti i campi"; it persists across redraws and is never
    /// cleared.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<long, bool> Glocompletiaperti = [];
    /// <summary>
    /// The key is message id plus "_" plus field name, for example "42_Cc", so each message expands
    /// its fields separately.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, bool> Glocampiespansi = [];

    internal static void Mostratestofnz(System.Windows.Forms.IWin32Window proprietario, string titolo, string testo)
    {
        // Opened from background work (the source action), the window is shown on its owner's thread.
        if (Componenti.Sulthreaddellafinestrafnz(proprietario, () => Mostratestofnz(proprietario, titolo, testo))) return;
        using var finestra = new System.Windows.Forms.Form { Text = titolo, FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable, StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, ShowInTaskbar = false, BackColor = Tema.Glocolorepannello, Width = 620, Height = 480, MinimizeBox = false };
        // With WordWrap off and both scroll bars, long lines keep their layout for copying.
        var testoBox = new Testosenzabarre { Text = testo, Multiline = true, ReadOnly = true, ScrollBars = System.Windows.Forms.ScrollBars.Both, WordWrap = false, Dock = System.Windows.Forms.DockStyle.Fill, Font = new System.Drawing.Font("Consolas", Tema.Glotagliafontnormale), BackColor = Tema.Glocoloresfondoinput, ForeColor = Tema.Glocoloretesto };
        var barraBasso = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, Height = 44, Padding = new System.Windows.Forms.Padding(8) };
        var pulsanteChiudi = new System.Windows.Forms.Button { Text = "Chiudi", FlatStyle = System.Windows.Forms.FlatStyle.Flat, ForeColor = Tema.Glocoloretesto, BackColor = Tema.Glocolorepannello };
        pulsanteChiudi.FlatAppearance.BorderSize = 0;
        // Closing the window ends ShowDialog, and the using statement then disposes the form.
        pulsanteChiudi.Click += (_, _) => finestra.Close();
        var pulsanteCopia = new System.Windows.Forms.Button { Text = "Copia tutto", FlatStyle = System.Windows.Forms.FlatStyle.Flat, ForeColor = Tema.Glocoloreaccento, BackColor = Tema.Glocolorepannello };
        pulsanteCopia.FlatAppearance.BorderSize = 0;
        pulsanteCopia.Click += (_, _) => Componenti.Copiatestofnz(testo);
        barraBasso.Controls.Add(pulsanteChiudi);
        barraBasso.Controls.Add(pulsanteCopia);
        finestra.Controls.Add(Componenti.Creacamporadfnz(testoBox, 0, System.Windows.Forms.DockStyle.Fill, new System.Windows.Forms.Padding(8)));
        finestra.Controls.Add(barraBasso);
        finestra.ShowDialog(proprietario);
    }

    internal static System.Windows.Forms.Control Costruiscifnz(FormPrincipale host, Messaggio m, System.Action ridisegnasidebarfnz)
    {
        // A field counts as expanded only once it has been toggled to true.
        bool Campoespansofnz(string campo) => Glocampiespansi.TryGetValue(m.Id + "_" + campo, out bool v) && v;
        // Every toggle rebuilds the whole sidebar, which recreates this header from the stored
        // state.
        void Invertecampofnz(string campo) { Glocampiespansi[m.Id + "_" + campo] = !Campoespansofnz(campo); ridisegnasidebarfnz(); }
        bool aperto = Glocompletiaperti.TryGetValue(m.Id, out bool valoreAperto) && valoreAperto;
        // Oggetto del messaggio in intestazione.
        var etichettaOggetto = new System.Windows.Forms.Label { Text = m.Oggetto.Length > 0 ? m.Oggetto : "(senza oggetto)", Dock = System.Windows.Forms.DockStyle.Top, AutoSize = false, Height = 64, Font = new System.Drawing.Font("Segoe UI", (float)Tema.Glotagliafonttitolo, System.Drawing.FontStyle.Bold), ForeColor = Tema.Glocoloretesto, BackColor = System.Drawing.Color.Transparent, TextAlign = System.Drawing.ContentAlignment.TopLeft, Padding = new System.Windows.Forms.Padding(4, 4, 4, 0), UseCompatibleTextRendering = true };
        // Intestazioni di mittente e destinatari compresse, espandibili con click.
        var rigaDa = Componenti.Crearigacampoespandibilefnz("Da", m.Mittente, Campoespansofnz("Da"), () => Invertecampofnz("Da"));
        // An empty recipient list shows "-"; an empty Cc hides its row altogether.
        var rigaA = Componenti.Crearigacampoespandibilefnz("A", m.Destinatari.Length > 0 ? m.Destinatari : "-", Campoespansofnz("A"), () => Invertecampofnz("A"));
        System.Windows.Forms.Panel? rigaCc = m.Cc.Length > 0 ? Componenti.Crearigacampoespandibilefnz("Cc", m.Cc, Campoespansofnz("Cc"), () => Invertecampofnz("Cc")) : null;
        var rigaData = Componenti.Crearigaconiconafnz("Data", Stampa.Formatadatalungafnz(m.Dataora));
        // Only the attachment sizes are summed here.
        var allegatiRaw = ArchivioAccesso.Archiviofnz().Elencaallegatifnz(m.Id);
        long dimAllegati = allegatiRaw.Sum(al => al.Dimensione);
        // The text size is the message size minus the attachments, floored at 0. For example,
        // 10000 total with 12000 of attachments gives 0, not a negative value.
        long dimTesti = Math.Max(0, m.Dimensione - dimAllegati);
        // The attachment part is added only when it is larger than zero.
        var rigaPeso = Componenti.Crearigaconiconafnz("Peso", Stampa.Formatadimensionefnz(dimTesti) + (dimAllegati > 0 ? " (+" + Stampa.Formatadimensionefnz(dimAllegati) + " allegati)" : ""));
        // Pulsante "Mostra tutti i campi" piegabile: Message-ID
        var tutti = Componenti.Creagruppofisarmonicafnz("Mostra tutti i campi", null, aperto, () => { Glocompletiaperti[m.Id] = !aperto; ridisegnasidebarfnz(); }, () => Componenti.Creacolonnafnz([Componenti.Crearigaconiconafnz("Message-ID", m.Messageid.Length > 0 ? m.Messageid : "-")]));
        // The order of this list is the top-to-bottom order of the header rows.
        var elementi = new System.Collections.Generic.List<System.Windows.Forms.Control> { etichettaOggetto, rigaDa, rigaA };
        if (rigaCc != null) elementi.Add(rigaCc);
        elementi.Add(rigaData);
        elementi.Add(rigaPeso);
        elementi.Add(tutti);
        return Componenti.Creacolonnafnz(elementi);
    }
}
