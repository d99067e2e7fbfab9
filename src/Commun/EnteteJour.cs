using System;
using System.Globalization;
using System.Windows.Data;

namespace ZalriTix.Commun;

// En-têtes de jour du planning (modèle ModeleJour de Fen_Demarrage) : valeurs liées = la donnée de
// l'en-tête (la date) et son DayText ; la date est prise où elle se trouve.
public sealed class EnteteAujourdhui : IMultiValueConverter
{
    private static readonly System.Windows.Media.Brush FondJour = Look.Pinceau("#336699"), TexteJour = System.Windows.Media.Brushes.White,
        TexteAutre = Look.Pinceau("#44576B");

    /// <summary>Paramètre "Fond" ou "Texte" : le jour d'aujourd'hui ressort en bleu.</summary>
    public object Convert(object[] valeurs, Type cible, object parametre, CultureInfo culture)
    {
        bool aujourdhui = EnteteJour.Jour(valeurs)?.Date == DateTime.Today;
        return System.Convert.ToString(parametre) == "Fond"
            ? (aujourdhui ? FondJour : System.Windows.Media.Brushes.Transparent)
            : (aujourdhui ? TexteJour : TexteAutre);
    }

    public object[] ConvertBack(object valeur, Type[] cibles, object parametre, CultureInfo culture) => null;
}

public sealed class EnteteJour : IMultiValueConverter
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Paramètre "Nom" (nom court du jour : "lun. ") ou "Num" (numéro du jour) ; sans date, le DayText donné.</summary>
    public object Convert(object[] valeurs, Type cible, object parametre, CultureInfo culture)
    {
        DateTime? d = Jour(valeurs);
        if (d == null) return System.Convert.ToString(parametre) == "Nom" && valeurs.Length > 1 && valeurs[1] is string s ? s : "";
        return System.Convert.ToString(parametre) == "Nom" ? d.Value.ToString("ddd ", Fr) : d.Value.Day.ToString();
    }

    /// <summary>La date de l'en-tête : une valeur DateTime, ou la propriété DateTime de la donnée.</summary>
    internal static DateTime? Jour(object[] valeurs)
    {
        foreach (object v in valeurs)
        {
            if (v is DateTime d) return d;
            if (v?.GetType().GetProperty("DateTime")?.GetValue(v) is DateTime dd) return dd;
        }
        return null;
    }

    public object[] ConvertBack(object valeur, Type[] cibles, object parametre, CultureInfo culture) => null;
}
