using System.Drawing.Drawing2D;

namespace PrileRix;

/// <summary>Forme di base per i controlli disegnati a mano.</summary>
internal static class Forme
{
    /// <summary>Rettangolo con gli angoli arrotondati di raggio dato, da riempire o da contornare.</summary>
    internal static GraphicsPath Rettangoloarrotondatofnz(Rectangle area, int raggio)
    {
        var percorso = new GraphicsPath();
        int diametro = Math.Max(1, Math.Min(raggio * 2, Math.Min(area.Width, area.Height)));
        percorso.AddArc(area.X, area.Y, diametro, diametro, 180, 90);
        percorso.AddArc(area.Right - diametro, area.Y, diametro, diametro, 270, 90);
        percorso.AddArc(area.Right - diametro, area.Bottom - diametro, diametro, diametro, 0, 90);
        percorso.AddArc(area.X, area.Bottom - diametro, diametro, diametro, 90, 90);
        percorso.CloseFigure();
        return percorso;
    }
}

/// <summary>Pulsante quadrato con un'icona di Icone, disegnata nel colore Colore.</summary>
internal class IconaBottone : Control
{
    private readonly Action<Graphics, Rectangle, Color>? disegna;
    private readonly int dimensione;
    private string testo = "";
    private bool sopra;
    private Color colore = Tema.Glocoloretesto;
    private int paddinginterno = 4;

    internal IconaBottone(Action<Graphics, Rectangle, Color>? disegna, int dimensione)
    {
        this.disegna = disegna;
        this.dimensione = dimensione;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(dimensione + 8, dimensione + 8);
        Cursor = Cursors.Hand;
    }

    internal Color Colore { get => colore; set { colore = value; Invalidate(); } }
    internal int Paddinginterno { get => paddinginterno; set { paddinginterno = value; Invalidate(); } }

    /// <summary>Testo accanto all'icona (o da solo, senza icona); allarga il pulsante quanto serve.</summary>
    internal string Testo
    {
        get => testo;
        set
        {
            testo = value;
            Font = new Font("Segoe UI", Tema.Glotagliafontbottone);
            Width = (disegna != null ? dimensione + 8 : 8) + (testo.Length > 0 ? TextRenderer.MeasureText(testo, Font).Width + 8 : 0);
            AccessibleName = testo;
            Invalidate();
        }
    }

    /// <summary>Lo stesso effetto di un clic, per chi lo richiama da un menu.</summary>
    internal void Premifnz() => OnClick(EventArgs.Empty);

    protected override void OnMouseEnter(EventArgs e) { sopra = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { sopra = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (sopra && Enabled)
        {
            using var fondo = new SolidBrush(Tema.Glocoloresfondoazione);
            using var forma = Forme.Rettangoloarrotondatofnz(new Rectangle(0, 0, Width - 1, Height - 1), Tema.Gloraggio);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.FillPath(fondo, forma);
        }
        Rectangle quadrato = testo.Length > 0 ? new Rectangle(0, 0, disegna != null ? dimensione + 8 : 4, Height) : ClientRectangle;
        Rectangle area = Rectangle.Inflate(quadrato, -paddinginterno, -paddinginterno);
        if (disegna != null && area.Width > 0 && area.Height > 0) disegna(e.Graphics, area, colore);
        if (testo.Length > 0)
            TextRenderer.DrawText(e.Graphics, testo, Font, new Rectangle(quadrato.Right, 0, Width - quadrato.Right, Height), colore, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
    }
}

/// <summary>Un pulsante di una finestra a ruoli: testo, ruolo (annulla, distruttivo, secondario, conferma) e azione.</summary>
internal class PulsanteDialogo
{
    internal string Testo;
    internal string Ruolo;
    internal Action Alclic;

    internal PulsanteDialogo(string testo, string ruolo, Action alclic)
    {
        Testo = testo;
        Ruolo = ruolo;
        Alclic = alclic;
    }
}

/// <summary>Pulsante pieno con gli angoli arrotondati.</summary>
internal class PulsanteArrotondato : Button
{
    internal PulsanteArrotondato()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Height = 34;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var sfondo = new SolidBrush(Parent?.BackColor ?? Tema.Glocoloresfondo)) e.Graphics.FillRectangle(sfondo, ClientRectangle);
        using (var fondo = new SolidBrush(Enabled ? BackColor : Tema.Glocoloretestoattenuato))
        using (var forma = Forme.Rettangoloarrotondatofnz(new Rectangle(0, 0, Width - 1, Height - 1), Tema.Gloraggio))
            e.Graphics.FillPath(fondo, forma);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>Casella di testo senza bordo, pensata per stare dentro Componenti.Creacamporadfnz.</summary>
internal class Testosenzabordo : TextBox
{
    internal Testosenzabordo()
    {
        BorderStyle = BorderStyle.None;
    }
}

/// <summary>Scheda: pannello con il fondo arrotondato che ospita il riquadro di lettura.</summary>
internal class PannelloScheda : Panel
{
    internal PannelloScheda()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using (var esterno = new SolidBrush(Parent?.BackColor ?? Tema.Glocoloresfondo)) e.Graphics.FillRectangle(esterno, ClientRectangle);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var fondo = new SolidBrush(BackColor);
        using var forma = Forme.Rettangoloarrotondatofnz(new Rectangle(0, 0, Width - 1, Height - 1), Tema.Gloraggio);
        e.Graphics.FillPath(fondo, forma);
    }
}

/// <summary>Striscia sottile che scorre mentre una sincronizzazione e' in corso; vuota quando e' ferma.</summary>
internal class BarraSincronizzazione : Control
{
    private bool attiva;
    private Color colore = Tema.Glocolorenota;
    private int passo;

    internal BarraSincronizzazione()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        BackColor = Tema.Glocoloresfondo;
    }

    /// <summary>Chiamata a ogni giro del timer della schermata (lista o principale): ridipinge solo se attiva o se lo stato cambia.</summary>
    internal void Impostastatofnz(bool attiva, Color colore)
    {
        if (!attiva && !this.attiva) return;
        this.attiva = attiva;
        this.colore = colore;
        passo = (passo + 1) % 20;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (!attiva) return;
        int larghezza = Math.Max(40, Width / 4);
        int inizio = (Width + larghezza) * passo / 20 - larghezza;
        using var pennello = new SolidBrush(colore);
        e.Graphics.FillRectangle(pennello, inizio, 0, larghezza, Height);
    }
}

/// <summary>Un'azione dei pulsanti diretti e del menu Altro: chiave, etichetta, icona e cosa fa.</summary>
internal class AzioneDiretta
{
    internal string Chiave = "";
    internal string Etichetta = "";
    internal Action<Graphics, Rectangle, Color> Icona = (_, _, _) => { };
    internal Action Onclic = () => { };
}
