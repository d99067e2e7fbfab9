namespace ZalriTix.Fenetres;

using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;


/// <summary>
/// Outils communs aux fenêtres : mini-grille, requêtes et actions sur les comptes-rendus.
/// </summary>
internal static class TablesSP
{
    // ========== MINI-GRILLE ==========

    /// <summary>Colonnes décrites par : (champ, titre, largeur (0 = auto), format date ou null).</summary>
    public static SfDataGrid Table(Control parent, int x, int y, int l, int h, AnchorStyles ancre,
        params (string Champ, string Titre, int Largeur, string Format)[] colonnes)
    {
        var t = new SfDataGrid { Location = new Point(x, y), Size = new Size(l, h), AutoGenerateColumns = false, Anchor = ancre };
        t.BeginInit();
        foreach (var c in colonnes)
        {
            GridColumn col;
            // Any non-null format makes a date column. A null format gives a plain text column.
            if (c.Format != null)
            {
                col = new GridDateTimeColumn
                {
                    MappingName = c.Champ,
                    HeaderText = c.Titre,
                    Pattern = Syncfusion.WinForms.Input.Enums.DateTimePattern.Custom,
                    Format = c.Format,
                };
            }
            else
            {
                col = new GridTextColumn { MappingName = c.Champ, HeaderText = c.Titre };
            }
            // A width of 0 or less lets the column share the remaining space.
            if (c.Largeur > 0) col.Width = c.Largeur;
            else col.AutoSizeColumnsMode = Syncfusion.WinForms.DataGrid.Enums.AutoSizeColumnsMode.Fill;
            t.Columns.Add(col);
        }
        t.EndInit();
        Theme.StyleTable(t);
        CadrageCampinGest.Applique(t);
        parent.Controls.Add(t);
        return t;
    }

    /// <summary>Identifiant de la ligne sélectionnée, colonne déclarée.</summary>
    public static long Id(SfDataGrid t, string col)
    {
        // Returns 0 when nothing is selected, the selection is not a DataRowView, or the cell is
        // null. Callers treat 0 as "no row".
        if (t.SelectedItem is System.Data.DataRowView v && v[col] is not DBNull)
            return Convert.ToInt64(v[col]);
        return 0L;
    }

    /// <summary>Sélectionne la ligne portant cet identifiant (colonne col).</summary>
    public static void Selectionne(SfDataGrid t, string col, long id)
    {
        if (t.DataSource is not System.Data.DataTable tab) return;
        var vue = tab.DefaultView.Cast<System.Data.DataRowView>()
            .FirstOrDefault(x => x[col] is not DBNull && Convert.ToInt64(x[col]) == id);
        // An id not present in the current data leaves the selection unchanged.
        if (vue == null) return;
        t.SelectedItem = vue;
        // The position in the view is converted to a grid row index, which counts the header row,
        // before scrolling.
        int i = tab.DefaultView.Cast<System.Data.DataRowView>().ToList().IndexOf(vue);
        if (i >= 0) t.TableControl.ScrollRows.ScrollInView(DataGridIndexResolver.ResolveToRowIndex(t.TableControl, i));
    }

    // ========== LES REQUETES ==========

    /// <summary>Les comptes-rendus d'un client, ou d'une tâche si idTache > 0.
    /// Le libellé du client est rejoint pour l'affichage (la grille montre "NomClient").</summary>
    public static System.Data.DataTable ComptesRendus(long numClient, long idTache)
    {
        // The comment is cut to its first 2000 characters and cast to a UTF8 VARCHAR, so the grid
        // gets a plain string column. Longer texts show truncated.
        string sql = "SELECT C.IDCRV, C.DATE_, CAST(SUBSTRING(C.COMMENTAIRE FROM 1 FOR 2000) AS VARCHAR(2000) CHARACTER SET UTF8) AS COMMENTAIRE, "
            + "C.NUMCLIENT, C.IDTACHE, C.PECLEUNIK, K.NOM AS NOMCLIENT, P.NOMPRENOM "
            + "FROM CRV C LEFT JOIN CLIENT K ON K.NUMCLIENT = C.NUMCLIENT "
            + "LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK "
            + (idTache != 0 ? "WHERE C.IDTACHE = @I " : "WHERE C.NUMCLIENT = @I ")
            + "ORDER BY C.DATE_ DESC, C.IDCRV DESC";
        return Bdd.Requete(sql, ("@I", idTache != 0 ? idTache : numClient));
    }

    /// <summary>Les tâches d'un client, dans l'ordre chronologique décroissant.</summary>
    public static System.Data.DataTable RendezVous(long numClient)
    {
        return Bdd.Requete("SELECT T.IDTACHE, T.DATEDEBUT, T.DATEFIN, T.LIBTACHE, T.DESCRIPTIF, "
            + "T.IMPORTANCE, Y.LIBTACHE AS LIBTACHE_TY, P.NOMPRENOM "
            + "FROM TACHE T JOIN TYPETACHE Y ON Y.IDTYPETACHE = T.IDTYPETACHE "
            + "LEFT JOIN PERSONNE P ON P.PECLEUNIK = T.PECLEUNIK "
            + "WHERE T.NUMCLIENT = @C ORDER BY T.DATEDEBUT DESC", ("@C", numClient));
    }

    // ========== LES ACTIONS LIEES AUX DONNEES ==========

    public static bool ModifieCrv(IWin32Window parent, long idCrv)
    {
        if (idCrv == 0 || !Droits.Autorise("M_CRV")) return false;

        // Le créateur seul peut modifier
        var d = Bdd.LitRecherchePremier("CRV", "IDCRV", idCrv);
        if (d == null) return false;
        // Only the author may edit. A report with no recorded author is refused like one written
        // by someone else.
        if (d["PECLEUNIK"] is DBNull || Convert.ToInt64(d["PECLEUNIK"]) != Globales.gnUtilisateur)
        {
            Outils.Info("Vous n'êtes pas le créateur de ce compte-rendu. Vous ne pouvez donc pas le modifier.");
            return false;
        }

        using var f = new Fiche_CRV("Modif", idCrv);
        // True only when the form closes with OK, so callers reload their grid only after an
        // actual save.
        return f.ShowDialog(parent) == DialogResult.OK;
    }

    public static bool SupprimeCrv(long idCrv)
    {
        if (idCrv == 0 || !Droits.Autorise("S_CRV")) return false;

        var d = Bdd.LitRecherchePremier("CRV", "IDCRV", idCrv);
        if (d == null) return false;
        // Same author rule as editing. It is checked before the confirmation, so a refused user is
        // never asked.
        if (d["PECLEUNIK"] is DBNull || Convert.ToInt64(d["PECLEUNIK"]) != Globales.gnUtilisateur)
        {
            Outils.Info("Vous n'êtes pas le créateur de ce compte-rendu. Vous ne pouvez donc pas le supprimer.");
            return false;
        }
        if (!Outils.OuiNon("Etes-vous certain de vouloir supprimer le compte-rendu sélectionné ?")) return false;

        Bdd.Execute("DELETE FROM CRV WHERE IDCRV = @I", ("@I", idCrv));
        return true;
    }

    public static bool NouveauCrv(IWin32Window parent, long idTache, long numClient)
    {
        if (!Droits.Autorise("A_CRV")) return false;
        if (!Globales.gbActivé)
        {
            int nb = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM CRV"));
            // More than 19 rows means the 20-report demo cap is reached. The count covers every
            // report in the table, not only this client's.
            if (nb > 19)
            {
                Outils.Info("En version DEMO, vous ne pouvez pas créer plus de 20 comptes-rendus.");
                return false;
            }
        }
        using var f = new Fiche_CRV("Création", 0, idTache, numClient);
        return f.ShowDialog(parent) == DialogResult.OK;
    }

    /// <summary>Ouvre la cible avec l'application associée du poste.</summary>
    public static void LanceAppliAssociee(string cible)
    {
        // UseShellExecute laisse Windows choisir l'application associée à la
        // cible : un PDF s'ouvre avec le lecteur PDF, un lien web avec le
        // navigateur, un fichier bureautique avec son application.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(cible) { UseShellExecute = true });
    }

    /// <summary>Une action de fenêtre ne doit jamais faire sortir le logiciel brutalement.</summary>
    public static void Protege(Action a)
    {
        // Any exception is shown to the user and swallowed, so the calling handler simply stops.
        try { a(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }
}
