/*
 * Builds a step-by-step setup screen for a first mail account. It runs through these steps:
 * address, password or Microsoft OAuth2, connection test, optional sound, optional signature,
 * folder sync, then done. All state lives in local variables captured by the nested functions: the
 * step number, the typed values, the temporary tokens, the busy flag and the id of the saved
 * account. Every handler changes that state and then calls ridisegna, which rebuilds both the body
 * and the action bar from scratch. The account is stored only after the connection test succeeds.
 * The later steps write global settings or the saved account's folder-sync flag.
 */
namespace PrileRix;

/// <summary>Configurazione guidata del primo account: indirizzo, provider, password,
/// verifica, suono e firma. Il risultato finale resta la configurazione attuale dell'account,
/// modificabile poi nel suo dialogo.</summary>
internal static class ConfigurazioneGuidata
{
    /// <summary>
    /// Each call creates a fresh set of captured locals, so every returned control is an
    /// independent run of the setup that starts at step 1.
    /// </summary>
    internal static Control Costruiscifnz(FormPrincipale host)
    {
        // A single archive instance is shared by the password step, the folder chooser and the
        // sync-flag write at step 8.
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        // Takes values 1 to 9. Both elementicorpofnz and Costruisciazionefnz switch on it, and
        // step 3 exists only while the connection test is running.
        int passo = 1;
        string indirizzo = "";
        string password = "";
        // Set to true only by a successful AvviaOAuthMicrosoftfnz; it then hides the password
        // field and skips the empty-password check.
        bool usaoauthms = false;
        // These hold the tokens from the Microsoft login until the test account is built; they
        // stay empty on the password path.
        string tokenaccessotemp = "";
        string tokenrefreshtemp = "";
        long tokenscadenzatemp = 0;
        ParametriProvider? provider = null;
        string? avviso = null;
        // While true, the Avanti and OAuth buttons are disabled and step 3 shows "Attendere...",
        // so a second test or login cannot start.
        bool inlavoro = false;
        // Stays null until the account is saved. Steps 4 and later are reached only after the save
        // that sets it.
        long? contoidcreato = null;
        // Preloaded from the global settings so the audio and signature fields show the current
        // values. They are written back only by Avanti on steps 5 and 7.
        string suonoscelta = Impostazioni.Glosuoneriagenerale;
        string firmascelta = Impostazioni.Glofirmagenerale;
        // Starts true, matching the Sincronizzatuttecartelle value the new account is saved with,
        // so step 8 changes the stored flag only when unchecked.
        bool sincronizzatutte = true;

        TableLayoutPanel radice = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Tema.Glocoloresfondo
        };
        // The header row is fixed at 68 px and the action bar at 72 px; the body takes all
        // remaining height.
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));

        // Rebuilt on every redraw from the current state. The field callbacks store typed text in
        // the captured locals without redrawing, and each rebuild passes those values back in so
        // the input survives.
        List<Control> elementicorpofnz()
        {
            List<Control> elementi = new List<Control>();
            switch (passo)
            {
                case 1:
                    elementi.Add(Titolopassofnz("Benvenuto: qual e' il tuo indirizzo email?"));
                    elementi.Add(Componenti.Creacampotestofnz("Indirizzo email", indirizzo,
                        v => { indirizzo = v; }, false, false, "username"));
                    break;
                case 2:
                    elementi.Add(Titolopassofnz("Inserisci la password"));
                    // An unrecognised provider leaves provider null, so the generic app-password
                    // instructions are used; empty instructions add no label.
                    string istruzioni = provider != null ? provider.Istruzioni : RiconoscimentoProvider.Gloistruzionipasswordappgenerica;
                    if (istruzioni.Length > 0)
                    {
                        elementi.Add(Componenti.Creaetichettafnz(istruzioni, null, false,
                            Tema.Glocoloretestoattenuato, DockStyle.Top, new Padding(0, 0, 0, 8)));
                    }

                    if (usaoauthms)
                    {
                        elementi.Add(Componenti.Creaetichettafnz("Account Microsoft collegato.", null, false, Tema.Glocoloreok,
                            DockStyle.Top, null, null, null, false));
                    }
                    else
                    {
                        // Per gli account Microsoft si puo collegare OAuth2 al posto della password.
                        int chsep = indirizzo.IndexOf('@');
                        string dominio = chsep >= 0 ? indirizzo.Substring(chsep + 1).ToLowerInvariant() : "";
                        if (ModificaAccount.Glodominimicrosoft.Contains(dominio))
                        {
                            Button pulsanteoauth = Componenti.Creapulsantetestofnz(
                                "Usa accesso Microsoft (OAuth2) invece della password", Tema.Glocoloreaccento, AvviaOAuthMicrosoftfnz);
                            // Disabled while a login or test is running so a second OAuth flow
                            // cannot be started on top of the first.
                            pulsanteoauth.Enabled = !inlavoro;
                            elementi.Add(pulsanteoauth);
                        }

                        elementi.Add(Componenti.Creacampotestofnz("Password", password,
                            v => { password = v; }, true, false, "password"));
                    }
                    break;
                case 3:
                    elementi.Add(Titolopassofnz("Verifica della connessione in corso..."));
                    break;
                case 4:
                    elementi.Add(Titolopassofnz("Vuoi attivare un suono quando arriva una nuova mail?"));
                    break;
                case 5:
                    elementi.Add(Titolopassofnz("Scegli il file audio da usare come suono"));
                    elementi.Add(Componenti.Creacampoaudiofnz("Suono", suonoscelta,
                        v => { suonoscelta = v; }));
                    break;
                case 6:
                    elementi.Add(Titolopassofnz("Vuoi impostare una firma da aggiungere a tutti i messaggi che scrivi?"));
                    break;
                case 7:
                    elementi.Add(Titolopassofnz("Scrivi la tua firma"));
                    elementi.Add(Componenti.Creacampofirmahtmlfnz("Firma", firmascelta,
                        v => { firmascelta = v; }));
                    break;
                case 8:
                    elementi.Add(Titolopassofnz("Vuoi sincronizzare tutte le cartelle della casella?"));
                    elementi.Add(Componenti.Creaopzioneaspuntafnz(sincronizzatutte, "Sincronizza tutte le cartelle",
                        () => { sincronizzatutte = !sincronizzatutte; ridisegna(); }, true));
                    // The chooser needs the saved account id because it edits that account's
                    // folders in the archive.
                    if (!sincronizzatutte && contoidcreato.HasValue)
                    {
                        elementi.Add(Componenti.Creapulsantetestofnz("Scegli cartelle da sincronizzare",
                            Tema.Glocoloreaccento,
                            () => ModificaAccountSezioni.Mostrasceltacartellefnz(host, archivio, contoidcreato.Value)));
                    }
                    break;
                case 9:
                    elementi.Add(Titolopassofnz("Configurazione completata: l'account e' pronto all'uso."));
                    break;
            }

            // The single message slot serves validation errors, server errors and success notes,
            // and it appears under whatever the current step shows.
            if (avviso != null)
            {
                elementi.Add(Componenti.Creaetichettafnz(avviso, null, false, Tema.Glocoloreaccento,
                    DockStyle.Top, new Padding(0, 8, 0, 0)));
            }

            return elementi;
        }

        Panel corpocontenitore = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };
        Panel pannelloazione = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocolorepannello, Padding = new Padding(16, 8, 16, 8) };

        Panel Costruisciazionefnz()
        {
            Panel fila = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            // Skipping leaves the screen without undoing anything; an account saved at step 3
            // stays saved.
            if (passo != 9)
            {
                Button salta = Componenti.Creapulsantetestofnz("Salta tutto", Componenti.Coloretestosusfondofnz(Tema.Glocolorebottoneneutro), () => Esci());
                salta.Dock = DockStyle.Left;
                fila.Controls.Add(salta);
            }

            Control pulsanteprincipale;
            // Step 3 has no button, only a status label, so the user cannot trigger anything while
            // the test awaits.
            if (passo == 3)
            {
                pulsanteprincipale = Componenti.Creaetichettafnz(inlavoro ? "Attendere..." : "", null, false,
                    Tema.Glocoloretestoattenuato, DockStyle.Fill, null, null, ContentAlignment.MiddleRight, false);
            }
            else if (passo == 4 || passo == 6)
            {
                // RightToLeft makes the first-added "Si" sit at the right edge, with "No" to its
                // left.
                FlowLayoutPanel scelto = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
                PulsanteArrotondato si = Componenti.Creapulsantepienofnz("Si", Tema.Glocolorebottoneprimario, () =>
                {
                    // Yes leads to the input step (4 to 5, 6 to 7). No jumps past it (4 to 6, 6 to
                    // 8), leaving the global sound or signature unchanged.
                    passo = passo == 4 ? 5 : 7;
                    ridisegna();
                });
                Button no = Componenti.Creapulsantetestofnz("No", Componenti.Coloretestosusfondofnz(Tema.Glocolorebottoneneutro), () =>
                {
                    passo = passo == 4 ? 6 : 8;
                    ridisegna();
                });
                scelto.Controls.Add(si);
                scelto.Controls.Add(no);
                pulsanteprincipale = scelto;
            }
            else if (passo == 9)
            {
                pulsanteprincipale = Componenti.Creapulsantepienofnz("Entra", Tema.Glocolorebottoneprimario, () => Esci());
            }
            else
            {
                // Steps 5 and 7 save the chosen value to the global settings and persist them
                // before moving on. Step 8 writes the sync flag to the saved account and goes to
                // 9. Step 2 hands over the values current at click time.
                Action azione = passo switch
                {
                    1 => AvantiIndirizzofnz,
                    2 => () => { AvantiPasswordfnz(archivio, indirizzo, password); },
                    5 => () => { Impostazioni.Glosuoneriagenerale = suonoscelta; Impostazioni.Salvaimpostazionifnz(); passo = 6; ridisegna(); },
                    7 => () => { Impostazioni.Glofirmagenerale = firmascelta; Impostazioni.Salvaimpostazionifnz(); passo = 8; ridisegna(); },
                    8 => () => { if (contoidcreato != null) { archivio.Impostasincronizzatuttecartellefnz(contoidcreato.Value, sincronizzatutte); } passo = 9; ridisegna(); },
                    _ => () => { }
                };
                Control pulsante = Componenti.Creapulsantepienofnz("Avanti",
                    Tema.Glocolorebottoneprimario, azione);
                // Greys out Avanti while work is in progress; the body is still redrawn normally.
                pulsante.Enabled = !inlavoro;
                pulsanteprincipale = pulsante;
            }

            pulsanteprincipale.Dock = DockStyle.Fill;
            fila.Controls.Add(pulsanteprincipale);
            return fila;
        }

        // Empties and refills both panels. Any state change must be followed by this call, or the
        // screen keeps showing the old step.
        void ridisegna()
        {
            Componenti.Svuotafnz(corpocontenitore);
            corpocontenitore.Controls.Add(Componenti.Creacolonnascorrevolefnz(elementicorpofnz()));
            Componenti.Svuotafnz(pannelloazione);
            pannelloazione.Controls.Add(Costruisciazionefnz());
        }

        // Pops the navigation stack and has the host show whatever screen is now current; the
        // header's back action does the same.
        void Esci()
        {
            Navigazione.Indietrofnz();
            host.Applicaschermatacorrentefnz();
        }

        void AvantiIndirizzofnz()
        {
            // An invalid address keeps step 1 and shows an example format; provider detection
            // happens only once the address passes.
            if (!Rubrica.Indirizzovalidofnz(indirizzo))
            {
                avviso = "Indirizzo non valido: scrivi un indirizzo come nome@dominio.it";
                ridisegna();
                return;
            }

            avviso = null;
            provider = RiconoscimentoProvider.Riconosciproviderfnz(indirizzo);
            passo = 2;
            ridisegna();
        }

        // Because this is async void, its exceptions are handled inside the try below. Its
        // parameters shadow the captured locals with the values they had at click time.
        async void AvantiPasswordfnz(ArchivioDb archivio, string indirizzo, string password)
        {
            // A password that is blank after trimming is rejected, but only on the password path;
            // the OAuth path relies on the stored tokens.
            if (!usaoauthms && password.Trim().Length == 0)
            {
                avviso = "Inserisci la password.";
                ridisegna();
                return;
            }

            avviso = null;
            // Switching to step 3 and setting the busy flag, with a redraw, happens before the
            // first await so the waiting screen is visible during the test.
            passo = 3;
            inlavoro = true;
            ridisegna();

            string imaphost;
            string smtphost;
            string imapsicurezza;
            string smtpsicurezza;
            int imapporta;
            int smtpporta;
            bool salvainviata;
            if (provider != null)
            {
                imaphost = provider.Imaphost;
                imapporta = provider.Imapporta;
                imapsicurezza = provider.Imapsicurezza;
                smtphost = provider.Smtphost;
                smtpporta = provider.Smtpporta;
                smtpsicurezza = provider.Smtpsicurezza;
                salvainviata = provider.Salvainviata;
            }
            else
            {
                int chsep = indirizzo.IndexOf('@');
                string dominio = chsep >= 0 ? indirizzo.Substring(chsep + 1) : "";
                imaphost = "imap." + dominio;
                imapporta = 993;
                imapsicurezza = "SSL";
                smtphost = "smtp." + dominio;
                smtpporta = 465;
                smtpsicurezza = "SSL";
                salvainviata = true;
            }

            // A throwaway account used only for the test and never stored. It carries the
            // temporary tokens so the OAuth credential can be obtained from them.
            Account contotest = new Account
            {
                Imaphost = imaphost,
                Imapporta = imapporta,
                Imapsicurezza = imapsicurezza,
                Smtphost = smtphost,
                Smtpporta = smtpporta,
                Smtpsicurezza = smtpsicurezza,
                Utente = indirizzo,
                Tipoaccesso = usaoauthms ? "oauth2microsoft" : "password",
                Tokenaccessocifrato = tokenaccessotemp,
                Tokenrefreshcifrato = tokenrefreshtemp,
                Tokenscadenza = tokenscadenzatemp
            };

            try
            {
                // The test gets a single credential: the current access token for OAuth, or the
                // typed password otherwise.
                string credenzialeunica = usaoauthms ? await Credenziali.Tokenaccessovalidofnz(contotest) : password;
                (string? errore, long limite) esito = await Connessioni.Testaconnessionefnz(contotest, credenzialeunica, null);
                // On a reported failure the user goes back to step 2 with the server's message,
                // and the typed password and tokens are kept for another attempt.
                if (esito.errore != null)
                {
                    avviso = esito.errore;
                    passo = 2;
                    inlavoro = false;
                    ridisegna();
                    return;
                }

                // Del provider stanno solo le impostazioni di server: il resto resta generico.
                Account conto = new Account
                {
                    Nome = indirizzo,
                    Indirizzo = indirizzo,
                    Utente = indirizzo,
                    Imaphost = imaphost,
                    Imapporta = imapporta,
                    Imapsicurezza = imapsicurezza,
                    Smtphost = smtphost,
                    Smtpporta = smtpporta,
                    Smtpsicurezza = smtpsicurezza,
                    Salvainviata = salvainviata,
                    Notifiche = 1,
                    Sincronizzatuttecartelle = true,
                    Colore = Tema.Coloreautomaticocontofnz(archivio.Elencacontifnz()),
                    Tipoaccesso = usaoauthms ? "oauth2microsoft" : "password",
                    Limiteallegati = esito.limite
                };
                if (usaoauthms)
                {
                    // The tested tokens, renewed by the test if they had expired.
                    conto.Tokenaccessocifrato = contotest.Tokenaccessocifrato;
                    conto.Tokenrefreshcifrato = contotest.Tokenrefreshcifrato;
                    conto.Tokenscadenza = contotest.Tokenscadenza;
                }
                else
                {
                    // On the password path only the encrypted password is stored on the account;
                    // the plain text stays in the local variable.
                    conto.Passwordcifrata = CifraturaAggancio.Glocifrafnz(password);
                }

                // The returned id is kept so step 8 can apply the folder choices to this account.
                long idsalvato = archivio.Salvacontofnz(conto);
                contoidcreato = idsalvato;
                Credenziali.Registralogfnz("ConfigurazioneGuidata", "salvataggio", "ok", indirizzo);

                // Aggiorna la posta senza aspettare questa pagina: la guidata prosegue
                // intanto sui suoni e sulle firme.
                AzioniMessaggio.Lanciasicurofnz("ConfigurazioneGuidataSincronizzafnz", () => Sincronizzazione.Sincronizzaaccountfnz(idsalvato));

                avviso = null;
                // The move to step 4 becomes visible only after the shared redraw below, which
                // also clears the busy flag.
                passo = 4;
            }
            catch (Exception confallimento)
            {
                // Any exception during the credential, test or save goes back to step 2, showing
                // the translated error text.
                Credenziali.Registralogfnz("ConfigurazioneGuidata", "salvataggio", "errore", confallimento.GetType().Name);
                avviso = Credenziali.Traducierrorefnz(confallimento);
                passo = 2;
            }

            // Runs on both the success and failure paths, so the buttons are always re-enabled and
            // the screen redrawn.
            inlavoro = false;
            ridisegna();
        }

        // Avvia il login OAuth2 Microsoft e conserva i token come credenziale temporanea della guidata.
        async void AvviaOAuthMicrosoftfnz()
        {
            // Clears any earlier message and redraws before the login is awaited, so the OAuth
            // button is disabled during the flow.
            inlavoro = true;
            avviso = null;
            ridisegna();
            try
            {
                EsitoAutenticazioneMs esito = await AutenticazioneMicrosoft.Autenticamicrosoftfnz(null);
                tokenaccessotemp = esito.Tokenaccessocifrato;
                tokenrefreshtemp = esito.Tokenrefreshcifrato;
                tokenscadenzatemp = esito.Tokenscadenza;
                // The switch to OAuth is made only after the tokens arrive; a failed login leaves
                // the password field and any earlier tokens as they were.
                usaoauthms = true;
                avviso = "Accesso Microsoft completato.";
            }
            catch (Exception exautenticazione)
            {
                Credenziali.Registralogfnz("ConfigurazioneGuidata", "oauth2", "errore", exautenticazione.GetType().Name);
                // An exception with an empty message falls back to a generic failure text so the
                // warning slot is never blank.
                avviso = exautenticazione.Message.Length > 0 ? exautenticazione.Message : "Accesso Microsoft non riuscito.";
            }

            inlavoro = false;
            ridisegna();
        }

        Panel intestazione = Componenti.Creaintestazioneschermofnz("Configurazione guidata", () =>
        {
            Navigazione.Indietrofnz();
            host.Applicaschermatacorrentefnz();
        }, null, null, null);

        // The first draw fills both panels with step 1 before they are placed into the root
        // layout.
        ridisegna();

        radice.Controls.Add(intestazione, 0, 0);
        radice.Controls.Add(corpocontenitore, 0, 1);
        radice.Controls.Add(pannelloazione, 0, 2);
        return radice;
    }

    /// <summary>
    /// Creates the title label for each step: theme text colour on a transparent background, the
    /// theme section size, and a 12 px bottom margin before the step's content.
    /// </summary>
    internal static Label Titolopassofnz(string testo)
    {
        return new Label { Text = testo, Dock = DockStyle.Top, AutoSize = true, ForeColor = Tema.Glocoloretesto, BackColor = Color.Transparent, Font = new Font("Segoe UI", Tema.Glotagliafontsezione), Margin = new Padding(0, 0, 0, 12) };
    }
}
