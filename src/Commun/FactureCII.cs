/*
 * Plain data holder for an electronic invoice that callers fill in. It has no behaviour and
 * computes nothing, so totals and the VAT breakdown are whatever the caller sets. String fields
 * default to empty and collections to empty instances, so they are non-null unless reassigned.
 */
using System;
using System.Collections.Generic;

namespace ZalriTix.Commun
{
    /// <summary>
    /// Données d'une facture électronique : vendeur, acheteur, lignes,
    /// ventilation de la TVA, totaux et notes.
    /// </summary>
    public class FactureCII
    {
        public string Profil = "";

        /// <summary>Devise de la facture.</summary>
        public string Devise = "EUR";
        public string Numero = "";
        /// <summary>
        /// Null means no date is set.
        /// </summary>
        public DateTime? Date;
        /// <summary>Échéance du paiement.</summary>
        public DateTime? Echeance;

        public Partie Vendeur = new Partie();
        public Partie Acheteur = new Partie();

        public List<Ligne> Lignes = new List<Ligne>();
        /// <summary>
        /// One entry per VAT rate with its base and amount; nothing here checks them against Lignes
        /// or the totals.
        /// </summary>
        public List<(decimal Base, decimal Taux, decimal Montant)> Tva
            = new List<(decimal, decimal, decimal)>();

        public decimal TotalHT, TotalTVA, TotalTTC, NetAPayer;

        /// <summary>Notes hors des lignes.</summary>
        public List<string> Notes = new List<string>();

        public class Partie
        {
            public string Nom = "";
            public string Adresse = "";
            public string CP = "";
            public string Ville = "";
            public string Pays = "";
            public string Siren = "";
            public string Tva = "";
            public string Email = "";
        }

        public class Ligne
        {
            public string Num = "";
            public string Libelle = "";
            public decimal Quantite;
            public decimal PrixUnitaireHT;
            public decimal TotalHT;
            public decimal TauxTva;
        }
    }
}
