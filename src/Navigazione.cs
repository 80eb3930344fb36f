namespace PrileRix;

/// <summary>
/// Pila delle schermate: la cima e' quella mostrata, la radice Principale non si toglie mai. Registra solo le
/// destinazioni; chi la cambia chiama poi host.Applicaschermatacorrentefnz().
/// </summary>
internal static class Navigazione
{
    internal static readonly List<Schermata> Glopilaschermate = new() { new Schermata.Principale() };

    /// <summary>Apre una schermata; una uguale a quella in cima (uguaglianza dei record) non si ripete.</summary>
    internal static void Vaifnz(Schermata schermata)
    {
        lock (Glopilaschermate) if (!Glopilaschermate[^1].Equals(schermata)) Glopilaschermate.Add(schermata);
    }

    internal static void Indietrofnz()
    {
        lock (Glopilaschermate) if (Glopilaschermate.Count > 1) Glopilaschermate.RemoveAt(Glopilaschermate.Count - 1);
    }

    /// <summary>Sostituisce la cima; sulla sola radice aggiunge, cosi' Principale resta.</summary>
    internal static void Sostituiscifnz(Schermata schermata)
    {
        lock (Glopilaschermate)
        {
            if (Glopilaschermate.Count > 1) Glopilaschermate[^1] = schermata;
            else Glopilaschermate.Add(schermata);
        }
    }
}
