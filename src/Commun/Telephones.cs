namespace ZalriTix.Commun;

/// <summary>Les téléphones et PC appairés au dossier ouvert (table TELEPHONE).</summary>
public static class Telephones
{
  /// <summary>Sans 0, O, 1, I : rien à confondre en le recopiant.</summary>
  private const string Signes = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

  /// <summary>Un code d'appairage à usage unique, valable 5 minutes : (fin de validité, code).
  /// Les codes expirés qui n'ont appairé aucun appareil sont effacés.</summary>
  public static (DateTime, string) CreeCode()
   {
     string code = new string(ProtocoleTelephone.Octets(10).Select(o => Signes[o % Signes.Length]).ToArray());
     code = code.Substring(0, 5) + "-" + code.Substring(5);
     DateTime maintenant = DateTime.Now;
     Bdd.Execute("DELETE FROM TELEPHONE WHERE CODETEL IS NULL AND DATECODE < @D", ("@D", maintenant.AddMinutes(-5)));
     Bdd.Execute("INSERT INTO TELEPHONE (CODEAPPAIRAGE, DATECODE) VALUES (@C, @D)", ("@C", code), ("@D", maintenant));
     return (maintenant.AddMinutes(5), code);
   }
}
