/*
 * Runs a Microsoft OAuth sign-in through the system browser and a one-shot HTTP listener on a
 * loopback port. Autenticamicrosoftfnz picks a free port and starts the listener on it. It stores
 * the redirect URI in Credenziali, builds the authorization request, opens its URL and waits for a
 * single redirect until the timeout. The redirect's query string is parsed and a short HTML page
 * goes back to the browser. Then error, state and code are checked in that order before the code
 * is exchanged for encrypted tokens with an absolute expiry. The finally block stops and closes
 * the listener whether the exchange succeeds or throws.
 */
using System.Net;
using System.Net.Sockets;

namespace PrileRix
{
    /// <summary>
    /// Result of one sign-in: both tokens already encrypted, plus the expiry as an absolute time.
    /// </summary>
    internal class EsitoAutenticazioneMs
    {
        internal string Tokenaccessocifrato;
        internal string Tokenrefreshcifrato;
        /// <summary>
        /// Unix milliseconds, computed in Autenticamicrosoftfnz as now plus expires_in seconds
        /// times 1000.
        /// </summary>
        internal long Tokenscadenza;

        internal EsitoAutenticazioneMs(string tokenaccessocifrato, string tokenrefreshcifrato, long tokenscadenza)
        {
            Tokenaccessocifrato = tokenaccessocifrato;
            Tokenrefreshcifrato = tokenrefreshcifrato;
            Tokenscadenza = tokenscadenza;
        }
    }

    internal static class AutenticazioneMicrosoft
    {
        /// <summary>
        /// How long the redirect wait lasts: 120000 ms, that is two minutes.
        /// </summary>
        internal static int Glotimeoutautenticazionemsmillis = 120000;

        internal static async Task<EsitoAutenticazioneMs> Autenticamicrosoftfnz(string scope = null)
        {
            // A null scope falls back to the mail scope from Credenziali; the same scope is passed
            // again to the code exchange.
            scope ??= Credenziali.Glooauthmsscopemail;
            int porta = Portaliberafnz();
            string redirecturi = "http://localhost:" + porta + "/";
            HttpListener server = new HttpListener();
            server.Prefixes.Add(redirecturi);
            server.Start();
            // Written to shared static state before the authorization request is built; each new
            // sign-in overwrites it.
            Credenziali.Glooauthmsredirecturi = redirecturi;
            // The request carries the URL to open, the expected state value and the verifier that
            // the code exchange needs later.
            RichiestaAutorizzazioneMs richiesta = Credenziali.Costruisciurlautorizzazionemsfnz(scope, false);
            try
            {
                Tema.Apriurlfnz(richiesta.Url);
                // GetContextAsync accepts just the first incoming request; anything the browser
                // sends after that is not served.
                Task<HttpListenerContext> contestoattesa = server.GetContextAsync();
                // Races the listener against a delay; if the delay wins, the pending context task
                // is left behind and the finally block closes the listener.
                if (await Task.WhenAny(contestoattesa, Task.Delay(Glotimeoutautenticazionemsmillis)) != contestoattesa)
                {
                    Credenziali.Registralogfnz("Autenticamicrosoftfnz", "attesa redirect", "errore", "timeout");
                    throw new InvalidOperationException("Tempo scaduto in attesa del login Microsoft: riprova.");
                }
                // Result does not block here, because WhenAny has already shown this task
                // finished.
                HttpListenerContext contesto = contestoattesa.Result;
                Dictionary<string, string> parametri = Analizzaquerystringfnz(contesto.Request.Url?.Query ?? "");
                // The page depends only on which keys are present, and error is tested before
                // code, so a redirect carrying both shows the cancellation page.
                string pagina = parametri.ContainsKey("error") ? "<html><body>Login annullato o rifiutato. Puoi chiudere questa finestra.</body></html>" : parametri.ContainsKey("code") ? "<html><body>Login completato. Puoi chiudere questa finestra.</body></html>" : "<html><body>Richiesta non riconosciuta.</body></html>";
                byte[] bytespagina = System.Text.Encoding.UTF8.GetBytes(pagina);
                contesto.Response.ContentType = "text/html; charset=utf-8";
                contesto.Response.ContentLength64 = bytespagina.Length;
                // Disposing the output stream completes the response, so the browser has its page
                // before any of the checks below throw.
                using (Stream risposta = contesto.Response.OutputStream)
                {
                    await risposta.WriteAsync(bytespagina, 0, bytespagina.Length);
                }
                if (parametri.TryGetValue("error", out string? errore))
                {
                    Credenziali.Registralogfnz("Autenticamicrosoftfnz", "redirect Microsoft", "errore", errore);
                    throw new InvalidOperationException("Login Microsoft annullato o rifiutato.");
                }
                // A missing state and a wrong state are treated alike, and this check runs before
                // the code is used.
                if (!parametri.TryGetValue("state", out string? stato) || stato != richiesta.Statoatteso)
                {
                    Credenziali.Registralogfnz("Autenticamicrosoftfnz", "verifica stato", "errore", "stato non corrispondente");
                    throw new InvalidOperationException("Risposta di login non valida: riprova.");
                }
                if (!parametri.TryGetValue("code", out string? codice))
                {
                    throw new InvalidOperationException("Risposta di login senza codice: riprova.");
                }
                System.Text.Json.Nodes.JsonObject token = await Credenziali.Scambiacodicetokenmsfnz(codice, richiesta.Verificatore, scope);
                // Without expires_in, 3600 s is assumed; for example, 3599 s gives an expiry of
                // now + 3,599,000 ms.
                long scadenzasecondi = token["expires_in"]?.GetValue<long>() ?? 3600L;
                return new EsitoAutenticazioneMs(CifraturaAggancio.Glocifrafnz(token["access_token"].GetValue<string>()), CifraturaAggancio.Glocifrafnz(token["refresh_token"].GetValue<string>()), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + scadenzasecondi * 1000L);
            }
            finally
            {
                server.Stop();
                server.Close();
            }
        }

        /// <summary>
        /// Binding port 0 makes the OS choose a free loopback port. The listener is stopped right
        /// away so that HttpListener can bind the same port.
        /// </summary>
        private static int Portaliberafnz()
        {
            // Ascolta solo su 127.0.0.1: il redirect e' loopback e non deve essere esposto sulla rete.
            TcpListener ascoltatore = new TcpListener(IPAddress.Loopback, 0);
            ascoltatore.Start();
            int porta = ((IPEndPoint)ascoltatore.LocalEndpoint).Port;
            ascoltatore.Stop();
            return porta;
        }

        private static Dictionary<string, string> Analizzaquerystringfnz(string query)
        {
            Dictionary<string, string> risultato = new Dictionary<string, string>();
            // An empty query yields an empty dictionary, which then fails the state check in the
            // caller.
            if (query.Length == 0)
            {
                return risultato;
            }
            if (query[0] == '?')
            {
                query = query.Substring(1);
            }
            foreach (string coppia in query.Split('&'))
            {
                // Pairs without '=' or with an empty key (separator at 0) are skipped, and a
                // repeated key keeps its last value. For example, "?code=a%2Fb&state=x" gives code
                // "a/b" and state "x".
                int separatore = coppia.IndexOf('=');
                if (separatore > 0)
                {
                    string chiave = Uri.UnescapeDataString(coppia.Substring(0, separatore));
                    string valore = Uri.UnescapeDataString(coppia.Substring(separatore + 1));
                    risultato[chiave] = valore;
                }
            }
            return risultato;
        }
    }
}
