using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PrileRix;

// WebView2 per la visualizzazione HTML del messaggio. Ogni messaggio ha il suo controllo, ma l'ambiente del
// runtime è condiviso: ricrearlo per ogni messaggio costerebbe secondi di avvio. Lo sfondo passa all'HTML
// come CSS; la navigazione e i popup li tiene a freno questa classe.
internal static class ComponenteWebView
{
    /// <summary>
    /// Kept for the whole process. Two calls that overlap before the first await finishes can each
    /// create an environment.
    /// </summary>
    private static CoreWebView2Environment? gloambiente;

    // Ambiente condiviso: il runtime si avvia una volta sola per tutta la sessione.
    internal static async Task<CoreWebView2Environment> Ambientefnz()
    {
        if (gloambiente != null)
        {
            return gloambiente;
        }

        // The WebView2 profile (cache, cookies) lives in its own subfolder of the app data folder,
        // away from the other app files.
        string cartellautentewebview = Path.Combine(Archivio.Cartelladatifnz(), "webview2");
        Directory.CreateDirectory(cartellautentewebview);

        gloambiente = await CoreWebView2Environment.CreateAsync(null, cartellautentewebview);
        return gloambiente;
    }

    private static string Colorecssfnz(bool chiaro)
    {
        var (sfondo, testo, link, bordo) = Tema.Coloricontenutofnz(chiaro);
        return $@"
            html, body {{ background-color: {Coloreesafnz(sfondo)}; color: {Coloreesafnz(testo)}; font-family: 'Segoe UI', sans-serif;
                font-size: 14px; margin: 0; padding: 10px; word-wrap: break-word; overflow-wrap: anywhere; }}
            {Cssscorrimentosenzaindicatorefnz()}
            a {{ color: {Coloreesafnz(link)}; }}
            img {{ max-width: 100%; height: auto; }}
            table {{ max-width: 100%; }}
            blockquote {{ border-left: 3px solid {Coloreesafnz(bordo)}; margin: 8px 0; padding-left: 10px; color: {Coloreesafnz(testo)}; opacity: 0.85; }}
            pre {{ white-space: pre-wrap; word-wrap: break-word; font-family: 'Consolas', monospace; }}
        ";
    }

    // Nasconde le barre di scorrimento di Chromium lasciando attivo lo scorrimento.
    private static string Cssscorrimentosenzaindicatorefnz()
    {
        return @"
        html, body { scrollbar-width: none !important; -ms-overflow-style: none !important; overflow: auto !important; }
        *::-webkit-scrollbar { display: none !important; width: 0 !important; height: 0 !important; }
    ";
    }

    // CSS applicato alle email HTML ricevute: il corpo di un messaggio spesso porta un fondo tutto suo (inline
    // o in <style>) che ignora quello passato noi, e l'utente vedeva caselle bianche con testo chiaro dentro
    // una finestra scura. Forzando `background` e `color` con `!important` prevalgono i colori del tema.
    private static string Cssstandardfnz(bool chiaro)
    {
        // Every element's background is cleared and its text forced to the theme colour, so only
        // html and body carry the theme background. The fourth colour is not used here.
        var (sfondo, testo, link, _) = Tema.Coloricontenutofnz(chiaro);

        return $@"
            html, body {{ background: {Coloreesafnz(sfondo)} !important; color: {Coloreesafnz(testo)} !important; }}
            {Cssscorrimentosenzaindicatorefnz()}
            * {{ background-color: transparent !important; background-image: none !important; color: {Coloreesafnz(testo)} !important; border-color: {Coloreesafnz(link)} !important; }}
            a, a:visited {{ color: {Coloreesafnz(link)} !important; }}
            img {{ max-width: 100%; height: auto; }}
            table {{ max-width: 100% !important; }}
            body {{ font-family: 'Segoe UI', sans-serif; font-size: 14px; margin: 0; padding: 10px;
                word-wrap: break-word; overflow-wrap: anywhere; }}
        ";
    }

    private static string Coloreesafnz(Color c)
    {
        // Alpha is dropped: CSS receives only #RRGGBB. For example, R=30 G=30 B=30 becomes
        // "#1E1E1E".
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    internal const string Globloccoimmaginiremote = "<meta http-equiv=\"Content-Security-Policy\" content=\"img-src data: cid:\">";

    // Prepara il documento da passare a NavigateToString, iniettando lo stile subito dentro l'<head>, o un
    // <head> intero se la pagina non ne aveva uno. Il solo testo va codificato dentro un <pre>.
    internal static string Preparahtmlfnz(string corpotesto, string? corpohtml, bool chiaro, bool mostraimmagini = true)
    {
        if (!string.IsNullOrWhiteSpace(corpohtml))
        {
            string documento = corpohtml;
            // Senza il permesso di mostrare le immagini remote, la pagina carica solo quelle contenute nella mail.
            string stile = (mostraimmagini ? "" : Globloccoimmaginiremote) + $"<style>{Cssstandardfnz(chiaro)}</style>";

            // Only the first need is for a head tag to exist. Replace then puts the style after
            // every matching tag, and the same applies to html below.
            if (System.Text.RegularExpressions.Regex.IsMatch(documento, @"<head[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return System.Text.RegularExpressions.Regex.Replace(documento, @"(<head[^>]*>)", "$1" + stile, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(documento, @"<html[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return System.Text.RegularExpressions.Regex.Replace(documento, @"(<html[^>]*>)", "$1<head>" + stile + "</head>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            // A fragment with neither head nor html is wrapped in a full document so the style
            // still applies.
            return "<html><head>" + stile + "</head><body>" + documento + "</body></html>";
        }

        // Plain text is HTML-encoded so characters such as < show as text. A null body becomes an
        // empty page.
        return "<html><head><style>" + Colorecssfnz(chiaro) + "</style></head><body><pre>" + System.Net.WebUtility.HtmlEncode(corpotesto ?? "") + "</pre></body></html>";
    }

    // Crea il controllo di lettura del messaggio: un contenitore con un'etichetta di caricamento finché il
    // runtime non è pronto, poi la pagina vera e propria.
    internal static Control Creafnz(string corpotesto, string? corpohtml, bool? overridechiaro = null, long contoid = 0)
    {
        bool chiaro = overridechiaro ?? Impostazioni.Glotemachiaro;
        bool mostraimmagini = Impostazioni.Leggibooldoppiofnz("mostraimmagini", Impostazioni.Glomostraimmagini, contoid);
        var (sfondo, testo, _, _) = Tema.Coloricontenutofnz(chiaro);

        Panel contenitore = new Panel { Dock = DockStyle.Fill, BackColor = sfondo };
        Label caricamento = Componenti.Creaetichettafnz("Caricamento...", null, false, Tema.Glocoloretestoattenuato, DockStyle.Fill, null, null, ContentAlignment.MiddleCenter);
        caricamento.BackColor = sfondo;
        contenitore.Controls.Add(caricamento);

        // Hidden until initialisation succeeds. DefaultBackgroundColor avoids a white flash before
        // the page paints.
        WebView2 webview = new WebView2 { Dock = DockStyle.Fill, Visible = false, BackColor = sfondo, DefaultBackgroundColor = sfondo };
        contenitore.Controls.Add(webview);

        // Aggiornafnz finds the WebView again through Tag.
        contenitore.Tag = webview;
        // Started without waiting: the control is returned right away and the loading label stays
        // until the runtime is ready.
        _ = Inizializzawebviewfnz(webview, caricamento, corpotesto, corpohtml, chiaro, mostraimmagini);
        return contenitore;
    }

    private static async Task Inizializzawebviewfnz(WebView2 webview, Label etichettacaricamento, string corpotesto, string? corpohtml, bool chiaro, bool mostraimmagini)
    {
        try
        {
            var ambiente = await Ambientefnz();
            // The message can be closed while the runtime starts; a disposed control must not be
            // touched after each await.
            if (webview.IsDisposed)
            {
                return;
            }
            await webview.EnsureCoreWebView2Async(ambiente);
            if (webview.IsDisposed)
            {
                return;
            }
            // Il corpo di un messaggio è solo da leggere: niente script né messaggi verso l'applicazione.
            webview.CoreWebView2.Settings.IsScriptEnabled = false;
            webview.CoreWebView2.Settings.IsWebMessageEnabled = false;

            // Il corpo passa direttamente con NavigateToString, senza essere scritto su disco.
            webview.CoreWebView2.NavigateToString(Preparahtmlfnz(corpotesto, corpohtml, chiaro, mostraimmagini));

            // I link del corpo si aprono nel browser di sistema, non dentro il client.
            webview.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                // Handled stops WebView2 from opening its own popup window.
                e.Handled = true;
                Gestiscinavigazionelinkfnz(webview, e.Uri);
            };
            webview.CoreWebView2.NavigationStarting += (_, e) =>
            {
                // Il primo caricamento, fatto da NavigateToString, non è un click dell'utente e si lascia
                // passare; tutto il resto lo si consegna al browser di sistema.
                if (!e.IsUserInitiated)
                {
                    return;
                }
                e.Cancel = true;
                Gestiscinavigazionelinkfnz(webview, e.Uri);
            };

            webview.Visible = true;
            etichettacaricamento.Visible = false;
        }
        catch (Exception errore)
        {
            Credenziali.Registralogfnz("ComponenteWebView.Creafnz", "tentativo immediato", "errore", errore.GetType().Name);
            // In caso di errore (runtime mancante, sistema troppo vecchio) resta l'etichetta di caricamento.
        }
    }

    // Per i link http/https del corpo si fa girare `AnalisiSospetta` quando l'utente l'ha attivata: se il link
    // è sospetto si chiede conferma prima di aprire il browser. Un link che non e' un indirizzo web (un file, un
    // programma) chiede sempre conferma. Negli altri casi il link si apre subito.
    private static void Gestiscinavigazionelinkfnz(Control proprietario, string url)
    {
        // http/https links go through the check only when the setting is on; a link when the check
        // is off goes straight to Tema.Apriurlfnz. Any other scheme always asks first.
        bool web = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        if (!web || Impostazioni.Gloanalisilinkattiva)
        {
            Verdetto verdetto = web ? AnalisiSospetta.Controllalinkfnz(url)
                : new Verdetto { Livello = VerificaMittente.Livellogiallo, Motivi = { "Non e' un indirizzo web: puo' aprire un file o un programma del computer" } };
            // Any level above green asks for confirmation. The link opens only from the "Apri
            // comunque" button.
            if (verdetto.Livello > VerificaMittente.Livelloverde)
            {
                Componenti.Mostradialogoconfermafnz(proprietario.FindForm(), "Link sospetto", "Il link presenta elementi sospetti:\n\n- " + string.Join("\n- ", verdetto.Motivi) + "\n\nAprirlo comunque?", "Apri comunque", () => Tema.Apriurlfnz(url));
                return;
            }
        }
        Tema.Apriurlfnz(url);
    }

    // Carica un nuovo corpo nel WebView già creato, se il runtime è già pronto.
    internal static void Aggiornafnz(Control contenitore, string corpotesto, string? corpohtml, bool? overridechiaro = null)
    {
        // Does nothing while the runtime is still starting. The body from Creafnz is the one shown
        // then.
        if (contenitore.Tag is WebView2 webview && webview.CoreWebView2 != null)
        {
            // The theme is read again here, so an update uses the current setting unless an
            // override is given.
            webview.CoreWebView2.NavigateToString(Preparahtmlfnz(corpotesto, corpohtml, overridechiaro ?? Impostazioni.Glotemachiaro, Impostazioni.Glomostraimmagini));
        }
    }
}
