/*
 * Maps the stored uppercase codes of rule conditions and actions to readable Italian labels, and
 * shows the small modal dialogs that edit one condition or one action. Each dialog turns the
 * stored code into an index in a parallel list, lets the user change that index and a free value,
 * and converts the index back to a code on confirm. A local rebuild function clears and refills
 * the dialog's panel whenever a choice changes. The caller gets the edited copy only through the
 * confirm callback.
 */
namespace PrileRix;

internal static class EtichetteRegole {

    /// <summary>
    /// Glocampinomi and Glocampicodici are parallel lists: the label at index i belongs to the stored
    /// code at index i, so both must be reordered or extended together.
    /// </summary>
    internal static readonly List<string> Glocampinomi = new() { "Mittente", "Destinatario", "CC", "Oggetto", "Corpo", "Account", "Dimensione", "Data", "Semaforo", "Allegato" };
    internal static readonly List<string> Glocampicodici = new() { "MITTENTE", "DESTINATARIO", "CC", "OGGETTO", "CORPO", "ACCOUNT", "DIMENSIONE", "DATA", "SEMAFORO", "ALLEGATO" };
    /// <summary>
    /// Glooperatorinomi and Glooperatoricodici pair by index in the same way; the dialog below builds its
    /// eight neutral colours to match this count.
    /// </summary>
    internal static readonly List<string> Glooperatorinomi = new() { "Contiene", "Non contiene", "Uguale a", "Inizia con", "Finisce con", "Espressione regolare", "Maggiore di", "Minore di" };
    internal static readonly List<string> Glooperatoricodici = new() { "CONTIENE", "NON_CONTIENE", "UGUALE", "INIZIA_CON", "FINISCE_CON", "REGEX", "MAGGIORE", "MINORE" };
    /// <summary>
    /// Gloazioninomi and Gloazionicodici pair by index; the action dialog expects six entries.
    /// </summary>
    internal static readonly List<string> Gloazioninomi = new() { "Sposta in cartella", "Segna come letto", "Segna importante", "Etichetta", "Elimina", "Inoltra a" };
    internal static readonly List<string> Gloazionicodici = new() { "SPOSTA", "SEGNA_LETTO", "SEGNA_IMPORTANTE", "ETICHETTA", "ELIMINA", "INOLTRA" };

    /// <summary>
    /// Looks the code up in the code list and returns the label at the same index. An unknown code
    /// comes back unchanged, so "XYZ" is shown as "XYZ" rather than failing.
    /// </summary>
    private static string Etichettaperfnz(List<string> codici, List<string> nomi, string codice) {
        var indice = codici.IndexOf(codice);
        return indice < 0 ? codice : nomi[indice];
    }

    /// <summary>
    /// Example: Campo "OGGETTO", Operatore "INIZIA_CON", Valore "Fattura" gives: Oggetto inizia con
    /// "Fattura". The operator label is lowercased so it reads as part of the sentence.
    /// </summary>
    internal static string Descrizionecondizionefnz(CondizioneRegola c)
        => $"{Etichettaperfnz(Glocampicodici, Glocampinomi, c.Campo)} {Etichettaperfnz(Glooperatoricodici, Glooperatorinomi, c.Operatore).ToLowerInvariant()} \"{c.Valore}\"";

    internal static string Descrizioneazionefnz(AzioneRegola az) {
        var nome = Etichettaperfnz(Gloazionicodici, Gloazioninomi, az.Tipo);
        // Only move, forward and label actions carry a value worth showing. For ETICHETTA,
        // "importante" reads as add and any other value reads as remove, which matches the two
        // values the action dialog writes.
        return az.Tipo switch {
            "SPOSTA" => $"{nome}: {az.Valore1}",
            "INOLTRA" => $"{nome}: {az.Valore1}",
            "ETICHETTA" => $"{nome}: {(az.Valore1 == "importante" ? "aggiungi" : "rimuovi")}",
            _ => nome,
        };
    }

    internal static void Mostradialogocondizionefnz(IWin32Window proprietario, CondizioneRegola iniziale, Action<CondizioneRegola> alconferma) {
        // IndexOf returns -1 for an unknown or empty code, and Math.Max turns that into 0. An
        // unrecognised condition therefore opens as "Mittente" / "Contiene", and confirming saves
        // those codes in its place.
        var campoindice = Math.Max(0, Glocampicodici.IndexOf(iniziale.Campo));
        var operatoreindice = Math.Max(0, Glooperatoricodici.IndexOf(iniziale.Operatore));
        var valore = iniziale.Valore;
        using var finestra = new Form { Text = "Condizione", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Tema.Glocoloresfondo, Width = 420, Height = 340 };
        TableLayoutPanel corpo;

        // The local function reads corpo, so corpo must be assigned before the first call. Each
        // selection callback stores the new index and calls this function again, which rebuilds
        // all three rows from the captured indices and value.
        void ricostruisci() {
            Componenti.Svuotafnz(corpo);
            corpo.RowStyles.Clear();
            corpo.RowCount = 3;
            for (var indice = 0; indice < 3; indice++) { corpo.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
            var colorineutri8 = new List<Color> { Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto };
            var colorineutri10 = new List<Color> { Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto };
            corpo.Controls.Add(Componenti.Creasceltacoloratafnz("Campo", Glocampinomi, colorineutri10, campoindice, nuovo => { campoindice = nuovo; ricostruisci(); }), 0, 0);
            corpo.Controls.Add(Componenti.Creasceltacoloratafnz("Operatore", Glooperatorinomi, colorineutri8, operatoreindice, nuovo => { operatoreindice = nuovo; ricostruisci(); }), 0, 1);
            // The text field only updates the captured valore and triggers no rebuild. The typed
            // value survives later rebuilds because each rebuild reads valore again.
            corpo.Controls.Add(Componenti.Creacampotestofnz("Valore", valore, v => valore = v), 0, 2);
        }

        corpo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16, 16, 16, 0) };
        ricostruisci();
        var bottoni = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(8) };
        // Only the OK button sets this flag. Annulla or closing the window leaves it false, so
        // alconferma is never called.
        var confermato = false;
        bottoni.Controls.Add(Componenti.Creapulsantetestofnz("Annulla", Tema.Glocoloretesto, () => finestra.Close()));
        bottoni.Controls.Add(Componenti.Creapulsantetestofnz("OK", Tema.Glocoloreaccento, () => { confermato = true; finestra.Close(); }));
        finestra.Controls.Add(corpo);
        finestra.Controls.Add(bottoni);
        finestra.ShowDialog(proprietario);
        // A new object is built with iniziale's Id and Regolaid, and iniziale itself is not
        // modified. Indices convert back through the code lists, so the result always holds a
        // known code.
        if (confermato) { alconferma(new CondizioneRegola { Id = iniziale.Id, Regolaid = iniziale.Regolaid, Campo = Glocampicodici[campoindice], Operatore = Glooperatoricodici[operatoreindice], Valore = valore }); }
    }

    internal static void Mostradialogoazionefnz(IWin32Window proprietario, AzioneRegola iniziale, Action<AzioneRegola> alconferma) {
        // An unknown action type opens as index 0, "SPOSTA".
        var tipoindice = Math.Max(0, Gloazionicodici.IndexOf(iniziale.Tipo));
        var valore1 = iniziale.Valore1;
        using var finestra = new Form { Text = "Azione", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Tema.Glocoloresfondo, Width = 420, Height = 300 };
        TableLayoutPanel corpo;

        void ricostruisci() {
            Componenti.Svuotafnz(corpo);
            corpo.RowStyles.Clear();
            // A second row is laid out only for the three types that need an extra input. Segna
            // letto, Segna importante and Elimina show just the type chooser.
            var righe = Gloazionicodici[tipoindice] is "SPOSTA" or "INOLTRA" or "ETICHETTA" ? 2 : 1;
            corpo.RowCount = righe;
            for (var indice = 0; indice < righe; indice++) { corpo.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
            var colorineutri6 = new List<Color> { Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto };
            var colorineutri2 = new List<Color> { Tema.Glocoloretesto, Tema.Glocoloretesto };
            // Switching type clears valore1, so a folder name cannot carry over as a forwarding
            // address. After a switch to ETICHETTA the empty value selects index 1, "Rimuovi
            // importante".
            corpo.Controls.Add(Componenti.Creasceltacoloratafnz("Tipo azione", Gloazioninomi, colorineutri6, tipoindice, nuovo => { tipoindice = nuovo; valore1 = ""; ricostruisci(); }), 0, 0);
            switch (Gloazionicodici[tipoindice]) {
                case "SPOSTA":
                    corpo.Controls.Add(Componenti.Creacampotestofnz("Nome cartella di destinazione", valore1, v => valore1 = v), 0, 1);
                    break;
                case "INOLTRA":
                    corpo.Controls.Add(Componenti.Creacampotestofnz("Indirizzo email destinatario", valore1, v => valore1 = v), 0, 1);
                    break;
                case "ETICHETTA":
                    // Index 0 stores "importante" and index 1 stores "0". On reopening, any value
                    // other than "importante" selects the remove option.
                    corpo.Controls.Add(Componenti.Creasceltacoloratafnz("Contrassegno", new List<string> { "Aggiungi importante", "Rimuovi importante" }, colorineutri2, valore1 == "importante" ? 0 : 1, nuovo => { valore1 = nuovo == 0 ? "importante" : "0"; ricostruisci(); }), 0, 1);
                    break;
            }
        }

        corpo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16, 16, 16, 0) };
        ricostruisci();
        var bottoni = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(8) };
        var confermato = false;
        bottoni.Controls.Add(Componenti.Creapulsantetestofnz("Annulla", Tema.Glocoloretesto, () => finestra.Close()));
        bottoni.Controls.Add(Componenti.Creapulsantetestofnz("OK", Tema.Glocoloreaccento, () => { confermato = true; finestra.Close(); }));
        finestra.Controls.Add(corpo);
        finestra.Controls.Add(bottoni);
        finestra.ShowDialog(proprietario);
        // Valore2 cannot be edited here and is copied unchanged from iniziale.
        if (confermato) { alconferma(new AzioneRegola { Id = iniziale.Id, Regolaid = iniziale.Regolaid, Tipo = Gloazionicodici[tipoindice], Valore1 = valore1, Valore2 = iniziale.Valore2 }); }
    }
}
