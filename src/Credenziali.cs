/*
 * Supplies the credentials an account connects with, and the network handling around them.
 * Passwordcontofnz either decrypts a stored password or, for Microsoft OAuth2 accounts, calls
 * Tokenaccessovalidofnz, which renews the access token through Rinnovatokenmsfnz and
 * Eseguirichiestatokenmsfnz when it is near expiry. First sign-in starts with
 * Costruisciurlautorizzazionemsfnz, whose returned state and PKCE verifier must be kept until
 * Scambiacodicetokenmsfnz redeems the code. Eseguiconriprovefnz retries any work with doubling
 * pauses, and Traducierrorefnz turns exceptions into Italian messages for the user. Both retry
 * loops and token renewal write to one JSON log file through Registralogfnz, which is serialized
 * by a single lock.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MailKit.Security;

namespace PrileRix;

/// Credenziali e rete: password dell'account, rinnovo dei token OAuth2 Microsoft,
/// tentativi con pausa crescente e log delle procedure.
internal static class Credenziali
{
    /// Cartella dei log: portata accanto ai dati del programma.
    static DirectoryInfo Cartellalogfnz()
    {
        // The folder sits under Archivio.Cartelladatifnz() and is created on demand at every call,
        // so deleting it while the program runs is harmless.
        DirectoryInfo cartella = new(Path.Combine(Archivio.Cartelladatifnz(), "log"));
        if (!cartella.Exists) cartella.Create();
        return cartella;
    }

    /// <summary>
    /// Appends one entry by reading the whole JSON array, adding to it and rewriting the file, all
    /// under the lock so concurrent callers cannot lose each other's entries.
    /// </summary>
    internal static void Registralogfnz(string procedura, string azione, string esito, string dettaglio)
    {
        lock (Glolucchettolog)
        {
            // Any failure inside, including an existing file that cannot be parsed, is swallowed,
            // so logging never throws into the caller's work and the entry is simply dropped.
            try
            {
                DirectoryInfo cartella = Cartellalogfnz();
                FileInfo filelog = new(Path.Combine(cartella.FullName, Glonomefilelog));
                JsonArray registri = filelog.Exists ? JsonNode.Parse(File.ReadAllText(filelog.FullName, Encoding.UTF8), default, default)!.AsArray() : [];
                // The session stamp is fixed at the first write in the process, so every entry
                // from one run shares it and runs can be told apart.
                if (Glosessionelog.Length == 0) Glosessionelog = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
                JsonObject voce = new()
                {
                    ["data_ora"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff"),
                    ["sessione"] = Glosessionelog,
                    ["procedura"] = procedura,
                    ["azione"] = azione,
                    ["esito"] = esito.ToUpperInvariant(),
                    ["dettaglio"] = dettaglio.Length > Glolunghezzamaxdettaglio ? dettaglio.Substring(0, Glolunghezzamaxdettaglio) : dettaglio,
                };
                registri.Add(voce);
                // Only the newest Glovocimaxlog entries are kept, e.g. with 501 entries the loop
                // copies indices 1 to 500. DeepClone is needed because a node already belonging to
                // one JsonArray cannot be added to another.
                if (registri.Count > Glovocimaxlog)
                {
                    JsonArray tenute = [];
                    for (int n = registri.Count - Glovocimaxlog; n < registri.Count; n++) tenute.Add(registri[n]!.DeepClone());
                    registri = tenute;
                }
                // The new content goes to a .tmp file that Move then puts over the log with
                // overwrite, so a crash during the write leaves the previous log intact.
                string filetemp = Path.Combine(cartella.FullName, Glonomefilelog + ".tmp");
                File.WriteAllText(filetemp, registri.ToJsonString(), Encoding.UTF8);
                File.Move(filetemp, filelog.FullName, true);
            }
            catch (Exception)
            {
            }
        }
    }

    /// Password da usare per il collegamento: quella salvata dell'account, oppure un
    /// access token valido (rinnovato in automatico se corto di vita) per gli account
    /// OAuth2 Microsoft.
    internal static async Task<string> Passwordcontofnz(Account a)
    {
        // The comparison is exact and case-sensitive, and any other value falls through to the
        // stored encrypted password.
        if (a.Tipoaccesso == "oauth2microsoft") return await Tokenaccessovalidofnz(a);
        return CifraturaAggancio.Glodecifrafnz(a.Passwordcifrata);
    }

    /// Ripete il blocco `tentativi` volte con pausa crescente e registra ogni errore
    /// nel log.
    internal static async Task<T> Eseguiconriprovefnz<T>(int tentativi, long attesainiziale, long attesamassima, string procedura, Func<Task<T>> blocco)
    {
        // With attesainiziale 2000 and attesamassima 20000, the pauses are 2000, 4000, 8000,
        // 16000, 20000 ms, and no pause follows the last attempt.
        long attesa = attesainiziale;
        // This placeholder is thrown only when tentativi is zero or negative, because then the
        // loop never runs.
        Exception errore = new InvalidOperationException("Nessun tentativo eseguito");
        for (int n = 0; n < tentativi; n++)
        {
            // Cancellation is rethrown at once without logging or retrying; every other exception
            // is logged by type name and retried.
            try { return await blocco(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                errore = e;
                Registralogfnz(procedura, "tentativo " + (n + 1), "errore", e.GetType().Name);
                if (n + 1 < tentativi)
                {
                    await Task.Delay((int)attesa);
                    attesa = Math.Min(attesa * 2, attesamassima);
                }
            }
        }
        throw errore;
    }

    /// Messaggio chiaro per fallimenti tecnici comuni di rete e server.
    internal static string Traducierrorefnz(Exception errore)
    {
        // The checks run in order and the first match wins, so authentication failures take
        // precedence even when the text also mentions a timeout or certificate.
        string tipo = errore.GetType().Name;
        string testo = (errore.Message ?? "").ToLowerInvariant();
        if (errore is AuthenticationException
        || tipo.Contains("Authentication")
        || testo.Contains("authenticat")
        || testo.Contains("invalid credentials")
        || testo.Contains("login failed"))
            return "Accesso rifiutato: indirizzo o password errati. Su Gmail (e Outlook/Yahoo) NON va la password normale dell'account ma una PASSWORD PER APP: attiva la verifica in due passaggi e generane una, poi incollala qui (vedi le istruzioni che compaiono quando aggiungi l'account).";
        if (errore is SocketException s&&s.SocketErrorCode == SocketError.HostNotFound || testo.Contains("unable to resolve") || testo.Contains("no such host")) return "Server non raggiungibile: controlla la connessione di rete e il nome del server.";
        if (errore is TimeoutException || tipo.Contains("Timeout") || testo.Contains("timed out"))
            return "Il server non risponde in tempo: riprova piu' tardi.";
        if (errore is SocketException ss&&ss.SocketErrorCode == SocketError.ConnectionRefused || testo.Contains("connection refused")) return "Connessione rifiutata: controlla porta e tipo di sicurezza.";
        if (errore is SslHandshakeException || tipo.Contains("Ssl") || testo.Contains("certificate") || testo.Contains("handshake")) return "Errore di sicurezza nella connessione: controlla porta e tipo di sicurezza.";
        if (tipo.Contains("FolderNotFound")
        || tipo.Contains("MessageNotFound"))
            return "Elemento non piu' presente sul server.";
        if (tipo.Contains("CommandException")
        || tipo.Contains("SendFailed"))
            return "Invio non riuscito: controlla i destinatari.";
        // IOException is checked late because the more specific socket, timeout and TLS cases
        // above are tested first.
        if (errore is IOException) return "Errore di rete: riprova.";
        string? dettaglio = errore.Message ?? errore.InnerException?.Message;
        if (string.IsNullOrWhiteSpace(dettaglio)) return "Operazione non riuscita. Riprova.";
        // Any other message is cut to its first 300 characters.
        return "Invio non riuscito: " + (dettaglio.Length > 300 ? dettaglio.Substring(0, 300) : dettaglio);
    }

    /// Verificatore e challenge PKCE (metodo S256) per l'OAuth2 Microsoft.
    internal static (string, string) Generapkcefnz()
    {
        // 64 random bytes give 88 Base64 characters, 86 after the two '=' are trimmed, within
        // PKCE's 43 to 128 limit; the 32-byte SHA-256 challenge becomes 43 characters.
        string v = Base64urlfnz(RandomNumberGenerator.GetBytes(64));
        string c = Base64urlfnz(SHA256.HashData(Encoding.UTF8.GetBytes(v)));
        return (v, c);
    }

    static string Base64urlfnz(byte[] dati)
    {
        // Base64url per RFC 4648: '+' and '/' become '-' and '_' and padding is dropped, so the
        // value can go into a URL unescaped.
        return Convert.ToBase64String(dati).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// Prepara l'indirizzo dell'autorizzazione Microsoft.
    internal static
        RichiestaAutorizzazioneMs
        Costruisciurlautorizzazionemsfnz(string? scope = null, bool forzanuovoaccesso = false)
    {
        if (scope == null) scope = Glooauthmsscopemail;
        (string v, string c) = Generapkcefnz();
        // The random state is returned as Statoatteso so the caller can compare it with the state
        // echoed on the redirect.
        string stato = Guid.NewGuid().ToString();
        string parametri = "client_id=" +
        Uri.EscapeDataString(
            Glooauthmsclientid)
        + "&response_type=code&redirect_uri=" + Uri.EscapeDataString(Glooauthmsredirecturi)
        + "&response_mode=query&scope=" + Uri.EscapeDataString(scope) + "&state=" + Uri.EscapeDataString(stato)
        + "&code_challenge=" + Uri.EscapeDataString(c) + "&code_challenge_method=S256";
        // prompt=login asks Microsoft to show the sign-in form again instead of reusing an
        // existing session.
        if (forzanuovoaccesso) parametri += "&prompt=login";
        // Only the challenge goes into the URL; the verifier is returned for
        // Scambiacodicetokenmsfnz to prove the same client started the flow.
        return new RichiestaAutorizzazioneMs(Glooauthmsurlautorizza + "?" + parametri, stato, v);
    }

    /// Code di autorizzazione → token OAuth2 Microsoft (access + refresh).
    internal static
        async Task<JsonObject>
        Scambiacodicetokenmsfnz(string codice, string verificatore, string? scope = null)
    {
        if (scope == null) scope = Glooauthmsscopemail;
        return
        await Eseguirichiestatokenmsfnz("client_id=" +
        Uri.EscapeDataString(Glooauthmsclientid)
        + "&grant_type=authorization_code&code=" + Uri.EscapeDataString(codice) +
        "&redirect_uri=" + Uri.EscapeDataString(Glooauthmsredirecturi) + "&code_verifier=" +
        Uri.EscapeDataString(
            verificatore)
        + "&scope=" + Uri.EscapeDataString(scope));
    }

    /// <summary>
    /// Renewal sends no code_verifier or redirect_uri; it defaults to the mail scope like the other
    /// token calls.
    /// </summary>
    internal static async Task<JsonObject> Rinnovatokenmsfnz(string tokenrefresh, string? scope = null)
    {
        if (scope == null) scope = Glooauthmsscopemail;
        return
        await Eseguirichiestatokenmsfnz("client_id=" +
        Uri.EscapeDataString(Glooauthmsclientid)
        + "&grant_type=refresh_token" + "&refresh_token=" + Uri.EscapeDataString(tokenrefresh) +
        "&scope=" + Uri.EscapeDataString(scope));
    }

    /// Un singolo scambio di token, senza limite di tempo proprio: l'attesa la governa
    /// il token di annullamento ricevuto.
    static async Task<JsonObject> Eseguitentativorichiestatokenmsfnz(string corpo, CancellationToken token)
    {
        using HttpClient client = new();
        // The client's own timeout is disabled so the per-attempt CancellationToken is the only
        // time limit.
        client.Timeout = Timeout.InfiniteTimeSpan;
        using StringContent contenuto = new StringContent(corpo, Encoding.UTF8, "application/x-www-form-urlencoded");
        using HttpResponseMessage risposta = await client.PostAsync(Glooauthmsurltoken, contenuto, token);
        // The body is parsed before the status check so an error response's error_description
        // becomes the exception message.
        JsonObject p = JsonNode.Parse(await risposta.Content.ReadAsStringAsync(token), default, default)!.AsObject();
        if (risposta.IsSuccessStatusCode == false) throw new InvalidOperationException(p["error_description"]?.GetValue<string>() ?? "errore token OAuth2 Microsoft");
        return p;
    }

    static async Task<JsonObject> Eseguirichiestatokenmsfnz(string corpo)
    {
        // Worst case is three 20-second attempts plus two 2-second pauses, about 64 seconds before
        // the last error is thrown.
        int tentativimassimi = 3;
        int tempotentativoms = 20000;
        int pausatratentativims = 2000;
        Exception errore = new InvalidOperationException("errore token OAuth2 Microsoft");
        for (int tentativo = 1; tentativo <= tentativimassimi; tentativo++)
        {
            try
            {
                using CancellationTokenSource cts = new CancellationTokenSource(tempotentativoms);
                return await Eseguitentativorichiestatokenmsfnz(corpo, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // A cancellation here comes from this attempt's 20-second token and, unlike in
                // Eseguiconriprovefnz, is retried rather than rethrown.
                errore = new InvalidOperationException("tempo scaduto in attesa di risposta da Microsoft");
                Registralogfnz("Eseguirichiestatokenmsfnz", "tentativo " + tentativo + "/" + tentativimassimi, "timeout", Glooauthmsurltoken);
            }
            catch (Exception e)
            {
                errore = e;
                Registralogfnz("Eseguirichiestatokenmsfnz", "tentativo " + tentativo + "/" + tentativimassimi, "errore", e.GetType().Name + ": " + e.Message);
            }
            if (tentativo < tentativimassimi)
            {
                await Task.Delay(pausatratentativims);
            }
        }
        throw errore;
    }

    /// Access token da usare: quello in cache se non è vicino alla scadenza, altrimenti
    /// rinnovo col refresh token (rotazione del token rispettata).
    internal static async Task<string> Tokenaccessovalidofnz(Account a)
    {
        // With a 60000 ms margin, a token that expires in 45 seconds is renewed, while one with
        // two minutes left is reused.
        long margine = 60000;
        long adesso = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (a.Tokenscadenza > adesso + margine &&
        a.Tokenaccessocifrato.Length > 0)
            return
            CifraturaAggancio.Glodecifrafnz(a.Tokenaccessocifrato);
        string tokenrefresh = CifraturaAggancio.Glodecifrafnz(a.Tokenrefreshcifrato);
        JsonObject p = await Rinnovatokenmsfnz(tokenrefresh);
        string accesso = p["access_token"]!.GetValue<string>();
        // If Microsoft returns no new refresh token, the old one is kept; if it returns one, the
        // old one is replaced.
        string nuovorefresh = p["refresh_token"]?.GetValue<string>() ?? tokenrefresh;
        long durata = p["expires_in"]?.GetValue<long>() ?? 3600;
        a.Tokenaccessocifrato = CifraturaAggancio.Glocifrafnz(accesso);
        a.Tokenrefreshcifrato = CifraturaAggancio.Glocifrafnz(nuovorefresh);
        // Expiry is stored in Unix milliseconds from the time measured before the request, so it
        // errs on the early side; with no expires_in the default gives adesso + 3600000.
        a.Tokenscadenza = adesso + durata * 1000;
        // The account is saved at once so a rotated refresh token is not lost if the program
        // stops. One still being tested (id 0) is not in the archive: its caller saves the tokens.
        if (a.Id != 0) ArchivioAccesso.Archiviofnz().Salvacontofnz(a);
        Registralogfnz("Tokenaccessovalidofnz", "rinnovo token Microsoft", "ok", a.Indirizzo);
        return accesso;
    }

    /// <summary>
    /// Empty until the first log write of the process.
    /// </summary>
    static string Glosessionelog = "";
    /// <summary>
    /// Guards the whole read-modify-write of the log file.
    /// </summary>
    static readonly object Glolucchettolog = new object();
    const string Glonomefilelog = "log_PrileRix.json";
    const int Glovocimaxlog = 500;
    /// dettaglio del log troncato a 1500 caratteri
    const int Glolunghezzamaxdettaglio = 1500;
    internal static string Glooauthmsclientid =
    "00000000-0000-0000-0000-000000000000";
    internal static string Glooauthmsredirecturi = "http://127.0.0.1/";
    /// <summary>
    /// offline_access is the scope that makes Microsoft return a refresh token alongside the access
    /// token.
    /// </summary>
    internal static string Glooauthmsscopemail = "offline_access https://outlook.office.com/IMAP.AccessAsUser.All https://outlook.office.com/SMTP.Send";
    /// Indirizzo del servizio di accesso Microsoft; la variabile d'ambiente PRILERIX_LOGIN_MS, letta all'avvio, lo sostituisce.
    static readonly string Glooauthmsservizio = Environment.GetEnvironmentVariable("PRILERIX_LOGIN_MS") ?? "https://login.microsoftonline.com";
    /// <summary>
    /// Built once at type initialization from Glooauthmsservizio, declared above so it is
    /// initialized first, so later changes to the variable have no effect.
    /// </summary>
    internal static string Glooauthmsurlautorizza = Glooauthmsservizio + "/common/oauth2/v2.0/authorize";
    internal static string Glooauthmsurltoken = Glooauthmsservizio + "/common/oauth2/v2.0/token";
    internal static long Gloattesainiziale = 2000L;
    internal static long Gloattesamassima = 20000L;
}

/// <summary>
/// Carries what a sign-in needs: the URL to open, the state to check on return and the verifier to
/// redeem the code.
/// </summary>
internal class RichiestaAutorizzazioneMs
{
    internal string Url;
    internal string Statoatteso;
    internal string Verificatore;
    internal RichiestaAutorizzazioneMs(string url, string statoatteso, string verificatore)
    {
        this.Url = url;
        this.Statoatteso = statoatteso;
        this.Verificatore = verificatore;
    }
}

/// Chiave crittografica del keyring.
internal class ChiaveCritto
{
    /// <summary>
    /// Text fields and Materialecifrato start empty rather than null, and Tipo starts at
    /// MotoreCifratura.Glostandardpgp.
    /// </summary>
    public string Tipo = MotoreCifratura.Glostandardpgp;
    public long Id;
    public string Impronta = "";
    public string Nome = "";
    public string Indirizzo = "";
    public long Datascadenza;
    public int Livellofiducia;
    public int Privata;
    public byte[] Materialecifrato = [];
}
