/*
 * Rejects an entry whose value contains a semicolon: it shows a message naming the item, focuses
 * the field and returns true.
 */
namespace ZalriTix.Fenetres;

using ZalriTix.Commun;

/// <summary>Refuse un nom contenant le caractère « ; ».</summary>
internal static class NomSansPointVirgule
{
    public static bool Refuse(ChampSaisie c, string quoi)
    {
        if (!c.Valeur.Contains(';')) return false;
        Outils.Info("Vous ne pouvez pas utiliser le caractère ; dans le nom d'" + quoi + ".");
        c.Saisie.Focus();
        return true;
    }
}
