/*
 * Reads and writes the message, attachment, verdict, folder, draft, pending-action and
 * scheduled-send rows of the SQLite archive, as well as the semaforo column. Each method runs its
 * own command on the calling thread's Connessione. Message lists go through Elencadaqueryfnz with
 * the body-less Campimessaggio columns, while single lookups read whole rows. Message and folder
 * deletes clear the ricerca full-text rows and the per-message attachment directory by hand before
 * removing the rows, because neither is tied to messaggi by a foreign key; the other child rows go
 * by ON DELETE CASCADE. A moved message gets a negative uid until Inseriscimessaggiofnz meets its
 * messageid in that folder and writes the real uid.
 */
using Microsoft.Data.Sqlite;

namespace PrileRix;

partial class ArchivioDb
{
    // Elenco dei messaggi della posta in arrivo di tutti i conti (per la vista unificata)
    internal List<Messaggio> Elencamessaggiunificatifnz(int limite, int scostamento)
    {
        // The limit applies after sorting the INBOX folders of every account together. With limite
        // 50 and scostamento 100, the result is the 101st to 150th newest message.
        return Elencadaqueryfnz($"SELECT {Campimessaggio} FROM messaggi WHERE cartellaid IN (SELECT id FROM cartelle WHERE tipo='INBOX') " +
            $"ORDER BY dataora DESC LIMIT {limite} OFFSET {scostamento}");
    }

    // Messaggi completi nell'ordine degli id indicati (quelli non trovati vengono saltati).
    internal List<Messaggio> Elencamessaggiperidfnz(List<long> ids)
    {
        // Runs one full-row lookup per id, so the result keeps the caller's order and includes the
        // body. An id with no row is skipped: ids [7, 99, 3] with no row 99 give two messages, 7
        // then 3.
        List<Messaggio> lista = new List<Messaggio>();
        foreach (long id in ids)
        {
            Messaggio m = Messaggioperidfnz(id);
            if (m != null) lista.Add(m);
        }
        return lista;
    }

    internal List<Messaggio> Elencamessaggiliteperidfnz(List<long> ids)
    {
        // Recupero in una sola query dei messaggi indicati, senza il corpo,
        // in ordine di data decrescente.
        if (ids.Count == 0) return new List<Messaggio>();
        // The long ids are joined as literal text, so [5, 9] becomes "5,9". A repeated id still
        // matches its row only once, and the caller's order is replaced by newest first. An empty
        // list returns above without running a query.
        string elenco = string.Join(",", ids);
        return Elencadaqueryfnz($"SELECT {Campimessaggio} FROM messaggi WHERE id IN ({elenco}) ORDER BY dataora DESC");
    }

    /// <summary>
    /// Counts only archived rows of this folder with letto 0. A folder with no rows, or an unknown
    /// id, gives 0.
    /// </summary>
    internal int Contanonlettifnz(long cartellaid)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT COUNT(*) FROM messaggi WHERE cartellaid=@id AND letto=0";
        c.Parameters.AddWithValue("@id", cartellaid);
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>
    /// Same counting as the unread total, on contrassegnato 1 instead.
    /// </summary>
    internal int Contacontrassegnatifnz(long cartellaid)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT COUNT(*) FROM messaggi WHERE cartellaid=@id AND contrassegnato=1";
        c.Parameters.AddWithValue("@id", cartellaid);
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>
    /// Only the local row changes. The flag is stored as 1 or 0, the values the count queries above
    /// compare with.
    /// </summary>
    internal void Impostalettolocalefnz(long id, bool letto)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "UPDATE messaggi SET letto=@letto WHERE id=@id";
        c.Parameters.AddWithValue("@letto", letto ? 1 : 0); c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    internal void Impostacontrassegnolocalefnz(long id, bool contrassegnato)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "UPDATE messaggi SET contrassegnato=@contrassegnato WHERE id=@id";
        c.Parameters.AddWithValue("@contrassegnato", contrassegnato ? 1 : 0); c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    internal void Eliminamessaggiolocalefnz(long id)
    {
        // Order matters here. The attachment directory and the ricerca row go first because
        // neither is linked to messaggi by a foreign key, so deleting the messaggi row alone would
        // leave them behind. The DELETE on messaggi then cascades to that message's allegati and
        // verdetti rows.
        Eliminafileallegatifnz(id);
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "DELETE FROM ricerca WHERE docid=@id"; c.Parameters.AddWithValue("@id", id); c.ExecuteNonQuery();
        }
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "DELETE FROM messaggi WHERE id=@id"; c.Parameters.AddWithValue("@id", id); c.ExecuteNonQuery();
        }
    }

    internal void Spostamessaggiolocalefnz(long id, long cartellaiddestinazione)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        // The uid is set to the negated row id, so id 42 gets uid -42. The value is unique, so
        // UNIQUE(cartellaid, uid) in the destination folder cannot clash. It is also negative, so
        // queries filtered on uid>0 skip the row until Inseriscimessaggiofnz finds the same
        // messageid there and writes the real uid.
        c.CommandText = "UPDATE messaggi SET cartellaid=@cartellaid, uid=@uid WHERE id=@id";
        c.Parameters.AddWithValue("@cartellaid", cartellaiddestinazione); c.Parameters.AddWithValue("@uid", -id);
        c.Parameters.AddWithValue("@id", id); c.ExecuteNonQuery();
    }

    // ---------- Allegati ----------
    internal void Salvaallegatifnz(long messaggioid, List<Allegato> lista)
    {
        // The message's attachment list is replaced, not merged: the old rows are deleted, then
        // each item is inserted and its Id and Messaggioid are written back onto the passed
        // objects. An empty list leaves the message with no attachment rows.
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "DELETE FROM allegati WHERE messaggioid=@id"; c.Parameters.AddWithValue("@id", messaggioid); c.ExecuteNonQuery();
        }
        foreach (Allegato a in lista)
        {
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "INSERT INTO allegati(messaggioid,nome,tipomime,dimensione,percorsoparte,percorsolocale) VALUES(@messaggioid,@nome,@tipomime,@dimensione,@percorsoparte,@percorsolocale)";
            c.Parameters.AddWithValue("@messaggioid", messaggioid); c.Parameters.AddWithValue("@nome", a.Nome);
            c.Parameters.AddWithValue("@tipomime", a.Tipomime); c.Parameters.AddWithValue("@dimensione", a.Dimensione);
            c.Parameters.AddWithValue("@percorsoparte", a.Percorsoparte); c.Parameters.AddWithValue("@percorsolocale", a.Percorsolocale);
            c.ExecuteNonQuery();
            a.Id = Ultimoidinseritofnz(); a.Messaggioid = messaggioid;
        }
    }

    internal List<Allegato> Elencaallegatifnz(long messaggioid)
    {
        List<Allegato> lista = new List<Allegato>();
        using SqliteCommand c = Connessione.CreateCommand();
        // Columns are looked up by name, so the column order of SELECT * does not matter. NULL
        // text columns become "", while id, messaggioid and dimensione are read as integers.
        c.CommandText = "SELECT * FROM allegati WHERE messaggioid=@id ORDER BY id"; c.Parameters.AddWithValue("@id", messaggioid);
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(new Allegato { Id = r.GetInt64(r.GetOrdinal("id")), Messaggioid = r.GetInt64(r.GetOrdinal("messaggioid")), Nome = r.IsDBNull(r.GetOrdinal("nome")) ? "" : r.GetString(r.GetOrdinal("nome")), Tipomime = r.IsDBNull(r.GetOrdinal("tipomime")) ? "" : r.GetString(r.GetOrdinal("tipomime")), Dimensione = r.GetInt64(r.GetOrdinal("dimensione")), Percorsoparte = r.IsDBNull(r.GetOrdinal("percorsoparte")) ? "" : r.GetString(r.GetOrdinal("percorsoparte")), Percorsolocale = r.IsDBNull(r.GetOrdinal("percorsolocale")) ? "" : r.GetString(r.GetOrdinal("percorsolocale")) });
        return lista;
    }

    internal void Impostapercorsoallegatofnz(long id, string percorso)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        // Records where the attachment file was written on disk. An unknown id updates nothing.
        c.CommandText = "UPDATE allegati SET percorsolocale=@percorso WHERE id=@id"; c.Parameters.AddWithValue("@percorso", percorso); c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    // ---------- Verdetti del Giudizio ----------
    internal void Salvaverdettofnz(long messaggioid, Verdetto v)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        // This is an upsert keyed on messaggioid, which is UNIQUE in verdetti, so a second verdict
        // for the same message overwrites the first. Motivi are stored joined by '|', so ["a",
        // "b"] becomes "a|b". dataora is the save time in Unix milliseconds, not the message date.
        c.CommandText = "INSERT INTO verdetti(messaggioid,livello,modalita,motivi,dataora) VALUES(@messaggioid,@livello,@modalita,@motivi,@dataora) ON CONFLICT(messaggioid) DO UPDATE SET livello=@livello, modalita=@modalita, motivi=@motivi, dataora=@dataora";
        c.Parameters.AddWithValue("@messaggioid", messaggioid);
        c.Parameters.AddWithValue("@livello", v.Livello);
        c.Parameters.AddWithValue("@modalita", v.Modalita);
        c.Parameters.AddWithValue("@motivi", string.Join("|", v.Motivi));
        c.Parameters.AddWithValue("@dataora", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        c.ExecuteNonQuery();
    }

    internal Verdetto Verdettopermessaggiofnz(long messaggioid)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT livello,modalita,motivi FROM verdetti WHERE messaggioid=@messaggioid";
        c.Parameters.AddWithValue("@messaggioid", messaggioid);
        using SqliteDataReader r = c.ExecuteReader();
        // No row means no verdict, and null is returned rather than an empty Verdetto.
        if (!r.Read()) return null;
        return Verdettodarigafnz(r.GetInt32(0), r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2));
    }

    internal void Eliminaverdettofnz(long messaggioid)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "DELETE FROM verdetti WHERE messaggioid=@messaggioid";
        c.Parameters.AddWithValue("@messaggioid", messaggioid);
        c.ExecuteNonQuery();
    }

    internal Dictionary<long, Verdetto> Verdettipermessaggifnz(List<long> messaggioids)
    {
        Dictionary<long, Verdetto> risultato = new Dictionary<long, Verdetto>();
        if (messaggioids.Count == 0) return risultato;
        // Ids numerici interpolati: niente iniezione (sono long).
        using SqliteCommand c = Connessione.CreateCommand();
        // Duplicate ids are removed before joining. The dictionary only gets keys for messages
        // that have a verdict: for ids [3, 3, 8] with a verdict only on 8, the result holds one
        // entry, keyed 8.
        c.CommandText = "SELECT messaggioid,livello,modalita,motivi FROM verdetti WHERE messaggioid IN (" + string.Join(",", messaggioids.Distinct()) + ")";
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) risultato[r.GetInt64(0)] = Verdettodarigafnz(r.GetInt32(1), r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3));
        return risultato;
    }

    private static Verdetto Verdettodarigafnz(int livello, string modalita, string motivitesto)
    {
        // Reverses the '|' join of Salvaverdettofnz: "a|b" gives ["a", "b"]. An empty text gives
        // an empty list, rather than the one-empty-string list that Split would return.
        return new Verdetto
        {
            Livello = livello,
            Modalita = modalita,
            Motivi = motivitesto.Length == 0 ? new List<string>() : motivitesto.Split('|').ToList()
        };
    }

    // ---------- Cartelle ----------
    internal List<Cartella> Elencacartellefnz(long contoid)
    {
        List<Cartella> lista = new List<Cartella>();
        using SqliteCommand c = Connessione.CreateCommand();
        // Ordered by id, which is the order in which the folders were first saved.
        c.CommandText = "SELECT * FROM cartelle WHERE contoid=@contoid ORDER BY id";
        c.Parameters.AddWithValue("@contoid", contoid);
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(ArchivioAccessoCampi.Cartelladacursorefnz(r));
        return lista;
    }

    internal Cartella Cartellaperidfnz(long id)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT * FROM cartelle WHERE id=@id"; c.Parameters.AddWithValue("@id", id);
        using SqliteDataReader r = c.ExecuteReader();
        return r.Read() ? ArchivioAccessoCampi.Cartelladacursorefnz(r) : null;
    }

    internal void Aggiornatotaleserverfnz(long cartellaid, long totale)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        // Stores the totale passed in. Unlike Contamessaggicartellafnz, nothing here counts rows.
        c.CommandText = "UPDATE cartelle SET totaleserver=@totale WHERE id=@id";
        c.Parameters.AddWithValue("@totale", totale); c.Parameters.AddWithValue("@id", cartellaid);
        c.ExecuteNonQuery();
    }

    // Cartella di riferimento per la tipologia (INBOX/SENT/BOZZE/CESTINO/SPAM)
    internal Cartella Cartellapertipofnz(long contoid, string tipo)
    {
        // Scans the account's folders in id order and returns the first whose tipo matches
        // exactly, with case counting. Returns null if the account has no folder of that type.
        foreach (Cartella c in Elencacartellefnz(contoid)) if (c.Tipo == tipo) return c;
        return null;
    }

    // Numero di messaggi archiviati in una cartella.
    internal int Contamessaggicartellafnz(long cartellaid)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT COUNT(*) FROM messaggi WHERE cartellaid=@id";
        c.Parameters.AddWithValue("@id", cartellaid);
        return Convert.ToInt32(c.ExecuteScalar());
    }

    // UID valido più basso già archiviato in una cartella (0 se nessuno).
    // Utile per la navigazione anche sui messaggi in sola lista (non ancora scaricati).
    internal long Minuidcartellafnz(long cartellaid)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT MIN(uid) FROM messaggi WHERE cartellaid=@id AND uid>0";
        c.Parameters.AddWithValue("@id", cartellaid);
        // MIN over no matching rows yields NULL, which arrives as DBNull and becomes 0. Rows with
        // negative uid are left out by uid>0.
        object r = c.ExecuteScalar();
        return r == null || r is DBNull ? 0 : Convert.ToInt64(r);
    }

    // Inserisce o aggiorna una cartella (per nome sul server). Restituisce l'id.
    internal long Salvacartellafnz(Cartella k)
    {
        // The lookup is by (contoid, nome), the same pair that is UNIQUE in cartelle. 0 means not
        // found, since AUTOINCREMENT ids start at 1.
        long esistente = 0;
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "SELECT id FROM cartelle WHERE contoid=@contoid AND nome=@nome";
            c.Parameters.AddWithValue("@contoid", k.Contoid); c.Parameters.AddWithValue("@nome", k.Nome);
            object r = c.ExecuteScalar();
            if (r != null) esistente = Convert.ToInt64(r);
        }
        if (esistente != 0)
        {
            using SqliteCommand c = Connessione.CreateCommand();
            // An existing folder keeps its uidvalidity, ultimouid, attivasync and totaleserver;
            // only nomevisibile and tipo change.
            c.CommandText = "UPDATE cartelle SET nomevisibile=@nomevisibile, tipo=@tipo WHERE id=@id";
            c.Parameters.AddWithValue("@nomevisibile", k.Nomevisibile); c.Parameters.AddWithValue("@tipo", k.Tipo);
            c.Parameters.AddWithValue("@id", esistente);
            c.ExecuteNonQuery();
            k.Id = esistente;
        }
        else
        {
            using SqliteCommand c = Connessione.CreateCommand();
            // A new folder starts with uidvalidity and ultimouid at 0 and sync turned on. Its id
            // is written back into k and also returned.
            c.CommandText = "INSERT INTO cartelle(contoid,nome,nomevisibile,tipo,uidvalidity,ultimouid,attivasync) VALUES(@contoid,@nome,@nomevisibile,@tipo,0,0,1)";
            c.Parameters.AddWithValue("@contoid", k.Contoid); c.Parameters.AddWithValue("@nome", k.Nome);
            c.Parameters.AddWithValue("@nomevisibile", k.Nomevisibile); c.Parameters.AddWithValue("@tipo", k.Tipo);
            c.ExecuteNonQuery();
            k.Id = Ultimoidinseritofnz();
        }
        return k.Id;
    }

    internal void Aggiornaultimouidfnz(long cartellaid, long uidvalidity, long ultimouid)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        // Both values are written in one statement, so a stored ultimouid and the uidvalidity it
        // belongs to change together.
        c.CommandText = "UPDATE cartelle SET uidvalidity=@uidvalidity, ultimouid=@ultimouid WHERE id=@id";
        c.Parameters.AddWithValue("@uidvalidity", uidvalidity); c.Parameters.AddWithValue("@ultimouid", ultimouid);
        c.Parameters.AddWithValue("@id", cartellaid);
        c.ExecuteNonQuery();
    }

    internal void Impostasincronizzacartellafnz(long cartellaid, bool attiva)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "UPDATE cartelle SET attivasync=@attiva WHERE id=@id";
        c.Parameters.AddWithValue("@attiva", attiva ? 1 : 0); c.Parameters.AddWithValue("@id", cartellaid);
        c.ExecuteNonQuery();
    }

    internal void Eliminacartellafnz(long id)
    {
        // The ricerca rows are removed first, while the subquery can still find the folder's
        // messages. Once the cascade has deleted those messages, their search rows could no longer
        // be located by folder.
        Eseguifnz($"DELETE FROM ricerca WHERE docid IN (SELECT id FROM messaggi WHERE cartellaid={id})");
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            // Ids are gathered and each message's attachment directory is removed. The final
            // DELETE on cartelle then cascades to messaggi and, through them, to allegati and
            // verdetti.
            c.CommandText = "SELECT id FROM messaggi WHERE cartellaid=@id";
            c.Parameters.AddWithValue("@id", id);
            using SqliteDataReader r = c.ExecuteReader();
            List<long> ids = new List<long>();
            while (r.Read()) ids.Add(r.GetInt64(0));
            foreach (long mid in ids) Eliminafileallegatifnz(mid);
        }
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "DELETE FROM cartelle WHERE id=@id"; c.Parameters.AddWithValue("@id", id); c.ExecuteNonQuery();
        }
    }

    // Elimina tutti i messaggi locali di una cartella (tornano dal server alla prossima sincronizzazione).
    internal void Eliminamessaggilocalidicartellafnz(long cartellaid)
    {
        // Ids are read into a list and the reader is closed before any delete. Each message then
        // goes through Eliminamessaggiolocalefnz, which removes its files and ricerca row too; the
        // folder row itself stays.
        List<long> ids = new List<long>();
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "SELECT id FROM messaggi WHERE cartellaid=@id";
            c.Parameters.AddWithValue("@id", cartellaid);
            using SqliteDataReader r = c.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        foreach (long id in ids) Eliminamessaggiolocalefnz(id);
    }

    internal List<IdFlagLocale> Elencoidflagcartellafnz(long cartellaid, int limite)
    {
        List<IdFlagLocale> lista = new List<IdFlagLocale>();
        using SqliteCommand c = Connessione.CreateCommand();
        // Returns only rows with a server uid (uid>0), newest first, capped at limite. With limite
        // 200, a folder of 500 such rows yields its 200 most recent id, uid and flag rows.
        c.CommandText = $"SELECT id, uid, letto, contrassegnato FROM messaggi WHERE cartellaid=@id AND uid>0 ORDER BY dataora DESC LIMIT {limite}";
        c.Parameters.AddWithValue("@id", cartellaid);
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(ArchivioAccessoCampi.Idflaglocaledacursorefnz(r));
        return lista;
    }

    // ---------- Bozze ----------
    internal long Salvabozzafnz(long id, long contoid, string dati)
    {
        // One timestamp serves either branch. Id 0 inserts and returns the new id; any other id
        // updates that row and is returned as given, even if no row had it.
        long adesso = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (id == 0)
        {
            using SqliteCommand c = Connessione.CreateCommand();
            c.CommandText = "INSERT INTO bozze(contoid,dati,modificata) VALUES(@contoid,@dati,@modificata)";
            c.Parameters.AddWithValue("@contoid", contoid); c.Parameters.AddWithValue("@dati", dati); c.Parameters.AddWithValue("@modificata", adesso);
            c.ExecuteNonQuery();
            return Ultimoidinseritofnz();
        }
        else
        {
            using (SqliteCommand c = Connessione.CreateCommand())
            {
                c.CommandText = "UPDATE bozze SET contoid=@contoid, dati=@dati, modificata=@modificata WHERE id=@id";
                c.Parameters.AddWithValue("@contoid", contoid); c.Parameters.AddWithValue("@dati", dati); c.Parameters.AddWithValue("@modificata", adesso);
                c.Parameters.AddWithValue("@id", id);
                c.ExecuteNonQuery();
            }
            return id;
        }
    }

    internal List<BozzaDb> Elencabozzefnz()
    {
        List<BozzaDb> lista = new List<BozzaDb>();
        using SqliteCommand c = Connessione.CreateCommand();
        // Newest modification first. Bozzaperidfnz scans this list, so looking up one draft reads
        // every draft.
        c.CommandText = "SELECT * FROM bozze ORDER BY modificata DESC";
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(new BozzaDb { Id = r.GetInt64(r.GetOrdinal("id")), Contoid = r.GetInt64(r.GetOrdinal("contoid")), Dati = r.IsDBNull(r.GetOrdinal("dati")) ? "" : r.GetString(r.GetOrdinal("dati")), Modificata = r.GetInt64(r.GetOrdinal("modificata")) });
        return lista;
    }

    internal BozzaDb Bozzaperidfnz(long id)
    {
        foreach (BozzaDb b in Elencabozzefnz()) if (b.Id == id) return b;
        return null;
    }

    internal void Eliminabozzafnz(long id)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "DELETE FROM bozze WHERE id=@id"; c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    // ---------- Azioni pendenti ----------
    internal long Accodaazionependentefnz(long contoid, long cartellaid, long uid, string tipo, string destinazionenome, bool valore, long messaggioid)
    {
        // Each queued action stores its creation time and messaggioid, with valore kept as 1 or 0.
        // Elencoazionipendentifnz orders by the returned id, so actions come back in the order
        // they were queued.
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "INSERT INTO azionipendenti(contoid,cartellaid,uid,tipo,destinazionenome,valore,creazione,messaggioid) VALUES(@contoid,@cartellaid,@uid,@tipo,@destinazionenome,@valore,@creazione,@messaggioid)";
            c.Parameters.AddWithValue("@contoid", contoid); c.Parameters.AddWithValue("@cartellaid", cartellaid);
            c.Parameters.AddWithValue("@uid", uid); c.Parameters.AddWithValue("@tipo", tipo);
            c.Parameters.AddWithValue("@destinazionenome", destinazionenome); c.Parameters.AddWithValue("@valore", valore ? 1 : 0);
            c.Parameters.AddWithValue("@creazione", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            c.Parameters.AddWithValue("@messaggioid", messaggioid);
            c.ExecuteNonQuery();
        }
        return Ultimoidinseritofnz();
    }

    internal List<AzionePendente> Elencoazionipendentifnz(long contoid)
    {
        List<AzionePendente> lista = new List<AzionePendente>();
        using SqliteCommand c = Connessione.CreateCommand();
        // Ordered by id, which is insertion order.
        c.CommandText = "SELECT * FROM azionipendenti WHERE contoid=@id ORDER BY id"; c.Parameters.AddWithValue("@id", contoid);
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(ArchivioAccessoCampi.Azionependentedacursorefnz(r));
        return lista;
    }

    internal void Rimuoviazionependentefnz(long id)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "DELETE FROM azionipendenti WHERE id=@id"; c.Parameters.AddWithValue("@id", id); c.ExecuteNonQuery();
    }

    // ---------- Programmate ----------
    // Salva un messaggio programmato per l'invio differito.
    // dati: messaggio preparato per l'invio.
    // datainvio: ora di invio in millisecondi UTC.
    // Restituisce l'id del record inserito.
    internal long Salvaprogrammatafnz(long contoid, long datainvio, string dati)
    {
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            // A new entry starts in the waiting state with 0 attempts, an empty messageid and
            // notificato 0. Only contoid, the send time and dati come from the caller.
            c.CommandText = "INSERT INTO programmate(contoid,datainvio,stato,tentativi,messageid,notificato,dati) VALUES(@contoid,@datainvio,@stato,0,'',0,@dati)";
            c.Parameters.AddWithValue("@contoid", contoid);
            c.Parameters.AddWithValue("@datainvio", datainvio);
            c.Parameters.AddWithValue("@stato", InvioProgrammato.Glostatiinattesa);
            c.Parameters.AddWithValue("@dati", dati);
            c.ExecuteNonQuery();
        }
        return Ultimoidinseritofnz();
    }

    // Restituisce tutti i programmati, ordinati per data invio crescente.
    internal List<Programmata> Elencaprogrammatefnz()
    {
        List<Programmata> lista = new List<Programmata>();
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT * FROM programmate ORDER BY datainvio ASC";
        using SqliteDataReader r = c.ExecuteReader();
        // A NULL stato is read as the waiting state, the same value Salvaprogrammatafnz writes.
        // Notificato is true for any non-zero integer.
        while (r.Read()) lista.Add(new Programmata
        {
            Id = r.GetInt64(r.GetOrdinal("id")),
            Contoid = r.GetInt64(r.GetOrdinal("contoid")),
            Datainvio = r.GetInt64(r.GetOrdinal("datainvio")),
            Stato = r.IsDBNull(r.GetOrdinal("stato")) ? InvioProgrammato.Glostatiinattesa : r.GetString(r.GetOrdinal("stato")),
            Tentativi = r.GetInt32(r.GetOrdinal("tentativi")),
            Messageid = r.IsDBNull(r.GetOrdinal("messageid")) ? "" : r.GetString(r.GetOrdinal("messageid")),
            Notificato = r.GetInt64(r.GetOrdinal("notificato")) != 0,
            Dati = r.IsDBNull(r.GetOrdinal("dati")) ? "" : r.GetString(r.GetOrdinal("dati"))
        });
        return lista;
    }

    internal Programmata Programmataperidfnz(long id)
    {
        // Reads every scheduled row and returns the one with this id, or null if it is gone.
        foreach (Programmata p in Elencaprogrammatefnz()) if (p.Id == id) return p;
        return null;
    }

    internal void Aggiornastatoprogrammatafnz(long id, string stato)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "UPDATE programmate SET stato=@stato WHERE id=@id";
        c.Parameters.AddWithValue("@stato", stato);
        c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    internal void Aggiornamessageidprogrammatafnz(long id, string messageid)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "UPDATE programmate SET messageid=@messageid WHERE id=@id";
        c.Parameters.AddWithValue("@messageid", messageid);
        c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    internal void Aggiornanotificatoprogrammatafnz(long id, bool notificato)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "UPDATE programmate SET notificato=@notificato WHERE id=@id";
        c.Parameters.AddWithValue("@notificato", notificato ? 1 : 0);
        c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    // Aggiorna tentativi, data invio e stato per riprogrammare l'invio.
    internal void Aggiornaretryprogrammatafnz(long id, int tentativi, long nuovadatainvio, string stato)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        // Rescheduling also sets notificato back to 0, so a row moved to a new time can be
        // notified again.
        c.CommandText = "UPDATE programmate SET tentativi=@tentativi, datainvio=@datainvio, stato=@stato, notificato=0 WHERE id=@id";
        c.Parameters.AddWithValue("@tentativi", tentativi);
        c.Parameters.AddWithValue("@datainvio", nuovadatainvio);
        c.Parameters.AddWithValue("@stato", stato);
        c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    // Elimina una programmata dalla tabella.
    internal void Eliminaprogrammatafnz(long id)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "DELETE FROM programmate WHERE id=@id";
        c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    // Semaforo del Giudizio per un messaggio: "" senza segnalazioni, "verde"/"giallo"/"rosso".
    // Serve a colorare l'elenco messaggi senza ricalcolare il GIUDIZIO a ogni riga.
    internal void Impostasemaforofnz(long id, string semaforo)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        // Writes the string as given; nothing here limits it to the listed values.
        c.CommandText = "UPDATE messaggi SET semaforo=@semaforo WHERE id=@id";
        c.Parameters.AddWithValue("@semaforo", semaforo);
        c.Parameters.AddWithValue("@id", id);
        c.ExecuteNonQuery();
    }

    internal string Semaforopermessaggiofnz(long id)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT semaforo FROM messaggi WHERE id=@id";
        c.Parameters.AddWithValue("@id", id);
        using SqliteDataReader r = c.ExecuteReader();
        // Both a missing message and a NULL column return "", the same value as a message with no
        // warnings.
        return r.Read() && !r.IsDBNull(0) ? r.GetString(0) : "";
    }
}
