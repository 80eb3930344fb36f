/*
 * Shows a modal dialog whose name and email fields start from the first stored account, or empty
 * if there is none. It passes the trimmed values to the callback only when the user pressed Genera
 * and the email is not blank.
 */
namespace PrileRix;

/// <summary>
/// Dialoghi dell'area chiavi: generazione di una coppia PGP con nome e indirizzo.
/// </summary>
internal static class DialoghiChiavi
{
    internal static void Mostradialogogenerafnz(IWin32Window proprietario, Func<string, string, Task> alConferma)
    {
        Account? conto = ArchivioAccesso.Archiviofnz().Elencacontifnz().FirstOrDefault();
        string nome = conto?.Nome ?? "";
        string indirizzo = conto?.Indirizzo ?? "";
        using Form finestra = new()
        {
            Text = "Genera coppia di chiavi PGP",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Tema.Glocoloresfondo,
            Width = 440,
            Height = 260
        };
        TableLayoutPanel radice = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(16, 16, 16, 0)
        };
        radice.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        radice.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        radice.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The setter lambdas write the edited text back into the locals nome and indirizzo, which
        // are read after the dialog closes.
        radice.Controls.Add(Componenti.Creacampotestofnz("Nome", nome, v => nome = v), 0, 0);
        radice.Controls.Add(Componenti.Creacampotestofnz("Indirizzo email", indirizzo, v => indirizzo = v), 0, 1);
        radice.Controls.Add(Componenti.Creaetichettafnz("La generazione (RSA 3072 bit) richiede alcuni secondi.",
            colore: Tema.Glocoloretestoattenuato, dock: DockStyle.Top,
            margine: new Padding(0, 10, 0, 0)), 0, 2);
        FlowLayoutPanel azioni = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 48,
            Padding = new Padding(8)
        };
        // Stays false for Annulla and for closing the window by other means, so only the Genera
        // button can lead to the callback.
        bool confermato = false;
        // With right-to-left flow, the first button added (Annulla) sits at the right edge and
        // Genera appears to its left.
        azioni.Controls.Add(Componenti.Creapulsantetestofnz("Annulla", Tema.Glocoloretesto, () => finestra.Close()));
        azioni.Controls.Add(Componenti.Creapulsantetestofnz("Genera", Tema.Glocoloreaccento, () =>
        {
            confermato = true;
            finestra.Close();
        }));
        finestra.Controls.Add(radice);
        finestra.Controls.Add(azioni);
        // Blocks until one of the buttons or the window closes the form.
        finestra.ShowDialog(proprietario);
        // A confirmed dialog with an email of only spaces does nothing, while an empty name is
        // passed on as "".
        if (confermato && indirizzo.Trim().Length > 0)
        {
            // The callback's task is started and this method returns without waiting for it.
            alConferma(nome.Trim(), indirizzo.Trim());
        }
    }
}
