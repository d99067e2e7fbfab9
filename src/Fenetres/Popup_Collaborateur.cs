/*
 * Duplicates one task for collaborators picked in a filterable tick list. The constructor loads
 * the task owner's key and the group list. It refills the grid on load and on each group change,
 * leaving the owner out. OK then gathers the ticked rows. It rewrites the original task's
 * description with every name and gives it a shared link number. It inserts one copy per person,
 * and optionally duplicates the task's repetition cycle for each. Grid cells are read by position:
 * tick, person key, name.
 */
using Syncfusion.Windows.Forms.Tools;
using ZalriTix.Commun;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Fenêtre de sélection du collaborateur qui aura la tâche (en plus de l'auteur) :
    /// - la liste des groupes permet de filtrer les ressources ;
    /// - aucun collaborateur n'est coché au départ, on coche ceux voulus ;
    ///   deux cases Aucun / Tous ;
    /// - la tâche choisie est dupliquée pour chaque collaborateur, avec le même
    ///   numéro de liaison.
    /// </summary>
    public class Popup_Collaborateur : FenetreTitre
    {
        private readonly long _idTache;
        private readonly ListBox LISTE_GROUPE;
        private readonly DataGridView Table_RechercheCollaborateur;
        /// <summary>
        /// Key of the person who owns the task, or 0 when the task row or its value is missing. It
        /// is used to leave that person out of the list.
        /// </summary>
        private readonly long _pecleunikTache;

        public Popup_Collaborateur(long idTache) : base("Sélection des ressources", 286, 670, false)
        {
            _idTache = idTache;
            StartPosition = FormStartPosition.CenterParent;
            _pecleunikTache = Bdd.Valeur(
                "SELECT PECLEUNIK FROM TACHE WHERE IDTACHE = @I", ("@I", idTache)) is object p and not DBNull ? Convert.ToInt64(p) : 0L;

            Controls.Add(new Label
            {
                Text = "Filtrer les collaborateurs par groupe",
                Location = new Point(10, 34), AutoSize = true,
                ForeColor = Theme.Gris, Font = Theme.Police,
            });

            LISTE_GROUPE = new ListBox
            {
                Location = new Point(10, 54), Size = new Size(266, 240),
                Font = Theme.Police, DisplayMember = "LIB", ValueMember = "ID",
            };
            var groupes = new DataTable();
            groupes.Columns.Add("ID", typeof(long));
            groupes.Columns.Add("LIB", typeof(string));
            // -2 is the "all groups" marker; RemplitCollaborateurs drops the group condition when
            // it sees it.
            groupes.Rows.Add(-2L, "<Tous les groupes>");
            foreach (DataRow r in Bdd.Requete(
                "SELECT GRCLEUNIK, GROUPE_RESSOURCE FROM GROUPE ORDER BY GROUPE_RESSOURCE").Rows)
            {
                groupes.Rows.Add(Convert.ToInt64(r["GRCLEUNIK"]), Convert.ToString(r["GROUPE_RESSOURCE"]));
            }
            LISTE_GROUPE.DataSource = groupes;
            Controls.Add(LISTE_GROUPE);

            Table_RechercheCollaborateur = new DataGridView
            {
                Location = new Point(10, 300), Size = new Size(266, 294),
            };
            Theme.StyleTable(Table_RechercheCollaborateur);
            // The grid must stay editable so the tick column can change. The tick column is
            // read-only too: only the CellClick handler below toggles it, or a click on the box
            // itself would toggle it twice.
            Table_RechercheCollaborateur.ReadOnly = false;
            // Column order is relied on elsewhere: cell 0 is the tick, cell 1 the person key, cell
            // 2 the name.
            Table_RechercheCollaborateur.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "COL_SEL", HeaderText = "", Width = 26, ReadOnly = true,
            });
            Table_RechercheCollaborateur.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Col_Pecleunik", Visible = false,
            });
            Table_RechercheCollaborateur.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Nom", HeaderText = "Nom Collaborateur",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true,
            });
            // Un simple clic sur la ligne coche/décoche sa case.
            Table_RechercheCollaborateur.CellClick += (s, e) =>
            {
                // Header clicks have a row index of -1 and are ignored.
                if (e.RowIndex < 0) { return; }
                var cellule = Table_RechercheCollaborateur.Rows[e.RowIndex].Cells[0];
                // A new or null cell is not true, so the first click ticks it.
                cellule.Value = !(cellule.Value is true);
            };
            Controls.Add(Table_RechercheCollaborateur);

            var bAucun = new BoutonCampinGest
            {
                Text = "Aucun", Location = new Point(10, 599), Size = new Size(50, 24),
            };
            var bTous = new BoutonCampinGest
            {
                Text = "Tous", Location = new Point(62, 599), Size = new Size(50, 24),
            };
            // Acts only on rows shown for the current group, since the grid holds nothing else.
            bAucun.Click += (s, e) =>
            {
                foreach (DataGridViewRow ligne in Table_RechercheCollaborateur.Rows)
                {
                    ligne.Cells[0].Value = false;
                }
            };
            bTous.Click += (s, e) =>
            {
                foreach (DataGridViewRow ligne in Table_RechercheCollaborateur.Rows)
                {
                    ligne.Cells[0].Value = true;
                }
            };

            var bOk = new BoutonCampinGest
            {
                Text = "OK", Location = new Point(85, 635), Size = new Size(55, 24), Principal = true,
            };
            var bAnnuler = new BoutonCampinGest
            {
                Text = "Annuler", Location = new Point(147, 635), Size = new Size(70, 24),
            };
            // Errors during validation are reported while the window stays open, so the user can
            // retry.
            bOk.Click += (s, e) => Protege(Valide);
            bAnnuler.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { bAucun, bTous, bOk, bAnnuler });
            CancelButton = bAnnuler;

            // Each group change rebuilds the grid, so ticks made under another group are lost.
            LISTE_GROUPE.SelectedIndexChanged += (s, e) => Protege(RemplitCollaborateurs);
            Load += (s, e) => Protege(RemplitCollaborateurs);
        }

        /// <summary>Exécute une action ; une erreur est montrée à l'utilisateur sans fermer la fenêtre.</summary>
        private void Protege(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre");
            }
        }

        private void RemplitCollaborateurs()
        {
            // A selected value that is not a long is treated as all groups.
            long idGroupe = LISTE_GROUPE.SelectedValue is long l ? l : -2L;
            Table_RechercheCollaborateur.Rows.Clear();
            // The owner is always excluded; the group parameter is supplied only when the SQL
            // contains it.
            string sql = "SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE WHERE PECLEUNIK <> @P"
                + (idGroupe == -2L ? "" : " AND GRCLEUNIK = @G") + " ORDER BY NOMPRENOM";
            var donnees = idGroupe == -2L
                ? Bdd.Requete(sql, ("@P", _pecleunikTache))
                : Bdd.Requete(sql, ("@P", _pecleunikTache), ("@G", idGroupe));
            foreach (DataRow r in donnees.Rows)
            {
                Table_RechercheCollaborateur.Rows.Add(
                    false, Convert.ToInt64(r["PECLEUNIK"]), Convert.ToString(r["NOMPRENOM"]));
            }
        }

        private void Valide()
        {
            // Builds (key, name) pairs from ticked rows only; an empty list stops validation with
            // a message.
            var selection = Table_RechercheCollaborateur.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells[0].Value is true)
                .Select(r => (Convert.ToInt64(r.Cells[1].Value), Convert.ToString(r.Cells[2].Value)))
                .ToList();
            if (selection.Count == 0)
            {
                Outils.Info("Cochez les collaborateurs pour lesquels la tâche doit être dupliquée.");
                return;
            }
            // When this check returns true, validation stops before anything is written.
            if (TachesSP.DemoAtteinte()) { return; }

            var tache = Bdd.LitRecherchePremier("TACHE", "IDTACHE", _idTache);
            // Gives "" for a database null and a trimmed string otherwise. It is first called only
            // after the null check on the next line.
            string Txt(string p) => tache[p] is DBNull ? "" : Convert.ToString(tache[p]).Trim();
            if (tache == null) { Close(); return; }

            // Si la tâche fait partie d'une répétition, on duplique toute la répétition.
            string numRepetee = "";
            // The question is asked only when the task carries a repetition number. Answering no
            // leaves copies with an empty repetition number and no cycle duplication.
            if (Txt("NUMTACHEREPETEE") != "" && Outils.OuiNon(
                "La tâche que vous souhaitez dupliquer est dans un cycle de répétition. Souhaitez-vous également dupliquer toutes les tâches de la répétition ?"))
            {
                numRepetee = Txt("NUMTACHEREPETEE");
            }

            string nomAuteur = Convert.ToString(Bdd.Valeur(
                "SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", _pecleunikTache)) ?? "").Trim();
            // With owner "X" and ticked "A" and "B", the result is "X - A - B". This text goes
            // into every description.
            foreach (var (_, nom) in selection) { nomAuteur += " - " + nom; }
            // The existing description is kept untrimmed and the names line goes after a line
            // break; an empty description becomes just the names.
            string descriptif = Txt("DESCRIPTIF") == ""
                ? nomAuteur
                : Convert.ToString(tache["DESCRIPTIF"]) + Environment.NewLine + nomAuteur;

            // Le numéro de liaison reste identique pour suivre les mises à jour.
            string numLiaison = Txt("NUMTACHELIAISON");
            // A task without a link number gets a new one, made of the machine address and a
            // timestamp to hundredths of a second. It is shared by the original and all copies.
            if (numLiaison == "")
            {
                numLiaison = TachesSP.AdresseMac() + "," + DateTime.Now.ToString("yyyyMMddHHmmssff");
            }

            // The original task is updated before any copy is inserted, so it carries the same
            // description and link number as the copies.
            TachesSP.Modifie(_idTache,
                new Dictionary<string, object?> { ["DESCRIPTIF"] = descriptif, ["NUMTACHELIAISON"] = numLiaison },
                true);

            DateTime debut = Convert.ToDateTime(tache["DATEDEBUT"]);
            DateTime fin = Convert.ToDateTime(tache["DATEFIN"]);
            // A null client is held as 0 here and written back as null in each copy.
            long idClient = tache["NUMCLIENT"] is DBNull ? 0L : Convert.ToInt64(tache["NUMCLIENT"]);
            long idType = Convert.ToInt64(tache["IDTYPETACHE"]);
            foreach (var (idPersonne, _) in selection)
            {
                // Checked before every insert. Breaking leaves the copies already made in place,
                // and the success message below still shows.
                if (TachesSP.DemoAtteinte()) { break; }
                // Each copy is attributed to the current user, assigned to the selected person,
                // and starts with no images.
                Bdd.Ajoute("TACHE", new Dictionary<string, object?>
                {
                    ["AUTEUR"] = Globales.gsGPWPersonne,
                    ["BULLE"] = TachesSP.Bulle(debut, fin, Globales.gsGPWPersonne,
                        Txt("LIBTACHE"), TachesSP.LibelleType(idType), descriptif, idClient),
                    ["DATEDEBUT"] = debut, ["DATEFIN"] = fin,
                    ["DESCRIPTIF"] = descriptif, ["PECLEUNIK"] = idPersonne, ["IDTYPETACHE"] = idType,
                    ["IMAGES"] = "", ["IMPORTANCE"] = tache["IMPORTANCE"], ["LIBTACHE"] = tache["LIBTACHE"],
                    ["NUMTACHELIAISON"] = numLiaison,
                    ["NUMCLIENT"] = idClient == 0L ? null : idClient,
                    ["NUMTACHEREPETEE"] = numRepetee, ["JE"] = tache["JE"], ["DATEMODIF"] = DateTime.Now,
                });
                // The cycle is duplicated once per selected person, with that person's key as the
                // last argument.
                if (numRepetee != "")
                {
                    TachesSP.DuplicationdesRepetitions(_pecleunikTache, numRepetee, _idTache, nomAuteur,
                        TachesSP.AdresseMac(), Globales.gsGPWPersonne, idPersonne);
                }
            }
            Outils.Info("La tâche sélectionnée a bien été dupliquée aux collaborateurs sélectionnés.");
            // OK is returned only on this path. Every earlier exit leaves the dialog result unset.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
