using FirebirdSql.Data.Services;

namespace ZalriTix.Commun;

/// <summary>L'installation du PC serveur (ZalriTix.exe /installserveur et /initsysdba).</summary>
public static class InstallationServeur
{
  /// <summary>Les règles du pare-feu Windows pour la base (3080) et le service de licence (3085),
  /// puis le service de licence.</summary>
  public static void Installe()
   {
     if (Environment.OSVersion.Platform != PlatformID.Win32NT)
      {
        ServiceLicence.RelanceEnAdministrateur("/installserveur");
        return;
      }
     ServiceLicence.Commande("netsh.exe", "advfirewall firewall delete rule name=\"SoftyGest Planning\"");
     ServiceLicence.Commande("netsh.exe", "advfirewall firewall add rule name=\"SoftyGest Planning\" dir=in action=allow protocol=TCP localport=" + Parametres.Port + "," + ServiceLicence.Port);
     MotDePasseServeur.Prepare();
     ServiceLicence.Installe();
   }

  /// <summary>Après l'installation de Firebird : SYSDBA reçoit un mot de passe tiré au hasard, noté
  /// dans connexion.ini. 0 si c'est fait (ou déjà fait), 1 sinon.</summary>
  public static int InitialiseSysdba()
   {
     Parametres.Charger();
     if (Parametres.MotDePasse != "" && Parametres.MotDePasse != Parametres.MotDePasseAbsent)
       return 0;
     string mdp = Convert.ToBase64String(ProtocoleTelephone.Octets(15)).Replace('+', 'x').Replace('/', 'y');
     try
      {
        // Le Firebird qui vient d'être installé a le mot de passe d'origine de SYSDBA.
        new FbSecurity("DataSource=localhost;Port=" + Parametres.Port + ";User=SYSDBA;Password=masterkey").ModifyUser(new FbUserData { UserName = "SYSDBA", UserPassword = mdp });
      }
     catch (Exception ex)
      {
        ServiceLicence.Dit("Impossible de changer le mot de passe SYSDBA de Firebird : " + ex.Message);
        return 1;
      }
     return Outils.IniEcrit("FIREBIRD", "MotDePasse", mdp, Parametres.Fichier) ? 0 : 1;
   }
}
