/*
 * Shows a modal form that creates a new TACHE row or edits an existing one. The constructor builds
 * the controls and wires handlers that set _modifie on any edit, and Load then runs
 * Initialisation, which fills in either the proposed values or the stored row, recording its
 * DATEMODIF and NUMTACHELIAISON. OK_Clic validates the input and closes an unchanged edit without
 * writing. Otherwise it compares DATEMODIF with the value read at load to detect a concurrent
 * change, asks about duplicated tasks and attached documents, then inserts or updates and closes
 * with OK. MajDocuments unlocks the documents panel only for a saved appointment whose associated
 * record matches the saved one.
 */
using System;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    // ==================================================================
    // Fiche_TACHE : fiche modale du RENDEZ-VOUS (création ou
    // modification), 614×622.
    // ==================================================================
    public class Fiche_TACHE : FenetreTitre
    {
        /// <summary>
        /// Branching tests for "Création" exactly, so any other string loads and updates the row,
        /// while the unchanged, concurrency, duplicate and document checks in OK_Clic test for
        /// "Modif" exactly.
        /// </summary>
        readonly string _mode;
        /// <summary>
        /// Not readonly because OK_Clic stores the id returned by the insert; it stays 0 until the
        /// row exists, and MajDocuments relies on that.
        /// </summary>
        long _id;
        /// <summary>
        /// Used only in creation; the constructor defaults the start to now and the end to one hour
        /// after the start, so a start of 10:00 with no end gives 11:00.
        /// </summary>
        readonly DateTime _maDate, _maDateFin;
        readonly long _maRessource, _maIdTypeTache;
        /// <summary>
        /// When null, no warning about a hidden task type is shown after creation.
        /// </summary>
        readonly System.Collections.Generic.ICollection<string>? _listeType;

        readonly System.Windows.Forms.CheckBox JE, Int_Importance, Int_Fait;
        readonly ChampSaisie LIBTACHE, Sai_Client, SAI_DESCRIPTIF, Auteur;
        readonly System.Windows.Forms.DateTimePicker SAI_DATEDEBUT, SAI_DATEFIN;
        readonly ChampCombo Combo_TYPETACHE, Combo_PERSONNE;
        /// <summary>
        /// Id of the record linked in the form, where 0 means none; it is saved as DBNull when 0.
        /// </summary>
        long SAI_IdClient = 0;
        /// <summary>
        /// NUMCLIENT as read from the database (0 in creation); a difference from SAI_IdClient
        /// means the link was changed but not yet saved, which blocks the documents and triggers
        /// the document question on OK.
        /// </summary>
        long _clientEnregistre = 0;
        readonly PanneauDocuments _documents;
        // Date de modification lue à l'ouverture : permet de savoir si un autre poste a
        // modifié le rendez-vous pendant qu'on le consultait (recharger ou écraser).
        bool _modifie;
        /// <summary>
        /// Kept as the raw column value, possibly DBNull, and compared with object.Equals against a
        /// fresh read in OK_Clic.
        /// </summary>
        object? _dateModifLue;

        // Id du rendez-vous (0 = pas encore enregistré).
        public long IdTache => _id;

        // Liaison du groupe de tâches dupliquées, lue à l'initialisation.
        string _liaison = "";

        // mode : "Création" ou "Modif" ; maDate/maDateFin, maRessource et
        // maIdTypeTache sont les valeurs proposées en création ; listeType :
        // types de tâches affichés sur le planning.
        public Fiche_TACHE(string mode, long idTache, DateTime? maDate = null,
            DateTime? maDateFin = null, long maRessource = 0, long maIdTypeTache = 0,
            System.Collections.Generic.ICollection<string>? listeType = null)
            : base("Gestion des Tâches", 614, 622, false)
        {
            _mode = mode; _id = idTache;
            // Both dates are resolved here so Initialisation can assign them directly to the
            // pickers.
            _maDate = maDate ?? DateTime.Now; _maDateFin = maDateFin ?? _maDate.AddHours(1);
            _maRessource = maRessource; _maIdTypeTache = maIdTypeTache;
            _listeType = listeType;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

            // A single tooltip instance is shared by every button, including those made by
            // PetitBouton.
            var bulle = new System.Windows.Forms.ToolTip();

            JE = Ajoute(new System.Windows.Forms.CheckBox { Text = "Affichage Journée entière", Location = new System.Drawing.Point(14, 43), Size = new System.Drawing.Size(202, 26), ForeColor = Theme.Gris });

            LIBTACHE = Ajoute(new ChampSaisie { Libelle = "Libellé", LargeurLibelle = 72, Location = new System.Drawing.Point(14, 70), Size = new System.Drawing.Size(485, 28), MaxLength = 50 });

            // Ligne fiche associée + petits boutons 417/443/469.
            Sai_Client = Ajoute(new ChampSaisie { Libelle = TermeAffaire.Nom, LargeurLibelle = TermeAffaire.LargeurLibelle(72), Location = new System.Drawing.Point(14, 100), Size = new System.Drawing.Size(403, 28), LectureSeule = true });
            var btnRecherche = PetitBouton(417, 101, "IA_Rechercher_Bleu_16.png", "...", "Rechercher (" + TermeAffaire.Min + ")", bulle);
            var btnVoir = PetitBouton(443, 101, "IA_Voir_Bleu_16.png", "o", "Voir la fiche sélectionnée", bulle);
            var btnRaz = PetitBouton(469, 101, "IA_Supprimer_Rouge_16.png", "x", "Retirer le lien de cette tâche (" + TermeAffaire.Min + ")", bulle);

            Ajoute(new System.Windows.Forms.Label { Text = "Date début", Location = new System.Drawing.Point(14, 131), Size = new System.Drawing.Size(72, 24), TextAlign = System.Drawing.ContentAlignment.MiddleRight, ForeColor = Theme.Gris });
            SAI_DATEDEBUT = Ajoute(new System.Windows.Forms.DateTimePicker
            { Format = System.Windows.Forms.DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm", Location = new System.Drawing.Point(86, 130) });
            OutilsAnalyse.Habille(SAI_DATEDEBUT, 150);
            var btnDateDebutJ = Ajoute(new BoutonCampinGest { Text = "J", Location = new System.Drawing.Point(240, 131), Size = new System.Drawing.Size(24, 24) });
            Ajoute(new System.Windows.Forms.Label { Text = "Date fin", Location = new System.Drawing.Point(274, 131), Size = new System.Drawing.Size(56, 24), TextAlign = System.Drawing.ContentAlignment.MiddleRight, ForeColor = Theme.Gris });
            SAI_DATEFIN = Ajoute(new System.Windows.Forms.DateTimePicker
            { Format = System.Windows.Forms.DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm", Location = new System.Drawing.Point(330, 130) });
            OutilsAnalyse.Habille(SAI_DATEFIN, 150);
            var btnDateFinJ = Ajoute(new BoutonCampinGest { Text = "J", Location = new System.Drawing.Point(484, 131), Size = new System.Drawing.Size(24, 24) });
            bulle.SetToolTip(btnDateDebutJ, "Appliquer la journée entière en fonction de la date de début");
            bulle.SetToolTip(btnDateFinJ, "Appliquer la journée entière en fonction de la date de fin");
            // Spreads the appointment over the start date's whole day: a start at 15:30 becomes
            // 00:00 and the end becomes 23:59 of that same day.
            btnDateDebutJ.Click += (s, e) => { SAI_DATEDEBUT.Value = SAI_DATEDEBUT.Value.Date; SAI_DATEFIN.Value = SAI_DATEDEBUT.Value.Date.AddHours(23).AddMinutes(59); _modifie = true; };
            // Same as the other J button but based on the end's day, so the start is also moved
            // onto that day.
            btnDateFinJ.Click += (s, e) => { SAI_DATEDEBUT.Value = SAI_DATEFIN.Value.Date; SAI_DATEFIN.Value = SAI_DATEFIN.Value.Date.AddHours(23).AddMinutes(59); _modifie = true; };

            // Catches every change to the pickers, including those made by the J and shift buttons
            // and by Initialisation itself.
            SAI_DATEDEBUT.ValueChanged += (s, e) => _modifie = true;
            SAI_DATEFIN.ValueChanged += (s, e) => _modifie = true;
            // Each entry pairs a label and tooltip with a function that shifts a date by a signed
            // number of units.
            var calDecalages = new (string Libelle, string Aide, Func<DateTime, int, DateTime> Decale)[] {
                ("Sem","Augmenter ou diminuer d'une semaine le rendez-vous",(d,n)=>d.AddDays(7*n)),
                ("Jour","Augmenter ou diminuer d'un jour le rendez-vous",(d,n)=>d.AddDays(n)),
                ("Heure","Augmenter ou diminuer d'une heure le rendez-vous",(d,n)=>d.AddHours(n)),
                ("Min","Augmenter ou diminuer d'une minute le rendez-vous",(d,n)=>d.AddMinutes(n)) };
            for (int i = 0; i < calDecalages.Length; i++)
            {
                // A copy declared inside the loop body, so each pair of button closures captures
                // its own entry rather than a shared loop variable.
                var decalage = calDecalages[i];
                // The columns sit 30 pixels apart: Sem at 232, Jour at 262, Heure at 292 and Min
                // at 322.
                int x0 = 232 + i * 30;
                Ajoute(new System.Windows.Forms.Label { Text = decalage.Libelle, Location = new System.Drawing.Point(x0 - 4, 158), Size = new System.Drawing.Size(34, 15), TextAlign = System.Drawing.ContentAlignment.BottomCenter, Font = new System.Drawing.Font("Segoe UI", 7.5f, System.Drawing.FontStyle.Bold) });
                var up = Ajoute(new BoutonCampinGest { Text = "▲", Location = new System.Drawing.Point(x0, 174), Size = new System.Drawing.Size(26, 13), Font = new System.Drawing.Font("Segoe UI", 6f) });
                var down = Ajoute(new BoutonCampinGest { Text = "▼", Location = new System.Drawing.Point(x0, 188), Size = new System.Drawing.Size(26, 13), Font = new System.Drawing.Font("Segoe UI", 6f) });
                bulle.SetToolTip(up, decalage.Aide); bulle.SetToolTip(down, decalage.Aide);
                // Start and end move by the same amount, so the duration is kept; with Heure,
                // 09:00–10:00 becomes 10:00–11:00.
                up.Click += (s, e) => { SAI_DATEDEBUT.Value = decalage.Decale(SAI_DATEDEBUT.Value, 1); SAI_DATEFIN.Value = decalage.Decale(SAI_DATEFIN.Value, 1); };
                down.Click += (s, e) => { SAI_DATEDEBUT.Value = decalage.Decale(SAI_DATEDEBUT.Value, -1); SAI_DATEFIN.Value = decalage.Decale(SAI_DATEFIN.Value, -1); };
            }

            Combo_TYPETACHE = Ajoute(new ChampCombo { Libelle = "Type tâche", LargeurLibelle = 68, Location = new System.Drawing.Point(14, 207), Size = new System.Drawing.Size(246, 26) });
            // Shows LIBTACHE and holds IDTYPETACHE as the value, which is read back through
            // ValeurId on save.
            Combo_TYPETACHE.Remplit(Bdd.Requete("SELECT IDTYPETACHE, LIBTACHE FROM TYPETACHE ORDER BY LIBTACHE"), "LIBTACHE", "IDTYPETACHE");
            Combo_PERSONNE = Ajoute(new ChampCombo { Libelle = "Ressource", LargeurLibelle = 68, Location = new System.Drawing.Point(268, 207), Size = new System.Drawing.Size(231, 26) });
            Combo_PERSONNE.Remplit(Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE ORDER BY NOMPRENOM"), "NOMPRENOM", "PECLEUNIK");

            // SelectionChangeCommitted is raised only by a user choice, so setting Valeur in
            // Initialisation does not mark the form as modified here.
            Combo_TYPETACHE.Combo.SelectionChangeCommitted += (s, e) => _modifie = true;
            Combo_PERSONNE.Combo.SelectionChangeCommitted += (s, e) => _modifie = true;

            SAI_DESCRIPTIF = Ajoute(new ChampSaisie { Libelle = "Descriptif", LibelleEnHaut = true, Multiligne = true, Location = new System.Drawing.Point(14, 237), Size = new System.Drawing.Size(485, 190), MaxLength = 2000 });

            // Panneau des documents joints au rendez-vous.
            var zoneDoc = Ajoute(new System.Windows.Forms.Panel { Location = new System.Drawing.Point(14, 432), Size = new System.Drawing.Size(587, 150), BackColor = System.Drawing.Color.White });
            // Hosted inside zoneDoc; whether it is blocked or shows documents is decided only by
            // MajDocuments.
            _documents = new PanneauDocuments(true);
            zoneDoc.Controls.Add(_documents);

            // Menu contextuel du descriptif :
            //   - "Nouvel alinéa"
            //   - "Insérer les coordonnées de la fiche sélectionnée"
            var menuDescriptif = new System.Windows.Forms.ContextMenuStrip { Font = Theme.Police };
            // Both menu actions go through Protege, so a failing query is reported instead of
            // escaping the handler.
            menuDescriptif.Items.Add("Nouvel alinéa", null, (s, e) => Protege(NouvelAlinea));
            menuDescriptif.Items.Add("Insérer les coordonnées de la fiche sélectionnée (" + TermeAffaire.Min + ")", null, (s, e) => Protege(CoordonneesClient));
            SAI_DESCRIPTIF.Saisie.ContextMenuStrip = menuDescriptif;

            Auteur = Ajoute(new ChampSaisie { Libelle = "Auteur", LargeurLibelle = 50, Location = new System.Drawing.Point(14, 586), Size = new System.Drawing.Size(225, 28), MaxLength = 50 });
            // Read-only to the user: set from the current user on creation or from the row, and
            // written back unchanged on save.
            Auteur.Enabled = false;
            Int_Importance = Ajoute(new System.Windows.Forms.CheckBox { Text = "Tâche importante", Location = new System.Drawing.Point(250, 590), Size = new System.Drawing.Size(146, 22), ForeColor = Theme.Gris });
            Int_Fait = Ajoute(new System.Windows.Forms.CheckBox { Text = "Tâche réalisée", Location = new System.Drawing.Point(402, 590), Size = new System.Drawing.Size(122, 22), ForeColor = Theme.Gris });

            // The whole-day, importance and done checkboxes all count as modifications.
            foreach (var c in new[] { JE, Int_Importance, Int_Fait }) c.CheckedChanged += (s, e) => _modifie = true;
            LIBTACHE.Modification += (s, e) => _modifie = true;
            SAI_DESCRIPTIF.Modification += (s, e) => _modifie = true;
            var btnOk = Ajoute(new BoutonCampinGest { Text = "OK", Location = new System.Drawing.Point(521, 44), Size = new System.Drawing.Size(80, 24), Principal = true });
            var btnAnnuler = Ajoute(new BoutonCampinGest { Text = "Annuler", Location = new System.Drawing.Point(521, 74), Size = new System.Drawing.Size(80, 24) });
            // Makes Escape trigger Annuler, which closes with Cancel and writes nothing.
            CancelButton = btnAnnuler;

            btnAnnuler.Click += (s, e) => { DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); };
            // Validation and saving run inside Protege, so a database error leaves the form open
            // with a message.
            btnOk.Click += (s, e) => Protege(OK_Clic);

            // ----- Appels «Fen_SelectClient» -----
            btnRecherche.Click += (s, e) => Protege(() =>
            {
                using var f = new Fen_SelectClient();
                // Cancelling the search or getting id 0 leaves the current link untouched.
                if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK || f.NumClient == 0) return;
                SAI_IdClient = f.NumClient;
                Sai_Client.Valeur = TexteClient(SAI_IdClient);
                _modifie = true;
                // The new link differs from _clientEnregistre, so the documents panel becomes
                // blocked until OK saves it.
                MajDocuments();
            });

            // ----- "o" : consultation de la fiche -----
            btnVoir.Click += (s, e) => Protege(() =>
            {
                if (SAI_IdClient == 0) return;
                // Without the M_CLIENT right, the button silently does nothing.
                if (!Droits.Autorise("M_CLIENT")) return;
                using (var f = new Fiche_CLIENT("Modif", SAI_IdClient))
                {
                    f.ShowDialog(this);
                }
                // The text is refreshed because the record may have been edited in that form; the
                // link itself is unchanged, so _modifie is left alone.
                Sai_Client.Valeur = TexteClient(SAI_IdClient);
            });

            // ----- "×" : suppression du lien -----
            btnRaz.Click += (s, e) =>
            {
                // Nothing to remove when no record is linked, so the form is not marked modified.
                if (SAI_IdClient == 0) return;
                SAI_IdClient = 0;
                Sai_Client.Valeur = "";
                _modifie = true;
                MajDocuments();
            };

            // Loading runs on Load rather than in the constructor, so Close in the deleted-row
            // case acts on a form that is already being shown.
            Load += (s, e) => Protege(Initialisation);
        }

        /// <summary>
        /// Adds the control to the form and returns it with its own type, so fields can be assigned
        /// in one expression.
        /// </summary>
        T Ajoute<T>(T c) where T : System.Windows.Forms.Control { Controls.Add(c); return c; }

        BoutonCampinGest PetitBouton(int x, int y, string image, string texte, string aide, System.Windows.Forms.ToolTip bulle)
        {
            var b = Ajoute(new BoutonCampinGest { Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(26, 24), Image = ImagesCampinGest.Charge(image) });
            // Falls back to the short text when no image was loaded, so the button is never blank.
            if (b.Image == null) b.Text = texte;
            bulle.SetToolTip(b, aide);
            return b;
        }

        /// <summary>
        /// Any exception from the action is caught and shown through JournalErreurs, so the form
        /// stays open.
        /// </summary>
        void Protege(Action traitement)
        {
            try { traitement(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
        }

        /// <summary>
        /// DBNull and null both give "", so callers can trim or compare without null checks.
        /// </summary>
        static string Txt(object? v) => v is DBNull || v == null ? "" : Convert.ToString(v)!;

        // "NomClient - Code postal Ville".
        static string TexteClient(long num)
        {
            System.Data.DataRow? l = Bdd.LitRecherchePremier("CLIENT", "NUMCLIENT", num);
            // Each part is trimmed, and empty parts keep their separators; a missing row gives "".
            return l == null ? "" : Txt(l["NOM"]).Trim() + " - " + Txt(l["CODEPOSTAL"]).Trim() + " " + Txt(l["VILLE"]).Trim();
        }

        void Initialisation()
        {
            // In creation nothing is read from TACHE; the values passed to the constructor are
            // shown instead.
            if (_mode == "Création")
            {
                SAI_DATEDEBUT.Value = _maDate; SAI_DATEFIN.Value = _maDateFin;
                Combo_PERSONNE.Valeur = _maRessource;
                Combo_TYPETACHE.Valeur = _maIdTypeTache;
                // Libellé proposé : celui du type de tâche.
                LIBTACHE.Valeur = Txt(Bdd.Valeur("SELECT LIBTACHE FROM TYPETACHE WHERE IDTYPETACHE = @T", ("@T", _maIdTypeTache)));
                // The author of a new appointment is the current user.
                Auteur.Valeur = Globales.gsGPWPersonne;
                LIBTACHE.Saisie.Focus();
                MajDocuments();   // pas de rendez-vous → panneau bloqué
                return;
            }

            // Le rendez-vous peut avoir été supprimé entre l'ouverture de
            // l'agenda et l'ouverture de la fiche (autre poste, autre
            // fenêtre).
            System.Data.DataRow? a = Bdd.LitRecherchePremier("TACHE", "IDTACHE", _id);
            // The row may have been deleted elsewhere; the form informs the user and closes before
            // filling any field.
            if (a == null)
            {
                Outils.Info("Le fichier ne contient aucun enregistrement.");
                Close();
                return;
            }

            LIBTACHE.Valeur = Txt(a["LIBTACHE"]);
            SAI_DATEDEBUT.Value = Convert.ToDateTime(a["DATEDEBUT"]);
            SAI_DATEFIN.Value = Convert.ToDateTime(a["DATEFIN"]);
            // A NULL type or resource selects 0, which OK_Clic then refuses until a value is
            // chosen.
            Combo_TYPETACHE.Valeur = a["IDTYPETACHE"] is DBNull ? 0 : Convert.ToInt64(a["IDTYPETACHE"]);
            Combo_PERSONNE.Valeur = a["PECLEUNIK"] is DBNull ? 0 : Convert.ToInt64(a["PECLEUNIK"]);
            SAI_DESCRIPTIF.Valeur = Txt(a["DESCRIPTIF"]);
            Auteur.Valeur = Txt(a["AUTEUR"]);
            JE.Checked = !(a["JE"] is DBNull) && Convert.ToInt32(a["JE"]) != 0;
            Int_Importance.Checked = !(a["IMPORTANCE"] is DBNull) && Convert.ToInt32(a["IMPORTANCE"]) != 0;
            // Done is stored as a non-empty IMAGES value; OK_Clic writes either "Coche16.png" or
            // "".
            Int_Fait.Checked = Txt(a["IMAGES"]).Trim() != "";
            SAI_IdClient = a["NUMCLIENT"] is DBNull ? 0 : Convert.ToInt64(a["NUMCLIENT"]);
            Sai_Client.Valeur = SAI_IdClient != 0 ? TexteClient(SAI_IdClient) : "";
            // The value kept here is the baseline for the concurrency check in OK_Clic; a reload
            // from there refreshes it.
            _dateModifLue = a["DATEMODIF"];
            // A non-empty value marks the row as part of a group of duplicated tasks and triggers
            // the question on save.
            _liaison = Txt(a["NUMTACHELIAISON"]).Trim();
            // The loaded link becomes the reference for detecting a change of record.
            _clientEnregistre = SAI_IdClient;
            // The assignments above can fire the change handlers, so the flag is cleared last to
            // mean "edited by the user since loading".
            _modifie = false;
            // Called only after _clientEnregistre is set, otherwise a linked appointment would
            // show as having its record changed.
            MajDocuments();
        }

        // Panneau des documents selon l'état de la fiche
        // (bloqué / fiche absente / changement de fiche / documents affichés).
        void MajDocuments()
        {
            // The tests run in this order, so an unsaved appointment is blocked even when a record
            // is linked; only a saved row whose link equals the saved one shows documents.
            if (_id == 0 || _mode == "Création")
                _documents.Bloque("Validez d'abord le rendez-vous (OK), puis rouvrez-le pour y joindre des documents.");
            else if (SAI_IdClient == 0)
                _documents.Bloque("Associez d'abord une fiche (" + TermeAffaire.Min + ") à ce rendez-vous pour y joindre des documents.");
            else if (SAI_IdClient != _clientEnregistre)
                _documents.Bloque("Validez d'abord le changement de fiche (" + TermeAffaire.Min + ") avec OK.");
            else _documents.Affiche(SAI_IdClient, _id);
        }

        void NouvelAlinea()
        {
            // Insère un nouvel alinéa formaté "• Utilisateur JJ/MM/AAAA - HH:mm : " en fin de descriptif.
            string ligne = "• " + Globales.gsGPWPersonne + " " + DateTime.Today.ToString("dd/MM/yyyy") + " - "
                         + DateTime.Now.ToString("HH:mm") + " : ";
            // The new line is appended after a line break unless the text is empty, so it never
            // starts with a blank line.
            SAI_DESCRIPTIF.Valeur = SAI_DESCRIPTIF.Valeur == ""
                ? ligne
                : SAI_DESCRIPTIF.Valeur + System.Environment.NewLine + ligne;
            SAI_DESCRIPTIF.Saisie.Focus();
            // Puts the caret at the end of the text so the user can type straight after the
            // inserted prefix.
            SAI_DESCRIPTIF.Saisie.SelectionStart = SAI_DESCRIPTIF.Valeur.Length;
            SAI_DESCRIPTIF.Saisie.ScrollToCaret();
            _modifie = true;
        }

        // Ajoute en fin de descriptif les coordonnées de la fiche associée,
        // relue à chaque clic.
        void CoordonneesClient()
        {
            // Without a linked record the menu action does nothing.
            if (SAI_IdClient == 0) return;
            // Ligne absente (fiche supprimée entre la recherche et ce
            // clic) : simple return.
            System.Data.DataRow? row = Bdd.LitRecherchePremier("CLIENT", "NUMCLIENT", SAI_IdClient);
            if (row == null) return;
            // Unlike TexteClient, the values are not trimmed, and the two phone parts are added
            // only when non-blank.
            string coords = Txt(row["NOM"]) + " - " + Txt(row["ADRESSE"]) + " - " + Txt(row["CODEPOSTAL"]) + " - " + Txt(row["VILLE"]);
            if (Txt(row["TELEPHONE"]).Trim() != "") coords += " - Téléphone : " + Txt(row["TELEPHONE"]);
            if (Txt(row["MOBILE"]).Trim() != "") coords += " - " + Txt(row["MOBILE"]);

            SAI_DESCRIPTIF.Valeur = SAI_DESCRIPTIF.Valeur == "" ? coords
                                 : SAI_DESCRIPTIF.Valeur + System.Environment.NewLine + coords;
            _modifie = true;
        }

        void OK_Clic()
        {
            // The checks run in order (label, type, dates, resource); the first failure shows a
            // message, focuses the field and stops.
            if (LIBTACHE.Valeur.Trim() == "")
            {
                Outils.Info("Vous devez obligatoire donner un libellé à votre tâche.");
                LIBTACHE.Saisie.Focus(); return;
            }
            if (Combo_TYPETACHE.ValeurId == 0)
            {
                Outils.Info("Vous devez impérativement sélectionner un type de tâche.");
                Combo_TYPETACHE.Combo.Focus(); return;
            }
            // Les dates stockées ont leurs secondes/ms à zéro.
            DateTime dd = SAI_DATEDEBUT.Value, df = SAI_DATEFIN.Value;
            // Drops seconds and milliseconds, so 10:15:42.500 becomes 10:15:00; two times within
            // the same minute then compare equal and are refused by the next test.
            dd = dd.AddSeconds(-dd.Second).AddMilliseconds(-dd.Millisecond);
            df = df.AddSeconds(-df.Second).AddMilliseconds(-df.Millisecond);

            if (dd >= df)
            {
                Outils.Info("La date de début ne peut être supérieure ou égale à la date de fin.");
                SAI_DATEDEBUT.Focus(); return;
            }
            if (Combo_PERSONNE.ValeurId == 0)
            {
                Outils.Info("Vous devez impérativement sélectionner une ressource.");
                Combo_PERSONNE.Combo.Focus(); return;
            }

            // Fiche inchangée : rien à enregistrer.
            if (_mode == "Modif" && !_modifie)
            {
                // An edit with nothing changed closes with Cancel, so the caller sees no save.
                DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); return;
            }

            // Un autre poste peut avoir modifié le rendez-vous pendant qu'on le
            // consultait — savoir AVANT d'écraser.
            if (_mode == "Modif")
            {
                // The row is read again just before writing, to catch a deletion or a change made
                // since loading.
                System.Data.DataRow? avant = Bdd.LitRecherchePremier("TACHE", "IDTACHE", _id);
                if (avant == null)
                {
                    // Entre la lecture initiale et OK le rendez-vous a été supprimé
                    // ailleurs : pas de mise à jour.
                    Outils.Info("Ce rendez-vous a été supprimé par un autre poste pendant que vous le consultiez.");
                    DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); return;
                }
                // Choix returns the index of the button; only 1 ("Enregistrer quand même") goes
                // on, while any other answer reloads the stored version, discards the user's edits
                // and leaves the form open.
                if (!object.Equals(avant["DATEMODIF"], _dateModifLue)
                    && Outils.Choix("Ce rendez-vous a été modifié par un autre poste pendant que vous le consultiez."
                        + System.Environment.NewLine + System.Environment.NewLine
                        + "Recharger : vous voyez sa version et refaites votre modification." + System.Environment.NewLine
                        + "Enregistrer quand même : votre version remplace la sienne.",
                        "Recharger", "Enregistrer quand même") != 1)
                { Initialisation(); return; }
            }

            // Libellé du type choisi (bulle et contrôle des types affichés).
            string nom = Combo_TYPETACHE.Combo.Text;
            // Asked only when editing a row that belongs to a group; answering no clears _liaison,
            // so the saved NUMTACHELIAISON is "" and the row leaves the group.
            bool modifierDupliquees = false;
            if (_mode == "Modif" && _liaison != "")
            {
                modifierDupliquees = Outils.OuiNon("Voulez-vous modifier également les autres tâches dupliquées ?"
                    + System.Environment.NewLine + System.Environment.NewLine
                    + "ATTENTION : si vous répondez NON, la tâche sélectionnée ne sera plus liée aux autres tâches dupliquées.");
                if (!modifierDupliquees) _liaison = "";
            }

            // Changement de fiche sur un rendez-vous qui a des documents :
            // choix (les laisser à la fiche d'avant / les déplacer).
            string? reponseDoc = null;
            // The document question arises only when the linked record was changed in this
            // session.
            if (_mode == "Modif" && SAI_IdClient != _clientEnregistre)
            {
                // Documents are counted by IDTACHE, so only those attached to this appointment
                // matter.
                int nDoc = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM DOCUMENT WHERE IDTACHE = @T", ("@T", _id)));
                if (nDoc > 0)
                {
                    string texteDocuments = nDoc == 1 ? "Ce rendez-vous a 1 document joint." : "Ce rendez-vous a " + nDoc + " documents joints.";
                    // Removing the link can only leave the documents where they are; any answer
                    // but Continue (0) aborts the save.
                    if (SAI_IdClient == 0)
                    {
                        if (Outils.Choix(texteDocuments + System.Environment.NewLine + System.Environment.NewLine
                            + "Sans fiche (" + TermeAffaire.Min + "), ils restent à l'ancienne fiche et ne seront plus rattachés au rendez-vous.",
                            "Continuer", "Annuler") != 0) return;
                        reponseDoc = "LAISSER";
                    }
                    else
                    {
                        int choix = Outils.Choix(texteDocuments + System.Environment.NewLine + System.Environment.NewLine
                            + "Vous changez de fiche (" + TermeAffaire.Min + "). Que faire des documents ?",
                            "Les laisser à l'ancienne fiche (plus rattachés au rendez-vous)", "Les déplacer vers la nouvelle", "Annuler");
                        // Index 0 leaves the documents, 1 moves them, and anything else, including
                        // Annuler, aborts without writing.
                        if (choix != 0 && choix != 1) return;
                        reponseDoc = choix == 0 ? "LAISSER" : "DEPLACER";
                    }
                }
            }

            // The same values serve both the insert and the update; DATEMODIF is set to now, so
            // other open forms on this row will see a change.
            var valeurs = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["LIBTACHE"] = LIBTACHE.Valeur.Trim(),
                ["DATEDEBUT"] = dd,
                ["DATEFIN"] = df,
                ["IDTYPETACHE"] = Combo_TYPETACHE.ValeurId,
                ["PECLEUNIK"] = Combo_PERSONNE.ValeurId,
                ["DESCRIPTIF"] = SAI_DESCRIPTIF.Valeur,
                ["AUTEUR"] = Auteur.Valeur,
                ["JE"] = JE.Checked ? 1 : 0,
                ["IMPORTANCE"] = Int_Importance.Checked ? 1 : 0,
                ["IMAGES"] = Int_Fait.Checked ? "Coche16.png" : "",
                ["NUMCLIENT"] = SAI_IdClient == 0 ? System.DBNull.Value : SAI_IdClient,
                ["DATEMODIF"] = DateTime.Now,
                ["BULLE"] = TachesSP.Bulle(dd, df, Auteur.Valeur, LIBTACHE.Valeur.Trim(), nom, SAI_DESCRIPTIF.Valeur, SAI_IdClient),
            };

            if (_mode == "Création")
            {
                // AjouteId returns the new key; in creation NUMTACHELIAISON is not part of the
                // values.
                _id = Bdd.AjouteId("TACHE", valeurs, "IDTACHE");
                // Une tâche créée avec un type non listé ne s'affiche pas au retour
                // (le planning et l'agenda filtrent sur les types affichés).
                if (_listeType != null && !_listeType.Contains(nom))
                    Outils.Info("ATTENTION : vous venez d'enregistrer un rendez-vous dont le type n'est pas dans la liste des types de tâches que vous faites apparaître sur le planning ou l'agenda."
                        + System.Environment.NewLine + System.Environment.NewLine
                        + "Le rendez-vous a bien été enregistré mais ne sera donc pas affiché."
                        + System.Environment.NewLine + System.Environment.NewLine
                        + "Pour le faire apparaître, sélectionnez ce type de tâche à gauche du planning dans <Types de tâches>.");
            }
            else
            {
                // Written on every update, so an emptied liaison detaches the row.
                valeurs["NUMTACHELIAISON"] = _liaison;
                Bdd.Modifie("TACHE", valeurs, "IDTACHE", _id);
                // Runs after this row is saved, using the liaison that was kept.
                if (modifierDupliquees) TachesSP.ModificationdesTachesDupliquees(_id, _liaison);
                // Changement de fiche sur un rendez-vous à documents :
                // on applique le choix — les laisser à l'ancienne fiche, ou les
                // rattacher à la nouvelle.
                if (reponseDoc == "LAISSER")
                    Bdd.Execute("UPDATE DOCUMENT SET IDTACHE = NULL WHERE IDTACHE = @T", ("@T", _id));
                else if (reponseDoc == "DEPLACER")
                    Bdd.Execute("UPDATE DOCUMENT SET NUMCLIENT = @C WHERE IDTACHE = @T", ("@C", SAI_IdClient), ("@T", _id));
            }
            // OK tells the caller that a row was written; every path that did not write closes
            // with Cancel or stays open.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }
}
