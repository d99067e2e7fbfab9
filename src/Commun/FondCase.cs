/*
 * Colours the scheduler's time-slot cells by date: today, non-working days (weekends and the dates
 * in Feries), or white. Active installs implicit styles in the scheduler's resources, and the cell
 * style binds each cell's Background to its own DateTime through this converter. The binding does
 * not notice a change of Feries or of the current day, so a LayoutUpdated hook schedules
 * RecalculeCases, which refreshes only the cells whose brush no longer matches.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Syncfusion.UI.Xaml.Scheduler;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Binding = System.Windows.Data.Binding;
using Control = System.Windows.Controls.Control;

namespace ZalriTix.Commun;

public sealed class FondCase : IValueConverter
{
    /// <summary>
    /// Holds "MMdd" entries for yearly holidays and "yyyyMMdd" entries for single dates; it is
    /// shared by every scheduler.
    /// </summary>
    public static HashSet<string> Feries { get; set; } = new();
    private static readonly Brush Aujourdhui = Look.Pinceau("#E3ECF7");
    private static readonly Brush NonTravaille = Look.Pinceau("#F1F4F9");

    // Pose un style de case (fond lié à la date, ou transparent) et un style de tâche ; hors mode transparent,
    // le fond des cases est recalculé après chaque mise en page.
    public static void Active(SfScheduler pl, bool transparentes = false)
    {
        // Les cases appartiennent au visuel interne de Syncfusion : on pose le fond en style sur le type.
        Style styleCase = new(typeof(TimeSlotCell));
        styleCase.Setters.Add(new Setter(TimeSlotCell.BackgroundProperty, transparentes ? Brushes.Transparent : new Binding("DateTime") { RelativeSource = RelativeSource.Self, Converter = new FondCase() }));
        pl.Resources[typeof(TimeSlotCell)] = styleCase;

        // Marge 4 : deux tâches adjacentes ne se lisent pas comme une seule.
        Style styleTache = new(typeof(AppointmentControl));
        styleTache.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(1, 4, 1, 4)));
        pl.Resources[typeof(AppointmentControl)] = styleTache;

        bool prevu = false;
        if (!transparentes)
        {
            pl.LayoutUpdated += (s, e) =>
            {
                // LayoutUpdated fires many times per pass; the flag keeps at most one
                // recalculation queued, run at Background priority.
                if (prevu) return;
                prevu = true;
                pl.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
                {
                    prevu = false;
                    RecalculeCases(pl);
                });
            };
        }
    }

    public static void RecalculeCases(DependencyObject racine)
    {
        try
        {
            int n = VisualTreeHelper.GetChildrenCount(racine);
            for (int i = 0; i < n; i++)
            {
                DependencyObject enfant = VisualTreeHelper.GetChild(racine, i);
                // TimeSlotCell children are not searched further; every other element is searched
                // recursively.
                if (enfant is TimeSlotCell tsc)
                {
                    object? actuel = tsc.GetValue(Control.BackgroundProperty);
                    object? attendu = new FondCase().Convert(tsc.DateTime, typeof(Brush), null, System.Globalization.CultureInfo.CurrentCulture);
                    // Only a cell whose current brush differs gets its binding re-read; the others
                    // are left alone.
                    if (!ReferenceEquals(actuel, attendu))
                        (BindingOperations.GetBindingExpression(tsc, Control.BackgroundProperty))?.UpdateTarget();
                }
                else RecalculeCases(enfant);
            }
        }
        catch (System.Exception) { /* cases recyclées dans cet instant */ }
    }

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Anything not a DateTime, including DateTime.MinValue, gives white.
        if (!(value is System.DateTime moment) || moment == System.DateTime.MinValue) return Brushes.White;
        // Today is tested first, so today keeps its colour even on a weekend or holiday.
        if (moment.Date == System.DateTime.Today) return Aujourdhui;
        // For example, 25 December 2024 matches either "1225" or "20241225".
        if (moment.DayOfWeek == System.DayOfWeek.Saturday || moment.DayOfWeek == System.DayOfWeek.Sunday
            || Feries.Contains(moment.ToString("MMdd")) || Feries.Contains(moment.ToString("yyyyMMdd")))
            return NonTravaille;
        return Brushes.White;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}
