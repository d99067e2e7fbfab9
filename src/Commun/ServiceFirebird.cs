using FirebirdSql.Data.Services;

namespace ZalriTix.Commun;

/// <summary>Sauvegarde et restauration par le gestionnaire de services de Firebird, en flux :
/// le .fbk passe par le client, sans fichier sur le serveur. Les deux flux sont lus ou écrits
/// d'un bout à l'autre, sans retour en arrière.</summary>
public static class ServiceFirebird
{
    /// <summary>Écrit la sauvegarde (.fbk) de la base de la chaîne de connexion dans le flux.</summary>
    public static void Sauvegarde(string chaineConnexion, Stream flux)
        => new FbStreamingBackup(chaineConnexion) { OutputStream = flux }.Execute();

    /// <summary>Restaure le .fbk lu dans le flux sur la base de la chaîne de connexion ; les
    /// options sont celles de FbRestoreFlags (Create, Replace...).</summary>
    public static void Restaure(string chaineConnexion, Stream flux, int options)
        => new FbStreamingRestore(chaineConnexion) { InputStream = flux, Options = (FbRestoreFlags)options }.Execute();
}
