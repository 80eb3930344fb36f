namespace PrileRix.Tests;

public class NavigazioneTest : Ambiente
{
    [Fact]
    public void La_radice_resta_e_una_destinazione_uguale_non_si_ripete()
    {
        Navigazione.Indietrofnz();
        Assert.Equal(new Schermata.Principale(), Assert.Single(Navigazione.Glopilaschemi));
        Navigazione.Vaifnz(new Schermata.Lista(1, 2));
        Navigazione.Vaifnz(new Schermata.Lista(1, 2));
        Assert.Equal(2, Navigazione.Glopilaschemi.Count);
        Navigazione.Sostituiscifnz(new Schermata.Rubrica());
        Assert.Equal(new Schermata.Rubrica(), Navigazione.Glopilaschemi[^1]);
        Navigazione.Indietrofnz();
        Navigazione.Indietrofnz();
        Assert.Equal(new Schermata.Principale(), Assert.Single(Navigazione.Glopilaschemi));
        Navigazione.Sostituiscifnz(new Schermata.Guida());
        Assert.Equal(new Schermata.Principale(), Navigazione.Glopilaschemi[0]);
    }
}
