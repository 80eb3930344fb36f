/*
 * Exercises features wired across modules: the spam sender list, blocking of remote images, the
 * selection bar layout, and reader actions such as .eml export, saving and opening an attachment,
 * the source view, body download retries, link confirmation and long bodies. UI tests run on the
 * interface thread through Ui.Esegui. They open a screen by pushing it on Navigazione and calling
 * Applicaschermatacorrentefnz, then poll with Ui.Attendi. Each dialog is answered by a Ui.Rispondi
 * handler registered before the click that opens it. Results are checked against the archive, the
 * settings globals, files under Cartella and the log named by PRILERIX_BROWSER_LOG.
 */
namespace PrileRix.Tests;

/// <summary>Le parti che il programma promette e che ora sono collegate: elenco spam, immagini remote, barra di
/// selezione, dialoghi aperti dai lavori in background.</summary>
public class RaccordiTest : Ambiente
{
    /// <summary>
    /// Resolved anew on each use, so it returns whatever ArchivioAccesso.Archiviofnz gives at that
    /// moment.
    /// </summary>
    private static ArchivioDb Archivio => ArchivioAccesso.Archiviofnz();

    [Fact]
    public void Segnare_spam_mette_il_mittente_in_elenco_e_toglierlo_lo_leva()
    {
        // Un account senza server raggiungibile: gli spostamenti restano in coda e la casella vera non si tocca.
        var anna = new Account { Nome = "anna", Indirizzo = "anna@altrove.test", Imaphost = "127.0.0.1", Imapporta = 1, Smtphost = "127.0.0.1", Smtpporta = 1 };
        // Saving returns the new row id, which is written back because the folders and the message
        // below refer to it.
        anna.Id = Archivio.Salvacontofnz(anna);
        var inbox = new Cartella { Contoid = anna.Id, Nome = "INBOX", Nomevisibile = "Posta in arrivo", Tipo = "INBOX" };
        inbox.Id = Archivio.Salvacartellafnz(inbox);
        // Gives the account a folder of type SPAM for the spam action; its id is not needed
        // afterwards.
        Archivio.Salvacartellafnz(new Cartella { Contoid = anna.Id, Nome = "Junk", Nomevisibile = "Spam", Tipo = "SPAM" });
        var m = new Messaggio { Contoid = anna.Id, Cartellaid = inbox.Id, Uid = 1, Messageid = "<p1@posta.test>", Mittente = "\"Offerte\" <offerte@posta.test>", Oggetto = "Sconti" };
        m.Id = Archivio.Inseriscimessaggiofnz(m);

        Assert.True(AzioniMessaggio.Azionespamfnz(m));
        Assert.Equal(new[] { "offerte@posta.test" }, MotoreRegole.Elencomittentispamfnz());
        // The message is reloaded from the archive before the second call, which now acts as an
        // undo: the sender leaves the list and the message is back in the inbox.
        Assert.True(AzioniMessaggio.Azionespamfnz(Archivio.Messaggioperidfnz(m.Id)));
        Assert.Empty(MotoreRegole.Elencomittentispamfnz());
        Assert.Equal(inbox.Id, Archivio.Messaggioperidfnz(m.Id).Cartellaid);
    }

    [Fact]
    public void Le_immagini_remote_restano_bloccate_se_l_impostazione_o_l_account_non_le_permette()
    {
        // The page loads one image from a remote https address.
        string html = "<html><head></head><body><img src=\"https://traccia.example/x.png\"></body></html>";
        // With the fourth argument false, the prepared page carries the Globloccoimmaginiremote
        // text. With it true, no Content-Security-Policy is added at all.
        Assert.Contains(ComponenteWebView.Globloccoimmaginiremote, ComponenteWebView.Preparahtmlfnz("", html, false, false));
        Assert.DoesNotContain("Content-Security-Policy", ComponenteWebView.Preparahtmlfnz("", html, false, true));
        // The override is stored for account id 4 only, so the view created below for id 3 falls
        // back to the general setting and stays blocked.
        Impostazioni.Salvaoverrideboolfnz("mostraimmagini", true, 4);
        Ui.Esegui(() =>
        {
            // Creafnz returns a container whose Tag holds the WebView2 control; the last argument
            // is the account id whose setting applies.
            var bloccata = (Microsoft.Web.WebView2.WinForms.WebView2)ComponenteWebView.Creafnz("", html, null, 3).Tag!;
            var permessa = (Microsoft.Web.WebView2.WinForms.WebView2)ComponenteWebView.Creafnz("", html, null, 4).Tag!;
            // Both views must finish initialising their CoreWebView2 before the loaded document
            // can be read.
            Ui.Attendi(() => bloccata.CoreWebView2 != null && permessa.CoreWebView2 != null);
            Assert.Contains(ComponenteWebView.Globloccoimmaginiremote, bloccata.CoreWebView2!.Documento);
            Assert.DoesNotContain("Content-Security-Policy", permessa.CoreWebView2!.Documento);
        });
    }

    [Fact]
    public void La_barra_di_selezione_segue_l_ordine_e_i_pulsanti_diretti_scelti()
    {
        // The order setting and the direct-button setting list the same two actions in opposite
        // orders; the expected bar follows the order setting.
        Impostazioni.Glordineazionilista = "letto,elimina";
        Impostazioni.Glopulsantidirettilista = "elimina,letto";
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Control barra = SchermataLista.Creabarraselezionefnz(finestra, new List<Messaggio>(), () => { }, () => { });
            // Single also asserts that exactly one child is docked right, the panel holding the
            // action icons.
            var icone = (FlowLayoutPanel)barra.Controls.Cast<Control>().Single(c => c.Dock == DockStyle.Right);
            // Il flusso va da destra: l'ultimo figlio e' il primo a sinistra.
            Assert.Equal(new[] { "Segna come letto/non letto", "Elimina", "Altro" }, icone.Controls.Cast<Control>().Reverse().Select(c => c.AccessibleName));
            finestra.Close();
        });
    }

    [Fact]
    public void Dal_lettore_la_mail_si_esporta_in_eml_e_l_allegato_si_salva_e_si_apre()
    {
        Account anna = Conto("anna");
        // Syncing the seeded account first puts the attachment message in the local inbox, where
        // the reader can open it.
        Sincronizzazione.Sincronizzaaccountfnz(anna.Id).Wait();
        Messaggio documento = Archivio.Elencamessaggifnz(Archivio.Cartellapertipofnz(anna.Id, "INBOX").Id, 100, 0).Single(m => m.Oggetto == "Documento allegato");
        // Making esportaeml a direct button puts Esporta .eml on the reader toolbar, where the
        // test can click it.
        Impostazioni.Glopulsantidirettilettura = "esportaeml";
        string eml = Path.Combine(Cartella, "documento.eml"), allegato = Path.Combine(Cartella, "relazione.txt");
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Lettura(documento.Id));
            finestra.Applicaschermatacorrentefnz();
            Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c.AccessibleName == "Esporta .eml"));
            // The save dialog proposes the subject plus .eml in its file-name box; replacing that
            // with the full path sends the export to the test folder.
            Ui.Rispondi("Save", d => Ui.Tutti(d).OfType<ComboBox>().First(c => c.Text == "Documento allegato.eml").Text = eml);
            Ui.Clic(Ui.Trova<Control>(finestra, "Esporta .eml"));
            // The file may appear only after the click returns, so the test waits up to 30 seconds
            // for a non-empty file.
            Ui.Attendi(() => File.Exists(eml) && new FileInfo(eml).Length > 0, 30000);
            // Clicking the Allegati (1) label shows the attachment row with its Salva and Apri
            // buttons.
            Ui.Clic(Ui.Trova<Label>(finestra, "Allegati (1)"));
            Ui.Rispondi("Save", d => Ui.Tutti(d).OfType<ComboBox>().First(c => c.Text == "relazione.txt").Text = allegato);
            Ui.Clic(Ui.Trova<Button>(finestra, "Salva"));
            Ui.Attendi(() => File.Exists(allegato), 30000);
            // "Apri" passa il file all'apertura del desktop (qui il sostituto del browser, che lo annota).
            string registro = Environment.GetEnvironmentVariable("PRILERIX_BROWSER_LOG")!;
            Ui.Clic(Ui.Trova<Button>(finestra, "Apri"));
            // The opened path lies under allegati/<message id>/relazione.txt, a per-message
            // folder, not the file saved just above.
            Ui.Attendi(() => File.Exists(registro) && File.ReadAllText(registro).Contains(Path.Combine("allegati", documento.Id.ToString(), "relazione.txt")), 30000);
            finestra.Close();
        });
        // The export keeps the Subject header, and the attachment keeps its single trailing
        // newline.
        Assert.Contains("Subject: Documento allegato", File.ReadAllText(eml));
        Assert.Equal("Relazione annuale: tutto bene.\n", File.ReadAllText(allegato));
    }

    [Fact]
    public void Il_sorgente_di_una_mail_con_un_allegato_grande_si_vede_e_si_copia()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        // The GUID makes the subject unique, so the delivery wait and the Single lookup match only
        // this run's message.
        string oggetto = "Sorgente grande " + Guid.NewGuid().ToString("N"), file = Path.Combine(Cartella, "dati.bin");
        // 50 KiB of bytes from a fixed seed, so the attachment content is the same on every run.
        var casuale = new byte[50 * 1024];
        new Random(7).NextBytes(casuale);
        File.WriteAllBytes(file, casuale);
        var bozza = new Bozza { A = "carla@posta.test", Oggetto = oggetto, Testo = "in allegato" };
        bozza.Allegati.Add(Invio.Leggiinfofilefnz(file));
        Invio.Inviamessaggiofnz(bruno, bozza, null).Wait();
        Attendiconsegna(carla, oggetto);
        Sincronizzazione.Sincronizzaaccountfnz(carla.Id).Wait();
        Messaggio grande = Archivio.Elencamessaggifnz(Archivio.Cartellapertipofnz(carla.Id, "INBOX").Id, 500, 0).Single(m => m.Oggetto == oggetto);
        Impostazioni.Glopulsantidirettilettura = "sorgente";
        string copiato = "";
        Ui.Esegui(() =>
        {
            // Clearing first means the poll below succeeds only on text copied from the source
            // dialog.
            Clipboard.Clear();
            FormPrincipale finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Lettura(grande.Id));
            finestra.Applicaschermatacorrentefnz();
            // When the source dialog opens, the handler presses its Copia tutto button, and the
            // dialog is answered with Chiudi.
            Ui.Rispondi("Chiudi", d => Ui.Clic(Ui.Trova<Button>(d, "Copia tutto")));
            Ui.Clic(Ui.Trova<Control>(finestra, "Visualizza sorgente"));
            Ui.Attendi(() => (copiato = Clipboard.GetText()).Length > 0, 30000);
            finestra.Close();
        });
        Assert.Contains("Subject: " + oggetto, copiato);
        // 57 bytes encode to exactly 76 base64 characters, one full MIME line, so the attachment's
        // first encoded line must appear unbroken in the copied source.
        Assert.Contains(Convert.ToBase64String(casuale, 0, 57), copiato);
    }

    [Fact]
    public void Nel_lettore_il_corpo_che_non_si_scarica_lascia_l_attesa_senza_riprovare_di_continuo()
    {
        // A message whose body is not downloaded, in an account whose server does not answer.
        Messaggio m = Mailsenzaserver("", "", false);
        FormPrincipale finestra = null!;
        Ui.Esegui(() =>
        {
            finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Lettura(m.Id));
            finestra.Applicaschermatacorrentefnz();
        });
        // Il lettore resta aperto col suo thread libero; il server non risponde: un tentativo, non uno dopo l'altro.
        Thread.Sleep(3000);
        // The log is read after three seconds, while the reader is still open.
        string registro = File.ReadAllText(Path.Combine(Cartella, "PrileRix", "log", "log_PrileRix.json"));
        Ui.Esegui(() =>
        {
            // The waiting label is still shown: the failed download did not replace it.
            Assert.NotNull(Ui.Trova<Label>(finestra, "Scaricamento del messaggio in corso..."));
            finestra.Close();
        });
        // A single scaricocorpo entry in three seconds means one download attempt, not repeated
        // retries.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(registro, "\"azione\":\"scaricocorpo\"").Cast<object>());
    }

    /// <summary>Apre la mail nel lettore e aspetta che la pagina mostri le sue parti.</summary>
    private static List<Label> Apriinlettore(FormPrincipale finestra, Messaggio m)
    {
        Navigazione.Vaifnz(new Schermata.Lettura(m.Id));
        finestra.Applicaschermatacorrentefnz();
        List<Label> parti = null!;
        // The body is drawn as labels inside the WebView2 controls. The poll ends once at least
        // one is found, and the assignment inside the lambda keeps the last list collected.
        Ui.Attendi(() => (parti = Ui.Tutti(finestra).OfType<Microsoft.Web.WebView2.WinForms.WebView2>().SelectMany(Ui.Tutti).OfType<Label>().ToList()).Count > 0);
        return parti;
    }

    [Fact]
    public void Nel_lettore_un_link_sospetto_o_a_un_file_chiede_conferma_e_solo_dopo_si_apre()
    {
        Messaggio m = Mailsenzaserver("", "<p>Accedi: <a href=\"http://paypa1.com/login\">conferma l&#39;account</a> o vedi la <a href=\"file:///srv/fatture/dicembre.pdf\">fattura</a></p>");
        string registro = Environment.GetEnvironmentVariable("PRILERIX_BROWSER_LOG")!, titolo = "", avviso = "";
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            // Both links live in one LinkLabel whose text is the HTML without tags, with &#39;
            // turned into an apostrophe.
            LinkLabel pagina = Apriinlettore(finestra, m).OfType<LinkLabel>().Single();
            Assert.Equal("Accedi: conferma l'account o vedi la fattura", pagina.Text);
            // OnLinkClicked is protected, so reflection raises the click the way a real one would.
            var clic = typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            // Il link a un file non si apre da se': la conferma viene prima, e annullarla non apre nulla.
            Ui.Rispondi("Annulla", d => avviso = d.Text);
            // Links[1] is the file link; its dialog is cancelled, and its text is kept in avviso.
            clic.Invoke(pagina, new object[] { new LinkLabelLinkClickedEventArgs(pagina.Links[1]) });
            Ui.Attendi(() => avviso.Length > 0);
            Ui.Rispondi("Apri comunque", d => titolo = d.Text);
            // Links[0] is the http link; confirming with Apri comunque must hand the URL to the
            // browser log.
            clic.Invoke(pagina, new object[] { new LinkLabelLinkClickedEventArgs(pagina.Links[0]) });
            Ui.Attendi(() => File.Exists(registro) && File.ReadAllText(registro).Contains("http://paypa1.com/login"));
            finestra.Close();
        });
        // Both dialogs carry the text Link sospetto.
        Assert.Equal(("Link sospetto", "Link sospetto"), (titolo, avviso));
        // The cancelled file link never reached the browser log.
        Assert.DoesNotContain("dicembre.pdf", File.ReadAllText(registro));
    }

    [Fact]
    public void Nel_lettore_una_mail_di_duemila_righe_si_mostra_tutta()
    {
        // 2000 lines joined by single newlines, each carrying an ampersand.
        string corpo = string.Join("\n", Enumerable.Range(1, 2000).Select(i => "Riga " + i + ": Caffe' & cornetto, una riga di prova lunga una quarantina di caratteri"));
        Messaggio m = Mailsenzaserver(corpo, "");
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            List<Label> parti = Apriinlettore(finestra, m);
            // Disegnata come sullo schermo: ogni riga c'e', con la sua '&'.
            finestra.Refresh();
            Application.DoEvents();
            // Joining the label texts with nothing between them must give back the body, so
            // splitting it into labels loses no character, newlines included.
            Assert.Equal(corpo, string.Concat(parti.Select(p => p.Text)));
            // With UseMnemonic true, each '&' would become an access-key prefix and disappear from
            // the drawn text.
            Assert.DoesNotContain(parti, p => p.UseMnemonic);
            finestra.Close();
        });
    }
}
