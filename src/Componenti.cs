/*
 * Builds the themed WinForms pieces that the screens put together: labels, buttons, input fields,
 * vertical stacks, headers, list rows and modal dialogs, with colours and sizes taken from Tema.
 * Each input field is a caption panel from Colonnacampofnz holding a rounded frame, and the frame
 * holds the TextBox; Casellafnz finds that TextBox again, so the specialised fields reuse
 * Creacampotestofnz and then add their own parts. Screens are rebuilt by clearing containers with
 * Svuotafnz and restacking controls with Pilafnz. The static Glotrascinamento flag is shared
 * state: swipe rows set it, and Collegaclicfnz reads it so that releasing a drag does not also
 * open the row. Dialog helpers first pass through Sulthreaddellafinestrafnz, so a background
 * caller runs them on the owner's thread.
 */
using System.Drawing.Drawing2D;
using System.Reflection;

namespace PrileRix;

/// <summary>
/// Mattoni dell'interfaccia condivisi dalle schermate: etichette, pulsanti, campi, colonne, intestazioni, righe e
/// finestre di dialogo, tutti nei colori e nei caratteri di Tema. I dialoghi chiamati da un lavoro in background
/// passano da soli al thread della finestra.
/// </summary>
internal static class Componenti
{
    /// <summary>Vero mentre una riga viene trascinata per eliminarla: il clic che chiude il trascinamento non apre la riga.</summary>
    private static bool Glotrascinamento;

    /// <summary>
    /// Each call creates a new Font instance, so most controls built here own a font that is not
    /// shared with their parent; Svuotafnz relies on this when it disposes fonts. A null size falls
    /// back to Tema.Glotagliafontnormale.
    /// </summary>
    private static Font Caratterefnz(float? taglia = null, bool grassetto = false) =>
        new Font("Segoe UI", taglia ?? Tema.Glotagliafontnormale, grassetto ? FontStyle.Bold : FontStyle.Regular);

    // --- testo e colori ------------------------------------------------------------------------------------------

    internal static Label Creaetichettafnz(string testo, float? taglia = null, bool grassetto = false, Color? colore = null,
        DockStyle? dock = null, Padding? margine = null, Size? dimensionemassima = null, ContentAlignment? allineamento = null,
        bool acapo = true, Padding? padding = null)
    {
        // AutoSize stays on whenever the label wraps or is not docked. A docked label that does
        // not wrap keeps a fixed height and cuts long text with an ellipsis instead.
        var etichetta = new Label
        {
            Text = testo,
            Font = Caratterefnz(taglia, grassetto),
            ForeColor = colore ?? Tema.Glocoloretesto,
            BackColor = Color.Transparent,
            UseCompatibleTextRendering = true,
            AutoSize = acapo || dock == null,
            AutoEllipsis = !acapo,
        };
        // Each optional argument is applied only when it is given, so the Label defaults stay for
        // everything the caller leaves out.
        if (dock is DockStyle d) etichetta.Dock = d;
        if (margine is Padding m) etichetta.Margin = m;
        if (padding is Padding p) etichetta.Padding = p;
        if (allineamento is ContentAlignment a) etichetta.TextAlign = a;
        if (dimensionemassima is Size massima) etichetta.MaximumSize = massima;
        // A docked label that does not wrap gets exactly one line: the font height plus vertical
        // padding plus 6. Example: font height 20 and no padding gives 26.
        if (!acapo && dock != null) etichetta.Height = etichetta.Font.Height + etichetta.Padding.Vertical + 6;
        // Un testo lungo va a capo alla larghezza che il contenitore gli lascia.
        if (acapo && dimensionemassima == null)
            etichetta.ParentChanged += (_, _) => Adattalarghezzafnz(etichetta);
        return etichetta;
    }

    /// <summary>
    /// Keeps MaximumSize.Width equal to the width the parent leaves, so an AutoSize label wraps
    /// instead of growing past its container. A height of 0 in MaximumSize means the height has no
    /// limit.
    /// </summary>
    private static void Adattalarghezzafnz(Label etichetta)
    {
        void Adatta()
        {
            Control? contenitore = etichetta.Parent;
            // The label may have no parent yet, or the parent may not be laid out yet; with width
            // 0 there is nothing to measure, so nothing changes.
            if (contenitore == null || contenitore.ClientSize.Width <= 0) return;
            // Example: parent client width 400, parent padding 16 on each side and label margin 3
            // on each side gives 400 - 32 - 6 = 362.
            int larghezza = contenitore.ClientSize.Width - contenitore.Padding.Horizontal - etichetta.Margin.Horizontal;
            // Widths of 20 or less are ignored. Setting the same value again is skipped so the
            // label does not redo its layout on every resize.
            if (larghezza > 20 && etichetta.MaximumSize.Width != larghezza) etichetta.MaximumSize = new Size(larghezza, 0);
        }
        // The SizeChanged handler goes on the parent the label has at this moment, and Adatta runs
        // once at once so the first layout already wraps.
        if (etichetta.Parent != null)
        {
            etichetta.Parent.SizeChanged += (_, _) => Adatta();
            Adatta();
        }
    }

    /// <summary>Colore leggibile per il testo su quello sfondo: bianco sugli scuri, scuro sui chiari.</summary>
    internal static Color Coloretestosusfondofnz(Color sfondo) =>
        sfondo.R * 0.299 + sfondo.G * 0.587 + sfondo.B * 0.114 > 150 ? Tema.Glocoloretestochiaro : Tema.Glocoloretestobottone;

    /// <summary>Colore di un pulsante secondo il suo ruolo.</summary>
    internal static Color Coloreruolofnz(string ruolo) => ruolo switch
    {
        "conferma" => Tema.Glocolorebottoneprimario,
        "distruttivo" => Tema.Glocoloreerrore,
        "annulla" => Tema.Glocolorebottoneannulla,
        _ => Tema.Glocolorebottoneneutro,
    };

    /// <summary>Vero senza ricerca; altrimenti se ogni parola cercata compare nel testo, maiuscole a parte.</summary>
    internal static bool Corrispondericercafnz(string? ricerca, string testo)
    {
        // A null, empty or blank search matches every text, so lists show everything until the
        // user types.
        if (string.IsNullOrWhiteSpace(ricerca)) return true;
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the gaps
        // left by repeated spaces. Each word must appear somewhere in the text, in any order,
        // ignoring case: "rossi mario" matches "Mario Rossi".
        return ricerca!.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .All(parola => testo.IndexOf(parola, StringComparison.CurrentCultureIgnoreCase) >= 0);
    }

    /// <summary>
    /// Clipboard.SetText throws on an empty string, so empty text is replaced by one space. Any
    /// clipboard error, for example when the clipboard is busy, is logged by exception type and not
    /// rethrown.
    /// </summary>
    internal static void Copiatestofnz(string testo)
    {
        try { Clipboard.SetText(testo.Length > 0 ? testo : " "); }
        catch (Exception e) { Credenziali.Registralogfnz("Copiatestofnz", "appunti", "errore", e.GetType().Name); }
    }

    // --- pulsanti, azioni, menu ----------------------------------------------------------------------------------

    /// <summary>Pulsante di solo testo, senza fondo.</summary>
    internal static Button Creapulsantetestofnz(string testo, Color colore, Action alclic)
    {
        // A flat transparent button with no border; only the hover colour from Tema marks it as
        // clickable.
        var pulsante = new Button
        {
            Text = testo,
            ForeColor = colore,
            BackColor = Color.Transparent,
            FlatStyle = FlatStyle.Flat,
            Font = Caratterefnz(Tema.Glotagliafontbottone),
            AutoSize = true,
            Cursor = Cursors.Hand,
            UseCompatibleTextRendering = true,
        };
        pulsante.FlatAppearance.BorderSize = 0;
        pulsante.FlatAppearance.MouseOverBackColor = Tema.Glocoloresfondoazione;
        // The event arguments are dropped and the caller's action runs with none.
        pulsante.Click += (_, _) => alclic();
        return pulsante;
    }

    /// <summary>Pulsante pieno, arrotondato, col testo leggibile sul suo colore.</summary>
    internal static PulsanteArrotondato Creapulsantepienofnz(string testo, Color colore, Action alclic)
    {
        // The foreground is chosen from the fill colour by Coloretestosusfondofnz, so any role
        // colour passed in keeps readable text.
        var pulsante = new PulsanteArrotondato
        {
            Text = testo,
            BackColor = colore,
            ForeColor = Coloretestosusfondofnz(colore),
            Font = Caratterefnz(Tema.Glotagliafontbottone, true),
            Height = 34,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 4, 0, 4),
        };
        pulsante.Click += (_, _) => alclic();
        return pulsante;
    }

    /// <summary>Pulsante di un'azione diretta, secondo la modalita' scelta nelle impostazioni (icona, testo o entrambi).</summary>
    internal static Control Creapulsanteazionefnz(AzioneDiretta azione)
    {
        // "solotesto" drops the icon and "soloicona" drops the text; any other value of the
        // setting shows both.
        string modo = Impostazioni.Glomodalitapulsanti;
        var pulsante = new IconaBottone(modo == "solotesto" ? null : azione.Icona, 24) { Height = 40, Width = 40 };
        if (modo != "soloicona") pulsante.Testo = azione.Etichetta;
        // The accessible name is always set, so an icon-only button still has a name for screen
        // readers.
        pulsante.AccessibleName = azione.Etichetta;
        Applicastileazionefnz(pulsante, azione.Chiave);
        pulsante.Click += (_, _) => azione.Onclic();
        return pulsante;
    }

    /// <summary>
    /// A fixed 6-pixel transparent gap placed between action buttons.
    /// </summary>
    internal static Control Creaspaziopulsanteazionefnz() => new Panel { Width = 6, Height = 1, Margin = Padding.Empty, BackColor = Color.Transparent };

    /// <summary>Aspetto di un pulsante d'azione: colore dell'icona per chiave, margini uguali per tutti.</summary>
    internal static void Applicastileazionefnz(IconaBottone pulsante, string chiave)
    {
        // Only the "elimina" and "spam" keys get warning colours; every other key uses the normal
        // text colour.
        pulsante.Colore = chiave switch
        {
            "elimina" => Tema.Glocoloreerrore,
            "spam" => Tema.Glocoloreavviso,
            _ => Tema.Glocoloretesto,
        };
        pulsante.Margin = new Padding(2);
        pulsante.Cursor = Cursors.Hand;
    }

    /// <summary>Voce del menu Altro: icona e nome dell'azione.</summary>
    internal static Control Creacontenutovocedropdownfnz(AzioneDiretta azione)
    {
        // The size is 20 here, smaller than the 24 of the toolbar buttons, and the text is always
        // shown whatever the button mode setting says.
        var pulsante = new IconaBottone(azione.Icona, 20) { Height = 32, Colore = Tema.Glocoloretesto, BackColor = Tema.Glocolorepannello };
        pulsante.Testo = azione.Etichetta;
        return pulsante;
    }

    /// <summary>Menu a tendina nei colori del tema.</summary>
    internal static void Applicatemamenufnz(ContextMenuStrip menu)
    {
        menu.BackColor = Tema.Glocolorepannello;
        menu.ForeColor = Tema.Glocoloretesto;
        // The image margin is hidden because the menu items here carry no images.
        menu.ShowImageMargin = false;
        // The professional renderer takes its colours from ColoriMenu, so the menu follows Tema
        // instead of the system colours.
        menu.Renderer = new ToolStripProfessionalRenderer(new ColoriMenu());
    }

    /// <summary>
    /// Only these five colours are overridden; every other colour of the table keeps the
    /// ProfessionalColorTable default. They are read from Tema each time they are asked for.
    /// </summary>
    private class ColoriMenu : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Tema.Glocolorepannello;
        public override Color MenuItemSelected => Tema.Glocoloresfondoazione;
        public override Color MenuItemBorder => Tema.Glocoloreseparatore;
        public override Color MenuBorder => Tema.Glocoloreseparatore;
        public override Color SeparatorDark => Tema.Glocoloreseparatore;
    }

    /// <summary>
    /// A new ToolTip every call, shown after 400 ms.
    /// </summary>
    internal static ToolTip Creasuggerimentofnz() => new ToolTip { BackColor = Tema.Glocolorepannello, ForeColor = Tema.Glocoloretesto, InitialDelay = 400 };

    /// <summary>
    /// Il clic sinistro su un controllo o su uno qualsiasi dei suoi figli fa la stessa azione; il terzo argomento e' il
    /// doppio clic. Il tasto destro non la fa: premuto su un figlio arriva alla radice come suo MouseDown.
    /// </summary>
    internal static void Collegaclicfnz(Control radice, Action alclic, Action? aldoppioclic = null)
    {
        // Il tasto dell'ultimo MouseDown nell'albero: il Click che lo segue arriva anche dal destro.
        MouseButtons premuto = MouseButtons.None;
        // The wiring walks the tree as it is now; children added to the root later get none of
        // these handlers.
        void Collega(Control c)
        {
            // premuto is shared by every control in the tree, so the Click that follows a press
            // sees which button started it, even when it is raised by a different child.
            c.MouseDown += (_, e) =>
            {
                premuto = e.Button;
                // The root's protected OnMouseDown is called through reflection with the child's
                // event arguments unchanged, so handlers on the root also see a right press made
                // on a child.
                if (c != radice && e.Button == MouseButtons.Right)
                    typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(radice, new object[] { e });
            };
            c.Click += (_, _) =>
            {
                // The flag is read and then cleared at once, so a right press cannot suppress a
                // later left click.
                bool destro = premuto == MouseButtons.Right;
                premuto = MouseButtons.None;
                // Glotrascinamento is true while a swipe row is being dragged; that drag's click
                // is then ignored and the row does not open.
                if (!Glotrascinamento && !destro) alclic();
            };
            // Double click is wired only when an action is given, and it runs even when the Click
            // of the same press was skipped.
            if (aldoppioclic != null) c.DoubleClick += (_, _) => aldoppioclic();
            c.Cursor = Cursors.Hand;
            // Recursion covers grandchildren too, so a click anywhere inside the root gives the
            // same result.
            foreach (Control figlio in c.Controls) Collega(figlio);
        }
        Collega(radice);
    }

    // --- campi -------------------------------------------------------------------------------------------------

    private static Panel Colonnacampofnz(string etichetta)
    {
        // GrowAndShrink lets the column fit its parts exactly, and the bottom padding of 6 spaces
        // consecutive fields apart.
        var colonna = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 2, 0, 6), BackColor = Color.Transparent };
        // An empty caption adds no label at all; Creacontrollodoppiolivellofnz uses this to get a
        // bare column.
        if (etichetta.Length > 0)
            colonna.Controls.Add(new Label { Text = etichetta, Dock = DockStyle.Top, AutoSize = true, ForeColor = Tema.Glocoloretestoattenuato, Font = Caratterefnz(Tema.Glotagliafontnota), BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 2) });
        return colonna;
    }

    /// <summary>La casella di testo di un campo fatto da Creacampotestofnz (sta dentro la sua cornice).</summary>
    private static TextBox Casellafnz(Panel colonna) => colonna.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<TextBox>()).First();

    /// <summary>Campo di testo con etichetta; alcambio riceve il testo a ogni modifica.</summary>
    internal static Control Creacampotestofnz(string etichetta, string valore, Action<string> alcambio,
        bool mascherato = false, bool numerico = false, string? autocompletamento = null)
    {
        var colonna = Colonnacampofnz(etichetta);
        // In un flusso (una riga di controlli) il campo non e' ancorato: la larghezza minima lascia scrivere un indirizzo.
        colonna.MinimumSize = new Size(280, 0);
        // The value is set in the initializer, before the TextChanged handler is attached, so
        // building the field never calls alcambio.
        var campo = new Testosenzabordo
        {
            Text = valore ?? "",
            UseSystemPasswordChar = mascherato,
            Font = Caratterefnz(Tema.Glotagliafontnormale),
            BackColor = Tema.Glocoloresfondoinput,
            ForeColor = Tema.Glocoloretestoinput,
            AccessibleName = etichetta,
            AccessibleDescription = autocompletamento,
        };
        // Marking the key as handled stops every character that is not a digit, while control keys
        // such as Backspace still pass.
        if (numerico) campo.KeyPress += (_, e) => e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        // alcambio gets the full text after every change, including changes made from code, such
        // as a picked suggestion or file path.
        campo.TextChanged += (_, _) => alcambio(campo.Text);
        // The frame is 12 pixels taller than the text box, which covers its top and bottom padding
        // of 6 and 4.
        Control cornice = Creacamporadfnz(campo, campo.PreferredHeight + 12, DockStyle.Top, Padding.Empty);
        colonna.Controls.Add(cornice);
        // Top-docked controls are laid out in reverse z-order, so bringing the frame to the front
        // docks it last and places it under the caption.
        cornice.BringToFront();
        return colonna;
    }

    /// <summary>Campo indirizzi con i suggerimenti della rubrica per l'indirizzo che si sta scrivendo (dopo l'ultima virgola).</summary>
    internal static Control Creacampoconautocompletamentofnz(string etichetta, string valore, Action<string> alcambio, bool fuoco = false)
    {
        // Built as a normal text field, then its TextBox is found again so the suggestion list can
        // be hooked to it.
        var colonna = (Panel)Creacampotestofnz(etichetta, valore, alcambio);
        var campo = Casellafnz(colonna);
        // IntegralHeight is off so the list takes exactly the height computed below, not a height
        // rounded to whole items.
        var suggerimenti = new ListBox { Dock = DockStyle.Top, Visible = false, BackColor = Tema.Glocolorepannello, ForeColor = Tema.Glocoloretesto, BorderStyle = BorderStyle.None, Font = Caratterefnz(Tema.Glotagliafontnota), IntegralHeight = false };
        colonna.Controls.Add(suggerimenti);
        suggerimenti.BringToFront();
        string Parziale() => campo.Text.Substring(Math.Max(campo.Text.LastIndexOfAny(new[] { ',', ';' }) + 1, 0)).Trim();
        // This handler is added after the one in Creacampotestofnz, so alcambio has already
        // received the text when suggestions are computed.
        campo.TextChanged += (_, _) =>
        {
            string parziale = Parziale();
            var archivio = ArchivioAccesso.Archiviofnz();
            // An empty partial address does no search and empties the list; otherwise at most
            // Impostazioni.Glonumerosuggerimentiindirizzi contacts are kept.
            List<Contatto> trovati = parziale.Length == 0 ? new() : archivio.Cercacontattifnz(parziale).Take(Impostazioni.Glonumerosuggerimentiindirizzi).ToList();
            suggerimenti.Items.Clear();
            // Contacts with a name are shown as "Name <address>"; contacts without one show only
            // the address.
            foreach (Contatto c in trovati) suggerimenti.Items.Add(c.Nome.Length > 0 ? c.Nome + " <" + c.Indirizzo + ">" : c.Indirizzo);
            // The list is sized to its items. Example: 3 matches with ItemHeight 15 give 3 * 17 +
            // 4 = 55 pixels.
            suggerimenti.Height = trovati.Count * (suggerimenti.ItemHeight + 2) + 4;
            suggerimenti.Visible = trovati.Count > 0;
        };
        suggerimenti.Click += (_, _) =>
        {
            // A click on the empty area of the list has no selected string and does nothing.
            if (suggerimenti.SelectedItem is not string scelta) return;
            int taglio = campo.Text.LastIndexOfAny(new[] { ',', ';' }) + 1;
            campo.Text = (taglio > 0 ? campo.Text.Substring(0, taglio) + " " : "") + scelta + ", ";
            suggerimenti.Visible = false;
            campo.Focus();
            // After Text is replaced the caret goes back to the start, so it is moved to the end
            // to continue typing.
            campo.SelectionStart = campo.Text.Length;
        };
        // Fields that should take focus retry until the field can be focused.
        if (fuoco) Forzafococonritentativifnz(campo, campo.Text.Length);
        return colonna;
    }

    /// <summary>Firma HTML: pulsanti per grassetto, corsivo, link, immagine e a capo, e l'anteprima sotto.</summary>
    internal static Control Creacampofirmahtmlfnz(string etichetta, string valore, Action<string> alcambio)
    {
        var colonna = Colonnacampofnz(etichetta);
        var campo = new Testosenzabordo { Text = valore ?? "", Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 90, Font = Caratterefnz(Tema.Glotagliafontcompatta), BackColor = Tema.Glocoloresfondoinput, ForeColor = Tema.Glocoloretestoinput, AccessibleName = etichetta };
        // The preview starts from the saved signature, so it is not empty before the first edit.
        Control anteprima = ComponenteWebView.Creafnz("", valore ?? "");
        anteprima.Dock = DockStyle.Top;
        anteprima.Height = 90;
        // Each edit saves the text through alcambio and redraws the preview with the same text.
        campo.TextChanged += (_, _) =>
        {
            alcambio(campo.Text);
            ComponenteWebView.Aggiornafnz(anteprima, "", campo.Text);
        };
        // Wraps the selection in the two tags and leaves the caret just before the closing tag.
        // Example: "ciao" selected at index 5 with <b>…</b> becomes "<b>ciao</b>", and the caret
        // goes to 5 + 3 + 4 = 12. With no selection the caret lands between the tags.
        void Inserisci(string prima, string dopo)
        {
            int inizio = campo.SelectionStart;
            string scelto = campo.SelectedText;
            campo.SelectedText = prima + scelto + dopo;
            campo.SelectionStart = inizio + prima.Length + scelto.Length;
        }
        var barra = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent, WrapContents = true };
        barra.Controls.Add(Creapulsantetestofnz("Grassetto", Tema.Glocoloretesto, () => Inserisci("<b>", "</b>")));
        barra.Controls.Add(Creapulsantetestofnz("Corsivo", Tema.Glocoloretesto, () => Inserisci("<i>", "</i>")));
        barra.Controls.Add(Creapulsantetestofnz("Link", Tema.Glocoloretesto, () => Inserisci("<a href=\"https://\">", "</a>")));
        barra.Controls.Add(Creapulsantetestofnz("Immagine", Tema.Glocoloretesto, () =>
        {
            // CheckFileExists makes the dialog accept only an existing file.
            using var scelta = new OpenFileDialog { Filter = "Immagini (*.png;*.jpg;*.jpeg;*.gif)|*.png;*.jpg;*.jpeg;*.gif", CheckFileExists = true };
            // Cancelling the file picker leaves the signature unchanged.
            if (scelta.ShowDialog(campo.FindForm()) != DialogResult.OK) return;
            // L'immagine viaggia dentro la firma, cosi' il destinatario la vede senza scaricarla.
            Inserisci("<img src=\"data:" + MimeKit.MimeTypes.GetMimeType(scelta.FileName) + ";base64," + Convert.ToBase64String(File.ReadAllBytes(scelta.FileName)) + "\">", "");
        }));
        barra.Controls.Add(Creapulsantetestofnz("A capo", Tema.Glocoloretesto, () => Inserisci("<br>", "")));
        // The multiline box is 90 high, so the frame is 98.
        var cornice = Creacamporadfnz(campo, campo.Height + 8, DockStyle.Top, Padding.Empty);
        // Each part is brought to the front in turn, so they stack under the caption in the order
        // toolbar, edit box, preview.
        foreach (Control parte in new[] { barra, cornice, anteprima }) { colonna.Controls.Add(parte); parte.BringToFront(); }
        return colonna;
    }

    /// <summary>Percorso di un file audio, scritto o scelto con Sfoglia.</summary>
    internal static Control Creacampoaudiofnz(string etichetta, string valore, Action<string> alcambio)
    {
        var colonna = (Panel)Creacampotestofnz(etichetta, valore, alcambio);
        var campo = Casellafnz(colonna);
        // Setting Text runs the field's TextChanged handler, so the chosen path also reaches
        // alcambio.
        var sfoglia = Creapulsantetestofnz("Sfoglia...", Tema.Glocoloreaccento, () =>
        {
            using var scelta = new OpenFileDialog { Filter = "File audio (*.wav;*.mp3;*.wma)|*.wav;*.mp3;*.wma|Tutti i file (*.*)|*.*", CheckFileExists = true };
            if (scelta.ShowDialog(campo.FindForm()) == DialogResult.OK) campo.Text = scelta.FileName;
        });
        sfoglia.Dock = DockStyle.Top;
        colonna.Controls.Add(sfoglia);
        // Brought to the front so it docks under the text frame.
        sfoglia.BringToFront();
        return colonna;
    }

    /// <summary>Casella di ricerca delle impostazioni; rifatta a ogni ridisegno, riprende il fuoco se contiene gia' testo.</summary>
    internal static Control Creacampocercafnz(string ricerca, Action<string> alcambio)
    {
        var colonna = (Panel)Creacampotestofnz("Cerca nelle impostazioni", ricerca, alcambio);
        var campo = Casellafnz(colonna);
        // Focus is pulled back only when the field already holds text; the caret goes to the end
        // of it so typing goes on from there.
        if (ricerca.Length > 0) Forzafococonritentativifnz(campo, ricerca.Length);
        return colonna;
    }

    /// <summary>Cornice arrotondata intorno a un campo di testo; altezza 0 lascia decidere al Dock.</summary>
    internal static Control Creacamporadfnz(Control campo, int altezza, DockStyle dock, Padding margine)
    {
        // The inner padding keeps the text box off the rounded border.
        var cornice = new Panel { Dock = dock, Margin = margine, Padding = new Padding(8, 6, 8, 4), BackColor = Color.Transparent };
        // With height 0 the frame keeps the height it gets from docking.
        if (altezza > 0) cornice.Height = altezza;
        cornice.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The path uses Width - 1 and Height - 1 so the right and bottom edges of the pen stay
            // inside the panel.
            using var forma = Forme.Rettangoloarrotondatofnz(new Rectangle(0, 0, cornice.Width - 1, cornice.Height - 1), Tema.Gloraggio);
            using var fondo = new SolidBrush(Tema.Glocoloresfondoinput);
            using var bordo = new Pen(Tema.Glocolorebordoinput);
            e.Graphics.FillPath(fondo, forma);
            e.Graphics.DrawPath(bordo, forma);
        };
        // A resize repaints the whole frame, so the corners are redrawn at the new size and not
        // just the newly exposed strip.
        cornice.Resize += (_, _) => cornice.Invalidate();
        // Filling the frame leaves the text box inside the frame padding, within the rounded
        // border.
        campo.Dock = DockStyle.Fill;
        cornice.Controls.Add(campo);
        return cornice;
    }

    /// <summary>Da' il fuoco al campo e mette il cursore alla posizione, riprovando finche' il campo non e' pronto.</summary>
    internal static void Forzafococonritentativifnz(TextBoxBase campo, int posizionecursore)
    {
        // Tries every 100 ms for 20 ticks, then stops on the 21st, so it gives up after about two
        // seconds.
        int tentativi = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            tentativi++;
            // A field disposed in the meantime, for example by a page redraw, stops the timer
            // instead of being touched.
            if (campo.IsDisposed || tentativi > 20) { timer.Stop(); timer.Dispose(); return; }
            // CanFocus is false while the field is hidden or disabled or not yet on a form, so the
            // next tick tries again.
            if (!campo.CanFocus) return;
            campo.Focus();
            // The caret position is clamped to the current text length in case the text got
            // shorter.
            campo.SelectionStart = Math.Min(posizionecursore, campo.TextLength);
            campo.SelectionLength = 0;
            // The timer stops and is disposed after the first success, so focus is set once.
            timer.Stop();
            timer.Dispose();
        };
        timer.Start();
    }

    /// <summary>Opzione a spunta: cambia da sola il suo stato e poi chiama alclic.</summary>
    internal static Control Creaopzioneaspuntafnz(bool attivo, string etichetta, Action alclic, bool abilitato = true)
    {
        // A disabled option is also drawn in the muted colour.
        var opzione = new CheckBox
        {
            Text = etichetta,
            Checked = attivo,
            Enabled = abilitato,
            AutoSize = true,
            Dock = DockStyle.Top,
            ForeColor = abilitato ? Tema.Glocoloretesto : Tema.Glocoloretestoattenuato,
            BackColor = Color.Transparent,
            Font = Caratterefnz(),
            Margin = new Padding(0, 4, 0, 4),
            Cursor = Cursors.Hand,
        };
        // The CheckBox changes Checked before raising Click, so alclic already sees the new state.
        opzione.Click += (_, _) => alclic();
        return opzione;
    }

    /// <summary>Scelta fra opzioni colorate: la scelta e' piena, le altre solo contornate.</summary>
    internal static Control Creasceltacoloratafnz(string etichetta, List<string> opzioni, List<Color> colori, int selezionato, Action<int> alcambio)
    {
        var colonna = Colonnacampofnz(etichetta);
        var riga = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Color.Transparent };
        Font carattere = Caratterefnz(Tema.Glotagliafontnota);
        for (int i = 0; i < opzioni.Count; i++)
        {
            // The for variable is shared by every iteration, so each closure captures its own copy
            // of the index.
            int indice = i;
            // Options beyond the given colours fall back to the accent colour.
            Color colore = i < colori.Count ? colori[i] : Tema.Glocoloreaccento;
            // Radio buttons in the same panel exclude each other, so choosing one unchecks the
            // others.
            var scelta = new RadioButton
            {
                Text = opzioni[i],
                Checked = i == selezionato,
                Appearance = Appearance.Button,
                FlatStyle = FlatStyle.Flat,
                // Misurate sul testo, le scelte stanno strette: anche le liste lunghe entrano nei dialoghi a misura fissa.
                Size = TextRenderer.MeasureText(opzioni[i], carattere) + new Size(10, 3),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = i == selezionato ? Coloretestosusfondofnz(colore) : colore,
                BackColor = i == selezionato ? colore : Color.Transparent,
                Font = carattere,
                Margin = new Padding(0, 0, 3, 1),
                Cursor = Cursors.Hand,
            };
            scelta.FlatAppearance.BorderColor = colore;
            // CheckedBackColor fills whichever button is checked with its own colour.
            scelta.FlatAppearance.CheckedBackColor = colore;
            // Only the index goes to the caller.
            scelta.Click += (_, _) => alcambio(indice);
            riga.Controls.Add(scelta);
        }
        colonna.Controls.Add(riga);
        riga.BringToFront();
        return colonna;
    }

    /// <summary>
    /// Numero fra minimo e massimo a passi di passo, con - e +. Con ridisegnato il chiamante ridisegna la pagina a ogni
    /// cambio; altrimenti il selettore aggiorna da se' il valore mostrato.
    /// </summary>
    internal static Control Creaselettorenumericofnz(string etichetta, int valore, int minimo, int massimo, int passo, string unita, bool ridisegnato, Action<int> alcambio)
    {
        var colonna = Colonnacampofnz(etichetta);
        // The starting value is clamped into range. Example: 150 with limits 0 and 100 shows 100.
        int attuale = Math.Max(minimo, Math.Min(massimo, valore));
        var riga = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
        // The unit follows the number after a space, or is left out when empty: "5 min" or "5".
        var mostrato = new Label { Text = attuale + (unita.Length > 0 ? " " + unita : ""), AutoSize = true, ForeColor = Tema.Glocoloretesto, Font = Caratterefnz(), Margin = new Padding(8, 8, 8, 0), BackColor = Color.Transparent };
        void Cambia(int delta)
        {
            // The step is clamped too, and no callback runs when nothing changes. Example: 95 plus
            // 10 with maximum 100 gives 100; pressing + again does nothing.
            int nuovo = Math.Max(minimo, Math.Min(massimo, attuale + delta));
            if (nuovo == attuale) return;
            attuale = nuovo;
            // When the caller redraws the page the label is left alone, because it is about to be
            // replaced.
            if (!ridisegnato) mostrato.Text = attuale + (unita.Length > 0 ? " " + unita : "");
            alcambio(attuale);
        }
        riga.Controls.Add(Creapulsantetestofnz("-", Tema.Glocoloreaccento, () => Cambia(-passo)));
        riga.Controls.Add(mostrato);
        riga.Controls.Add(Creapulsantetestofnz("+", Tema.Glocoloreaccento, () => Cambia(passo)));
        colonna.Controls.Add(riga);
        riga.BringToFront();
        return colonna;
    }

    /// <summary>Voce a doppio livello per un account: la spunta "personalizza" e sotto il campo, attivo solo se personalizzato.</summary>
    internal static Control Creacontrollodoppiolivellofnz(string etichetta, bool personalizzato, Action<bool> alcambio, Func<Control> campo)
    {
        // An empty caption: the checkbox text serves as the label.
        var colonna = Colonnacampofnz("");
        // The shared helper gets an empty action; the real handler is attached next so it can pass
        // the new Checked value.
        var spunta = (CheckBox)Creaopzioneaspuntafnz(personalizzato, "Personalizza per questo account: " + etichetta, () => { });
        spunta.Click += (_, _) => alcambio(spunta.Checked);
        // The builder is called once here. Enabled is set only at build time from personalizzato;
        // ticking the box does not change it.
        Control interno = campo();
        interno.Enabled = personalizzato;
        colonna.Controls.Add(spunta);
        colonna.Controls.Add(interno);
        // Brought to the front so the field docks under the checkbox.
        interno.BringToFront();
        return colonna;
    }

    // --- colonne, intestazioni, righe ------------------------------------------------------------------------

    /// <summary>
    /// Toglie dal contenitore i controlli di prima e li libera, con i caratteri impostati su di loro: a ogni ridisegno
    /// Clear da solo li staccherebbe e basta, e le loro finestre e i loro caratteri resterebbero.
    /// </summary>
    internal static void Svuotafnz(Control contenitore)
    {
        // The children are copied first because Clear empties the collection that is being read.
        List<Control> vecchi = contenitore.Controls.Cast<Control>().ToList();
        // Un carattere diverso da quello del genitore e' del controllo stesso; quello ereditato resta a chi lo ha.
        List<Font> caratteri = vecchi.SelectMany(Discendentifnz).Where(c => c.Font != c.Parent?.Font).Select(c => c.Font).ToList();
        contenitore.Controls.Clear();
        // Controls are disposed before their fonts, so no live control is left with a disposed
        // font.
        foreach (Control vecchio in vecchi) vecchio.Dispose();
        foreach (Font carattere in caratteri) carattere.Dispose();
    }

    /// <summary>
    /// Lists the root first and then all descendants, depth first.
    /// </summary>
    private static IEnumerable<Control> Discendentifnz(Control radice) =>
        new[] { radice }.Concat(radice.Controls.Cast<Control>().SelectMany(Discendentifnz));

    /// <summary>
    /// Pila verticale dei controlli, nell'ordine dato (quello dei figli: chi sostituisce una riga ne riprende l'indice),
    /// alta quanto il contenuto.
    /// </summary>
    internal static Panel Creacolonnafnz(IEnumerable<Control> controlli) => Pilafnz(controlli, false);

    /// <summary>Corpo scorrevole di una schermata: la stessa pila, che riempie lo spazio e scorre.</summary>
    internal static Panel Creacolonnascorrevolefnz(IEnumerable<Control> controlli) => Pilafnz(controlli, true);

    private static TableLayoutPanel Pilafnz(IEnumerable<Control> controlli, bool scorrevole)
    {
        // One column at 100% width; AddRows gives each added control a new row.
        var colonna = new TableLayoutPanel { ColumnCount = 1, GrowStyle = TableLayoutPanelGrowStyle.AddRows, BackColor = scorrevole ? Tema.Glocoloresfondo : Color.Transparent, Margin = Padding.Empty };
        // The scrolling body fills the screen and scrolls, while the plain stack docks at the top
        // and grows with its content.
        if (scorrevole) { colonna.Dock = DockStyle.Fill; colonna.AutoScroll = true; colonna.Padding = new Padding(16, 8, 16, 16); }
        else { colonna.Dock = DockStyle.Top; colonna.AutoSize = true; colonna.AutoSizeMode = AutoSizeMode.GrowAndShrink; }
        colonna.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Layout is suspended while adding, so the table lays out once instead of after every
        // control.
        colonna.SuspendLayout();
        foreach (Control controllo in controlli)
        {
            // Undocked controls are docked Top so they take the full column width; buttons and
            // IconaBottone keep their own size.
            if (controllo.Dock == DockStyle.None && controllo is not Button && controllo is not IconaBottone) controllo.Dock = DockStyle.Top;
            colonna.Controls.Add(controllo);
        }
        colonna.ResumeLayout();
        return colonna;
    }

    /// <summary>Due campi affiancati a meta' larghezza ciascuno.</summary>
    internal static TableLayoutPanel Creacoppiacampifnz(Func<Control> sinistra, Func<Control> destra)
    {
        var coppia = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent };
        // Two 50% columns; the facing margins of 6 leave a 12-pixel gap between the fields.
        coppia.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        coppia.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        coppia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The left builder runs first.
        Control a = sinistra(), b = destra();
        a.Dock = DockStyle.Top; b.Dock = DockStyle.Top;
        a.Margin = new Padding(0, 0, 6, 0); b.Margin = new Padding(6, 0, 0, 0);
        coppia.Controls.Add(a, 0, 0);
        coppia.Controls.Add(b, 1, 0);
        return coppia;
    }

    /// <summary>Intestazione di schermata alta 68: indietro, titolo (con sottotitolo), striscia d'accento e azioni a destra.</summary>
    internal static Panel Creaintestazioneschermofnz(string titolo, Action? indietrofnz = null, Color? accento = null,
        string? sottotitolo = null, IEnumerable<Control>? azionidestra = null)
    {
        // A fixed height of 68, the same value Creaschermatamessaggiofnz reserves for the header
        // row.
        var intestazione = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Tema.Glocolorepannello, Margin = Padding.Empty, Padding = new Padding(8, 0, 12, 0) };
        intestazione.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Tema.Glocoloreseparatore });
        // Both strips are added before the text and action panels, so they are laid out before
        // them.
        intestazione.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 4, BackColor = accento ?? Tema.Glocoloreaccento });
        // The 14-pixel top padding vertically centres 40-pixel buttons in the 68-pixel header.
        var azioni = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent, Padding = new Padding(0, 14, 0, 0) };
        foreach (Control azione in azionidestra ?? Enumerable.Empty<Control>()) azioni.Controls.Add(azione);
        var testi = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        var etichetta = new Label { Text = titolo, Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Tema.Glocoloretesto, Font = Caratterefnz(Tema.Glotagliafonttitolo, true), BackColor = Color.Transparent, UseCompatibleTextRendering = true };
        testi.Controls.Add(etichetta);
        if (!string.IsNullOrEmpty(sottotitolo))
            testi.Controls.Add(new Label { Text = sottotitolo, Dock = DockStyle.Bottom, Height = 20, ForeColor = Tema.Glocoloretestoattenuato, Font = Caratterefnz(Tema.Glotagliafontnota), BackColor = Color.Transparent });
        intestazione.Controls.Add(testi);
        intestazione.Controls.Add(azioni);
        // The text panel docks Fill; at the front of the z-order it is laid out last and takes the
        // space left by the other panels.
        testi.BringToFront();
        if (indietrofnz != null)
        {
            // The back button is added last, so it docks before the accent strip and sits at the
            // far left.
            var indietro = new IconaBottone(Icone.Disegnaindietrofnz, 24) { Dock = DockStyle.Left, Width = 44, Colore = Tema.Glocoloretesto, AccessibleName = "Indietro" };
            indietro.Click += (_, _) => indietrofnz();
            intestazione.Controls.Add(indietro);
            // The title is moved back to the front so it stays the last control laid out.
            testi.BringToFront();
        }
        return intestazione;
    }

    /// <summary>Riga di elenco: titolo, sottotitolo sotto, un accessorio a destra e il clic sulla riga.</summary>
    internal static Panel Crearigaelencofnz(string titolo, string? sottotitolo = null, bool grassetto = false, Color? colore = null,
        Control? accessorio = null, Action? alclic = null, bool separatore = true)
    {
        // 40 pixels for one line, 54 when there is a subtitle.
        var riga = new Panel { Dock = DockStyle.Top, Height = string.IsNullOrEmpty(sottotitolo) ? 40 : 54, BackColor = Color.Transparent, Padding = new Padding(4, 4, 4, 4), Margin = Padding.Empty };
        if (separatore) riga.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Tema.Glocoloreseparatore });
        if (accessorio != null)
        {
            // The accessory is docked right and added before the texts, so the title is cut with
            // an ellipsis before it reaches the accessory.
            accessorio.Dock = DockStyle.Right;
            riga.Controls.Add(accessorio);
        }
        var testi = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        testi.Controls.Add(new Label { Text = titolo, Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = colore ?? Tema.Glocoloretesto, Font = Caratterefnz(null, grassetto), BackColor = Color.Transparent, UseCompatibleTextRendering = true });
        if (!string.IsNullOrEmpty(sottotitolo))
            testi.Controls.Add(new Label { Text = sottotitolo, Dock = DockStyle.Bottom, Height = 20, AutoEllipsis = true, ForeColor = Tema.Glocoloretestoattenuato, Font = Caratterefnz(Tema.Glotagliafontnota), BackColor = Color.Transparent, UseCompatibleTextRendering = true });
        riga.Controls.Add(testi);
        testi.BringToFront();
        // Only the text area gets the click, so clicks on the accessory do not also run the row
        // action.
        if (alclic != null) Collegaclicfnz(testi, alclic);
        return riga;
    }

    /// <summary>Riga "Da/A/Cc: valore": chiusa su una riga con i puntini, aperta col testo intero; il clic commuta.</summary>
    internal static Panel Crearigacampoespandibilefnz(string etichetta, string valore, bool espanso, Action alcommuta)
    {
        var riga = new Panel { Dock = DockStyle.Top, BackColor = Color.Transparent, Padding = new Padding(4, 2, 4, 2) };
        var testo = new Label
        {
            Text = etichetta + ": " + valore,
            Dock = DockStyle.Fill,
            AutoEllipsis = !espanso,
            ForeColor = Tema.Glocoloretesto,
            Font = Caratterefnz(Tema.Glotagliafontcompatta),
            BackColor = Color.Transparent,
            UseCompatibleTextRendering = true,
        };
        // 26 pixels is one line of compact text when the row is collapsed.
        riga.Height = 26;
        riga.Controls.Add(testo);
        if (espanso)
            riga.SizeChanged += (_, _) =>
            {
                // Measures the wrapped text at the row width less its 4 + 4 padding, at least 50,
                // and adds 8. Example: three lines of 17 pixels give 59.
                int altezza = TextRenderer.MeasureText(testo.Text, testo.Font, new Size(Math.Max(50, riga.Width - 8), 0), TextFormatFlags.WordBreak).Height + 8;
                // Setting Height raises SizeChanged again; the equality check ends that loop at
                // the second call.
                if (riga.Height != altezza) riga.Height = altezza;
            };
        // A click anywhere on the row or its label calls alcommuta.
        Collegaclicfnz(riga, alcommuta);
        return riga;
    }

    /// <summary>Gruppo a fisarmonica: intestazione con titolo, contatore e freccia; il contenuto si costruisce solo se aperto.</summary>
    internal static Control Creagruppofisarmonicafnz(string titolo, int? contatore, bool aperto, Action alcommuta,
        Func<Control> costruiscicontenuto, Color? colore = null, string? sottotitolo = null)
    {
        var gruppo = new List<Control>();
        // The arrow is drawn from aperto as captured at build time. It is disabled so it acts as a
        // picture and not a separate button.
        var freccia = new IconaBottone((g, a, c) => Icone.Disegnafrecciafnz(g, a, c, aperto), 16) { Colore = colore ?? Tema.Glocoloretesto, Enabled = false, Dock = DockStyle.Right };
        Control accessorio = freccia;
        if (contatore.HasValue)
        {
            // Il contatore e' un distintivo accanto alla freccia, non parte del titolo.
            var distintivo = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
            distintivo.Controls.Add(new Label { Text = contatore.Value.ToString(), AutoSize = true, BackColor = Tema.Glocoloreaccento, ForeColor = Coloretestosusfondofnz(Tema.Glocoloreaccento), Font = Caratterefnz(Tema.Glotagliafontnota, true), Padding = new Padding(6, 1, 6, 1), Margin = new Padding(0, 8, 4, 0) });
            // Inside the flow panel the arrow must not dock; it sits after the badge.
            freccia.Dock = DockStyle.None;
            distintivo.Controls.Add(freccia);
            accessorio = distintivo;
        }
        // The header is a bold list row; its click area is the text area, so clicking the title
        // opens or closes the group.
        Panel intestazione = Crearigaelencofnz(titolo, sottotitolo, true, colore, accessorio, alcommuta);
        intestazione.BackColor = Tema.Glocolorepannello;
        intestazione.Margin = new Padding(0, 4, 0, 0);
        gruppo.Add(intestazione);
        if (aperto)
        {
            // A closed group never calls the builder. Since aperto is fixed here, opening it needs
            // the caller to build the group again.
            Control contenuto = costruiscicontenuto();
            contenuto.Dock = DockStyle.Top;
            var cornice = Creacolonnafnz(new[] { contenuto });
            // The left padding of 12 indents the content under the header.
            cornice.Padding = new Padding(12, 6, 4, 10);
            gruppo.Add(cornice);
        }
        return Creacolonnafnz(gruppo);
    }

    /// <summary>
    /// Riga che si elimina trascinandola di lato per oltre un terzo della larghezza; con conferma lo chiede prima.
    /// </summary>
    internal static Control Crearigaconswipeeliminafnz(Func<Control> costruisciriga, Action alelimina, string titoloconferma,
        string messaggioconferma, int altezza, bool conferma)
    {
        // The red background shows through as the row slides off it.
        var fondo = new Panel { Dock = DockStyle.Top, Height = altezza, BackColor = Tema.Glocoloreerrore, Margin = new Padding(0, 0, 0, 1) };
        Control riga = costruisciriga();
        riga.Dock = DockStyle.None;
        riga.Bounds = new Rectangle(0, 0, fondo.Width, altezza);
        // The row is placed by coordinates rather than docked so Left can move it; the anchors
        // still let it follow the width.
        riga.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        fondo.Controls.Add(riga);
        // The width is only followed while the row is at rest, so a resize does not cancel a drag
        // in progress.
        fondo.Resize += (_, _) => { if (riga.Left == 0) riga.Width = fondo.Width; };
        // partenza holds the screen X of the press, or -1 when no left press is active.
        int partenza = -1;
        void Collega(Control c)
        {
            // Screen coordinates are used because the row moves under the mouse; coordinates
            // relative to the row would change with each step.
            c.MouseDown += (_, e) => { if (e.Button.HasFlag(MouseButtons.Left)) { partenza = Cursor.Position.X; Glotrascinamento = false; } };
            c.MouseMove += (_, e) =>
            {
                if (partenza < 0 || !e.Button.HasFlag(MouseButtons.Left)) return;
                int spostamento = Cursor.Position.X - partenza;
                // A drag starts only after more than 8 pixels, so a small shake of the hand is
                // still a click.
                if (Math.Abs(spostamento) > 8) Glotrascinamento = true;
                // The row follows the mouse in either direction, left or right.
                if (Glotrascinamento) riga.Left = spostamento;
            };
            c.MouseUp += (_, _) =>
            {
                if (partenza < 0) return;
                partenza = -1;
                // Il clic di questa pressione e' gia' arrivato (prima del MouseUp): i prossimi aprono le righe.
                Glotrascinamento = false;
                // Example: a 300-pixel-wide row needs a drag of more than 100 pixels; 120 deletes,
                // 90 does not.
                bool oltre = Math.Abs(riga.Left) > fondo.Width / 3;
                // The row always returns to its place, before the confirm dialog or the delete
                // runs.
                riga.Left = 0;
                if (!oltre) return;
                // With confirmation the delete runs only if the dialog's "Elimina" is pressed;
                // cancelling leaves the row.
                if (conferma) Mostradialogoconfermafnz(fondo.FindForm(), titoloconferma, messaggioconferma, "Elimina", alelimina);
                else alelimina();
            };
            // Every child gets the same handlers, so the drag works from any point of the row.
            foreach (Control figlio in c.Controls) Collega(figlio);
        }
        Collega(riga);
        return fondo;
    }

    /// <summary>Schermata intera con un titolo, un messaggio e il ritorno indietro.</summary>
    internal static Control Creaschermatamessaggiofnz(FormPrincipale host, string titolo, string messaggio)
    {
        var radice = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Tema.Glocoloresfondo };
        // The first row is exactly as tall as the header; the message takes the rest.
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Going back first calls Navigazione.Indietrofnz and then asks the host to show the
        // current screen.
        radice.Controls.Add(Creaintestazioneschermofnz(titolo, () => { Navigazione.Indietrofnz(); host.Applicaschermatacorrentefnz(); }), 0, 0);
        // A non-wrapping docked label centred in the remaining area.
        radice.Controls.Add(Creaetichettafnz(messaggio, null, false, Tema.Glocoloretestoattenuato, DockStyle.Fill, null, null, ContentAlignment.MiddleCenter, false), 0, 1);
        return radice;
    }

    /// <summary>
    /// DoubleBuffered is protected, so it is set through reflection; painting to an off-screen
    /// buffer reduces flicker when a control redraws.
    /// </summary>
    internal static void Abilitadoppiobufferfnz(Control controllo) =>
        typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(controllo, true);

    // --- finestre di dialogo -----------------------------------------------------------------------------------

    /// <summary>Se il proprietario vive su un altro thread, esegue l'azione sul suo e aspetta che finisca.</summary>
    internal static bool Sulthreaddellafinestrafnz(IWin32Window? proprietario, Action azione)
    {
        // A disposed control is skipped because Invoke on it would throw; the caller then goes on
        // on the current thread.
        if (proprietario is Control c && !c.IsDisposed && c.InvokeRequired)
        {
            // Invoke blocks until the action has run on the window's thread.
            c.Invoke(azione);
            // True tells the caller the work has already been done, so it returns at once.
            return true;
        }
        return false;
    }

    /// <summary>
    /// A single OK button that does nothing more than close.
    /// </summary>
    internal static void Mostraavvisofnz(IWin32Window? proprietario, string titolo, string messaggio) =>
        Mostrafinestraruolifnz(proprietario, titolo, messaggio, new List<PulsanteDialogo> { new("OK", "conferma", () => { }) });

    /// <summary>
    /// Cancel does nothing; only the confirm button runs alconferma.
    /// </summary>
    internal static void Mostradialogoconfermafnz(IWin32Window? proprietario, string titolo, string messaggio, string testoconferma, Action alconferma) =>
        Mostrafinestraruolifnz(proprietario, titolo, messaggio, new List<PulsanteDialogo>
        {
            new("Annulla", "annulla", () => { }),
            new(testoconferma, "conferma", alconferma),
        });

    /// <summary>
    /// Finestra modale: titolo, messaggio, contenuto facoltativo e i pulsanti nell'ordine dei ruoli (conferma a destra).
    /// Il clic chiude e poi esegue l'azione; la chiusura senza scelta esegue allachiusura. Con lista il contenuto scorre.
    /// </summary>
    internal static void Mostrafinestraruolifnz(IWin32Window? proprietario, string titolo, string messaggio, List<PulsanteDialogo> pulsanti,
        Action? allachiusura = null, bool lista = false, Func<Control>? creatore = null)
    {
        // The nested call runs on the owner's thread, where InvokeRequired is false, so it builds
        // the form there.
        if (Sulthreaddellafinestrafnz(proprietario, () => Mostrafinestraruolifnz(proprietario, titolo, messaggio, pulsanti, allachiusura, lista, creatore))) return;
        // The chosen action is kept until after ShowDialog returns and the form is disposed.
        Action? scelta = null;
        using (var finestra = new Form
        {
            Text = titolo,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = proprietario != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Tema.Glocolorepannello,
            Width = 480,
            AutoScaleMode = AutoScaleMode.None,
        })
        {
            var corpo = new List<Control>();
            // The maximum width of 440 keeps wrapped text inside the 480-wide window.
            corpo.Add(Creaetichettafnz(titolo, Tema.Glotagliafonttitolo, true, Tema.Glocoloretesto, DockStyle.Top, new Padding(0, 0, 0, 6), new Size(440, 0)));
            // An empty message adds no label.
            if (messaggio.Length > 0) corpo.Add(Creaetichettafnz(messaggio, null, false, Tema.Glocoloretesto, DockStyle.Top, new Padding(0, 0, 0, 8), new Size(440, 0)));
            if (creatore != null)
            {
                Control contenuto = creatore();
                if (lista)
                {
                    // A list between 40 and 320 pixels high, with a scrollbar beyond that.
                    // Example: content 500 high gets 320; content 10 high gets 40.
                    var scorre = new Panel { Dock = DockStyle.Top, AutoScroll = true, Height = Math.Min(320, Math.Max(40, contenuto.PreferredSize.Height + 8)), BackColor = Color.Transparent };
                    contenuto.Dock = DockStyle.Top;
                    scorre.Controls.Add(contenuto);
                    contenuto = scorre;
                }
                corpo.Add(contenuto);
            }
            Panel colonna = Creacolonnafnz(corpo);
            colonna.Padding = new Padding(16, 16, 16, 8);
            var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 8), BackColor = Tema.Glocoloreareascura };
            // RightToLeft: il ruolo che viene per ultimo in Glordineruoli (conferma) sta all'estrema destra.
            foreach (PulsanteDialogo p in pulsanti.OrderByDescending(p => Array.IndexOf(Tema.Glordineruoli, p.Ruolo)))
            {
                // Colour by role, with text readable on it.
                var bottone = new PulsanteArrotondato { Text = p.Testo, BackColor = Coloreruolofnz(p.Ruolo), ForeColor = Coloretestosusfondofnz(Coloreruolofnz(p.Ruolo)), Font = Caratterefnz(Tema.Glotagliafontbottone, true), Height = 34, Margin = new Padding(6, 0, 0, 0) };
                // At least 90 pixels wide, otherwise text width plus 28. Example: text 100 wide
                // gives 128.
                bottone.Width = Math.Max(90, TextRenderer.MeasureText(p.Testo, bottone.Font).Width + 28);
                // The action is only stored here; closing the form ends ShowDialog, and the stored
                // action runs after that.
                bottone.Click += (_, _) => { scelta = p.Alclic; finestra.Close(); };
                barra.Controls.Add(bottone);
            }
            // Tanti pulsanti vanno a capo: la barra cresce quanto le righe, invece di tagliarle.
            barra.Height = Math.Max(52, barra.GetPreferredSize(new Size(480, 0)).Height);
            finestra.Controls.Add(colonna);
            finestra.Controls.Add(barra);
            // Once shown, the height is recomputed from the real layout, still capped at 640.
            finestra.Shown += (_, _) => finestra.ClientSize = new Size(finestra.ClientSize.Width, Math.Min(640, colonna.PreferredSize.Height + barra.Height + 8));
            // A first height from the preferred size at width 480, capped at 640 so tall content
            // scrolls rather than running off the screen.
            finestra.ClientSize = new Size(480, Math.Min(640, colonna.GetPreferredSize(new Size(480, 0)).Height + barra.Height + 8));
            // Modal: this call returns only when the window closes.
            finestra.ShowDialog(proprietario);
        }
        // A window closed without a button leaves scelta null, so allachiusura runs instead.
        if (scelta != null) scelta();
        else allachiusura?.Invoke();
    }

    /// <summary>Avviso non modale in fondo alla finestra col pulsante Annulla; sparisce da solo dopo la durata.</summary>
    internal static void Mostraavvisoannullafnz(Form host, string messaggio, Action alannulla, int duratams)
    {
        // Same thread handoff as the dialogs: the panel must be created and added on the window's
        // thread.
        if (Sulthreaddellafinestrafnz(host, () => Mostraavvisoannullafnz(host, messaggio, alannulla, duratams))) return;
        var avviso = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Tema.Glocoloreareascura, Padding = new Padding(12, 4, 12, 4) };
        // Timer.Interval throws on values below 1, so a zero or negative duration becomes 1 ms.
        var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, duratams) };
        void Chiudi()
        {
            timer.Stop();
            timer.Dispose();
            if (!avviso.IsDisposed) { host.Controls.Remove(avviso); avviso.Dispose(); }
        }
        // The banner closes before alannulla runs, so the timer cannot close it again afterwards.
        var annulla = Creapulsantetestofnz("Annulla", Tema.Glocoloreaccento, () => { Chiudi(); alannulla(); });
        annulla.Dock = DockStyle.Right;
        avviso.Controls.Add(Creaetichettafnz(messaggio, null, false, Tema.Glocoloretesto, DockStyle.Fill, null, null, ContentAlignment.MiddleLeft, false));
        avviso.Controls.Add(annulla);
        timer.Tick += (_, _) => Chiudi();
        // Added to the host and brought to the front, so it is drawn above the host's other
        // controls.
        host.Controls.Add(avviso);
        avviso.BringToFront();
        timer.Start();
    }

    /// <summary>Scelta di data e ora dell'invio programmato (da adesso in poi).</summary>
    internal static void Mostradialogoprogrammazionefnz(IWin32Window? proprietario, Action<DateTimeOffset> alconferma)
    {
        // The suggested time is one hour from now.
        DateTime scelta = DateTime.Now.AddHours(1);
        // MinDate lets the user go back to one minute before the dialog opened, but no further.
        var selettore = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm", Value = scelta, MinDate = DateTime.Now.AddMinutes(-1), Width = 220, Font = Caratterefnz() };
        // scelta tracks the picker, so the confirm action reads the last value shown.
        selettore.ValueChanged += (_, _) => scelta = selettore.Value;
        // The picker is passed as the dialog content through the builder argument.
        Mostrafinestraruolifnz(proprietario, "Programma invio", "Quando inviare la mail?", new List<PulsanteDialogo>
        {
            new("Annulla", "annulla", () => { }),
            new("Programma", "conferma", () => alconferma(new DateTimeOffset(scelta))),
        }, null, false, () => selettore);
    }
}
