using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Syncfusion.UI.Xaml.Scheduler;
using ZalriTix.Commun;


namespace ZalriTix.Fenetres;

public partial class Fen_Demarrage : Form
{
	/// <summary>Affiche un message centré sur la zone du planning, en attendant la fin de sa (re)construction</summary>
	private void AfficheMessageAttente(string message)
	{
		Control pere = _hotePlanning?.Parent;
		// Without a parent with a live handle there is nowhere to show the label.
		if (pere == null || !pere.IsHandleCreated) return;
		if (_messageAttente == null)
		{
			_messageAttente = new Label
			{
				AutoSize = false,
				TextAlign = ContentAlignment.MiddleCenter,
				BackColor = Color.White,
				ForeColor = Color.FromArgb(0x33, 0x66, 0x99),
				Font = new Font(this.Font.FontFamily, 11f, FontStyle.Bold)
			};
			_messageAttente.Paint += (s, e) =>
			{
				var l = (Label)s;
				using (var cadre = new Pen(Color.FromArgb(0x33, 0x66, 0x99), 2f))
					e.Graphics.DrawRectangle(cadre, 1, 1, l.Width - 2, l.Height - 2);
			};
			// The label is created and attached once, then reused on later calls.
			pere.Controls.Add(_messageAttente);
		}
		_messageAttente.Text = message;
		Size taille = TextRenderer.MeasureText(message, _messageAttente.Font);
		// The padding is 30 px on each side horizontally and 18 px vertically.
		_messageAttente.Size = new Size(taille.Width + 60, taille.Height + 36);
		Rectangle c = _hotePlanning.Bounds;
		// Math.Max keeps the label from starting left of or above the planning when it is larger
		// than the planning.
		_messageAttente.Location = new Point(c.Left + Math.Max(0, (c.Width - _messageAttente.Width) / 2),
			c.Top + Math.Max(0, (c.Height - _messageAttente.Height) / 2));
		_messageAttente.Visible = true;
		_messageAttente.BringToFront();
		// Refresh paints the label now, instead of waiting for the message loop.
		_messageAttente.Refresh();
	}

	/// <summary>Libelle de la période affichée pour le message d’attente : un jour, une suite de jours ou un mois</summary>
	private string MessagePeriode(DateTime du, int nbJours, bool mois)
	{
		var fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
		int n = ListeRessource.Count;
		string tete = "Affichage " + (n == 1 ? "de 1 ressource" : "des " + n + " ressources");
		// au is the last day shown, inclusive. When both dates fall in the same year, the year is
		// dropped from the first one.
		DateTime au = du.AddDays(nbJours - 1);
		string quand = mois ? "pour " + du.ToString("MMMM yyyy", fr)
			: nbJours == 1 ? "pour le " + du.ToString("dddd dd/MM/yyyy", fr)
			: "du " + du.ToString(du.Year == au.Year ? "dddd dd/MM" : "dddd dd/MM/yyyy", fr) + " au " + au.ToString("dddd dd/MM/yyyy", fr);
		return tete + " " + quand + " en cours…";
	}
	private void FinAttente()
	{
		// A second call does nothing until a new wait has begun.
		if (!_attente) return;
		_attente = false;
		if (_messageAttente != null) _messageAttente.Visible = false;
		// Both cursors are reset because the planning is WPF content hosted in a Windows Forms
		// window.
		System.Windows.Input.Mouse.OverrideCursor = null;
		System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
	}
		/// <summary>Largeur disponible pour la grille du planning : colonne ressources (150) déduite, plus la scrollbar</summary>
	private double LargeurDispo => PL_TACHE != null ? PL_TACHE.ActualWidth - LargeurRessources - 22 : 0;


	/// <summary>Règles de largeur du planning : en vue mois une colonne par jour ; en affichage simple une colonne de 24 h par jour ; sinon le plus grand nombre de colonnes parmi les pas de 1h, 2h, 3h, 4h, 6h, 12h, 24h (ou la plage entière) qui laisse au moins 34 px par colonne</summary>
	private void ReglesLargeur(SchedulerViewType vue, int nbJours)
	{
		int plageMin = 0;
		// This is the width for all displayed days: a fixed day width times the day count when one
		// is set, otherwise the available width.
		double lj = _largeurJour > 0 ? _largeurJour * nbJours : LargeurDispo;
		// Below 40 px, or with no day, the settings are left as they are.
		if (lj < 40 || nbJours < 1) return;
		var r = PL_TACHE.TimelineViewSettings;
		if (vue == SchedulerViewType.TimelineMonth)
		{
			r.TimeIntervalSize = lj / nbJours;
			MinimumAffiche(r);
			return;
		}
		// The range is never taken below a quarter of an hour, so the step computations never work
		// on an empty range.
		double plage = Math.Max(0.25, r.EndHour - r.StartHour);
		if (Int_SIMPLE.Checked)
		{
			r.StartHour = 0;
			r.EndHour = 24;
			r.TimeInterval = TimeSpan.FromHours(24);
			// Simple mode shows one column per day with no time ruler.
			r.TimeRulerFormat = "''";
			r.TimeRulerSize = 0;
			r.TimeIntervalSize = lj / nbJours;
			MinimumAffiche(r);
			return;
		}
		AppliqueHeures(false);
		// This is recomputed because AppliqueHeures may change StartHour and EndHour.
		plage = Math.Max(0.25, r.EndHour - r.StartHour);
		plageMin = (int)Math.Round(plage * 60);
		// Candidate steps are those up to the hour range that divide it evenly, with the whole
		// range added last. The first step leaving at least 34 px per column wins, and the whole
		// range is always accepted. For example, an 8 h range over 5 days in 1000 px gives steps
		// 60, 120, 240 and 480. 60 min makes 40 columns of 25 px, which is too narrow, so 120 min
		// is chosen: 20 columns of 50 px.
		foreach (int min in new[] { 60, 120, 180, 240, 360, 720, 1440 }.Where(m => m <= plageMin && plageMin % m == 0).Append(plageMin).Distinct())
		{
			double nbcol = nbJours * ((double)plageMin / min);
			// The last candidate equals plageMin, so the loop always applies a setting when
			// plageMin is at least 1.
			if (lj / nbcol >= 34 || min == plageMin)
			{
				r.TimeInterval = TimeSpan.FromMinutes(min);
				// When one column spans the whole range, the time ruler is hidden.
				r.TimeRulerFormat = min == plageMin ? "''" : "H:mm";
				r.TimeRulerSize = (min == plageMin ? 0 : 24);
				r.TimeIntervalSize = lj / nbcol;
				MinimumAffiche(r);
				return;
			}
		}
	}

	private static void MinimumAffiche(Syncfusion.UI.Xaml.Scheduler.TimelineViewSettings r)
	{
		if (r.TimeIntervalSize > 0 && r.TimeInterval.TotalHours > 0)
			r.MinimumAppointmentDuration = TimeSpan.FromMinutes(Math.Max(5, Math.Ceiling(20 * r.TimeInterval.TotalMinutes / r.TimeIntervalSize)));
	}
	private void AjusteLargeur(bool redessine)
	{
		// Widths under 400 are ignored.
		if (PL_TACHE == null || PL_TACHE.ActualWidth < 400) return;
		double avant = PL_TACHE.TimelineViewSettings.TimeIntervalSize;
		ReglesLargeur(PL_TACHE.ViewType, (_au - _du).Days);
		_entetePlanning?.Invalidate();
		// The rebuild only happens when the column width moved by at least half a pixel, so tiny
		// layout jitters do not trigger a rebuild.
		if (redessine && Math.Abs(avant - PL_TACHE.TimelineViewSettings.TimeIntervalSize) >= 0.5)
			Reconstruit();
	}
	/// <summary>Largeur d’un jour affiché = TimeIntervalSize * nombre d’intervalles de la plage horaire</summary>
	private double LargeurJour
	{
		get
		{
			var r = PL_TACHE?.TimelineViewSettings;
			if (r == null || r.TimeIntervalSize <= 0 || r.TimeInterval.TotalHours <= 0) return 0;
			double plage = Math.Max(0.25, r.EndHour - r.StartHour);
			// The interval count is rounded up, and the 1e-9 stops floating error from adding an
			// interval when the step divides the range exactly. For example, an 8 h range with 2 h
			// steps of 50 px gives 4 × 50 = 200 px.
			return r.TimeIntervalSize * Math.Ceiling(plage / r.TimeInterval.TotalHours - 1e-9);
		}
	}
	/// <summary>Décalage horizontal de la zone des tâches = HorizontalOffset du ScrollViewer interne du SfScheduler ; ZoneDefilee repeint l’en-tête à chaque défilement</summary>
	private double Decalage
	{
		get
		{
			if (PL_TACHE == null) return 0;
			// The scroll viewer is searched for again when it is missing or no longer shown. The
			// old handler is removed first so that ZoneDefilee never runs twice per scroll.
			if (_zoneDef == null || !_zoneDef.IsVisible || !_zoneDef.IsLoaded)
			{
				System.Windows.Controls.ScrollViewer z = Commun.GlisseSyncfusion.ZoneDefilante(PL_TACHE);
				if (z != _zoneDef)
				{
					if (_zoneDef != null) _zoneDef.ScrollChanged -= ZoneDefilee;
					_zoneDef = z;
					if (z != null) z.ScrollChanged += ZoneDefilee;
				}
			}
			return _zoneDef?.HorizontalOffset ?? 0;
		}
	}
	private void ZoneDefilee(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
	{
		// Vertical scrolling leaves the header unchanged, so it is ignored.
		if (e.HorizontalChange != 0 || e.ExtentWidthChange != 0 || e.ViewportWidthChange != 0)
			_entetePlanning?.Invalidate();
	}
	private void MajFondColonnes(double lj, double dec)
	{
		if (PL_TACHE == null) return;
		double h = Math.Max(1, PL_TACHE.ActualHeight), L = Math.Max(1, PL_TACHE.ActualWidth);
		var r = PL_TACHE.TimelineViewSettings;
		double hEnteteTemps = r.ViewHeaderHeight + r.TimeRulerSize;
		double hLigne = Math.Max(10, r.RowMinHeight);
		int nbLignes = (PL_TACHE.ResourceCollection as System.Collections.ICollection)?.Count ?? 0;
		// Column lines start below the last resource row, so they only fill the empty area under
		// the rows.
		double yFinLignes = Math.Min(h, hEnteteTemps + nbLignes * hLigne);
		// The background is redrawn only when one of these values changes. Today's date is
		// included so the drawing is refreshed when the day changes.
		string cle = nbLignes + "|" + _du.ToString("yyyyMMdd") + "|" + (_au - _du).Days + "|" + lj.ToString("0.0") + "|" + dec.ToString("0.0") + "|" + L.ToString("0") + "|" + h.ToString("0") + "|" + hEnteteTemps.ToString("0") + "|" + hLigne.ToString("0") + "|" + DateTime.Today.ToString("yyyyMMdd") + "|" + r.TimeInterval.TotalMinutes + "|" + r.TimeIntervalSize.ToString("0.0");
		if (cle == _cleFond) return;
		_cleFond = cle;
		var conv = new Commun.FondCase();
		var traits = new System.Windows.Media.Pen(Commun.Look.Pinceau("#E0E0E0"), 1);
		// Freezing makes these objects read-only, which is required before reusing them in a
		// frozen drawing.
		traits.Freeze();
		var groupe = new System.Windows.Media.DrawingGroup();
		using (var dc = groupe.Open())
		{
			dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, L, h));  // fond uniforme derrière la colonne ressources : cache les colonnes débordantes pendant le défilement
			for (int i = 0; i < (_au - _du).Days; i++)
			{
				// LargeurRessources is the resource column width in WPF units. Columns scroll by the inner
				// scroll offset.
				double x = LargeurRessources + i * lj - dec;
				double xf = x + lj;
				if (xf <= LargeurRessources || x >= L) continue;
				double gauche = Math.Max(x, LargeurRessources);
				dc.DrawRectangle((System.Windows.Media.Brush)conv.Convert(_du.AddDays(i), typeof(System.Windows.Media.Brush), null, System.Globalization.CultureInfo.CurrentCulture), null, new System.Windows.Rect(gauche, 0, xf - gauche, h));
				double pas = r.TimeIntervalSize;
				// Interval lines are drawn only when they are at least 4 px apart and finer than a
				// whole day.
				if (pas >= 4 && pas < lj - 1)
					for (double xt = x + pas; xt < xf - 1; xt += pas)
						if (xt > LargeurRessources && xt < L) dc.DrawLine(traits, new System.Windows.Point(Math.Floor(xt) - 0.5, yFinLignes), new System.Windows.Point(Math.Floor(xt) - 0.5, h));
				dc.DrawLine(traits, new System.Windows.Point(Math.Floor(xf) - 0.5, yFinLignes), new System.Windows.Point(Math.Floor(xf) - 0.5, h));
			}
			dc.DrawLine(traits, new System.Windows.Point(LargeurRessources - 0.5, yFinLignes), new System.Windows.Point(LargeurRessources - 0.5, h));  // bord droit de la colonne ressources
			for (double y = hEnteteTemps + Math.Max(1, nbLignes + 1) * hLigne; y < h; y += hLigne)
				dc.DrawLine(traits, new System.Windows.Point(0, Math.Floor(y) - 0.5), new System.Windows.Point(L, Math.Floor(y) - 0.5));
		}
		groupe.Freeze();
		// Absolute units without stretching map the drawing one to one onto the scheduler's own
		// coordinates.
		var pinceau = new System.Windows.Media.DrawingBrush(groupe) { Stretch = System.Windows.Media.Stretch.None, AlignmentX = System.Windows.Media.AlignmentX.Left, AlignmentY = System.Windows.Media.AlignmentY.Top, ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute, Viewbox = new System.Windows.Rect(0, 0, L, h), ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute, Viewport = new System.Windows.Rect(0, 0, L, h) };
		pinceau.Freeze();
		PL_TACHE.Background = pinceau;
	}

	/// <summary>Largeur de la colonne des ressources à l'échelle actuelle de l'écran</summary>
	private static int LargeurRessourcesPx => Commun.EchelleEcran.Px(LargeurRessources);

	private void DessineEntete(System.Drawing.Graphics g)
	{
		double lj = LargeurJour;
		if (lj <= 0) return;
		double dec = Decalage;
		MajFondColonnes(lj, dec);  // avant les conversions pixels plus bas : le fond mesure l'arrangement WPF, pas l'écran
		lj *= Commun.EchelleEcran.Facteur;
		dec *= Commun.EchelleEcran.Facteur;  // Decalage est en pt WPF, le reste du dessin travaille en pixels
		int LR = LargeurRessourcesPx;
		int haut = _entetePlanning.ClientSize.Height / 2, droite = _entetePlanning.ClientSize.Width;
		g.SetClip(new Rectangle(LR, 0, Math.Max(0, droite - LR), _entetePlanning.ClientSize.Height));  // jamais sous la colonne des ressources, seule la partie visible
		using var trait = new Pen(Look.Cadre);
		using var police = new Font("Segoe UI", 8.25f);
		var cal = Fr.Calendar;
		void Bande(int yBand, Func<DateTime, object> cle, Func<DateTime, string> libelle)
		{
			int i = 0;
			while (i < (_au - _du).Days)
			{
				object k = cle(_du.AddDays(i));
				// The loop collects the run of consecutive days sharing the key, and each run
				// becomes one box in the band.
				int j = i; while (j < (_au - _du).Days && cle(_du.AddDays(j)).Equals(k)) j++;
				double x = LR + i * lj - dec, debut = Math.Max(LR, x), fin = Math.Min(droite, x + (j - i) * lj);
				if (fin > debut)  // strictement devant les ressources : zéro dépassement sous la colonne
				{
					// The clip is set again for each box so that it never draws under the resource
					// column.
					g.SetClip(new Rectangle(LR, 0, Math.Max(0, droite - LR), _entetePlanning.ClientSize.Height));
					// Today's box is filled only in the lower band (the weeks).
					if (yBand > 0 && DateTime.Today >= _du.AddDays(i) && DateTime.Today < _du.AddDays(j))
						using (var fond = new SolidBrush(Look.FondTitre))
							g.FillRectangle(fond, (float)debut, yBand, (float)(fin - debut - 1), haut - 2);
					g.DrawRectangle(trait, (float)debut, yBand, (float)(fin - debut - 1), haut - 2);
					var taille = g.MeasureString(libelle(_du.AddDays(i)), police);
					// The label is drawn only if it fits with 5 px to spare on each side.
					if (taille.Width + 10 < (fin - debut))
						g.DrawString(libelle(_du.AddDays(i)), police, Look.Fonce, (float)debut + 5, yBand + 1);
				}
				i = j;
			}
		}
		Bande(0, d => d.Year * 100 + d.Month, d => Fr.TextInfo.ToTitleCase(d.ToString("MMMM yyyy", Fr)));
		Bande(haut, d => Lundi(d), d =>
		{
			// The week number is taken on the Thursday of d's week under the Monday and
			// first-four-day rule, which gives the ISO number whatever day the band starts on.
			int no = cal.GetWeekOfYear(Lundi(d).AddDays(3), System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
			if (IsoAnnee(d) < d.Year && no == 1) no = cal.GetWeekOfYear(d.AddDays(-7), System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday) + 1;
			return "Semaine " + no;
		});
	}

	/// <summary>Année ISO 8601 de la semaine du jour : celle de son jeudi (le 1er janvier 2027, un vendredi, est en semaine 53 de 2026)</summary>
	internal static int IsoAnnee(DateTime d) => Lundi(d).AddDays(3).Year;

	/// <summary>Libellé central de l'en-tête sous l'abscisse : 0 sur les bandes des mois et des semaines (cliquables, comme ClicEntete), 3 (aucun) sur la colonne des ressources ou après le dernier jour</summary>
	private int TrouveLabelCentral(int x)
	{
		double lj = LargeurJour * Commun.EchelleEcran.Facteur;
		if (lj <= 0 || x < LargeurRessourcesPx) return 3;
		int i = (int)Math.Floor((x - LargeurRessourcesPx + Decalage * Commun.EchelleEcran.Facteur) / lj);
		return i >= 0 && i < (_au - _du).Days ? 0 : 3;
	}

	private void ClicEntete(System.Drawing.Point p)
	{
		double lj = LargeurJour * Commun.EchelleEcran.Facteur;
		if (lj <= 0 || p.X < LargeurRessourcesPx) return;  // les colonnes des ressources ne font partie d'aucune cellule du planning (elles restent fixes au défilement)
		// The offset is converted to pixels before dividing, so the index matches the day under
		// the pointer after scrolling.
		int i = (int)Math.Floor((p.X - LargeurRessourcesPx + Decalage * Commun.EchelleEcran.Facteur) / lj);
		if (i < 0 || i >= (_au - _du).Days) return;
		DateTime jour = _du.AddDays(i);
		// A click in the top band opens the month view of that day, and a click in the lower band
		// opens the week starting on its Monday.
		if (p.Y < _entetePlanning.ClientSize.Height / 2) ChangeVue(SchedulerViewType.TimelineMonth, jour, 0);
		else ChangeVue(SchedulerViewType.TimelineDay, Lundi(jour), NbJoursSemaine);
	}

	#region Planning en taches (SfScheduler WPF à plat dans un ElementHost)

	/// <summary>Couleurs des onglets</summary>
	private static readonly Color FondOnglet = Color.FromArgb(0xf4, 0xf7, 0xfa), TexteOnglet = Color.FromArgb(0x44, 0x57, 0x6b);

	private static readonly System.Globalization.CultureInfo Fr = new System.Globalization.CultureInfo("fr-FR");

	private static readonly Color FondTypeChoisi = Color.FromArgb(0xe3, 0xec, 0xf5);

	/// <summary>Namespaces des composants WPF des modèles DataTemplate des ressources et des tâches</summary>
	private static readonly string XmlnsC = "xmlns:c=\"clr-namespace:ZalriTix.Commun;assembly=" + typeof(Commun.EnteteAujourdhui).Assembly.GetName().Name + "\"";
	/// <summary>Modèle des cartes de tâches</summary>
	private static readonly string ModeleTacheRapide = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " + XmlnsC + "><c:DessinTache Tache=\"{Binding Data}\"/></DataTemplate>";
	/// <summary>Modèle des en-têtes de ressources : nom réparti sur deux lignes</summary>
	private static readonly string ModeleRessource = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " + XmlnsC + "><DataTemplate.Resources><c:LigneDuNom x:Key=\"L\"/></DataTemplate.Resources><Border Background=\"White\" Cursor=\"Hand\" ToolTip=\"Cliquez pour afficher le planning individuel\"><StackPanel VerticalAlignment=\"Center\" Margin=\"8,2,4,2\"><TextBlock Text=\"{Binding Name, Converter={StaticResource L}, ConverterParameter=0}\" FontWeight=\"Bold\" FontSize=\"12.5\" Foreground=\"#336699\" TextTrimming=\"CharacterEllipsis\"/><TextBlock Text=\"{Binding Name, Converter={StaticResource L}, ConverterParameter=1}\" FontSize=\"11\" Foreground=\"#8A96A3\" TextTrimming=\"CharacterEllipsis\"/></StackPanel></Border></DataTemplate>";
	/// <summary>Modèle des en-têtes de jour : nom du jour + numéro en gras, fond et texte fournis par EnteteAujourdhui, libellés par EnteteJour</summary>
	private static readonly string ModeleJour = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " + XmlnsC + "><DataTemplate.Resources><c:EnteteAujourdhui x:Key=\"A\"/><c:EnteteJour x:Key=\"J\"/></DataTemplate.Resources><Grid ToolTip=\"Cliquez pour afficher le planning en mode Jour\"><Grid.Background><MultiBinding Converter=\"{StaticResource A}\" ConverterParameter=\"Fond\"><Binding/><Binding Path=\"DayText\"/></MultiBinding></Grid.Background><TextBlock FontSize=\"11.5\" TextAlignment=\"Center\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"><TextBlock.Foreground><MultiBinding Converter=\"{StaticResource A}\" ConverterParameter=\"Texte\"><Binding/><Binding Path=\"DayText\"/></MultiBinding></TextBlock.Foreground><Run><Run.Text><MultiBinding Converter=\"{StaticResource J}\" ConverterParameter=\"Nom\" Mode=\"OneWay\"><Binding/><Binding Path=\"DayText\"/></MultiBinding></Run.Text></Run><Run FontWeight=\"Bold\"><Run.Text><MultiBinding Converter=\"{StaticResource J}\" ConverterParameter=\"Num\" Mode=\"OneWay\"><Binding/><Binding Path=\"DayText\"/></MultiBinding></Run.Text></Run></TextBlock></Grid></DataTemplate>";

	/// <summary>Donnée liée à chaque carte de tâche du SfScheduler</summary>
	public sealed class TacheRdv
	{
		public long Id { get; set; }
		public string Titre { get; set; }
		public string Detail { get; set; }
		public string Bulle { get; set; }
		public DateTime Debut { get; set; }
		public DateTime Fin { get; set; }
		public DateTime VraiDebut { get; set; }
		public DateTime VraiFin { get; set; }
		public System.Windows.Media.Brush Fond { get; set; }
		public System.Windows.Media.Brush Texte { get; set; }
		public System.Collections.ObjectModel.ObservableCollection<object> Ressources { get; set; }
		public string Liaison { get; set; }
		public string Repetee { get; set; }
		public long Verrou { get; set; }
		public long Client { get; set; }
		public System.Windows.Media.ImageSource ImgFait { get; set; }
		public System.Windows.Media.ImageSource ImgImportant { get; set; }
		public System.Windows.Media.ImageSource ImgClient { get; set; }
		public System.Windows.Media.ImageSource ImgCrv { get; set; }
		public System.Windows.Media.ImageSource ImgVerrou { get; set; }
		public System.Windows.Media.ImageSource ImgRepete { get; set; }
		public System.Windows.Media.ImageSource ImgDuplique { get; set; }
		public System.Windows.Visibility VisFait { get; set; }
		public System.Windows.Visibility VisImportant { get; set; }
		public System.Windows.Visibility VisClient { get; set; }
		public System.Windows.Visibility VisCrv { get; set; }
		public System.Windows.Visibility VisVerrou { get; set; }
		public System.Windows.Visibility VisRepete { get; set; }
		public System.Windows.Visibility VisDuplique { get; set; }
		public System.Windows.Visibility VisIcones { get; set; }
		public bool JourneeEntiere { get; set; }
	}

	private static readonly Dictionary<string, System.Windows.Media.ImageSource> _imagesWpf = new();

	/// <summary>Panel à double tampon, redessiné entièrement à chaque redimensionnement</summary>
	private sealed class PanelDouble : Panel { public PanelDouble() { DoubleBuffered = true; ResizeRedraw = true; } }

	#endregion

	/// <summary>Applique la mise à l’échelle de l’écran à la fenêtre</summary>
	private void EchelleModifiee(object s, EventArgs e) { Commun.EchelleEcran.Applique(this); }

	private void MenuMonMotDePasse(object s, EventArgs e) => Protege(MonMotDePasse);
	private void MenuDeclarationsGlobales(object s, EventArgs e) => Protege(DeclarationsGlobales);
	private void FinInitialisationDemandee(object s, EventArgs e) => Protege(FinInitialisation);

	private void FenetreSeFerme(object s, FormClosingEventArgs e) => Protege(() => Fermeture(e));

	/// <summary>
	/// The handler is removed from the static event when the window closes.
	/// </summary>
	private void FenetreFermee(object s, FormClosedEventArgs e) => ActivationAuto.ActivationReussie -= AfficheDossier;
}
