namespace PrileRix;

/// <summary>
/// Editor della composizione del messaggio: testo senza citazioni, cattura degli appunti con CreaLink e sezione allegati.
/// </summary>
internal static class AllegatiEditor
{
  /// <summary>
  /// Testo estratto dal campo di composizione: la parte dal separatore di inoltro in poi e le righe citate con '>' vengono escluse.
  /// </summary>
  internal static string Testosenzacitazionifnz(string testo)
  {
    // Only the first occurrence of the forward separator counts; everything from it onward is
    // dropped, and if it is absent the whole text is kept.
    var i = testo.IndexOf(Invio.Gloseparatoreinoltro, StringComparison.Ordinal);
    var diretto = i >= 0 ? testo.Substring(0, i) : testo;
    // A line counts as quoted when its first non-blank character is '>', so indented quotes are
    // dropped too. Splitting on '\n' leaves any '\r' at the end of the kept lines.
    return string.Join("\n", diretto.Split('\n').Where(r => !r.TrimStart().StartsWith(">")));
  }

  /// <summary>
  /// Sonda gli appunti e, se contengono un link CreaLink non ancora nel messaggio, propone all'utente di inserirlo.
  /// </summary>
  internal static void Sondaappuntifnz(FormPrincipale host, Func<string> gettesto, Action<string> settesto, Bozza b, Func<string> getultimo, Action<string> setultimo)
  {
    try
    {
      if (!Clipboard.ContainsText())
      {
        return;
      }
      var testoappunti = Clipboard.GetText().Trim();
      // Text that was already offered is skipped, so the same clipboard content prompts only once
      // even when it is probed many times.
      if (testoappunti.Length == 0 || testoappunti == getultimo())
      {
        return;
      }
      if (!Impostazioni.Eunlinkcrealinkfnz(testoappunti))
      {
        return;
      }
      var testo = gettesto();
      // No prompt is shown when the link is already in the body, for example after the user pasted
      // it by hand.
      if (testo.Contains(testoappunti))
      {
        return;
      }
      // The link is marked as seen before the user answers, so declining does not bring the prompt
      // back, nor does the next probe while the dialog is open.
      setultimo(testoappunti);
      // The confirmation runs later. It writes the text as it is then, so edits made while the
      // dialog is open are kept.
      Componenti.Mostradialogoconfermafnz(host, "Link CreaLink", "Inserire nella mail il link copiato?\n" + testoappunti, "Inserisci nella mail", () =>
      {
        settesto(gettesto().TrimEnd() + "\n" + testoappunti + "\n");
        // Once a link is inserted, every pending-link row is cleared, not only the one for this
        // file.
        b.Inattesalink.Clear();
      });
    }
    catch (Exception)
    {
      // Any clipboard failure, such as another process holding the clipboard, just ends this
      // probe.
      return;
    }
  }

  /// <summary>
  /// Sezione allegati dell'editor: dimensione totale rispetto al limite della casella, pulsanti per aggiungere file, aprire CreaLink e zippare, e righe degli allegati e dei link in attesa.
  /// </summary>
  internal static Panel Costruiscisezioneallegatifnz(FormPrincipale host, Bozza b, List<Account> conti, Func<int> getindiceconto, List<AllegatoBozza> coda, HashSet<long> tentatilimite, Func<string> gettesto, Action<bool> setbackgroundterminato, Action ridisegnacorpofnz)
  {
    var conto = conti[getindiceconto()];
    // Zero means the limit is still unknown. The set lets each account try the server only once
    // per set, even across redraws.
    if (conto.Limiteallegati == 0 && tentatilimite.Add(conto.Id))
    {
      AzioniMessaggio.Lanciasicurofnz("Editor.Limiteallegati", async () =>
      {
        var pw = await Credenziali.Passwordcontofnz(conto);
        var r = await Connessioni.Testaconnessionefnz(conto, pw, null);
        // The probed limit is kept only when the test returned no error (Item1 null) and a
        // positive size. Otherwise it stays zero and is not retried.
        if (r.Item1 is null && r.Item2 > 0L)
        {
          conto.Limiteallegati = r.Item2;
          ArchivioAccesso.Archiviofnz().Impostalimiteallegatifnz(conto.Id, r.Item2);
        }
        // This is signalled even when nothing was learned, so the caller can redraw once the
        // background work ends.
        setbackgroundterminato(true);
      });
    }
    var intero = new FlowLayoutPanel
    {
      Dock = DockStyle.Top,
      FlowDirection = FlowDirection.TopDown,
      WrapContents = false,
      AutoSize = true,
      BackColor = Color.Transparent
    };
    // The estimate adds each attachment's mail weight to the body length in characters.
    var totale = b.Allegati.Sum(x => Invio.Pesomailfnz(x.Dimensione)) + gettesto().Length;
    var limite = Invio.Limitebytescontofnz(conto);
    var eccedente = totale > limite;
    intero.Controls.Add(Componenti.Creaetichettafnz("Allegati: " + Stampa.Formatadimensionefnz(totale) + " / " + Stampa.Formatadimensionefnz(limite) + (eccedente ? " - limite superato, usa CreaLink" : ""), null, false, eccedente ? Tema.Glocoloreerrore : Tema.Glocoloretesto, DockStyle.Top));
    var barra = new FlowLayoutPanel
    {
      Dock = DockStyle.Top,
      FlowDirection = FlowDirection.LeftToRight,
      AutoSize = true,
      BackColor = Color.Transparent,
      Margin = new Padding(0, 4, 0, 4)
    };
    barra.Controls.Add(Componenti.Creapulsantetestofnz("Aggiungi file", Tema.Glocoloreaccento, () =>
    {
      using var f = new OpenFileDialog { Multiselect = true, CheckFileExists = true };
      if (f.ShowDialog(host) == DialogResult.OK)
      {
        foreach (var percorso in f.FileNames)
        {
          // New files go to the queue, not straight into the draft. The redraw lets the queue be
          // processed one file at a time.
          coda.Add(Invio.Leggiinfofilefnz(percorso));
        }
      }
      ridisegnacorpofnz();
    }));
    barra.Controls.Add(Componenti.Creapulsantetestofnz("Apri CreaLink", Tema.Glocoloretesto, () => Tema.Apriurlfnz(Impostazioni.Glourlcrealink)));
    // The zip button appears only with two or more attachments.
    if (b.Allegati.Count > 1)
    {
      barra.Controls.Add(Componenti.Creapulsantetestofnz("Zippa allegati", Tema.Glocoloretesto, () => AzioniMessaggio.Lanciasicurofnz("Editor.Zippaallegati", async () =>
      {
        // The zip works on a copy made before the background task starts, so the list is not read
        // while it might change.
        var dazippare = b.Allegati.ToList();
        try
        {
          var zippato = await Task.Run(() => Invio.Zippaallegatifnz(dazippare));
          // The list is replaced only after the zip succeeds. On failure the original attachments
          // stay and only the exception type is logged.
          b.Allegati.Clear();
          b.Allegati.Add(zippato);
        }
        catch (Exception ex)
        {
          Credenziali.Registralogfnz("Editor", "zippaallegati", "errore", ex.GetType().Name);
        }
        setbackgroundterminato(true);
      })));
    }
    intero.Controls.Add(barra);
    foreach (var a in b.Allegati.ToList())
    {
      // The loops go over copies, so removing while the UI is built does not break the
      // enumeration.
      intero.Controls.Add(Componenti.Crearigaelencofnz(a.Nome, Stampa.Formatadimensionefnz(a.Dimensione), false, null, Componenti.Creapulsantetestofnz("Rimuovi", Tema.Glocoloreerrore, () =>
      {
        _ = b.Allegati.Remove(a);
        ridisegnacorpofnz();
      })));
    }
    foreach (var attesa in b.Inattesalink.ToList())
    {
      intero.Controls.Add(Componenti.Crearigaelencofnz("In attesa del link CreaLink: " + attesa, null, false, null, Componenti.Creapulsantetestofnz("Rimuovi", Tema.Glocoloreerrore, () =>
      {
        _ = b.Inattesalink.Remove(attesa);
        ridisegnacorpofnz();
      })));
    }
    return intero;
  }

  /// <summary>
  /// Elabora il primo file in coda: se entra nel limite della casella chiede se allegarlo o inviarlo come link CreaLink, altrimenti propone CreaLink; in ogni caso il file esce dalla coda.
  /// </summary>
  internal static void Elaboracodafnz(FormPrincipale host, Bozza b, Account conto, List<AllegatoBozza> coda, string testo, Action ridisegnacorpofnz)
  {
    if (coda.Count == 0)
    {
      return;
    }
    var testa = coda[0];
    var totale = b.Allegati.Sum(x => Invio.Pesomailfnz(x.Dimensione)) + testo.Length;
    var limite = Invio.Limitebytescontofnz(conto);
    // The incoming file's mail weight is added to the current total before comparing, so a file
    // that would push the message over the limit is sent to the share-link path.
    if (totale + Invio.Pesomailfnz(testa.Dimensione) > limite)
    {
      Componenti.Mostrafinestraruolifnz(host, "File troppo grande per la casella", testa.Nome + " (" + Stampa.Formatadimensionefnz(testa.Dimensione) + ") supera il limite della casella (" + Stampa.Formatadimensionefnz(limite) + "). Verra' usato CreaLink: apri la pagina, accedi, carica il file e copia il link; poi torna qui.", new List<PulsanteDialogo>
      {
        new("Apri CreaLink", "conferma", () =>
        {
          b.Inattesalink.Add(testa.Nome);
          // Every button and the close callback remove the head, so the queue always moves forward
          // and a file is never offered twice.
          coda.RemoveAt(0);
          Tema.Apriurlfnz(Impostazioni.Glourlcrealink);
          ridisegnacorpofnz();
        }),
        new("Annulla", "distruttivo", () =>
        {
          coda.RemoveAt(0);
          ridisegnacorpofnz();
        })
      }, () =>
      {
        // Closing the dialog without a choice works the same as Annulla.
        coda.RemoveAt(0);
        ridisegnacorpofnz();
      }, true, null);
      return;
    }
    Componenti.Mostrafinestraruolifnz(host, "Come inviare il file?", testa.Nome + " (" + Stampa.Formatadimensionefnz(testa.Dimensione) + ")", new List<PulsanteDialogo>
    {
      new("Allega", "conferma", () =>
      {
        b.Allegati.Add(testa);
        coda.RemoveAt(0);
        ridisegnacorpofnz();
      }),
      new("Invia come link CreaLink", "secondario", () =>
      {
        b.Inattesalink.Add(testa.Nome);
        coda.RemoveAt(0);
        Tema.Apriurlfnz(Impostazioni.Glourlcrealink);
        ridisegnacorpofnz();
      }),
      new("Annulla", "distruttivo", () =>
      {
        coda.RemoveAt(0);
        ridisegnacorpofnz();
      })
    }, () =>
    {
      coda.RemoveAt(0);
      ridisegnacorpofnz();
    }, true, null);
  }
}
