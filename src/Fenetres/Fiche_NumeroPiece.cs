/*
 * Edits the next devis and facture numbers kept in the NUMEROPIECE table. In "Création" mode the
 * form opens empty and OK inserts a row. In any other mode, Load reads the lowest-id row into the
 * fields, and OK updates that row by its id. In "Modif" mode with no row, the form shows a message
 * and closes. Both fields accept digits only, and labels beside them preview the formatted piece
 * numbers. OK checks the numbers against the int range and against the largest values already
 * stored before saving.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using static ZalriTix.Commun.Bdd;
using static ZalriTix.Commun.Outils;
using static ZalriTix.Commun.Globales;

namespace ZalriTix.Fenetres;

/// <summary>Fenêtre de paramétrage des numéros des pièces (devis &amp; factures).</summary>
public class Fiche_NumeroPiece : Commun.FenetreTitre
{
    /// <summary>
    /// Only "Création" and "Modif" are tested. Any other value behaves like an update when OK is
    /// clicked.
    /// </summary>
    readonly string ModeOuverture;
    /// <summary>
    /// Set only when Initialisation loads a row, otherwise it stays 0. Modifie uses it as the key
    /// of the row to update.
    /// </summary>
    long _id;
    readonly Commun.ChampSaisie SAI_NUMERODEVIS, SAI_NUMEROFACTURE;
    readonly Label LIB_DEVIS, LIB_FACTURE;

    public Fiche_NumeroPiece(string modeOuverture = "Création") : base("Gestion des Numéros des Pièces", 673, 171, false)
    {
        ModeOuverture = modeOuverture;
        StartPosition = FormStartPosition.CenterScreen;

        Libelle("Saisissez les numéros avec un maximum de 10 chiffres." + Environment.NewLine +
            "Exemple de numérotation : Année + Chiffre = 20080001",
            12, 35, 548, 52, alignement: ContentAlignment.TopLeft).Name = "LIB_Libellé6";

        SAI_NUMERODEVIS = new Commun.ChampSaisie { Name = "SAI_NUMERODEVIS", Libelle = "Prochain Numéro Devis",
            LargeurLibelle = 190, Location = new Point(12, 88), Size = new Size(341, 30), MaxLength = 10 };
        SAI_NUMEROFACTURE = new Commun.ChampSaisie { Name = "SAI_NUMEROFACTURE", Libelle = "Prochain Numéro Facture",
            LargeurLibelle = 190, Location = new Point(12, 117), Size = new Size(341, 30), MaxLength = 10 };

        // These preview labels are filled by the TextChanged handlers below and by Initialisation.
        LIB_DEVIS = Libelle("", 359, 95, 200, 20, alignement: ContentAlignment.TopLeft); LIB_DEVIS.Name = "LIB_DEVIS";
        LIB_FACTURE = Libelle("", 359, 124, 200, 20, alignement: ContentAlignment.TopLeft); LIB_FACTURE.Name = "LIB_FACTURE";

        var BTN_OK = new Commun.BoutonCampinGest { Name = "BTN_OK", Text = "OK", Principal = true,
            Location = new Point(575, 39), Size = new Size(80, 24) };
        var BTN_Annuler = new Commun.BoutonCampinGest { Name = "BTN_Annuler", Text = "Annuler",
            Location = new Point(575, 69), Size = new Size(80, 24) };

        Controls.AddRange(new Control[] { SAI_NUMERODEVIS, SAI_NUMEROFACTURE, BTN_OK, BTN_Annuler });
        CancelButton = BTN_Annuler;

        // Saisie numérique uniquement.
        foreach (var c in new[] { SAI_NUMERODEVIS, SAI_NUMEROFACTURE })
        {
            // Keys other than digits are blocked. Control characters such as Backspace still pass,
            // so the editing keys keep working.
            c.Saisie.KeyPress += (s, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
            // This catches pasted text that KeyPress never sees, e.g. "2008-0001" becomes
            // "20080001" with the caret moved to the end. Setting Text raises TextChanged again,
            // and that second pass finds only digits, so it stops.
            c.Saisie.TextChanged += (s, e) =>
            {
                string t = c.Saisie.Text;
                if (!System.Linq.Enumerable.All(t, char.IsDigit))
                {
                    c.Saisie.Text = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(t, char.IsDigit)));
                    c.Saisie.SelectionStart = c.Saisie.TextLength;
                }
            };
        }

        // These handlers are added after the digit filter, so for each change they run after it. A
        // change in either field makes both labels visible.
        SAI_NUMERODEVIS.Saisie.TextChanged += (s, e) => { LIB_DEVIS.Visible = LIB_FACTURE.Visible = true;
            LIB_DEVIS.Text = "DEV" + SAI_NUMERODEVIS.Valeur; };
        SAI_NUMEROFACTURE.Saisie.TextChanged += (s, e) => { LIB_DEVIS.Visible = LIB_FACTURE.Visible = true;
            LIB_FACTURE.Text = TexteFacture(); };

        BTN_Annuler.Click += (s, e) => Close();
        BTN_OK.Click += (s, e) => BTN_OK_Clic();
        Load += (s, e) => Initialisation();
    }

    /// <summary>
    /// For example, VarPrefixeNumerotation "A" and the number 20080001 give "V4-A-20080001".
    /// </summary>
    string TexteFacture() => "V4-" + VarPrefixeNumerotation + "-" + SAI_NUMEROFACTURE.Valeur;
    /// <summary>
    /// A null or DBNull column reads as 0, for example a MAX over an empty table.
    /// </summary>
    static long Nombre(object v) => (v == null || v is DBNull) ? 0 : Convert.ToInt64(v);

    void Initialisation()
    {
        var t = Requete("SELECT FIRST 1 IDNUMEROPIECE, NUMERODEVIS, NUMEROFACTURE FROM NUMEROPIECE ORDER BY IDNUMEROPIECE");
        // Close is queued with BeginInvoke so that it runs after the Load handler returns.
        if (ModeOuverture == "Modif" && t.Rows.Count == 0)
        {
            Info("Le fichier ne contient aucun enregistrement.");
            BeginInvoke(new Action(Close));
            return;
        }
        // Création mode ignores any stored row. The labels stay hidden until the user types.
        if (ModeOuverture == "Création" || t.Rows.Count == 0)
        {
            LIB_DEVIS.Visible = LIB_FACTURE.Visible = false;
            return;
        }
        _id = Convert.ToInt64(t.Rows[0]["IDNUMEROPIECE"]);
        SAI_NUMERODEVIS.Valeur = Nombre(t.Rows[0]["NUMERODEVIS"]).ToString();
        SAI_NUMEROFACTURE.Valeur = Nombre(t.Rows[0]["NUMEROFACTURE"]).ToString();
        LIB_DEVIS.Visible = LIB_FACTURE.Visible = true;
        LIB_DEVIS.Text = "DEV" + SAI_NUMERODEVIS.Valeur;
        LIB_FACTURE.Text = TexteFacture();
    }

    void BTN_OK_Clic()
    {
        // Each lower bound is the largest number stored, the last used. With no row, both are
        // null and read as 0.
        var v = Requete("SELECT MAX(NUMERODEVIS) AS NUMERODEVIS, MAX(NUMEROFACTURE) AS NUMEROFACTURE FROM NUMEROPIECE");
        // Ten digits allow up to 9999999999, which fits in a long but not in an int. That is why
        // the next check is needed.
        long nDev = (long)Val(SAI_NUMERODEVIS.Valeur), nFact = (long)Val(SAI_NUMEROFACTURE.Valeur);

        if (nDev > int.MaxValue || nFact > int.MaxValue)
        {
            Info("Le numéro saisi est trop grand (2147483647 au maximum).");
            return;
        }
        // Only a strictly lower number is refused. With a stored maximum of 20080005, entering
        // 20080004 is rejected and 20080005 is accepted.
        if (v.Rows.Count != 0 && nDev < Nombre(v.Rows[0]["NUMERODEVIS"]))
        {
            Info("Le numéro de Devis que vous avez saisi est inférieur au dernier utilisé. Veuillez resaisir un autre numéro.");
            return;
        }
        if (v.Rows.Count != 0 && nFact < Nombre(v.Rows[0]["NUMEROFACTURE"]))
        {
            Info("Le numéro de Facture que vous avez saisi est inférieur au dernier utilisé. Veuillez resaisir un autre numéro.");
            return;
        }

        // Both numbers are saved as long, after the int range check above.
        var vals = new Dictionary<string, object> { ["NUMERODEVIS"] = nDev, ["NUMEROFACTURE"] = nFact };
        try
        {
            if (ModeOuverture == "Création")
                Ajoute("NUMEROPIECE", vals);
            else
                Modifie("NUMEROPIECE", vals, "IDNUMEROPIECE", _id);
        }
        catch (Exception ex)
        {
            // The form stays open after a failed save, and the exception message is shown under
            // the summary line.
            Info((ModeOuverture == "Création" ? "Impossible d'ajouter un enregistrement" : "Impossible de modifier l'enregistrement")
                + Environment.NewLine + ex.Message);
            return;
        }
        // OK is returned only after the insert or update succeeds.
        DialogResult = DialogResult.OK;
        Close();
    }
}
