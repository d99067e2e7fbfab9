namespace ZalriTix.Commun;

/// <summary>Cases à cocher arrondies (CaseArrondie) dans les tables : activées une fois au
/// démarrage, Theme.StyleTable les pose sur chaque table Syncfusion.</summary>
public static class CasesTelralor
{
    internal static bool Actives { get; private set; }

    public static void Active() => Actives = true;
}
