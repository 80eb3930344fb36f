/*
 * Opens the SQLite archive with one connection per thread, runs the schema migration at
 * construction, and stores accounts, messages and contacts. Every method creates its command on
 * Connessione, so an insert and the last_insert_rowid read that follows it share a connection.
 * Messages go into both messaggi and the FTS4 ricerca table under the same id. A list-only copy
 * with a negative uid becomes the real message when one with the same messageid arrives in that
 * folder. Deleting an account clears search rows, attachment files and drafts by hand before the
 * cascading delete of the account row.
 */
using Microsoft.Data.Sqlite;

namespace PrileRix;

// SQLite per i dati stabili (conti, cartelle, messaggi): con indici e ricerca.
partial class ArchivioDb
{
    /// <summary>
    /// The connection of the calling thread: the screens and the background work run at the same
    /// time, and one connection must not be used from several threads at once.
    /// </summary>
    internal SqliteConnection Connessione => Gloconnessioni.Value!;
    /// <summary>
    /// Created with trackAllValues true, so Chiudifnz can reach the connection of every thread that
    /// has used the archive.
    /// </summary>
    private readonly ThreadLocal<SqliteConnection> Gloconnessioni;

    internal ArchivioDb()
    {
        string percorso = Path.Combine(Archivio.Cartelladatifnz(), "dorlafenmail.db");
        Gloconnessioni = new ThreadLocal<SqliteConnection>(() =>
        {
            // A thread's connection is opened on its first use of Connessione.
            var connessione = new SqliteConnection("Data Source=" + percorso);
            connessione.Open();
            using SqliteCommand c = connessione.CreateCommand();
            // SQLite keeps foreign keys off unless each connection turns them on. Without this,
            // deletes of accounts, folders, messages and rules would not cascade to the tables
            // that REFERENCE them.
            c.CommandText = "PRAGMA foreign_keys = ON";
            c.ExecuteNonQuery();
            return connessione;
        }, true);
        // The migration runs on the constructing thread's connection before the archive is handed
        // out.
        Creaoaggiornaschemafnz();
    }

    internal void Eseguifnz(string sql)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = sql;
        c.ExecuteNonQuery();
    }

    internal void Chiudifnz()
    {
        // Closes every connection created so far, on any thread.
        foreach (SqliteConnection connessione in Gloconnessioni.Values) connessione.Close();
    }
    private long Ultimoidinseritofnz()
    {
        using SqliteCommand c = Connessione.CreateCommand();
        // last_insert_rowid belongs to the connection, so this returns the id of the last insert
        // on the calling thread; it must come straight after that insert. A null scalar becomes 0.
        c.CommandText = "SELECT last_insert_rowid()";
        return (long)(c.ExecuteScalar() ?? 0L);
    }

    // ---------- Conti ----------
    internal long Salvacontofnz(Account a)
    {
        // Id 0 inserts and stores the new id on a; any other Id rewrites every column of that row.
        // Parameters bind by name, so their order in the list does not have to follow the SQL.
        if (a.Id == 0)
        {
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "INSERT INTO conti(nome,indirizzo,imaphost,imapporta,imapsicurezza,smtphost,smtpporta,smtpsicurezza,utente,passwordcifrata,firma,notifiche,limiteallegati,salvainviata,suoneriauri,colore,sincronizzatuttecartelle,tipoaccesso,tokenaccessocifrato,tokenrefreshcifrato,tokenscadenza,ordine,tokenaccessografocifrato,tokenrefreshgrafocifrato,tokenscadenzagrafo,cifraturastandard,cifraturafirmaauto,cifraturacifraauto,cifraturachiaveid) VALUES(@nome,@indirizzo,@imaphost,@imapporta,@imapsicurezza,@smtphost,@smtpporta,@smtpsicurezza,@utente,@passwordcifrata,@firma,@notifiche,@limiteallegati,@salvainviata,@suoneriauri,@colore,@sincronizzatuttecartelle,@tipoaccesso,@tokenaccessocifrato,@tokenrefreshcifrato,@tokenscadenza,@ordine,@tokenaccessografocifrato,@tokenrefreshgrafocifrato,@tokenscadenzagrafo,@cifraturastandard,@cifraturafirmaauto,@cifraturacifraauto,@cifraturachiaveid)";
            c.Parameters.AddWithValue("@nome", a.Nome); c.Parameters.AddWithValue("@indirizzo", a.Indirizzo);
            c.Parameters.AddWithValue("@imaphost", a.Imaphost); c.Parameters.AddWithValue("@imapporta", a.Imapporta);
            c.Parameters.AddWithValue("@imapsicurezza", a.Imapsicurezza); c.Parameters.AddWithValue("@smtphost", a.Smtphost);
            c.Parameters.AddWithValue("@smtpporta", a.Smtpporta); c.Parameters.AddWithValue("@smtpsicurezza", a.Smtpsicurezza);
            c.Parameters.AddWithValue("@utente", a.Utente); c.Parameters.AddWithValue("@passwordcifrata", a.Passwordcifrata);
            c.Parameters.AddWithValue("@firma", a.Firma); c.Parameters.AddWithValue("@notifiche", a.Notifiche);
            c.Parameters.AddWithValue("@limiteallegati", a.Limiteallegati); c.Parameters.AddWithValue("@salvainviata", a.Salvainviata ? 1 : 0);
            c.Parameters.AddWithValue("@suoneriauri", a.Suoneriauri); c.Parameters.AddWithValue("@colore", a.Colore);
            c.Parameters.AddWithValue("@sincronizzatuttecartelle", a.Sincronizzatuttecartelle ? 1 : 0);
            c.Parameters.AddWithValue("@tipoaccesso", a.Tipoaccesso);
            c.Parameters.AddWithValue("@tokenaccessocifrato", a.Tokenaccessocifrato);
            c.Parameters.AddWithValue("@tokenrefreshcifrato", a.Tokenrefreshcifrato);
            c.Parameters.AddWithValue("@tokenscadenza", a.Tokenscadenza);
            c.Parameters.AddWithValue("@ordine", a.Ordine);
            c.Parameters.AddWithValue("@tokenaccessografocifrato", a.Tokenaccessografocifrato);
            c.Parameters.AddWithValue("@tokenrefreshgrafocifrato", a.Tokenrefreshgrafocifrato);
            c.Parameters.AddWithValue("@tokenscadenzagrafo", a.Tokenscadenzagrafo);
            c.Parameters.AddWithValue("@cifraturastandard", a.Cifraturastandard);
            c.Parameters.AddWithValue("@cifraturafirmaauto", a.Cifraturafirmaauto);
            c.Parameters.AddWithValue("@cifraturacifraauto", a.Cifraturacifraauto);
            c.Parameters.AddWithValue("@cifraturachiaveid", a.Cifraturachiaveid);
            c.ExecuteNonQuery();
            a.Id = Ultimoidinseritofnz();
        }
        else
        {
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "UPDATE conti SET nome=@nome,indirizzo=@indirizzo,imaphost=@imaphost,imapporta=@imapporta,imapsicurezza=@imapsicurezza,smtphost=@smtphost,smtpporta=@smtpporta,smtpsicurezza=@smtpsicurezza,utente=@utente,passwordcifrata=@passwordcifrata,firma=@firma,notifiche=@notifiche,limiteallegati=@limiteallegati,salvainviata=@salvainviata,suoneriauri=@suoneriauri,colore=@colore,sincronizzatuttecartelle=@sincronizzatuttecartelle,tipoaccesso=@tipoaccesso,tokenaccessocifrato=@tokenaccessocifrato,tokenrefreshcifrato=@tokenrefreshcifrato,tokenscadenza=@tokenscadenza,ordine=@ordine,tokenaccessografocifrato=@tokenaccessografocifrato,tokenrefreshgrafocifrato=@tokenrefreshgrafocifrato,tokenscadenzagrafo=@tokenscadenzagrafo,cifraturastandard=@cifraturastandard,cifraturafirmaauto=@cifraturafirmaauto,cifraturacifraauto=@cifraturacifraauto,cifraturachiaveid=@cifraturachiaveid WHERE id=@id";
            c.Parameters.AddWithValue("@nome", a.Nome); c.Parameters.AddWithValue("@indirizzo", a.Indirizzo);
            c.Parameters.AddWithValue("@imaphost", a.Imaphost); c.Parameters.AddWithValue("@imapporta", a.Imapporta);
            c.Parameters.AddWithValue("@imapsicurezza", a.Imapsicurezza); c.Parameters.AddWithValue("@smtphost", a.Smtphost);
            c.Parameters.AddWithValue("@smtpporta", a.Smtpporta); c.Parameters.AddWithValue("@smtpsicurezza", a.Smtpsicurezza);
            c.Parameters.AddWithValue("@utente", a.Utente); c.Parameters.AddWithValue("@passwordcifrata", a.Passwordcifrata);
            c.Parameters.AddWithValue("@firma", a.Firma); c.Parameters.AddWithValue("@notifiche", a.Notifiche);
            c.Parameters.AddWithValue("@limiteallegati", a.Limiteallegati); c.Parameters.AddWithValue("@salvainviata", a.Salvainviata ? 1 : 0);
            c.Parameters.AddWithValue("@suoneriauri", a.Suoneriauri); c.Parameters.AddWithValue("@colore", a.Colore);
            c.Parameters.AddWithValue("@sincronizzatuttecartelle", a.Sincronizzatuttecartelle ? 1 : 0);
            c.Parameters.AddWithValue("@tipoaccesso", a.Tipoaccesso);
            c.Parameters.AddWithValue("@tokenaccessocifrato", a.Tokenaccessocifrato);
            c.Parameters.AddWithValue("@tokenrefreshcifrato", a.Tokenrefreshcifrato);
            c.Parameters.AddWithValue("@tokenscadenza", a.Tokenscadenza);
            c.Parameters.AddWithValue("@ordine", a.Ordine);
            c.Parameters.AddWithValue("@tokenaccessografocifrato", a.Tokenaccessografocifrato);
            c.Parameters.AddWithValue("@tokenrefreshgrafocifrato", a.Tokenrefreshgrafocifrato);
            c.Parameters.AddWithValue("@tokenscadenzagrafo", a.Tokenscadenzagrafo);
            c.Parameters.AddWithValue("@id", a.Id);
            c.Parameters.AddWithValue("@cifraturastandard", a.Cifraturastandard);
            c.Parameters.AddWithValue("@cifraturafirmaauto", a.Cifraturafirmaauto);
            c.Parameters.AddWithValue("@cifraturacifraauto", a.Cifraturacifraauto);
            c.Parameters.AddWithValue("@cifraturachiaveid", a.Cifraturachiaveid);
            c.ExecuteNonQuery();
        }
        return a.Id;
    }

    internal List<Account> Elencacontifnz()
    {
        List<Account> lista = new List<Account>();
        using SqliteCommand c = Connessione.CreateCommand();
        // Sorted by ordine with id breaking ties, the order that Spostacontofnz rewrites.
        c.CommandText = "SELECT * FROM conti ORDER BY ordine, id";
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(ArchivioAccessoCampi.Accountdacursorefnz(r));
        return lista;
    }

    // Sposta il conto su o giù nell'ordine di visualizzazione. Riscrive il campo ordine di
    // tutti i conti a partire dalla situazione corrente, poi scambia i due interessati.
    internal void Spostacontofnz(long id, bool su)
    {
        List<Account> lista = Elencacontifnz();
        int pos = lista.FindIndex(delegate (Account x) { return x.Id == id; });
        if (pos < 0) return;
        int altro = su ? pos - 1 : pos + 1;
        if (altro < 0 || altro >= lista.Count) return;
        // normalizza
        for (int i = 0; i < lista.Count; i++) lista[i].Ordine = i;
        // Example: accounts A, B and C all have ordine 0. Moving C up normalises them to 0, 1, 2,
        // then swaps C and B, giving A 0, C 1, B 2.
        int appo = lista[pos].Ordine;
        lista[pos].Ordine = lista[altro].Ordine;
        lista[altro].Ordine = appo;
        // Every account is saved with its normalised ordine: a stored ordine left as it was (all 0 for accounts added
        // one by one) would sort the untouched ones before the two that were swapped.
        foreach (Account conto in lista) Salvacontofnz(conto);
    }

    internal Account Contoperidfnz(long id)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT * FROM conti WHERE id=@id"; c.Parameters.AddWithValue("@id", id);
        using SqliteDataReader r = c.ExecuteReader();
        // Returns null when no account has that id.
        return r.Read() ? ArchivioAccessoCampi.Accountdacursorefnz(r) : null;
    }

    internal void Impostalimiteallegatifnz(long contoid, long limite)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "UPDATE conti SET limiteallegati=@limite WHERE id=@id";
        c.Parameters.AddWithValue("@limite", limite); c.Parameters.AddWithValue("@id", contoid);
        c.ExecuteNonQuery();
    }

    internal void Impostasincronizzatuttecartellefnz(long contoid, bool tutte)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "UPDATE conti SET sincronizzatuttecartelle=@tutte WHERE id=@id";
        c.Parameters.AddWithValue("@tutte", tutte ? 1 : 0);
        c.Parameters.AddWithValue("@id", contoid);
        c.ExecuteNonQuery();
    }

    internal void Eliminacontofnz(long id)
    {
        // Search rows are deleted while the account's messages still exist, because the subquery
        // finds them through messaggi.
        Eseguifnz($"DELETE FROM ricerca WHERE docid IN (SELECT id FROM messaggi WHERE contoid={id})");
        // i file parte allegati presenti sul disco vanno rimossi a mano (non sono legati a una riga SQL)
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            // Ids are collected first, then each message's own directory, named after its id, is
            // removed.
            c.CommandText = "SELECT id FROM messaggi WHERE contoid=@id";
            c.Parameters.AddWithValue("@id", id);
            using SqliteDataReader r = c.ExecuteReader();
            List<long> ids = new List<long>();
            while (r.Read()) ids.Add(r.GetInt64(0));
            foreach (long mid in ids) Eliminafileallegatifnz(mid);
        }
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            // Drafts have no foreign key to conti, so they are deleted here.
            c.CommandText = "DELETE FROM bozze WHERE contoid=@id";
            c.Parameters.AddWithValue("@id", id); c.ExecuteNonQuery();
        }
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            // With foreign_keys on, this cascades to the account's folders and from them to
            // messages, attachments and verdicts. It also cascades to pending actions, scheduled
            // sends and contact links.
            c.CommandText = "DELETE FROM conti WHERE id=@id";
            c.Parameters.AddWithValue("@id", id); c.ExecuteNonQuery();
        }
    }

    // Rimuove la cartella dei file delle parti allegati relativa a un messaggio
    private void Eliminafileallegatifnz(long messaggioid)
    {
        // The path is allegati/<message id> under the data folder. A missing directory is skipped;
        // an existing one is removed with all its contents.
        string cartella = Path.Combine(Archivio.Cartelladatifnz(), "allegati", messaggioid.ToString());
        if (Directory.Exists(cartella)) Directory.Delete(cartella, true);
    }

    // ---------- Messaggi ----------
    // Inserisce il messaggio e ne restituisce l'id; un doppione (stessa cartella e uid) viene ignorato e restituisce -1.
    internal long Inseriscimessaggiofnz(Messaggio m)
    {
        // Cerca eventuale copia presente in sola lista (uid negativo, caricata dalla ricerca):
        // se c'è la "promuove" ad archiviata con l'uid reale, invece di aggiungere un duplicato.
        if (!string.IsNullOrEmpty(m.Messageid))
        {
            long esistente = -1;
            using (SqliteCommand c = Connessione.CreateCommand())
            {
                // Only a row in the same folder with uid below 0 qualifies, and LIMIT 1 takes one
                // if there are several. A message without a messageid skips this search and goes
                // straight to the insert.
                c.CommandText = "SELECT id FROM messaggi WHERE cartellaid=@cartellaid AND messageid=@messageid AND uid<0 LIMIT 1";
                c.Parameters.AddWithValue("@cartellaid", m.Cartellaid);
                c.Parameters.AddWithValue("@messageid", m.Messageid);
                object trovato = c.ExecuteScalar();
                if (trovato != null) esistente = Convert.ToInt64(trovato);
            }
            // The matched row keeps its id while every field except contoid, cartellaid and
            // messageid is overwritten, including the real uid. Its ricerca row is updated in
            // place, so the docid link holds.
            if (esistente > 0)
            {
                using (SqliteCommand c = Connessione.CreateCommand())
                {
                    c.CommandText = "UPDATE messaggi SET uid=@uid,mittente=@mittente,destinatari=@destinatari,cc=@cc,oggetto=@oggetto,dataora=@dataora,letto=@letto,contrassegnato=@contrassegnato,conallegati=@conallegati,anteprima=@anteprima,corpotesto=@corpotesto,corpohtml=@corpohtml,scaricato=@scaricato,dimensione=@dimensione WHERE id=@id";
                    c.Parameters.AddWithValue("@uid", m.Uid);
                    c.Parameters.AddWithValue("@mittente", m.Mittente);
                    c.Parameters.AddWithValue("@destinatari", m.Destinatari);
                    c.Parameters.AddWithValue("@cc", m.Cc);
                    c.Parameters.AddWithValue("@oggetto", m.Oggetto);
                    c.Parameters.AddWithValue("@dataora", m.Dataora);
                    c.Parameters.AddWithValue("@letto", m.Letto ? 1 : 0);
                    c.Parameters.AddWithValue("@contrassegnato", m.Contrassegnato ? 1 : 0);
                    c.Parameters.AddWithValue("@conallegati", m.Conallegati ? 1 : 0);
                    c.Parameters.AddWithValue("@anteprima", m.Anteprima);
                    c.Parameters.AddWithValue("@corpotesto", m.Corpotesto);
                    c.Parameters.AddWithValue("@corpohtml", m.Corpohtml);
                    c.Parameters.AddWithValue("@scaricato", m.Scaricato ? 1 : 0);
                    c.Parameters.AddWithValue("@dimensione", m.Dimensione);
                    c.Parameters.AddWithValue("@id", esistente);
                    c.ExecuteNonQuery();
                }
                m.Id = esistente;
                using SqliteCommand ricerca = Connessione.CreateCommand();
                ricerca.CommandText = "UPDATE ricerca SET mittente=@mittente, destinatari=@destinatari, oggetto=@oggetto, corpo=@corpo WHERE docid=@docid";
                ricerca.Parameters.AddWithValue("@mittente", m.Mittente);
                // To and Cc share the destinatari column of the index, separated by a space, so
                // searching recipients also matches Cc addresses.
                ricerca.Parameters.AddWithValue("@destinatari", m.Destinatari + " " + m.Cc);
                ricerca.Parameters.AddWithValue("@oggetto", m.Oggetto);
                ricerca.Parameters.AddWithValue("@corpo", m.Corpotesto);
                ricerca.Parameters.AddWithValue("@docid", esistente);
                ricerca.ExecuteNonQuery();
                return esistente;
            }
        }
        long inserito = -1;
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            // When UNIQUE(cartellaid, uid) already holds the pair, INSERT OR IGNORE changes 0
            // rows. inserito then stays -1, no search row is added and m.Id is left as it was.
            c.CommandText = "INSERT OR IGNORE INTO messaggi(contoid,cartellaid,uid,messageid,mittente,destinatari,cc,oggetto,dataora,letto,contrassegnato,conallegati,anteprima,corpotesto,corpohtml,scaricato,dimensione) VALUES(@contoid,@cartellaid,@uid,@messageid,@mittente,@destinatari,@cc,@oggetto,@dataora,@letto,@contrassegnato,@conallegati,@anteprima,@corpotesto,@corpohtml,@scaricato,@dimensione)";
            c.Parameters.AddWithValue("@contoid", m.Contoid); c.Parameters.AddWithValue("@cartellaid", m.Cartellaid);
            c.Parameters.AddWithValue("@uid", m.Uid); c.Parameters.AddWithValue("@messageid", m.Messageid);
            c.Parameters.AddWithValue("@mittente", m.Mittente); c.Parameters.AddWithValue("@destinatari", m.Destinatari);
            c.Parameters.AddWithValue("@cc", m.Cc); c.Parameters.AddWithValue("@oggetto", m.Oggetto);
            c.Parameters.AddWithValue("@dataora", m.Dataora); c.Parameters.AddWithValue("@letto", m.Letto ? 1 : 0);
            c.Parameters.AddWithValue("@contrassegnato", m.Contrassegnato ? 1 : 0);
            c.Parameters.AddWithValue("@conallegati", m.Conallegati ? 1 : 0);
            c.Parameters.AddWithValue("@anteprima", m.Anteprima); c.Parameters.AddWithValue("@corpotesto", m.Corpotesto);
            c.Parameters.AddWithValue("@corpohtml", m.Corpohtml); c.Parameters.AddWithValue("@scaricato", m.Scaricato ? 1 : 0);
            c.Parameters.AddWithValue("@dimensione", m.Dimensione);
            if (c.ExecuteNonQuery() > 0) inserito = Ultimoidinseritofnz();
        }
        if (inserito > 0)
        {
            m.Id = inserito;
            using SqliteCommand ricerca = Connessione.CreateCommand();
            // The new message id is used as the docid, which is how Cercaidlocalefnz maps search
            // matches back to messages.
            ricerca.CommandText = "INSERT INTO ricerca(docid,mittente,destinatari,oggetto,corpo) VALUES(@docid,@mittente,@destinatari,@oggetto,@corpo)";
            ricerca.Parameters.AddWithValue("@docid", inserito); ricerca.Parameters.AddWithValue("@mittente", m.Mittente);
            ricerca.Parameters.AddWithValue("@destinatari", m.Destinatari + " " + m.Cc);
            ricerca.Parameters.AddWithValue("@oggetto", m.Oggetto); ricerca.Parameters.AddWithValue("@corpo", m.Corpotesto);
            ricerca.ExecuteNonQuery();
        }
        return inserito;
    }

    // Aggiorna il corpo di un messaggio e lo marca come scaricato.
    // Aggiorna anche il testo indicizzato per la ricerca, così anche i messaggi
    // scaricati on demand (non visti per intero alla sincronizzazione) risultano trovabili.
    internal void Aggiornacorpofnz(long id, string testo, string html, string anteprima, bool conallegati)
    {
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            // scaricato becomes 1 whatever it was before. Only the indexed corpo is replaced
            // below; the indexed sender, recipients and subject stay.
            c.CommandText = "UPDATE messaggi SET corpotesto=@testo, corpohtml=@html, anteprima=@anteprima, conallegati=@conallegati, scaricato=1 WHERE id=@id";
            c.Parameters.AddWithValue("@testo", testo); c.Parameters.AddWithValue("@html", html);
            c.Parameters.AddWithValue("@anteprima", anteprima); c.Parameters.AddWithValue("@conallegati", conallegati ? 1 : 0);
            c.Parameters.AddWithValue("@id", id); c.ExecuteNonQuery();
        }
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "UPDATE ricerca SET corpo=@corpo WHERE docid=@docid";
            c.Parameters.AddWithValue("@corpo", testo); c.Parameters.AddWithValue("@docid", id); c.ExecuteNonQuery();
        }
    }

    internal Messaggio Messaggioperidfnz(long id)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT * FROM messaggi WHERE id=@id"; c.Parameters.AddWithValue("@id", id);
        using SqliteDataReader r = c.ExecuteReader();
        return r.Read() ? ArchivioAccessoCampi.Messaggiodacursorefnz(r) : null;
    }

    // Cerca il messaggio locale con un dato UID IMAP in una cartella, senza leggerne il corpo
    // (è molto più veloce di Messaggioperidfnz durante la sincronizzazione: le righe sono
    // grandi soprattutto per via del corpo html).
    internal Messaggio Messaggioperuidfnz(long cartellaid, long uid)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        // Same columns as Campimessaggio, leaving out corpotesto and corpohtml.
        c.CommandText = "SELECT id,contoid,cartellaid,uid,messageid,mittente,destinatari,cc,oggetto,dataora,letto,contrassegnato,conallegati,anteprima,scaricato,dimensione FROM messaggi WHERE cartellaid=@cartellaid AND uid=@uid";
        c.Parameters.AddWithValue("@cartellaid", cartellaid); c.Parameters.AddWithValue("@uid", uid);
        using SqliteDataReader r = c.ExecuteReader();
        return r.Read() ? ArchivioAccessoCampi.Messaggiodacursorefnz(r) : null;
    }

    // Colonne dei messaggi senza il corpo, per gli elenchi.
    private const string Campimessaggio = "id,contoid,cartellaid,uid,messageid,mittente,destinatari,cc,oggetto,dataora,letto,contrassegnato,conallegati,anteprima,scaricato,dimensione";

    private List<Messaggio> Elencadaqueryfnz(string sql, params object[] argomenti)
    {
        List<Messaggio> lista = new List<Messaggio>();
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = sql;
        // Arguments bind by position as @a0, @a1 and so on, the names the callers write into their
        // SQL.
        for (int i = 0; i < argomenti.Length; i++) c.Parameters.AddWithValue("@a" + i, argomenti[i]);
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(ArchivioAccessoCampi.Messaggiodacursorefnz(r));
        return lista;
    }

    internal List<Messaggio> Elencamessaggifnz(long cartellaid, int limite, int scostamento)
    {
        return Elencadaqueryfnz($"SELECT {Campimessaggio} FROM messaggi WHERE cartellaid=@a0 ORDER BY dataora DESC LIMIT {limite} OFFSET {scostamento}", cartellaid);
    }

    // Messaggi della cartella non ancora scaricati per intero (anche oltre il limite di visualizzazione).
    internal List<Messaggio> Elencamessagginonscaricatifnz(long cartellaid)
    {
        // No limit: every row with scaricato 0 is returned, newest first.
        return Elencadaqueryfnz($"SELECT {Campimessaggio} FROM messaggi WHERE cartellaid=@a0 AND scaricato=0 ORDER BY dataora DESC", cartellaid);
    }

    internal List<Messaggio> Elencacontrassegnatifnz(long cartellaid, int limite)
    {
        return Elencadaqueryfnz($"SELECT {Campimessaggio} FROM messaggi WHERE cartellaid=@a0 AND contrassegnato=1 ORDER BY dataora DESC LIMIT {limite}", cartellaid);
    }

    // Contatti a cui si è scritto almeno una volta, ordinati per numero di invii decrescente.
    internal List<Contatto> Indirizzipiuusatifnz(int limite)
    {
        List<Contatto> lista = new List<Contatto>();
        using SqliteCommand c = Connessione.CreateCommand();
        // Only contacts with numeroinvii above 0 are returned, highest count first, capped at
        // limite.
        c.CommandText = "SELECT id, indirizzo, nome, provenienza, ultimouso, numeroinvii FROM contatti WHERE numeroinvii > 0 ORDER BY numeroinvii DESC LIMIT @limite";
        c.Parameters.AddWithValue("@limite", limite);
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(ArchivioAccessoCampi.Contattodacursorefnz(r));
        return lista;
    }

    // Aggiunge o aggiorna il contatto e ne incrementa il conteggio degli invii.
    internal void Incrementafrequenzainviofnz(string indirizzo, string nome)
    {
        Salvaorecuperacontattofnz(indirizzo, nome, "locale");
        using SqliteCommand c = Connessione.CreateCommand();
        // The increment matches the contact by the address exactly as passed; nothing here trims
        // or lowercases it.
        c.CommandText = "UPDATE contatti SET numeroinvii = numeroinvii + 1 WHERE indirizzo=@indirizzo";
        c.Parameters.AddWithValue("@indirizzo", indirizzo);
        c.ExecuteNonQuery();
    }

    internal void Eliminacontattofnz(long id)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "DELETE FROM contatti WHERE id=@id"; c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    // Salva un contatto dalla schermata manuale. Inserisce se id=0, altrimenti aggiorna;
    // le associazioni ai conti vengono sostituite con quelle indicate.
    // Restituisce "" se tutto corretto, oppure un messaggio d'errore da mostrare.
    internal string Salvacontattomanualefnz(long id, string indirizzo, string nome, List<long> contiid)
    {
        string indir = indirizzo.Trim().ToLowerInvariant();
        if (indir.Length == 0) return "Indirizzo obbligatorio.";
        if (!Rubrica.Indirizzovalidofnz(indir)) return "Indirizzo non valido.";
        // The address is UNIQUE: one already held by another contact is refused here, not by the database.
        using (SqliteCommand esistente = Connessione.CreateCommand())
        {
            // id<>@id excludes the contact being edited. For a new contact id is 0, which no row
            // has, so any row holding the address counts.
            esistente.CommandText = "SELECT COUNT(*) FROM contatti WHERE indirizzo=@indirizzo AND id<>@id";
            esistente.Parameters.AddWithValue("@indirizzo", indir);
            esistente.Parameters.AddWithValue("@id", id);
            if (Convert.ToInt64(esistente.ExecuteScalar()) > 0) return "Indirizzo gia' presente in rubrica.";
        }
        // Both the insert and the update set provenienza to 'manuale' and ultimouso to now.
        long risultato = id;
        if (id == 0)
        {
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "INSERT INTO contatti(indirizzo, nome, provenienza, ultimouso) VALUES(@indirizzo,@nome,@provenienza,@ultimouso)";
            c.Parameters.AddWithValue("@indirizzo", indir);
            c.Parameters.AddWithValue("@nome", nome.Trim());
            c.Parameters.AddWithValue("@provenienza", "manuale");
            c.Parameters.AddWithValue("@ultimouso", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            c.ExecuteNonQuery();
            risultato = Ultimoidinseritofnz();
        }
        else
        {
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "UPDATE contatti SET indirizzo=@indirizzo, nome=@nome, provenienza=@provenienza, ultimouso=@ultimouso WHERE id=@id";
            c.Parameters.AddWithValue("@indirizzo", indir);
            c.Parameters.AddWithValue("@nome", nome.Trim());
            c.Parameters.AddWithValue("@provenienza", "manuale");
            c.Parameters.AddWithValue("@ultimouso", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            c.Parameters.AddWithValue("@id", id);
            c.ExecuteNonQuery();
        }
        // The account links are replaced for the saved id in either branch, after the contact row
        // exists.
        Sostituisciassociazionicontattofnz(risultato, contiid);
        return "";
    }
}
