using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrileRix.Tests;

/// <summary>
/// Ogni test parte da una cartella dati nuova (APPDATA), con archivio, impostazioni e pila delle schermate da capo.
/// </summary>
public abstract class Ambiente : IDisposable
{
    private static Dictionary<FieldInfo, object?>? Gloimpostazioniiniziali;
    protected readonly string Cartella;

    protected Ambiente()
    {
        Cartella = Path.Combine(Path.GetTempPath(), "prilerix-test", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Cartella);
        Environment.SetEnvironmentVariable("APPDATA", Cartella);
        const BindingFlags statici = BindingFlags.Static | BindingFlags.NonPublic;
        var campi = typeof(Impostazioni).GetFields(statici).Where(f => !f.IsInitOnly && !f.IsLiteral).ToList();
        Gloimpostazioniiniziali ??= campi.ToDictionary(f => f, f => f.GetValue(null));
        foreach (var coppia in Gloimpostazioniiniziali) coppia.Key.SetValue(null, coppia.Value);
        FieldInfo archivio = typeof(ArchivioAccesso).GetField("gloarchivio", statici)!;
        // Sul thread dell'interfaccia: un timer lasciato da un test prima non crea un secondo archivio nel frattempo.
        Ui.Esegui(() =>
        {
            (archivio.GetValue(null) as ArchivioDb)?.Chiudifnz();
            archivio.SetValue(null, null);
            ArchivioAccesso.Archiviofnz();
        });
        Navigazione.Glopilaschermate.RemoveRange(1, Navigazione.Glopilaschermate.Count - 1);
        ((List<long>)typeof(SchermataLista).GetField("Gloselezionati", statici)!.GetValue(null)!).Clear();
        CifraturaCredenziali.Inizializzacifraturacredenzialifnz();
        MotoreRegole.Assicuraregolaspamfnz();
    }

    /// <summary>
    /// I controlli lasciati senza Dispose si finalizzano qui, finche' la connessione al display c'e' ancora: Mono li
    /// finalizzerebbe all'uscita, dopo averla chiusa.
    /// </summary>
    public virtual void Dispose()
    {
        // Una finestra rimasta aperta da un test fallito non deve lavorare sull'archivio del test dopo.
        Impostazioni.Glopulsantechiusuraminimizza = false;
        Ui.Esegui(() => { foreach (FormPrincipale finestra in Application.OpenForms.OfType<FormPrincipale>().ToList()) finestra.Close(); });
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>Aspetta che la mail con quell'oggetto sia arrivata nella posta in arrivo del server.</summary>
    internal static void Attendiconsegna(Account conto, string oggetto)
    {
        var fine = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            using (var imap = Connessioni.Connettiimapfnz(conto, CifraturaAggancio.Glodecifrafnz(conto.Passwordcifrata)).Result)
            {
                var inbox = imap.Inbox;
                inbox.Open(MailKit.FolderAccess.ReadOnly);
                if (inbox.Search(MailKit.Search.SearchQuery.SubjectContains(oggetto)).Count > 0) return;
            }
            if (DateTime.UtcNow > fine) throw new TimeoutException("mail non consegnata: " + oggetto);
            Thread.Sleep(200);
        }
    }

    /// <summary>Un account di una casella di posta.test sui server locali, salvato nell'archivio.</summary>
    internal static Account Conto(string nome, string sicurezza = "SSL")
    {
        var conto = new Account
        {
            Nome = nome, Indirizzo = nome + "@posta.test", Utente = nome + "@posta.test",
            Imaphost = "imap.posta.test", Imapporta = sicurezza == "SSL" ? 993 : 143, Imapsicurezza = sicurezza,
            Smtphost = "smtp.posta.test", Smtpporta = sicurezza == "SSL" ? 465 : 587, Smtpsicurezza = sicurezza,
            Passwordcifrata = CifraturaAggancio.Glocifrafnz("password-" + nome),
        };
        conto.Id = ArchivioAccesso.Archiviofnz().Salvacontofnz(conto);
        return conto;
    }

    /// <summary>Una mail nuova da bruno a carla, gia' sincronizzata nella posta in arrivo di carla.</summary>
    internal static Messaggio Mailacarla(Account bruno, Account carla, string oggetto)
    {
        Invio.Inviamessaggiofnz(bruno, new Bozza { A = "carla@posta.test", Oggetto = oggetto, Testo = "ripensamento" }, null).Wait();
        Attendiconsegna(carla, oggetto);
        Sincronizzazione.Sincronizzaaccountfnz(carla.Id).Wait();
        var archivio = ArchivioAccesso.Archiviofnz();
        return archivio.Elencamessaggifnz(archivio.Cartellapertipofnz(carla.Id, "INBOX").Id, 500, 0).Single(m => m.Oggetto == oggetto);
    }

    /// <summary>Un account il cui server non si raggiunge (o, con la porta data, uno che il test tiene), salvato nell'archivio.</summary>
    internal static Account Contosenzaserver(int imapporta = 1)
    {
        var dora = new Account { Nome = "dora", Indirizzo = "dora@altrove.test", Imaphost = "127.0.0.1", Imapporta = imapporta, Smtphost = "127.0.0.1", Smtpporta = 1 };
        dora.Id = ArchivioAccesso.Archiviofnz().Salvacontofnz(dora);
        return dora;
    }

    /// <summary>Una mail gia' in archivio col suo corpo, di un account senza server raggiungibile.</summary>
    internal static Messaggio Mailsenzaserver(string corpotesto, string corpohtml, bool scaricato = true)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        Account dora = Contosenzaserver();
        long inbox = archivio.Salvacartellafnz(new Cartella { Contoid = dora.Id, Nome = "INBOX", Nomevisibile = "Posta in arrivo", Tipo = "INBOX" });
        var m = new Messaggio { Contoid = dora.Id, Cartellaid = inbox, Uid = 1, Messageid = "<l1@altrove.test>", Mittente = "banca@altrove.test", Oggetto = "Verifica",
            Corpotesto = corpotesto, Corpohtml = corpohtml, Scaricato = scaricato, Letto = true };
        m.Id = archivio.Inseriscimessaggiofnz(m);
        return m;
    }
}

/// <summary>Un solo thread dell'interfaccia per tutti i test che creano controlli, con la sua coda dei messaggi.</summary>
internal static class Ui
{
    private static Form? Gloancora;

    private static Form Ancorafnz()
    {
        if (Gloancora != null) return Gloancora;
        var pronta = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Gloancora = new Form { ShowInTaskbar = false };
            _ = Gloancora.Handle;
            pronta.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        pronta.Wait();
        return Gloancora!;
    }

    /// <summary>Esegue il corpo del test sul thread dell'interfaccia e ne riporta l'eccezione.</summary>
    internal static void Esegui(Action corpo)
    {
        Exception? errore = null;
        Ancorafnz().Invoke(new Action(() => { try { corpo(); } catch (Exception e) { errore = e; } }));
        if (errore != null) throw new Exception(errore.Message, errore);
    }

    /// <summary>Fa girare i messaggi finche' la condizione non e' vera; fallisce allo scadere.</summary>
    internal static void Attendi(Func<bool> condizione, int millisecondi = 20000)
    {
        var fine = DateTime.UtcNow.AddMilliseconds(millisecondi);
        while (!condizione())
        {
            if (DateTime.UtcNow > fine) throw new TimeoutException("condizione non raggiunta");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    internal static IEnumerable<Control> Tutti(Control radice) =>
        radice.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Tutti(c)));

    /// <summary>Il primo controllo del tipo col testo (o nome accessibile) dato.</summary>
    internal static T Trova<T>(Control radice, string testo) where T : Control =>
        Tutti(radice).OfType<T>().FirstOrDefault(c => c.Text == testo || c.AccessibleName == testo)
        ?? throw new InvalidOperationException("nessun " + typeof(T).Name + " \"" + testo + "\"");

    internal static void Clic(Control controllo) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(controllo, new object[] { EventArgs.Empty });

    /// <summary>Un evento del mouse (OnMouseDown, OnMouseMove, OnMouseUp) coi tasti dati, come lo manda il sistema.</summary>
    internal static void Mouse(Control controllo, string evento, MouseButtons tasti) =>
        typeof(Control).GetMethod(evento, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(controllo, new object[] { new MouseEventArgs(tasti, 1, 5, 5, 0) });

    /// <summary>
    /// Prepara la risposta al prossimo dialogo modale: quando compare, compila e poi preme il pulsante col testo dato.
    /// </summary>
    internal static void Rispondi(string pulsante, Action<Form>? compila = null)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            Form? dialogo = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (dialogo == null) return;
            timer.Stop();
            timer.Dispose();
            compila?.Invoke(dialogo);
            Clic(Trova<Button>(dialogo, pulsante));
        };
        timer.Start();
    }

    /// <summary>La finestra principale come la apre il programma, gia' mostrata.</summary>
    internal static FormPrincipale Finestra()
    {
        var finestra = new FormPrincipale();
        finestra.Show();
        Application.DoEvents();
        return finestra;
    }
}
