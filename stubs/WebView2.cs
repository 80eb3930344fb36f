// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2), a Chromium renderer that only exists on Windows.
// Not a renderer: it shows the text of the page it is given with its links, raises the navigation events the program
// waits for (and, for a click on a link, the one WebView2 raises for it), and records the pages it was asked to print.
// Only the members that ComponenteWebView.cs and Stampa.cs use.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PrintDialogKind { Browser, System }

    public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; } = "";

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder) =>
            Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public class CoreWebView2Settings
    {
        public bool IsScriptEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2
    {
        /// <summary>Pages handed to ShowPrintUI, oldest first (the document's HTML).</summary>
        public static readonly List<string> Stampate = new();

        private readonly Microsoft.Web.WebView2.WinForms.WebView2 controllo;
        public CoreWebView2Settings Settings { get; } = new();
        public string Documento { get; private set; } = "";
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 controllo) => this.controllo = controllo;

        public void NavigateToString(string html) => Carica("about:blank", html, false);

        public void Navigate(string uri)
        {
            string? html = null;
            // "file:///" + an absolute path, as the program writes it, is a local file on this machine too.
            try { html = File.ReadAllText(Uri.UnescapeDataString(Regex.Replace(uri, "^file:/+", "/"))); } catch (Exception) { }
            Carica(uri, html, false);
        }

        /// <summary>A click on a link of the page, as a user would make it.</summary>
        public void Clic(string uri, bool nuovafinestra)
        {
            if (nuovafinestra)
            {
                var richiesta = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
                NewWindowRequested?.Invoke(this, richiesta);
                if (!richiesta.Handled) Navigate(uri);
                return;
            }
            Carica(uri, null, true);
        }

        private void Carica(string uri, string? html, bool utente)
        {
            var inizio = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = utente };
            NavigationStarting?.Invoke(this, inizio);
            if (inizio.Cancel) return;
            if (html != null)
            {
                Documento = html;
                Mostrapagina(html);
            }
            var fine = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = html != null, WebErrorStatus = html != null ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ConnectionAborted };
            // Like the real control, the end of a navigation arrives later, through the thread's message loop.
            var contesto = SynchronizationContext.Current;
            if (contesto != null) contesto.Post(_ => NavigationCompleted?.Invoke(this, fine), null);
            else NavigationCompleted?.Invoke(this, fine);
        }

        /// <summary>The page's text, its character references read, with each link (text span, address, new window).</summary>
        private void Mostrapagina(string html)
        {
            // No space is left at the ends of a line: Mono measures a LinkLabel's links one character off for each of them.
            static string Testodi(string parte) => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(Regex.Replace(parte, "<[^>]+>", " "), "[ \\t]+", " "), " ?\n ?", "\n"));
            string pagina = Regex.Replace(html, "(?is)<(style|script|head)[^>]*>.*?</\\1>", "");
            var testo = new StringBuilder();
            var link = new List<(int inizio, int lunghezza, string uri, bool nuovafinestra)>();
            int posizione = 0;
            foreach (Match a in Regex.Matches(pagina, "(?is)<a\\b([^>]*)>(.*?)</a>"))
            {
                testo.Append(Testodi(pagina.Substring(posizione, a.Index - posizione)));
                Match href = Regex.Match(a.Groups[1].Value, "(?i)\\bhref\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))");
                string etichetta = Testodi(a.Groups[2].Value);
                if (href.Success && etichetta.Trim().Length > 0)
                    link.Add((testo.Length, etichetta.Length, WebUtility.HtmlDecode(href.Groups[1].Value + href.Groups[2].Value + href.Groups[3].Value),
                        Regex.IsMatch(a.Groups[1].Value, "(?i)\\btarget\\s*=\\s*[\"']?_blank")));
                testo.Append(etichetta);
                posizione = a.Index + a.Length;
            }
            testo.Append(Testodi(pagina.Substring(posizione)));
            string pieno = testo.ToString();
            int tolti = pieno.Length - pieno.TrimStart().Length;
            controllo.Mostra(pieno.Trim(), link.Select(l => (l.inizio - tolti, l.lunghezza, l.uri, l.nuovafinestra)).ToList());
        }

        public void ShowPrintUI(CoreWebView2PrintDialogKind tipo)
        {
            lock (Stampate) Stampate.Add(Documento);
            Console.WriteLine("[webview2] stampa di " + Documento.Length + " caratteri");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly Panel scorre = new() { Dock = DockStyle.Fill, AutoScroll = true };

        public WebView2()
        {
            Controls.Add(scorre);
            scorre.Resize += (_, _) => Adatta();
        }

        public Color DefaultBackgroundColor { get => scorre.BackColor; set => scorre.BackColor = value; }

        private void Adatta()
        {
            int larghezza = Math.Max(50, scorre.ClientSize.Width - 24), alto = 4 + scorre.AutoScrollPosition.Y;
            scorre.SuspendLayout();
            foreach (Control parte in scorre.Controls)
            {
                parte.SetBounds(4 + scorre.AutoScrollPosition.X, alto, larghezza, TextRenderer.MeasureText(parte.Text, parte.Font, new Size(larghezza, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 4);
                alto += parte.Height;
            }
            scorre.ResumeLayout();
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? ambiente = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void Mostra(string contenuto, List<(int inizio, int lunghezza, string uri, bool nuovafinestra)> link)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => Mostra(contenuto, link))); return; }
            bool scuro = scorre.BackColor.GetBrightness() < 0.5f;
            // Mono's LinkLabel measures all its pieces (each line, each link and the text between) in one GDI+ call that
            // takes at most 32 of them: the page goes into as many LinkLabels as that needs, cut at a line's end or a link's.
            var tagli = new SortedSet<int> { contenuto.Length };
            for (int i = contenuto.IndexOf('\n'); i >= 0; i = contenuto.IndexOf('\n', i + 1)) tagli.Add(i + 1);
            foreach (var l in link) tagli.Add(l.inizio + l.lunghezza);
            tagli.RemoveWhere(t => link.Any(l => t > l.inizio && t < l.inizio + l.lunghezza));
            var parti = new List<Control>();
            int inizio = 0, fine = 0, pezzi = 0;
            foreach (int taglio in tagli)
            {
                int costo = 1 + 2 * link.Count(l => l.inizio >= fine && l.inizio < taglio);
                if (pezzi + costo > 30 && fine > inizio) { parti.Add(Parte(inizio, fine)); inizio = fine; pezzi = 0; }
                pezzi += costo;
                fine = taglio;
            }
            if (fine > inizio || parti.Count == 0) parti.Add(Parte(inizio, fine));
            while (scorre.Controls.Count > 0) scorre.Controls[0].Dispose();
            scorre.Controls.AddRange(parti.ToArray());
            Adatta();

            Label Parte(int da, int a)
            {
                var suoi = link.Where(l => l.inizio >= da && l.inizio < a).ToList();
                // Only a part with links is a LinkLabel: Mono measures a LinkLabel's pieces at each layout, a Label's never.
                Label parte = suoi.Count == 0 ? new Label() : new LinkLabel { LinkBehavior = LinkBehavior.HoverUnderline, LinkColor = scuro ? Color.LightSkyBlue : Color.Blue };
                parte.AutoSize = false;
                parte.UseMnemonic = false;
                parte.Text = contenuto.Substring(da, a - da);
                parte.ForeColor = scuro ? Color.Gainsboro : Color.Black;
                if (parte is not LinkLabel collegamenti) return parte;
                collegamenti.ActiveLinkColor = collegamenti.LinkColor;
                collegamenti.Links.Clear();
                foreach (var l in suoi) collegamenti.Links.Add(l.inizio - da, l.lunghezza, (l.uri, l.nuovafinestra));
                // A click on a link is a user's click on it: the page's own navigation event, nothing more.
                collegamenti.LinkClicked += (_, e) =>
                {
                    var (uri, nuovafinestra) = ((string, bool))e.Link.LinkData;
                    CoreWebView2?.Clic(uri, nuovafinestra);
                };
                return parte;
            }
        }
    }
}
