/*
 * Builds one printable HTML page from a list of mail messages and opens the system print dialog
 * for it in an offscreen WebView2 window. Eseguistampafnz loads each full message, and
 * Documentostampafnz gives every message its own table with its header in thead and a page break
 * before all but the first. The page is written to a "stampa" folder under the data folder, which
 * is emptied first, and then navigated to. Two static fields share the progress percentage and a
 * stop request with other code, and both are reset when a run starts and in finally. The offscreen
 * window is kept in a static field so the next run can close it.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace PrileRix
{
    internal static class Stampa
    {
        /// <summary>
        /// Holds the window of the latest run, so the next run can close it after its own window is
        /// shown.
        /// </summary>
        private static Form? glofinestrastampa;

        internal static string Formatadatalungafnz(long dataora)
        {
            // Input is milliseconds since the Unix epoch, shown in local time; "/" and ":" in the
            // pattern are replaced by the current culture's separators.
            return DateTimeOffset.FromUnixTimeMilliseconds(dataora).ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        }

        internal static string Formatadimensionefnz(long byteValore)
        {
            // Integer division truncates, so 1536 gives "1 KB"; from 1048576 the value is divided
            // as a double, so 1572864 gives "1.5 MB" with the culture's decimal separator.
            if (byteValore < 1024L) return byteValore.ToString() + " B";
            if (byteValore < 1048576L) return (byteValore / 1024L).ToString() + " KB";
            return (byteValore / 1048576.0).ToString("0.0") + " MB";
        }

        private static string Escapahtmlfnz(string testo)
        {
            // "&" is replaced first so the entities added by the later replacements are not
            // escaped again; single quotes are left as they are.
            return testo.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private static string Corpopulitofnz(string html)
        {
            // (?is) makes matching case-insensitive and lets "." cross newlines, and the lazy
            // ".*?" removes each script block only up to its first closing tag.
            string senzaScript = Regex.Replace(html, @"(?is)<script.*?</script>", "");
            string senzaHead = Regex.Replace(senzaScript, @"(?is)<head.*?</head>", "");
            // Only the html and body tags themselves are dropped, with their attributes, so the
            // remaining markup can sit inside the print page's div.
            return Regex.Replace(senzaHead, @"(?is)</?(html|body)[^>]*>", "");
        }

        private static List<(string Etichetta, string Valore)> Righeintestazionemailfnz(Messaggio m)
        {
            Account? conto = ArchivioAccesso.Archiviofnz().Contoperidfnz(m.Contoid);
            // Uses the account name, then its address, then an empty string when no account is
            // found for the message.
            string nomeAccount = (conto != null && conto.Nome.Length > 0) ? conto.Nome : (conto?.Indirizzo ?? "");
            List<(string Etichetta, string Valore)> righe = new List<(string Etichetta, string Valore)>
            {
                ("Da", m.Mittente),
                ("A", m.Destinatari)
            };
            // Cc is added only when present, so the rows are Da, A, optional Cc, Data, Oggetto,
            // Account.
            if (m.Cc.Length > 0) righe.Add(("Cc", m.Cc));
            righe.Add(("Data", Formatadatalungafnz(m.Dataora)));
            righe.Add(("Oggetto", m.Oggetto));
            righe.Add(("Account", nomeAccount));
            return righe;
        }

        private static string Intestazionemailfnz(Messaggio m)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<div class=\"int\">");
            foreach ((string Etichetta, string Valore) riga in Righeintestazionemailfnz(m))
            {
                // Labels and values are both escaped because sender, recipients and subject come
                // from the mail itself.
                sb.Append(Escapahtmlfnz(riga.Etichetta)).Append(": ").Append(Escapahtmlfnz(riga.Valore)).Append("<br>");
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        private static string Corpomailfnz(Messaggio m)
        {
            // The HTML body wins when present; plain text is escaped and put in a pre-wrap block
            // so its line breaks stay but long lines still wrap.
            string corpo = (m.Corpohtml.Length > 0)
                ? Corpopulitofnz(m.Corpohtml)
                : "<pre style=\"white-space:pre-wrap;word-wrap:break-word;font-family:sans-serif\">" + Escapahtmlfnz(m.Corpotesto) + "</pre>";
            List<Allegato> allegati = ArchivioAccesso.Archiviofnz().Elencaallegatifnz(m.Id);
            if (allegati.Count > 0)
            {
                // Two attachments "a.pdf" of 2048 bytes and "b.jpg" of 500 bytes give "a.pdf (2
                // KB), b.jpg (500 B)".
                corpo = corpo + "<hr/><p><b>Allegati:</b> " + string.Join(", ", allegati.Select(al => Escapahtmlfnz(al.Nome) + " (" + Formatadimensionefnz(al.Dimensione) + ")")) + "</p>";
            }
            return corpo;
        }

        private static string Tabellamailfnz(Messaggio m, bool primapagina)
        {
            // There is no break before the first message, so the printout does not start with a
            // blank page.
            string separatore = primapagina ? "" : "<div class=\"nuovapagina\"></div>";
            // The header goes in thead so the print engine can repeat it on each page of a long
            // message.
            string intestazione = "<thead><tr><td>" + Intestazionemailfnz(m) + "</td></tr></thead>";
            return separatore + "<div class=\"mail\"><table class=\"foglio\">" + intestazione + "<tbody><tr><td><div class=\"corpomail\">" + Corpomailfnz(m) + "</div></td></tr></tbody></table></div>";
        }

        private static string Documentostampafnz(List<Messaggio> messaggi)
        {
            StringBuilder corpi = new StringBuilder();
            for (int indice = 0; indice < messaggi.Count; indice++)
            {
                corpi.Append(Tabellamailfnz(messaggi[indice], indice == 0));
            }
            // Invariant culture keeps "." as the CSS decimal point: 18 gives "18", and 12.5 gives
            // "12.5".
            string margine = Glomargineorizzontalestampamm.ToString(CultureInfo.InvariantCulture);
            // The !important max-width rules override inline widths in the mail, so images and
            // tables fit the page; both break-before and page-break-before are given.
            string stili = "<style>html,body{background:#ffffff;color:#000000;margin:0}"
                + "body{font-family:sans-serif;font-size:13pt;line-height:1.5;word-wrap:break-word;padding:4px " + margine + "mm}"
                + "table.foglio{width:100%;border-collapse:collapse}"
                + "table.foglio>thead>tr>td{padding:0 0 12px 0}"
                + "table.foglio>tbody>tr>td{padding:16px 0 0 0;vertical-align:top}"
                + "div.corpomail img{max-width:100% !important;height:auto}"
                + "div.corpomail table{max-width:100% !important}"
                + "div.int{font-size:14pt;line-height:1.07}"
                + ".mail{display:block;clear:both}.nuovapagina{display:block;clear:both;break-before:page;page-break-before:always}</style>";
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\">" + stili + "</head><body>" + corpi + "</body></html>";
        }

        /// <summary>
        /// Set from outside to stop a run; it is checked only while messages are loading and right
        /// after.
        /// </summary>
        internal static bool Glostampafermarichiesta = false;
        /// <summary>
        /// Progress percentage: up to 90 while loading, then 90, 95 and 100, and back to 0 when the
        /// run ends.
        /// </summary>
        internal static int Glostampaprogressovivo = 0;
        internal static void Avviastampafnz(List<long> ids)
        {
            // The task is discarded, and every exception is caught and logged inside
            // Eseguistampafnz.
            _ = Eseguistampafnz(ids);
        }

        private static async Task Eseguistampafnz(List<long> ids)
        {
            Glostampaprogressovivo = 0;
            Glostampafermarichiesta = false;
            try
            {
                // Returning here still runs finally, which resets both fields.
                if (ids.Count == 0) return;
                List<Messaggio> messaggi = new List<Messaggio>();
                for (int indice = 0; indice < ids.Count; indice++)
                {
                    if (Glostampafermarichiesta) break;
                    Messaggio? completo = await AzioniMessaggio.Messaggiocompletoperidfnz(ids[indice]);
                    if (completo != null)
                    {
                        messaggi.Add(completo);
                        // With 3 ids, progress goes 33, 66, 100; an id whose message is not found
                        // leaves progress unchanged.
                        Glostampaprogressovivo = (indice + 1) * 100 / ids.Count;
                    }
                }
                if (messaggi.Count == 0 || Glostampafermarichiesta) return;
                string documento = Documentostampafnz(messaggi);
                // Compares the length in characters against the limit at the end of the class; a
                // larger document is logged and not printed.
                if (documento.Length > Glolimitedocumentostampa)
                {
                    Credenziali.Registralogfnz("Stampa.Avviastampafnz", "stampa", "errore", "documento troppo grande (" + documento.Length.ToString() + " caratteri)");
                    return;
                }
                Glostampaprogressovivo = 90;
                string cartella = Path.Combine(Archivio.Cartelladatifnz(), "stampa");
                Directory.CreateDirectory(cartella);
                // Files from earlier runs are deleted; a failed delete is logged and the run
                // continues.
                foreach (string vecchio in Directory.GetFiles(cartella))
                {
                    try { File.Delete(vecchio); }
                    catch (Exception canc) { Credenziali.Registralogfnz("Stampa.Avviastampafnz", "pulizia cartella stampa", "errore", canc.GetType().Name); }
                }
                // The millisecond timestamp gives each run a new file name.
                string percorsofile = Path.Combine(cartella, "stampa_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString() + ".html");
                File.WriteAllText(percorsofile, documento, Encoding.UTF8);
                CoreWebView2Environment ambiente = await ComponenteWebView.Ambientefnz();
                Form? precedente = glofinestrastampa;
                // The window has no border, no taskbar button and sits far off screen, so it stays
                // invisible while hosting the WebView2.
                Form finestra = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(-32000, -32000),
                    Size = new Size(1240, 1754)
                };
                var webview = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
                finestra.Controls.Add(webview);
                finestra.Show();
                glofinestrastampa = finestra;
                // The previous window is closed only after the new one is shown and stored.
                if (precedente != null)
                {
                    try { precedente.Close(); }
                    catch (Exception errorechiusura) { Credenziali.Registralogfnz("Stampa.Avviastampafnz", "chiusura finestra precedente", "errore", errorechiusura.GetType().Name); }
                }
                await webview.EnsureCoreWebView2Async(ambiente);
                // Script blocks were already stripped; this also stops inline handlers and
                // javascript: URLs in the mail HTML.
                webview.CoreWebView2.Settings.IsScriptEnabled = false;
                // Turns the NavigationCompleted event into an awaitable task; TrySet calls ignore
                // any later completion events.
                TaskCompletionSource caricata = new TaskCompletionSource();
                webview.CoreWebView2.NavigationCompleted += (_, e) =>
                {
                    if (e.IsSuccess) caricata.TrySetResult();
                    else caricata.TrySetException(new Exception("navigazione fallita, codice " + e.WebErrorStatus.ToString()));
                };
                webview.CoreWebView2.Navigate("file:///" + percorsofile.Replace("\\", "/"));
                await caricata.Task;
                Glostampaprogressovivo = 95;
                // Opens the system print dialog without waiting for printing to finish, so finally
                // resets progress right after it reaches 100.
                webview.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
                Glostampaprogressovivo = 100;
            }
            catch (Exception error)
            {
                // Only the exception type name is logged.
                Credenziali.Registralogfnz("Stampa.Avviastampafnz", "stampa", "errore", error.GetType().Name);
            }
            finally
            {
                Glostampaprogressovivo = 0;
                Glostampafermarichiesta = false;
            }
        }

        /// <summary>
        /// Maximum size of the print document in characters.
        /// </summary>
        internal static long Glolimitedocumentostampa = 60000000;
        /// <summary>
        /// Left and right page padding in millimetres, written into the CSS with an invariant
        /// decimal point.
        /// </summary>
        internal static float Glomargineorizzontalestampamm = 18f;
    }
}
