using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Commun
{
	// Fenêtre avec un titre personnalisé intégré (Theme.Bordeaux), une bordure fine,
	// sans entrée dans la barre des tâches. Elle remplit la zone de travail, et sa
	// taille et sa position sont mémorisées par PositionFenetre.
	public class FenetreTitre : Form
	{
		// Le label du titre, accessible depuis les classes dérivées.
		protected readonly Label RADTITRE;

		// Déplacement de la fenêtre sans bordure par sa barre de titre
		[DllImport("user32.dll")]
		private static extern bool ReleaseCapture();
		[DllImport("user32.dll", EntryPoint = "SendMessage")]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

		public FenetreTitre(string titre, int largeur, int hauteur, bool titreCentre = false)
		{
			AffichagePropre.Active(this);
			Text = titre;
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			Outils.MaximisationZoneTravail(this);
			PositionFenetre.Memorise(this, false);
			BackColor = Color.White;
			Font = Theme.Police;
			AutoScaleMode = AutoScaleMode.None;
			// Scaling waits for Load so that it also covers the controls a derived constructor
			// adds after this base constructor returns.
			Load += (_, _) => EchelleEcran.Applique(this);
			ClientSize = new Size(largeur, hauteur);
			KeyPreview = true;

			// Barre de titre intégrée
			RADTITRE = new Label
			{
				Text = (titreCentre ? "" : "  ") + titre,
				Location = new Point(0, 0),
				Size = new Size(largeur, 30),
				BackColor = Theme.Bordeaux,
				ForeColor = Color.White,
				Font = Theme.PoliceTitre,
				TextAlign = titreCentre ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft,
				UseMnemonic = false,
				Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
			};
			// Only a left press drags. Capture is released first so that Windows can run its own
			// move loop from the message that follows. The borderless form then moves as if its
			// caption were dragged.
			RADTITRE.MouseDown += (s, e) =>
			{
				if (e.Button != MouseButtons.Left) return;
				ReleaseCapture();
				SendMessage(Handle, 0xA1, 0x2, 0);
			};
			// The title is added before any caption button. In Windows Forms a control added later
			// sits below earlier ones, so every button added afterwards must be brought to front.
			Controls.Add(RADTITRE);
		}

		// Boutons de la barre de titre : fermer, agrandir et réduire (facultatifs)
		protected void BoutonsTitre(bool reduire = true, bool agrandir = true)
		{
			// Positions come from the current ClientSize, so call this once the final size is set.
			// With a width of 800, close sits at 770, maximize at 737 and minimize at 704, or at
			// 737 when maximize is off. Each 33-pixel step is the 24-pixel button plus a 9-pixel
			// gap.
			int x = ClientSize.Width - 30;
			Button btnFermer = new Button
			{
				Location = new Point(x, 3),
				Size = new Size(24, 24),
				Anchor = AnchorStyles.Top | AnchorStyles.Right
			};
			Theme.StyleBoutonTitre(btnFermer, "IA_fermer_blanc_16.png");
			btnFermer.Click += (s, e) => Close();
			Controls.Add(btnFermer);
			btnFermer.BringToFront();
			if (agrandir)
			{
				PositionFenetre.Memorise(this, true);
				x -= 33;
				Button btnAgrandir = new Button
				{
					Location = new Point(x, 3),
					Size = new Size(24, 24),
					Anchor = AnchorStyles.Top | AnchorStyles.Right
				};
				Theme.StyleBoutonTitre(btnAgrandir, "IA_agrandir_blanc_16.png");
				btnAgrandir.Click += new EventHandler(BasculeAgrandissement);
				Controls.Add(btnAgrandir);
				btnAgrandir.BringToFront();
			}
			if (reduire)
			{
				x -= 33;
				Button btnReduire = new Button
				{
					Location = new Point(x, 3),
					Size = new Size(24, 24),
					Anchor = AnchorStyles.Top | AnchorStyles.Right
				};
				Theme.StyleBoutonTitre(btnReduire, "IA_reduire_blanc_16.png");
				btnReduire.Click += (s, e) => Outils.ReduitApplication(this);
				Controls.Add(btnReduire);
				btnReduire.BringToFront();
			}
		}

		// Crée un tableau DataGrid avec des colonnes définies
		// "date"/"" pour le format des colonnes
		protected SfDataGrid Table(string nom, int x, int y, int l, int h,
			params (string nomColonne, string titre, int largeur, string format, HorizontalAlignment alignement)[] colonnes)
		{
			// A format of "date" gives a date column shown as dd/MM/yyyy, and "" gives a text
			// column. Any other string, null included, gives a numeric column that uses that
			// string as its format. A width of zero or less keeps the column mapped but hidden.
			SfDataGrid table = new SfDataGrid
			{
				Name = nom,
				Location = new Point(x, y),
				Size = new Size(l, h),
				AutoGenerateColumns = false,
				AccessibleName = "Table"
			};

			((System.ComponentModel.ISupportInitialize)table).BeginInit();
			foreach (var c in colonnes)
			{
				GridColumn col = c.format switch
				{
					"date" => new GridDateTimeColumn { Pattern = Syncfusion.WinForms.Input.Enums.DateTimePattern.Custom, Format = "dd/MM/yyyy" },
					"" => new GridTextColumn(),
					_ => new GridNumericColumn { Format = c.format }
				};
				col.MappingName = c.nomColonne;
				col.HeaderText = c.titre;
				col.Width = c.largeur;
				col.Visible = c.largeur > 0;
				col.CellStyle.HorizontalAlignment = c.alignement;
				table.Columns.Add(col);
			}
			((System.ComponentModel.ISupportInitialize)table).EndInit();

			Theme.StyleTable(table);
			Controls.Add(table);
			return table;
		}

		// Helper pour ajouter la barre de titre à un formulaire existant
		public static void AjouteBarreTitre(Form f)
		{
			// The size is read before anything changes, so the new height comes from the original
			// client area: 400x300 becomes 400x330.
			Size taille = f.ClientSize;
			// Controls are shifted before the title label exists, so the label stays at the top.
			// Calling this twice on one form shifts everything again and adds a second bar.
			f.SuspendLayout();

			// Décalage de tous les contrôles existants
			foreach (Control ctrl in f.Controls)
				ctrl.Top += 30;

			f.FormBorderStyle = FormBorderStyle.None;
			f.ClientSize = new Size(taille.Width, taille.Height + 30);

			Label titre = new Label
			{
				Name = "RADTITRE",
				Text = "  " + f.Text,
				Location = new Point(0, 0),
				Size = new Size(taille.Width, 30),
				BackColor = Theme.Bordeaux,
				ForeColor = Color.White,
				Font = Theme.PoliceTitre,
				TextAlign = ContentAlignment.MiddleLeft,
				UseMnemonic = false,
				Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
			};
			titre.MouseDown += (s, e) =>
			{
				if (e.Button != MouseButtons.Left) return;
				ReleaseCapture();
				SendMessage(f.Handle, 0xA1, 0x2, 0);
			};
			// Synchronisation du label sur le Text de la fenêtre
			f.TextChanged += (s, e) => titre.Text = "  " + f.Text;

			Button btn = new Button
			{
				Location = new Point(taille.Width - 30, 3),
				Size = new Size(24, 24),
				Anchor = AnchorStyles.Top | AnchorStyles.Right
			};
			Theme.StyleBoutonTitre(btn, "IA_fermer_blanc_16.png");
			btn.Click += (s, e) => f.Close();

			f.Controls.Add(titre);
			f.Controls.Add(btn);
			btn.BringToFront();

			// Bordure
			f.Paint += (s, e) =>
			{
				// The border is drawn by hand because the form has none. The -1 keeps the right
				// and bottom edges inside the client area, e.g. x from 0 to 399 on a 400-pixel
				// width.
				using (Pen p = new Pen(Theme.Bordure))
					e.Graphics.DrawRectangle(p, 0, 0, f.ClientSize.Width - 1, f.ClientSize.Height - 1);
			};

			f.ResumeLayout();
		}

		// Bordure du formulaire
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			using (Pen p = new Pen(Theme.Bordure))
				e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
		}

		// Crée un bouton d'action avec style Theme
		protected Button BoutonAction(string texte, string image, int x, int y, int l = 100, int h = 45)
		{
			Button b = new Button
			{
				Text = texte,
				Location = new Point(x, y),
				Size = new Size(l, h)
			};
			Theme.StyleBoutonAction(b, image, padding: 8);
			Controls.Add(b);
			return b;
		}

		// Crée un label avec style Theme
		protected Label Libelle(string texte, int x, int y, int l, int h,
			ContentAlignment alignement = ContentAlignment.TopLeft, Font? police = null, Color? couleur = null)
		{
			Label lbl = new Label
			{
				Text = texte,
				Location = new Point(x, y),
				Size = new Size(l, h),
				ForeColor = couleur ?? Theme.Texte,
				TextAlign = alignement,
				UseMnemonic = false,
				BackColor = Color.Transparent
			};
			if (police != null) lbl.Font = police;
			Controls.Add(lbl);
			return lbl;
		}

		// Agrandit ou rétablit la fenêtre (utilisé par le bouton Agrandir)
		private void BasculeAgrandissement(object? s, EventArgs e)
		{
			WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
		}
	}

	// Glisser-déposer des rendez-vous de l'agenda Syncfusion, amorcé par réflexion sur
	// le contrôleur interne du planning, et repérage du jour ou de l'heure sous le curseur.
	internal static class GlisseSyncfusion
	{
		private const System.Reflection.BindingFlags MembresInstance =
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
			| System.Reflection.BindingFlags.Public;

		/// <summary>
		/// This is resolved once per process and is null if the property is absent, hence the ?. at
		/// every use.
		/// </summary>
		private static readonly System.Reflection.PropertyInfo _controleur =
			typeof(Syncfusion.UI.Xaml.Scheduler.SfScheduler).GetProperty("DragAndDropController", MembresInstance);

		private static readonly System.Reflection.PropertyInfo _zoneDefilante =
			typeof(Syncfusion.UI.Xaml.Scheduler.TimelineViewControl).GetProperty("ScrollViewer", MembresInstance);

		/// <summary>
		/// These are looked up on the controller's runtime type at the first drag, then reused for
		/// every scheduler.
		/// </summary>
		private static System.Reflection.FieldInfo _depart;
		private static System.Reflection.MethodInfo _demarre;

		// La zone qui défile du planning (ScrollViewer de TimelineViewControl), ou null.
		public static System.Windows.Controls.ScrollViewer ZoneDefilante(Syncfusion.UI.Xaml.Scheduler.SfScheduler pl)
		{
			try
			{
				var v = Descendant(pl, typeof(Syncfusion.UI.Xaml.Scheduler.TimelineViewControl));
				return v == null ? null : _zoneDefilante?.GetValue(v) as System.Windows.Controls.ScrollViewer;
			}
			catch { return null; }
		}

		// Le premier descendant visuel du type demandé.
		private static System.Windows.DependencyObject Descendant(System.Windows.DependencyObject o, Type t)
		{
			if (o == null) return null;
			// The search is depth-first and tests each child before its subtree, so the match is
			// the first in that order, not necessarily the shallowest.
			for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(o); i++)
			{
				var c = System.Windows.Media.VisualTreeHelper.GetChild(o, i);
				if (t.IsInstanceOfType(c)) return c;
				var sous = Descendant(c, t);
				if (sous != null) return sous;
			}
			return null;
		}

		// Le glisser part quand le curseur, bouton gauche enfoncé, quitte le rendez-vous
		// appuyé : la position de départ du contrôleur est mise à jour, puis
		// ProcessOnDragStarting est appelé.
		public static void Active(Syncfusion.UI.Xaml.Scheduler.SfScheduler pl)
		{
			Syncfusion.UI.Xaml.Scheduler.AppointmentControl appuye = null;
			// The press remembers the appointment under the pointer, or null if there is none.
			// Each scheduler keeps its own value in this closure.
			pl.PreviewMouseLeftButtonDown += (s, e) => appuye = Rdv(e.OriginalSource as System.Windows.DependencyObject);
			pl.PreviewMouseLeftButtonUp += (s, e) => appuye = null;
			pl.PreviewMouseMove += (s, e) =>
			{
				if (appuye == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
				try
				{
					var c = _controleur?.GetValue(pl);
					if (c == null) return;
					if (_depart == null)
					{
						_depart = c.GetType().GetField("dragStartPosition", MembresInstance);
					}
					if (_demarre == null)
						_demarre = c.GetType().GetMethod("ProcessOnDragStarting", MembresInstance);
					if (_depart == null) return;
					_depart.SetValue(c, e.GetPosition(null));
					// The drag starts only once the pointer is over something other than the
					// pressed appointment.
					if (Rdv(e.OriginalSource as System.Windows.DependencyObject) != appuye && _demarre != null)
					{
						// The pressed appointment is cleared before the call, so one press starts
						// at most one drag. Any reflection failure is swallowed and the move is
						// ignored.
						var a = appuye; appuye = null;
						_demarre.Invoke(c, new object[] { a, e });
					}
				}
				catch { }
			};
		}

		// Le moment de la journée sous le point écran donné, via GetDateTimeFromPosition
		// de l'axe visible ; le point est ramené dans le repère de l'axe par PointFromScreen.
		public static DateTime? HeureSous(Syncfusion.UI.Xaml.Scheduler.SfScheduler pl,
			System.Windows.Point ecran)
		{
			// Essayé dans l'ordre : TimelineViewControl, puis DayViewControl.
			try
			{
				foreach (Type t in new[] { typeof(Syncfusion.UI.Xaml.Scheduler.TimelineViewControl), typeof(Syncfusion.UI.Xaml.Scheduler.DayViewControl) })
				{
					var axe = Descendant(pl, t) as System.Windows.UIElement;
					// The first visible view decides. If it lacks the method, null is returned
					// without trying the next view.
					if (axe == null || !axe.IsVisible) continue;
					var m = t.GetMethod("GetDateTimeFromPosition", MembresInstance);
					return m == null ? null : (DateTime?)m.Invoke(axe, new object[] { axe.PointFromScreen(ecran) });
				}
			}
			catch { }
			return null;
		}

		// La journée sous le point écran donné : l'élément touché (InputHitTest) est
		// remonté jusqu'à une cellule du planning. Renvoie la date (jour), ou null.
		public static DateTime? JourSous(Syncfusion.UI.Xaml.Scheduler.SfScheduler pl,
			System.Windows.Point ecran)
		{
			try
			{
				var p = pl.InputHitTest(pl.PointFromScreen(ecran)) as System.Windows.DependencyObject;
				// The walk goes up at most 40 ancestors. Visuals use their visual parent; other
				// elements, such as text content, are not visuals and go through the logical tree
				// instead.
				for (int n = 0; p != null && n < 40; n++)
				{
					if (p is Syncfusion.UI.Xaml.Scheduler.ISchedulerCell c) return c.DateTime.Date;
					p = (p is System.Windows.Media.Visual || p is System.Windows.Media.Media3D.Visual3D)
						? System.Windows.Media.VisualTreeHelper.GetParent(p)
						: System.Windows.LogicalTreeHelper.GetParent(p);
				}
			}
			catch { }
			return null;
		}

		private static Syncfusion.UI.Xaml.Scheduler.AppointmentControl Rdv(System.Windows.DependencyObject o)
		{
			for (int n = 0; o != null && n < 40; n++)
			{
				if (o is Syncfusion.UI.Xaml.Scheduler.AppointmentControl r) return r;
				o = (o is System.Windows.Media.Visual || o is System.Windows.Media.Media3D.Visual3D)
					? System.Windows.Media.VisualTreeHelper.GetParent(o)
					: System.Windows.LogicalTreeHelper.GetParent(o);
			}
			return null;
		}
	}
}
