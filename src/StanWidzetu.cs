/*
 * Six named values, numbered zero to five in declaration order.
 */
namespace ObdeTro.Mobile;

public enum StanWidzetu
{
    ZalogujSie,
    Wczytywanie,
    Wsparcie,
    BrakDostepu,
    Pusto,
    Dane
}
