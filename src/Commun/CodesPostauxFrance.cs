using System.Globalization;
using System.Text;
using System.Text.Json;
using ZalriTix.Fenetres;

namespace ZalriTix.Commun;

/// <summary>Les codes postaux français : codes-postaux.json du paquet npm codes-postaux (MIT), que la
/// construction dépose à côté du programme (codePostal, nomCommune, libelleAcheminement).</summary>
public static class CodesPostauxFrance
{
    public static string Fichier => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "codes-postaux.json");

    // (code postal, ville d'acheminement, clés de recherche de la ville et de la commune)
    private static List<(string CP, string VILLE, string Cle, string CleCommune)> _liste;

    /// <summary>Remplit la ville d'après le code postal (depuisCp), ou le code postal d'après la
    /// ville ; plusieurs réponses passent par Fen_ChoixVille.</summary>
    public static void Recherche(Form f, ChampSaisie cp, ChampSaisie ville, bool depuisCp)
    {
        if (_liste == null)
        {
            if (!File.Exists(Fichier))
            {
                Outils.Erreur("Le fichier des codes postaux est introuvable :" + Environment.NewLine + Fichier);
                return;
            }
            using var flux = File.OpenRead(Fichier);
            using var json = JsonDocument.Parse(flux);
            _liste = json.RootElement.EnumerateArray().Select(e => (e.GetProperty("codePostal").GetString(), e.GetProperty("libelleAcheminement").GetString(),
                Cle(e.GetProperty("libelleAcheminement").GetString()), Cle(e.GetProperty("nomCommune").GetString()))).ToList();
        }
        string cherche = depuisCp ? cp.Valeur.Replace(" ", "") : Cle(ville.Valeur);
        var trouves = _liste.Where(e => depuisCp ? e.CP == cherche : e.Cle == cherche || e.CleCommune == cherche)
            .Select(e => (e.CP, e.VILLE)).Distinct().ToList();
        if (trouves.Count == 0)
        {
            Outils.Info(depuisCp ? "Aucune ville ne correspond au code postal « " + cp.Valeur.Trim() + " »."
                                 : "Aucun code postal ne correspond à la ville « " + ville.Valeur.Trim() + " ».");
            return;
        }
        var choix = trouves[0];
        if (trouves.Count > 1)
        {
            using var fen = new Fen_ChoixVille(trouves);
            if (fen.ShowDialog(f) != DialogResult.OK) return;
            choix = fen.Choix;
        }
        cp.Valeur = choix.CP;
        ville.Valeur = choix.VILLE;
    }

    /// <summary>« Saint-Étienne » et « SAINT ETIENNE » donnent la même clé : majuscules sans
    /// accents, tirets et apostrophes en espaces.</summary>
    private static string Cle(string texte)
    {
        var sb = new StringBuilder();
        foreach (char c in (texte ?? "").ToUpperInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c is '-' or '\'' or '’' ? ' ' : c);
        return string.Join(" ", sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
    }
}
