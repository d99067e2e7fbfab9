/*
 * Returns one line of a newline-joined list of names, chosen by the parameter as a zero-based
 * rank. For "A\nB", "1" gives "B" and "2" gives "", and an unreadable parameter counts as 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZalriTix.Commun;

// L'en-tête du panneau donne chaque nom sur une ligne (noms joints par un saut de ligne).
// Paramètre = rang de la ligne à donner (vide au-delà).
public sealed class LigneDuNom : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string[] parties = (System.Convert.ToString(value) ?? "").Split('\n');
        int rang = int.TryParse(System.Convert.ToString(parameter), out int r) ? r : 0;
        return rang < parties.Length ? parties[rang] : "";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}
