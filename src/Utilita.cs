using System.Globalization;

namespace PrileRix;

/// <summary>Piccoli formati condivisi dalle liste di messaggi.</summary>
internal static class Utilita
{
    internal static readonly CultureInfo Glolocaleitaliano = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>Nome visualizzato del primo mittente ("Nome &lt;x@y&gt;"), altrimenti il suo indirizzo.</summary>
    internal static string Nomebrevemittentefnz(string mittente)
    {
        string primo = Rubrica.Separaindirizzifnz(mittente ?? "").FirstOrDefault() ?? "";
        string nome = Rubrica.Nomedaindirizzofnz(primo);
        return nome.Length > 0 ? nome : Rubrica.Soloindirizzofnz(primo);
    }

    /// <summary>Data in millisecondi Unix, ora locale: "HH:mm" se e' oggi, altrimenti "dd/MM/yyyy".</summary>
    internal static string Formatadatabrevefnz(long dataora)
    {
        DateTime locale = DateTimeOffset.FromUnixTimeMilliseconds(dataora).LocalDateTime;
        return locale.Date == DateTime.Today ? locale.ToString("HH:mm", Glolocaleitaliano) : locale.ToString("dd/MM/yyyy", Glolocaleitaliano);
    }

    /// <summary>Testo dell'avanzamento dello scaricamento, es. "Scarico intestazioni: INBOX (20 di 50)".</summary>
    internal static string Testoavanzamentoscaricofnz(AvanzamentoScarico av)
    {
        string fase = av.Fase == "corpi" ? "Scarico corpi" : "Scarico intestazioni";
        return av.Dascaricare <= 0 ? fase + ": " + av.Cartella + "..." : $"{fase}: {av.Cartella} ({av.Scaricati} di {av.Dascaricare})";
    }
}
