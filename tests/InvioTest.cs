/*
 * Tests the sending side against the local servers. It covers sending a draft with attachments
 * from the editor, an autosave racing a send, recipient validation, the draft JSON round trip,
 * reply and forward from the reader, scheduled sending that must not send twice, switching the
 * From account, and a missing attachment that blocks scheduling. Delivery is checked by syncing
 * the recipient through Arrivati and reading the archive. UI tests run inside Ui.Esegui, navigate
 * with Navigazione.Vaifnz followed by Applicaschermatacorrentefnz, and press controls found by
 * their names.
 */
using System.Reflection;

namespace PrileRix.Tests;

/// <summary>Bozze, risposte e inoltri, invio e invio programmato sui server locali.</summary>
public class InvioTest : Ambiente
{
    private static ArchivioDb Archivio => ArchivioAccesso.Archiviofnz();

    /// <summary>
    /// Blocks on a full sync of the account, then returns up to 500 archived messages from the
    /// folder of the given type, INBOX by default.
    /// </summary>
    private static List<Messaggio> Arrivati(Account conto, string tipo = "INBOX")
    {
        Sincronizzazione.Sincronizzaaccountfnz(conto.Id).Wait();
        return Archivio.Elencamessaggifnz(Archivio.Cartellapertipofnz(conto.Id, tipo).Id, 500, 0);
    }

    /// <summary>Apre l'editor sulla bozza nella finestra del programma e preme Invia.</summary>
    private static void Inviadaleditor(Account conto, long bozzaid, Func<FormPrincipale, bool> finito)
    {
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Editor(bozzaid, conto.Id));
            finestra.Applicaschermatacorrentefnz();
            Ui.Clic(Ui.Trova<Button>(finestra, "Invia"));
            // The caller's condition decides when the send counts as finished and is polled for up
            // to 60000 ms.
            Ui.Attendi(() => finito(finestra), 60000);
            finestra.Close();
        });
    }

    [Fact]
    public void La_bozza_con_allegato_si_invia_dall_editor_e_arriva_con_la_copia_in_inviata()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        Arrivati(bruno);
        string oggetto = "Prova invio " + Guid.NewGuid().ToString("N");
        var bozza = new Bozza { Contoid = bruno.Id, A = "Carla <carla@posta.test>", Oggetto = oggetto, Testo = "Ciao Carla" };
        // Due allegati con lo stesso nome, da due cartelle.
        foreach (string cartella in new[] { "prima", "seconda" })
        {
            // The same file name sits in two subfolders of the test directory, to check that
            // attachments with the same name are neither merged nor overwritten.
            string file = Path.Combine(Cartella, cartella, "nota.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "nota della " + cartella);
            bozza.Allegati.Add(Invio.Leggiinfofilefnz(file));
        }
        // An id of 0 stores a new draft row, and the id it returns is the one the editor opens.
        long id = Archivio.Salvabozzafnz(0, bruno.Id, Invio.Bozzajsonfnz(bozza));

        // The send counts as done once the navigation stack is back to a single screen.
        Inviadaleditor(bruno, id, _ => Navigazione.Glopilaschermate.Count == 1);

        // A sent draft is deleted from the archive.
        Assert.Null(Archivio.Bozzaperidfnz(id));
        Attendiconsegna(carla, oggetto);
        Messaggio arrivato = Assert.Single(Arrivati(carla), m => m.Oggetto == oggetto);
        Assert.Contains("bruno@posta.test", arrivato.Mittente);
        Assert.Contains("Ciao Carla", AzioniMessaggio.Messaggiocompletoperidfnz(arrivato.Id).Result!.Corpotesto);
        List<Allegato> allegati = Archivio.Elencaallegatifnz(arrivato.Id);
        // Both attachments keep their name and their order, and their downloaded contents stay
        // distinct.
        Assert.Equal(new[] { "nota.txt", "nota.txt" }, allegati.Select(a => a.Nome));
        Assert.Equal(new[] { "nota della prima", "nota della seconda" },
            allegati.Select(a => File.ReadAllText(AzioniMessaggio.Scaricaallegatofnz(arrivato, a).Result)));
        Messaggio copia = Assert.Single(Arrivati(bruno, "SENT"), m => m.Oggetto == oggetto);
        // The copy in SENT carries the same Message-ID as the delivered mail, so it is the same
        // message and not a second send.
        Assert.Equal(arrivato.Messageid, copia.Messageid);
        // Sending also records carla among the most-used addresses.
        Assert.Contains(Archivio.Indirizzipiuusatifnz(5), c => c.Indirizzo == "carla@posta.test");
    }

    [Fact]
    public void Una_mail_nuova_inviata_mentre_scatta_il_salvataggio_automatico_non_resta_nelle_bozze()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        string oggetto = "Durante il salvataggio " + Guid.NewGuid().ToString("N");
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Editor(0, bruno.Id));
            finestra.Applicaschermatacorrentefnz();
            // Times the editor from the moment it opens, so the click can land just before the
            // autosave that fires at 5 seconds.
            var aperto = System.Diagnostics.Stopwatch.StartNew();
            Ui.Trova<TextBox>(finestra, "A").Text = "carla@posta.test";
            Ui.Trova<TextBox>(finestra, "Oggetto").Text = oggetto;
            // Il salvataggio automatico scatta 5 secondi dopo l'apertura: l'invio parte poco prima e lo attraversa.
            Ui.Attendi(() => aperto.ElapsedMilliseconds > 4700);
            Ui.Clic(Ui.Trova<Button>(finestra, "Invia"));
            // Waits up to 60 seconds for the send to finish and the editor to close.
            Ui.Attendi(() => Navigazione.Glopilaschermate.Count == 1, 60000);
            // Una mail nuova inviata e l'editor lasciato subito, finche' le bozze sono quante attese.
            void Inviaeesci(string destinatario, string oggettomail, int bozze)
            {
                Navigazione.Vaifnz(new Schermata.Editor(0, bruno.Id));
                finestra.Applicaschermatacorrentefnz();
                Ui.Trova<TextBox>(finestra, "A").Text = destinatario;
                Ui.Trova<TextBox>(finestra, "Oggetto").Text = oggettomail;
                Ui.Clic(Ui.Trova<Button>(finestra, "Invia"));
                Ui.Clic(Ui.Trova<Control>(finestra, "Indietro"));
                // Pressing Indietro right after Invia races the send; the wait lasts until the
                // number of drafts equals the expected count.
                Ui.Attendi(() => Archivio.Elencabozzefnz().Count == bozze, 30000);
            }
            // Chi lascia l'editor mentre la mail parte non la salva nelle bozze, dove resterebbe dopo l'invio; se pero'
            // l'invio non riesce (il server rifiuta un altro dominio), la mail resta nelle bozze.
            Inviaeesci("carla@posta.test", "Uscendo " + oggetto, 0);
            Inviaeesci("dora@altrove.test", "Respinta " + oggetto, 1);
            finestra.Close();
        });
        Attendiconsegna(carla, oggetto);
        Attendiconsegna(carla, "Uscendo " + oggetto);
        // The only remaining draft is the rejected one, so neither the send during autosave nor
        // the send made while leaving left a draft behind.
        Assert.Equal("Respinta " + oggetto, Invio.Bozzadadbfnz(Assert.Single(Archivio.Elencabozzefnz())).Oggetto);
    }

    [Fact]
    public void Senza_destinatari_validi_l_editor_rifiuta_l_invio_col_suo_messaggio()
    {
        Account bruno = Conto("bruno");
        long id = Archivio.Salvabozzafnz(0, bruno.Id, Invio.Bozzajsonfnz(new Bozza { Contoid = bruno.Id, A = "carla@posta", Oggetto = "x", Testo = "y" }));
        // The editor must refuse this recipient and show "Indirizzo non valido: carla@posta" as a
        // label.
        Inviadaleditor(bruno, id, f => Ui.Tutti(f).Any(c => c is Label && c.Text == "Indirizzo non valido: carla@posta"));
        var vuota = new Bozza { Contoid = bruno.Id, Oggetto = "x" };
        // Controllabozzafnz returns the error text for a draft with no recipients, without going
        // through the UI.
        Assert.Equal("Inserisci almeno un destinatario.", Invio.Controllabozzafnz(vuota));
        // The refused send leaves the stored draft in place.
        Assert.NotNull(Archivio.Bozzaperidfnz(id));
    }

    [Fact]
    public void Una_bozza_salvata_e_riletta_e_uguale()
    {
        var bozza = new Bozza
        {
            Id = 7, Contoid = 3, A = "a@posta.test", Cc = "c@posta.test", Ccn = "d@posta.test", Oggetto = "Oggetto", Testo = "Riga 1\nRiga \"2\"",
            Allegatidaoriginale = 12, Cursorinizio = true, Focoa = true, Inrispostaa = "<x@posta.test>", Riferimenti = "<w@posta.test> <x@posta.test>",
            Firmapgp = true, Cifrapgp = true,
        };
        bozza.Allegati.Add(new AllegatoBozza("/tmp/a b.pdf", "a b.pdf", "application/pdf", 1234));
        bozza.Inattesalink.Add("grande.zip");
        Bozza riletta = Invio.Bozzadadbfnz(new BozzaDb { Id = 7, Contoid = 3, Dati = Invio.Bozzajsonfnz(bozza) });
        // Every public field of Bozza except the attachment list is compared through reflection,
        // so a field added to Bozza but not written to the JSON fails this test.
        foreach (FieldInfo campo in typeof(Bozza).GetFields().Where(f => f.FieldType != typeof(List<AllegatoBozza>)))
            Assert.Equal(campo.GetValue(bozza), campo.GetValue(riletta));
        AllegatoBozza allegato = Assert.Single(riletta.Allegati);
        // The single attachment is checked through its four members, including a path that
        // contains a space.
        Assert.Equal(("/tmp/a b.pdf", "a b.pdf", "application/pdf", 1234L), (allegato.Uri, allegato.Nome, allegato.Mime, allegato.Dimensione));
    }

    [Fact]
    public void Risposta_e_inoltro_dal_lettore_portano_destinatari_oggetto_citazione_e_allegati()
    {
        Account anna = Conto("anna");
        List<Messaggio> posta = Arrivati(anna);
        Messaggio riunione = posta.Single(m => m.Oggetto == "Riunione di lunedi");
        Messaggio documento = posta.Single(m => m.Oggetto == "Documento allegato");
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Lettura(riunione.Id));
            finestra.Applicaschermatacorrentefnz();
            Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c.AccessibleName == "Rispondi"));
            Ui.Clic(Ui.Trova<Control>(finestra, "Rispondi"));
            // Goes back from the reply editor, which keeps the reply as a draft, then opens the
            // mail that has the attachment.
            Navigazione.Indietrofnz();
            Navigazione.Vaifnz(new Schermata.Lettura(documento.Id));
            finestra.Applicaschermatacorrentefnz();
            Ui.Attendi(() => Ui.Tutti(finestra).Any(c => c.AccessibleName == "Inoltra"));
            Ui.Clic(Ui.Trova<Control>(finestra, "Inoltra"));
            // L'editor importa gli allegati dell'originale e li salva col salvataggio automatico.
            Ui.Attendi(() => Archivio.Elencabozzefnz().Select(Invio.Bozzadadbfnz).Any(b => b.Allegati.Count == 1), 30000);
            finestra.Close();
        });
        List<Bozza> bozze = Archivio.Elencabozzefnz().Select(Invio.Bozzadadbfnz).ToList();
        Bozza risposta = bozze.Single(b => b.Oggetto == "Re: Riunione di lunedi");
        // The reply goes to the original sender with a quoted display name, points In-Reply-To at
        // the original Message-ID, and quotes the body with "> " under the attribution line.
        Assert.Equal("\"Bruno\" <bruno@posta.test>", risposta.A);
        Assert.Equal(riunione.Messageid, risposta.Inrispostaa);
        Assert.Contains("> Ciao Anna,", risposta.Testo);
        Assert.Contains(Invio.Gloattribuzionerisposta, risposta.Testo);
        Bozza inoltro = bozze.Single(b => b.Oggetto == "Fwd: Documento allegato");
        // The forward starts with no recipient and carries the original body and the attachment,
        // copied to a local file that can be read back.
        Assert.Equal("", inoltro.A);
        Assert.Contains("Ti mando la relazione.", inoltro.Testo);
        Assert.Equal("relazione.txt", Assert.Single(inoltro.Allegati).Nome);
        Assert.Equal("Relazione annuale: tutto bene.\n", File.ReadAllText(inoltro.Allegati[0].Uri));
    }

    [Fact]
    public async Task La_mail_programmata_parte_una_volta_sola_anche_se_riprovata()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        Arrivati(bruno);
        string oggetto = "Programmata " + Guid.NewGuid().ToString("N");
        // Scheduled for the current time, so the mail is due at once.
        InvioProgrammato.Programmamailfnz(new Bozza { Contoid = bruno.Id, A = "carla@posta.test", Oggetto = oggetto, Testo = "a quest'ora" }, 0, DateTimeOffset.Now);
        Programmata riga = Assert.Single(Archivio.Elencaprogrammatefnz());

        Assert.True(await InvioProgrammato.Inviamailprogrammatafnz(riga));
        // The first run sends the mail and marks the row with the Glostatiinviata state.
        Assert.Equal(InvioProgrammato.Glostatiinviata, Archivio.Programmataperidfnz(riga.Id).Stato);
        // Come dopo un arresto a meta': la riga torna in attesa col suo Message-Id, ma Inviata lo ha gia'.
        Programmata ripresa = Archivio.Programmataperidfnz(riga.Id);
        // The row is sent again after being re-read from the archive; the single copy in carla's
        // inbox below shows that the retry did not send it twice.
        Assert.True(await InvioProgrammato.Inviamailprogrammatafnz(ripresa));
        Attendiconsegna(carla, oggetto);
        Assert.Single(Arrivati(carla), m => m.Oggetto == oggetto);
        // Inviata sparita dal server: la mail e' partita, e la riga non torna in attesa per ripartire.
        Archivio.Eseguifnz("UPDATE cartelle SET nome = 'Sparita' WHERE tipo = 'SENT'");
        string senzacopia = "Senza copia " + Guid.NewGuid().ToString("N");
        InvioProgrammato.Programmamailfnz(new Bozza { Contoid = bruno.Id, A = "carla@posta.test", Oggetto = senzacopia, Testo = "una volta" }, 0, DateTimeOffset.Now);
        // The new row is picked by excluding the first one; even without a Sent copy, the run must
        // report success and the mail must be delivered.
        Assert.True(await InvioProgrammato.Inviamailprogrammatafnz(Archivio.Elencaprogrammatefnz().Single(p => p.Id != riga.Id)));
        Attendiconsegna(carla, senzacopia);
    }

    [Fact]
    public void L_editor_programma_la_mail_dall_account_scelto_in_Da_con_la_sua_firma()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        // Creates anna as well, so her account is offered as a From choice.
        Conto("anna");
        (bruno.Firma, carla.Firma) = ("Bruno Bianchi", "Carla Rossi");
        Archivio.Salvacontofnz(bruno);
        Archivio.Salvacontofnz(carla);
        // The body ends with bruno's signature text, so the test can see it swapped out.
        long id = Archivio.Salvabozzafnz(0, bruno.Id, Invio.Bozzajsonfnz(new Bozza { Contoid = bruno.Id, A = "anna@posta.test", Oggetto = "Da Carla", Testo = "ciao" + Invio.Testofirmamailfnz(bruno) }));
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Editor(id, bruno.Id));
            finestra.Applicaschermatacorrentefnz();
            // Da Bruno ad Anna, senza firma, la firma di Bruno esce dal corpo; da Anna a Carla vi entra quella di Carla.
            Ui.Clic(Ui.Trova<RadioButton>(finestra, "anna"));
            Ui.Clic(Ui.Trova<RadioButton>(finestra, "carla"));
            Ui.Rispondi("Programma");
            Ui.Clic(Ui.Trova<Button>(finestra, "Programma"));
            // After scheduling, the editor closes and leaves a single screen.
            Assert.Single(Navigazione.Glopilaschermate);
            finestra.Close();
        });
        Programmata riga = Assert.Single(Archivio.Elencaprogrammatefnz());
        // The scheduled row belongs to carla, its body carries carla's signature in place of
        // bruno's, and the draft has been removed.
        Assert.Equal(carla.Id, riga.Contoid);
        Assert.Equal("ciao" + Invio.Testofirmamailfnz(carla), InvioProgrammato.Bozzadaprogrammatafnz(riga).Testo);
        Assert.Null(Archivio.Bozzaperidfnz(id));
    }

    [Fact]
    public void Un_allegato_che_non_si_legge_piu_ferma_la_programmazione_e_la_bozza_resta()
    {
        Account bruno = Conto("bruno");
        string file = Path.Combine(Cartella, "preventivo.txt");
        File.WriteAllText(file, "preventivo");
        var bozza = new Bozza { Contoid = bruno.Id, A = "anna@posta.test", Oggetto = "Preventivo", Testo = "ecco" };
        bozza.Allegati.Add(Invio.Leggiinfofilefnz(file));
        long id = Archivio.Salvabozzafnz(0, bruno.Id, Invio.Bozzajsonfnz(bozza));
        // Deleting the file after the draft is saved makes the attachment unreadable by the time
        // the mail is scheduled.
        File.Delete(file);
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Editor(id, bruno.Id));
            finestra.Applicaschermatacorrentefnz();
            Ui.Rispondi("Programma");
            Ui.Clic(Ui.Trova<Button>(finestra, "Programma"));
            // The editor shows an error that names the unreadable file.
            Assert.Contains(Ui.Tutti(finestra), c => c is Label && c.Text.Contains("preventivo.txt non leggibile"));
            finestra.Close();
        });
        // Nothing is scheduled, and the draft still lists its attachment.
        Assert.Empty(Archivio.Elencaprogrammatefnz());
        Assert.Equal("preventivo.txt", Assert.Single(Invio.Bozzadadbfnz(Archivio.Bozzaperidfnz(id)!).Allegati).Nome);
    }
}
