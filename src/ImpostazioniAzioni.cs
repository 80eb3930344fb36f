namespace PrileRix;

/// <summary>
/// Costruttori grafici e normalizzazioni delle azioni rapide e della modalità dei pulsanti di azione in Impostazioni, senza stato proprio.
/// </summary>
internal static class ImpostazioniAzioni
{
  /// <summary>
  /// Etichetta visibile di una chiave d'azione rapida; nelle liste la voce "letto" indica entrambi i versi.
  /// </summary>
  internal static string Etichettaazionefnz(string azione, bool lista)
  {
    // Unknown keys are shown as they are. "letto" reads as a toggle in lists and as "mark as
    // unread" elsewhere.
    return azione switch
    {
      "rispondi" => "Rispondi",
      "rispondiatutti" => "Rispondi a tutti",
      "inoltra" => "Inoltra",
      "elimina" => "Elimina",
      "sposta" => "Sposta",
      "contrassegna" => "Contrassegna",
      "letto" => lista ? "Segna come letto/non letto" : "Segna come non letto",
      "spam" => "Segnala/togli spam",
      "stampa" => "Stampa",
      "sorgente" => "Visualizza sorgente",
      "esportaeml" => "Esporta .eml",
      _ => azione
    };
  }

  /// <summary>
  /// Sposta l'elemento a indice nella direzione indicata di una posizione; i margini sono protetti.
  /// </summary>
  internal static void Scambiaelementifnz(List<string> lista, int indice, bool su)
  {
    var altro = su ? indice - 1 : indice + 1;
    // Moving the first item up or the last item down does nothing. An index outside the list is
    // not checked when the neighbour is valid.
    if (altro < 0 || altro >= lista.Count)
    {
      return;
    }
    (lista[indice], lista[altro]) = (lista[altro], lista[indice]);
  }

  /// <summary>
  /// Riga ordinabile di azioni: casella a sinistra, etichetta al centro, frecce a destra.
  /// </summary>
  internal static Control Rigaazioneordinabilefnz(string etichetta, int indice, int totale, bool abilitato, Action<bool> oncambiaabilitato, Action alsumuovofnz, Action algiumuovofnz)
  {
    var riga = new Panel
    {
      Dock = DockStyle.Top,
      Height = 32,
      Padding = new Padding(0, 2, 0, 2),
      BackColor = Tema.Glocoloresfondo
    };
    var casella = new CheckBox
    {
      Checked = abilitato,
      AutoSize = false,
      Width = 20,
      Dock = DockStyle.Left
    };
    // Click is used instead of CheckedChanged, so only user toggles report back, not setting
    // Checked during construction.
    casella.Click += (_, _) => oncambiaabilitato(casella.Checked);
    var etichettamostrata = Componenti.Creaetichettafnz(etichetta, null, false, null, DockStyle.Fill, new Padding(4, 0, 0, 0), null, ContentAlignment.MiddleLeft);
    var frecce = new FlowLayoutPanel
    {
      FlowDirection = FlowDirection.LeftToRight,
      AutoSize = true,
      Dock = DockStyle.Right,
      BackColor = Color.Transparent
    };
    // The up arrow is enabled only from the second row, and the down arrow only up to the
    // next-to-last row.
    frecce.Controls.Add(SchermataAccount.Creafrecciaordinefnz(indice > 0, true, alsumuovofnz));
    frecce.Controls.Add(SchermataAccount.Creafrecciaordinefnz(indice < totale - 1, false, algiumuovofnz));
    // Docked controls are added right-to-left in reverse: the last one added is laid out first.
    // That keeps the checkbox at the left and lets the Fill label take the remaining space.
    riga.Controls.Add(frecce);
    riga.Controls.Add(etichettamostrata);
    riga.Controls.Add(casella);
    return riga;
  }

  /// <summary>
  /// Sezione di selezione della modalità dei pulsanti di azione (icona e testo, solo testo, solo icone).
  /// </summary>
  internal static Control Rigamodalitapulsantifnz(string modalitapulsanti, Action<string> alcambio)
  {
    (string chiave, string etichetta)[] scelte = [("iconaetesto", "Icona e testo"), ("solotesto", "Solo testo"), ("soloicona", "Solo icone")];
    var colonna = new Panel
    {
      Dock = DockStyle.Top,
      AutoSize = true,
      Padding = new Padding(0, 0, 0, 10),
      BackColor = Tema.Glocoloresfondo
    };
    var struttura = new FlowLayoutPanel
    {
      FlowDirection = FlowDirection.TopDown,
      WrapContents = false,
      AutoSize = true,
      Dock = DockStyle.Top,
      BackColor = Color.Transparent
    };
    struttura.Controls.Add(Componenti.Creaetichettafnz("Modalita' pulsanti azione", null, false, null, null, new Padding(0, 0, 0, 4)));
    var riga = new FlowLayoutPanel
    {
      FlowDirection = FlowDirection.LeftToRight,
      AutoSize = true,
      BackColor = Color.Transparent
    };
    foreach (var (chiave, etichetta) in scelte)
    {
      var pulsante = new RadioButton
      {
        Text = etichetta,
        Checked = modalitapulsanti == chiave,
        AutoSize = true,
        ForeColor = Tema.Glocoloretesto,
        Margin = new Padding(0, 0, 16, 0)
      };
      // Click, not CheckedChanged, so only the button the user picks reports a change, even though
      // the radio group also unchecks the others.
      pulsante.Click += (_, _) => alcambio(chiave);
      riga.Controls.Add(pulsante);
    }
    struttura.Controls.Add(riga);
    colonna.Controls.Add(struttura);
    return colonna;
  }

  /// <summary>
  /// Sezione con titolo e una riga ordinabile per ogni azione, nell'ordine della lista; la casella segue le azioni abilitate.
  /// </summary>
  internal static Control Sezioneazionifnz(string titolo, bool lista, Dictionary<string, bool> direttiazione, List<string> ordineazione, Action ridisegnafnz)
  {
    var intero = new List<Control>();
    intero.Add(Componenti.Creaetichettafnz(titolo, null, false, null, DockStyle.Top, new Padding(0, 10, 0, 6)));
    for (var i = 0; i < ordineazione.Count; i++)
    {
      // The index is copied per iteration so each row's arrows move that row's position.
      var catturato = i;
      var azione = ordineazione[i];
      // An action missing from the dictionary shows as disabled.
      intero.Add(Rigaazioneordinabilefnz(Etichettaazionefnz(azione, lista), catturato, ordineazione.Count, direttiazione.GetValueOrDefault(azione), v =>
      {
        direttiazione[azione] = v;
      }, () =>
      {
        Scambiaelementifnz(ordineazione, catturato, true);
        // After a swap the whole section is redrawn, so each row's captured index matches the list
        // again.
        ridisegnafnz();
      }, () =>
      {
        Scambiaelementifnz(ordineazione, catturato, false);
        ridisegnafnz();
      }));
    }
    return Componenti.Creacolonnafnz(intero);
  }

  /// <summary>
  /// Imposta per ogni chiave valida se compare nella stringa separata da virgole delle azioni abilitate.
  /// </summary>
  internal static void Inizializzadirettifnz(string csv, Dictionary<string, bool> direttiazione, List<string> chiavivalide)
  {
    // Entries are trimmed and empty ones are dropped, so extra spaces and double commas do no
    // harm. An empty string enables nothing.
    var abilitate = csv.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToHashSet();
    foreach (var chiave in chiavivalide)
    {
      // Every valid key gets an explicit value. Unknown names in the CSV are ignored, and keys
      // already in the dictionary but not valid are left as they are.
      direttiazione[chiave] = abilitate.Contains(chiave);
    }
  }
}
