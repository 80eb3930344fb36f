/*
 * Drives the main window on the shared UI thread the way a user meets it: the first-run guided
 * setup, folder labels with unread counts, the background heartbeat that syncs, applies rules,
 * notifies and empties old trash, scheduled sending, the heartbeat interval setting, closing to
 * the tray, and trimming the local copy at startup. Tests that call Battitofnz or
 * Invioprogrammatofnz build the window through Ui.Esegui but await those methods from the test
 * thread. Notification checks read ToastNotificationManager.Mostrate, which those tests empty
 * first.
 */
using Windows.UI.Notifications;

namespace PrileRix.Tests;

/// <summary>La finestra principale e il lavoro che parte con lei, come li incontra chi usa il programma.</summary>
public class FinestraTest : Ambiente
{
    private static ArchivioDb Archivio => ArchivioAccesso.Archiviofnz();

    [Fact]
    public void Al_primo_avvio_senza_account_si_apre_la_configurazione_guidata()
    {
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            // With no account saved, starting the background work puts the guided configuration on
            // top of the screen stack.
            finestra.Avviafondofnz();
            Assert.Equal(new Schermata.ConfigurazioneGuidata(), Navigazione.Glopilaschermate[^1]);
            Assert.NotNull(Ui.Trova<Label>(finestra, "Benvenuto: qual e' il tuo indirizzo email?"));
            // Going back pops it, leaving the main screen as the only entry.
            Ui.Clic(Ui.Trova<Control>(finestra, "Indietro"));
            Assert.Equal(new Schermata.Principale(), Assert.Single(Navigazione.Glopilaschermate));
            finestra.Close();
        });
    }

    [Fact]
    public void La_schermata_principale_mostra_le_cartelle_con_le_non_lette_e_apre_la_lista()
    {
        Account anna = Conto("anna");
        // The first sync fills the inbox from the local server; the unread count is read from the
        // archive, not fixed, and labels show name, two spaces and the count in parentheses, e.g.
        // "Posta in arrivo  (3)" for three unread.
        Sincronizzazione.Sincronizzaaccountfnz(anna.Id).Wait();
        Cartella inbox = Archivio.Cartellapertipofnz(anna.Id, "INBOX");
        int nonlette = Archivio.Contanonlettifnz(inbox.Id);
        Assert.True(nonlette > 0);
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Assert.NotNull(Ui.Trova<Label>(finestra, "Posta in arrivo di tutti gli account  (" + nonlette + ")"));
            Assert.NotNull(Ui.Trova<Label>(finestra, "Cestino"));
            Ui.Clic(Ui.Trova<Label>(finestra, inbox.Nomevisibile + "  (" + nonlette + ")"));
            Assert.Equal(new Schermata.Lista(anna.Id, inbox.Id), Navigazione.Glopilaschermate[^1]);
            // A subject from anna's mailbox on the local server, expected once the list screen is
            // shown.
            Assert.NotNull(Ui.Trova<Label>(finestra, "Riunione di lunedi"));
            finestra.Close();
        });
    }

    [Fact]
    public async Task Il_battito_prende_la_posta_nuova_la_passa_alle_regole_e_notifica_una_volta_quella_rimasta()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        string oggetto = "Battito " + Guid.NewGuid().ToString("N"), resta = "Resta " + Guid.NewGuid().ToString("N"), prima = "Prima " + Guid.NewGuid().ToString("N");
        // Una posta in arrivo gia' sincronizzata con qualcosa dentro: le mail dopo sono nuove, non la prima copia.
        await Invio.Inviamessaggiofnz(bruno, new Bozza { A = "carla@posta.test", Oggetto = prima, Testo = "prima" }, null);
        Attendiconsegna(carla, prima);
        await Sincronizzazione.Sincronizzaaccountfnz(carla.Id);
        // The rule moves mails whose subject contains the first unique subject to Trash; the
        // second mail, with a different subject, has to stay in the inbox and be the one notified.
        var regola = new Regola { Nome = "Al cestino", Attiva = true, Combinazione = "TUTTE", Ordine = 1 };
        regola.Condizioni.Add(new CondizioneRegola { Campo = "OGGETTO", Operatore = "CONTIENE", Valore = oggetto });
        regola.Azioni.Add(new AzioneRegola { Tipo = "SPOSTA", Valore1 = "Trash" });
        Archivio.Salvaregolafnz(regola);
        await Invio.Inviamessaggiofnz(bruno, new Bozza { A = "carla@posta.test", Oggetto = oggetto, Testo = "nuova" }, null);
        await Invio.Inviamessaggiofnz(bruno, new Bozza { A = "carla@posta.test", Oggetto = resta, Testo = "nuova" }, null);
        Attendiconsegna(carla, oggetto);
        Attendiconsegna(carla, resta);
        // Emptied under a lock on the list itself so that toasts from earlier tests do not count.
        lock (ToastNotificationManager.Mostrate) ToastNotificationManager.Mostrate.Clear();

        FormPrincipale finestra = null!;
        Ui.Esegui(() => finestra = Ui.Finestra());
        await finestra.Battitofnz();

        // The rule's mail sits in carla's trash, showing the heartbeat fetched the new mail and
        // passed it through the rules.
        Assert.Single(Archivio.Elencamessaggifnz(Archivio.Cartellapertipofnz(carla.Id, "CESTINO").Id, 100, 0), m => m.Oggetto == oggetto);
        Messaggio arrivato = Archivio.Elencamessaggifnz(Archivio.Cartellapertipofnz(carla.Id, "INBOX").Id, 100, 0).Single(m => m.Oggetto == resta);
        ToastNotification toast = Assert.Single(ToastNotificationManager.Mostrate);
        // The toast is tagged with the stored message id, which its activation below uses to open
        // that message.
        Assert.Equal(arrivato.Id.ToString(), toast.Tag);
        Assert.Contains(resta, toast.Content.InnerText);
        // A second heartbeat with no new mail must add no toast: still exactly one.
        await finestra.Battitofnz();
        Assert.Single(ToastNotificationManager.Mostrate);
        Ui.Esegui(() =>
        {
            // Activating the toast on the UI thread opens the reader; Attendi pumps messages until
            // the top screen is that message.
            toast.Attiva();
            Ui.Attendi(() => Navigazione.Glopilaschermate[^1] is Schermata.Lettura l && l.Messaggioid == arrivato.Id);
            finestra.Close();
        });
    }

    [Fact]
    public async Task La_mail_programmata_giunta_all_ora_parte_col_giro_e_lo_si_dice_una_volta()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        string oggetto = "Giro programmato " + Guid.NewGuid().ToString("N");
        // Scheduled for one minute ago, so it is already due on the first run.
        InvioProgrammato.Programmamailfnz(new Bozza { Contoid = bruno.Id, A = "carla@posta.test", Oggetto = oggetto, Testo = "ora" }, 0, DateTimeOffset.Now.AddMinutes(-1));
        lock (ToastNotificationManager.Mostrate) ToastNotificationManager.Mostrate.Clear();
        FormPrincipale finestra = null!;
        Ui.Esegui(() => finestra = Ui.Finestra());

        // Run twice: the first sends and notifies, the second must find it already sent and add no
        // second toast.
        await finestra.Invioprogrammatofnz();
        await finestra.Invioprogrammatofnz();

        Programmata riga = Assert.Single(Archivio.Elencaprogrammatefnz());
        Assert.Equal(InvioProgrammato.Glostatiinviata, riga.Stato);
        Attendiconsegna(carla, oggetto);
        // The flag on the stored row records that the notice was given, matching the single toast
        // checked next.
        Assert.True(riga.Notificato);
        Assert.Contains(oggetto, Assert.Single(ToastNotificationManager.Mostrate).Content.InnerText);
        await Sincronizzazione.Sincronizzaaccountfnz(carla.Id);
        Assert.Single(Archivio.Elencamessaggifnz(Archivio.Cartellapertipofnz(carla.Id, "INBOX").Id, 500, 0), m => m.Oggetto == oggetto);
        Ui.Esegui(() => finestra.Close());
    }

    [Fact]
    public void L_intervallo_del_battito_salvato_in_impostazioni_vale_subito()
    {
        // Set before the window starts, so its timer starts at 15 × 60000 = 900000 ms.
        Impostazioni.Glointervallobattitominuti = 15;
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            finestra.Avviafondofnz();
            // The private timer field battito is read by reflection so its Interval can be checked
            // directly.
            var battito = (System.Windows.Forms.Timer)typeof(FormPrincipale).GetField("battito", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(finestra)!;
            Assert.Equal(15 * 60000, battito.Interval);
            Navigazione.Vaifnz(new Schermata.Impostazioni());
            finestra.Applicaschermatacorrentefnz();
            // The section label is clicked open before its text box is looked up by name.
            Ui.Clic(Ui.Trova<Label>(finestra, "Sincronizzazione in background"));
            Ui.Trova<TextBox>(finestra, "Intervallo battito (minuti)").Text = "1";
            Ui.Clic(Ui.Trova<Button>(finestra, "Salva"));
            // Saving 1 minute changes the running timer to 60000 ms at once, without reopening the
            // window.
            Assert.Equal(60000, battito.Interval);
            finestra.Close();
        });
    }

    [Fact]
    public void Con_l_impostazione_del_tray_la_X_nasconde_la_finestra_ed_Esci_la_chiude()
    {
        // Ambiente.Dispose sets this back to false, so windows in later tests close normally.
        Impostazioni.Glopulsantechiusuraminimizza = true;
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            // With the flag on, Close only hides the window; it stays alive behind the tray icon.
            finestra.Close();
            Application.DoEvents();
            Assert.False(finestra.Visible);
            Assert.False(finestra.IsDisposed);
            var menu = (ContextMenuStrip)typeof(FormPrincipale).GetField("menutray", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(finestra)!;
            // The Esci item of the private tray menu, reached by reflection, closes the window for
            // real and disposes it.
            menu.Items.Cast<ToolStripItem>().Single(v => v.Text == "Esci").PerformClick();
            Application.DoEvents();
            Assert.True(finestra.IsDisposed);
        });
    }

    [Fact]
    public async Task Il_battito_toglie_dal_cestino_le_mail_piu_vecchie_del_periodo_di_conservazione()
    {
        // Un account senza server raggiungibile: il controllo fallisce, la pulizia del cestino resta locale.
        var conto = new Account { Nome = "zeta", Indirizzo = "zeta@altrove.test", Imaphost = "127.0.0.1", Imapporta = 1, Smtphost = "127.0.0.1", Smtpporta = 1 };
        conto.Id = Archivio.Salvacontofnz(conto);
        // Mails go straight into a folder of type CESTINO, dated a given number of days back.
        long cestino = Archivio.Salvacartellafnz(new Cartella { Contoid = conto.Id, Nome = "Trash", Nomevisibile = "Cestino", Tipo = "CESTINO" });
        // Uid and Message-Id are built from the age so the two mails do not clash; Dataora is in
        // Unix milliseconds.
        long Messaggiodi(int giorni) => Archivio.Inseriscimessaggiofnz(new Messaggio
        {
            Contoid = conto.Id, Cartellaid = cestino, Uid = giorni, Messageid = "<c" + giorni + "@altrove.test>", Oggetto = "Di " + giorni + " giorni",
            Dataora = DateTimeOffset.UtcNow.AddDays(-giorni).ToUnixTimeMilliseconds(),
        });
        // With 30 days of retention the 45-day-old mail is removed and the 5-day-old one stays.
        Impostazioni.Gloperiodoconservazionecestitogiorni = 30;
        long vecchio = Messaggiodi(45), recente = Messaggiodi(5);
        FormPrincipale finestra = null!;
        Ui.Esegui(() => finestra = Ui.Finestra());
        await finestra.Battitofnz();
        Assert.Null(Archivio.Messaggioperidfnz(vecchio));
        Assert.NotNull(Archivio.Messaggioperidfnz(recente));
    }

    [Fact]
    public void All_avvio_la_copia_locale_oltre_il_limite_toglie_solo_le_mail_che_non_ci_stanno()
    {
        var conto = new Account { Nome = "zeta", Indirizzo = "zeta@altrove.test", Imaphost = "127.0.0.1", Imapporta = 1, Smtphost = "127.0.0.1", Smtpporta = 1 };
        conto.Id = Archivio.Salvacontofnz(conto);
        long inbox = Archivio.Salvacartellafnz(new Cartella { Contoid = conto.Id, Nome = "INBOX", Nomevisibile = "Posta in arrivo", Tipo = "INBOX" });
        // The text is 62 characters repeated 1000 times, about 62 KB per body, so 60 mails push
        // the database file to roughly 3.7 MB.
        string corpo = string.Concat(Enumerable.Repeat("Una riga di testo di una mail lunga, per riempire l'archivio. ", 1000));
        List<long> mail = Enumerable.Range(1, 60).Select(i => Archivio.Inseriscimessaggiofnz(new Messaggio
        {
            Contoid = conto.Id, Cartellaid = inbox, Uid = i, Messageid = "<m" + i + "@altrove.test>", Oggetto = "Mail " + i, Corpotesto = corpo + i,
            Scaricato = true, Dataora = DateTimeOffset.UtcNow.AddDays(i - 60).ToUnixTimeMilliseconds(),
        })).ToList();
        // Le mail eliminate lasciano il file del database grande come prima: quelle rimaste ne occupano poco.
        foreach (long id in mail.Take(55)) Archivio.Eliminamessaggiolocalefnz(id);
        // A 2 MB limit, below the file's size but above what the five remaining mails take.
        Impostazioni.Glombmassimilocali = 2;
        // Confirms the file is still over 3 MB after the deletions, so at startup the copy looks
        // above the limit.
        Assert.True(new FileInfo(Path.Combine(Cartella, "PrileRix", "dorlafenmail.db")).Length > 3 * 1024 * 1024);
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            finestra.Avviafondofnz();
            finestra.Close();
        });
        // The five newest mails, ids 56 to 60 dated from 4 days ago to today, are all still there.
        Assert.All(mail.Skip(55), id => Assert.NotNull(Archivio.Messaggioperidfnz(id)));
    }
}
