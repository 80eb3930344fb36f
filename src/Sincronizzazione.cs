using MailKit;
using MailKit.Net.Imap;
using MimeKit;

namespace PrileRix;

internal static class Sincronizzazione
{
	// Lucchetto di sincronizzazione: tiene separati un ciclo di fondo e una
	// sincronizzazione richiesta a mano.
	internal static readonly SemaphoreSlim Glolucchettosync =
		new SemaphoreSlim(1, 1);

	// Tentativi di connessione IMAP prima di rinunciare al giro.
	internal static int Glotentativiconnessione = 3;

	// Le testate dei messaggi si scaricano a blocchi, indietro a partire dal
	// piu' recente non ancora in archivio.
	internal static int Glodimensioneblocco = 50;

	// Quanti blocchi scaricare per ciclo di fondo.
	internal static int Globlocchiperciclo = 4;

	// Tentativi per un blocco di testate prima di lasciar cadere il giro.
	internal static int Glotentativiblocco = 3;

	// Tentativi per cartella in una sincronizzazione di account.
	internal static int Glogirisyncfallitimassimi = 6;

	// Avanzamento dello scaricamento della cartella aperta, letto dalla
	// pagina per la barra di progresso.
	internal static AvanzamentoScarico Gloavanzamentoscarico =
		new AvanzamentoScarico();

	// Punto della scansione cartelle e il numero totale delle cartelle, per
	// lo stato visibile sulla pagina.
	internal static int Glocartellaposizione = 0;
	internal static int Glocartellatotale = 0;

	// Progressivi di revisione per i segnali che il timer della pagina
	// controlla: nuova mail e aggiornamento delle cartelle gia' mostrate.
	internal static int Glosegnalenuovamail = 0;
	internal static int Gloaggiornamento = 0;

	// Vero mentre un account e' sotto sincronizzazione, cosi' la pagina
	// lo segnala nella barra di stato.
	internal static bool Glosincronizzazioneattiva = false;

	// Nessun tetto ai messaggi riconciliati per cartella; il controllo si
	// limita alle cartelle abilitate (`Cartella.Attivasync`).
	internal static int Glomassimoriconciliazionecartella = int.MaxValue;

	/// <summary>
	/// Null or empty lists give an empty string, so the text fields are never null.
	/// </summary>
	internal static string Indirizzitestofnz(InternetAddressList lista)
	{
		if (lista == null || lista.Count == 0)
		{
			return "";
		}

		return lista.ToString(false);
	}

	// Tipo canonico di una cartella dai suoi special-use. Base della
	// classificazione, poi raffinato con i nomi.
	internal static string Tipocartellaattributofnz(IMailFolder f)
	{
		FolderAttributes attributi = f.Attributes;
		if (attributi.HasFlag(FolderAttributes.Sent))
		{
			return "SENT";
		}

		if (attributi.HasFlag(FolderAttributes.Drafts))
		{
			return "BOZZE";
		}

		if (attributi.HasFlag(FolderAttributes.Trash))
		{
			return "CESTINO";
		}

		if (attributi.HasFlag(FolderAttributes.Junk))
		{
			return "SPAM";
		}

		return "";
	}

	internal static string Tipocartellafnz(IMailFolder f)
	{
		// INBOX is matched case-insensitively, ahead of any attribute.
		if (string.Equals(f.FullName, "INBOX", StringComparison.OrdinalIgnoreCase))
		{
			return "INBOX";
		}

		FolderAttributes attributi = f.Attributes;
		if (attributi.HasFlag(FolderAttributes.Sent))
		{
			return "SENT";
		}

		if (attributi.HasFlag(FolderAttributes.Drafts))
		{
			return "BOZZE";
		}

		if (attributi.HasFlag(FolderAttributes.Trash))
		{
			return "CESTINO";
		}

		if (attributi.HasFlag(FolderAttributes.Junk))
		{
			return "SPAM";
		}

		// Virtual views are grouped as "TUTTI", which the sync loops exclude so that messages are
		// not stored twice.
		if (attributi.HasFlag(FolderAttributes.All) ||
			attributi.HasFlag(FolderAttributes.Flagged) ||
			attributi.HasFlag(FolderAttributes.Important))
		{
			// "Tutte", Contrassegnati e Importanti: viste virtuali sopra le
			// altre cartelle.
			return "TUTTI";
		}

		// Senza attributi la categoria si ricava dal nome, nella forma
		// generica e quella italiana tipica dei provider.
		string n = f.Name.ToLowerInvariant();
		if (n.Contains("sent") || n.Contains("inviat"))
		{
			return "SENT";
		}

		if (n.Contains("draft") || n.Contains("bozz"))
		{
			return "BOZZE";
		}

		if (n.Contains("trash") || n.Contains("cestin") ||
			n.Contains("deleted") || n.Contains("eliminat"))
		{
			return "CESTINO";
		}

		if (n.Contains("spam") || n.Contains("junk") || n.Contains("indesider"))
		{
			return "SPAM";
		}

		return "ALTRO";
	}

	internal static string Nomevisibilecartellafnz(string tipo, string nome)
	{
		switch (tipo)
		{
			case "INBOX":
				return "Posta in arrivo";
			case "SENT":
				return "Inviata";
			case "BOZZE":
				return "Bozze";
			case "CESTINO":
				return "Cestino";
			case "SPAM":
				return "Spam";
			default:
				return nome;
		}
	}

	// Allinea l'archivio locale all'elenco cartelle del server: salva quelle
	// presenti ed elimina quelle sparite. Gli attributi special-use sono
	// prevalenti sul nome; quando piu' cartelle si dichiarano speciali per la
	// stessa funzione vince la prima, le altre restano visibili come "Altro".
	internal static async Task Aggiornacartellefnz(Account a, ImapClient imap)
	{
		var db = ArchivioAccesso.Archiviofnz();

		IList<IMailFolder> cartelle = await imap.GetFoldersAsync(
			imap.PersonalNamespaces[0]);
		HashSet<string> tipiSpeciali = new HashSet<string>
		{
			"SENT", "BOZZE", "CESTINO", "SPAM"
		};
		HashSet<string> tipiAssegnati = new HashSet<string>();
		HashSet<string> tipiConAttributo = new HashSet<string>();
		foreach (IMailFolder f in cartelle)
		{
			// NoSelect folders are only containers and cannot be opened, so they are neither
			// classified nor stored.
			if (f.Attributes.HasFlag(FolderAttributes.NoSelect))
			{
				continue;
			}

			string tipoAttributo = Tipocartellaattributofnz(f);
			if (tipiSpeciali.Contains(tipoAttributo))
			{
				tipiConAttributo.Add(tipoAttributo);
			}
		}
		var visti = new HashSet<string>();
		foreach (IMailFolder f in cartelle)
		{
			if (f.Attributes.HasFlag(FolderAttributes.NoSelect))
			{
				continue;
			}

			visti.Add(f.FullName);
			string tipo = Tipocartellafnz(f);
			if (tipiSpeciali.Contains(tipo))
			{
				// A folder classed only by its name gives way to any folder that declares the same
				// function with a special-use attribute. For example, "Sent Items" without \Sent
				// becomes "Altro" if another folder has \Sent.
				if (Tipocartellaattributofnz(f) != tipo &&
					tipiConAttributo.Contains(tipo))
				{
					tipo = "ALTRO";
				}
				else if (!tipiAssegnati.Add(tipo))
				{
					tipo = "ALTRO";
				}
			}

			db.Salvacartellafnz(new Cartella
			{
				Contoid = a.Id,
				Nome = f.FullName,
				Nomevisibile = Nomevisibilecartellafnz(tipo, f.Name),
				Tipo = tipo
			});
		}

		// Folders stored for the account but missing from this listing are deleted. This relies on
		// the listing being complete.
		foreach (Cartella c in db.Elencacartellefnz(a.Id))
		{
			if (!visti.Contains(c.Nome))
			{
				db.Eliminacartellafnz(c.Id);
			}
		}
	}

	// Costruisce la riga del messaggio dal riassunto IMAP.
	internal static Messaggio Costruiscimessaggiofnz(
		long contoid, long cartellaid, IMessageSummary riassunto)
	{
		return new Messaggio
		{
			Contoid = contoid,
			Cartellaid = cartellaid,
			Uid = riassunto.UniqueId.Id,
			Messageid = riassunto.Envelope?.MessageId ?? "",
			Mittente = Indirizzitestofnz(riassunto.Envelope?.From),
			Destinatari = Indirizzitestofnz(riassunto.Envelope?.To),
			Cc = Indirizzitestofnz(riassunto.Envelope?.Cc),
			Oggetto = riassunto.Envelope?.Subject ?? "",
			Dataora = (riassunto.InternalDate
				?? riassunto.Envelope?.Date
				?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds(),
			Letto = riassunto.Flags.HasValue &&
				riassunto.Flags.Value.HasFlag(MessageFlags.Seen),
			Contrassegnato = riassunto.Flags.HasValue &&
				riassunto.Flags.Value.HasFlag(MessageFlags.Flagged),
			// Un corpo multipart/mixed segnala un messaggio con allegati.
			Conallegati = riassunto.Body is BodyPartMultipart mp &&
				string.Equals(mp.ContentType.MediaSubtype, "mixed",
					StringComparison.OrdinalIgnoreCase),
			Dimensione = riassunto.Size ?? 0
		};
	}

	// Dati da chiedere per ogni messaggio: busta, flag, data interna,
	// struttura, dimensione e UID.
	internal static MessageSummaryItems Profilointestazionifnz()
	{
		return MessageSummaryItems.Envelope |
			MessageSummaryItems.Flags |
			MessageSummaryItems.InternalDate |
			MessageSummaryItems.BodyStructure |
			MessageSummaryItems.Size |
			MessageSummaryItems.UniqueId;
	}

	// Scarica i messaggi con UID piu' recente di quello gia' in archivio e li
	// inserisce in tabella. Ritorna le righe inserite.
	internal static async Task<List<Messaggio>> Scaricanuoviarrivifnz(
		Account a, Cartella k, IMailFolder cartella)
	{
		var archivio = ArchivioAccesso.Archiviofnz();
		var inserite = new List<Messaggio>();
		// Open range from the first UID above the stored top. With Ultimouid 120 the request is
		// 121:*, so only UIDs from 121 up are asked for.
		var range = new UniqueIdRange(new UniqueId((uint)(k.Ultimouid + 1)), UniqueId.MaxValue);
		IList<IMessageSummary> riassunti = await cartella.FetchAsync(range,
			Profilointestazionifnz());
		if (riassunti.Count == 0)
		{
			return inserite;
		}

		long massimo = k.Ultimouid;
		// A message the archive did not take keeps the top below its UID, so the next sync fetches
		// it again; the ones after it come back too and are rejected as already present.
		long tetto = long.MaxValue;
		foreach (IMessageSummary r in riassunti)
		{
			Messaggio? m = null;
			try
			{
				m = Costruiscimessaggiofnz(a.Id, k.Id, r);
				// An open-ended UID range can hand back the highest message even when its UID is
				// below the start, so anything at or under the stored top is skipped.
				if (m.Uid <= k.Ultimouid)
				{
					// La FETCH su range aperto puo' restituire anche il
					// messaggio gia' in archivio: si salta.
					continue;
				}

				if (m.Uid > massimo)
				{
					massimo = m.Uid;
				}

				if (archivio.Inseriscimessaggiofnz(m) > 0)
				{
					inserite.Add(m);
				}
			}
			catch (Exception eMessaggio)
			{
				if (m != null)
				{
					tetto = Math.Min(tetto, m.Uid - 1);
				}
				Credenziali.Registralogfnz(
					nameof(Scaricanuoviarrivifnz), "messaggio", "errore",
					eMessaggio.GetType().Name);
			}
		}

		// This changes only the in-memory value. It is written to the archive by the caller's
		// finally block in Sincronizzacartellaapertafnz.
		k.Ultimouid = Math.Min(massimo, tetto);
		return inserite;
	}

	// Scarica a ritroso, a blocchi per indice, i messaggi anteriori al piu'
	// vecchio gia' in archivio, fino alla soglia dell'account.
	// massimoblocchi limita quanti blocchi fare in un giro.
	internal static async Task<List<Messaggio>> Scaricaarretratocartellafnz(
		Account a, Cartella k, IMailFolder cartella, int massimoblocchi,
		bool scaricatutto = false)
	{
		var archivio = ArchivioAccesso.Archiviofnz();
		var inserite = new List<Messaggio>();
		if (massimoblocchi <= 0)
		{
			return inserite;
		}

		int totalecartella = cartella.Count;
		if (totalecartella <= 0)
		{
			return inserite;
		}

		// Soglia per account; 0 o meno significa nessun limite. La modalita'
		// "scarica tutto" ignora la soglia.
		long soglia = Impostazioni.Leggiintdoppiofnz(
			"massimomessaggi",
			Impostazioni.Glomassimomessaggipercartella, a.Id);
		// Target count for the folder. With a threshold of 500 and 1200 messages on the server the
		// target is 500. A threshold of 0 or less, or "download all", makes it 1200.
		int obiettivo = scaricatutto || soglia <= 0
			? totalecartella
			: (int)Math.Min(soglia, totalecartella);
		int contolocale = archivio.Contamessaggicartellafnz(k.Id);
		// The archive already holds the target, so no server round-trip is made.
		if (contolocale >= obiettivo)
		{
			return inserite;
		}

		long minoreinarchivio = archivio.Minuidcartellafnz(k.Id);
		// Il confine parte subito sotto l'indice sul server del messaggio piu'
		// vecchio gia' in archivio; se non c'e', dalla cima della cartella.
		int confine = totalecartella - 1;
		if (minoreinarchivio > 0)
		{
			// Indice sul server dell'UID piu' basso in archivio.
			IList<IMessageSummary> minUid = await cartella.FetchAsync(
				new List<UniqueId> { new UniqueId((uint)minoreinarchivio) }, MessageSummaryItems.UniqueId);
			int minIndice = minUid.Count > 0 ? minUid[0].Index : -1;
			// If the oldest archived UID no longer exists on the server, the scan restarts from
			// the top of the folder. Duplicates are then expected to be rejected by the insert,
			// which returns 0.
			confine = minIndice >= 0 ? minIndice - 1 : totalecartella - 1;
		}
		MessageSummaryItems profilo = Profilointestazionifnz();
		int blocchifatti = 0;
		Gloavanzamentoscarico = new AvanzamentoScarico
		{
			Incorso = true,
			Contoid = a.Id,
			Cartella = k.Nomevisibile,
			Fase = "intestazioni",
			Scaricati = contolocale,
			Dascaricare = obiettivo
		};
		while (confine >= 0 && contolocale < obiettivo &&
			blocchifatti < massimoblocchi)
		{
			// Block bounds by index, both inclusive. With confine 199 and a block size of 50 the
			// fetch covers 150..199. Near the bottom it is clamped to 0, so the last block can be
			// shorter.
			int inizioblocco = Math.Max(0, confine - Glodimensioneblocco + 1);
			IList<IMessageSummary> riassunti = new List<IMessageSummary>();
			for (int tentativo = 0; ; tentativo += 1)
			{
				try
				{
					// FETCH per indice del blocco.
					riassunti = await cartella.FetchAsync(
						inizioblocco, confine, profilo);
					break;
				}
				catch (Exception eBlocco)
				{
					Credenziali.Registralogfnz(
						nameof(Scaricaarretratocartellafnz),
						"blocco " + inizioblocco.ToString(), "errore",
						eBlocco.GetType().Name);
					// The error is rethrown once the attempts are used up, or as soon as the
					// folder has been closed, since a retry on a closed folder cannot succeed;
					// the progress bar is marked finished first.
					if (tentativo + 1 >= Glotentativiblocco || !cartella.IsOpen)
					{
						Gloavanzamentoscarico.Incorso = false;
						throw;
					}
				}
			}

			// An empty block means the server has nothing more below this index, so the loop ends
			// rather than moving on.
			if (riassunti.Count == 0)
			{
				break;
			}

			// Dal piu' recente del blocco al piu' vecchio; il tetto
			// Ultimouid sale se il blocco ne porta uno piu' alto.
			foreach (IMessageSummary r in riassunti
				.OrderByDescending(x => x.Index))
			{
				Messaggio? m = null;
				try
				{
					m = Costruiscimessaggiofnz(a.Id, k.Id, r);
					// The backlog can contain UIDs above the stored top, for example on a first
					// sync. Raising the top here keeps the next new-mail fetch from downloading
					// them again.
					if (m.Uid > k.Ultimouid)
					{
						k.Ultimouid = m.Uid;
					}

					// Only rows actually inserted count toward the target. A return of 0 or less
					// is taken as already present.
					if (archivio.Inseriscimessaggiofnz(m) > 0)
					{
						inserite.Add(m);
						contolocale += 1;
						Gloavanzamentoscarico = new AvanzamentoScarico
						{
							Incorso = true,
							Contoid = a.Id,
							Cartella = k.Nomevisibile,
							Fase = "intestazioni",
							Scaricati = contolocale,
							Dascaricare = obiettivo
						};
					}
				}
				catch (Exception eMessaggio)
				{
					// A message the archive did not take keeps the top below its UID, so the next
					// new-mail fetch asks for it again; the ones above it come back too and are
					// rejected as already present. The blocks go down, so nothing after it raises
					// the top again.
					if (m != null)
					{
						k.Ultimouid = Math.Min(k.Ultimouid, m.Uid - 1);
					}
					Credenziali.Registralogfnz(
						nameof(Scaricaarretratocartellafnz), "messaggio",
						"errore", eMessaggio.GetType().Name);
				}
			}

			// The next block starts just below the one done. If this goes under 0, the while
			// condition ends the scan.
			confine = inizioblocco - 1;
			blocchifatti += 1;
		}

		// The progress bar is always marked finished, even when no block was fetched.
		Gloavanzamentoscarico = new AvanzamentoScarico
		{
			Incorso = false,
			Contoid = a.Id,
			Cartella = k.Nomevisibile,
			Fase = "intestazioni",
			Scaricati = contolocale,
			Dascaricare = obiettivo
		};
		return inserite;
	}

	// Sincronizza una cartella gia' aperta in lettura: gli arrivi nuovi
	// rispetto ad Ultimouid e l'arretrato fino alla soglia.
	internal static async Task<EsitoSync> Sincronizzacartellaapertafnz(
		Account a, Cartella k, IMailFolder cartella, bool scaricaarretrato = true,
		bool scaricatutto = false)
	{
		var archivio = ArchivioAccesso.Archiviofnz();
		long uidvalidity = cartella.UidValidity;
		// Uidvalidity 0 means the folder was never synced, so there is nothing to compare with. A
		// different value makes every stored UID meaningless.
		if (k.Uidvalidity != 0 && k.Uidvalidity != uidvalidity)
		{
			// Gli UID ripartono da capo: lo storico va rifatto.
			archivio.Eliminamessaggilocalidicartellafnz(k.Id);
			k.Ultimouid = 0;
			k.Uidvalidity = 0;
		}

		// Prima sincronizzazione della cartella: nessun tetto pre-esistente,
		// si scarica solo l'arretrato.
		bool primasync = k.Uidvalidity == 0;
		var nuovi = new List<Messaggio>();
		try
		{
			// Prima la riconciliazione e i nuovi arrivi, poi l'arretrato.
			if (!primasync)
			{
				await Riconciliareesistentifnz(a, k, cartella);
				nuovi.AddRange(await Scaricanuoviarrivifnz(a, k, cartella));
			}
			// Number of backlog blocks. If either flag is set there is no limit. Otherwise a first
			// sync gets one block and later syncs get none, so the quick INBOX check fetches at
			// most one block on its first run.
			int blocchi = scaricatutto || scaricaarretrato
				? int.MaxValue
				: primasync ? 1 : 0;
			if (blocchi > 0)
			{
				nuovi.AddRange(await Scaricaarretratocartellafnz(
					a, k, cartella, blocchi, scaricatutto));
			}
		}
		finally
		{
			// A first sync that ended before any message takes the server's top as its own, so the
			// next one does not fetch the whole folder as new mail; the backlog brings it in.
			if (primasync && k.Ultimouid == 0 && cartella.UidNext is UniqueId prossimo)
			{
				k.Ultimouid = prossimo.Id - 1;
			}
			// Il punto raggiunto si salva comunque, cosi' il ciclo
			// successivo riprende invece di ripartire da capo.
			archivio.Aggiornaultimouidfnz(k.Id, uidvalidity, k.Ultimouid);
			k.Uidvalidity = uidvalidity;
			// Totale dei messaggi sul server per la cartella; un errore qui
			// non interrompe la sincronizzazione.
			try
			{
				archivio.Aggiornatotaleserverfnz(k.Id, cartella.Count);
			}
			catch (Exception)
			{
			}
		}

		// I messaggi inseriti arricchiscono la rubrica dell'account.
		foreach (Messaggio nuovo in nuovi)
		{
			Rubrica.Estraicontattidamessaggiofnz(nuovo, a);
		}

		// The result is built only when no exception escaped. Errors reach the caller after the
		// finally has saved progress.
		return new EsitoSync(nuovi, primasync);
	}

	// Scarica per intero una singola cartella chiesta dalla pagina: tutti i
	// messaggi non ancora in archivio, con la barra di avanzamento.
	internal static async Task Scaricacartellacompletafnz(
		long contoid, long cartellaid)
	{
		// The same lock as the account sync, so a full folder download never runs alongside
		// another locked sync.
		await Glolucchettosync.WaitAsync();
		try
		{
			Glosincronizzazioneattiva = true;
			try
			{
				var archivio = ArchivioAccesso.Archiviofnz();
				Account? a = archivio.Contoperidfnz(contoid);
				if (a == null)
				{
					return;
				}

				Cartella? k = archivio.Cartellaperidfnz(cartellaid);
				if (k == null)
				{
					return;
				}

				ImapClient? imap = null;
				IMailFolder? cartella = null;
				try
				{
					imap = await Credenziali.Eseguiconriprovefnz(
						Glotentativiconnessione,
						Credenziali.Gloattesainiziale,
						Credenziali.Gloattesamassima,
						nameof(Scaricacartellacompletafnz),
						async () => await Connessioni.Connettiimapfnz(
							a, await Credenziali.Passwordcontofnz(a), false));
					cartella = await imap.GetFolderAsync(k.Nome);
					await cartella.OpenAsync(FolderAccess.ReadOnly);
					EsitoSync esito = await Sincronizzacartellaapertafnz(
						a, k, cartella,
						scaricaarretrato: true, scaricatutto: true);
					Credenziali.Registralogfnz(
						nameof(Scaricacartellacompletafnz), k.Nome,
						"ok", "nuovi " + esito.Nuovi.Count.ToString());
				}
				catch (Exception e)
				{
					Credenziali.Registralogfnz(
						nameof(Scaricacartellacompletafnz), k.Nome,
						"errore", e.GetType().Name);
				}
				finally
				{
					try
					{
						if (cartella != null)
						{
							await cartella.CloseAsync();
						}
					}
					catch (Exception)
					{
					}

					try
					{
						imap?.Dispose();
					}
					catch (Exception)
					{
					}
				}
			}
			finally
			{
				// Gloaggiornamento avverte la pagina di ricaricare.
				Glosincronizzazioneattiva = false;
				// Incremented on every exit, including an early return for an unknown account or
				// folder, so the page always reloads.
				Gloaggiornamento += 1;
			}
		}
		finally
		{
			Glolucchettosync.Release();
		}
	}

	// Sincronizzazione a mano di UN account: le azioni in coda, l'elenco
	// cartelle, poi gli arrivi nuovi e l'arretrato per ogni cartella
	// abilitata, INBOX per prima, e infine i corpi se richiesto.
	internal static async Task Sincronizzaaccountfnz(long contoid)
	{
		await Glolucchettosync.WaitAsync();
		try
		{
			Glosincronizzazioneattiva = true;
			try
			{
				var archivio = ArchivioAccesso.Archiviofnz();
				Account? a = archivio.Contoperidfnz(contoid);
				if (a == null)
				{
					return;
				}

				// Le azioni in coda vanno al server prima dei nuovi arrivi.
				await Elaboraazionipendentifnz(a.Id);
				ImapClient? imap = null;
				try
				{
					imap = await Credenziali.Eseguiconriprovefnz(
						Glotentativiconnessione,
						Credenziali.Gloattesainiziale,
						Credenziali.Gloattesamassima,
						nameof(Sincronizzaaccountfnz),
						async () => await Connessioni.Connettiimapfnz(
							a, await Credenziali.Passwordcontofnz(a), false));
					await Aggiornacartellefnz(a, imap);

					// Only INBOX gets key 0, so it is synced first. The other folders keep their
					// archive order because OrderBy is stable.
					List<Cartella> cartelle = archivio.Elencacartellefnz(a.Id)
						// Niente viste virtuali; solo le cartelle abilitate, o
						// tutte se l'account lo chiede.
						.Where(x => x.Tipo != "TUTTI" &&
							(a.Sincronizzatuttecartelle || x.Attivasync))
						// INBOX prima delle altre.
						.OrderBy(x => x.Tipo == "INBOX" ? 0 : 1)
						.ToList();
					Glocartellatotale = cartelle.Count;
					int posizione = 0;
					foreach (Cartella k in cartelle)
					{
						posizione += 1;
						Glocartellaposizione = posizione;
						// Piu' tentativi per cartella: dopo un errore la
						// connessione si chiude e il tentativo successivo si
						// riallaccia. Una cartella sparita dal server si salta.
						bool finito = false;
						int tentativo = 0;
						while (!finito && tentativo < Glogirisyncfallitimassimi)
						{
							tentativo += 1;
							IMailFolder? cartella = null;
							try
							{
								// After an error the client is disposed in the catch below. Here
								// that shows up as a lost connection, and the next attempt
								// reconnects.
								if (!imap!.IsConnected)
								{
									imap = await Connessioni.Connettiimapfnz(
										a, await Credenziali.Passwordcontofnz(a), false);
								}

								cartella = await imap.GetFolderAsync(k.Nome);
								await cartella.OpenAsync(FolderAccess.ReadOnly);
								EsitoSync esito = await Sincronizzacartellaapertafnz(
									a, k, cartella, true, false);
								Credenziali.Registralogfnz(
									nameof(Sincronizzaaccountfnz), k.Nome, "ok",
									"nuovi " + esito.Nuovi.Count.ToString());
								if (esito.Nuovi.Count > 0)
								{
									Glosegnalenuovamail += 1;
								}
								finito = true;
							}
							catch (Exception eCartella)
							{
								Credenziali.Registralogfnz(
									nameof(Sincronizzaaccountfnz), k.Nome,
									"errore", eCartella.GetType().Name);
								// A folder that no longer exists ends the retries for that folder.
								// Any other error disposes the client and tries again, up to
								// Glogirisyncfallitimassimi times.
								if (eCartella is FolderNotFoundException)
								{
									finito = true;
								}
								else
								{
									try
									{
										imap?.Dispose();
									}
									catch (Exception)
									{
									}
								}
							}
							finally
							{
								try
								{
									if (cartella != null)
									{
										await cartella.CloseAsync();
									}
								}
								catch (Exception)
								{
								}
							}
						}

						// Pagina e statistiche si aggiornano cartella per
						// cartella, non solo a fine account.
						Gloaggiornamento += 1;
					}
				}
				finally
				{
					// The folder counters are reset even on error, so the status bar never shows a
					// stale position.
					Glocartellaposizione = 0;
					Glocartellatotale = 0;
					try
					{
						imap?.Dispose();
					}
					catch (Exception)
					{
					}
				}

				if (Impostazioni.Leggibooldoppiofnz("corpoauto", Impostazioni.Glocorpoautomatico, a.Id))
				{
					// Seconda fase: i corpi dei messaggi recenti, con la
					// barra di avanzamento sulla fase corpi.
					Gloavanzamentoscarico = new AvanzamentoScarico
					{
						Incorso = true, Contoid = a.Id,
						Cartella = "", Fase = "corpi",
						Scaricati = 0, Dascaricare = 0
					};
					await AzioniMessaggio.Scaricacorpirecentifnz(a.Id);
					Gloavanzamentoscarico = new AvanzamentoScarico
					{
						Incorso = false, Contoid = a.Id,
						Cartella = "", Fase = "corpi",
						Scaricati = 0, Dascaricare = 0
					};
				}
			}
			catch (Exception eAccount)
			{
				Credenziali.Registralogfnz(
					nameof(Sincronizzaaccountfnz), "account " + contoid.ToString(),
					"errore", eAccount.GetType().Name);
			}
			finally
			{
				// Gloaggiornamento avverte i polling della pagina: l'account
				// sincronizzato a mano si aggiorna subito.
				Glosincronizzazioneattiva = false;
				Gloaggiornamento += 1;
			}
		}
		finally
		{
			Glolucchettosync.Release();
		}
	}

	// Controllo rapido di un account: le azioni in coda e poi la sola INBOX, senza arretrato
	// (un solo blocco alla prima sincronizzazione). Le altre cartelle restano al giro normale.
	internal static async Task<EsitoSync> Controllacontofnz(Account a)
	{
		ImapClient? imap = null;
		IMailFolder? cartella = null;
		try
		{
			try
			{
				await Elaboraazionipendentifnz(a.Id);
				imap = await Connessioni.Connettiimapfnz(
					a, await Credenziali.Passwordcontofnz(a), false);
				cartella = await imap.GetFolderAsync("INBOX");
				await cartella.OpenAsync(FolderAccess.ReadOnly);
				var archivio = ArchivioAccesso.Archiviofnz();
				Cartella? inbox = archivio.Cartellapertipofnz(a.Id, "INBOX");
				if (inbox == null)
				{
					// Prima volta per l'account: l'elenco cartelle non e'
					// ancora in archivio.
					await Aggiornacartellefnz(a, imap);
					inbox = archivio.Cartellapertipofnz(a.Id, "INBOX");
				}

				if (inbox == null)
				{
					throw new InvalidOperationException("Cartella INBOX non trovata");
				}

				EsitoSync esito = await Sincronizzacartellaapertafnz(
					a, inbox, cartella, false, false);
				// Only real arrivals trigger a page reload.
				if (esito.Nuovi.Count > 0)
				{
					Gloaggiornamento += 1;
				}

				return esito;
			}
			catch (Exception eAccount)
			{
				Credenziali.Registralogfnz(
					nameof(Controllacontofnz), "account " + a.Id.ToString(),
					"errore", eAccount.GetType().Name);
				// Any failure, including a missing INBOX, gives an empty result that is not a
				// first sync. The caller sees no new mail.
				return new EsitoSync(new List<Messaggio>(), false);
			}
		}
		finally
		{
			try
			{
				if (cartella != null)
				{
					await cartella.CloseAsync();
				}
			}
			catch (Exception)
			{
			}

			try
			{
				imap?.Dispose();
			}
			catch (Exception)
			{
			}
		}
	}

	// Apre la cartella di un messaggio in scrittura, verifica che l'UID esista
	// ancora sul server ed esegue l'azione; alla chiusura si fa l'expunge.
	internal static async Task Operasumessaggiofnz(
		long contoid, long cartellaid, long uid,
		Func<ImapClient, IMailFolder, UniqueId, Task> azione)
	{
		var archivio = ArchivioAccesso.Archiviofnz();
		Account a = archivio.Contoperidfnz(contoid)
			?? throw new Exception("contoid " + contoid.ToString() + " non trovato");
		Cartella? k = archivio.Cartellaperidfnz(cartellaid);
		if (k == null)
		{
			throw new Exception("cartellaid " + cartellaid.ToString() + " non trovata");
		}

		ImapClient? store = null;
		IMailFolder? cartella = null;
		try
		{
			store = await Connessioni.Connettiimapfnz(
				a, await Credenziali.Passwordcontofnz(a), false);
			cartella = await store.GetFolderAsync(k.Nome);
			await cartella.OpenAsync(FolderAccess.ReadWrite);
			// The stored UID is narrowed to the 32-bit IMAP UID.
			UniqueId identificativo = new UniqueId((uint)uid);
			// A placeholder (-id of the row moved here locally) is looked up in this folder by the row's Message-Id.
			string messageid = uid < 0 ? archivio.Messaggioperidfnz(-uid)?.Messageid ?? "" : "";
			IList<UniqueId> pertestata = messageid.Length == 0 ? new List<UniqueId>()
				: await cartella.SearchAsync(MailKit.Search.SearchQuery.HeaderContains("Message-ID", messageid));
			if (pertestata.Count > 0) identificativo = pertestata[^1];
			IList<IMessageSummary> trovati = await cartella.FetchAsync(
				new List<UniqueId> { identificativo }, MessageSummaryItems.UniqueId);
			// This message text is matched in Elaboraazionipendentifnz to drop the queued action.
			// Changing the wording changes that behaviour.
			if (trovati.Count == 0)
			{
				throw new Exception("cartella " + k.Nome + " uid " + uid.ToString()
					+ " non trovato sul server");
			}

			await azione(store, cartella, identificativo);
		}
		finally
		{
			try
			{
				if (cartella != null)
				{
					// Closing with expunge permanently removes messages marked \Deleted in this
					// folder, including the one just marked by the delete action.
					await cartella.CloseAsync(true);
				}
			}
			catch (Exception)
			{
			}

			try
			{
				store?.Dispose();
			}
			catch (Exception)
			{
			}
		}
	}

	internal static async Task Operasumessaggiofnz(
		Messaggio m, Func<ImapClient, IMailFolder, UniqueId, Task> azione)
	{
		await Operasumessaggiofnz(m.Contoid, m.Cartellaid, m.Uid, azione);
	}

	internal static async Task Eseguiflagserverfnz(
		long contoid, long cartellaid, long uid, MessageFlags flag, bool valore)
	{
		await Operasumessaggiofnz(contoid, cartellaid, uid,
			async (store, cartella, identificativo) =>
			{
				if (valore)
				{
					await cartella.AddFlagsAsync(identificativo, flag, true);
				}
				else
				{
					await cartella.RemoveFlagsAsync(identificativo, flag, true);
				}
			});
	}

	internal static async Task Eseguispostaserverfnz(
		long contoid, long cartellaid, long uid, string destinazionenome)
	{
		await Operasumessaggiofnz(contoid, cartellaid, uid,
			async (store, cartella, identificativo) =>
			{
				IMailFolder destinazione = await store.GetFolderAsync(destinazionenome);
				await cartella.MoveToAsync(identificativo, destinazione);
			});
	}

	// Eliminazione: il messaggio va nel cestino; se e' gia' nel cestino o
	// il server non ne ha uno si marca \Deleted.
	internal static async Task Eseguieliminaserverfnz(
		long contoid, long cartellaid, long uid)
	{
		var archivio = ArchivioAccesso.Archiviofnz();
		await Operasumessaggiofnz(contoid, cartellaid, uid,
			async (store, cartella, identificativo) =>
			{
				Cartella? corrente = archivio.Cartellaperidfnz(cartellaid);
				// Inside the trash, or when no trash is found, the message is only marked
				// \Deleted. The expunge on close in Operasumessaggiofnz then removes it.
				Cartella? cestino = corrente != null && corrente.Tipo == "CESTINO"
					? null
					: await Trovacestinofnz(store, archivio, contoid);
				if (cestino != null)
				{
					IMailFolder destinazione = await store.GetFolderAsync(cestino.Nome);
					await cartella.MoveToAsync(identificativo, destinazione);
				}
				else
				{
					await cartella.AddFlagsAsync(identificativo, MessageFlags.Deleted, true);
				}
			});
	}

	// Manda al server le azioni in coda dell'account. Un'azione su un
	// messaggio ancora senza UID aspetta; una su un messaggio sparito o non
	// piu' presente sul server si toglie dalla coda.
	internal static async Task Elaboraazionipendentifnz(long contoid)
	{
		var archivio = ArchivioAccesso.Archiviofnz();

		foreach (AzionePendente azione in archivio.Elencoazionipendentifnz(contoid))
		{
			// A negative UID means the message had none when the action was queued. The UID and
			// folder are taken from the message row, and the action waits while the row still has
			// no UID.
			if (azione.Uid < 0)
			{
				Messaggio? m = azione.Messaggioid > 0
					? archivio.Messaggioperidfnz(azione.Messaggioid) : null;
				if (m == null)
				{
					// The message row is gone, so the action can never be applied and is dropped.
					archivio.Rimuoviazionependentefnz(azione.Id);
					continue;
				}

				// A row still waiting for its UID where the action points waits; one moved on since
				// (an undone delete) is looked up there by Message-Id.
				if (m.Uid < 0 && m.Cartellaid == azione.Cartellaid)
				{
					continue;
				}

				if (m.Uid >= 0)
				{
					azione.Cartellaid = m.Cartellaid;
					azione.Uid = m.Uid;
				}
			}

			try
			{
				switch (azione.Tipo)
				{
					case "letto":
						await Eseguiflagserverfnz(
							azione.Contoid, azione.Cartellaid, azione.Uid,
							MessageFlags.Seen, azione.Valore);
						break;
					case "contrassegno":
						await Eseguiflagserverfnz(
							azione.Contoid, azione.Cartellaid, azione.Uid,
							MessageFlags.Flagged, azione.Valore);
						break;
					case "sposta":
						await Eseguispostaserverfnz(
							azione.Contoid, azione.Cartellaid, azione.Uid,
							azione.Destinazionenome);
						break;
					case "elimina":
						await Eseguieliminaserverfnz(
							azione.Contoid, azione.Cartellaid, azione.Uid);
						break;
				}
				// An action leaves the queue only after the server call succeeded. Unknown types
				// are also removed here, since no case throws for them.
				archivio.Rimuoviazionependentefnz(azione.Id);
			}
			catch (Exception eAzione)
			{
				Credenziali.Registralogfnz(
					nameof(Elaboraazionipendentifnz),
					azione.Tipo + " cartella " + azione.Cartellaid.ToString()
					+ " uid " + azione.Uid.ToString(),
					"errore", eAzione.GetType().Name);
				// Only a message missing on the server drops the action. Other errors keep it for
				// the next run.
				if ((eAzione.Message ?? "").Contains("non trovato sul server"))
				{
					archivio.Rimuoviazionependentefnz(azione.Id);
				}
			}
		}
	}

	// Cestino dell'account: quello in archivio, altrimenti il primo che il
	// server dichiara, salvato in archivio. Null se non ce n'e'.
	internal static async Task<Cartella?> Trovacestinofnz(
		ImapClient store, ArchivioDb archivio, long contoid)
	{
		// A trash already in the archive wins without contacting the server. Otherwise the first
		// folder classed as trash, by attribute or by name, is stored and returned.
		Cartella? esistente = archivio.Cartellapertipofnz(contoid, "CESTINO");
		if (esistente != null)
		{
			return esistente;
		}

		IList<IMailFolder> cartelle = await store.GetFoldersAsync(
			store.PersonalNamespaces[0]);
		foreach (IMailFolder f in cartelle)
		{
			if (f.Attributes.HasFlag(FolderAttributes.NoSelect))
			{
				continue;
			}

			if (Tipocartellafnz(f) == "CESTINO")
			{
				Cartella nuova = new Cartella
				{
					Contoid = contoid,
					Nome = f.FullName,
					Nomevisibile = Nomevisibilecartellafnz(
						"CESTINO", f.Name),
					Tipo = "CESTINO"
				};
				archivio.Salvacartellafnz(nuova);
				return nuova;
			}
		}

		return null;
	}

	// Riconciliazione dei messaggi gia' in archivio: i FLAGS dei loro UID sul
	// server confermano l'esistenza e riportano letto/contrassegnato, cosi'
	// i messaggi cancellati da un altro client spariscono dall'archivio e
	// letto/segnato fatto altrove si riflette qui. I messaggi con un'azione
	// in coda si lasciano stare.
	internal static async Task Riconciliareesistentifnz(
		Account a, Cartella k, IMailFolder cartella)
	{
		ArchivioDb archivio = ArchivioAccesso.Archiviofnz();

		List<IdFlagLocale> locali = archivio.Elencoidflagcartellafnz(
			k.Id, Glomassimoriconciliazionecartella);
		if (locali.Count == 0)
		{
			return;
		}

		// UIDs with a queued action in this folder are left out, so the server state does not
		// overwrite a local change that has not been sent yet.
		var incoda = archivio.Elencoazionipendentifnz(a.Id)
			.Where(x => x.Cartellaid == k.Id)
			.Select(x => x.Uid)
			.ToHashSet();
		var davalutare = locali.Where(x => !incoda.Contains(x.Uid)).ToList();
		if (davalutare.Count == 0)
		{
			return;
		}

		var uids = davalutare.Select(x => new UniqueId((uint)x.Uid)).ToList();
		IList<IMessageSummary> remoti;
		try
		{
			remoti = await cartella.FetchAsync(uids,
				MessageSummaryItems.UniqueId | MessageSummaryItems.Flags);
		}
		catch (Exception eLettura)
		{
			// Si salta il giro e si riprova al prossimo, senza toccare
			// l'archivio.
			Credenziali.Registralogfnz(
				nameof(Riconciliareesistentifnz), k.Nome, "errore",
				eLettura.GetType().Name);
			return;
		}

		Dictionary<long, IMessageSummary> perUid = new Dictionary<long, IMessageSummary>();
		foreach (IMessageSummary r in remoti)
		{
			// Keyed by UID. A repeated summary for the same UID simply overwrites the earlier one.
			perUid[r.UniqueId.Id] = r;
		}

		int rimossi = 0;
		int aggiornati = 0;
		foreach (var v in davalutare)
		{
			// A UID the server did not return is treated as deleted, which is why a failed fetch
			// returns early instead of getting here.
			if (!perUid.TryGetValue(v.Uid, out IMessageSummary? r))
			{
				// UID non piu' presente sul server: il messaggio e' stato
				// cancellato altrove.
				archivio.Eliminamessaggiolocalefnz(v.Id);
				rimossi += 1;
			}
			else
			{
				bool vistoRemoto = r.Flags.HasValue &&
					r.Flags.Value.HasFlag(MessageFlags.Seen);
				bool contrassegnatoRemoto = r.Flags.HasValue &&
					r.Flags.Value.HasFlag(MessageFlags.Flagged);
				if (vistoRemoto != v.Letto)
				{
					archivio.Impostalettolocalefnz(v.Id, vistoRemoto);
					aggiornati += 1;
				}

				if (contrassegnatoRemoto != v.Contrassegnato)
				{
					archivio.Impostacontrassegnolocalefnz(v.Id, contrassegnatoRemoto);
					aggiornati += 1;
				}
			}
		}
		// The page is signalled only when something actually changed.
		if (rimossi > 0 || aggiornati > 0)
		{
			Gloaggiornamento += 1;
			Credenziali.Registralogfnz(
				nameof(Riconciliareesistentifnz), k.Nome, "ok",
				"rimossi " + rimossi.ToString()
				+ " aggiornati " + aggiornati.ToString());
		}
	}

	// Riconcilia tutte le cartelle gia' sincronizzate dell'account, INBOX
	// esclusa, su una sola connessione.
	internal static async Task Riconciliatuttecartellefnz(Account a)
	{
		var archivio = ArchivioAccesso.Archiviofnz();
		// Folders with a top of 0 have never been synced, so there is nothing local to reconcile.
		List<Cartella> cartelle = archivio.Elencacartellefnz(a.Id)
			.Where(x => x.Tipo != "TUTTI" && x.Tipo != "INBOX" &&
				x.Ultimouid != 0 &&
				(a.Sincronizzatuttecartelle || x.Attivasync))
			.ToList();
		if (cartelle.Count == 0)
		{
			return;
		}

		ImapClient? imap = null;
		try
		{
			try
			{
				imap = await Connessioni.Connettiimapfnz(
					a, await Credenziali.Passwordcontofnz(a), false);
				foreach (Cartella k in cartelle)
				{
					IMailFolder? cartella = null;
					try
					{
						cartella = await imap.GetFolderAsync(k.Nome);
						await cartella.OpenAsync(FolderAccess.ReadOnly);
						// An error in one folder is logged and the loop moves on, sharing the same
						// connection.
						await Riconciliareesistentifnz(a, k, cartella);
					}
					catch (Exception eCartella)
					{
						Credenziali.Registralogfnz(
							nameof(Riconciliatuttecartellefnz), k.Nome,
							"errore", eCartella.GetType().Name);
					}
					finally
					{
						try
						{
							if (cartella != null)
							{
								await cartella.CloseAsync();
							}
						}
						catch (Exception)
						{
						}
					}
				}
			}
			catch (Exception eAccount)
			{
				Credenziali.Registralogfnz(
					nameof(Riconciliatuttecartellefnz), "account " + a.Id.ToString(),
					"errore", eAccount.GetType().Name);
			}
		}
		finally
		{
			try
			{
				imap?.Dispose();
			}
			catch (Exception)
			{
			}
		}
	}
}
