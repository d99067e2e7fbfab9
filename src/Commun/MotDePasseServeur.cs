using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalriTix.Commun;

/// <summary>Le mot de passe Firebird du PC serveur, gardé crypté par Windows (DPAPI, portée de la
/// machine) pour le service de licence, qui ne tourne pas sous le compte de l'utilisateur.</summary>
public static class MotDePasseServeur
{
  private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("ZalriTix.MotDePasseServeur");

  public static string Fichier => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalriTix", "MOTDEPASSE.dat");

  /// <summary>Avant l'installation du service : le mot de passe de connexion.ini, crypté pour ce
  /// PC.</summary>
  public static void Prepare()
   {
     Parametres.Charger();
     Directory.CreateDirectory(Path.GetDirectoryName(Fichier));
     File.WriteAllBytes(Fichier, Dpapi(Encoding.UTF8.GetBytes(Parametres.MotDePasse), protege: true));
   }

  /// <summary>Le mot de passe préparé ; à défaut, celui de connexion.ini.</summary>
  public static string Lit()
   {
     try
      {
        if (File.Exists(Fichier))
          return Encoding.UTF8.GetString(Dpapi(File.ReadAllBytes(Fichier), protege: false));
      }
     catch (CryptographicException)
      { /* fichier d'un autre PC : connexion.ini */ }
     return Parametres.MotDePasse;
   }

  /// <summary>Crypte (protege) ou décrypte des octets pour ce PC.</summary>
  public static byte[] Dpapi(byte[] donnees, bool protege) => protege
    ? ProtectedData.Protect(donnees, Entropie, DataProtectionScope.LocalMachine)
    : ProtectedData.Unprotect(donnees, Entropie, DataProtectionScope.LocalMachine);
}
