/*
 * Builds the screen for adding or editing a mail account as one control whose state lives in local
 * variables captured by nested functions. The stored account, or a blank one, is copied into those
 * locals, and each field editor writes its value back into them. Any change to the step, the
 * warning or the busy flag is followed by ridisegnacorpofnz, which rebuilds the body and the
 * action bar from the current locals. Saving checks the fields, tests the connection with a
 * temporary Account, and only after a successful test copies the locals into the account, stores
 * it, starts a sync and navigates back.
 */
namespace PrileRix;



/*

 * Schermata "Nuovo account" / "Modifica account". Nel nuovo account,

 * due passi: 1) nome, indirizzo, avanti; 2) password, server IMAP/SMTP precompilati

 * se si riconosce il provider, prova di connessione, salva solo se la prova

 * riesce. La password passa dal hook di cifratura.

 */



// Schermata di aggiunta o modifica di un account di posta.

internal static class ModificaAccount

{

	// Domini per cui si propone l'accesso Microsoft (OAuth2) al posto della password.

	internal static readonly string[] Glodominimicrosoft = ["hotmail.com", "hotmail.it", "outlook.com", "outlook.it", "live.com", "live.it", "msn.com"];



	// Crea la schermata: nuovo account = passo 1 (nome, indirizzo, avanti),

	// modifica = direttamente il passo 2.

	internal static Control Costruiscifnz(FormPrincipale host, long? contoid)

	{

		// True while OAuth2 sign-in or test-and-save is running. The redraw reads it to disable
		// buttons and to relabel the save button.
		var inlavoro = false;

		// Message shown under the fields. Null hides it. It is set by validation, by OAuth2 and by
		// connection-test errors, and cleared when a new attempt starts.
		string? avviso = null;

		// Declared before the nested functions that call it and assigned after them, so every call
		// uses the null-forgiving operator.
		Action? ridisegnacorpofnz = null;

		// The three token locals hold encrypted tokens, first from the stored account and then
		// from a completed OAuth2 sign-in. They reach the account only on a successful save.
		string? tokenaccessotemp = null;

		string? tokenrefreshtemp = null;

		long tokenscadenzatemp = 0;

		string? tipoaccesso = null;



		var archivio = ArchivioAccesso.Archiviofnz();

		// When the id is not found, a blank Account is edited, but passo still starts at 2 because
		// it depends only on contoid.
		var conto = contoid != null

			? archivio.Contoperidfnz(contoid.Value) ?? new Account()

			: new Account();

		var passo = contoid != null ? 2 : 1;



		var nome = conto.Nome;

		var indirizzo = conto.Indirizzo;

		// An empty stored username falls back to the address.
		var utente = conto.Utente.Length > 0 ? conto.Utente : conto.Indirizzo;

		ParametriProvider? provider = null;

		// The stored password is never loaded into the field. An empty field at save time keeps
		// the encrypted password already on the account.
		var password = "";

		var imaphost = conto.Imaphost;

		// Ports stay as text while they are edited. They are parsed only at save time, with 993
		// and 465 as fallbacks.
		var imapporta = conto.Imapporta.ToString();

		var imapsicurezza = conto.Imapsicurezza;

		var smtphost = conto.Smtphost;

		var smtpporta = conto.Smtpporta.ToString();

		var smtpsicurezza = conto.Smtpsicurezza;

		var salvainviata = conto.Salvainviata;

		var firma = conto.Firma;

		// Notifications count as on for any nonzero value, while the two encryption flags below
		// count as on only when equal to 1.
		var notifiche = conto.Notifiche != 0;

		var sincronizzatuttecartelle = conto.Sincronizzatuttecartelle;

		var colore = conto.Colore;

		tipoaccesso = conto.Tipoaccesso;

		tokenaccessotemp = conto.Tokenaccessocifrato;

		tokenrefreshtemp = conto.Tokenrefreshcifrato;

		tokenscadenzatemp = conto.Tokenscadenza;

		var cifraturastandard = conto.Cifraturastandard;

		var cifraturafirmaauto = conto.Cifraturafirmaauto == 1;

		var cifraturacifraauto = conto.Cifraturacifraauto == 1;

		var cifraturachiaveid = conto.Cifraturachiaveid;



		// Three rows: a 68 px header, a body that takes the remaining height, and a 72 px action
		// bar.
		var radice = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Tema.Glocoloresfondo };

		radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));

		radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

		radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 72f));



		var corpocontenitore = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };

		var pannelloazione = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocolorepannello, Padding = new Padding(16, 8, 16, 8) };



		ridisegnacorpofnz = () =>

		{

			// Both panels are emptied and rebuilt on every redraw, so controls never outlive the
			// state they were built from.
			Componenti.Svuotafnz(corpocontenitore);

			corpocontenitore.Controls.Add(Componenti.Creacolonnascorrevolefnz(Costruiscicontenutifnz()));



			Componenti.Svuotafnz(pannelloazione);

			var azione = Costruisciazionefnz();

			azione.Dock = DockStyle.Fill;

			pannelloazione.Controls.Add(azione);

		};



		// Contenuto del passo corrente: completo in modifica, ridotto (una

		// richiesta per volta) nel nuovo account.

		List<Control> Costruiscicontenutifnz()

		{

			var controlli = new List<Control>();

			// Step 1 asks only for name and address, plus any warning from Validaavantifnz.
			if (passo == 1)

			{

				controlli.Add(Componenti.Creacampotestofnz("Il tuo nome", nome, v => nome = v));

				controlli.Add(Componenti.Creacampotestofnz("Indirizzo email", indirizzo, v => indirizzo = v, autocompletamento: "username"));

				if (avviso != null)

				{

					controlli.Add(Componenti.Creaetichettafnz(avviso, null, false, Tema.Glocoloreaccento, DockStyle.Top, new Padding(0, 8, 0, 0), null, null, true));

				}

				return controlli;

			}



			controlli.Add(Componenti.Creacampotestofnz("Il tuo nome", nome, v => nome = v));

			controlli.Add(Componenti.Creacampotestofnz("Indirizzo email", indirizzo, v => indirizzo = v));

			controlli.Add(Componenti.Creacampotestofnz("Nome utente", utente, v => utente = v, autocompletamento: "username"));

			// provider is set only by Validaavantifnz, so in edit mode, which starts at step 2,
			// the generic app-password text is shown.
			var istruzioni = provider != null ? provider.Istruzioni : RiconoscimentoProvider.Gloistruzionipasswordappgenerica;

			if (istruzioni.Length > 0)

			{

				controlli.Add(Componenti.Creaetichettafnz(istruzioni, null, false, Tema.Glocoloretestoattenuato, DockStyle.Top, new Padding(0, 8, 0, 0), null, null, true));

			}

			// With Microsoft sign-in the password field is replaced by a status row and a
			// reconnect button.
			if (tipoaccesso == "oauth2microsoft")

			{

				var riga = new Panel { Dock = DockStyle.Top, Height = 32, Margin = new Padding(0, 8, 0, 0), BackColor = Color.Transparent };

				var stato = Componenti.Creaetichettafnz(

					tokenaccessotemp!.Length > 0 ? "Account Microsoft collegato." : "Accesso Microsoft gia' configurato in precedenza.",

					null, false, null, DockStyle.Fill, null, null, ContentAlignment.MiddleLeft, false);

				var ricollega = Componenti.Creapulsantetestofnz("Ricollega", Tema.Glocoloreaccento, Avviaoauth2fnz);

				ricollega.Dock = DockStyle.Right;

				ricollega.Enabled = !inlavoro;

				riga.Controls.Add(ricollega);

				riga.Controls.Add(stato);

				controlli.Add(riga);

			}

			else

			{

				// The domain is lowercased before the lookup, so an address ending in
				// "@Outlook.IT" becomes "outlook.it" and the Microsoft sign-in button is offered.
				var sep = indirizzo.IndexOf('@');

				var dominio = sep >= 0 ? indirizzo[(sep + 1)..].ToLowerInvariant() : "";

				if (Glodominimicrosoft.Contains(dominio))

				{

					var pulsantems = Componenti.Creapulsantetestofnz("Usa accesso Microsoft (OAuth2) invece della password", Tema.Glocoloreaccento, Avviaoauth2fnz);

					pulsantems.Enabled = !inlavoro;

					controlli.Add(pulsantems);

				}

				controlli.Add(Componenti.Creacampotestofnz("Password", password, v => password = v, mascherato: true, autocompletamento: "password"));

			}

			controlli.Add(Componenti.Creacampotestofnz("Server IMAP", imaphost, v => imaphost = v));

			controlli.Add(Componenti.Creacampotestofnz("Porta IMAP", imapporta, v => imapporta = v, numerico: true));

			// IndexOf returns -1 for a value outside the list. Math.Max turns that into 0, so SSL
			// is shown selected, but imapsicurezza keeps its old value until the user picks one.
			controlli.Add(Componenti.Creasceltacoloratafnz(

				"Sicurezza IMAP",

				["SSL", "STARTTLS"],

				[Tema.Glocoloreaccento, Tema.Glocoloreaccento],

				Math.Max(0, new List<string> { "SSL", "STARTTLS" }.IndexOf(imapsicurezza)),

				i =>

				{

					// The chosen index maps back to the text stored on the account. The redraw
					// then shows the new selection.
					imapsicurezza = new[] { "SSL", "STARTTLS" }[i];

					ridisegnacorpofnz!();

				}

			));

			controlli.Add(Componenti.Creacampotestofnz("Server SMTP", smtphost, v => smtphost = v));

			controlli.Add(Componenti.Creacampotestofnz("Porta SMTP", smtpporta, v => smtpporta = v, numerico: true));

			controlli.Add(Componenti.Creasceltacoloratafnz(

				"Sicurezza SMTP",

				["SSL", "STARTTLS"],

				[Tema.Glocoloreaccento, Tema.Glocoloreaccento],

				Math.Max(0, new List<string> { "SSL", "STARTTLS" }.IndexOf(smtpsicurezza)),

				i =>

				{

					smtpsicurezza = new[] { "SSL", "STARTTLS" }[i];

					ridisegnacorpofnz!();

				}

			));

			controlli.Add(Componenti.Creaopzioneaspuntafnz(salvainviata, "Salva copia inviati sul server", () => salvainviata = !salvainviata));

			controlli.Add(Componenti.Creacampofirmahtmlfnz("Firma", firma, v => firma = v));

			controlli.Add(Componenti.Creaopzioneaspuntafnz(notifiche, "Notifiche nuovi messaggi", () => notifiche = !notifiche));

			// Toggling this option redraws the screen so that the folder-choice button below
			// appears or disappears.
			controlli.Add(Componenti.Creaopzioneaspuntafnz(sincronizzatuttecartelle, "Sincronizza tutte le cartelle", () =>

			{

				sincronizzatuttecartelle = !sincronizzatuttecartelle;

				ridisegnacorpofnz!();

			}));

			// Folders can be chosen only for an account that already has an id, and only when not
			// every folder is synced.
			if (!sincronizzatuttecartelle && contoid is { } idvecchio)

			{

				controlli.Add(Componenti.Creapulsantetestofnz("Scegli cartelle da sincronizzare", Tema.Glocoloreaccento, () => Sceglicartellefnz(idvecchio)));

			}

			// Changing the encryption standard redraws the screen. The other encryption options
			// update their locals without a redraw.
			controlli.AddRange(ModificaAccountSezioni.Costruiscisezionecifraturafnz(

				host,

				archivio,

				cifraturastandard,

				v =>

				{

					cifraturastandard = v;

					ridisegnacorpofnz!();

				},

				cifraturafirmaauto,

				() => cifraturafirmaauto = !cifraturafirmaauto,

				cifraturacifraauto,

				() => cifraturacifraauto = !cifraturacifraauto,

				cifraturachiaveid,

				v => cifraturachiaveid = v

			));

			controlli.Add(Componenti.Creaetichettafnz("Colore account", null, false, null, DockStyle.Top, new Padding(0, 12, 0, 0), null, null, false));

			// The colour row is rebuilt after a pick so that it shows the new selection.
			controlli.Add(ModificaAccountSezioni.Costruiscirigacolorefnz(colore, v => { colore = v; ridisegnacorpofnz!(); }));

			if (avviso != null)

			{

				controlli.Add(Componenti.Creaetichettafnz(avviso, null, false, Tema.Glocoloreaccento, DockStyle.Top, new Padding(0, 12, 0, 0), null, null, true));

			}

			return controlli;

		}



		Control Costruisciazionefnz()

		{

			// Step 1 offers only "Avanti". Step 2 offers test-and-save, which is disabled while an
			// operation is running.
			if (passo == 1)

			{

				return Componenti.Creapulsantepienofnz("Avanti", Tema.Glocolorebottoneprimario, Validaavantifnz);

			}

			Control pulsante = Componenti.Creapulsantepienofnz(inlavoro ? "Verifica in corso..." : "Testa e salva", Tema.Glocolorebottoneprimario, async () => await Verificatestasalvafnz());

			pulsante.Enabled = !inlavoro;

			return pulsante;

		}



		// Accesso Microsoft (OAuth2): i token ottenuti restano in memoria fino al salvataggio.

		async void Avviaoauth2fnz()

		{

			// The busy flag is set and the screen redrawn before the await, so the sign-in buttons
			// are disabled during the browser flow.
			inlavoro = true;

			avviso = null;

			ridisegnacorpofnz!();

			try

			{

				var esito = await AutenticazioneMicrosoft.Autenticamicrosoftfnz(null);

				tokenaccessotemp = esito.Tokenaccessocifrato;

				tokenrefreshtemp = esito.Tokenrefreshcifrato;

				tokenscadenzatemp = esito.Tokenscadenza;

				// Switching the access type makes the next redraw show the connected status
				// instead of the password field.
				tipoaccesso = "oauth2microsoft";

				avviso = "Accesso Microsoft completato.";

			}

			catch (Exception ecc)

			{

				// Only the exception type name is logged, and the user sees the exception message
				// or a default text.
				Credenziali.Registralogfnz("autenticaclickfnz", "oauth2", "errore", ecc.GetType().Name);

				avviso = ecc.Message.Length > 0 ? ecc.Message : "Accesso Microsoft non riuscito.";

			}

			inlavoro = false;

			ridisegnacorpofnz!();

		}



		void Validaavantifnz()

		{

			// The address must pass validation before anything else is derived from it.
			if (!Rubrica.Indirizzovalidofnz(indirizzo))

			{

				avviso = "Indirizzo non valido: scrivi un indirizzo come nome@dominio.it";

				ridisegnacorpofnz!();

				return;

			}

			avviso = null;

			// A blank name defaults to the address.
			if (nome.Trim().Length == 0)

			{

				nome = indirizzo;

			}

			provider = RiconoscimentoProvider.Riconosciproviderfnz(indirizzo);



			var at = indirizzo.IndexOf('@');

			var dominio = at >= 0 ? indirizzo[(at + 1)..] : "";

			// A recognised provider fills hosts, ports, security and the sent-copy option.
			// Otherwise only the two hosts are guessed and the ports keep the account's values.
			if (provider != null)

			{

				imaphost = provider.Imaphost;

				imapporta = provider.Imapporta.ToString();

				imapsicurezza = provider.Imapsicurezza;

				smtphost = provider.Smtphost;

				smtpporta = provider.Smtpporta.ToString();

				smtpsicurezza = provider.Smtpsicurezza;

				salvainviata = provider.Salvainviata;

			}

			else if (dominio.Length > 0)

			{

				imaphost = "imap." + dominio;

				smtphost = "smtp." + dominio;

			}

			if (utente.Trim().Length == 0)

			{

				utente = indirizzo;

			}

			// Zero means no colour has been chosen yet, so one is picked automatically from the
			// existing accounts.
			if (colore == 0)

			{

				colore = Tema.Coloreautomaticocontofnz(archivio.Elencacontifnz());

			}

			passo = 2;

			ridisegnacorpofnz!();

		}



		async Task Verificatestasalvafnz()

		{

			// Name, address and both hosts are required. Ports are not checked because unparsable
			// text falls back to defaults.
			if (nome.Trim().Length == 0 || indirizzo.Trim().Length == 0

				|| imaphost.Trim().Length == 0 || smtphost.Trim().Length == 0)

			{

				avviso = "Compila tutti i campi obbligatori.";

				ridisegnacorpofnz!();

				return;

			}

			// A password is demanded only for the "password" access type, and only when the field
			// is empty and no encrypted password is already stored.
			if (tipoaccesso == "password" && password.Trim().Length == 0 && conto.Passwordcifrata.Length == 0)

			{

				avviso = "Inserisci la password.";

				ridisegnacorpofnz!();

				return;

			}

			// The account's own id is passed so that, when editing, its current colour is not
			// matched against itself.
			var simile = Tema.Contosimilecolorefnz(colore, archivio.Elencacontifnz(), conto.Id);

			if (simile != null)

			{

				avviso = $"Colore troppo simile all'account \"{simile.Nome}\": scegline un altro.";

				ridisegnacorpofnz!();

				return;

			}



			// From here to the end of the try, every exit clears inlavoro and either redraws or
			// leaves the screen.
			inlavoro = true;

			avviso = null;

			ridisegnacorpofnz!();

			try

			{

				// The test uses a separate Account so that the stored account stays unchanged if
				// the test fails.
				var contotest = new Account

				{

					Imaphost = imaphost,

					Imapporta = int.TryParse(imapporta, out var pi) ? pi : 993,

					Imapsicurezza = imapsicurezza,

					Smtphost = smtphost,

					Smtpporta = int.TryParse(smtpporta, out var ps) ? ps : 465,

					Smtpsicurezza = smtpsicurezza,

					Utente = utente,

					Tipoaccesso = tipoaccesso!,

					Tokenaccessocifrato = tokenaccessotemp!,

					Tokenrefreshcifrato = tokenrefreshtemp!,

					Tokenscadenza = tokenscadenzatemp,

				};

				// Per OAuth2 si usa un token di accesso valido invece della password.

				var credenziale = tipoaccesso == "oauth2microsoft"

					? await Credenziali.Tokenaccessovalidofnz(contotest)

					: (password.Length > 0 ? password : await Credenziali.Passwordcontofnz(conto));

				// The test returns an error text, or null on success, together with the attachment
				// limit that is saved below.
				var (errore, limite) = await Connessioni.Testaconnessionefnz(contotest, credenziale);

				if (errore != null)

				{

					avviso = errore;

					inlavoro = false;

					ridisegnacorpofnz!();

					return;

				}



				// The locals are copied into the account only after a successful test. Ports are
				// parsed again with the same fallbacks the test used.
				conto.Nome = nome;

				conto.Indirizzo = indirizzo;

				conto.Utente = utente;

				conto.Imaphost = imaphost;

				conto.Imapporta = int.TryParse(imapporta, out var ip) ? ip : 993;

				conto.Imapsicurezza = imapsicurezza;

				conto.Smtphost = smtphost;

				conto.Smtpporta = int.TryParse(smtpporta, out var sp) ? sp : 465;

				conto.Smtpsicurezza = smtpsicurezza;

				conto.Salvainviata = salvainviata;

				conto.Firma = firma;

				conto.Notifiche = notifiche ? 1 : 0;

				conto.Sincronizzatuttecartelle = sincronizzatuttecartelle;

				conto.Colore = colore;

				conto.Cifraturastandard = cifraturastandard;

				conto.Cifraturafirmaauto = cifraturafirmaauto ? 1 : 0;

				conto.Cifraturacifraauto = cifraturacifraauto ? 1 : 0;

				conto.Cifraturachiaveid = cifraturachiaveid;

				conto.Limiteallegati = limite;

				conto.Tipoaccesso = tipoaccesso!;

				if (tipoaccesso == "oauth2microsoft")

				{

					// The tested tokens, renewed by the test if they had expired.
					conto.Tokenaccessocifrato = contotest.Tokenaccessocifrato;

					conto.Tokenrefreshcifrato = contotest.Tokenrefreshcifrato;

					conto.Tokenscadenza = contotest.Tokenscadenza;

				}

				else if (password.Length > 0)

				{

					// The password is stored only in the form returned by the encryption hook.
					conto.Passwordcifrata = CifraturaAggancio.Glocifrafnz(password);

				}

				// Password vuota: resta l'eventuale password cifrata già presente nel conto.

				var idsalvato = archivio.Salvacontofnz(conto);

				// The sync-all setting is applied through the id returned by the save, which is
				// the only id available for a new account.
				archivio.Impostasincronizzatuttecartellefnz(idsalvato, sincronizzatuttecartelle);

				Credenziali.Registralogfnz("ModificaAccount", "salvataggio", "ok", indirizzo);

				inlavoro = false;

				// The sync is started without being awaited, so the screen closes at once.
				AzioniMessaggio.Lanciasicurofnz("ModificaAccountSincronizzafnz", async () => await Sincronizzazione.Sincronizzaaccountfnz(idsalvato));

				Navigazione.Indietrofnz();

				host.Applicaschermatacorrentefnz();

			}

			catch (Exception ecc)

			{

				// Only the exception type is logged. The message shown to the user comes from
				// Credenziali.Traducierrorefnz.
				Credenziali.Registralogfnz("ModificaAccount", "salvataggio", "errore", ecc.GetType().Name);

				avviso = Credenziali.Traducierrorefnz(ecc);

				inlavoro = false;

				ridisegnacorpofnz!();

			}

		}

		// Scelta delle cartelle da sincronizzare per l'account già salvato.

		void Sceglicartellefnz(long idvecchio) =>

			ModificaAccountSezioni.Mostrasceltacartellefnz(host, archivio, idvecchio);



		// Reached only through the confirmation dialog. It removes the account from the local
		// store and returns to the previous screen.
		void Eliminacontofnz()

		{

			archivio.Eliminacontofnz(conto.Id);

			Credenziali.Registralogfnz("ModificaAccount", "eliminazione", "ok", conto.Indirizzo);

			Navigazione.Indietrofnz();

			host.Applicaschermatacorrentefnz();

		}



		void Confermaeliminazionefnz() =>

			Componenti.Mostradialogoconfermafnz(

				host,

				"Elimina account",

				"Eliminare " + conto.Indirizzo + " e la sua copia locale? Le mail sul server non vengono toccate.",

				"Elimina",

				Eliminacontofnz

			);



		// The delete button appears only in edit mode.
		Control[] extra = contoid != null

			? [Componenti.Creapulsantetestofnz("Elimina", Tema.Glocoloreerrore, Confermaeliminazionefnz)]

			: [];

		// The header's back action leaves the screen without saving.
		var intestazione = Componenti.Creaintestazioneschermofnz(

			contoid == null ? "Nuovo account" : "Modifica account",

			() =>

			{

				Navigazione.Indietrofnz();

				host.Applicaschermatacorrentefnz();

			},

			null,

			null,

			extra

		);

		// The first draw fills both panels before they are placed in the layout.
		ridisegnacorpofnz!();

		radice.Controls.Add(intestazione, 0, 0);

		radice.Controls.Add(corpocontenitore, 0, 1);

		radice.Controls.Add(pannelloazione, 0, 2);

		return radice;

	}

}
