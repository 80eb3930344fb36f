/*
 * Integration tests that drive the program's connection test, synchronization, sender
 * verification, Microsoft OAuth sign-in, and delete, spam and rule actions against local IMAP and
 * SMTP servers. They use accounts and helpers such as Conto, Attendiconsegna and Mailacarla from
 * Ambiente. Each test builds its state through real sends and syncs, then reads the result back
 * from the local archive, or from the server through Sulserver, which opens its own read-only IMAP
 * session. Subjects and folder names carry a fresh GUID, so mail that other tests or runs left in
 * the mailboxes cannot match the assertions. UI tests run their steps inside Ui.Esegui and wait
 * for the pending action queue to empty before they check the server.
 */
namespace PrileRix.Tests;

/// <summary>I lavori che parlano coi server locali avviati da hosts/start.sh.</summary>
public class HostTest : Ambiente
{
    [Fact]
    public async Task La_prova_di_connessione_riesce_e_legge_il_limite_smtp_e_una_password_errata_e_rifiutata()
    {
        Account anna = Conto("anna");
        // The result is a tuple: the first item is the error text and is null on success; the
        // second is the SMTP size limit the server reports, which must match exactly.
        var (errore, limite) = await Connessioni.Testaconnessionefnz(anna, "password-anna");
        Assert.Null(errore);
        Assert.Equal(26214400L, limite);

        // Repeats the probe for a second account over a STARTTLS connection and reads only the
        // error item, by its name erroremesso.
        Account starttls = Conto("bruno", "STARTTLS");
        Assert.Null((await Connessioni.Testaconnessionefnz(starttls, "password-bruno")).erroremesso);

        // A wrong password returns an error that starts with "Accesso rifiutato" and a limit of 0,
        // so a failed probe never yields a usable limit.
        var (rifiuto, nessuno) = await Connessioni.Testaconnessionefnz(anna, "sbagliata");
        Assert.StartsWith("Accesso rifiutato", rifiuto);
        Assert.Equal(0L, nessuno);
    }

    [Fact]
    public async Task La_sincronizzazione_porta_in_archivio_cartelle_messaggi_allegati_e_indice()
    {
        Account anna = Conto("anna");
        // A full account sync fills the local archive, and every check below reads only the
        // archive, never the server.
        await Sincronizzazione.Sincronizzaaccountfnz(anna.Id);
        var archivio = ArchivioAccesso.Archiviofnz();

        // Folders are matched by their normalized Tipo rather than their server names, so all four
        // special folders must have been recognized.
        var cartelle = archivio.Elencacartellefnz(anna.Id).Select(c => c.Tipo).ToList();
        Assert.Contains("INBOX", cartelle);
        Assert.Contains("SENT", cartelle);
        Assert.Contains("CESTINO", cartelle);
        Assert.Contains("SPAM", cartelle);
        Cartella inbox = archivio.Cartellapertipofnz(anna.Id, "INBOX");
        List<Messaggio> messaggi = archivio.Elencamessaggifnz(inbox.Id, 100, 0);
        Assert.Contains(messaggi, m => m.Oggetto == "Riunione di lunedi" && m.Mittente.Contains("bruno@posta.test"));
        Assert.Contains(messaggi, m => m.Oggetto == "Notiziario di dicembre");
        // Exactly one message may have this subject, and its attachment list must hold only
        // relazione.txt.
        Messaggio conallegato = Assert.Single(messaggi, m => m.Oggetto == "Documento allegato");
        Assert.Equal("relazione.txt", Assert.Single(archivio.Elencaallegatifnz(conallegato.Id)).Nome);
        // A full-text search for a word in the meeting mail's body must return exactly one local
        // id; the other filter arguments are left at zero, empty, false or null.
        long trovato = Assert.Single(archivio.Cercaidlocalefnz("girasole", anna.Id, 0L, "", 0L, false, false, false, false, 0, 0, null, null, null));
        Assert.Equal("Riunione di lunedi", archivio.Messaggioperidfnz(trovato).Oggetto);
    }

    [Fact]
    public async Task Una_mail_nuova_che_l_archivio_non_prende_torna_alla_sincronizzazione_dopo()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        var archivio = ArchivioAccesso.Archiviofnz();
        // The GUID makes every subject unique to this run, so earlier deliveries to carla's inbox
        // cannot satisfy or break the checks.
        string codice = Guid.NewGuid().ToString("N");
        // Reads up to 1000 subjects from carla's archived inbox on every call, so each assertion
        // sees the state left by the sync just before it.
        List<string> Oggetti() => archivio.Elencamessaggifnz(archivio.Cartellapertipofnz(carla.Id, "INBOX").Id, 1000, 0).Select(m => m.Oggetto).ToList();
        // L'archivio rifiuta le "respinto", come farebbe un database occupato: alla prima sincronizzazione, che scarica
        // a ritroso, e poi tra le nuove; la "accolto" entra.
        await Invio.Inviamessaggiofnz(bruno, new Bozza { A = "carla@posta.test", Oggetto = "Arrivo respinto prima " + codice, Testo = "zero" }, null);
        Attendiconsegna(carla, "Arrivo respinto prima " + codice);
        // The trigger aborts each insert into messaggi whose subject starts with "Arrivo
        // respinto"; "Arrivo accolto" does not match the LIKE pattern and gets through.
        archivio.Eseguifnz("CREATE TRIGGER occupato BEFORE INSERT ON messaggi WHEN NEW.oggetto LIKE 'Arrivo respinto%' BEGIN SELECT RAISE(ABORT, 'database occupato'); END");
        // This first sync meets the already delivered "prima" message while the trigger is active;
        // it must complete without storing that message.
        await Sincronizzazione.Sincronizzaaccountfnz(carla.Id);
        Assert.DoesNotContain("Arrivo respinto prima " + codice, Oggetti());
        await Invio.Inviamessaggiofnz(bruno, new Bozza { A = "carla@posta.test", Oggetto = "Arrivo respinto " + codice, Testo = "uno" }, null);
        Attendiconsegna(carla, "Arrivo respinto " + codice);
        await Invio.Inviamessaggiofnz(bruno, new Bozza { A = "carla@posta.test", Oggetto = "Arrivo accolto " + codice, Testo = "due" }, null);
        Attendiconsegna(carla, "Arrivo accolto " + codice);
        // This sync finds one rejected and one accepted new message, and the accepted one must be
        // stored even though its neighbour failed.
        await Sincronizzazione.Sincronizzaaccountfnz(carla.Id);
        Assert.DoesNotContain("Arrivo respinto " + codice, Oggetti());
        Assert.Contains("Arrivo accolto " + codice, Oggetti());
        archivio.Eseguifnz("DROP TRIGGER occupato");
        // With the trigger dropped, both messages rejected earlier must arrive on the next sync
        // rather than being lost.
        await Sincronizzazione.Sincronizzaaccountfnz(carla.Id);
        Assert.Contains("Arrivo respinto prima " + codice, Oggetti());
        Assert.Contains("Arrivo respinto " + codice, Oggetti());
        // Single rather than Contains: the recovery sync must not store the accepted message a
        // second time.
        Assert.Single(Oggetti(), o => o == "Arrivo accolto " + codice);
        // Una prima sincronizzazione che cade prima di ogni mail (la cartella si chiude) non lascia al controllo dopo
        // tutta la cartella come posta nuova, con le sue regole e notifiche.
        Account anna = Conto("anna");
        // Saves an INBOX row for anna straight into the archive and keeps its id for the checks
        // that follow.
        long idinbox = archivio.Salvacartellafnz(new Cartella { Contoid = anna.Id, Nome = "INBOX", Nomevisibile = "Posta in arrivo", Tipo = "INBOX" });
        using (var imap = await Connessioni.Connettiimapfnz(anna, "password-anna"))
        {
            await imap.Inbox.OpenAsync(MailKit.FolderAccess.ReadOnly);
            // Closing the server folder before passing it in makes Sincronizzacartellaapertafnz
            // fail before it reads any mail.
            await imap.Inbox.CloseAsync();
            await Assert.ThrowsAnyAsync<Exception>(() => Sincronizzazione.Sincronizzacartellaapertafnz(anna, archivio.Cartellaperidfnz(idinbox)!, imap.Inbox));
        }
        // After that failed first sync, the new-mail check must report nothing, instead of
        // treating the whole folder as fresh arrivals that would fire rules and notifications.
        Assert.Empty((await Sincronizzazione.Controllacontofnz(anna)).Nuovi);
        // An ordinary full sync afterwards must still bring in the mail that already existed.
        await Sincronizzazione.Sincronizzaaccountfnz(anna.Id);
        Assert.Contains(archivio.Elencamessaggifnz(idinbox, 1000, 0), m => m.Oggetto == "Riunione di lunedi");
    }

    [Fact]
    public async Task La_verifica_a_fondo_da_verde_al_dominio_firmato_e_non_a_quello_con_la_chiave_revocata()
    {
        Account anna = Conto("anna");
        await Sincronizzazione.Sincronizzaaccountfnz(anna.Id);
        var archivio = ArchivioAccesso.Archiviofnz();
        List<Messaggio> messaggi = archivio.Elencamessaggifnz(archivio.Cartellapertipofnz(anna.Id, "INBOX").Id, 100, 0);
        Messaggio firmato = messaggi.Single(m => m.Oggetto == "Notizie firmate");
        Messaggio revocato = messaggi.Single(m => m.Oggetto == "Avviso importante");

        // Deep verification receives the sender and the raw source from Scaricasorgentefnz; the
        // correctly signed domain must come out green, and the one whose key is revoked must come
        // out red.
        Verdetto buono = await VerificaMittente.Verificaafondofnz(firmato.Mittente, await AzioniMessaggio.Scaricasorgentefnz(firmato, true));
        Assert.Equal(VerificaMittente.Livelloverde, buono.Livello);
        Verdetto cattivo = await VerificaMittente.Verificaafondofnz(revocato.Mittente, await AzioniMessaggio.Scaricasorgentefnz(revocato, true));
        Assert.Equal(VerificaMittente.Livellorosso, cattivo.Livello);
    }

    [Fact]
    public void La_verifica_leggera_da_verde_al_dominio_fidato_solo_col_dmarc_superato()
    {
        // With headers only and no Authentication-Results, a gmail sender gets no further than
        // yellow.
        const string intestazioni = "From: Banca <avvisi@gmail.com>\r\nSubject: Conto\r\n";
        Assert.Equal(VerificaMittente.Livellogiallo, VerificaMittente.Verificaleggerafnz("Banca <avvisi@gmail.com>", intestazioni).Livello);
        // An SPF softfail without a DMARC result still stays yellow.
        Assert.Equal(VerificaMittente.Livellogiallo, VerificaMittente.Verificaleggerafnz("avvisi@gmail.com",
            "Authentication-Results: mx.posta.test; spf=softfail smtp.mailfrom=gmail.com\r\n" + intestazioni).Livello);
        // Adding dmarc=pass on a folded continuation line, one that starts with a space, of the
        // same header lifts the result to green, so the check must read folded header lines.
        Assert.Equal(VerificaMittente.Livelloverde, VerificaMittente.Verificaleggerafnz("avvisi@gmail.com",
            "Authentication-Results: mx.posta.test; spf=softfail smtp.mailfrom=gmail.com;\r\n dmarc=pass header.from=gmail.com\r\n" + intestazioni).Livello);
    }

    [Fact]
    public async Task L_accesso_microsoft_ottiene_i_token_e_l_account_passa_la_prova_in_xoauth2()
    {
        Environment.SetEnvironmentVariable("PRILERIX_MS_UTENTE", "dario@posta.test");
        EsitoAutenticazioneMs esito = await AutenticazioneMicrosoft.Autenticamicrosoftfnz();
        // The account is built by hand from the encrypted tokens and expiry that the sign-in
        // returned, then saved to obtain an Id.
        var conto = new Account
        {
            Nome = "dario", Indirizzo = "dario@posta.test", Utente = "dario@posta.test", Tipoaccesso = "oauth2microsoft",
            Imaphost = "imap.posta.test", Smtphost = "smtp.posta.test",
            Tokenaccessocifrato = esito.Tokenaccessocifrato, Tokenrefreshcifrato = esito.Tokenrefreshcifrato, Tokenscadenza = esito.Tokenscadenza,
        };
        conto.Id = ArchivioAccesso.Archiviofnz().Salvacontofnz(conto);
        // Passwordcontofnz supplies the access token, which serves as the XOAUTH2 password; an
        // arbitrary token string must be refused.
        Assert.Null((await Connessioni.Testaconnessionefnz(conto, await Credenziali.Passwordcontofnz(conto))).erroremesso);
        Assert.NotNull((await Connessioni.Testaconnessionefnz(conto, "token-mai-emesso")).erroremesso);

        // Scaduto: il conto rinnova col refresh token e il token nuovo vale anch'esso.
        string vecchio = CifraturaAggancio.Glodecifrafnz(conto.Tokenaccessocifrato);
        // Setting Tokenscadenza to 0 marks the token as expired, so Passwordcontofnz must renew it
        // with the refresh token and return a different access token.
        conto.Tokenscadenza = 0;
        string nuovo = await Credenziali.Passwordcontofnz(conto);
        Assert.NotEqual(vecchio, nuovo);
        Assert.Null((await Connessioni.Testaconnessionefnz(conto, nuovo)).erroremesso);
    }

    /// <summary>
    /// Counts the server messages in the named folder whose subject contains the text, optionally
    /// only those flagged Seen. It uses its own read-only IMAP session, so the result does not
    /// depend on the local archive. The password is "password-" followed by the account name, and
    /// .Result blocks the caller on the asynchronous connect.
    /// </summary>
    private static int Sulserver(Account conto, string cartella, string oggetto, bool sololetti = false)
    {
        using var imap = Connessioni.Connettiimapfnz(conto, "password-" + conto.Nome).Result;
        var k = imap.GetFolder(cartella);
        k.Open(MailKit.FolderAccess.ReadOnly);
        var cerca = MailKit.Search.SearchQuery.SubjectContains(oggetto);
        return k.Search(sololetti ? cerca.And(MailKit.Search.SearchQuery.Seen) : cerca).Count;
    }

    [Fact]
    public void Annullare_l_eliminazione_dal_lettore_riporta_la_mail_nella_posta_in_arrivo_del_server_e_resta_sulla_lista()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        string oggetto = "Ripensamento " + Guid.NewGuid().ToString("N");
        Messaggio m = Mailacarla(bruno, carla, oggetto);
        var archivio = ArchivioAccesso.Archiviofnz();
        // Turns off the delete confirmation and puts Elimina among the reader's direct buttons, so
        // a single click deletes.
        Impostazioni.Glorichiedeconfermaelimina = false;
        Impostazioni.Glopulsantidirettilettura = "elimina";
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Lista(carla.Id, m.Cartellaid));
            Navigazione.Vaifnz(new Schermata.Lettura(m.Id));
            finestra.Applicaschermatacorrentefnz();
            Ui.Clic(Ui.Trova<Control>(finestra, "Elimina"));
            // Waits for the queued server move to finish, so the undo is exercised after the mail
            // has already reached the trash.
            Ui.Attendi(() => archivio.Elencoazionipendentifnz(carla.Id).Count == 0);
            Ui.Clic(Ui.Trova<Button>(finestra, "Annulla"));
            // Annulla queues the reverse move; the test waits for the queue to empty again before
            // checking the server.
            Ui.Attendi(() => archivio.Elencoazionipendentifnz(carla.Id).Count == 0);
            // After the undo, the top of the navigation stack must be the list screen of the
            // message's folder.
            Assert.Equal(new Schermata.Lista(carla.Id, m.Cartellaid), Navigazione.Glopilaschermate[^1]);
            finestra.Close();
        });
        // On the server, the message must be back in INBOX once and absent from Trash.
        Assert.Equal(1, Sulserver(carla, "INBOX", oggetto));
        Assert.Equal(0, Sulserver(carla, "Trash", oggetto));
        Sincronizzazione.Sincronizzaaccountfnz(carla.Id).Wait();
        // After a sync, exactly one local copy may exist across all folders, so the undo left no
        // duplicate.
        Assert.Single(archivio.Elencacartellefnz(carla.Id).SelectMany(k => archivio.Elencamessaggifnz(k.Id, 1000, 0)), x => x.Oggetto == oggetto);
        // Senza cestino la mail si elimina subito: nessun Annulla, che non la riporterebbe.
        long senzacestino = Mailsenzaserver("Senza cestino", "").Id;
        Ui.Esegui(() =>
        {
            FormPrincipale finestra = Ui.Finestra();
            Navigazione.Vaifnz(new Schermata.Lettura(senzacestino));
            finestra.Applicaschermatacorrentefnz();
            Ui.Clic(Ui.Trova<Control>(finestra, "Elimina"));
            Assert.DoesNotContain(Ui.Tutti(finestra), c => c is Button && c.Text == "Annulla");
            finestra.Close();
        });
    }

    [Fact]
    public void Togliere_lo_spam_prima_della_sincronizzazione_riporta_la_mail_nella_posta_in_arrivo_del_server()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        string oggetto = "Non spam " + Guid.NewGuid().ToString("N");
        Messaggio m = Mailacarla(bruno, carla, oggetto);
        var archivio = ArchivioAccesso.Archiviofnz();
        // The first call marks the mail as spam; the second call works on the message re-read from
        // the archive, so it sees the state the first call left, and it undoes it.
        Assert.True(AzioniMessaggio.Azionespamfnz(m));
        Ui.Attendi(() => archivio.Elencoazionipendentifnz(carla.Id).Count == 0);
        Assert.True(AzioniMessaggio.Azionespamfnz(archivio.Messaggioperidfnz(m.Id)));
        Ui.Attendi(() => archivio.Elencoazionipendentifnz(carla.Id).Count == 0);
        // The mail must end up back in the server INBOX and not remain in Junk.
        Assert.Equal(1, Sulserver(carla, "INBOX", oggetto));
        Assert.Equal(0, Sulserver(carla, "Junk", oggetto));
    }

    [Fact]
    public void La_regola_che_sposta_in_una_cartella_vuota_alla_prima_sincronizzazione_ha_il_suo_uid_e_il_letto_al_server()
    {
        Account bruno = Conto("bruno"), carla = Conto("carla");
        string cartella = "Fatture" + Guid.NewGuid().ToString("N"), oggetto = "Seconda fattura " + Guid.NewGuid().ToString("N");
        using (var imap = Connessioni.Connettiimapfnz(carla, "password-carla").Result)
            imap.GetFolder(imap.PersonalNamespaces[0]).Create(cartella, true);
        Messaggio m = Mailacarla(bruno, carla, oggetto);
        var archivio = ArchivioAccesso.Archiviofnz();
        archivio.Salvaregolafnz(new Regola
        {
            Nome = "Fatture",
            Condizioni = { new CondizioneRegola { Campo = "OGGETTO", Operatore = "CONTIENE", Valore = "fattura" } },
            Azioni = { new AzioneRegola { Tipo = "SPOSTA", Valore1 = cartella }, new AzioneRegola { Tipo = "SEGNA_LETTO" } },
        });
        // The subject "Seconda fattura ..." contains "fattura", so the rule queues both a move to
        // the new folder and a mark-as-read.
        MotoreRegole.Applicaregolefnz(m, carla);
        // Waits only until no "sposta" action is pending; other actions may stay queued until the
        // syncs below.
        Ui.Attendi(() => archivio.Elencoazionipendentifnz(carla.Id).All(a => a.Tipo != "sposta"));
        Sincronizzazione.Sincronizzaaccountfnz(carla.Id).Wait();
        // The first sync into the previously empty folder must give the moved mail a real server
        // UID, greater than 0.
        Assert.True(Assert.Single(archivio.Elencamessaggifnz(m.Cartellaid, 100, 0)).Uid > 0);
        Sincronizzazione.Sincronizzaaccountfnz(carla.Id).Wait();
        // A second sync must leave the queue empty, and the server must show the mail in the new
        // folder flagged Seen.
        Assert.Empty(archivio.Elencoazionipendentifnz(carla.Id));
        Assert.Equal(1, Sulserver(carla, cartella, oggetto, true));
    }
}
