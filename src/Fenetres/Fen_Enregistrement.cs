using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Enregistrement de la licence achetée. Il passe par le serveur de licences de
/// l'éditeur, qui n'est pas joignable ici : l'enregistrement est refusé, le logiciel reste en
/// version DEMO.</summary>
public class Fen_Enregistrement : FenetreTitre
{
    public Fen_Enregistrement() : base("Enregistrement de la licence de SoftyGest Planning®", 480, 220, false)
    {
        BoutonsTitre(false, false);
        Libelle(Globales.gbActivé ? "Version enregistrée." : "Version DEMO : 50 tâches, 5 fiches, 20 comptes rendus et 5 ressources au plus.",
            14, 44, 452, 40, police: Theme.PoliceTitre);
        var code = new ChampSaisie { Name = "SAI_CODE", Libelle = "Code de licence", LargeurLibelle = 120, Location = new Point(14, 100), Size = new Size(452, 28) };
        Controls.Add(code);
        var enregistrer = new BoutonCampinGest { Text = "Enregistrer", Location = new Point(280, 180), Size = new Size(90, 28), Principal = true };
        var fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(376, 180), Size = new Size(90, 28) };
        Controls.Add(enregistrer);
        Controls.Add(fermer);
        CancelButton = fermer;
        fermer.Click += (_, _) => Close();
        enregistrer.Click += (_, _) => Outils.Erreur("L'enregistrement de la licence est impossible : le serveur de licences de l'éditeur n'est pas joignable depuis ce PC."
            + Environment.NewLine + Environment.NewLine + "SoftyGest Planning reste en version DEMO.");
    }
}
