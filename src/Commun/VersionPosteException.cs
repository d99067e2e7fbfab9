namespace ZalriTix.Commun;

/// <summary>Le poste est plus ancien que la base du dossier.</summary>
public class VersionPosteException : Exception
{
    public VersionPosteException(string message) : base(message) { }
}
