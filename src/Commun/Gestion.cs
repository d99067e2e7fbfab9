namespace ZalriTix.Commun;

/// <summary>Stock d'un dépôt : nommé par Globales, aucune autre partie du programme ne s'en sert.</summary>
public struct st_Stock
{
}

/// <summary>Données de facture : nommées par Globales, aucune autre partie du programme ne s'en
/// sert.</summary>
public class STDataFact
{
}
