/*
 * Drives the screen stack in Navigazione.Glopilaschermate through back, push and replace. The root
 * main screen survives every back. Pushing a screen equal to the top adds nothing, and replacing
 * swaps only the top entry.
 */
namespace PrileRix.Tests;

public class NavigazioneTest : Ambiente
{
    [Fact]
    public void La_radice_resta_e_una_destinazione_uguale_non_si_ripete()
    {
        Navigazione.Indietrofnz();
        Assert.Equal(new Schermata.Principale(), Assert.Single(Navigazione.Glopilaschermate));
        // The second identical push is ignored, so the stack holds the root plus one list.
        Navigazione.Vaifnz(new Schermata.Lista(1, 2));
        Navigazione.Vaifnz(new Schermata.Lista(1, 2));
        Assert.Equal(2, Navigazione.Glopilaschermate.Count);
        Navigazione.Sostituiscifnz(new Schermata.Rubrica());
        Assert.Equal(new Schermata.Rubrica(), Navigazione.Glopilaschermate[^1]);
        Navigazione.Indietrofnz();
        Navigazione.Indietrofnz();
        Assert.Equal(new Schermata.Principale(), Assert.Single(Navigazione.Glopilaschermate));
        // With only the root left, replacing still leaves the main screen at index 0.
        Navigazione.Sostituiscifnz(new Schermata.Guida());
        Assert.Equal(new Schermata.Principale(), Navigazione.Glopilaschermate[0]);
    }
}
