namespace ZalriTix.Commun;

/// <summary>Liste déroulante fermée (choix dans la liste seulement), à plat, police du thème.</summary>
public class ComboTelralor : ComboBox
{
    public ComboTelralor()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        Font = Theme.Police;
    }
}
