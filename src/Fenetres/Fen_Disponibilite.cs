/*
 * Window that lists the people with no task overlapping a chosen period and creates the same task
 * for each person picked in that list. Recherche builds a set of busy person ids from TACHE and an
 * optional set of ids from the chosen competence. It then fills the grid from PERSONNE, skipping
 * anyone busy or lacking that competence. Cree reads the same date pickers, the task type, the
 * descriptif, the two check boxes and the linked client held in Sai_IdClient. It inserts one TACHE
 * row per selected grid row, then reruns Recherche so the newly booked people drop out of the
 * list.
 */
using ZalriTix.Commun;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace ZalriTix.Fenetres
{
    /// <summary>Fenêtre "Ressources disponibles".</summary>
    public class Fen_Disponibilite : FenetreTitre
    {
        /// <summary>
        /// Both Recherche and Cree read the period from these pickers.
        /// </summary>
        private readonly DateTimePicker DATEDEBUT, DATEFIN;
        private readonly ChampCombo COMBO_COMPETENCE, Combo_TYPETACHE;
        /// <summary>
        /// Hidden column 0 holds each person's PECLEUNIK, which Cree reads back through Cells[0].
        /// </summary>
        private readonly DataGridView TABLE_RessourceDisponible;
        private readonly ChampSaisie Sai_Client, SAI_DESCRIPTIF;
        private readonly CheckBox Int_Importance, JE;
        private readonly ToolTip bulle;
        /// <summary>
        /// Id of the linked client, where 0 means no link. The search dialog sets it and the x
        /// button clears it; Cree writes null to NUMCLIENT when it is 0.
        /// </summary>
        private long Sai_IdClient;

        public Fen_Disponibilite() : base("Recherche des Ressources disponibles pour une période donnée", 870, 600, false)
        {
            BoutonsTitre(false, false);
            StartPosition = FormStartPosition.CenterParent;
            bulle = new ToolTip();
            var periode = new BoutonCampinGest { Text = "Période prédéfinie", Location = new System.Drawing.Point(14, 43), Size = new System.Drawing.Size(143, 24) };
            Controls.Add(periode);
            DATEDEBUT = OutilsAnalyse.Date(this, "Date début", 163, 43, 74, true);
            var jd = new BoutonCampinGest { Text = "J", Location = new System.Drawing.Point(391, 43), Size = new System.Drawing.Size(24, 24) };
            DATEFIN = OutilsAnalyse.Date(this, "Date fin", 421, 43, 56, true);
            var jf = new BoutonCampinGest { Text = "J", Location = new System.Drawing.Point(631, 43), Size = new System.Drawing.Size(24, 24) };
            bulle.SetToolTip(jd, "Appliquer la journée entière en fonction de la date de début");
            bulle.SetToolTip(jf, "Appliquer la journée entière en fonction de la date de fin");
            // The default period runs from 08:00 to 18:00 today.
            DATEDEBUT.Value = DateTime.Today.AddHours(8);
            DATEFIN.Value = DateTime.Today.AddHours(18);
            // Widens the period to the whole day of the start date: a start at 10:30 gives 00:00
            // to 23:59 of that day. The jf handler below does the same from the end date.
            jd.Click += (_, _) => { DATEDEBUT.Value = DATEDEBUT.Value.Date; DATEFIN.Value = DATEDEBUT.Value.Date.AddHours(23).AddMinutes(59); };
            jf.Click += (_, _) => { DATEDEBUT.Value = DATEFIN.Value.Date; DATEFIN.Value = DATEFIN.Value.Date.AddHours(23).AddMinutes(59); };
            // The chosen period's end is pushed to 23:59 of that day so it covers the whole final
            // day.
            periode.Click += (_, _) => PeriodePredefinie.Ouvre(periode, (debut, fin) =>
            {
                DATEDEBUT.Value = debut;
                DATEFIN.Value = fin.AddHours(23).AddMinutes(59);
            }, false);
            Controls.Add(jd); Controls.Add(jf);
            COMBO_COMPETENCE = new ChampCombo { Libelle = "Compétence", LargeurLibelle = 76, Location = new System.Drawing.Point(660, 43), Size = new System.Drawing.Size(198, 26) };
            // Recherche treats a ValeurId of 0 as no competence filter.
            COMBO_COMPETENCE.Remplit(Bdd.Requete("SELECT IDCOMPETENCE, COMPETENCE FROM COMPETENCE ORDER BY COMPETENCE"), "COMPETENCE", "IDCOMPETENCE", "<toutes>");
            Controls.Add(COMBO_COMPETENCE);
            var rechercher = new BoutonCampinGest { Text = "Rechercher les ressources disponibles", Location = new System.Drawing.Point(13, 78), Size = new System.Drawing.Size(308, 28), Principal = true };
            rechercher.Click += (_, _) => OutilsAnalyse.Protege(Recherche);
            Controls.Add(rechercher);
            TABLE_RessourceDisponible = new DataGridView { Location = new System.Drawing.Point(13, 113), Size = new System.Drawing.Size(308, 475), MultiSelect = true };
            // MultiSelect is set again after styling so several people can be selected, since Cree
            // works on SelectedRows.
            Theme.StyleTable(TABLE_RessourceDisponible); TABLE_RessourceDisponible.MultiSelect = true;
            TABLE_RessourceDisponible.Columns.Add(new DataGridViewTextBoxColumn { Name = "Col_Pecleunik", Visible = false });
            TABLE_RessourceDisponible.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nom des ressources disponibles", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            Controls.Add(TABLE_RessourceDisponible);
            Sai_Client = new ChampSaisie { Libelle = TermeAffaire.Nom, LargeurLibelle = TermeAffaire.LargeurLibelle(76), Location = new System.Drawing.Point(327, 112), Size = new System.Drawing.Size(450, 28), LectureSeule = true };
            Controls.Add(Sai_Client);
            var btRech = AjouteBouton(777, "IA_Rechercher_Bleu_16.png", "...", "Rechercher (" + TermeAffaire.Min + ")");
            btRech.Click += (_, _) => OutilsAnalyse.Protege(() =>
            {
                using Fen_SelectClient f = new Fen_SelectClient();
                // Cancelling, or returning client 0, keeps the previous link.
                if (f.ShowDialog(this) != DialogResult.OK || f.NumClient == 0) return;
                Sai_IdClient = f.NumClient; Sai_Client.Valeur = TachesSP.TexteClient(Sai_IdClient);
            });
            AjouteBouton(803, "IA_Voir_Bleu_16.png", "o", "Voir la fiche sélectionnée").Click += (_, _) => OutilsAnalyse.Protege(() =>
            {
                // Does nothing without a linked client or without the M_CLIENT right.
                if (Sai_IdClient == 0 || !Droits.Autorise("M_CLIENT")) return;
                using (Fiche_CLIENT f = new Fiche_CLIENT("Modif", Sai_IdClient))
                {
                    f.ShowDialog(this);
                }
                // The label is reloaded after the form closes because the client record may have
                // been edited there.
                Sai_Client.Valeur = TachesSP.TexteClient(Sai_IdClient);
            });
            AjouteBouton(829, "IA_Supprimer_Rouge_16.png", "x", "Retirer le lien (" + TermeAffaire.Min + ")").Click += (_, _) => { Sai_IdClient = 0; Sai_Client.Valeur = ""; };
            Combo_TYPETACHE = new ChampCombo { Libelle = "Type tâche", LargeurLibelle = 76, Location = new System.Drawing.Point(327, 143), Size = new System.Drawing.Size(528, 26) };
            // Cree refuses to run while this combo's ValeurId is 0.
            Combo_TYPETACHE.Remplit(Bdd.Requete("SELECT IDTYPETACHE, LIBTACHE FROM TYPETACHE ORDER BY LIBTACHE"), "LIBTACHE", "IDTYPETACHE", "");
            Controls.Add(Combo_TYPETACHE);
            Int_Importance = new CheckBox { Text = "Tâche importante", Location = new System.Drawing.Point(327, 173), AutoSize = true, ForeColor = Theme.Gris };
            JE = new CheckBox { Text = "Affichage Journée entière", Location = new System.Drawing.Point(470, 173), AutoSize = true, ForeColor = Theme.Gris };
            Controls.Add(Int_Importance); Controls.Add(JE);
            SAI_DESCRIPTIF = new ChampSaisie { Libelle = "Descriptif", LibelleEnHaut = true, Multiligne = true, Location = new System.Drawing.Point(327, 201), Size = new System.Drawing.Size(532, 350), MaxLength = 2000 };
            var menu = new ContextMenuStrip { Font = Theme.Police };
            menu.Items.Add("Insérer les coordonnées de la fiche sélectionnée (" + TermeAffaire.Min + ")", null, (_, _) => OutilsAnalyse.Protege(() =>
            {
                if (Sai_IdClient == 0) return;
                // If no CLIENT row matches the id, nothing is inserted.
                DataRow? r = Bdd.LitRecherchePremier("CLIENT", "NUMCLIENT", Sai_IdClient);
                if (r == null) return;
                string txt = OutilsAnalyse.Txt(r["NOM"]) + " - " + OutilsAnalyse.Txt(r["ADRESSE"]) + " - " + OutilsAnalyse.Txt(r["CODEPOSTAL"]) + " - " + OutilsAnalyse.Txt(r["VILLE"]);
                // The phone gets a "Téléphone :" prefix and the mobile is added bare; each is
                // added only when not empty.
                if (OutilsAnalyse.Txt(r["TELEPHONE"]) != "") txt += " - Téléphone : " + OutilsAnalyse.Txt(r["TELEPHONE"]);
                if (OutilsAnalyse.Txt(r["MOBILE"]) != "") txt += " - " + OutilsAnalyse.Txt(r["MOBILE"]);
                // Adds the text on a new line after any existing descriptif instead of replacing
                // it.
                SAI_DESCRIPTIF.Valeur = SAI_DESCRIPTIF.Valeur == "" ? txt : SAI_DESCRIPTIF.Valeur + Environment.NewLine + txt;
            }));
            SAI_DESCRIPTIF.Saisie.ContextMenuStrip = menu; OutilsAnalyse.MenuAlinea(SAI_DESCRIPTIF, menu);
            Controls.Add(SAI_DESCRIPTIF);
            var creer = new BoutonCampinGest { Text = "Créer la tâche pour les ressources sélectionnées", Location = new System.Drawing.Point(527, 558), Size = new System.Drawing.Size(332, 28), Principal = true };
            creer.Click += (_, _) => OutilsAnalyse.Protege(Cree);
            Controls.Add(creer);
        }

        /// <summary>Petit bouton à image (texte de secours si l'image est introuvable).</summary>
        private BoutonCampinGest AjouteBouton(int x, string image, string texte, string aide)
        {
            // If the image cannot be loaded, the short text is shown instead.
            BoutonCampinGest b = new BoutonCampinGest { Location = new System.Drawing.Point(x, 114), Size = new System.Drawing.Size(26, 24), Image = ImagesCampinGest.Charge(image, 0) };
            if (b.Image == null) b.Text = texte;
            bulle.SetToolTip(b, aide); Controls.Add(b); return b;
        }
        private void Recherche()
        {
            // Rejects an empty or reversed period before any query runs.
            if (DATEDEBUT.Value >= DATEFIN.Value) { Outils.Info("La date de début ne peut être supérieure ou égale à la date de fin."); return; }
            // A task makes a person busy when it starts before the period ends and ends after it
            // starts. A task from 08:00 to 10:00 does not block a search from 10:00 to 12:00,
            // because DATEFIN > @DD is false.
            HashSet<long> occupees = Bdd.Requete("SELECT DISTINCT PECLEUNIK FROM TACHE WHERE DATEDEBUT < @DF AND DATEFIN > @DD", ("@DD", DATEDEBUT.Value), ("@DF", DATEFIN.Value)).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["PECLEUNIK"])).ToHashSet();
            long iComp = COMBO_COMPETENCE.ValeurId;
            // Null means no filter; otherwise the set holds only the people linked to the chosen
            // competence.
            HashSet<long>? compet = iComp == 0 ? null : Bdd.Requete("SELECT PECLEUNIK FROM RESSOURCECOMPETENCE WHERE IDCOMPETENCE = @C", ("@C", iComp)).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["PECLEUNIK"])).ToHashSet();
            // Rows are cleared before refilling so earlier results do not remain.
            TABLE_RessourceDisponible.Rows.Clear();
            foreach (DataRow r in Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE ORDER BY NOMPRENOM").Rows)
            {
                long pk = Convert.ToInt64(r["PECLEUNIK"]);
                if (occupees.Contains(pk)) continue;
                // A person is kept only if they are free and, when a filter is set, have the
                // competence.
                if (compet != null && !compet.Contains(pk)) continue;
                TABLE_RessourceDisponible.Rows.Add(pk, OutilsAnalyse.Txt(r["NOMPRENOM"]));
            }
            // No row starts selected, so Cree requires the user to pick people.
            TABLE_RessourceDisponible.ClearSelection();
            if (TABLE_RessourceDisponible.Rows.Count == 0) Outils.Info("Aucune ressource disponible n'a été trouvée pour cette période.");
        }
        private void Cree()
        {
            // Returns silently when the demo limit is reached or the A_TACHE right is missing.
            if (TachesSP.DemoAtteinte() || !Droits.Autorise("A_TACHE")) return;
            if (TABLE_RessourceDisponible.Rows.Count == 0) { Outils.Info("Il n'y a pas de ressource disponible pour la période sélectionnée."); return; }
            if (Combo_TYPETACHE.ValeurId == 0) { Outils.Info("Vous n'avez pas sélectionné le Type de Tâche."); Combo_TYPETACHE.Combo.Focus(); return; }
            DateTime d = DATEDEBUT.Value, f = DATEFIN.Value;
            // Seconds are dropped, so 10:30:42 becomes 10:30:00. The order is checked again
            // because two times in the same minute become equal after truncation.
            d = d.AddSeconds(-d.Second); f = f.AddSeconds(-f.Second);
            if (d >= f) { Outils.Info("La date de début ne peut être supérieure ou égale à la date de fin."); return; }
            // The selection is copied to a list because Recherche clears the grid afterwards.
            List<DataGridViewRow> lignes = TABLE_RessourceDisponible.SelectedRows.Cast<DataGridViewRow>().ToList();
            if (lignes.Count == 0) { Outils.Info("Sélectionnez les ressources pour lesquelles la tâche doit être créée."); return; }
            // The type's display text serves as both label arguments of Bulle and as LIBTACHE.
            string lib = Combo_TYPETACHE.Combo.Text;
            foreach (DataGridViewRow l in lignes)
            {
                // The demo limit is checked before each insert, so the loop can stop partway; rows
                // already inserted remain.
                if (TachesSP.DemoAtteinte()) break;
                // One TACHE row per selected person, all sharing the same period, type,
                // descriptif, flags and client link.
                Bdd.Ajoute("TACHE", new Dictionary<string, object?>
                {
                    ["AUTEUR"] = Globales.gsGPWPersonne, ["BULLE"] = TachesSP.Bulle(d, f, Globales.gsGPWPersonne, lib, lib, SAI_DESCRIPTIF.Valeur, Sai_IdClient),
                    ["DATEDEBUT"] = d, ["DATEFIN"] = f, ["DESCRIPTIF"] = SAI_DESCRIPTIF.Valeur, ["PECLEUNIK"] = Convert.ToInt64(l.Cells[0].Value),
                    ["IDTYPETACHE"] = Combo_TYPETACHE.ValeurId, ["IMAGES"] = "", ["IMPORTANCE"] = Int_Importance.Checked ? 1 : 0, ["LIBTACHE"] = lib,
                    ["NUMCLIENT"] = Sai_IdClient == 0 ? null : Sai_IdClient, ["JE"] = JE.Checked ? 1 : 0, ["DATEMODIF"] = DateTime.Now
                });
            }
            Outils.Info("Les tâches ont bien été créées pour la période indiquée aux ressources sélectionnées.");
            // Since the truncated period always has d < f, each new task overlaps the search
            // period, so the people just booked disappear from the refreshed list.
            Recherche();
        }
    }
}
