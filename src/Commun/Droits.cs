namespace ZalriTix.Commun;

/// <summary>Droits du groupware (GROUPWARE) de l'utilisateur connecté.</summary>
public static class Droits
{
    public const string MessageRefus = "Vous n'avez pas les droits nécessaires pour réaliser cette action.";

    /// <summary>Vrai si l'utilisateur n'a pas de groupware, ou si la colonne du droit vaut 1 dans
    /// le sien. Aucun message.</summary>
    public static bool VerifGroupware(string droit)
    {
        object? groupware = Bdd.Valeur("SELECT IDGROUPWARE FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", Globales.gnUtilisateur));
        if (groupware is null or DBNull) return true;
        object? valeur = Bdd.Valeur("SELECT " + droit + " FROM GROUPWARE WHERE IDGROUPWARE = @G", ("@G", groupware));
        return valeur is null || valeur is not DBNull && Convert.ToInt32(valeur) == 1;
    }

    /// <summary>Comme VerifGroupware, en prévenant l'utilisateur d'un refus.</summary>
    public static bool Autorise(string droit)
    {
        if (VerifGroupware(droit)) return true;
        Outils.Info(MessageRefus);
        return false;
    }
}
