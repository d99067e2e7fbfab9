using System;
using System.Windows.Forms;
using Syncfusion.UI.Xaml.Scheduler;

#pragma warning disable IDE0006
#pragma warning disable CA1816
#pragma warning disable CA1305
#pragma warning disable CA1307
#pragma warning disable CA1416
#pragma warning disable CS8073

#nullable disable

namespace ZalriTix.Fenetres;

public partial class Fen_Demarrage : Form
	{
#region Nested type: DessinEntete

private sealed class DessinEntete
	{
		public ZalriTix.Fenetres.Fen_Demarrage fenetre;
		public int LR;
		public double lj;
		public double dec;
		public int droite;
		public int haut;
		public System.Drawing.Graphics g;
		public System.Drawing.Pen trait;
		public System.Drawing.Font police;
		public System.Globalization.Calendar cal;

		public void DessineBande(int y, System.Func<System.DateTime, object> cle, System.Func<System.DateTime, string> texte)
		{
			System.DateTime debut = fenetre._du;
			
			while (debut < fenetre._au)
			{
				System.DateTime suivant = debut;
				
				// The key must compare equal to itself through object.Equals, or suivant never
				// moves past debut and the outer loop never advances. Consecutive days sharing a
				// key form one band, and a band is cut at _au.
				while (suivant < fenetre._au && object.Equals(cle(suivant), cle(debut)))
				{
					suivant = suivant.AddDays(1.0);
				}
				
				// Pixel edges come from whole-day offsets from _du, scaled by lj and shifted left
				// by dec, starting after the resource column LR. Example: LR 200, lj 20, dec 30,
				// day 3 gives 200 + round(60 - 30) = 230.
				int gaucheBande = LR + (int)Math.Round((debut - fenetre._du).Days * lj - dec);
				int droiteBande = LR + (int)Math.Round((suivant - fenetre._du).Days * lj - dec);
				
				// Only bands overlapping the visible strip between LR and droite are drawn.
				if (droiteBande > LR && gaucheBande < droite)
				{
					System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(gaucheBande, y, droiteBande - gaucheBande, haut);
					
					// Today's band is filled only in the lower bands; the top band (y 0) uses the
					// title font and colour instead.
					if (y > 0 && System.DateTime.Today >= debut && System.DateTime.Today < suivant)
					{
						using (System.Drawing.SolidBrush solide = new System.Drawing.SolidBrush(ZalriTix.Commun.Look.FondTitre))
						{
							g.FillRectangle(solide, rectangle);
						}
					}
					
					g.DrawRectangle(trait, rectangle);
					// The label is clipped to the visible part of the band, so a band scrolled
					// partly under the resource column still shows its text.
					int gauche = Math.Max(gaucheBande, LR);
					int fin = Math.Min(droiteBande, droite);
					
					// The text is taken from the band's last day, because suivant is exclusive and
					// the first band may start mid-period at _du.
					TextRenderer.DrawText(g, texte(suivant.AddDays(-1.0)), ((y == 0) ? ZalriTix.Commun.Theme.PoliceTitre : police), new System.Drawing.Rectangle(gauche + 3, rectangle.Y, fin - gauche - 4, rectangle.Height),
					((y == 0) ? ZalriTix.Commun.Look.TexteTitre : ZalriTix.Commun.Theme.Texte), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
				}
				
				debut = suivant;
			}
		}

		public string TexteSemaine(System.DateTime d)
		{
			// Weeks start on Monday, and week 1 is the first week with at least four days in the
			// new year.
			return "Semaine " + cal.GetWeekOfYear(d, System.Globalization.CalendarWeekRule.FirstFourDayWeek, System.DayOfWeek.Monday);
		}
	}

#endregion

#region Nested type: ContexteBarre

private sealed class ContexteBarre
	{
		public System.Windows.Forms.StatusStrip barre;
		public System.Windows.Forms.FlowLayoutPanel fondOnglets;
		public ZalriTix.Fenetres.Fen_Demarrage fenetre;

		public void PeintBarre(object s, System.Windows.Forms.PaintEventArgs e)
		{
			using (System.Drawing.Pen crayon = new System.Drawing.Pen(ZalriTix.Commun.Look.Cadre))
			{
				// This draws a single line along the top edge of the status bar as its border.
				e.Graphics.DrawLine(crayon, 0, 0, barre.Width, 0);
			}
		}

		public void SurvolBarre(object s, System.EventArgs e)
		{
			barre.Cursor = System.Windows.Forms.Cursors.Hand;
		}

		public void QuitteBarre(object s, System.EventArgs e)
		{
			barre.Cursor = System.Windows.Forms.Cursors.Default;
		}

		public void PeintFondOnglets(object s, System.Windows.Forms.PaintEventArgs e)
		{
			using (System.Drawing.Pen crayon = new System.Drawing.Pen(ZalriTix.Commun.Look.Cadre))
			{
				// The width and height are reduced by one because DrawRectangle covers one pixel
				// more than its size, which keeps the frame inside the client area.
				e.Graphics.DrawRectangle(crayon, 0, 0, fondOnglets.Width - 1, fondOnglets.Height - 1);
			}
		}
	}

#endregion

#region Nested type: ContexteOnglet

private sealed class ContexteOnglet
	{
		public int n;
		public ZalriTix.Fenetres.Fen_Demarrage.ContexteBarre contexte;
		public System.Action actionOnglet;

		public void ClicOnglet(object s, System.EventArgs e)
		{
			contexte.fenetre.Protege(Affiche);
		}

		public void Affiche()
		{
			contexte.fenetre.AfficheOnglet(n);
		}
	}

#endregion

#region Nested type: ContexteFenetre

private sealed class ContexteFenetre
	{
		public System.Windows.Forms.Panel pageAff;
		public System.Windows.Forms.Panel pageImp;
		public System.Windows.Forms.Panel bandeau;
		public ZalriTix.Fenetres.Fen_Demarrage fenetre;
		public string texteEntete;
		public System.Windows.Forms.ToolTip bulleEntete;
		public System.Windows.Forms.ToolTip bulle;
		public System.Windows.Forms.TableLayoutPanel legende;
		public System.Action action1;
		public System.Action action2;
		public System.Action action3;
		public System.Action action4;
		public System.Action action5;
		public System.Action action6;
		public System.EventHandler gestionnaire;
		public System.Action action7;
		public System.Action action8;
		public System.Action action9;
		public System.Action action10;

		public System.Windows.Forms.Label CreeOnglet(string texte, int x, System.Windows.Forms.Panel page)
		{
			System.Windows.Forms.Label onglet = new System.Windows.Forms.Label
				{
					Text = texte, Location = new System.Drawing.Point(x, 3), AutoSize = true, Padding = new System.Windows.Forms.Padding(4, 1, 4, 1), Cursor = System.Windows.Forms.Cursors.Hand, Font = ZalriTix.Commun.Theme.Police
				};
			onglet.Click += (s, e) =>
				{
					// Only the page tied to the clicked tab stays visible.
					pageAff.Visible = page == pageAff;
					pageImp.Visible = page == pageImp;
					
					// Every control in bandeau is treated as a tab: the clicked one is highlighted
					// and the others are reset.
					foreach (System.Windows.Forms.Control c in bandeau.Controls)
					{
						bool bl = c == onglet;
						c.BackColor = (bl ? System.Drawing.Color.White : System.Drawing.Color.Transparent);
						c.ForeColor = (bl ? System.Drawing.Color.FromArgb(51, 102, 153) : System.Drawing.Color.White);
					}
				};
				bandeau.Controls.Add(onglet);
				
			return onglet;
		}

		public void ClicHauteurPlus(object s, System.EventArgs e)
		{
			fenetre.Protege(HauteurPlus);
		}

		public void HauteurPlus()
		{
			fenetre.ChangeHauteur(10);
		}

		public void ClicHauteurMoins(object s, System.EventArgs e)
		{
			fenetre.Protege(HauteurMoins);
		}

		public void HauteurMoins()
		{
			fenetre.ChangeHauteur(-10);
		}

		public void ClicLargeurMoins(object s, System.EventArgs e)
		{
			fenetre.Protege(LargeurMoins);
		}

		public void LargeurMoins()
		{
			fenetre.ChangeLargeur(-20);
		}

		public void ClicLargeurPlus(object s, System.EventArgs e)
		{
			fenetre.Protege(LargeurPlus);
		}

		public void LargeurPlus()
		{
			fenetre.ChangeLargeur(ZalriTix.Fenetres.Fen_Demarrage.PasLargeur);
		}

		public void ClicParDefaut(object s, System.EventArgs e)
		{
			fenetre.Protege(fenetre.BT_ParDefaut);
		}

		public void ClicGo(object s, System.EventArgs e)
		{
			fenetre.Protege(fenetre.BT_GO);
		}

		public void ClicRessources(object s, System.EventArgs e)
		{
			fenetre.Protege(MajRessources);
		}

		public void MajRessources()
		{
			if (!fenetre.CasDemarrage)
			{
				fenetre.AjoutEnleveressource();
			}
		}

		public void ClicAffichage(object s, System.EventArgs e)
		{
			fenetre.Protege(ChangeAffichage);
		}

		public void ChangeAffichage()
		{
			if (!fenetre.CasDemarrage)
			{
				// Width rules are set for the current view and day count before the resources are
				// reloaded and the planning rebuilt.
				fenetre.ReglesLargeur(fenetre.PL_TACHE.ViewType, (fenetre._au - fenetre._du).Days);
				fenetre.AjoutEnleveressource();
				fenetre.Reconstruit();
			}
		}

		public void ClicVueSemaine(object s, System.EventArgs e)
		{
			fenetre.Protege(() =>
				{
					// CheckedChanged fires on the button being unchecked as well, so only the
					// newly checked one acts. Nothing runs during startup.
					if (((System.Windows.Forms.RadioButton)s).Checked && !fenetre.CasDemarrage)
					{
						// The week view starts on the Monday of the current period's first day.
						fenetre.ChangeVue(SchedulerViewType.TimelineDay, ZalriTix.Fenetres.Fen_Demarrage.Lundi(fenetre._du), fenetre.NbJoursSemaine);
					}
				});
		}

		public void ClicTypesTaches(object s, System.EventArgs e)
		{
			fenetre.Protege(fenetre.TypesTachesModifies);
		}

		public void ClicPlanningTexte(object s, System.EventArgs e)
		{
			fenetre.Protege(PlanningTexte);
		}

		public void PlanningTexte()
		{
			// Without the I_PLANNINGT right the dialog is not opened.
			if (!ZalriTix.Fenetres.Fen_Demarrage.Droit("I_PLANNINGT"))
			{
				return;
			}
			using (Fen_PlanningTexte fen_PlanningTexte = new Fen_PlanningTexte())
			{
				fen_PlanningTexte.ShowDialog(fenetre);
			}
			// Resources are reloaded after the text planning dialog closes.
			fenetre.AjoutEnleveressource();
		}

		public void ClicPlanningGraphique(object s, System.EventArgs e)
		{
			fenetre.Protege(PlanningGraphique);
		}

		public void PlanningGraphique()
		{
			if (ZalriTix.Fenetres.Fen_Demarrage.Droit("I_PLANNINGG"))
			{
				// _au is an exclusive end, so the report receives the last shown day.
				ZalriTix.Commun.Impression.Apercu(fenetre, new ZalriTix.Etats.EtatPlanningGraphique(fenetre.ImagePlanning(), fenetre._du, fenetre._au.AddDays(-1.0)), "Planning graphique");
			}
		}

		public void PeintEntete(object s, System.Windows.Forms.PaintEventArgs e)
		{
			fenetre.Protege(() => fenetre.DessineEntete(e.Graphics));
		}

		public void ClicSourisEntete(object s, System.Windows.Forms.MouseEventArgs e)
		{
			fenetre.Protege(() => fenetre.ClicEntete(e.Location));
		}

		public void SurvolEntete(object s, System.Windows.Forms.MouseEventArgs e)
		{
			// There is no hint over the resource column. The upper half of the header offers the
			// month view and the lower half the week view.
			string text = ((e.X < ZalriTix.Fenetres.Fen_Demarrage.LargeurRessourcesPx) ? "" : ((e.Y < fenetre._entetePlanning.ClientSize.Height / 2) ? "Cliquez pour afficher le planning en mode Mois" : "Cliquez pour afficher le planning en mode Semaine"));
			fenetre.Case2.Text = text;
			
			// The tooltip is set again only when the hint changes, so it is not re-registered on
			// every mouse move.
			if (text == this.texteEntete)
			{
				return;
			}
			
			this.texteEntete = text;
			this.bulleEntete.SetToolTip(fenetre._entetePlanning, (text == "") ? null : text);
		}

		public void QuitteEntete(object s, System.EventArgs e)
		{
			fenetre.Case2.Text = "";
			// Resetting to null makes the next hover differ from it, even when the new text is
			// empty, so the tooltip is set again.
			this.texteEntete = null;
			this.bulleEntete.SetToolTip(fenetre._entetePlanning, (string)null);
		}

		public void ClicPrecedent(object s, System.EventArgs e)
		{
			fenetre.Protege(Precedent);
		}

		public void Precedent()
		{
			fenetre.DecalePeriode(-1);
		}

		public void ClicSuivant(object s, System.EventArgs e)
		{
			fenetre.Protege(Suivant);
		}

		public void Suivant()
		{
			fenetre.DecalePeriode(1);
		}

		public void AjouteLien(string texte, int y, string aide, System.Action action)
		{
			System.Windows.Forms.LinkLabel lien = new System.Windows.Forms.LinkLabel
				{
					Text = texte, Location = new System.Drawing.Point(64, y), Size = new System.Drawing.Size(84, 14), Font = new System.Drawing.Font("Segoe UI", 7.5f), LinkColor = ZalriTix.Commun.Theme.Texte, ActiveLinkColor = ZalriTix.Commun.Theme.Bordeaux, LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline
				};
			this.bulle.SetToolTip(lien, aide);
			lien.LinkClicked += (s, e) => fenetre.Protege(action);
			fenetre._entetePlanning.Controls.Add(lien);
		}

		public void VueMois()
		{
			fenetre.ChangeVue(SchedulerViewType.TimelineMonth, System.DateTime.Today, 0);
		}

		public void VueSemaine()
		{
			fenetre.ChangeVue(SchedulerViewType.TimelineDay, ZalriTix.Fenetres.Fen_Demarrage.Lundi(System.DateTime.Today), fenetre.NbJoursSemaine);
		}

		public void VueJour()
		{
			fenetre.ChangeVue(SchedulerViewType.TimelineDay, System.DateTime.Today, 1);
		}

		public void AjouteLegende(string image, string texte)
		{
			System.Drawing.Image fanion = ZalriTix.Commun.ImagesCampinGest.Charge(image, 0);
			// The entry is 16px of icon plus a 5px gap (21), then the text width and 2px of slack.
			int largeur = System.Windows.Forms.TextRenderer.MeasureText(texte, ZalriTix.Commun.Theme.Police, System.Drawing.Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
			System.Windows.Forms.Panel entree = new System.Windows.Forms.Panel
				{
					Size = new System.Drawing.Size(21 + largeur + 2, 26), Anchor = AnchorStyles.None, Margin = new System.Windows.Forms.Padding(0), BackColor = ZalriTix.Commun.Look.Fond
				};
			entree.Paint += (s, e) =>
				{
					e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					
					// When no image loads, only the text is drawn.
					if (fanion != null)
					{
						e.Graphics.DrawImage(fanion, new System.Drawing.Rectangle(0, (entree.Height - 16) / 2, 16, 16));
					}
					
					TextRenderer.DrawText(e.Graphics, texte, ZalriTix.Commun.Theme.Police, new System.Drawing.Rectangle(21, 0, entree.Width - 21, entree.Height), ZalriTix.Commun.Theme.Texte,
					TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
				};
			// Each entry goes in the next column of the single row.
			legende.Controls.Add(entree, legende.Controls.Count, 0);
		}

		public void ToucheFenetre(object s, System.Windows.Forms.KeyEventArgs e)
		{
			// Keys go to the planning only on tab 1, and not while the hosted WPF control has
			// focus, since it handles its own keys.
			if (fenetre._ongletActif == 1 && !(fenetre.ActiveControl is System.Windows.Forms.Integration.ElementHost) && fenetre.TouchePlanning(e.KeyData))
			{
				e.Handled = true;
			}
		}

		public void ClicVersion(object s, System.EventArgs e)
		{
			fenetre.Protege(fenetre.VerifVersion);
		}
	}

#endregion

#region Nested type: ContexteVueSemaine

private sealed class ContexteVueSemaine
	{
		public object s;
		public ZalriTix.Fenetres.Fen_Demarrage.ContexteFenetre contexte;

		public void ChangeVueSemaine()
		{
			if (((System.Windows.Forms.RadioButton)s).Checked && !contexte.fenetre.CasDemarrage)
			{
				contexte.fenetre.ChangeVue(SchedulerViewType.TimelineDay, ZalriTix.Fenetres.Fen_Demarrage.Lundi(contexte.fenetre._du), contexte.fenetre.NbJoursSemaine);
			}
		}
	}

#endregion

#region Nested type: ContexteRealise

private sealed class ContexteRealise
	{
		public int n;
		public ZalriTix.Fenetres.Fen_Demarrage.ContexteFenetre contexte;
		public System.Action actionRealise;

		public void ClicRealise(object s, System.EventArgs e)
		{
			contexte.fenetre.Protege(ChangeRealise);
		}

		public void ChangeRealise()
		{
			// Each radio button fires when it is cleared too, so only the checked one stores its
			// value.
			if (!contexte.fenetre.SEL_REALISE[n].Checked)
			{
				return;
			}
			
			string realise;
			
			// Three distinct values are stored: button 1 an empty string, button 2 an image name,
			// and any other index null.
			switch (n)
			{
			case 1:
				realise = "";
				break;

			case 2:
				realise = "Coche16.png";
				break;

			default:
				realise = null;
				break;
			}
			
			contexte.fenetre.CasRealise = realise;
			
			if (!contexte.fenetre.CasDemarrage)
			{
				contexte.fenetre.AjoutEnleveressource();
			}
		}
	}

#endregion

#region Nested type: ContexteBoite

private sealed class ContexteBoite
	{
		public int n;
		public ZalriTix.Fenetres.Fen_Demarrage.ContexteFenetre contexte;

		public void ClicBoite(object s, System.EventArgs e)
		{
			contexte.fenetre.AfficheBoite(n);
		}
	}

#endregion

#region Nested type: ContextePeinture

private sealed class ContextePeinture
	{
		public System.Windows.Forms.PaintEventArgs e;
		public ZalriTix.Fenetres.Fen_Demarrage.ContexteFenetre contexte;

		public void Peint()
		{
			contexte.fenetre.DessineEntete(e.Graphics);
		}
	}

#endregion

#region Nested type: ContexteClic

private sealed class ContexteClic
	{
		public System.Windows.Forms.MouseEventArgs e;
		public ZalriTix.Fenetres.Fen_Demarrage.ContexteFenetre contexte;

		public void Clique()
		{
			contexte.fenetre.ClicEntete(e.Location);
		}
	}

#endregion

#region Nested type: ContexteLien

private sealed class ContexteLien
	{
		public System.Action action;
		public ZalriTix.Fenetres.Fen_Demarrage.ContexteFenetre contexte;

		public void ClicLien(object s, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			contexte.fenetre.Protege(action);
		}
	}

#endregion
}
