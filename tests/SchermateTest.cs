/*
 * Opens each screen in the program's main window as the program mounts it, drives it through its
 * controls, then checks the archive, the settings file, the navigation stack or outside effects.
 * Sullaschermata pushes the screen, applies it and runs the test body on the interface thread,
 * closing the window afterwards. Dialogs are answered by Ui.Rispondi handlers set before the click
 * that opens them, and slow work is awaited with Ui.Attendi timeouts. Several tests sync accounts,
 * send mail through Invio and wait for it with Attendiconsegna before reading it.
 */
namespace PrileRix.Tests;

/// <summary>I lavori delle schermate, guidati dalla schermata come la monta il programma.</summary>
public class SchermateTest : Ambiente
{
    /// <summary>
    /// Looked up on each use, so every read goes to the archive current at that moment.
    /// </summary>
    private static ArchivioDb Archivio => ArchivioAccesso.Archiviofnz();

    /// <summary>Apre la schermata nella finestra del programma ed esegue il corpo sul thread dell'interfaccia.</summary>
    private static void Sullaschermata(Schermata schermata, Action<FormPrincipale> corpo)
    {
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            // The screen is pushed first and then applied, because the window shows whatever is on
            // top of the stack.
            Navigazione.Vaifnz(schermata);
            finestra.Applicaschermatacorrentefnz();
            // The window is closed in finally, so a failed assertion does not leave it open.
            try { corpo(finestra); }
            finally { finestra.Close(); }
        });
    }

    [Fact]
    public void Gli_account_si_riordinano_e_si_eliminano()
    {
        Account a = Conto("anna"), b = Conto("bruno"), c = Conto("carla");
        Sullaschermata(new Schermata.Account(), finestra =>
        {
            // The address label sits two levels inside the account row, a TableLayoutPanel.
            var riga = (TableLayoutPanel)Ui.Trova<Label>(finestra, "anna@posta.test").Parent.Parent;
            // Cell (0,0) of the row is the small table holding the move arrows.
            var frecce = (TableLayoutPanel)riga.GetControlFromPosition(0, 0);
            // Cell (0,1) is the lower arrow: the first account moves down one place, giving b, a,
            // c.
            Ui.Clic(frecce.GetControlFromPosition(0, 1));
            Assert.Equal(new[] { b.Id, a.Id, c.Id }, Archivio.Elencacontifnz().Select(x => x.Id));
            // The delete confirmation is answered in advance; the delete button sits in column 2
            // of the last account's row.
            Ui.Rispondi("Elimina");
            Ui.Clic(Ui.Trova<Button>((Control)((TableLayoutPanel)Ui.Trova<Label>(finestra, "carla@posta.test").Parent.Parent).GetControlFromPosition(2, 0), "Elimina"));
        });
        Assert.Equal(new[] { b.Id, a.Id }, Archivio.Elencacontifnz().Select(x => x.Id));
        // The deleted account is gone from the archive, not only from the screen.
        Assert.Null(Archivio.Contoperidfnz(c.Id));
    }

    [Fact]
    public void Un_contatto_nuovo_si_salva_in_rubrica()
    {
        Conto("anna");
        Sullaschermata(new Schermata.Rubrica(), finestra =>
        {
            Ui.Rispondi("Salva", dialogo =>
            {
                Ui.Trova<TextBox>(dialogo, "Nome (facoltativo)").Text = "Dora Neri";
                // The address is typed with spaces and capitals; the saved contact at the end
                // shows it trimmed and lower-cased.
                Ui.Trova<TextBox>(dialogo, "Indirizzo").Text = " Dora@Posta.test ";
            });
            Ui.Clic(Ui.Trova<Button>(finestra, "Nuovo contatto"));
            var elenco = Ui.Tutti(finestra).OfType<ListView>().Single();
            // The list is virtual, so its VirtualListSize shows the new contact.
            Ui.Attendi(() => elenco.VirtualListSize == 1);
            // Lo stesso indirizzo per un altro contatto riapre la finestra col motivo, e il programma resta aperto.
            string motivo = "";
            // The same address in another case is refused: the dialog reopens with the reason, and
            // the nested handler cancels it after reading its labels.
            Ui.Rispondi("Salva", dialogo =>
            {
                Ui.Trova<TextBox>(dialogo, "Indirizzo").Text = "DORA@posta.test";
                Ui.Rispondi("Annulla", d => motivo = string.Join("|", Ui.Tutti(d).OfType<Label>().Select(l => l.Text)));
            });
            Ui.Clic(Ui.Trova<Button>(finestra, "Nuovo contatto"));
            Assert.Contains("Indirizzo gia' presente in rubrica.", motivo);
        });
        // Only the first contact exists, with source manuale.
        Contatto contatto = Assert.Single(Archivio.Elencacontattifnz());
        Assert.Equal(("dora@posta.test", "Dora Neri", "manuale"), (contatto.Indirizzo, contatto.Nome, contatto.Provenienza));
    }

    [Fact]
    public void Una_regola_con_condizione_e_azione_si_salva()
    {
        Sullaschermata(new Schermata.Regole(), finestra =>
        {
            Ui.Clic(Ui.Trova<Button>(finestra, "+ Nuova"));
            Ui.Trova<TextBox>(finestra, "Nome regola").Text = "Da Bruno";
            // The condition dialog only receives a value, so the MITTENTE and CONTIENE checked
            // below are its defaults.
            Ui.Rispondi("OK", d => Ui.Trova<TextBox>(d, "Valore").Text = "bruno@posta.test");
            Ui.Clic(Ui.Trova<Button>(finestra, "+ Condizione"));
            // Likewise the action dialog only receives a folder name, and SPOSTA is its default
            // type.
            Ui.Rispondi("OK", d => Ui.Trova<TextBox>(d, "Nome cartella di destinazione").Text = "Archivio");
            Ui.Clic(Ui.Trova<Button>(finestra, "+ Azione"));
            Ui.Clic(Ui.Trova<Button>(finestra, "Salva"));
            // Saving returns to the rules list.
            Assert.Equal(new Schermata.Regole(), Navigazione.Glopilaschermate[^1]);
            // La regola nuova viene dopo quella fissa dello spam e si puo' spostare sopra.
            Ui.Clic(Ui.Trova<Button>(Ui.Trova<Label>(finestra, "Da Bruno").Parent.Parent.Parent, "Su"));
        });
        // After Su, the new rule comes first, ahead of the built-in spam rule.
        Assert.Equal("Da Bruno", Archivio.Elencoregolefnz()[0].Nome);
        Regola regola = Archivio.Elencoregolefnz().Single(r => r.Nome == "Da Bruno");
        CondizioneRegola condizione = Assert.Single(regola.Condizioni);
        Assert.Equal(("MITTENTE", "CONTIENE", "bruno@posta.test"), (condizione.Campo, condizione.Operatore, condizione.Valore));
        AzioneRegola azione = Assert.Single(regola.Azioni);
        Assert.Equal(("SPOSTA", "Archivio"), (azione.Tipo, azione.Valore1));
        Assert.True(regola.Attiva);
    }

    [Fact]
    public void Un_mittente_spam_si_aggiunge_e_si_toglie()
    {
        Sullaschermata(new Schermata.ElencoSpam(), finestra =>
        {
            TextBox campo = Ui.Trova<TextBox>(finestra, "Nuovo mittente");
            // Largo abbastanza da cliccarci e scriverci un indirizzo.
            Assert.True(campo.Width >= 200, "largo " + campo.Width);
            campo.Text = "pubblicita@posta.test";
            // Aggiungi stores the address in the list MotoreRegole reads.
            Ui.Clic(Ui.Trova<Button>(finestra, "Aggiungi"));
            Assert.Equal(new[] { "pubblicita@posta.test" }, MotoreRegole.Elencomittentispamfnz());
            // Removal asks for confirmation, answered with Rimuovi before the row's button is
            // clicked.
            Ui.Rispondi("Rimuovi");
            Ui.Clic(Ui.Trova<Button>(Ui.Trova<Label>(finestra, "pubblicita@posta.test").Parent.Parent, "Rimuovi"));
        });
        Assert.Empty(MotoreRegole.Elencomittentispamfnz());
    }

    [Fact]
    public void Il_tasto_destro_sull_oggetto_di_una_riga_la_seleziona_senza_aprirla_e_poi_la_riga_trascinata_va_nel_cestino()
    {
        Account carla = Conto("carla"), bruno = Conto("bruno");
        Messaggio trascinare = Mailacarla(bruno, carla, "Da trascinare " + Guid.NewGuid().ToString("N"));
        var lista = new Schermata.Lista(carla.Id, Archivio.Cartellapertipofnz(carla.Id, "INBOX").Id);
        Cartella cestino = Archivio.Cartellapertipofnz(carla.Id, "CESTINO");
        Sullaschermata(lista, finestra =>
        {
            // Come fa il tasto destro: MouseDown del destro, poi Click.
            Label oggetto = Ui.Trova<Label>(finestra, trascinare.Oggetto);
            Ui.Mouse(oggetto, "OnMouseDown", MouseButtons.Right);
            Ui.Clic(oggetto);
            // The list is still the top screen, so the right click selected the row instead of
            // opening the reader.
            Assert.Equal(lista, Navigazione.Glopilaschermate[^1]);
            Ui.Clic(Ui.Trova<Label>(finestra, "1 selezionati").Parent.Controls[0]);
            // Sotto Mono, dopo la selezione col destro, ogni evento porta anche il destro: il trascinamento col sinistro
            // parte lo stesso, e il suo clic (che arriva prima del MouseUp) non apre la mail.
            Label trascinata = Ui.Trova<Label>(finestra, trascinare.Oggetto);
            // The drag starts 5 pixels inside the subject label, in screen coordinates, because
            // Cursor.Position is screen-based.
            Point partenza = trascinata.PointToScreen(new Point(5, 5));
            Cursor.Position = partenza;
            Ui.Mouse(trascinata, "OnMouseDown", MouseButtons.Left | MouseButtons.Right);
            // Moving half the window width to the right goes well past the system drag threshold,
            // so the drag begins.
            Cursor.Position = new Point(partenza.X + finestra.Width / 2, partenza.Y);
            Ui.Mouse(trascinata, "OnMouseMove", MouseButtons.Left | MouseButtons.Right);
            // This click comes during the drag and must not open the mail, as the check after
            // MouseUp shows.
            Ui.Clic(trascinata);
            // The drop asks for delete confirmation, answered in advance with Elimina.
            Ui.Rispondi("Elimina");
            Ui.Mouse(trascinata, "OnMouseUp", MouseButtons.Left | MouseButtons.Right);
            Assert.Equal(lista, Navigazione.Glopilaschermate[^1]);
            // Locally, the message is already in the trash.
            Assert.Equal(cestino.Id, Archivio.Messaggioperidfnz(trascinare.Id).Cartellaid);
            // The server side is done once the account's pending action queue is empty.
            Ui.Attendi(() => Archivio.Elencoazionipendentifnz(carla.Id).Count == 0, 30000);
            // Tornati alla home, una cartella si apre al primo clic.
            Ui.Clic(Ui.Trova<Control>(finestra, "Indietro"));
            // Matched with StartsWith, since the label may hold more than the folder name.
            Ui.Clic(Ui.Tutti(finestra).OfType<Label>().First(l => l.Text.StartsWith("Cestino")));
            // The first click opened the trash list.
            Assert.Equal(new Schermata.Lista(carla.Id, cestino.Id), Navigazione.Glopilaschermate[^1]);
        });
    }

    [Fact]
    public void Una_coppia_di_chiavi_si_genera_e_la_pubblica_si_esporta()
    {
        string file = Path.Combine(Cartella, "anna_pubblica.asc");
        Sullaschermata(new Schermata.Chiavi(), finestra =>
        {
            Ui.Rispondi("Genera", d =>
            {
                Ui.Trova<TextBox>(d, "Nome").Text = "Anna";
                Ui.Trova<TextBox>(d, "Indirizzo email").Text = "anna@posta.test";
            });
            Ui.Clic(Ui.Trova<Button>(finestra, "+ Genera coppia"));
            // Key generation can be slow, so up to 120 seconds are allowed for the public key row
            // to appear.
            Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c.Text == "Anna (pubblica)"), 120000);
            // The save dialog proposes <address>_pubblica.asc; the full path typed into its box
            // redirects the export.
            Ui.Rispondi("Save", d => Ui.Tutti(d).OfType<ComboBox>().First(c => c.Text == "anna@posta.test_pubblica.asc").Text = file);
            Ui.Clic(Ui.Trova<Button>(Ui.Trova<Label>(finestra, "Anna (pubblica)").Parent.Parent.Parent, "Esporta"));
        });
        List<ChiaveCritto> chiavi = Archivio.Elencachiavifnz();
        // Generation stores two rows, one with Privata 0 and one with Privata 1.
        Assert.Equal(new[] { 0, 1 }, chiavi.Select(k => k.Privata).OrderBy(p => p));
        // The exported file matches, byte for byte, the Materialecifrato of the row with Privata
        // 0.
        Assert.Equal(chiavi.Single(k => k.Privata == 0).Materialecifrato, File.ReadAllBytes(file));
    }

    [Fact]
    public void Le_impostazioni_generali_e_quelle_di_un_account_si_salvano()
    {
        Account anna = Conto("anna");
        Sullaschermata(new Schermata.Impostazioni(), finestra =>
        {
            Ui.Trova<TextBox>(finestra, "Link CreaLink (URL)").Text = "crealink.posta.test";
            // The section labels open their groups of options; each checkbox click turns its
            // option off, which the file later shows as False.
            Ui.Clic(Ui.Trova<Label>(finestra, "Eliminazione messaggi"));
            Ui.Clic(Ui.Trova<CheckBox>(finestra, "Richiedi conferma prima di eliminare"));
            Ui.Clic(Ui.Trova<Label>(finestra, "Sicurezza del mittente"));
            Ui.Clic(Ui.Trova<CheckBox>(finestra, "Verifica SPF/DKIM/DMARC del mittente"));
            Ui.Clic(Ui.Trova<Button>(finestra, "Salva"));
            Assert.NotNull(Ui.Trova<Label>(finestra, "URL corretto automaticamente in: https://crealink.posta.test"));

            // Choosing the account's radio button switches the page to that account's settings.
            Ui.Clic(Ui.Trova<RadioButton>(finestra, "anna"));
            Ui.Clic(Ui.Trova<Label>(finestra, "Visualizzazione mail"));
            // Only the option marked as personalised is saved with the _conto<id> suffix;
            // mostraimmagini, left untouched, gets no account key.
            Ui.Clic(Ui.Trova<CheckBox>(finestra, "Personalizza per questo account: Righe di anteprima nella lista"));
            Ui.Trova<TextBox>(finestra, "Righe di anteprima nella lista").Text = "3";
            Ui.Clic(Ui.Trova<Button>(finestra, "Salva"));
            Assert.NotNull(Ui.Trova<Label>(finestra, "Impostazioni dell'account salvate."));
        });
        // The settings file is a flat JSON object from string to string, with booleans written as
        // True or False.
        var salvate = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Cartella, "PrileRix", "impostazioni.json")))!;
        Assert.Equal("https://crealink.posta.test", salvate["urlcrealink"]);
        Assert.Equal("False", salvate["richiedeconfermaelimina"]);
        Assert.Equal("False", salvate["verificaattiva"]);
        Assert.Equal("3", salvate["righeanteprima_conto" + anna.Id]);
        Assert.False(salvate.ContainsKey("mostraimmagini_conto" + anna.Id));
    }

    [Fact]
    public void Le_statistiche_contano_le_mail_dell_account()
    {
        Account anna = Conto("anna");
        Sincronizzazione.Sincronizzaaccountfnz(anna.Id).Wait();
        // Taken from the archive after sync; the seeded account must hold at least five mails.
        int totale = Archivio.Contamessaggicontofnz(anna.Id);
        Assert.True(totale >= 5);
        Sullaschermata(new Schermata.Account(), finestra =>
        {
            var riga = (TableLayoutPanel)Ui.Trova<Label>(finestra, "anna@posta.test").Parent.Parent;
            // The row's third cell holds exactly one IconaBottone, which opens the statistics
            // screen.
            Ui.Clic(((Control)riga.GetControlFromPosition(2, 0)).Controls.OfType<IconaBottone>().Single());
            Assert.Equal(new Schermata.Statistiche(anna.Id), Navigazione.Glopilaschermate[^1]);
            // The figure is the first label in the same container as the mail totali caption.
            Label valore = Ui.Trova<Label>(finestra, "mail totali").Parent.Controls.OfType<Label>().First();
            Assert.Equal(totale.ToString(), valore.Text);
        });
    }

    /// <summary>I passi della guidata dopo la prova di connessione: niente suono, niente firma, cartelle proposte, Entra.</summary>
    private static void Finisciguidata(FormPrincipale finestra)
    {
        // The connection test can take up to 60 seconds; its end shows the first No button.
        Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c is Button && c.Text == "No"), 60000);
        Ui.Clic(Ui.Trova<Button>(finestra, "No"));
        Ui.Clic(Ui.Trova<Button>(finestra, "No"));
        Ui.Clic(Ui.Trova<Button>(finestra, "Avanti"));
        Ui.Clic(Ui.Trova<Button>(finestra, "Entra"));
    }

    [Fact]
    public void La_configurazione_guidata_collega_il_primo_account_coi_server_indovinati()
    {
        Sullaschermata(new Schermata.ConfigurazioneGuidata(), finestra =>
        {
            Ui.Trova<TextBox>(finestra, "Indirizzo email").Text = "anna@posta.test";
            // The first Avanti moves from the address step to the password step.
            Ui.Clic(Ui.Trova<Button>(finestra, "Avanti"));
            Ui.Trova<TextBox>(finestra, "Password").Text = "password-anna";
            Ui.Clic(Ui.Trova<Button>(finestra, "Avanti"));
            Finisciguidata(finestra);
            // After Entra, the stack holds a single screen, so the guided setup did not stay below
            // it.
            Assert.Single(Navigazione.Glopilaschermate);
            // Waits until the first sync has finished and created INBOX, so the assertions read a
            // settled account.
            Ui.Attendi(() => !Sincronizzazione.Glosincronizzazioneattiva && Archivio.Cartellapertipofnz(Archivio.Elencacontifnz()[0].Id, "INBOX") != null, 60000);
        });
        Account conto = Assert.Single(Archivio.Elencacontifnz());
        // The servers are guessed from the domain: imap. and smtp. prefixes on ports 993 and 465.
        Assert.Equal(("imap.posta.test", 993, "smtp.posta.test", 465), (conto.Imaphost, conto.Imapporta, conto.Smtphost, conto.Smtpporta));
        // 26214400 bytes is 25 × 1024 × 1024, a 25 MiB attachment limit.
        Assert.Equal(26214400L, conto.Limiteallegati);
        // The password is stored encrypted and decrypts back to what was typed.
        Assert.Equal("password-anna", CifraturaAggancio.Glodecifrafnz(conto.Passwordcifrata));
    }

    [Fact]
    public void La_configurazione_guidata_collega_un_indirizzo_microsoft_con_l_accesso_microsoft_e_ne_invia_la_posta()
    {
        // Il sostituto del browser entra come la persona che scrive il suo indirizzo nella guidata.
        Environment.SetEnvironmentVariable("PRILERIX_MS_UTENTE", "franco@outlook.com");
        Sullaschermata(new Schermata.ConfigurazioneGuidata(), finestra =>
        {
            Ui.Trova<TextBox>(finestra, "Indirizzo email").Text = "franco@outlook.com";
            Ui.Clic(Ui.Trova<Button>(finestra, "Avanti"));
            // The OAuth button replaces the password step; success shows the text Account
            // Microsoft collegato.
            Ui.Clic(Ui.Trova<Button>(finestra, "Usa accesso Microsoft (OAuth2) invece della password"));
            Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c.Text == "Account Microsoft collegato."), 60000);
            Ui.Clic(Ui.Trova<Button>(finestra, "Avanti"));
            Finisciguidata(finestra);
            // This time the wait is for the SENT folder, found during the first sync.
            Ui.Attendi(() => !Sincronizzazione.Glosincronizzazioneattiva && Archivio.Cartellapertipofnz(Archivio.Elencacontifnz()[0].Id, "SENT") != null, 60000);
        });
        Account franco = Assert.Single(Archivio.Elencacontifnz());
        // Microsoft sign-in sets Tipoaccesso oauth2microsoft and the Microsoft IMAP and SMTP
        // hosts, with SMTP on port 587.
        Assert.Equal(("oauth2microsoft", "outlook.office365.com", "smtp-mail.outlook.com", 587), (franco.Tipoaccesso, franco.Imaphost, franco.Smtphost, franco.Smtpporta));
        // Col token scaduto, la prova del modulo dell'account lo rinnova: il conto tiene i token nuovi e non ne nasce un secondo.
        franco.Tokenscadenza = 0;
        // Saved so the edit screen loads the expired value.
        Archivio.Salvacontofnz(franco);
        Sullaschermata(new Schermata.ModificaAccount(franco.Id), finestra =>
        {
            Ui.Clic(Ui.Trova<Button>(finestra, "Testa e salva"));
            // Testa e salva leaves the edit screen only when it succeeds, which is what the wait
            // checks.
            Ui.Attendi(() => Navigazione.Glopilaschermate[^1] is not Schermata.ModificaAccount, 60000);
        });
        Assert.Single(Archivio.Elencacontifnz());
        franco = Archivio.Contoperidfnz(franco.Id)!;
        // A non-zero expiry shows the refreshed tokens were stored on this same account.
        Assert.NotEqual(0, franco.Tokenscadenza);
        string oggetto = "Da Outlook " + Guid.NewGuid().ToString("N");
        // Sending through the refreshed account and waiting for delivery proves the new tokens
        // work for SMTP.
        Invio.Inviamessaggiofnz(franco, new Bozza { A = "anna@posta.test", Oggetto = oggetto, Testo = "ciao" }, null).Wait();
        Attendiconsegna(Conto("anna"), oggetto);
    }

    [Fact]
    public void Un_account_nuovo_con_la_password_sbagliata_non_si_salva_e_dice_perche()
    {
        // A null id opens the form for a new account.
        Sullaschermata(new Schermata.ModificaAccount(null), finestra =>
        {
            Ui.Trova<TextBox>(finestra, "Il tuo nome").Text = "Bruno";
            Ui.Trova<TextBox>(finestra, "Indirizzo email").Text = "bruno@posta.test";
            Ui.Clic(Ui.Trova<Button>(finestra, "Avanti"));
            Ui.Trova<TextBox>(finestra, "Password").Text = "sbagliata";
            Ui.Clic(Ui.Trova<Button>(finestra, "Testa e salva"));
            // The failure appears within 60 seconds as a label starting with Accesso rifiutato.
            Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c is Label && c.Text.StartsWith("Accesso rifiutato")), 60000);
        });
        // The failed test leaves no account behind.
        Assert.Empty(Archivio.Elencacontifnz());
    }

    [Fact]
    public void La_ricerca_locale_trova_la_parola_del_corpo_e_la_mail_eliminata_ne_esce()
    {
        Account anna = Conto("anna");
        Sincronizzazione.Sincronizzaaccountfnz(anna.Id).Wait();
        // Una mail di un account il cui server accetta e tace, finche' il test non lo chiude: la ricerca online resta
        // in corso e l'eliminazione non tocca il server.
        var silenzioso = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silenzioso.Start();
        // Accepted sockets are kept so they stay open; a non-empty bag shows the online search did
        // connect.
        var accolti = new System.Collections.Concurrent.ConcurrentBag<System.Net.Sockets.TcpClient>();
        _ = Task.Run(async () => { while (true) accolti.Add(await silenzioso.AcceptTcpClientAsync()); });
        // The account points at the silent listener's port.
        Account dora = Contosenzaserver(((System.Net.IPEndPoint)silenzioso.LocalEndpoint).Port);
        long inbox = Archivio.Salvacartellafnz(new Cartella { Contoid = dora.Id, Nome = "INBOX", Nomevisibile = "Posta in arrivo", Tipo = "INBOX" });
        Archivio.Salvacartellafnz(new Cartella { Contoid = dora.Id, Nome = "Trash", Nomevisibile = "Cestino", Tipo = "CESTINO" });
        // Marked Scaricato with the word in Corpotesto, so the local search can find it by body
        // text.
        Archivio.Inseriscimessaggiofnz(new Messaggio { Contoid = dora.Id, Cartellaid = inbox, Uid = 1, Messageid = "<g1@altrove.test>", Mittente = "vivaio@altrove.test",
            Oggetto = "Offerta del vivaio", Corpotesto = "Un girasole in regalo.", Scaricato = true });
        Sullaschermata(new Schermata.Ricerca(), finestra =>
        {
            Ui.Trova<TextBox>(finestra, "Testo da cercare").Text = "girasole";
            Ui.Clic(Ui.Trova<Button>(finestra, "Cerca"));
            // Waits both for the local hit from the synced account and for the online search to
            // reach the silent server.
            Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c is Label && c.Text == "Riunione di lunedi") && !accolti.IsEmpty);
            // A synced mail without the word stays out of the results.
            Assert.DoesNotContain(Ui.Tutti(finestra), c => c is Label && c.Text == "Notiziario di dicembre");
            // Eliminata dalla barra di selezione mentre la ricerca e' in corso, la mail esce dai risultati e non vi torna.
            Assert.Contains(Ui.Tutti(finestra), c => c is ProgressBar);
            // Right mouse down selects the result, which makes the selection bar's Elimina
            // available.
            Ui.Mouse(Ui.Trova<Label>(finestra, "Offerta del vivaio"), "OnMouseDown", MouseButtons.Right);
            Ui.Clic(Ui.Trova<Control>(finestra, "Elimina"));
            // The deleted mail leaves the results at once.
            Assert.DoesNotContain(Ui.Tutti(finestra), c => c is Label && c.Text == "Offerta del vivaio");
            // Closing the listener and the accepted sockets lets the online search end.
            silenzioso.Stop();
            foreach (var accolto in accolti) accolto.Close();
            Ui.Attendi(() => !Ui.Tutti(finestra).Any(c => c is ProgressBar), 60000);
            // Once the search completes, the deleted mail has not come back with the final
            // results.
            Assert.DoesNotContain(Ui.Tutti(finestra), c => c is Label && c.Text == "Offerta del vivaio");
            Assert.Contains(Ui.Tutti(finestra), c => c is Label && c.Text == "Riunione di lunedi");
        });
    }

    [Fact]
    public void Nella_lista_i_selezionati_si_contrassegnano_e_si_stampano()
    {
        Account anna = Conto("anna");
        Sincronizzazione.Sincronizzaaccountfnz(anna.Id).Wait();
        Cartella inbox = Archivio.Cartellapertipofnz(anna.Id, "INBOX");
        Messaggio notiziario = Archivio.Elencamessaggifnz(inbox.Id, 100, 0).Single(m => m.Oggetto == "Notiziario di dicembre");
        // Stampate keeps every printed document; its count before the test is the baseline.
        int stampe = Microsoft.Web.WebView2.Core.CoreWebView2.Stampate.Count;
        bool contrassegnato = notiziario.Contrassegnato;
        Sullaschermata(new Schermata.Lista(anna.Id, inbox.Id), finestra =>
        {
            Control riga = Ui.Trova<Label>(finestra, "Notiziario di dicembre").Parent;
            // A right mouse down on the row selects it, as the 1 selezionati label confirms.
            Ui.Mouse(riga, "OnMouseDown", MouseButtons.Right);
            Assert.NotNull(Ui.Trova<Label>(finestra, "1 selezionati"));
            Ui.Clic(Ui.Trova<Control>(finestra, "Stampa"));
            // Printing adds an entry to Stampate.
            Ui.Attendi(() => Microsoft.Web.WebView2.Core.CoreWebView2.Stampate.Count > stampe, 30000);
            Ui.Clic(Ui.Trova<Control>(finestra, "Contrassegna"));
            // The flag change reaches the server once the pending action queue is empty.
            Ui.Attendi(() => Archivio.Elencoazionipendentifnz(anna.Id).Count == 0, 30000);
        });
        Assert.Contains("Notiziario di dicembre", Microsoft.Web.WebView2.Core.CoreWebView2.Stampate[^1]);
        // Exactly one stampa_*.html file is written to the print folder.
        Assert.Single(Directory.GetFiles(Path.Combine(Cartella, "PrileRix", "stampa"), "stampa_*.html"));
        // The flag is now the opposite of its value before the test.
        Assert.NotEqual(contrassegnato, Archivio.Messaggioperidfnz(notiziario.Id).Contrassegnato);
    }

    [Fact]
    public void Dal_lettore_la_verifica_a_fondo_da_verde_al_mittente_firmato_e_senza_risposta_dal_dns_lo_lascia_verde()
    {
        Account anna = Conto("anna");
        Sincronizzazione.Sincronizzaaccountfnz(anna.Id).Wait();
        Messaggio firmato = Archivio.Elencamessaggifnz(Archivio.Cartellapertipofnz(anna.Id, "INBOX").Id, 100, 0).Single(m => m.Oggetto == "Notizie firmate");
        Sullaschermata(new Schermata.Lettura(firmato.Id), finestra =>
        {
            // The automatic check must have saved a verdict and re-enabled the button before the
            // deep check starts.
            Ui.Attendi(() => Archivio.Verdettopermessaggiofnz(firmato.Id) != null && Ui.Tutti(finestra).Any(c => c is Button && c.Text == "Verifica a fondo il mittente" && c.Enabled), 30000);
            Ui.Clic(Ui.Trova<Button>(finestra, "Verifica a fondo il mittente"));
            // The deep check stores its verdict with Modalita B.
            Ui.Attendi(() => Archivio.Verdettopermessaggiofnz(firmato.Id)?.Modalita == "B", 60000);
            Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c is Label && c.Text == "Mittente verificato"));
            // Nessun server DNS risponde, poi uno risponde solo SERVFAIL (senza rete), poi una risposta troncata (oltre i
            // 512 byte): non e' un record mancante, e il pulsante torna a disposizione.
            int porta = DnsLeggero.Glodnsporta, attesa = DnsLeggero.Glodnstimeoutms;
            using var finto = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            (int terzo, int quarto) bandiere = (0, 0);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var domanda = await finto.ReceiveAsync();
                    byte[] dati = domanda.Buffer;
                    (dati[2], dati[3]) = ((byte)(dati[2] | bandiere.terzo), (byte)((dati[3] & 0xF0) | bandiere.quarto));
                    await finto.SendAsync(dati, dati.Length, domanda.RemoteEndPoint);
                }
            });
            int portafinta = ((System.Net.IPEndPoint)finto.Client.LocalEndPoint).Port;
            // Three passes. First, port 9 with nothing answering. Then the fake server with 0x80,
            // the response bit, and RCODE 2 (SERVFAIL). Finally 0x82, the response bit plus the
            // truncation bit, with RCODE 0.
            foreach ((int portadns, int terzo, int quarto) in new[] { (9, 0, 0), (portafinta, 0x80, 2), (portafinta, 0x82, 0) })
            {
                (DnsLeggero.Glodnsporta, DnsLeggero.Glodnstimeoutms, bandiere) = (portadns, 300, (terzo, quarto));
                // The try restores the DNS settings even if the wait times out.
                try
                {
                    Ui.Clic(Ui.Trova<Button>(finestra, "Verifica a fondo il mittente"));
                    Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c is Button && c.Text == "Verifica a fondo il mittente" && c.Enabled), 60000);
                }
                finally { (DnsLeggero.Glodnsporta, DnsLeggero.Glodnstimeoutms) = (porta, attesa); }
                // After each pass the label still reads Mittente verificato, so a failed lookup is
                // not treated as a missing record.
                Assert.Contains(Ui.Tutti(finestra), c => c is Label && c.Text == "Mittente verificato");
            }
            // Le intestazioni che non si scaricano (server irraggiungibile) non sono una mail senza firma: il verdetto resta.
            Account irraggiungibile = Archivio.Contoperidfnz(anna.Id)!;
            // Port 1 makes the IMAP server unreachable for the header download.
            irraggiungibile.Imapporta = 1;
            Archivio.Salvacontofnz(irraggiungibile);
            Ui.Clic(Ui.Trova<Button>(finestra, "Verifica a fondo il mittente"));
            Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c is Button && c.Text == "Verifica a fondo il mittente" && c.Enabled), 60000);
            Assert.Contains(Ui.Tutti(finestra), c => c is Label && c.Text == "Mittente verificato");
        });
        // The stored level is still Livelloverde after all the failing passes.
        Assert.Equal(VerificaMittente.Livelloverde, Archivio.Verdettopermessaggiofnz(firmato.Id).Livello);
    }

    [Fact]
    public void La_ricerca_online_trova_sul_server_la_mail_non_ancora_scaricata()
    {
        Account anna = Conto("anna"), bruno = Conto("bruno");
        Sincronizzazione.Sincronizzaaccountfnz(anna.Id).Wait();
        // Un account il cui server non risponde: la ricerca lo dice, e non lo conta tra quelli senza risultati.
        Contosenzaserver();
        // A random ten-character word ensures only the freshly sent mail matches.
        string parola = "ricerca" + Guid.NewGuid().ToString("N").Substring(0, 10);
        Invio.Inviamessaggiofnz(bruno, new Bozza { A = "anna@posta.test", Oggetto = "Solo sul server " + parola, Testo = "testo" }, null).Wait();
        // The mail is on the server, but this account is not synced again, so only the online
        // search can find it.
        Attendiconsegna(anna, parola);
        Sullaschermata(new Schermata.Ricerca(), finestra =>
        {
            Ui.Trova<TextBox>(finestra, "Testo da cercare").Text = parola;
            Ui.Clic(Ui.Trova<RadioButton>(finestra, "Solo online"));
            Ui.Clic(Ui.Trova<Button>(finestra, "Cerca"));
            // The search has ended once the Ferma button is gone.
            Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c is Label && c.Text == "Solo sul server " + parola) && !Ui.Tutti(finestra).Any(c => c is Button && c.Text == "Ferma"), 60000);
            // The error line names the failed online search.
            Assert.Contains(Ui.Tutti(finestra), c => c is Label && c.Text.StartsWith("Ricerca interrotta da un errore (Ricerca online non riuscita"));
        });
        // The online hit was also stored in the local inbox.
        Assert.Contains(Archivio.Elencamessaggifnz(Archivio.Cartellapertipofnz(anna.Id, "INBOX").Id, 500, 0), m => m.Oggetto == "Solo sul server " + parola);
    }
}
