/*
 * Builds the settings screen as one WinForms control, and all of its state lives in local
 * variables captured by lambdas. Values are read once from the global settings, the data store and
 * the per-scope maps. Each field edits them through a callback, and they are written back only
 * when Salva runs. ridisegnacorpofnz rebuilds the body from those locals whenever the search text,
 * the scope, the open group or a save changes, so a redraw does not drop unsaved edits. The scope
 * chooser switches between general options (index 0) and one account, which changes both the
 * groups shown and what Salva writes.
 */
namespace PrileRix;

/// <summary>Schermata impostazioni: gruppi ripiegabili con ricerca, ambito generale o per account, e un solo pulsante Salva.</summary>
internal static class SchermataImpostazioni
{
    /// <summary>Costruisce il controllo della schermata.</summary>
    internal static Control Costruiscifnz(FormPrincipale host)
    {
        // Key of the single expanded group; null means every group is collapsed while the search
        // box is empty.
        string gruppoaperto = null;
        // Declared null here and assigned near the end, once the body container exists; the first
        // call happens after that assignment, so no lambda runs it while it is still null.
        Action ridisegnacorpofnz = null;
        string ricerca = "";
        // Fetched once, and the account list is read once too, so accounts added by a restore
        // appear only because restore replaces this screen with a new instance.
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        List<Account> conti = archivio.Elencacontifnz();
        // Position in the scope chooser: 0 is Generale and n is conti[n - 1]; ambitoid is 0 for
        // the general scope and the chosen account's Id otherwise.
        int indiceambito = 0;
        long ambitoid = 0L;
        // These three maps hold the two-level parameters for the current scope, keyed by name.
        // They are filled here for scope 0, refilled in place whenever the scope changes, and read
        // by Salva in both scopes.
        Dictionary<string, int> valoriint = new Dictionary<string, int>();
        Dictionary<string, bool> valoribool = new Dictionary<string, bool>();
        Dictionary<string, bool> personalizza = new Dictionary<string, bool>();
        ImpostazioniDoppioLivello.Ricaricadoppiolivellofnz(ambitoid, valoriint, valoribool, personalizza);
        // Copies of the global values act as the working draft; editing a field changes only these
        // locals until Salva writes them.
        string url = Impostazioni.Glourlcrealink, firma = Impostazioni.Glofirmagenerale, suoneria = Impostazioni.Glosuoneriagenerale;
        string modalitapulsanti = Impostazioni.Glomodalitapulsanti;
        Dictionary<string, bool> direttilettura = new Dictionary<string, bool>(), direttilista = new Dictionary<string, bool>();
        // Action orders are parsed from the stored comma-separated text against the known action
        // keys; the direct-button flags are then set per key from their own stored lists.
        List<string> ordinelettura = Impostazioni.Analizzaordinefnz(Impostazioni.Glordineazionilettura, Impostazioni.Chiaviazioniletturafnz());
        List<string> ordinelista = Impostazioni.Analizzaordinefnz(Impostazioni.Glordineazionilista, Impostazioni.Chiaviazionilistafnz());
        ImpostazioniAzioni.Inizializzadirettifnz(Impostazioni.Glopulsantidirettilettura, direttilettura, Impostazioni.Chiaviazioniletturafnz());
        ImpostazioniAzioni.Inizializzadirettifnz(Impostazioni.Glopulsantidirettilista, direttilista, Impostazioni.Chiaviazionilistafnz());
        // Booleans and ints for deletion, suggestions, notifications and window closing are
        // drafted the same way and written only in the general scope.
        bool richiedeconfermaelimina = Impostazioni.Glorichiedeconfermaelimina;
        int durataavvisoannullaeliminazionesec = Impostazioni.Glodurataavvisoannullaeliminazionesec;
        int numerosuggerimentiindirizzi = Impostazioni.Glonumerosuggerimentiindirizzi;
        bool notifichepushattive = Impostazioni.Glonotifichepushattive;
        bool pulsantechiusuraminimizza = Impostazioni.Glopulsantechiusuraminimizza;
        bool temachiaro = Impostazioni.Glotemachiaro;
        // Numeric sync and delayed-send settings are drafted as text because they are edited in
        // free text fields; Salva parses them back.
        string intervallobattito = Impostazioni.Glointervallobattitominuti.ToString();
        string intervallosorveglianza = Impostazioni.Glointervallosorveglianzaminuti.ToString();
        string sogliabattitofermo = Impostazioni.Glosogliabattitofermominuti.ToString();
        string tentativiblocco = Sincronizzazione.Glotentativiblocco.ToString();
        string girisyncfallitimassimi = Sincronizzazione.Glogirisyncfallitimassimi.ToString();
        bool inviodifferitoattivo = Impostazioni.Gloinviodifferitoattivo;
        string inviodifferitosoglia = Impostazioni.Gloinviodifferitosogliaritardomin.ToString();
        string inviodifferitotentativi = Impostazioni.Gloinviodifferitotentativi.ToString();
        string inviodifferitointervallo = Impostazioni.Gloinviodifferitointervallotentativimin.ToString();
        bool analisilinkattiva = Impostazioni.Gloanalisilinkattiva, analisiallegatiattiva = Impostazioni.Gloanalisiallegatiattiva,
             regoleattive = Impostazioni.Gloregoleattive, archivioillimitatoattivo = Impostazioni.Gloarchivioillimitatoattivo;
        // Trash retention and the encryption settings are drafted as plain ints and bools and
        // edited by numeric selectors and checkboxes.
        int periodoconservazionecestitogiorni = Impostazioni.Gloperiodoconservazionecestitogiorni;
        bool cifraturaattiva = Impostazioni.Glocifraturaattiva;
        int cifraturapasswordmemoriasec = Impostazioni.Glocifraturapasswordmemoriasec,
            cifraturapreavvisoscadenzagiorni = Impostazioni.Glocifraturapreavvisoscadenzagiorni,
            cifraturafiduciapredefinita = Impostazioni.Glocifraturafiduciapredefinita;
        // Both are assigned during the layout below. salvafnz writes to avvisoetichetta, and the
        // Salva button is created after the label, so the label exists whenever Salva can run.
        Label avvisoetichetta = null;
        Panel corpocontenitore = null;

        // Every change in the search box stores the text and rebuilds the body, which filters the
        // groups again.
        Action<string> usaricerca = v => { ricerca = v; ridisegnacorpofnz(); };
        // Maps the chooser index to an id, reloads the three two-level maps for that id and
        // redraws. Example: with three accounts, index 2 gives conti[1].Id, while an index past
        // the end of the list falls back to 0, the general scope. Unsaved edits in the maps are
        // replaced by the reloaded values.
        Action<int> usaambito = v => { indiceambito = v; ambitoid = indiceambito == 0 || indiceambito - 1 >= conti.Count ? 0L : conti[indiceambito - 1].Id; ImpostazioniDoppioLivello.Ricaricadoppiolivellofnz(ambitoid, valoriint, valoribool, personalizza); ridisegnacorpofnz(); };
        Action<string> usaurl = v => url = v;
        Action<string> usamodalitapulsanti = v => modalitapulsanti = v;
        // Toggle actions only flip a captured boolean; they neither redraw nor store anything, so
        // the value reaches the settings only through Salva.
        Action abilitaconferma = () => richiedeconfermaelimina = !richiedeconfermaelimina;
        Action<int> usadurataavviso = v => durataavvisoannullaeliminazionesec = v;
        Action<int> usanumerosuggerimenti = v => numerosuggerimentiindirizzi = v;
        Action abilitapush = () => notifichepushattive = !notifichepushattive;
        Action abilitachiusura = () => pulsantechiusuraminimizza = !pulsantechiusuraminimizza;
        Action abilitatemachiaro = () => temachiaro = !temachiaro;
        Action<string> usabattito = v => intervallobattito = v;
        Action<string> usasorveglianza = v => intervallosorveglianza = v;
        Action<string> usabattitofermo = v => sogliabattitofermo = v;
        Action<string> usatentativiblocco = v => tentativiblocco = v;
        Action<string> usagirifalliti = v => girisyncfallitimassimi = v;
        Action abilitainvio = () => inviodifferitoattivo = !inviodifferitoattivo;
        Action<string> usainviosoglia = v => inviodifferitosoglia = v;
        Action<string> usainviotentativi = v => inviodifferitotentativi = v;
        Action<string> usainviointervallo = v => inviodifferitointervallo = v;
        Action<string> usafirma = v => firma = v;
        Action<string> usasuoneria = v => suoneria = v;
        Action abilitalink = () => analisilinkattiva = !analisilinkattiva;
        Action abilitaallegati = () => analisiallegatiattiva = !analisiallegatiattiva;
        Action abilitaregole = () => regoleattive = !regoleattive;
        Action abilitaillimitato = () => archivioillimitatoattivo = !archivioillimitatoattivo;
        Action<int> usaperiodocestino = v => periodoconservazionecestitogiorni = v;
        Action abilitacifratura = () => cifraturaattiva = !cifraturaattiva;
        Action<int> usamemoriapassword = v => cifraturapasswordmemoriasec = v;
        Action<int> usapreavvisoscadenza = v => cifraturapreavvisoscadenzagiorni = v;
        // The trust default is kept as an int: 0 becomes 1 and any other value becomes 0, while
        // the checkbox shows any non-zero value as checked.
        Action alternafiducia = () => cifraturafiduciapredefinita = cifraturafiduciapredefinita == 0 ? 1 : 0;
        // Pushes the key management screen onto navigation and asks the host to show whichever
        // screen is now current; drafts here are not written by this.
        Action apriChiavi = () => { Navigazione.Vaifnz(new Schermata.Chiavi()); host.Applicaschermatacorrentefnz(); };
        // Assigned further down; the export buttons built in the body call it only when clicked,
        // by which time it is set.
        Action<string> esportafnz = null;
        Action salvafnz = () =>
        {
            // The scope decides what is written. The general scope writes every global setting and
            // saves the settings store, while an account scope writes only its two-level
            // parameters.
            if (ambitoid == 0L)
            {
                // Generale: link, azioni, opzioni generali, suggerimenti, notifiche, tema: valgono per tutti.
                (string urlcorretto, bool modificato) = Impostazioni.Correggiurlfnz(url);
                // The URL is normalised first and the corrected form goes back into the draft, so
                // the field shows it after the redraw; modificato later picks which notice
                // appears.
                url = urlcorretto; Impostazioni.Glourlcrealink = urlcorretto;
                Impostazioni.Glofirmagenerale = firma; Impostazioni.Glosuoneriagenerale = suoneria;
                Impostazioni.Glomodalitapulsanti = modalitapulsanti;
                // Direct buttons are saved in the current action order, keeping only keys flagged
                // true. Example: order "a,b,c" with b and c flagged stores "b,c". A key missing
                // from the flag map counts as false.
                Impostazioni.Glopulsantidirettilettura = string.Join(",", ordinelettura.Where(a => direttilettura.GetValueOrDefault(a)));
                Impostazioni.Glopulsantidirettilista = string.Join(",", ordinelista.Where(a => direttilista.GetValueOrDefault(a)));
                // The full order is saved separately from the direct subset, so the position of
                // actions that are not direct is kept as well.
                Impostazioni.Glordineazionilettura = string.Join(",", ordinelettura);
                Impostazioni.Glordineazionilista = string.Join(",", ordinelista);
                Impostazioni.Glorichiedeconfermaelimina = richiedeconfermaelimina;
                Impostazioni.Glodurataavvisoannullaeliminazionesec = durataavvisoannullaeliminazionesec;
                Impostazioni.Glonumerosuggerimentiindirizzi = numerosuggerimentiindirizzi;
                Impostazioni.Glonotifichepushattive = notifichepushattive;
                // Text that does not parse leaves the stored value unchanged: "15" sets 15
                // minutes, while "" or "abc" keeps the previous interval. Every TryParse below
                // behaves the same way.
                if (long.TryParse(intervallobattito, out long battito)) Impostazioni.Glointervallobattitominuti = battito;
                if (long.TryParse(intervallosorveglianza, out long sorveglianza)) Impostazioni.Glointervallosorveglianzaminuti = sorveglianza;
                if (long.TryParse(sogliabattitofermo, out long soglia)) Impostazioni.Glosogliabattitofermominuti = soglia;
                if (int.TryParse(tentativiblocco, out int tentativi)) Sincronizzazione.Glotentativiblocco = tentativi;
                if (int.TryParse(girisyncfallitimassimi, out int giri)) Sincronizzazione.Glogirisyncfallitimassimi = giri;
                Impostazioni.Gloinviodifferitoattivo = inviodifferitoattivo;
                if (int.TryParse(inviodifferitosoglia, out int inviosoglia)) Impostazioni.Gloinviodifferitosogliaritardomin = inviosoglia;
                if (int.TryParse(inviodifferitotentativi, out int inviotent)) Impostazioni.Gloinviodifferitotentativi = inviotent;
                if (int.TryParse(inviodifferitointervallo, out int invioint)) Impostazioni.Gloinviodifferitointervallotentativimin = invioint;
                Impostazioni.Glopulsantechiusuraminimizza = pulsantechiusuraminimizza;
                Impostazioni.Gloanalisilinkattiva = analisilinkattiva; Impostazioni.Gloanalisiallegatiattiva = analisiallegatiattiva;
                Impostazioni.Gloregoleattive = regoleattive; Impostazioni.Gloarchivioillimitatoattivo = archivioillimitatoattivo;
                Impostazioni.Gloperiodoconservazionecestitogiorni = periodoconservazionecestitogiorni;
                Impostazioni.Glocifraturaattiva = cifraturaattiva; Impostazioni.Glocifraturapasswordmemoriasec = cifraturapasswordmemoriasec;
                Impostazioni.Glocifraturapreavvisoscadenzagiorni = cifraturapreavvisoscadenzagiorni; Impostazioni.Glocifraturafiduciapredefinita = cifraturafiduciapredefinita;
                // Soglie e limiti archivio (generali): si leggono dalla mappa dei valori.
                Impostazioni.Glosogliagmail = valoriint.GetValueOrDefault("sogliagmail", Impostazioni.Glosogliagmail);
                Impostazioni.Glosoglieoutlook = valoriint.GetValueOrDefault("sogliaoutlook", Impostazioni.Glosoglieoutlook);
                Impostazioni.Glosoglielibero = valoriint.GetValueOrDefault("sogliolibero", Impostazioni.Glosoglielibero);
                Impostazioni.Glosoglialtri = valoriint.GetValueOrDefault("sogliaaltri", Impostazioni.Glosoglialtri);
                // Each read falls back to the current global value, so a key absent from the map
                // leaves that setting as it was.
                Impostazioni.Glogiornicopialocale = valoriint.GetValueOrDefault("giornicopia", Impostazioni.Glogiornicopialocale);
                Impostazioni.Glombmassimilocali = valoriint.GetValueOrDefault("mbmassimi", Impostazioni.Glombmassimilocali);
                Impostazioni.Glomassimomessaggipercartella = valoriint.GetValueOrDefault("massimomessaggi", Impostazioni.Glomassimomessaggipercartella);
                Impostazioni.Glorigheanteprima = valoriint.GetValueOrDefault("righeanteprima", Impostazioni.Glorigheanteprima);
                Impostazioni.Glocorpoautomatico = valoribool.GetValueOrDefault("corpoauto", Impostazioni.Glocorpoautomatico);
                Impostazioni.Glomostraimmagini = valoribool.GetValueOrDefault("mostraimmagini", Impostazioni.Glomostraimmagini);
                Impostazioni.Gloverificamittenteattiva = valoribool.GetValueOrDefault("verificaattiva", Impostazioni.Gloverificamittenteattiva);
                Impostazioni.Gloverificamodobautomatica = valoribool.GetValueOrDefault("verificamodobauto", Impostazioni.Gloverificamodobautomatica);
                Impostazioni.Gloverificasogliamb = valoriint.GetValueOrDefault("verificasogliamb", Impostazioni.Gloverificasogliamb);
                // Il tema (chiaro/scuro) e' un solo interruttore per tutti gli account.
                bool temacambiato = temachiaro != Impostazioni.Glotemachiaro; Impostazioni.Glotemachiaro = temachiaro;
                // Persists all the globals assigned above in one call, so it has to follow every
                // assignment, including the theme flag.
                Impostazioni.Salvaimpostazionifnz();
                avvisoetichetta.Text = modificato ? "URL corretto automaticamente in: " + urlcorretto : "Impostazioni generali salvate.";
                avvisoetichetta.Visible = true;
                // On a theme change the palette is applied and the host refreshes its look. The
                // early return skips the body redraw at the end of salvafnz.
                if (temacambiato) { Tema.Applicapalettefnz(temachiaro); host.Aggiornaaspettofnz(); return; }
            }
            else
            {
                // Per account: solo i valori numerici e booleani dei parametri (impostazioni doppio livello) e le flag di personalizzazione.
                ImpostazioniDoppioLivello.Salvadoppiolivellofnz(ambitoid, valoriint, valoribool, personalizza);
                // Fields shown only in the general scope are not written here; their drafts simply
                // stay in the locals.
                avvisoetichetta.Text = "Impostazioni dell'account salvate.";
                avvisoetichetta.Visible = true;
            }

            // The redraw makes the body show the values just saved, such as a corrected URL.
            ridisegnacorpofnz();
        };

        Action<string> commutagruppo = chiave =>
        {
            // Clicking the open group closes it, and clicking another opens that one and closes
            // the previous, so at most one group is open while the search is empty.
            gruppoaperto = gruppoaperto == chiave ? null : chiave;
            ridisegnacorpofnz();
        };

        // This is an async lambda held in an Action, so an exception escaping the try would not
        // reach the caller; that is why the export work sits in a try/catch.
        esportafnz = async formato =>
        {
            // If no account has the current scope id, the export does nothing; the group that
            // offers it is added only when the scope is an account.
            Account contoselezionato = conti.FirstOrDefault(c => c.Id == ambitoid);
            if (contoselezionato == null) return;
            // Any format other than "csv" is exported as SQLite.
            string estensione = formato == "csv" ? ".csv" : ".sqlite";
            // Every character of the account name that is not a letter or digit becomes '_', and
            // the current date is added as yyyyMMdd. For example, an account named "Casa Mia"
            // gives mail_Casa_Mia_, then the date and the extension.
            string nomesuggerito = "mail_" + new string(contoselezionato.Nome.Select(car => char.IsLetterOrDigit(car) ? car : '_').ToArray()) + "_" + DateTime.Now.ToString("yyyyMMdd") + estensione;
            // A null result means the save dialog was dismissed, and nothing is exported.
            string destinazione = SelettoreFile.Salvaconnomefnz(host, nomesuggerito);
            if (destinazione == null) return;
            try
            {
                // Id delle mail locali dell'account, poi i messaggi completi.
                List<long> identificatori = archivio.Cercaidlocalefnz("", ambitoid, 0L, "", 0L, false, false, false, false, 0, 0, null, null, null);
                // Each id is loaded as a full message and ids that return null are dropped, so the
                // count in the final notice is the number of messages handed to the exporter.
                List<Messaggio> elenco = identificatori
                   .Select(id => archivio.Messaggioperidfnz(id))
                   .Where(m => m != null)
                   .ToList();
                // File.Create replaces any existing file at the chosen path; the stream is
                // disposed whether the export finishes or throws.
                using (FileStream uscita = File.Create(destinazione))
                {
                    if (formato == "csv") await BackupEsportazione.Esportacsvfnz(elenco, uscita);
                    else await BackupEsportazione.Esportasqlitefnz(elenco, uscita);
                    Componenti.Mostraavvisofnz(host, "Esporta mail dell'account", "Esportazione completata: " + elenco.Count + " messaggi in " + Path.GetFileName(destinazione) + ".");
                }
            }
            catch (Exception e)
            {
                // Only the exception's type name is logged, while the user sees the translated
                // error in the notice.
                Credenziali.Registralogfnz("SchermataImpostazioni", "esportamail", "errore", e.GetType().Name);
                Componenti.Mostraavvisofnz(host, "Esporta mail dell'account", "Esportazione non riuscita: " + Credenziali.Traducierrorefnz(e));
            }
        };

        Action aprisalvacopia = () =>
        {
            // The password lives in this local: the text field's callback updates it and the
            // Continua handler reads it when clicked, so the last text typed is used.
            string passwordcopia = "";
            Componenti.Mostrafinestraruolifnz(host, "Salva copia account", "Protegge il file con una password facoltativa. Lasciare vuoto per nessuna protezione.", new List<PulsanteDialogo>
            {
                new PulsanteDialogo("Continua", "conferma", async () =>
                {
                    // The destination is asked for only after the password dialog is confirmed;
                    // cancelling the file dialog ends without writing anything.
                    string destinazione = SelettoreFile.Salvaconnomefnz(host, BackupEsportazione.Nomefilecopiafnz());
                    if (destinazione == null) return;
                    // The outcome's message is shown in a notice once the copy routine completes.
                    EsitoCopia esito = await BackupEsportazione.Salvacopiafnz(destinazione, passwordcopia);
                    Componenti.Mostraavvisofnz(host, "Salva copia account", esito.Messaggio);
                }),
                new PulsanteDialogo("Annulla", "annulla", () => { })
            }, () => { }, true, () => Componenti.Creacampotestofnz("Password (facoltativa)", passwordcopia, v => passwordcopia = v, true, false, null));
        };

        Action apriripristina = () =>
        {
            using OpenFileDialog selezione = new OpenFileDialog();
            // Offers .json files first, with an all-files fallback; CheckFileExists makes the
            // dialog refuse names that do not exist.
            selezione.Filter = "Copia account DorlaFenMail (*.json)|*.json|Tutti i file (*.*)|*.*";
            selezione.CheckFileExists = true;
            // Any result other than OK ends the restore before the file is examined.
            if (selezione.ShowDialog(host) != DialogResult.OK) return;
            string origine = selezione.FileName;
            // Three-way check: null means the file is not a usable copy, true means a password is
            // needed, and false means it is restored directly after a confirmation.
            bool? protetta = BackupEsportazione.Copiaprotettafnz(origine);
            if (protetta == null) { Componenti.Mostraavvisofnz(host, "Ripristina account", "File non valido o danneggiato."); return; }
            if (protetta == true)
            {
                string passwordripristino = "";
                Componenti.Mostrafinestraruolifnz(host, "Ripristina account", "Il file e' protetto: inserisci la password.", new List<PulsanteDialogo>
                {
                    new PulsanteDialogo("Ripristina", "conferma", () =>
                    {
                        // Restores with the password typed in the dialog field and shows the
                        // outcome's message either way.
                        EsitoCopia esito = BackupEsportazione.Ripristinacopiafnz(origine, passwordripristino);
                        Componenti.Mostraavvisofnz(host, "Ripristina account", esito.Messaggio);
                        // On success the settings screen is replaced with a new instance, so
                        // accounts and settings are read again from the restored data instead of
                        // this instance's captured copies.
                        if (esito.Riuscito) { Navigazione.Sostituiscifnz(new Schermata.Impostazioni()); host.Applicaschermatacorrentefnz(); }
                    }),
                    new PulsanteDialogo("Annulla", "annulla", () => { })
                }, () => { }, true, () => Componenti.Creacampotestofnz("Password", passwordripristino, v => passwordripristino = v, true, false, null));
            }
            else
            {
                // An unprotected copy needs only a confirmation; the message states that matching
                // accounts are updated and the rest added.
                Componenti.Mostradialogoconfermafnz(host, "Ripristina account", "Ripristinare gli account e le impostazioni da questo file? Gli account con lo stesso indirizzo/utente/server vengono aggiornati, gli altri aggiunti.", "Ripristina", () =>
                {
                    // An unprotected copy is restored with an empty password.
                    EsitoCopia esito = BackupEsportazione.Ripristinacopiafnz(origine, "");
                    Componenti.Mostraavvisofnz(host, "Ripristina account", esito.Messaggio);
                    if (esito.Riuscito) { Navigazione.Sostituiscifnz(new Schermata.Impostazioni()); host.Applicaschermatacorrentefnz(); }
                });
            }
        };

        // Costruisce i gruppi col filtro ricerca applicato a titolo e parole chiave: il contatore conta i gruppi che corrispondono.
        Func<List<Control>> costruiscicorpofnz = () =>
        {
            // The body is rebuilt from scratch on each call: search field, scope chooser,
            // scope-specific groups, the two-level section and, when a search matches nothing, a
            // notice.
            List<Control> righe = new List<Control>();
            int trovati = 0;
            righe.Add(Componenti.Creacampocercafnz(ricerca, usaricerca));
            // Local helper that adds one collapsible group or skips it; the content is passed to
            // the group component as a builder, not as a built control.
            void gruppo(string titolo, string parolechiave, string chiave, int? contatore, Func<Control> costruiscicontenuto)
            {
                // Groups whose title plus keywords do not match the search are left out entirely.
                if (!Componenti.Corrispondericercafnz(ricerca, titolo + " " + parolechiave)) return;
                // Counted only while a search is active, so trovati stays 0 when the box is empty.
                if (!string.IsNullOrWhiteSpace(ricerca)) trovati++;
                // During a search every matching group is shown open; otherwise only the group
                // whose key equals gruppoaperto is open.
                bool aperto = string.IsNullOrWhiteSpace(ricerca) ? gruppoaperto == chiave : true;
                righe.Add(Componenti.Creagruppofisarmonicafnz(titolo, contatore, aperto, () => commutagruppo(chiave), costruiscicontenuto, null, null));
            }
            // Scope labels and colours line up index by index with conti, shifted by one because
            // Generale sits at position 0.
            List<string> ambiti = new List<string> { "Generale" };
            ambiti.AddRange(conti.Select(c => c.Nome));
            List<Color> coloriambiti = new List<Color> { Tema.Glocoloreaccento };
            // An account with colour 0 is shown in the normal text colour instead of an account
            // colour.
            coloriambiti.AddRange(conti.Select(c => c.Colore != 0 ? Tema.Coloreaccountfnz(c.Colore) : Tema.Glocoloretesto));
            // Selecting an entry calls usaambito with its index, which reloads the maps and
            // redraws this body.
            righe.Add(Componenti.Creasceltacoloratafnz("Ambito", ambiti, coloriambiti, indiceambito, usaambito));
            // The URL field and the application option groups appear only in the general scope.
            if (ambitoid == 0L)
            {
                // Ambito generale: link CreaLink e gruppi delle opzioni dell'applicazione.
                righe.Add(Componenti.Creacampotestofnz("Link CreaLink (URL)", url, usaurl, false, false, null));
                // The action sections get the shared flag maps and order lists that Salva reads,
                // along with ridisegnacorpofnz to rebuild the body.
                gruppo("Pulsanti azione mail", "azioni dirette e ordine lettura lista messaggi", "pulsantiazione", null, () => Componenti.Creacolonnafnz(new List<Control>
                {
                    ImpostazioniAzioni.Rigamodalitapulsantifnz(modalitapulsanti, usamodalitapulsanti),
                    ImpostazioniAzioni.Sezioneazionifnz("Azioni dirette e ordine - Lettura messaggio", false, direttilettura, ordinelettura, ridisegnacorpofnz),
                    ImpostazioniAzioni.Sezioneazionifnz("Azioni dirette e ordine - Lista messaggi", true, direttilista, ordinelista, ridisegnacorpofnz)
                }));
                gruppo("Eliminazione messaggi", "richiedi conferma, durata avviso annulla", "eliminazione", null, () => Componenti.Creacolonnafnz(new List<Control>
                {
                    Componenti.Creaopzioneaspuntafnz(richiedeconfermaelimina, "Richiedi conferma prima di eliminare", abilitaconferma),
                    Componenti.Creaselettorenumericofnz("Avviso \"Annulla\" dopo eliminazione (secondi)", durataavvisoannullaeliminazionesec, 1, 60, 1, "secondi", false, usadurataavviso)
                }));
                // The suggestion count is edited with 1 and 6 passed as the selector's limits.
                gruppo("Suggerimenti indirizzi", "indirizzi piu usati A Cc Ccn rubrica", "suggerimentiindirizzi", null, () => Componenti.Creaselettorenumericofnz("Quanti indirizzi suggerire", numerosuggerimentiindirizzi, 1, 6, 1, "", false, usanumerosuggerimenti));
                gruppo("Notifiche push", "notifiche push attive", "notifichepush", null, () => Componenti.Creaopzioneaspuntafnz(notifichepushattive, "Notifiche push attive", abilitapush));
                gruppo("Chiusura finestra", "il pulsante X riduce a icona nel tray invece di chiudere", "chiusurafinestra", null, () => Componenti.Creaopzioneaspuntafnz(pulsantechiusuraminimizza, "Il pulsante X riduce a icona nel tray invece di chiudere", abilitachiusura));
                gruppo("Aspetto", "tema chiaro scuro", "aspetto", null, () => Componenti.Creacolonnafnz(new List<Control>
                {
                    Componenti.Creaopzioneaspuntafnz(temachiaro, "Tema chiaro", abilitatemachiaro),
                    Componenti.Creaetichettafnz("Tema normale dell'app. Nella schermata di lettura di una mail si puo' comunque cambiarlo al volo solo per quella schermata, col pulsante sole/luna.", null, false, Tema.Glocoloretestoattenuato, DockStyle.Top, new Padding(0, 4, 0, 0), null, null, true)
                }));
                // Both buttons open dialogs of their own; nothing in this group is stored by
                // Salva.
                gruppo("Salva/ripristina account", "salva copia ripristina da copia", "backupaccount", null, () => Componenti.Creacoppiacampifnz(() => Componenti.Creapulsantepienofnz("Salva copia account...", Tema.Glocolorebottoneprimario, aprisalvacopia), () => Componenti.Creapulsantepienofnz("Ripristina da copia...", Tema.Glocolorebottoneprimario, apriripristina)));
                // These fields edit the string drafts parsed at save time, so a value here that is
                // not a whole number is ignored by Salva.
                gruppo("Sincronizzazione in background", "intervallo battito sorveglianza soglia blocco giri sync falliti", "sincronizzazione", null, () => Componenti.Creacolonnafnz(new List<Control>
                {
                    Componenti.Creacoppiacampifnz(() => Componenti.Creacampotestofnz("Intervallo battito (minuti)", intervallobattito, usabattito, false, true, null), () => Componenti.Creacampotestofnz("Intervallo sorveglianza (minuti)", intervallosorveglianza, usasorveglianza, false, true, null)),
                    Componenti.Creacoppiacampifnz(() => Componenti.Creacampotestofnz("Soglia battito fermo (minuti)", sogliabattitofermo, usabattitofermo, false, true, null), () => Componenti.Creacampotestofnz("Tentativi prima del blocco", tentativiblocco, usatentativiblocco, false, true, null)),
                    Componenti.Creacampotestofnz("Giri massimi sync falliti", girisyncfallitimassimi, usagirifalliti, false, true, null)
                }));
                // The enable checkbox and the three text drafts are written together only by a
                // general-scope save.
                gruppo("Invio programmato", "attiva invio programmato soglia ritardo recupero tentativi intervallo", "inviodifferito", null, () => Componenti.Creacolonnafnz(new List<Control>
                {
                    Componenti.Creaopzioneaspuntafnz(inviodifferitoattivo, "Attiva invio programmato", abilitainvio),
                    Componenti.Creacoppiacampifnz(() => Componenti.Creacampotestofnz("Soglia ritardo recupero (minuti)", inviodifferitosoglia, usainviosoglia, false, true, null), () => Componenti.Creacampotestofnz("Tentativi prima di fallire", inviodifferitotentativi, usainviotentativi, false, true, null)),
                    Componenti.Creacampotestofnz("Intervallo tra tentativi (minuti)", inviodifferitointervallo, usainviointervallo, false, true, null)
                }));
                // Signature and ringtone edit the firma and suoneria drafts, which Salva writes
                // only in the general scope.
                gruppo("Firma e suoneria generale", "firma generale suoneria audio", "firmasuoneria", null, () =>
                {
                    List<Control> ctrl = new List<Control>();
                    ctrl.Add(Componenti.Creacampofirmahtmlfnz("Firma generale", firma, usafirma));
                    ctrl.Add(Componenti.Creacampoaudiofnz("Suoneria generale (file audio)", suoneria, usasuoneria));
                    return Componenti.Creacolonnafnz(ctrl);
                });
                // Two toggles with explanatory labels; only the booleans are stored.
                gruppo("Link e allegati sospetti", "analisi link allegati sospetti ip porte typosquatting estensioni eseguibili", "linkeallegati", null, () => Componenti.Creacolonnafnz(new List<Control>
                {
                    Componenti.Creaopzioneaspuntafnz(analisilinkattiva, "Analisi link sospetti nelle mail ricevute", abilitalink),
                    Componenti.Creaetichettafnz("Controlla IP diretti, porte insolite, nomi simili a siti noti (typosquatting). Solo analisi locale.", null, false, Tema.Glocoloretestoattenuato, DockStyle.Top, new Padding(0, 0, 0, 6), null, null, true),
                    Componenti.Creaopzioneaspuntafnz(analisiallegatiattiva, "Analisi allegati sospetti nelle mail ricevute", abilitaallegati),
                    Componenti.Creaetichettafnz("Segnala estensioni eseguibili (.exe, .bat, .ps1...) e doppie estensioni ingannevoli.", null, false, Tema.Glocoloretestoattenuato, DockStyle.Top, null, null, null, true)
                }));
                // GruppoRegoleArchivio gets the host and the redraw action, while the checkboxes
                // and the day selector here only change drafts until Salva.
                gruppo("Regole automatiche e archivio", "applica regole mail arrivo archivio illimitato conserva cestino giorni gestisci regole", "regolearchivio", null, () => Componenti.Creacolonnafnz(new List<Control>
                {
                    Componenti.Creaopzioneaspuntafnz(regoleattive, "Applica le regole alle mail in arrivo", abilitaregole),
                    Componenti.Creaopzioneaspuntafnz(archivioillimitatoattivo, "Archivio illimitato attivo (ignora il massimo messaggi per cartella)", abilitaillimitato),
                    Componenti.Creaselettorenumericofnz("Conserva cestino per (giorni)", periodoconservazionecestitogiorni, 1, 365, 1, "giorni", false, usaperiodocestino),
                    GruppoRegoleArchivio.Costruiscibottonifnz(host, ridisegnacorpofnz)
                }));
                // The key management button navigates away at once, and that navigation does not
                // write the drafts on this screen.
                gruppo("Cifratura e firma (PGP)", "cifratura firma pgp password chiave scadenza fiducia gestisci chiavi", "cifratura", null, () => Componenti.Creacolonnafnz(new List<Control>
                {
                    Componenti.Creaopzioneaspuntafnz(cifraturaattiva, "Cifratura/firma PGP attiva", abilitacifratura),
                    Componenti.Creaselettorenumericofnz("Tempo memorizzazione password chiave (secondi)", cifraturapasswordmemoriasec, 0, 3600, 60, "secondi", false, usamemoriapassword),
                    Componenti.Creaselettorenumericofnz("Preavviso scadenza chiave (giorni)", cifraturapreavvisoscadenzagiorni, 1, 365, 1, "giorni", false, usapreavvisoscadenza),
                    Componenti.Creaopzioneaspuntafnz(cifraturafiduciapredefinita != 0, "Fidati automaticamente delle chiavi pubbliche importate", alternafiducia),
                    Componenti.Creapulsantepienofnz("Gestisci chiavi...", Tema.Glocolorebottoneprimario, apriChiavi)
                }));
                // The content of this group comes wholly from GruppoSpazioManutenzione, built with
                // only the host.
                gruppo("Spazio e manutenzione", "spazio occupato disco pulizia allegati orfani vacuum", "spaziomanutenzione", null, () => GruppoSpazioManutenzione.Costruiscifnz(host));
            }
            // Export is offered only in an account scope, since it works on the selected account's
            // local mail.
            if (ambitoid != 0L) gruppo("Esporta mail dell'account", "esporta csv sqlite intestazioni testo mail locali", "esportamail", null, () => Componenti.Creacolonnafnz(new List<Control>
            {
                Componenti.Creacoppiacampifnz(() => Componenti.Creapulsantepienofnz("Esporta CSV...", Tema.Glocolorebottoneprimario, () => esportafnz("csv")), () => Componenti.Creapulsantepienofnz("Esporta SQLite...", Tema.Glocolorebottoneprimario, () => esportafnz("sqlite"))),
                Componenti.Creaetichettafnz("Esporta le intestazioni e il testo di tutte le mail locali di questo account (cestino escluso). Gli allegati non sono inclusi.", null, false, Tema.Glocoloretestoattenuato, DockStyle.Top, new Padding(0, 6, 0, 0), null, null, true)
            }));
            // Gruppi a doppio livello (generale / per account), con i loro risultati di ricerca.
            (Control doppio, int trovatidoppio) = ImpostazioniDoppioLivello.Costruiscisezionefnz(host, ambitoid, gruppoaperto, commutagruppo, valoriint, valoribool, personalizza, ridisegnacorpofnz, ricerca);
            // The two-level section is added in both scopes, after the groups above; its own
            // matches are added to trovati.
            righe.Add(doppio);
            trovati += trovatidoppio;
            // The no-results notice appears only when a search is active and neither these groups
            // nor the two-level section matched.
            if (!string.IsNullOrWhiteSpace(ricerca) && trovati == 0) righe.Add(Componenti.Creaetichettafnz("Nessun risultato per \"" + ricerca + "\".", null, false, Tema.Glocoloretestoattenuato, DockStyle.Top, new Padding(0, 10, 0, 0), null, null, true));
            return righe;
        };

        // Three rows: a fixed 68-pixel header, a body that fills the remaining height and a fixed
        // 92-pixel footer.
        TableLayoutPanel radice = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Tema.Glocoloresfondo };
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));
        radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 92f));

        // Back pops navigation and shows the current screen; the header also holds a shortcut to
        // the guided setup screen. Neither path saves the drafts.
        Panel intestazione = Componenti.Creaintestazioneschermofnz("Impostazioni", () => { Navigazione.Indietrofnz(); host.Applicaschermatacorrentefnz(); }, null, null, new List<Control> { Componenti.Creapulsantetestofnz("Configurazione guidata", Tema.Glocoloreaccento, () => { Navigazione.Vaifnz(new Schermata.ConfigurazioneGuidata()); host.Applicaschermatacorrentefnz(); }) });

        // This container is kept and refilled on each redraw instead of being replaced, so its
        // place in the layout does not change.
        corpocontenitore = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };

        // Footer rows: the notice label sizes to its text and the Salva button fills the rest.
        TableLayoutPanel piedistallo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Tema.Glocolorepannello, Padding = new Padding(16, 8, 16, 8) };
        piedistallo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        piedistallo.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // Hidden until a save writes its text; redraws do not touch it because it sits outside the
        // body container.
        avvisoetichetta = Componenti.Creaetichettafnz("", null, false, Tema.Glocoloreaccento, DockStyle.Fill, new Padding(0, 0, 0, 6), null, null, false);
        avvisoetichetta.Visible = false;

        // Runs salvafnz, which writes either the general settings or the account's two-level
        // settings, depending on the scope selected at that moment.
        PulsanteArrotondato pulsantesalva = Componenti.Creapulsantepienofnz("Salva", Tema.Glocolorebottoneprimario, salvafnz);
        pulsantesalva.Dock = DockStyle.Fill;
        piedistallo.Controls.Add(avvisoetichetta, 0, 0);
        piedistallo.Controls.Add(pulsantesalva, 0, 1);

        ridisegnacorpofnz = () =>
        {
            // Old controls are cleared before the new column is added, so the container holds one
            // scrolling column at a time.
            Componenti.Svuotafnz(corpocontenitore);
            corpocontenitore.Controls.Add(Componenti.Creacolonnascorrevolefnz(costruiscicorpofnz()));
        };
        // First fill of the body; it has to come after ridisegnacorpofnz is assigned and after
        // corpocontenitore exists.
        ridisegnacorpofnz();
        radice.Controls.Add(intestazione, 0, 0);
        radice.Controls.Add(corpocontenitore, 0, 1);
        // Il piedistallo col Salva sta fuori dal contenitore scorrevole, cosi' resta sempre visibile anche quando l'elenco delle impostazioni supera l'altezza della finestra.
        radice.Controls.Add(piedistallo, 0, 2);
        // The caller receives only the root panel, and all state stays in the closures of this
        // call, so each call builds an independent screen.
        return radice;
    }
}
