namespace PrileRix;

/// <summary>
/// Finestra principale: un'area per la schermata in cima alla pila di Navigazione e il piede con la firma.
/// Ogni cambio di schermata ricostruisce il controllo da capo e scarta il precedente.
/// </summary>
internal class FormPrincipale : Form
{
    private readonly Panel contenuto = new() { Dock = DockStyle.Fill };
    private Panel piede;

    internal FormPrincipale()
    {
        Text = Tema.Titolofnz();
        Size = new Size(1100, 760);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        piede = Creapiedefnz();
        Controls.Add(contenuto);
        Controls.Add(piede);
        Aggiornaaspettofnz();
    }

    private static Panel Creapiedefnz()
    {
        Panel piede = Tema.Creapiedefirmafnz();
        piede.Dock = DockStyle.Bottom;
        return piede;
    }

    /// <summary>Costruisce il controllo della schermata in cima alla pila; da qualunque thread.</summary>
    internal void Applicaschermatacorrentefnz()
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(Applicaschermatacorrentefnz));
            return;
        }
        Schermata cima;
        lock (Navigazione.Glopilaschemi) cima = Navigazione.Glopilaschemi[^1];
        Control nuovo = cima switch
        {
            Schermata.Account => SchermataAccount.Costruiscifnz(this),
            Schermata.Lista l => SchermataLista.Costruiscifnz(this, l.Contoid, l.Cartellaid),
            Schermata.Lettura l => LettoreHtml.Costruiscifnz(this, l.Messaggioid, l.Contestoids ?? new List<long>()),
            Schermata.Editor e => Editor.Costruiscifnz(this, e.Bozzaid, e.Contoid, e.Cursorinizio, e.Focoa),
            Schermata.Ricerca => SchermataRicerca.Costruiscifnz(this),
            Schermata.Statistiche s => SchermataStatistiche.Costruiscifnz(this, s.Contoid),
            Schermata.ModificaAccount m => ModificaAccount.Costruiscifnz(this, m.Contoid),
            Schermata.Rubrica => SchermataRubrica.Costruiscifnz(this),
            Schermata.Impostazioni => SchermataImpostazioni.Costruiscifnz(this),
            Schermata.Guida => SchermataGuida.Costruiscifnz(this),
            Schermata.Regole => SchermataRegole.Costruiscifnz(this),
            Schermata.EditorRegola r => SchermataEditorRegola.Costruiscifnz(this, r.Id),
            Schermata.ElencoSpam => SchermataElencoSpam.Costruiscifnz(this),
            Schermata.Chiavi => SchermataChiavi.Costruisci(this),
            Schermata.ConfigurazioneGuidata => ConfigurazioneGuidata.Costruiscifnz(this),
            _ => SchermataPrincipale.Costruiscifnz(this),
        };
        nuovo.Dock = DockStyle.Fill;
        contenuto.SuspendLayout();
        foreach (Control vecchio in contenuto.Controls.Cast<Control>().ToList())
        {
            contenuto.Controls.Remove(vecchio);
            vecchio.Dispose();
        }
        contenuto.Controls.Add(nuovo);
        contenuto.ResumeLayout();
    }

    /// <summary>Ridipinge le parti proprie della finestra col tema attivo e ricostruisce la schermata.</summary>
    internal void Aggiornaaspettofnz()
    {
        BackColor = Tema.Glocoloresfondo;
        contenuto.BackColor = Tema.Glocoloresfondo;
        Panel nuovopiede = Creapiedefnz();
        Controls.Remove(piede);
        piede.Dispose();
        piede = nuovopiede;
        Controls.Add(piede);
        Applicaschermatacorrentefnz();
    }
}
