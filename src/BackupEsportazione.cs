using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace PrileRix;

//  Copia degli account con le impostazioni e suo ripristino; esportazione dei risultati di ricerca in CSV, pensato
//  per un foglio elettronico, o in SQLite, pensato per un database. Idrata i messaggi uno a uno: meno memoria del
//  caricamento in blocco e una barra che procede per davvero.

internal static class BackupEsportazione
{
    // Cifratura della copia degli account: chiave AESGCM da password o, se assente, da chiave interna
    static byte[] Chiavecopiafnz(string password, byte[] sale)
    {
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), sale,
            Gloiterazionicopia, HashAlgorithmName.SHA256, 32);
    }

    //  Contenuto in chiaro del file di copia degli account: i campi non sensibili degli account e le
    //  impostazioni, in formato leggibile (comporre/leggere queste stringhe non tocca lo stato)
    internal static async Task<JsonObject> Contenutocopiafnz()
    {
        var archivio = ArchivioAccesso.Archiviofnz();
        var conti = new JsonArray();
        foreach (var conto in archivio.Elencacontifnz())
        {
            conti.Add(new JsonObject
            {
                ["id"] = conto.Id, ["nome"] = conto.Nome, ["indirizzo"] = conto.Indirizzo,
                ["imaphost"] = conto.Imaphost, ["imapporta"] = conto.Imapporta, ["imapsicurezza"] = conto.Imapsicurezza,
                ["smtphost"] = conto.Smtphost, ["smtpporta"] = conto.Smtpporta, ["smtpsicurezza"] = conto.Smtpsicurezza,
                ["utente"] = conto.Utente, ["password"] = await Credenziali.Passwordcontofnz(conto),
                ["firma"] = conto.Firma, ["notifiche"] = conto.Notifiche, ["limiteallegati"] = conto.Limiteallegati,
                ["salvainviata"] = conto.Salvainviata, ["suoneriauri"] = conto.Suoneriauri, ["colore"] = conto.Colore,
                ["sincronizzatuttecartelle"] = conto.Sincronizzatuttecartelle
            });
        }
        var impostazioni = new JsonArray();
        foreach (var chiave in Impostazioni.Proprietafnz().Keys)
        {
            impostazioni.Add(new JsonObject { ["k"] = chiave, ["v"] = Impostazioni.Proprietafnz()[chiave] });
        }
        return new JsonObject { ["conti"] = conti, ["impostazioni"] = impostazioni };
    }

    //  Il contenuto del file: cifrato con AESGCM (file protetto dalla password scelta) oppure, se vuota, firmato e
    //  con il contenuto interno cifrato comunque (file non in chiaro)
    internal static async Task<string> Testocopiafnz(string password)
    {
        byte[] sale, iv;
        using (var casuale = RandomNumberGenerator.Create())
        {
            sale = new byte[16];
            casuale.GetBytes(sale);
            iv = new byte[12];
            casuale.GetBytes(iv);
        }
        var daCifrare = Encoding.UTF8.GetBytes((await Contenutocopiafnz()).ToJsonString());
        var cifrato = new byte[daCifrare.Length];
        var tag = new byte[16];
        using (var aesGcm = new AesGcm(Chiavecopiafnz(password.Length == 0 ? Gloparolainternacopia : password, sale), 16))
        {
            aesGcm.Encrypt(iv, daCifrare, cifrato, tag);
        }
        var dati = new byte[cifrato.Length + tag.Length];
        Buffer.BlockCopy(cifrato, 0, dati, 0, cifrato.Length);
        Buffer.BlockCopy(tag, 0, dati, cifrato.Length, tag.Length);
        return new JsonObject
        {
            ["_versione"] = 1, ["_data"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            ["protetto"] = password.Length > 0, ["sale"] = Convert.ToBase64String(sale),
            ["iv"] = Convert.ToBase64String(iv), ["dati"] = Convert.ToBase64String(dati)
        }.ToJsonString();
    }

    internal static string Nomefilecopiafnz()
    {
        return "account_DorlaFenMail_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".json";
    }

    //  Scrive la copia degli account sul file scelto, in UTF8: protetta da password (dura), oppure con la chiave
    //  interna (da tenere al sicuro)
    internal static async Task<EsitoCopia> Salvacopiafnz(string destinazione, string password)
    {
        try
        {
            var testo = await Testocopiafnz(password);
            Directory.CreateDirectory(Path.GetDirectoryName(destinazione)!);
            await File.WriteAllTextAsync(destinazione, testo, Encoding.UTF8);
            return new EsitoCopia(true, "Dati degli account salvati in: " + Path.GetFullPath(destinazione));
        }
        catch (Exception eccezione)
        {
            Credenziali.Registralogfnz("Salvacopiafnz", "salvataggio", "errore", eccezione.GetType().Name);
            return new EsitoCopia(false, "Salvataggio non riuscito.");
        }
    }

    //  True se il file selezionato come copia è protetto da password; false se no; null se non è una copia valida
    internal static bool? Copiaprotettafnz(string origine)
    {
        try
        {
            var radice = JsonNode.Parse(File.ReadAllText(origine, Encoding.UTF8))!.AsObject();
            return radice["protetto"]!.GetValue<bool>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    //  Legge la copia, ne verifica l'integrità e la decifra; un errore o una password errata vengono dal tag di
    //  autenticazione. Il non protetto non richiede password; i conti salvati sostituiscono quelli con lo stesso conto.
    internal static EsitoCopia Ripristinacopiafnz(string origine, string password)
    {
        JsonObject radice;
        try
        {
            radice = JsonNode.Parse(File.ReadAllText(origine, Encoding.UTF8))!.AsObject();
            if (radice["_versione"]?.GetValue<int>() != 1)
            {
                return new EsitoCopia(false, "File non valido o di una versione non supportata.");
            }
            var protetto = radice["protetto"]?.GetValue<bool>() ?? false;
            if (protetto && password.Length == 0)
            {
                return new EsitoCopia(false, "Il file e' protetto: serve la password.");
            }
            var sale = Convert.FromBase64String(radice["sale"]!.GetValue<string>());
            var iv = Convert.FromBase64String(radice["iv"]!.GetValue<string>());
            var dati = Convert.FromBase64String(radice["dati"]!.GetValue<string>());
            var tag = dati.Skip(dati.Length - 16).ToArray();
            var cifrato = dati.Take(dati.Length - 16).ToArray();
            var decifrato = new byte[cifrato.Length];
            try
            {
                using var aesGcm = new AesGcm(Chiavecopiafnz(protetto ? password : Gloparolainternacopia, sale), 16);
                aesGcm.Decrypt(iv, cifrato, tag, decifrato);
            }
            catch (CryptographicException)
            {
                return new EsitoCopia(false, "Password errata o file danneggiato.");
            }
            radice = JsonNode.Parse(Encoding.UTF8.GetString(decifrato))!.AsObject();
        }
        catch (Exception eccezione)
        {
            Credenziali.Registralogfnz("Ripristinacopiafnz", "lettura file", "errore", eccezione.GetType().Name);
            return new EsitoCopia(false, "File non valido o danneggiato.");
        }
        try
        {
            var archivio = ArchivioAccesso.Archiviofnz();
            var mappaconti = new Dictionary<long, long>();
            var contiEsistenti = archivio.Elencacontifnz();
            var ricreati = new List<Account>();
            foreach (var nodo in radice["conti"]!.AsArray())
            {
                var oggetto = nodo!.AsObject();
                var indirizzo = oggetto["indirizzo"]?.GetValue<string>() ?? "";
                var utente = oggetto["utente"]?.GetValue<string>() ?? "";
                var imaphost = oggetto["imaphost"]?.GetValue<string>() ?? "";
                // Corrispondenza sul conto stesso (indirizzo/utente/server) e non sull'id: l'id cambierebbe con gli
                //  account eliminati
                var account = contiEsistenti.FirstOrDefault(c =>
                    string.Equals(c.Indirizzo, indirizzo, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.Utente, utente, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.Imaphost, imaphost, StringComparison.OrdinalIgnoreCase)) ?? new Account();
                account.Nome = oggetto["nome"]?.GetValue<string>() ?? "";
                account.Indirizzo = indirizzo;
                account.Imaphost = imaphost;
                account.Imapporta = oggetto["imapporta"]?.GetValue<int>() ?? 993;
                account.Imapsicurezza = oggetto["imapsicurezza"]?.GetValue<string>() ?? "SSL";
                account.Smtphost = oggetto["smtphost"]?.GetValue<string>() ?? "";
                account.Smtpporta = oggetto["smtpporta"]?.GetValue<int>() ?? 465;
                account.Smtpsicurezza = oggetto["smtpsicurezza"]?.GetValue<string>() ?? "SSL";
                account.Utente = utente;
                account.Passwordcifrata = CifraturaAggancio.Glocifrafnz(oggetto["password"]?.GetValue<string>() ?? "");
                account.Firma = oggetto["firma"]?.GetValue<string>() ?? "";
                account.Notifiche = oggetto["notifiche"]?.GetValue<int>() ?? 1;
                account.Limiteallegati = oggetto["limiteallegati"]?.GetValue<long>() ?? 0L;
                account.Salvainviata = oggetto["salvainviata"]?.GetValue<bool>() ?? true;
                account.Suoneriauri = oggetto["suoneriauri"]?.GetValue<string>() ?? "";
                account.Colore = oggetto["colore"]?.GetValue<int>() ?? 0;
                account.Sincronizzatuttecartelle = oggetto["sincronizzatuttecartelle"]?.GetValue<bool>() ?? true;
                mappaconti[oggetto["id"]?.GetValue<long>() ?? 0] = archivio.Salvacontofnz(account);
                ricreati.Add(account);
            }
            foreach (var nodo in radice["impostazioni"]!.AsArray())
            {
                var oggetto = nodo!.AsObject();
                var chiave = oggetto["k"]!.GetValue<string>();
                // Le impostazioni per-conto vanno riagganciate agli id nuovi dei conti
                var posizioneSuffisso = chiave.LastIndexOf(Glosuffissoconto, StringComparison.Ordinal);
                if (posizioneSuffisso > 0)
                {
                    if (!long.TryParse(chiave[(posizioneSuffisso + Glosuffissoconto.Length)..], out var vecchioId)
                        || !mappaconti.TryGetValue(vecchioId, out var idNuovo))
                    {
                        continue;
                    }
                    chiave = chiave[..posizioneSuffisso] + Glosuffissoconto + idNuovo;
                }
                Impostazioni.Proprietafnz()[chiave] = oggetto["v"]!.GetValue<string>();
            }
            // Salva e ricarica le impostazioni e rimette in sincronizzazione gli account importati
            Impostazioni.Salvaproprietafnz();
            Impostazioni.Caricaimpostazionifnz();
            Sincronizzazione.Gloaggiornamento++;
            return new EsitoCopia(true, "Ripristinati " + ricreati.Count + " account con le loro impostazioni.");
        }
        catch (Exception eccezione)
        {
            Credenziali.Registralogfnz("Ripristinacopiafnz", "ripristino", "errore", eccezione.GetType().Name);
            return new EsitoCopia(false, "Ripristino non riuscito.");
        }
    }

    internal static string Csvescapafnz(string campo)
    {
        if (!campo.Contains(';') && !campo.Contains('"') && !campo.Contains('\n') && !campo.Contains('\r'))
        {
            return campo;
        }
        return "\"" + campo.Replace("\"", "\"\"") + "\"";
    }

    //  Una cella che comincia con un carattere che il foglio elettronico leggerebbe come formula viene preceduta
    //  dall'apostrofo, cosi' resta testo
    private static string Csvcellafnz(string campo)
    {
        if (campo.Length > 0 && "=+-@\t\r".IndexOf(campo[0]) >= 0)
        {
            return "'" + campo;
        }
        return campo;
    }

    //  Esporta in CSV: intestazione di colonne e un messaggio per riga; il contenuto completo di ogni messaggio
    //  viene preso al momento
    internal static async Task Esportacsvfnz(List<Messaggio> elenco, Stream uscita)
    {
        // Byte order mark: cosi' il foglio elettronico riconosce l'UTF8
        var intestazione = new byte[] { 0xEF, 0xBB, 0xBF };
        await uscita.WriteAsync(intestazione, 0, intestazione.Length);
        var scrittore = new StreamWriter(uscita, new UTF8Encoding(false), 4096, leaveOpen: true);
        var archivio = ArchivioAccesso.Archiviofnz();
        // Separatore esplicito nella prima riga: in italiano Excel si aspetterebbe la virgola, e senza questa riga
        //  tutto finirebbe in una colonna
        await scrittore.WriteAsync("sep=;\r\n");
        await scrittore.WriteAsync(string.Join(";", new[]
        {
            "account", "cartella", "data", "mittente", "destinatari", "cc", "oggetto", "letta", "allegati", "uid", "messageid", "corpo"
        }) + "\r\n");
        for (var posizione = 0; posizione < elenco.Count; posizione++)
        {
            if (Stampa.Glostampafermarichiesta) break;
            Stampa.Glostampaprogressovivo = elenco.Count == 0 ? 0 : posizione * 100 / elenco.Count;
            var messaggio = await AzioniMessaggio.Messaggiocompletoperidfnz(elenco[posizione].Id);
            if (messaggio == null) continue;
            var conto = archivio.Contoperidfnz(messaggio.Contoid);
            var cartella = archivio.Cartellaperidfnz(messaggio.Cartellaid);
            var campi = new[]
            {
                conto?.Nome ?? "", cartella?.Nomevisibile ?? "", Stampa.Formatadatalungafnz(messaggio.Dataora),
                messaggio.Mittente, messaggio.Destinatari, messaggio.Cc, messaggio.Oggetto,
                messaggio.Letto ? "si" : "no", messaggio.Conallegati ? "si" : "no",
                messaggio.Uid.ToString(), messaggio.Messageid, messaggio.Corpotesto
            };
            await scrittore.WriteAsync(string.Join(";", campi.Select(c => Csvescapafnz(Csvcellafnz(c)))) + "\r\n");
        }
        await scrittore.FlushAsync();
    }

    //  Esporta in SQLite: un database con una tabella risultati riempita su un file temporaneo, versato poi nel
    //  file scelto
    internal static async Task Esportasqlitefnz(List<Messaggio> elenco, Stream uscita)
    {
        var temporaneo = Path.GetTempFileName();
        try
        {
            var archivio = ArchivioAccesso.Archiviofnz();
            using (var connessione = new SqliteConnection("Data Source=" + temporaneo))
            {
                connessione.Open();
                using (var creazione = connessione.CreateCommand())
                {
                    creazione.CommandText = "CREATE TABLE risultati (account TEXT, cartella TEXT, data TEXT, mittente TEXT, " +
                        "destinatari TEXT, cc TEXT, oggetto TEXT, letta INTEGER, allegati INTEGER, uid INTEGER, " +
                        "messageid TEXT, corpo TEXT)";
                    creazione.ExecuteNonQuery();
                }
                using (var transazione = connessione.BeginTransaction())
                {
                    using (var inserimento = connessione.CreateCommand())
                    {
                        inserimento.CommandText = "INSERT INTO risultati (account, cartella, data, mittente, " +
                            "destinatari, cc, oggetto, letta, allegati, uid, messageid, corpo) VALUES " +
                            "(@account,@cartella,@data,@mittente,@destinatari,@cc,@oggetto,@letta,@allegati,@uid,@messageid,@corpo)";
                        for (var posizione = 0; posizione < elenco.Count; posizione++)
                        {
                            if (Stampa.Glostampafermarichiesta) break;
                            Stampa.Glostampaprogressovivo = elenco.Count == 0 ? 0 : posizione * 100 / elenco.Count;
                            var messaggio = await AzioniMessaggio.Messaggiocompletoperidfnz(elenco[posizione].Id);
                            if (messaggio == null) continue;
                            var conto = archivio.Contoperidfnz(messaggio.Contoid);
                            var cartella = archivio.Cartellaperidfnz(messaggio.Cartellaid);
                            inserimento.Parameters.Clear();
                            inserimento.Parameters.AddWithValue("@account", conto?.Nome ?? "");
                            inserimento.Parameters.AddWithValue("@cartella", cartella?.Nomevisibile ?? "");
                            inserimento.Parameters.AddWithValue("@data", Stampa.Formatadatalungafnz(messaggio.Dataora));
                            inserimento.Parameters.AddWithValue("@mittente", messaggio.Mittente);
                            inserimento.Parameters.AddWithValue("@destinatari", messaggio.Destinatari);
                            inserimento.Parameters.AddWithValue("@cc", messaggio.Cc);
                            inserimento.Parameters.AddWithValue("@oggetto", messaggio.Oggetto);
                            inserimento.Parameters.AddWithValue("@letta", messaggio.Letto ? 1 : 0);
                            inserimento.Parameters.AddWithValue("@allegati", messaggio.Conallegati ? 1 : 0);
                            inserimento.Parameters.AddWithValue("@uid", messaggio.Uid);
                            inserimento.Parameters.AddWithValue("@messageid", messaggio.Messageid);
                            inserimento.Parameters.AddWithValue("@corpo", messaggio.Corpotesto);
                            inserimento.ExecuteNonQuery();
                        }
                    }
                    transazione.Commit();
                }
            }
            // Il collegamento resta nel pool del provider: chiuderlo non basta a rilasciare il file, va svuotato il pool
            SqliteConnection.ClearPool(new SqliteConnection("Data Source=" + temporaneo));
            using var lettura = File.OpenRead(temporaneo);
            await lettura.CopyToAsync(uscita);
        }
        finally
        {
            try { File.Delete(temporaneo); } catch (Exception) { }
        }
    }

    internal static string Gloparolainternacopia = "DorlaFenMail-copia-account-interna";
    internal static int Gloiterazionicopia = 150000;
    internal static string Glosuffissoconto = "_conto";
}
