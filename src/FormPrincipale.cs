using System.Security;
using Windows.UI.Notifications;

namespace PrileRix;

/// <summary>
/// Finestra principale: un'area per la schermata in cima alla pila di Navigazione e il piede con la firma.
/// Ogni cambio di schermata ricostruisce il controllo da capo e scarta il precedente. Dall'avvio tiene anche il
/// lavoro di fondo: battito che controlla la posta, sorveglianza del battito, invio programmato, icona nel tray.
/// </summary>
internal class FormPrincipale : Form
{
    private readonly Panel contenuto = new() { Dock = DockStyle.Fill };
    private Panel piede;
    private readonly NotifyIcon icona = new() { Text = Tema.Titolofnz() };
    private readonly ContextMenuStrip menutray = new();
    private readonly System.Windows.Forms.Timer battito = new(), sorveglianza = new(), programmate = new() { Interval = 30000 };
    private DateTime ultimobattito = DateTime.Now;
    private bool uscita, inviandoprogrammate;

    internal FormPrincipale()
    {
        Text = Tema.Titolofnz();
        Size = new Size(1100, 760);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        if (File.Exists(Tema.Glopercorsologo))
        {
            using var logo = new Bitmap(Tema.Glopercorsologo);
            Icon = Icon.FromHandle(logo.GetHicon());
            icona.Icon = Icon;
        }
        menutray.Items.Add("Apri", null, (_, _) => Mostrafnz());
        menutray.Items.Add("Esci", null, (_, _) => Escifnz());
        icona.ContextMenuStrip = menutray;
        icona.DoubleClick += (_, _) => Mostrafnz();
        icona.Visible = true;
        piede = Creapiedefnz();
        Controls.Add(contenuto);
        Controls.Add(piede);
        Aggiornaaspettofnz();
    }

    private static Panel Creapiedefnz()
    {
        Panel piede = Tema.Creapiedefirmafnz();
        piede.Dock = DockStyle.Bottom;
        return piede;
    }

    /// <summary>Costruisce il controllo della schermata in cima alla pila; da qualunque thread.</summary>
    internal void Applicaschermatacorrentefnz()
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(Applicaschermatacorrentefnz));
            return;
        }
        Schermata cima;
        lock (Navigazione.Glopilaschermate) cima = Navigazione.Glopilaschermate[^1];
        Control nuovo = cima switch
        {
            Schermata.Account => SchermataAccount.Costruiscifnz(this),
            Schermata.Lista l => SchermataLista.Costruiscifnz(this, l.Contoid, l.Cartellaid),
            Schermata.Lettura l => LettoreHtml.Costruiscifnz(this, l.Messaggioid, l.Contestoids ?? new List<long>()),
            Schermata.Editor e => Editor.Costruiscifnz(this, e.Bozzaid, e.Contoid, e.Cursorinizio, e.Focoa),
            Schermata.Ricerca => SchermataRicerca.Costruiscifnz(this),
            Schermata.Statistiche s => SchermataStatistiche.Costruiscifnz(this, s.Contoid),
            Schermata.ModificaAccount m => ModificaAccount.Costruiscifnz(this, m.Contoid),
            Schermata.Rubrica => SchermataRubrica.Costruiscifnz(this),
            Schermata.Impostazioni => SchermataImpostazioni.Costruiscifnz(this),
            Schermata.Guida => SchermataGuida.Costruiscifnz(this),
            Schermata.Regole => SchermataRegole.Costruiscifnz(this),
            Schermata.EditorRegola r => SchermataEditorRegola.Costruiscifnz(this, r.Id),
            Schermata.ElencoSpam => SchermataElencoSpam.Costruiscifnz(this),
            Schermata.Chiavi => SchermataChiavi.Costruiscifnz(this),
            Schermata.ConfigurazioneGuidata => ConfigurazioneGuidata.Costruiscifnz(this),
            _ => SchermataPrincipale.Costruiscifnz(this),
        };
        nuovo.Dock = DockStyle.Fill;
        contenuto.SuspendLayout();
        Componenti.Svuotafnz(contenuto);
        contenuto.Controls.Add(nuovo);
        contenuto.ResumeLayout();
    }

    /// <summary>Ridipinge le parti proprie della finestra col tema attivo e ricostruisce la schermata.</summary>
    internal void Aggiornaaspettofnz()
    {
        BackColor = Tema.Glocoloresfondo;
        contenuto.BackColor = Tema.Glocoloresfondo;
        Componenti.Applicatemamenufnz(menutray);
        foreach (ToolStripItem voce in menutray.Items) voce.ForeColor = Tema.Glocoloretesto;
        Panel nuovopiede = Creapiedefnz();
        Controls.Remove(piede);
        piede.Dispose();
        piede = nuovopiede;
        Controls.Add(piede);
        Applicaschermatacorrentefnz();
    }

    // --- avvio e lavoro di fondo ---------------------------------------------------------------------------------

    /// <summary>
    /// Il lavoro dell'avvio: la configurazione guidata se non c'e' ancora un account, i limiti della copia locale,
    /// l'archivio illimitato se attivo, gli invii programmati rimasti indietro, il controllo della posta di ogni
    /// account e i timer del battito, della sorveglianza e dell'invio programmato; gli avvisi di scadenza delle
    /// chiavi appena la finestra compare.
    /// </summary>
    internal void Avviafondofnz()
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        if (archivio.Elencacontifnz().Count == 0)
        {
            Navigazione.Vaifnz(new Schermata.ConfigurazioneGuidata());
            Applicaschermatacorrentefnz();
        }
        archivio.Pulisciarchiviofnz(Impostazioni.Glogiornicopialocale, Impostazioni.Glombmassimilocali);
        if (Impostazioni.Gloarchivioillimitatoattivo) MotoreArchivio.Avviaarchivioillimitatofnz();
        // Un invio programmato rimasto indietro oltre la soglia non parte piu' da solo: fallisce e lo si dice.
        long soglia = DateTimeOffset.UtcNow.AddMinutes(-Impostazioni.Gloinviodifferitosogliaritardomin).ToUnixTimeMilliseconds();
        foreach (Programmata p in archivio.Elencaprogrammatefnz().Where(p => p.Stato == InvioProgrammato.Glostatiinattesa && p.Datainvio < soglia))
            archivio.Aggiornastatoprogrammatafnz(p.Id, InvioProgrammato.Glostatifallita);
        Shown += (_, _) =>
        {
            List<string> avvisi = MotoreCifratura.Verificascadenzachiavifnz();
            if (avvisi.Count > 0) Componenti.Mostraavvisofnz(this, "Chiavi in scadenza", string.Join("\n", avvisi));
        };
        AzioniMessaggio.Lanciasicurofnz("Avvio", async () =>
        {
            await Battitofnz();
            foreach (Account conto in archivio.Elencacontifnz()) await Sincronizzazione.Sincronizzaaccountfnz(conto.Id);
        });
        Applicaintervallifnz();
        // Gli intervalli salvati in Impostazioni valgono subito, senza riavviare.
        Impostazioni.Alsalvataggio += Applicaintervallifnz;
        battito.Tick += (_, _) => AzioniMessaggio.Lanciasicurofnz("Battito", Battitofnz);
        battito.Start();
        sorveglianza.Tick += (_, _) =>
        {
            if ((DateTime.Now - ultimobattito).TotalMinutes < Impostazioni.Glosogliabattitofermominuti) return;
            Credenziali.Registralogfnz("Sorveglianza", "battito fermo", "warn", ultimobattito.ToString("s"));
            battito.Stop();
            battito.Start();
            AzioniMessaggio.Lanciasicurofnz("Battito", Battitofnz);
        };
        sorveglianza.Start();
        programmate.Tick += (_, _) => AzioniMessaggio.Lanciasicurofnz("Invioprogrammato", Invioprogrammatofnz);
        programmate.Start();
    }

    /// <summary>Gli intervalli del battito e della sorveglianza come sono salvati ora (almeno un minuto).</summary>
    private void Applicaintervallifnz()
    {
        battito.Interval = (int)Math.Max(60000, Impostazioni.Glointervallobattitominuti * 60000);
        sorveglianza.Interval = (int)Math.Max(60000, Impostazioni.Glointervallosorveglianzaminuti * 60000);
    }

    /// <summary>
    /// Un battito, sotto il lucchetto della sincronizzazione: per ogni account la posta in arrivo nuova (regole e
    /// notifica, ma non alla prima sincronizzazione), qualche blocco di arretrato, le altre cartelle riconciliate e
    /// il cestino ripulito dei messaggi piu' vecchi del periodo di conservazione.
    /// </summary>
    internal async Task Battitofnz()
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        await Sincronizzazione.Glolucchettosync.WaitAsync();
        try
        {
            foreach (Account conto in archivio.Elencacontifnz())
            {
                EsitoSync esito = await Sincronizzazione.Controllacontofnz(conto);
                if (!esito.Primasync)
                {
                    foreach (Messaggio m in esito.Nuovi)
                    {
                        MotoreRegole.Applicaregolefnz(m, conto);
                        // Una mail che una regola ha gia' tolto dalla posta in arrivo non si annuncia.
                        if (archivio.Cartellaperidfnz(m.Cartellaid)?.Tipo == "INBOX") Notificafnz(m, conto);
                    }
                }
                await Arretratofnz(conto);
                await Sincronizzazione.Riconciliatuttecartellefnz(conto);
                Cartella? cestino = archivio.Cartellapertipofnz(conto.Id, "CESTINO");
                long limite = DateTimeOffset.UtcNow.AddDays(-Impostazioni.Gloperiodoconservazionecestitogiorni).ToUnixTimeMilliseconds();
                if (cestino != null)
                    foreach (Messaggio vecchio in archivio.Elencamessaggifnz(cestino.Id, int.MaxValue, 0).Where(m => m.Dataora < limite))
                        AzioniMessaggio.Eliminamessaggioserverfnz(vecchio);
            }
        }
        finally
        {
            Sincronizzazione.Glolucchettosync.Release();
            ultimobattito = DateTime.Now;
        }
    }

    /// <summary>I blocchi di arretrato della posta in arrivo che spettano a un ciclo di fondo.</summary>
    private static async Task Arretratofnz(Account conto)
    {
        Cartella? inbox = ArchivioAccesso.Archiviofnz().Cartellapertipofnz(conto.Id, "INBOX");
        if (inbox == null) return;
        try
        {
            using var imap = await Connessioni.Connettiimapfnz(conto, await Credenziali.Passwordcontofnz(conto));
            var cartella = await imap.GetFolderAsync(inbox.Nome);
            await cartella.OpenAsync(MailKit.FolderAccess.ReadOnly);
            await Sincronizzazione.Scaricaarretratocartellafnz(conto, inbox, cartella, Sincronizzazione.Globlocchiperciclo);
        }
        catch (Exception e)
        {
            Credenziali.Registralogfnz("Arretratofnz", "account " + conto.Id, "errore", e.GetType().Name);
        }
    }

    /// <summary>Avviso di Windows per una mail nuova, col suono dell'account o quello generale; toccato apre la mail.</summary>
    private void Notificafnz(Messaggio m, Account conto)
    {
        if (!Impostazioni.Glonotifichepushattive || conto.Notifiche == 0) return;
        string suono = conto.Suoneriauri.Length > 0 ? conto.Suoneriauri : Impostazioni.Glosuoneriagenerale;
        ToastNotification toast = Toastfnz(Utilita.Nomebrevemittentefnz(m.Mittente), m.Oggetto, suono, m.Id.ToString());
        toast.Activated += (_, _) => BeginInvoke(new Action(() =>
        {
            Mostrafnz();
            Navigazione.Vaifnz(new Schermata.Lettura(m.Id));
            Applicaschermatacorrentefnz();
        }));
        ToastNotificationManager.CreateToastNotifier(Tema.Gloaumidapp).Show(toast);
    }

    private static ToastNotification Toastfnz(string titolo, string testo, string suono, string tag)
    {
        var xml = new Windows.Data.Xml.Dom.XmlDocument();
        xml.LoadXml("<toast><visual><binding template=\"ToastGeneric\"><text>" + SecurityElement.Escape(titolo) + "</text><text>"
            + SecurityElement.Escape(testo) + "</text></binding></visual>"
            + (suono.Length > 0 ? "<audio src=\"" + SecurityElement.Escape(suono) + "\"/>" : "<audio silent=\"true\"/>") + "</toast>");
        return new ToastNotification(xml) { Tag = tag };
    }

    /// <summary>Invia le mail programmate giunte all'ora e dice una volta sola com'e' andata ciascuna.</summary>
    internal async Task Invioprogrammatofnz()
    {
        // Un giro alla volta: uno lento non deve trovarsi accanto il successivo sulle stesse righe.
        if (!Impostazioni.Gloinviodifferitoattivo || inviandoprogrammate) return;
        inviandoprogrammate = true;
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        long adesso = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            foreach (Programmata p in archivio.Elencaprogrammatefnz().Where(p => p.Stato == InvioProgrammato.Glostatiinattesa && p.Datainvio <= adesso))
                await InvioProgrammato.Inviamailprogrammatafnz(p);
        }
        finally { inviandoprogrammate = false; }
        foreach (Programmata p in archivio.Elencaprogrammatefnz().Where(p => !p.Notificato && (p.Stato == InvioProgrammato.Glostatiinviata || p.Stato == InvioProgrammato.Glostatifallita)))
        {
            string oggetto = Invio.Bozzadadbfnz(new BozzaDb { Contoid = p.Contoid, Dati = p.Dati }).Oggetto;
            ToastNotificationManager.CreateToastNotifier(Tema.Gloaumidapp).Show(Toastfnz(
                p.Stato == InvioProgrammato.Glostatiinviata ? "Mail programmata inviata" : "Mail programmata non inviata", oggetto, "", "programmata" + p.Id));
            archivio.Aggiornanotificatoprogrammatafnz(p.Id, true);
        }
    }

    // --- tray e chiusura -----------------------------------------------------------------------------------------

    private void Mostrafnz()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>Esce davvero, anche quando la X riduce nel tray.</summary>
    private void Escifnz()
    {
        uscita = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Con l'impostazione attiva la X nasconde la finestra: il lavoro di fondo continua e l'icona resta nel tray.
        if (!uscita && Impostazioni.Glopulsantechiusuraminimizza && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        foreach (var timer in new[] { battito, sorveglianza, programmate }) timer.Stop();
        Impostazioni.Alsalvataggio -= Applicaintervallifnz;
        icona.Visible = false;
        icona.Dispose();
        base.OnFormClosed(e);
    }
}
