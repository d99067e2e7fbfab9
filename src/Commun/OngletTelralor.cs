namespace ZalriTix.Commun;

/// <summary>Onglets du logiciel : police du thème, onglets un peu plus larges que leur titre.</summary>
public class OngletTelralor : TabControl
{
    public OngletTelralor()
    {
        Font = Theme.Police;
        Padding = new Point(12, 5);
    }
}
