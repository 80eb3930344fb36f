using Microsoft.Data.Sqlite;

namespace PrileRix;

partial class ArchivioDb
{
    private void Creaoaggiornaschemafnz()
    {
        // user_version is 0 on a file that has never been migrated, including a brand-new one, so
        // every step runs. A file at version 4 skips steps 1 to 4 and runs 5 to 9.
        long versione = 0;
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "PRAGMA user_version";
            object r = c.ExecuteScalar();
            if (r != null) versione = Convert.ToInt64(r);
        }
        if (versione < 1)
        {
            // prima creazione
            Eseguifnz("CREATE TABLE conti(id INTEGER PRIMARY KEY AUTOINCREMENT, nome TEXT, indirizzo TEXT, imaphost TEXT, imapporta INTEGER, imapsicurezza TEXT, smtphost TEXT, smtpporta INTEGER, smtpsicurezza TEXT, utente TEXT, passwordcifrata TEXT, firma TEXT, notifiche INTEGER, limiteallegati INTEGER, salvainviata INTEGER, suoneriauri TEXT, colore INTEGER, sincronizzatuttecartelle INTEGER DEFAULT 1, tipoaccesso TEXT DEFAULT 'password', tokenaccessocifrato TEXT DEFAULT '', tokenrefreshcifrato TEXT DEFAULT '', tokenscadenza INTEGER DEFAULT 0, ordine INTEGER DEFAULT 0, tokenaccessografocifrato TEXT DEFAULT '', tokenrefreshgrafocifrato TEXT DEFAULT '', tokenscadenzagrafo INTEGER DEFAULT 0)");
            // Salvacartellafnz's lookup relies on UNIQUE(contoid, nome). With foreign_keys on,
            // deleting an account removes its folders by cascade.
            Eseguifnz("CREATE TABLE cartelle(id INTEGER PRIMARY KEY AUTOINCREMENT, contoid INTEGER REFERENCES conti(id) ON DELETE CASCADE, nome TEXT, nomevisibile TEXT, tipo TEXT, uidvalidity INTEGER, ultimouid INTEGER, attivasync INTEGER DEFAULT 1, totaleserver INTEGER DEFAULT 0, UNIQUE(contoid, nome))");
            // UNIQUE(cartellaid, uid) is what makes the INSERT OR IGNORE in Inseriscimessaggiofnz
            // drop a duplicate. Deleting a folder cascades to its messages.
            Eseguifnz("CREATE TABLE messaggi(id INTEGER PRIMARY KEY AUTOINCREMENT, contoid INTEGER, cartellaid INTEGER REFERENCES cartelle(id) ON DELETE CASCADE, uid INTEGER, messageid TEXT, mittente TEXT, destinatari TEXT, cc TEXT, oggetto TEXT, dataora INTEGER, letto INTEGER, contrassegnato INTEGER, conallegati INTEGER, anteprima TEXT, corpotesto TEXT, corpohtml TEXT, scaricato INTEGER, dimensione INTEGER, UNIQUE(cartellaid, uid))");
            Eseguifnz("CREATE INDEX indicemessaggidata ON messaggi(cartellaid, dataora)");
            Eseguifnz("CREATE TABLE allegati(id INTEGER PRIMARY KEY AUTOINCREMENT, messaggioid INTEGER REFERENCES messaggi(id) ON DELETE CASCADE, nome TEXT, tipomime TEXT, dimensione INTEGER, percorsoparte TEXT, percorsolocale TEXT)");
            Eseguifnz("CREATE TABLE bozze(id INTEGER PRIMARY KEY AUTOINCREMENT, contoid INTEGER, dati TEXT, modificata INTEGER)");
            // The FTS4 table has no link to messaggi: its docid is set to the message id by hand,
            // so each delete path removes these rows itself. unicode61 splits words on
            // non-alphanumeric characters and folds case.
            Eseguifnz("CREATE VIRTUAL TABLE ricerca USING fts4(mittente, destinatari, oggetto, corpo, tokenize=unicode61)");
            Eseguifnz("CREATE TABLE contatti(id INTEGER PRIMARY KEY AUTOINCREMENT, indirizzo TEXT UNIQUE, nome TEXT, provenienza TEXT DEFAULT 'locale', ultimouso INTEGER DEFAULT 0)");
            Eseguifnz("CREATE TABLE contatticonti(contattoid INTEGER REFERENCES contatti(id) ON DELETE CASCADE, contoid INTEGER REFERENCES conti(id) ON DELETE CASCADE, PRIMARY KEY(contattoid, contoid))");
            Eseguifnz("CREATE TABLE azionipendenti(id INTEGER PRIMARY KEY AUTOINCREMENT, contoid INTEGER REFERENCES conti(id) ON DELETE CASCADE, cartellaid INTEGER, uid INTEGER, tipo TEXT, destinazionenome TEXT DEFAULT '', valore INTEGER DEFAULT 0, creazione INTEGER, messaggioid INTEGER DEFAULT 0)");
            // Each step records its version right after its own statements, so the next start
            // begins with the first step that has not recorded its version.
            Eseguifnz("PRAGMA user_version = 1");
        }
        if (versione < 2)
        {
            Eseguifnz("CREATE TABLE programmate(id INTEGER PRIMARY KEY AUTOINCREMENT, contoid INTEGER REFERENCES conti(id) ON DELETE CASCADE, datainvio INTEGER, stato TEXT DEFAULT 'inattesa', tentativi INTEGER DEFAULT 0, messageid TEXT DEFAULT '', notificato INTEGER DEFAULT 0, dati TEXT)");
            Eseguifnz("CREATE INDEX indiceprogrammatedata ON programmate(stato, datainvio)");
            Eseguifnz("PRAGMA user_version = 2");
        }
        if (versione < 3)
        {
            // UNIQUE on messaggioid allows one verdict per message, which the ON CONFLICT upsert
            // in Salvaverdettofnz depends on.
            Eseguifnz("CREATE TABLE verdetti(id INTEGER PRIMARY KEY AUTOINCREMENT, messaggioid INTEGER REFERENCES messaggi(id) ON DELETE CASCADE UNIQUE, livello INTEGER, modalita TEXT, motivi TEXT, dataora INTEGER)");
            Eseguifnz("PRAGMA user_version = 3");
        }
        if (versione < 4)
        {
            // Existing rows get '' from the default, the value read back as having no warnings.
            Eseguifnz("ALTER TABLE messaggi ADD COLUMN semaforo TEXT DEFAULT ''");
            Eseguifnz("PRAGMA user_version = 4");
        }
        if (versione < 5)
        {
            Eseguifnz("CREATE TABLE regole(id INTEGER PRIMARY KEY AUTOINCREMENT, nome TEXT, attiva INTEGER DEFAULT 1, combinazione TEXT DEFAULT 'TUTTE', fermazione INTEGER DEFAULT 0, ordine INTEGER DEFAULT 0, fissa INTEGER DEFAULT 0)");
            Eseguifnz("CREATE TABLE condizioni_regola(id INTEGER PRIMARY KEY AUTOINCREMENT, regolaid INTEGER REFERENCES regole(id) ON DELETE CASCADE, campo TEXT, operatore TEXT, valore TEXT)");
            Eseguifnz("CREATE TABLE azioni_regola(id INTEGER PRIMARY KEY AUTOINCREMENT, regolaid INTEGER REFERENCES regole(id) ON DELETE CASCADE, tipo TEXT, valore1 TEXT DEFAULT '', valore2 TEXT DEFAULT '')");
            Eseguifnz("PRAGMA user_version = 5");
        }
        if (versione < 6)
        {
            Eseguifnz("CREATE TABLE chiavi(id INTEGER PRIMARY KEY AUTOINCREMENT, tipo TEXT DEFAULT 'pgp', impronta TEXT DEFAULT '', nome TEXT DEFAULT '', indirizzo TEXT DEFAULT '', datascadenza INTEGER DEFAULT 0, livellofiducia INTEGER DEFAULT 0, privata INTEGER DEFAULT 0, materialecifrato BLOB)");
            // Existing accounts get these defaults here. Salvacontofnz writes all four columns on
            // every save.
            Eseguifnz("ALTER TABLE conti ADD COLUMN cifraturastandard TEXT DEFAULT 'nessuno'");
            Eseguifnz("ALTER TABLE conti ADD COLUMN cifraturafirmaauto INTEGER DEFAULT 1");
            Eseguifnz("ALTER TABLE conti ADD COLUMN cifraturacifraauto INTEGER DEFAULT 1");
            Eseguifnz("ALTER TABLE conti ADD COLUMN cifraturachiaveid TEXT DEFAULT ''");
            Eseguifnz("PRAGMA user_version = 6");
        }
        if (versione < 7)
        {
            // la colonna c'è già nelle tabelle create da zero
            long presente;
            using (SqliteCommand c = Connessione.CreateCommand())
            {
                c.CommandText = "SELECT COUNT(*) FROM pragma_table_info('azionipendenti') WHERE name='messaggioid'";
                presente = Convert.ToInt64(c.ExecuteScalar());
            }
            if (presente == 0) Eseguifnz("ALTER TABLE azionipendenti ADD COLUMN messaggioid INTEGER DEFAULT 0");
            Eseguifnz("PRAGMA user_version = 7");
        }
        if (versione < 8)
        {
            Eseguifnz("ALTER TABLE contatti ADD COLUMN numeroinvii INTEGER DEFAULT 0");
            Eseguifnz("PRAGMA user_version = 8");
        }
        if (versione < 9)
        {
            // Conteggio invii iniziale: lettura dei messaggi gia' presenti
            // nelle cartelle Inviata di tutti i conti.
            Backfillnumeroinviidamessaggiinviatifnz();
            Eseguifnz("PRAGMA user_version = 9");
        }
    }

    // Legge i messaggi gia' salvati nelle cartelle Inviata di tutti i conti
    // e inizializza il conteggio invii dei contatti, creando quelli mancanti.
    private void Backfillnumeroinviidamessaggiinviatifnz()
    {
        // raccolta destinatari
        List<(string Dest, string Cc)> destinatari = new List<(string Dest, string Cc)>();
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            // Recipients of every message in any SENT folder, across all accounts, are read in
            // full, and the reader is closed before any contact is written.
            c.CommandText = "SELECT m.destinatari, m.cc FROM messaggi m JOIN cartelle ca ON ca.id = m.cartellaid WHERE ca.tipo='SENT'";
            using SqliteDataReader r = c.ExecuteReader();
            while (r.Read()) destinatari.Add((r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        }
        // un indirizzo alla volta
        foreach ((string Dest, string Cc) in destinatari)
        {
            // To and Cc are joined with a comma before Rubrica.Separaindirizzifnz splits them, so
            // both fields are handled as one list.
            foreach (string tok in Rubrica.Separaindirizzifnz(Dest + "," + Cc))
            {
                string indir = Rubrica.Soloindirizzofnz(tok).ToLowerInvariant().Trim();
                if (indir.Length == 0) continue;
                if (!Rubrica.Indirizzovalidofnz(indir)) continue;
                string nome = Rubrica.Nomedaindirizzofnz(tok);
                // "inserisci o leggi": se manca il contatto lo creo con numeroinvii=1
                long contattoid = 0;
                string nomeesistente = "";
                using (SqliteCommand c = Connessione.CreateCommand())
                {
                    c.CommandText = "SELECT id, nome FROM contatti WHERE indirizzo=@indirizzo";
                    c.Parameters.AddWithValue("@indirizzo", indir);
                    using SqliteDataReader r = c.ExecuteReader();
                    if (r.Read()) { contattoid = r.GetInt64(0); nomeesistente = r.IsDBNull(1) ? "" : r.GetString(1); }
                }
                // A contact not yet present is created with provenienza 'locale' and numeroinvii
                // 1. That 1 already counts this occurrence, hence the continue that skips the
                // increment below.
                if (contattoid == 0)
                {
                    using SqliteCommand c = Connessione.CreateCommand();
                    c.CommandText = "INSERT INTO contatti(indirizzo, nome, provenienza, ultimouso, numeroinvii) VALUES (@indirizzo, @nome, 'locale', @ultimouso, 1)";
                    c.Parameters.AddWithValue("@indirizzo", indir);
                    c.Parameters.AddWithValue("@nome", nome);
                    c.Parameters.AddWithValue("@ultimouso", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    c.ExecuteNonQuery();
                    continue;
                }
                // altrimenti aggiorna il nome se mancava e incrementa il contatore
                if (nome.Length > 0 && nomeesistente.Length == 0)
                {
                    using SqliteCommand c = Connessione.CreateCommand();
                    // An existing name is never overwritten; only an empty one is filled from the
                    // address token.
                    c.CommandText = "UPDATE contatti SET nome=@nome WHERE id=@id";
                    c.Parameters.AddWithValue("@nome", nome);
                    c.Parameters.AddWithValue("@id", contattoid);
                    c.ExecuteNonQuery();
                }
                {
                    using SqliteCommand c = Connessione.CreateCommand();
                    // Each further occurrence adds one. An address found in three sent messages
                    // ends at 3, whether it was created here or already existed with 0.
                    c.CommandText = "UPDATE contatti SET numeroinvii = numeroinvii + 1 WHERE id=@id";
                    c.Parameters.AddWithValue("@id", contattoid);
                    c.ExecuteNonQuery();
                }
            }
        }
    }

    // ---------- Regole ----------
    internal long Salvaregolafnz(Regola r)
    {
        long id;
        // Id 0 means a new rule; any other id updates that row in place. Either way the stored
        // conditions and actions are then deleted and inserted again from r, so the lists on r
        // replace what was stored.
        if (r.Id == 0)
        {
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "INSERT INTO regole(nome, attiva, combinazione, fermazione, ordine, fissa) VALUES(@nome, @attiva, @combinazione, @fermazione, @ordine, @fissa)";
            c.Parameters.AddWithValue("@nome", r.Nome);
            c.Parameters.AddWithValue("@attiva", r.Attiva ? 1 : 0);
            c.Parameters.AddWithValue("@combinazione", r.Combinazione);
            c.Parameters.AddWithValue("@fermazione", r.Fermazione ? 1 : 0);
            c.Parameters.AddWithValue("@ordine", r.Ordine);
            c.Parameters.AddWithValue("@fissa", r.Fissa ? 1 : 0);
            c.ExecuteNonQuery();
            id = Ultimoidinseritofnz();
        }
        else
        {
            id = r.Id;
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "UPDATE regole SET nome=@nome, attiva=@attiva, combinazione=@combinazione, fermazione=@fermazione, ordine=@ordine, fissa=@fissa WHERE id=@id";
            c.Parameters.AddWithValue("@nome", r.Nome);
            c.Parameters.AddWithValue("@attiva", r.Attiva ? 1 : 0);
            c.Parameters.AddWithValue("@combinazione", r.Combinazione);
            c.Parameters.AddWithValue("@fermazione", r.Fermazione ? 1 : 0);
            c.Parameters.AddWithValue("@ordine", r.Ordine);
            c.Parameters.AddWithValue("@fissa", r.Fissa ? 1 : 0);
            c.Parameters.AddWithValue("@id", id);
            c.ExecuteNonQuery();
        }
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "DELETE FROM condizioni_regola WHERE regolaid=@id";
            c.Parameters.AddWithValue("@id", id);
            c.ExecuteNonQuery();
        }
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "DELETE FROM azioni_regola WHERE regolaid=@id";
            c.Parameters.AddWithValue("@id", id);
            c.ExecuteNonQuery();
        }
        // Children are inserted in list order, so their new ids, which the readers sort by, keep
        // that order.
        foreach (CondizioneRegola cr in r.Condizioni)
        {
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "INSERT INTO condizioni_regola(regolaid, campo, operatore, valore) VALUES(@regolaid, @campo, @operatore, @valore)";
            c.Parameters.AddWithValue("@regolaid", id);
            c.Parameters.AddWithValue("@campo", cr.Campo);
            c.Parameters.AddWithValue("@operatore", cr.Operatore);
            c.Parameters.AddWithValue("@valore", cr.Valore);
            c.ExecuteNonQuery();
        }
        foreach (AzioneRegola ar in r.Azioni)
        {
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "INSERT INTO azioni_regola(regolaid, tipo, valore1, valore2) VALUES(@regolaid, @tipo, @valore1, @valore2)";
            c.Parameters.AddWithValue("@regolaid", id);
            c.Parameters.AddWithValue("@tipo", ar.Tipo);
            c.Parameters.AddWithValue("@valore1", ar.Valore1);
            c.Parameters.AddWithValue("@valore2", ar.Valore2);
            c.ExecuteNonQuery();
        }
        return id;
    }

    internal List<Regola> Elencoregolefnz()
    {
        List<Regola> lista = new List<Regola>();
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            // The rules are read and the reader closed first. Conditions and actions are then
            // loaded with two queries per rule, so n rules cost 2n+1 queries. Rules sort by
            // ordine, with id breaking ties.
            c.CommandText = "SELECT id, nome, attiva, combinazione, fermazione, ordine, fissa FROM regole ORDER BY ordine ASC, id ASC";
            using SqliteDataReader r = c.ExecuteReader();
            while (r.Read())
            {
                Regola reg = new Regola();
                reg.Id = r.GetInt64(0);
                reg.Nome = r.IsDBNull(1) ? "" : r.GetString(1);
                reg.Attiva = r.GetInt32(2) != 0;
                // A NULL combinazione falls back to "TUTTE", the column default.
                reg.Combinazione = r.IsDBNull(3) ? "TUTTE" : r.GetString(3);
                reg.Fermazione = r.GetInt32(4) != 0;
                reg.Ordine = r.GetInt32(5);
                reg.Fissa = r.GetInt32(6) != 0;
                lista.Add(reg);
            }
        }
        foreach (Regola reg in lista)
        {
            reg.Condizioni = Elencocondizioniregolaperidfnz(reg.Id);
            reg.Azioni = Elencoazioniregolaperidfnz(reg.Id);
        }
        return lista;
    }

    internal List<CondizioneRegola> Elencocondizioniregolaperidfnz(long regolaid)
    {
        List<CondizioneRegola> lista = new List<CondizioneRegola>();
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT id, campo, operatore, valore FROM condizioni_regola WHERE regolaid=@regolaid ORDER BY id ASC";
        c.Parameters.AddWithValue("@regolaid", regolaid);
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read())
        {
            CondizioneRegola cr = new CondizioneRegola();
            cr.Id = r.GetInt64(0);
            cr.Regolaid = regolaid;
            cr.Campo = r.IsDBNull(1) ? "" : r.GetString(1);
            cr.Operatore = r.IsDBNull(2) ? "" : r.GetString(2);
            cr.Valore = r.IsDBNull(3) ? "" : r.GetString(3);
            lista.Add(cr);
        }
        return lista;
    }

    internal List<AzioneRegola> Elencoazioniregolaperidfnz(long regolaid)
    {
        List<AzioneRegola> lista = new List<AzioneRegola>();
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT id, tipo, valore1, valore2 FROM azioni_regola WHERE regolaid=@regolaid ORDER BY id ASC";
        c.Parameters.AddWithValue("@regolaid", regolaid);
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read())
        {
            AzioneRegola ar = new AzioneRegola();
            ar.Id = r.GetInt64(0);
            ar.Regolaid = regolaid;
            ar.Tipo = r.IsDBNull(1) ? "" : r.GetString(1);
            ar.Valore1 = r.IsDBNull(2) ? "" : r.GetString(2);
            ar.Valore2 = r.IsDBNull(3) ? "" : r.GetString(3);
            lista.Add(ar);
        }
        return lista;
    }

    internal void Eliminaregolafnz(long id)
    {
        // A rule marked fissa is kept, and the call returns without deleting it. An unknown id is
        // not found, so the DELETE matches nothing. A deleted rule's conditions and actions go by
        // ON DELETE CASCADE.
        Regola trovata = Elencoregolefnz().FirstOrDefault(delegate (Regola r) { return r.Id == id; });
        if (trovata != null && trovata.Fissa) return;
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "DELETE FROM regole WHERE id=@id";
        c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    internal void Spostaregolafnz(long id, bool su)
    {
        List<Regola> elenco = Elencoregolefnz();
        // Moves a rule one place by swapping its ordine with its neighbour's in the current sorted
        // list. At either end, or for an unknown id, nothing changes. With ordine 0, 1, 2, moving
        // the last rule up writes 1 to it and 2 to the middle one.
        int i = elenco.FindIndex(delegate (Regola r) { return r.Id == id; });
        if (i < 0) return;
        int j = su ? i - 1 : i + 1;
        if (j < 0 || j >= elenco.Count) return;
        Regola a = elenco[i];
        Regola b = elenco[j];
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "UPDATE regole SET ordine=@ordine WHERE id=@id";
            c.Parameters.AddWithValue("@ordine", b.Ordine);
            c.Parameters.AddWithValue("@id", a.Id);
            c.ExecuteNonQuery();
        }
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "UPDATE regole SET ordine=@ordine WHERE id=@id";
            c.Parameters.AddWithValue("@ordine", a.Ordine);
            c.Parameters.AddWithValue("@id", b.Id);
            c.ExecuteNonQuery();
        }
    }

    internal int Conteggioregolefnz()
    {
        using SqliteCommand c = Connessione.CreateCommand();
        // Only rules with attiva 1 are counted.
        c.CommandText = "SELECT COUNT(*) FROM regole WHERE attiva=1";
        return Convert.ToInt32(c.ExecuteScalar());
    }

    // ---------- Chiavi crittografiche ----------
    internal long Salvachiavefnz(ChiaveCritto k)
    {
        // Same insert-or-update by Id as the rules. Id 0 inserts and writes the new id back onto
        // k.
        if (k.Id == 0)
        {
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "INSERT INTO chiavi(tipo,impronta,nome,indirizzo,datascadenza,livellofiducia,privata,materialecifrato) VALUES(@tipo,@impronta,@nome,@indirizzo,@datascadenza,@livellofiducia,@privata,@materialecifrato)";
            c.Parameters.AddWithValue("@tipo", k.Tipo);
            c.Parameters.AddWithValue("@impronta", k.Impronta);
            c.Parameters.AddWithValue("@nome", k.Nome);
            c.Parameters.AddWithValue("@indirizzo", k.Indirizzo);
            c.Parameters.AddWithValue("@datascadenza", k.Datascadenza);
            c.Parameters.AddWithValue("@livellofiducia", k.Livellofiducia);
            c.Parameters.AddWithValue("@privata", k.Privata);
            c.Parameters.AddWithValue("@materialecifrato", k.Materialecifrato);
            c.ExecuteNonQuery();
            k.Id = Ultimoidinseritofnz();
        }
        else
        {
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "UPDATE chiavi SET tipo=@tipo,impronta=@impronta,nome=@nome,indirizzo=@indirizzo,datascadenza=@datascadenza,livellofiducia=@livellofiducia,privata=@privata,materialecifrato=@materialecifrato WHERE id=@id";
            c.Parameters.AddWithValue("@tipo", k.Tipo);
            c.Parameters.AddWithValue("@impronta", k.Impronta);
            c.Parameters.AddWithValue("@nome", k.Nome);
            c.Parameters.AddWithValue("@indirizzo", k.Indirizzo);
            c.Parameters.AddWithValue("@datascadenza", k.Datascadenza);
            c.Parameters.AddWithValue("@livellofiducia", k.Livellofiducia);
            c.Parameters.AddWithValue("@privata", k.Privata);
            c.Parameters.AddWithValue("@materialecifrato", k.Materialecifrato);
            c.Parameters.AddWithValue("@id", k.Id);
            c.ExecuteNonQuery();
        }
        return k.Id;
    }

    internal void Eliminachiavefnz(long id)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "DELETE FROM chiavi WHERE id=@id";
        c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    internal List<ChiaveCritto> Elencachiavifnz()
    {
        List<ChiaveCritto> lista = new List<ChiaveCritto>();
        using SqliteCommand c = Connessione.CreateCommand();
        // Sorted by address, then type, so the lookups below return the first match in that order.
        c.CommandText = "SELECT * FROM chiavi ORDER BY indirizzo, tipo";
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(ArchivioAccessoCampi.Chiavedacursorefnz(r));
        return lista;
    }

    internal ChiaveCritto Chiavepubblicaperindirizzofnz(string indirizzo, string tipo)
    {
        return Elencachiavifnz().FirstOrDefault(delegate (ChiaveCritto k)
        {
            // The address is compared ignoring case and the type exactly, and only public keys
            // (Privata 0) qualify.
            return string.Equals(k.Indirizzo, indirizzo, StringComparison.OrdinalIgnoreCase) && k.Tipo == tipo && k.Privata == 0;
        });
    }

    internal ChiaveCritto Chiaveprivataperaccountfnz(long contoid)
    {
        Account c = Contoperidfnz(contoid);
        // The account keeps the key id as text in Cifraturachiaveid. A missing account, or an
        // empty or non-numeric value, gives null, and the matching key must have Privata 1.
        if (c == null || !long.TryParse(c.Cifraturachiaveid, out long id)) return null;
        return Elencachiavifnz().FirstOrDefault(delegate (ChiaveCritto k) { return k.Id == id && k.Privata == 1; });
    }

    // ---------- Ricerca ----------
    // Cerca gli id locali che corrispondono ai criteri (testo sul contenuto indicizzato e
    // campi). Restituisce gli id in ordine di data decrescente, senza leggere i messaggi.
    // altotale riceve il numero complessivo dei risultati, alblocco ogni blocco di id letto;
    // continua permette di interrompere la lettura a blocchi.
    // operatoreor=true: il testo viene cercato con OR invece che in AND. esatta=true:
    // parola intera senza asterisco finale (di default c'e' l'asterisco dei prefissi).
    // ambitotesto: 0 tutto / 1 oggetto / 2 corpo.
    // ambitoindirizzo: 0 mittente / 1 destinatari / 2 cc / 3 tutti.
    internal List<long> Cercaidlocalefnz(string testo, long contoid, long cartellaid, string mittente, long dalmillis, bool conallegati, bool nonlette, bool operatoreor = false, bool esatta = false, int ambitotesto = 0, int ambitoindirizzo = 0, Action<List<long>> alblocco = null, Action<int> altotale = null, Func<bool> continua = null)
    {
        // cond holds the pieces of the WHERE clause and vals their values. Each parameter is named
        // @a plus the size of vals at the moment it is added, so names and positions stay in step.
        List<string> cond = new List<string>();
        List<object> vals = new List<object>();
        // Prefisso di colonna in FTS4 ("oggetto:somma") per limitare la ricerca a un campo.
        List<string> termini = new List<string>();
        string prefisso = ambitotesto == 2 ? "corpo:" : (ambitotesto == 1 ? "oggetto:" : "");
        // The text is lowercased and split on any run of characters that are not letters or
        // digits. With ambitotesto 1 and esatta false, "Fattura n.12" becomes oggetto:fattura*
        // oggetto:n* oggetto:12*, joined by spaces (all terms required) or by OR.
        foreach (string t in System.Text.RegularExpressions.Regex.Split(testo.ToLowerInvariant(), "[^\\p{L}\\p{N}]+"))
        {
            if (t.Length > 0) termini.Add(prefisso + t + (esatta ? "" : "*"));
        }
        if (termini.Count > 0)
        {
            // The FTS match runs on ricerca and yields docids, which are the message ids.
            cond.Add("id IN (SELECT docid FROM ricerca WHERE ricerca MATCH @a" + vals.Count + ")");
            vals.Add(string.Join(operatoreor ? " OR " : " ", termini));
        }
        if (contoid != 0) { cond.Add("contoid=@a" + vals.Count); vals.Add(contoid); }
        // With no folder given, messages in any CESTINO folder are left out. A specific folder id,
        // trash included, is searched as given.
        if (cartellaid != 0) { cond.Add("cartellaid=@a" + vals.Count); vals.Add(cartellaid); }
        else cond.Add("cartellaid NOT IN (SELECT id FROM cartelle WHERE tipo='CESTINO')");
        if (!string.IsNullOrWhiteSpace(mittente))
        {
            // The address filter is a substring LIKE, so "rossi" matches any field containing it.
            // ambitoindirizzo 3 binds the same value three times, once per column.
            string valore = "%" + mittente.Trim() + "%";
            if (ambitoindirizzo == 1) { cond.Add("destinatari LIKE @a" + vals.Count); vals.Add(valore); }
            else if (ambitoindirizzo == 2) { cond.Add("cc LIKE @a" + vals.Count); vals.Add(valore); }
            else if (ambitoindirizzo == 3)
            {
                cond.Add("(mittente LIKE @a" + vals.Count + " OR destinatari LIKE @a" + (vals.Count + 1) + " OR cc LIKE @a" + (vals.Count + 2) + ")");
                vals.Add(valore); vals.Add(valore); vals.Add(valore);
            }
            else { cond.Add("mittente LIKE @a" + vals.Count); vals.Add(valore); }
        }
        if (dalmillis > 0) { cond.Add("dataora>=@a" + vals.Count); vals.Add(dalmillis); }
        if (conallegati) cond.Add("conallegati=1");
        if (nonlette) cond.Add("letto=0");
        string clausola = cond.Count == 0 ? "" : "WHERE " + string.Join(" AND ", cond);
        // Conteggio del totale (per la barra di avanzamento)
        int totale = 0;
        // The total is counted with the same clause and values before any id is read, and it is
        // passed to altotale.
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "SELECT COUNT(*) FROM messaggi " + clausola;
            for (int i = 0; i < vals.Count; i++) c.Parameters.AddWithValue("@a" + i, vals[i]);
            object r = c.ExecuteScalar();
            if (r != null) totale = Convert.ToInt32(r);
        }
        if (altotale != null) altotale(totale);
        List<long> risultato = new List<long>();
        int scostamento = 0;
        // lettura a blocchi, finché continua lo consente
        while (continua == null || continua())
        {
            // Blocks of Ricerca.Glodimensionebloccoricerca ids are read newest first at growing
            // offsets; each block is appended to the result and passed to alblocco. The loop ends
            // on an empty block, on a block shorter than the block size, or when continua returns
            // false, leaving the ids read so far. With block size B and 2.5B matches, the reads
            // return B, B and 0.5B, then the loop stops.
            List<long> blocco = new List<long>();
            using (SqliteCommand c = Connessione.CreateCommand())
            {
                c.CommandText = $"SELECT id FROM messaggi {clausola} ORDER BY dataora DESC LIMIT {Ricerca.Glodimensionebloccoricerca} OFFSET {scostamento}";
                for (int i = 0; i < vals.Count; i++) c.Parameters.AddWithValue("@a" + i, vals[i]);
                using SqliteDataReader r = c.ExecuteReader();
                while (r.Read()) blocco.Add(r.GetInt64(0));
            }
            if (blocco.Count == 0) break;
            risultato.AddRange(blocco);
            if (alblocco != null) alblocco(blocco);
            scostamento += Ricerca.Glodimensionebloccoricerca;
            if (blocco.Count < Ricerca.Glodimensionebloccoricerca) break;
        }
        return risultato;
    }
}
