/*
 * Holds the application's shared look and small helpers: fixed dark and light colour sets, the
 * mutable current colours and font sizes that the UI reads, and per-account colour picking.
 * Applicapalettefnz copies one fixed set into the current fields, which start on the dark values.
 * Controls copy those values when they are built, so the palette must be applied before the UI is
 * created. Leggiversionefnz reads the version from app.json for the signature strings, and the
 * footer panel built from them opens the project site through Apriurlfnz.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace PrileRix;

internal static class Tema
{
    internal const int Gloraggio = 10;
    internal const string Glonomeprogetto = "DorlaFenMail";
    internal const string Glourlsito = "https://dorlafen.it";
    internal const string Gloanalyst = "DorlaFen";
    internal const string Glolicenza = "CC BY 4.0 - dorlafen.it";
    internal static string Glodev = "Codex AI + Claude AI";
    internal const string Gloaumidapp = "DorlaFen.PrileRix";
    /// <summary>
    /// Colours whose RGB distance is below this count as similar: (0,0,0) against (30,30,30) gives
    /// √2700 ≈ 51.96 &lt; 60, so they clash.
    /// </summary>
    internal const double Glosogliacoloresimile = 60d;
    /// <summary>
    /// Resolved once, when the type is first used, against the executable's base directory.
    /// </summary>
    internal static string Glopercorsologo = Path.Combine(AppContext.BaseDirectory, "media", "DorlaFen.png");

    internal static readonly Color Glocolorebottoneprimario = Color.FromArgb(-15428016);
    internal static readonly Color Glocolorebottoneneutro = Color.FromArgb(-10720320);
    internal static readonly Color Glocolorebottoneannulla = Color.FromArgb(-13154481);
    internal static readonly Color Glocoloresfondoazione = Color.FromArgb(-14079692);
    internal static readonly Color Glocoloretestobottone = Color.FromArgb(-1);
    internal static readonly Color Glocoloretestoattenuato = Color.FromArgb(-6250336);
    internal static readonly float Glotagliafontnota = 10f;
    internal static readonly float Glotagliafontnotamedia = 10.5f;
    internal static readonly float Glotagliafontcompatta = 11f;
    internal static readonly float Glotagliafontnormale = 11.5f;
    internal static readonly float Glotagliafontbottone = 11.75f;
    internal static readonly float Glotagliafontmedia = 12f;
    internal static readonly float Glotagliafontsezione = 12.5f;
    internal static readonly float Glotagliafonttitolo = 14f;
    internal static readonly float Glotagliafonttitologrande = 15f;
    internal static readonly float Glotagliafontstatistica = 22f;
    /// <summary>
    /// Candidate pool for Coloreautomaticocontofnz; kept as raw ints because Account.Colore is
    /// stored and compared as an int, and the first entry is the fallback.
    /// </summary>
    internal static readonly int[] Glopalettecoloriaccount = { -2075307, -30132, -19406, -4926414, -10172316, -12793696, -10827526, -10184961, -6784769, -3644192, -38224, -4941704 };
    internal static readonly string[] Glordineruoli = { "annulla", "distruttivo", "secondario", "conferma" };
    /// <summary>
    /// Each fixed value ending in scuro or chiaro has a partner; Applicapalettefnz picks one of
    /// each pair into the current fields below.
    /// </summary>
    internal static readonly Color Glocoloresfondoscuro = Color.FromArgb(-14803418);
    internal static readonly Color Glocolorepannelloscuro = Color.FromArgb(-14013898);
    internal static readonly Color Glocoloreareascurascuro = Color.FromArgb(-15329762);
    internal static readonly Color Glocoloreseparatorescuro = Color.FromArgb(-12961206);
    internal static readonly Color Glocolorebordoinputscuro = Color.FromArgb(-11908518);
    internal static readonly Color Glocoloresfondoinputscuro = Color.FromArgb(-13816521);
    internal static readonly Color Glocoloretestoscuro = Color.FromArgb(-3618606);
    internal static readonly Color Glocoloretestoinputscuro = Color.FromArgb(-4661505);
    internal static readonly Color Glocoloreaccentoscuro = Color.FromArgb(-10172161);
    internal static readonly Color Glocolorenotascuro = Color.FromArgb(-7550721);
    internal static readonly Color Glocoloreokscuro = Color.FromArgb(-10172316);
    internal static readonly Color Glocoloreerrorescuro = Color.FromArgb(-2075307);
    internal static readonly Color Glocoloreavvisoscuro = Color.FromArgb(-19406);
    internal static readonly Color Glocoloresfondochiaro = Color.FromArgb(-723720);
    internal static readonly Color Glocolorepannellochiaro = Color.FromArgb(-1);
    internal static readonly Color Glocoloreareascurachiaro = Color.FromArgb(-1513233);
    internal static readonly Color Glocoloreseparatorechiaro = Color.FromArgb(-2763298);
    internal static readonly Color Glocolorebordoinputchiaro = Color.FromArgb(-4210740);
    internal static readonly Color Glocoloresfondoinputchiaro = Color.FromArgb(-1);
    internal static readonly Color Glocoloretestochiaro = Color.FromArgb(-14803418);
    internal static readonly Color Glocoloretestoinputchiaro = Color.FromArgb(-14803418);
    internal static readonly Color Glocoloreaccentochiaro = Color.FromArgb(-14907704);
    internal static readonly Color Glocolorenotachiaro = Color.FromArgb(-9737352);
    internal static readonly Color Glocoloreokchiaro = Color.FromArgb(-14774692);
    internal static readonly Color Glocoloreerrorechiaro = Color.FromArgb(-2999229);
    internal static readonly Color Glocoloreavvisochiaro = Color.FromArgb(-3571945);

    /// <summary>
    /// These start on the dark set, so until Applicapalettefnz runs the UI is dark and
    /// Glotemachiaroattivo stays false.
    /// </summary>
    internal static Color Glocoloresfondo = Glocoloresfondoscuro;
    internal static Color Glocolorepannello = Glocolorepannelloscuro;
    internal static Color Glocoloreareascura = Glocoloreareascurascuro;
    internal static Color Glocoloreseparatore = Glocoloreseparatorescuro;
    internal static Color Glocolorebordoinput = Glocolorebordoinputscuro;
    internal static Color Glocoloresfondoinput = Glocoloresfondoinputscuro;
    internal static Color Glocoloretesto = Glocoloretestoscuro;
    internal static Color Glocoloretestoinput = Glocoloretestoinputscuro;
    internal static Color Glocoloreaccento = Glocoloreaccentoscuro;
    internal static Color Glocolorenota = Glocolorenotascuro;
    internal static Color Glocoloreok = Glocoloreokscuro;
    internal static Color Glocoloreerrore = Glocoloreerrorescuro;
    internal static Color Glocoloreavviso = Glocoloreavvisoscuro;
    internal static bool Glotemachiaroattivo = false;

    /// <summary>Crea un <see cref="Color"/> da un valore ARGB intero (0xAARRGGBB).</summary>
    internal static Color Coloreaccountfnz(int argb)
    {
        return Color.FromArgb(argb);
    }

    /// <summary>
    /// Strips Gloanalyst case-insensitively from the project name, trims and appends " Windows", so
    /// the current constants give "Mail Windows".
    /// </summary>
    internal static string Nomeappvisibilefnz()
    {
        return Glonomeprogetto.Replace(Gloanalyst, "", StringComparison.OrdinalIgnoreCase).Trim() + " Windows";
    }

    internal static string Titolofnz()
    {
        return Nomeappvisibilefnz();
    }

    /// <summary>
    /// Reads the file again on every call, with no caching. A missing or unreadable file is logged
    /// and gives "?", while a file without a "versione" string value gives "?" without a log entry.
    /// </summary>
    internal static string Leggiversionefnz()
    {
        try
        {
            // The capture takes everything between the quotes after the first "versione" key found
            // in the raw text, with no JSON parsing.
            var m = Regex.Match(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "app.json"), Encoding.UTF8), "\"versione\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : "?";
        }
        catch (Exception e)
        {
            Credenziali.Registralogfnz("Leggiversionefnz", "lettura", "errore", e.GetType().Name);
            return "?";
        }
    }

    /// <summary>
    /// A failed version lookup shows up here as "v?".
    /// </summary>
    internal static string Testofirmafnz()
    {
        return "Analyst: " + Gloanalyst + " | Dev: " + Glodev + " | v" + Leggiversionefnz() + " | " + Glolicenza;
    }

    internal static string Testofirmacompattafnz()
    {
        return "v" + Leggiversionefnz() + " · Analyst: " + Gloanalyst + " · Dev: " + Glodev + " · " + Glolicenza;
    }

    /// <summary>
    /// Failures are logged and swallowed, so the caller never learns whether the URL opened.
    /// </summary>
    internal static void Apriurlfnz(string url)
    {
        try
        {
            // Shell execution hands the URL to the system's default handler instead of treating it
            // as an executable path.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            // Mono on Linux does not pass a URL or a document on to xdg-open by itself, so it is asked directly.
            catch (System.ComponentModel.Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix) { Process.Start("xdg-open", "\"" + url + "\""); }
        }
        catch (Exception e)
        {
            Credenziali.Registralogfnz("Apriurlfnz", "apertura", "errore", e.GetType().Name);
        }
    }

    /// <summary>
    /// Euclidean distance over the RGB bytes of two 0xAARRGGBB ints, ignoring alpha, ranging from 0
    /// to √(3·255²) ≈ 441.67. The &amp; 0xFF masks remove the sign bits that shifting a negative
    /// int carries in.
    /// </summary>
    internal static double Distanzacolorefnz(int primo, int secondo)
    {
        int r1 = primo >> 16 & 0xFF;
        int g1 = primo >> 8 & 0xFF;
        int b1 = primo & 0xFF;
        int r2 = secondo >> 16 & 0xFF;
        int g2 = secondo >> 8 & 0xFF;
        int b2 = secondo & 0xFF;
        double deltaR = r1 - r2;
        double deltaG = g1 - g2;
        double deltaB = b1 - b2;
        return Math.Sqrt(deltaR * deltaR + deltaG * deltaG + deltaB * deltaB);
    }

    /// <summary>
    /// Returns the first account in list order, other than idescluso, whose colour is set and
    /// within Glosogliacoloresimile of candidato, or null if none. Passing the id of the account
    /// being edited stops it matching its own colour. A Colore of 0 means "no colour" and is
    /// skipped.
    /// </summary>
    internal static Account Contosimilecolorefnz(int candidato, List<Account> elenco, long idescluso)
    {
        foreach (var account in elenco)
        {
            if (account.Id != idescluso && account.Colore != 0 && Distanzacolorefnz(candidato, account.Colore) < Glosogliacoloresimile)
            {
                return account;
            }
        }
        return null;
    }

    /// <summary>
    /// Chooses the palette entry farthest from its nearest used colour. A strict &gt; keeps the
    /// earlier entry on ties, so when every entry is already in use each minimum is 0 and the first
    /// entry wins.
    /// </summary>
    internal static int Coloreautomaticocontofnz(List<Account> elenco)
    {
        var usati = elenco.Where(a => a.Colore != 0).Select(a => a.Colore).ToList();
        if (usati.Count == 0)
        {
            return Glopalettecoloriaccount[0];
        }
        int scelto = Glopalettecoloriaccount[0];
        // Starting below zero makes the first candidate win even when its nearest distance is 0.
        double migliorDistanza = -1;
        foreach (var candidato in Glopalettecoloriaccount)
        {
            double minimo = usati.Min(u => Distanzacolorefnz(candidato, u));
            if (minimo > migliorDistanza)
            {
                migliorDistanza = minimo;
                scelto = candidato;
            }
        }
        return scelto;
    }

    internal static Panel Creapiedefirmafnz()
    {
        // The current palette values are copied now, so a later Applicapalettefnz call leaves this
        // panel's colours unchanged.
        var barra = new Panel { Dock = DockStyle.Fill, BackColor = Glocoloreareascura, Height = 26 };
        var separatore = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Glocoloreseparatore };
        var testo = new LinkLabel
        {
            Dock = DockStyle.Fill,
            Text = Testofirmafnz(),
            ForeColor = Glocolorenota,
            LinkColor = Glocoloreaccento,
            ActiveLinkColor = Glocoloreaccento,
            VisitedLinkColor = Glocoloreaccento,
            LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = Glocoloreareascura,
            Font = new Font("Segoe UI", Glotagliafontnota),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true,
            UseCompatibleTextRendering = true,
            Cursor = Cursors.Hand
        };
        // Searching from the end finds the domain inside the licence text, which comes last in the
        // signature; only that span becomes a link.
        int inizio = testo.Text.LastIndexOf("dorlafen.it", StringComparison.OrdinalIgnoreCase);
        if (inizio >= 0) testo.Links.Add(inizio, "dorlafen.it".Length, Glourlsito);
        // The handler ignores which link was clicked and always opens Glourlsito.
        testo.LinkClicked += (_, _) => Apriurlfnz(Glourlsito);
        barra.Controls.Add(testo);
        // Windows Forms docks controls in reverse order of addition, so the separator, added last,
        // takes the top line first and the filled label gets the rest.
        barra.Controls.Add(separatore);
        return barra;
    }

    /// <summary>
    /// Returns fixed sets regardless of the active palette, so content can be styled for a theme
    /// other than the current one.
    /// </summary>
    internal static (Color Sfondo, Color Testo, Color Accento, Color Bordo) Coloricontenutofnz(bool chiaro)
    {
        return chiaro
            ? (Glocoloresfondochiaro, Glocoloretestochiaro, Glocoloreaccentochiaro, Glocoloreseparatorechiaro)
            : (Glocoloresfondoscuro, Glocoloretestoscuro, Glocoloreaccentoscuro, Glocoloreseparatorescuro);
    }

    /// <summary>
    /// Only rewrites the shared fields; controls already built keep their colours until they are
    /// rebuilt or restyled.
    /// </summary>
    internal static void Applicapalettefnz(bool chiaro)
    {
        Glotemachiaroattivo = chiaro;
        Glocoloresfondo = chiaro ? Glocoloresfondochiaro : Glocoloresfondoscuro;
        Glocolorepannello = chiaro ? Glocolorepannellochiaro : Glocolorepannelloscuro;
        Glocoloreareascura = chiaro ? Glocoloreareascurachiaro : Glocoloreareascurascuro;
        Glocoloreseparatore = chiaro ? Glocoloreseparatorechiaro : Glocoloreseparatorescuro;
        Glocolorebordoinput = chiaro ? Glocolorebordoinputchiaro : Glocolorebordoinputscuro;
        Glocoloresfondoinput = chiaro ? Glocoloresfondoinputchiaro : Glocoloresfondoinputscuro;
        Glocoloretesto = chiaro ? Glocoloretestochiaro : Glocoloretestoscuro;
        Glocoloretestoinput = chiaro ? Glocoloretestoinputchiaro : Glocoloretestoinputscuro;
        Glocoloreaccento = chiaro ? Glocoloreaccentochiaro : Glocoloreaccentoscuro;
        Glocolorenota = chiaro ? Glocolorenotachiaro : Glocolorenotascuro;
        Glocoloreok = chiaro ? Glocoloreokchiaro : Glocoloreokscuro;
        Glocoloreerrore = chiaro ? Glocoloreerrorechiaro : Glocoloreerrorescuro;
        Glocoloreavviso = chiaro ? Glocoloreavvisochiaro : Glocoloreavvisoscuro;
    }
}
