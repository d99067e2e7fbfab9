/*
 * Carries out the task commands of a planning view against the TACHE table. Most commands check a
 * right through Droits, then act on one of two things: the task id given by the selection
 * callback, or the rows found for the hovered resource and day or week. They then apply the lock
 * and author checks, write through Bdd or open a dialog, and finally call the refresh callback.
 * The copied id and the cut flag are static, so every instance shares them and a task copied
 * through one instance can be pasted through another. The bulk methods read RessourceSurvol and
 * DateSurvol, which callers must set first. Several commands reset the copied id, so a paste made
 * after them reports that nothing was copied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;
using static ZalriTix.Commun.TachesSP;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Opérations sur les tâches communes aux deux plannings (menu contextuel) :
    /// copier, coller, dupliquer, décaler, déplacer, supprimer, périodicité,
    /// verrouiller, comptes-rendus et rendez-vous client.
    /// </summary>
    public sealed class OperationsTaches
    {
        private readonly IWin32Window _fenetre;
        /// <summary>
        /// Callback that returns the id of the selected task, with 0 meaning no selection; it is
        /// read again on every command, so it always reflects the current selection.
        /// </summary>
        private readonly Func<long> _selection;   // tâche sélectionnée
        private readonly Action _rafraichit;      // rafraîchit le planning ouvert
        /// <summary>
        /// Set by the caller and used by the bulk day/week commands; 0 makes each of them return
        /// silently.
        /// </summary>
        public long RessourceSurvol;              // ressource survolée par la souris
        /// <summary>
        /// Starts at MinValue; TachesSurvolees uses it as is, so callers must set it together with
        /// RessourceSurvol.
        /// </summary>
        public DateTime DateSurvol = DateTime.MinValue;

        /// <summary>
        /// Id of the task to paste, or 0 when nothing is copied; being static, it survives across
        /// instances until a paste after a cut, a failed selection or certain commands reset it.
        /// </summary>
        private static long VarIdTacheCopiee;
        /// <summary>
        /// True when the copied task was cut rather than copied; BT_CollerTache then moves its
        /// reports and documents and deletes the original.
        /// </summary>
        private static bool VarCouperColler;

        /// <summary>
        /// Only stores the window and the two callbacks; nothing is read from the database until a
        /// command runs.
        /// </summary>
        public OperationsTaches(IWin32Window fenetre, Func<long> tacheSelectionnee, Action rafraichit)
        {
            _fenetre = fenetre;
            _selection = tacheSelectionnee;
            _rafraichit = rafraichit;
        }

        // ====================================================================
        //  Utilitaires communs
        // ====================================================================
        private static bool Verrouillee(DataRow t, string message)
        {
            // A null or zero VERROUILLEPAR means unlocked; any other value is the id of the person
            // holding the lock, and the message is shown before returning true.
            if (t["VERROUILLEPAR"] is not DBNull && Convert.ToInt64(t["VERROUILLEPAR"]) != 0)
            {
                Outils.Info(message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps Sunday..Saturday (0..6) to 6,0,1..5 days since Monday. For example, a Wednesday
        /// gives (3+6)%7 = 2 and steps back to Monday, while a Sunday steps back 6 days. The time
        /// is dropped.
        /// </summary>
        private static DateTime Lundi(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

        /// <summary>Renvoie la tâche sélectionnée ; indique par un message si aucune ne l'est.</summary>
        public long TacheChoisie(string message)
        {
            // A failed selection also resets the copied id, so a later paste shows the "copy
            // first" message instead of pasting an older task.
            long id = _selection();
            if (id == 0)
            {
                Outils.Info(message);
                VarIdTacheCopiee = 0;
            }
            return id;
        }

        // ====================================================================
        //  Copier / couper / coller
        // ====================================================================
        public void BT_CopierTache()
        {
            // Copy only records the id; the row is read again at paste time, so a paste uses the
            // task as it is then, not as it was when copied.
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche pour pouvoir la copier.");
            if (id == 0) return;
            VarIdTacheCopiee = id;
            VarCouperColler = false;
        }

        /// <summary>Couper : comme copier, mais la tâche d'origine sera supprimée au collage.</summary>
        public void BT_ctrlX()
        {
            // Cutting needs the delete right because the paste deletes the original task.
            if (!Droits.Autorise("S_TACHE")) return;
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche pour pouvoir la copier.");
            if (id == 0) return;

            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);
            if (t == null) return;
            // The lock and author checks run here, at cut time, not at paste time. A refused cut
            // also clears any previous copy.
            if (Verrouillee(t, "Cette tâche est verrouillée. Vous ne pouvez pas la couper/coller.")) { VarIdTacheCopiee = 0; return; }
            if (!SuppressionPermise(t))
            {
                Outils.Info(MessageAuteur(t));
                VarIdTacheCopiee = 0;
                return;
            }
            VarIdTacheCopiee = id;
            VarCouperColler = true;
        }

        /// <summary>
        /// Paste target comes from the caller. A zero resource or a MinValue date, such as no cell
        /// under the mouse, stops the paste silently after the rights, copy and demo checks.
        /// </summary>
        public void BT_CollerTache(DateTime maDate, long maRessource)
        {
            if (!Droits.Autorise("A_TACHE")) return;
            if (VarIdTacheCopiee == 0)
            {
                Outils.Info("Vous devez d'abord sélectionner et copier une tâche pour pouvoir réaliser une copie.");
                return;
            }
            if (DemoAtteinte()) return;
            if (maRessource == 0 || maDate == DateTime.MinValue) return;

            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", VarIdTacheCopiee);
            if (t == null) return;

            // Times of day are kept and the task is moved to the target date, keeping its span in
            // calendar days. For example, Mon 22:00 to Tue 06:00 has a span of 1, so pasting on a
            // Friday gives Fri 22:00 to Sat 06:00.
            DateTime heureDeb = Convert.ToDateTime(t["DATEDEBUT"]);
            DateTime heureFin = Convert.ToDateTime(t["DATEFIN"]);
            int decalage = (heureFin.Date - heureDeb.Date).Days;
            DateTime debut = maDate.Date + heureDeb.TimeOfDay;
            DateTime fin = maDate.Date.AddDays(decalage) + heureFin.TimeOfDay;
            // A null client becomes 0 so it can be passed to Bulle, and is written back as null
            // below.
            long client = t["NUMCLIENT"] is DBNull ? 0 : Convert.ToInt64(t["NUMCLIENT"]);
            long type = Convert.ToInt64(t["IDTYPETACHE"]);
            string bulle = Bulle(debut, fin,
                Globales.gsGPWPersonne, Convert.ToString(t["LIBTACHE"]), LibelleType(type),
                Convert.ToString(t["DESCRIPTIF"]), client);

            // The pasted row gets the current person as author and fresh bulle text. Link,
            // repetition and lock columns are not set in this dictionary.
            long collee = Bdd.AjouteId("TACHE", new Dictionary<string, object>
            {
                ["AUTEUR"] = Globales.gsGPWPersonne,
                ["BULLE"] = bulle,
                ["DATEDEBUT"] = debut,
                ["DATEFIN"] = fin,
                ["DESCRIPTIF"] = t["DESCRIPTIF"],
                ["PECLEUNIK"] = maRessource,
                ["IDTYPETACHE"] = type,
                ["IMAGES"] = "",
                ["IMPORTANCE"] = t["IMPORTANCE"],
                ["LIBTACHE"] = t["LIBTACHE"],
                ["NUMCLIENT"] = client == 0 ? null : client,
                ["JE"] = t["JE"],
                ["DATEMODIF"] = DateTime.Now
            }, "IDTACHE");
            // Audible confirmation that the new row was inserted.
            System.Media.SystemSounds.Beep.Play();

            if (VarCouperColler)
            {
                // Reset before the moves so the flag does not stay set for a later copy.
                VarCouperColler = false;
                // Les comptes rendus et documents de la tâche déplacée la suivent.
                Bdd.Execute("UPDATE CRV SET IDTACHE = @N WHERE IDTACHE = @I", ("@N", collee), ("@I", VarIdTacheCopiee));
                // Both re-pointings run before the delete, so the reports and documents are
                // attached to the new task before the original id disappears.
                Bdd.Execute("UPDATE DOCUMENT SET IDTACHE = @N WHERE IDTACHE = @I", ("@N", collee), ("@I", VarIdTacheCopiee));
                Bdd.Execute("DELETE FROM TACHE WHERE IDTACHE = @I", ("@I", VarIdTacheCopiee));
                // After a cut-paste there is nothing left to paste; after a plain copy the id
                // stays, so the same task can be pasted several times.
                VarIdTacheCopiee = 0;
            }
            _rafraichit();
        }

        // ====================================================================
        //  Dupliquer / Décaler / Déplacer tâches
        // ====================================================================
        public void DupliquerTache()
        {
            // Duplication both creates and changes tasks, so both rights are required. The
            // Popup_Collaborateur dialog does the work for this task id.
            if (!Droits.Autorise("A_TACHE") || !Droits.Autorise("M_TACHE")) return;
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche pour pouvoir la dupliquer.");
            if (id == 0) return;
            using (Popup_Collaborateur f = new(id)) f.ShowDialog(_fenetre);
            // The planning is refreshed however the dialog was closed.
            _rafraichit();
        }

        public void DecalerTache()
        {
            if (!Droits.Autorise("M_TACHE")) return;
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche pour pouvoir la décaler.");
            if (id == 0) return;

            // A return of 0 is treated as "nothing to do", whether the dialog was cancelled or
            // zero days were entered.
            int jours = Popup_JourDecalage.Demande(_fenetre);
            if (jours == 0) return;

            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);
            if (t == null || Verrouillee(t, "Cette tâche est verrouillée. Vous ne pouvez pas la décaler.")) return;

            // A non-empty NUMTACHELIAISON marks a task that belongs to a duplicated group.
            string liaison = Convert.ToString(t["NUMTACHELIAISON"]).Trim();
            bool tout = false;
            if (liaison != "")
            {
                tout = Outils.OuiNon("Voulez-vous décaler également les autres tâches dupliquées ?" +
                    Environment.NewLine + Environment.NewLine +
                    "ATTENTION : si vous répondez NON, la tâche sélectionnée ne sera plus liée aux autres tâches dupliquées.");
                // Answering No writes an empty link key below, which detaches this task from its
                // group.
                if (!tout) liaison = "";
            }

            // Both dates move by the same number of days, so the duration is unchanged.
            Modifie(id, new Dictionary<string, object>
            {
                ["DATEDEBUT"] = Convert.ToDateTime(t["DATEDEBUT"]).AddDays(jours),
                ["DATEFIN"] = Convert.ToDateTime(t["DATEFIN"]).AddDays(jours),
                ["NUMTACHELIAISON"] = liaison
            }, true);
            // The other tasks of the group are handled only when the user agreed; the kept link
            // key is passed along with the id.
            if (tout) ModificationdesTachesDupliquees(id, liaison);
            _rafraichit();
        }

        /// <summary>Tâches situées dans la ressource/période survolées.</summary>
        public DataTable TachesSurvolees(bool semaine)
        {
            if (semaine)
            {
                // Week mode covers Monday to Sunday around DateSurvol.
                DateTime lundi = Lundi(DateSurvol);
                DateTime dim = lundi.AddDays(6);
                // A task is taken when its start date or end date falls in the week, compared on
                // dates only. A task that starts before Monday and ends after Sunday matches
                // neither test.
                return Bdd.Requete(
                    "SELECT * FROM TACHE WHERE PECLEUNIK = @P AND ((CAST(DATEDEBUT AS DATE) BETWEEN @D1 AND @D2) OR (CAST(DATEFIN AS DATE) BETWEEN @D1 AND @D2)) ORDER BY DATEDEBUT",
                    ("@P", RessourceSurvol), ("@D1", lundi), ("@D2", dim));
            }
            // Day mode takes every task whose date span covers the day, so multi-day tasks appear
            // on each of their days.
            return Bdd.Requete(
                "SELECT * FROM TACHE WHERE PECLEUNIK = @P AND CAST(DATEDEBUT AS DATE) <= @J AND CAST(DATEFIN AS DATE) >= @J ORDER BY DATEDEBUT",
                ("@P", RessourceSurvol), ("@J", DateSurvol.Date));
        }

        public void DecalerTaches(bool semaine)
        {
            if (!Droits.Autorise("M_TACHE")) return;
            if (RessourceSurvol == 0) return;
            DataTable t = TachesSurvolees(semaine);
            if (t.Rows.Count == 0) { Outils.Info("Aucune tâche concernée par ce décalage."); return; }

            bool tout = false;
            // The link question is asked only if at least one hovered task is linked. The one
            // answer applies to every row.
            if (t.Rows.Cast<DataRow>().Any(r => Convert.ToString(r["NUMTACHELIAISON"]).Trim() != ""))
                tout = Outils.OuiNon("Certaines tâches sont dupliquées. Souhaitez vous décaler également les autres tâches dupliquées ?" +
                    Environment.NewLine + Environment.NewLine +
                    "ATTENTION : si vous répondez NON, les tâches dupliquées ne seront plus liées aux autres tâches dupliquées.");

            // The number of days is asked after the link question. Cancelling here leaves nothing
            // changed.
            int jours = Popup_JourDecalage.Demande(_fenetre);
            if (jours == 0) return;

            foreach (DataRow ligne in t.Rows)
            {
                // Locked tasks are skipped without a message, so only unlocked ones move.
                if (ligne["VERROUILLEPAR"] is not DBNull && Convert.ToInt64(ligne["VERROUILLEPAR"]) != 0) continue;
                long id = Convert.ToInt64(ligne["IDTACHE"]);
                string liaison = Convert.ToString(ligne["NUMTACHELIAISON"]).Trim();
                Dictionary<string, object> maj = new()
                {
                    ["DATEDEBUT"] = Convert.ToDateTime(ligne["DATEDEBUT"]).AddDays(jours),
                    ["DATEFIN"] = Convert.ToDateTime(ligne["DATEFIN"]).AddDays(jours)
                };
                // When the user declined, each linked task is detached as it is shifted; unlinked
                // tasks only get new dates.
                if (!tout && liaison != "") maj["NUMTACHELIAISON"] = "";
                Modifie(id, maj, true);
                if (tout && liaison != "") ModificationdesTachesDupliquees(id, liaison);
            }
            _rafraichit();
        }

        public void AffecterTache()
        {
            if (!Droits.Autorise("M_TACHE")) return;
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche pour pouvoir la déplacer.");
            if (id == 0) return;
            // 0 from the resource dialog means no resource was chosen.
            long nouv = Popup_Ressource.Demande(_fenetre);
            if (nouv == 0) return;

            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);
            if (t == null || Verrouillee(t, "Cette tâche est verrouillée. Vous ne pouvez pas l'affecter à une autre ressource.")) return;

            // Only the resource column changes; dates, links and author stay as they are.
            Modifie(id, new Dictionary<string, object> { ["PECLEUNIK"] = nouv }, true);
            _rafraichit();
        }

        public void AffecterTaches(bool semaine)
        {
            if (!Droits.Autorise("M_TACHE")) return;
            if (RessourceSurvol == 0) return;
            DataTable t = TachesSurvolees(semaine);
            if (t.Rows.Count == 0) { Outils.Info("Aucune tâche concernée par ce déplacement."); return; }
            // Every unlocked hovered task goes to the one resource chosen here.
            long nouv = Popup_Ressource.Demande(_fenetre);
            if (nouv == 0) return;

            foreach (DataRow ligne in t.Rows)
            {
                // Locked tasks stay on their resource without notice.
                if (ligne["VERROUILLEPAR"] is not DBNull && Convert.ToInt64(ligne["VERROUILLEPAR"]) != 0) continue;
                Modifie(Convert.ToInt64(ligne["IDTACHE"]), new Dictionary<string, object> { ["PECLEUNIK"] = nouv }, true);
            }
            _rafraichit();
        }

        public void CopierTaches(bool semaine)
        {
            if (!Droits.Autorise("A_TACHE")) return;
            if (RessourceSurvol == 0) return;
            // The demo limit is checked before the target date is asked, and again for each row
            // below.
            if (DemoAtteinte()) return;
            DataTable t = TachesSurvolees(semaine);
            if (t.Rows.Count == 0) { Outils.Info("Aucune tâche concernée par cette copie."); return; }
            DateTime? cible = Popup_Calendrier.Choisit(_fenetre, DateSurvol.Date);
            if (cible == null) return;
            // In week mode every task moves by the gap between the two Mondays, so the weekday and
            // time are kept. For example, hovering Wed 10 (Monday 8) and picking Fri 19 (Monday
            // 15) gives 7, and a task on Tue 9 lands on Tue 16. Day mode uses 0 and anchors each
            // task on the target date instead.
            int decalage = semaine ? (Lundi(cible.Value) - Lundi(DateSurvol)).Days : 0;

            foreach (DataRow ligne in t.Rows)
            {
                // Reaching the limit mid-loop stops the copy. Rows already inserted stay, and the
                // planning is still refreshed.
                if (DemoAtteinte()) break;
                DateTime deb = Convert.ToDateTime(ligne["DATEDEBUT"]);
                DateTime fin = Convert.ToDateTime(ligne["DATEFIN"]);
                DateTime d1, f1;
                if (semaine)
                {
                    d1 = deb.AddDays(decalage);
                    f1 = fin.AddDays(decalage);
                }
                else
                {
                    // The task is placed on the chosen date with its times kept and its span in
                    // calendar days unchanged, as in the single paste.
                    d1 = cible.Value.Date + deb.TimeOfDay;
                    f1 = cible.Value.Date.AddDays((fin.Date - deb.Date).Days) + fin.TimeOfDay;
                }
                long client = ligne["NUMCLIENT"] is DBNull ? 0 : Convert.ToInt64(ligne["NUMCLIENT"]);
                long type = Convert.ToInt64(ligne["IDTYPETACHE"]);
                // Copies stay on the hovered resource and keep the original author. Link and
                // repetition keys are emptied and the lock is cleared, so locked tasks are copied
                // as unlocked ones.
                Bdd.Ajoute("TACHE", new Dictionary<string, object>
                {
                    ["PECLEUNIK"] = RessourceSurvol,
                    ["DATEDEBUT"] = d1,
                    ["DATEFIN"] = f1,
                    ["BULLE"] = Bulle(d1, f1, Globales.gsGPWPersonne, Convert.ToString(ligne["LIBTACHE"]),
                        LibelleType(type), Convert.ToString(ligne["DESCRIPTIF"]), client),
                    ["LIBTACHE"] = ligne["LIBTACHE"],
                    ["IDTYPETACHE"] = type,
                    ["AUTEUR"] = ligne["AUTEUR"],
                    ["DESCRIPTIF"] = ligne["DESCRIPTIF"],
                    ["IMAGES"] = ligne["IMAGES"],
                    ["IMPORTANCE"] = ligne["IMPORTANCE"],
                    ["NUMTACHELIAISON"] = "",
                    ["NUMCLIENT"] = client == 0 ? null : client,
                    ["VERROUILLEPAR"] = null,
                    ["NUMTACHEREPETEE"] = "",
                    ["JE"] = ligne["JE"],
                    ["DATEMODIF"] = DateTime.Now
                });
            }
            _rafraichit();
        }

        // ====================================================================
        //  Supprimer
        // ====================================================================
        /// <summary>Supprime la tâche sélectionnée (ou celle identifiée par <paramref name="id"/>).</summary>
        public void SupprimeTacheSelectionnee(long id, bool parPlanning)
        {
            // Without the delete right the planning is still refreshed, so it is redrawn as the
            // database holds it.
            if (!Droits.Autorise("S_TACHE"))
            {
                _rafraichit();
                return;
            }
            // A non-zero id from the caller skips the selection, for example a deletion started
            // from the planning itself.
            if (id == 0)
            {
                id = TacheChoisie("Vous devez d'abord sélectionner une tâche pour pouvoir la supprimer.");
                if (id == 0) return;
            }
            // parPlanning only changes the wording of the confirmation.
            if (!Outils.OuiNon(parPlanning
                ? "Voulez-vous vraiment supprimer ce rendez-vous de la base de données ?"
                : "Etes vous certain de vouloir supprimer la tâche sélectionnée ?")) return;

            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);
            if (t == null) return;
            if (Verrouillee(t, "Cette tâche est verrouillée. Vous ne pouvez pas la supprimer.")) return;
            // When the author check fails, the message comes from MessageAuteur and nothing is
            // deleted.
            if (!SuppressionPermise(t))
            {
                Outils.Info(MessageAuteur(t));
                _rafraichit();
                return;
            }

            // The group question is asked only for a linked task, because && short-circuits; an
            // unlinked task is deleted alone with tout false.
            bool tout = Convert.ToString(t["NUMTACHELIAISON"]).Trim() != "" &&
                Outils.OuiNon("Voulez-vous supprimer également les autres tâches dupliquées ?" +
                Environment.NewLine + Environment.NewLine +
                "Attention : si vous répondez oui, les tâches dupliquées verrouillées ou créées par d'autres personnes ne seront pas supprimées.");

            SupprimeAvecDupliquees(id, tout);
            _rafraichit();
        }

        public void SupprimerTaches(bool semaine)
        {
            if (!Droits.Autorise("S_TACHE")) return;
            if (RessourceSurvol == 0) return;
            DataTable t = TachesSurvolees(semaine);
            // Nothing hovered means nothing to confirm, so the method returns without a message.
            if (t.Rows.Count == 0) return;

            if (!Outils.OuiNon(semaine
                ? "Etes vous certain de vouloir supprimer les tâches de la semaine et de la ressource survolées ?"
                : "Etes vous certain de vouloir supprimer les tâches de la journée et de la ressource survolées ?")) return;

            bool tout = t.Rows.Cast<DataRow>().Any(r => Convert.ToString(r["NUMTACHELIAISON"]).Trim() != "") &&
                Outils.OuiNon("Certaines tâches sont dupliquées. Souhaitez vous supprimer également les autres tâches dupliquées ?" +
                Environment.NewLine + Environment.NewLine +
                "Attention : si vous répondez oui, les tâches dupliquées verrouillées ou créées par d'autres personnes ne seront pas supprimées.");

            // Counts only tasks refused by the author check; locked tasks are skipped but not
            // counted.
            int saute = 0;
            foreach (DataRow ligne in t.Rows)
            {
                if (ligne["VERROUILLEPAR"] is not DBNull && Convert.ToInt64(ligne["VERROUILLEPAR"]) != 0) continue;
                // Refused tasks are skipped without a message of their own; the total is reported
                // once after the loop.
                if (!SuppressionPermise(ligne)) { saute++; continue; }
                SupprimeAvecDupliquees(Convert.ToInt64(ligne["IDTACHE"]), tout);
            }
            _rafraichit();
            // The summary comes after the refresh, so the planning already shows the remaining
            // tasks.
            if (saute > 0) Outils.Info(saute + " rendez-vous créé(s) par d'autres personnes n'ont pas été supprimés.");
        }

        // ====================================================================
        //  Périodicité
        // ====================================================================
        public void RepeterTache()
        {
            if (!Droits.Autorise("A_TACHE") || !Droits.Autorise("M_TACHE")) return;
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche.");
            if (id == 0) return;
            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);
            if (t == null) return;
            // A non-empty NUMTACHEREPETEE means the task already belongs to a repetition. Only one
            // periodicity per task is allowed.
            if (Convert.ToString(t["NUMTACHEREPETEE"]).Trim() != "")
            {
                Outils.Info("Cette tâche est déjà liée à une périodicité. Vous ne pouvez pas en générer plusieurs.");
                return;
            }
            // FEN_Periodicite creates the repeated tasks from this id.
            using (FEN_Periodicite f = new(id)) f.ShowDialog(_fenetre);
            _rafraichit();
        }

        public void AnnulerPeriodicite()
        {
            if (!Droits.Autorise("S_TACHE")) return;
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche.");
            if (id == 0) return;
            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);
            if (t == null) return;
            // Any task of the series can be selected; its repetition key is passed on whole.
            string numRep = Convert.ToString(t["NUMTACHEREPETEE"]).Trim();
            if (numRep == "")
            {
                Outils.Info("Cette tâche n'est pas liée à une périodicité.");
                return;
            }
            // The part before the first ';' is read as the id of the original task. If it does not
            // parse, 0 is passed. For example, a key starting "125;" gives 125.
            long original = long.TryParse(numRep.Split(';')[0], out long o) ? o : 0;

            // Yes deletes the whole series, original included. No keeps the task at the origin of
            // the repetition.
            bool casPremiere = Outils.OuiNon("Etes vous certain de vouloir supprimer toutes les tâches répétées (même la première) ?" +
                Environment.NewLine + Environment.NewLine +
                "Si vous répondez NON, toutes les tâches répétées seront supprimées hormis celle à l'origine de la répétition.");

            SuppressionTachesRepetees(numRep, casPremiere, original);
            // The copied task may have been one of the deleted ones, so the copy is reset.
            VarIdTacheCopiee = 0;
            _rafraichit();
        }

        public void SortirPeriodicite()
        {
            if (!Droits.Autorise("M_TACHE")) return;
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche.");
            if (id == 0) return;
            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);
            if (t == null) return;
            if (Convert.ToString(t["NUMTACHEREPETEE"]).Trim() == "")
            {
                Outils.Info("Cette tâche n'est pas liée à une périodicité.");
                return;
            }
            // Only this task loses its repetition key; the other tasks of the series keep theirs.
            Bdd.Execute("UPDATE TACHE SET NUMTACHEREPETEE = '', DATEMODIF = @D WHERE IDTACHE = @I",
                ("@D", DateTime.Now), ("@I", id));
            _rafraichit();
        }

        // ====================================================================
        //  Verrouiller
        // ====================================================================
        public void Verrouiller()
        {
            if (!Droits.Autorise("M_TACHE")) return;
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche pour pouvoir la verrouiller.");
            if (id == 0) return;
            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);
            if (t == null) return;
            // A null lock column counts as 0, meaning unlocked.
            long par = t["VERROUILLEPAR"] is DBNull ? 0 : Convert.ToInt64(t["VERROUILLEPAR"]);
            if (par == 0)
            {
                // The lock records the current user's id, which Deverrouiller compares against
                // later.
                Bdd.Execute("UPDATE TACHE SET VERROUILLEPAR = @P, DATEMODIF = @D WHERE IDTACHE = @I",
                    ("@P", Globales.gnUtilisateur), ("@D", DateTime.Now), ("@I", id));
            }
            else
            {
                Outils.Info("La tâche sélectionnée est déjà verrouillée par " + NomPersonne(par));
            }
            // The copy is reset whether or not the lock was set.
            VarIdTacheCopiee = 0;
            _rafraichit();
        }

        public void Deverrouiller()
        {
            if (!Droits.Autorise("M_TACHE")) return;
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche pour pouvoir la deverrouiller. ");
            if (id == 0) return;
            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);
            if (t == null) return;
            long par = t["VERROUILLEPAR"] is DBNull ? 0 : Convert.ToInt64(t["VERROUILLEPAR"]);
            if (par == 0)
            {
                Outils.Info("Cette tâche n'est pas verrouillée.");
                VarIdTacheCopiee = 0;
                return;
            }
            // Only the user who set the lock can remove it; anyone else is told who holds it.
            if (par == Globales.gnUtilisateur)
            {
                Bdd.Execute("UPDATE TACHE SET VERROUILLEPAR = NULL, DATEMODIF = @D WHERE IDTACHE = @I",
                    ("@D", DateTime.Now), ("@I", id));
                // The refresh happens only when the lock was actually removed.
                _rafraichit();
            }
            else
            {
                Outils.Info("La tâche sélectionnée a été verrouillée par : " + NomPersonne(par) + "." +
                    Environment.NewLine + Environment.NewLine +
                    "Seule cette personne pourra la déverrouiller.");
            }
            VarIdTacheCopiee = 0;
        }

        public static string NomPersonne(long id)
        {
            // Returns the trimmed name, or an empty string when no row is found.
            return Convert.ToString(Bdd.Valeur("SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P",
                ("@P", id)) ?? "").Trim();
        }

        // ====================================================================
        //  Comptes-rendus
        // ====================================================================
        public void CreerCrv()
        {
            if (!Droits.Autorise("A_CRV")) return;
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche pour pouvoir créer un compte-rendu.");
            if (id == 0) return;
            // The demo limit applies only when the installation is not activated. With 20 or more
            // reports in the whole table (count > 19) creation is refused, so the 20th report can
            // still be created.
            if (!Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM CRV")) > 19)
            {
                Outils.Info("En version DEMO, vous ne pouvez pas créer plus de 20 comptes-rendus.");
                return;
            }
            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);
            if (t == null) return;
            long client = t["NUMCLIENT"] is DBNull ? 0 : Convert.ToInt64(t["NUMCLIENT"]);
            // The Fiche_CRV dialog opens in creation mode with report id 0, bound to the task and
            // to its client (0 when none).
            using (Fiche_CRV f = new("Création", 0, id, client)) f.ShowDialog(_fenetre);
            VarIdTacheCopiee = 0;
            _rafraichit();
        }

        public void VoirCrv()
        {
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche pour pouvoir consulter ses comptes-rendus.");
            if (id == 0) return;
            // The list window opens only when at least one report points to the task; otherwise a
            // message is shown.
            if (Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM CRV WHERE IDTACHE = @T",
                ("@T", id))) == 0)
            {
                Outils.Info("Il n'y a pas de compte-rendu lié à cette tâche.");
            }
            else
            {
                // Fen_compte_rendu is opened for this task id.
                using (Fen_compte_rendu f = new(id, 0, "Tâche")) f.ShowDialog(_fenetre);
            }
            VarIdTacheCopiee = 0;
            _rafraichit();
        }

        public void VoirRdvClient()
        {
            long id = TacheChoisie("Vous devez d'abord sélectionner une tâche pour pouvoir réaliser ce traitement.");
            if (id == 0) return;
            DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);
            if (t == null) return;
            // A null client counts as no client.
            long client = t["NUMCLIENT"] is DBNull ? 0 : Convert.ToInt64(t["NUMCLIENT"]);
            if (client == 0)
            {
                Outils.Info("La tâche sélectionnée n'est liée à aucune fiche (" + TermeAffaire.Min + ").");
            }
            else
            {
                // The client's appointments window is opened. Unlike most commands here, there is
                // no refresh afterwards.
                using (Fen_RDVClient f = new(client)) f.ShowDialog(_fenetre);
            }
            // The copied task is reset even though nothing was changed.
            VarIdTacheCopiee = 0;
        }
    }
}
