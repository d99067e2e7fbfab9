// Remplaçant simple (sans dessin) de Syncfusion.UI.Xaml.Scheduler : le WPF ne tourne pas ici, ces types servent seulement à compiler.
// Seuls les types et membres appelés par src/ (Fen_Demarrage*, Fen_PlanningIndiv, EtirementPlanning, FondCase,
// GlisseSyncfusion) sont déclarés ; aucun ne dessine ni ne déclenche d'événement.
#pragma warning disable CS0067 // événements déclarés pour les abonnés, jamais levés ici

using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.UI.Xaml.Scheduler
{
    // ---------------------------------------------------------------- Énumérations ---

    public enum SchedulerViewType { Day, Week, WorkWeek, Month, TimelineDay, TimelineMonth }

    public enum ResourceGroupType { Date }

    [Flags]
    public enum AppointmentEditFlag { DragDrop = 1, Resize = 2 }

    public enum ResizeAction { Starting, Progress, Commit }

    // ---------------------------------------------------------------- Le planning ---

    public class SfScheduler : Control
    {
        public IEnumerable ItemsSource { get; set; }
        public IEnumerable ResourceCollection { get; set; }
        public SchedulerViewType ViewType { get; set; }
        public ResourceGroupType ResourceGroupType { get; set; }
        public AppointmentEditFlag AppointmentEditFlag { get; set; }
        public System.DayOfWeek FirstDayOfWeek { get; set; }
        public System.DateTime DisplayDate { get; set; }
        public double HeaderHeight { get; set; }
        public bool EnableToolTip { get; set; }
        public AppointmentMapping AppointmentMapping { get; set; }
        public DataTemplate ResourceHeaderTemplate { get; set; }
        public DataTemplate ToolTipTemplate { get; set; }
        // Jamais nuls : les appelants les règlent juste après la construction.
        public TimelineViewSettings TimelineViewSettings { get; set; } = new TimelineViewSettings();
        public DaysViewSettings DaysViewSettings { get; set; } = new DaysViewSettings();
        public MonthViewSettings MonthViewSettings { get; set; } = new MonthViewSettings();

        /// <summary>
        /// Forward, Backward and NavigateTo have empty bodies in this stub, so the shown dates
        /// never move, while Syncfusion's SfScheduler moves to the next or previous period or to
        /// the given date.
        /// </summary>
        public void Forward() { }
        public void Backward() { }
        public void NavigateTo(System.DateTime date) { }

        public event EventHandler<AppointmentEditorOpeningEventArgs> AppointmentEditorOpening;
        public event EventHandler<AppointmentTappedArgs> AppointmentTapped;
        public event EventHandler<CellDoubleTappedEventArgs> CellDoubleTapped;
        public event EventHandler<ViewHeaderCellTappedEventArgs> ViewHeaderCellTapped;
        public event EventHandler<ViewChangedEventArgs> ViewChanged;
        public event EventHandler<AppointmentDragStartingEventArgs> AppointmentDragStarting;
        public event EventHandler<AppointmentDragOverEventArgs> AppointmentDragOver;
        public event EventHandler<AppointmentDroppingEventArgs> AppointmentDropping;
        public event EventHandler<AppointmentResizingEventArgs> AppointmentResizing;
        public event EventHandler<AppointmentDeletingEventArgs> AppointmentDeleting;
        public event EventHandler<SchedulerContextMenuOpeningEventArgs> SchedulerContextMenuOpening;
    }

    /// <summary>Noms des propriétés de l'objet métier lues pour chaque rendez-vous.</summary>
    public class AppointmentMapping
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public string Notes { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string AppointmentBackground { get; set; }
        public string Foreground { get; set; }
        public string ResourceIdCollection { get; set; }
        public string IsAllDay { get; set; }
    }

    // ---------------------------------------------------------------- Réglages des vues ---

    public class ViewSettingsBase
    {
        public DataTemplate AppointmentTemplate { get; set; }
    }

    public class TimeSlotViewSettings : ViewSettingsBase
    {
        public int DaysCount { get; set; } = 1;
        public double StartHour { get; set; }
        public double EndHour { get; set; } = 24;
        public System.TimeSpan TimeInterval { get; set; } = System.TimeSpan.FromHours(1);
        public double TimeIntervalSize { get; set; }
        public string TimeRulerFormat { get; set; }
        public double TimeRulerSize { get; set; }
        public System.TimeSpan MinimumAppointmentDuration { get; set; }
        public double ViewHeaderHeight { get; set; }
        public ObservableCollection<SpecialTimeRegion> SpecialTimeRegions { get; } = new ObservableCollection<SpecialTimeRegion>();
    }

    public class TimelineViewSettings : TimeSlotViewSettings
    {
        public double ResourceHeaderSize { get; set; }
        public bool RowAutoHeight { get; set; }
        public double RowMinHeight { get; set; }
        public double CellBottomPadding { get; set; }
        public double TimelineAppointmentHeight { get; set; }
        public string ViewHeaderDayFormat { get; set; }
        public DataTemplate ViewHeaderTemplate { get; set; }
        public bool ShowMonthTimeRegions { get; set; }
    }

    public class DaysViewSettings : TimeSlotViewSettings { }

    public class MonthViewSettings : ViewSettingsBase { }

    /// <summary>Plage horaire particulière ; les appelants ne font que vider la collection.</summary>
    public class SpecialTimeRegion { }

    // ---------------------------------------------------------------- Données ---

    public class ScheduleAppointment
    {
        /// <summary>L'objet métier de l'ItemsSource.</summary>
        public object Data { get; set; }
        public System.DateTime StartTime { get; set; }
        public System.DateTime EndTime { get; set; }
    }

    public class SchedulerResource
    {
        public object Id { get; set; }
        public string Name { get; set; }
    }

    public class DateRange
    {
        public System.DateTime StartDate { get; set; }
        public System.DateTime EndDate { get; set; }
    }

    // ---------------------------------------------------------------- Éléments visuels ---

    /// <summary>Case du planning portant une date.</summary>
    public interface ISchedulerCell
    {
        System.DateTime DateTime { get; }
    }

    /// <summary>Case horaire : son fond est posé par style (Control.BackgroundProperty), lié à DateTime.</summary>
    public class TimeSlotCell : Control, ISchedulerCell
    {
        public static readonly DependencyProperty DateTimeProperty =
            DependencyProperty.Register(nameof(DateTime), typeof(System.DateTime), typeof(TimeSlotCell),
                new PropertyMetadata(System.DateTime.MinValue));

        public System.DateTime DateTime
        {
            get => (System.DateTime)GetValue(DateTimeProperty);
            set => SetValue(DateTimeProperty, value);
        }
    }

    public class AppointmentControl : Control { }

    public class TimelineViewControl : Control { }

    public class DayViewControl : Control { }

    // ---------------------------------------------------------------- Arguments d'événements ---

    public class AppointmentEditorOpeningEventArgs : CancelEventArgs { }

    public class SchedulerContextMenuOpeningEventArgs : CancelEventArgs { }

    public class AppointmentTappedArgs : EventArgs
    {
        public ScheduleAppointment? Appointment { get; set; }
    }

    public class CellDoubleTappedEventArgs : EventArgs
    {
        public System.DateTime DateTime { get; set; }
        public SchedulerResource? Resource { get; set; }
        public ScheduleAppointment? Appointment { get; set; }
    }

    public class ViewHeaderCellTappedEventArgs : EventArgs
    {
        public System.DateTime DateTime { get; set; }
    }

    public class ViewChangedEventArgs : EventArgs
    {
        /// <summary>Jours visibles ; EndDate est le dernier jour affiché.</summary>
        public DateRange? NewValue { get; set; }
    }

    public class AppointmentDragStartingEventArgs : CancelEventArgs
    {
        public ScheduleAppointment? Appointment { get; set; }
    }

    public class AppointmentDragOverEventArgs : EventArgs
    {
        public ScheduleAppointment? Appointment { get; set; }
        public System.DateTime DraggingTime { get; set; }
    }

    public class AppointmentDroppingEventArgs : CancelEventArgs
    {
        public ScheduleAppointment? Appointment { get; set; }
        public System.DateTime DropTime { get; set; }
        public SchedulerResource? TargetResource { get; set; }
    }

    public class AppointmentResizingEventArgs : EventArgs
    {
        public ResizeAction Action { get; set; }
        public ScheduleAppointment? Appointment { get; set; }
        public System.DateTime StartTime { get; set; }
        public System.DateTime EndTime { get; set; }
        public bool CanCommit { get; set; } = true;
        public bool CanContinueResize { get; set; } = true;
    }

    public class AppointmentDeletingEventArgs : CancelEventArgs
    {
        public ScheduleAppointment? Appointment { get; set; }
    }
}
