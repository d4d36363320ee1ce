/*
 * Four named values, numbered from zero in declaration order.
 */
namespace ObdeTro.Mobile;

public enum Sekcja
{
    Zadania,
    Zgloszenia,
    Poczta,
    Skrot
}
