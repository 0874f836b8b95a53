/*
 * Shows live resource usage for one monitored process as a WinUI page, using the ApplicationDetail
 * passed as the navigation parameter, which is bound as the DataContext and started monitoring.
 * Each Add on its Logs collection is moved onto the UI thread, where four ScottPlot charts are
 * redrawn over a 60-sample window and the text metrics beside them are refreshed. A Normal or
 * Overlay view and an optional selected row decide the page styles, the title bar and each plot's
 * colours, and every change of either ends in a redraw. All plot resets, theming, axis limits and
 * refreshes go through one shared lock, and the logs can be exported to a CSV file through a save
 * picker. Unloading the page disposes it: monitoring is cancelled, handlers are detached, plots
 * are reset, and flags stop any queued redraw.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.TickGenerators;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using Windows.UI.Core;
using WinRT.Interop;

namespace AppStat.Windows.Views;

public sealed partial class Detail : Page, IDisposable
{
    /// <summary>
    /// Set for the length of Dispose; with isDisposed it makes a second Dispose call, such as
    /// Unloaded after an explicit call, return at once.
    /// </summary>
    private bool isDisposing = false;
    private bool isDisposed = false;
    /// <summary>
    /// Captured in the constructor on the thread that builds the page, so Logs_CollectionChanged
    /// can queue redraws back onto that thread, where the controls were created.
    /// </summary>
    private readonly DispatcherQueue dispatcherQueue;
    /// <summary>
    /// A new source is made on each OnNavigatedTo and handed to StartMonitoring; Dispose cancels
    /// it, disposes it and clears the field.
    /// </summary>
    private CancellationTokenSource? monitorCancellationTokenSource;
    private ApplicationDetail? applicationDetail;
    /// <summary>
    /// Read by ApplyPlotTheme: the selected-row highlight only shows in Overlay with dark mode on.
    /// </summary>
    private ApplicationUiView applicationUiViewSelected = ApplicationUiView.Normal;
    /// <summary>
    /// Undefined means no row is selected; OnRowTapped toggles between a row and Undefined.
    /// </summary>
    private ApplicationDetailRow applicationDetailRowSelected = ApplicationDetailRow.Undefined;

    private enum ApplicationUiView { Normal, Overlay }
    private enum ApplicationDetailRow { Undefined, Cpu, Memory, Disk, Thread }

    /// <summary>
    /// Passed as the line colour of every scatter added in UpdateGraphs; the secondary colour is
    /// used only for the disk write series.
    /// </summary>
    private readonly ScottPlot.Color spcLightGraphLinePrimary = ScottPlot.Color.FromHex("#117dbb");
    private readonly ScottPlot.Color spcLightGraphLineSecondary = ScottPlot.Color.FromHex("#0b527a");
    /// <summary>
    /// A System.Threading.Lock; EnterScope returns a scope whose disposal at the end of each using
    /// block releases it.
    /// </summary>
    private readonly Lock plotLock = new();

    /// <summary>
    /// Treated as a template: ApplyPlotTheme clones it before changing any colour, so per-plot
    /// highlight tweaks never leak into the next plot.
    /// </summary>
    private readonly PlotTheme LightTheme = new()
    {
        FigureBackgroundColor = ScottPlot.Color.FromHex("#FFFFFF"),
        DataBackgroundColor = ScottPlot.Color.FromHex("#FFFFFF"),
        AxisColor = ScottPlot.Color.FromHex("#117dbb"),
        AxisFrameWidth = 0.67f,
        MajorGridLineColor = ScottPlot.Color.FromHex("#d9eaf4"),
        MinorGridLineColor = ScottPlot.Color.FromHex("#d9eaf4"),
        TickLabelColor = ScottPlot.Color.FromHex("#444444"),
        TickLabelFontSize = 11,
        PrimaryLineColor = ScottPlot.Color.FromHex("#117dbb"),
        SecondaryLineColor = ScottPlot.Color.FromHex("#0b527a"),
    };

    /// <summary>
    /// Template used when SettingsService reports dark mode; cloned the same way as LightTheme.
    /// </summary>
    private readonly PlotTheme DarkTheme = new()
    {
        FigureBackgroundColor = ScottPlot.Color.FromHex("#202020"),
        DataBackgroundColor = ScottPlot.Color.FromHex("#1d1d1d"),
        AxisColor = ScottPlot.Color.FromHex("#555555"),
        AxisFrameWidth = 0.67f,
        MajorGridLineColor = ScottPlot.Color.FromHex("#555555"),
        MinorGridLineColor = ScottPlot.Color.FromHex("#444444"),
        TickLabelColor = ScottPlot.Color.FromHex("#999999"),
        TickLabelFontSize = 11,
        PrimaryLineColor = ScottPlot.Color.FromHex("#64b5f6"),
        SecondaryLineColor = ScottPlot.Color.FromHex("#90caf9"),
    };

    public Detail()
    {
        InitializeComponent();

        // Marking plot taps as handled stops them from routing on to enclosing elements, so a tap
        // on a chart is not treated as a tap on its row.
        CpuPlot.Tapped += OnPlotTapped;
        MemoryPlot.Tapped += OnPlotTapped;
        DiskPlot.Tapped += OnPlotTapped;
        ThreadPlot.Tapped += OnPlotTapped;

        // Unloading is the only place in this page that triggers Dispose.
        Unloaded += OnUnloaded;

        // Must run on the UI thread; the queue is null on a thread without a dispatcher, which the
        // ?. in Logs_CollectionChanged tolerates.
        dispatcherQueue = DispatcherQueue.GetForCurrentThread();
    }

    /// <summary>
    /// Any navigation parameter other than an ApplicationDetail leaves the page unbound and
    /// unmonitored. Being async void, the method stays suspended for as long as StartMonitoring
    /// runs, and exceptions other than cancellation escape to the dispatcher.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        if (e.Parameter is not ApplicationDetail app) return;

        // Assign application detail context to allow access and data binding
        applicationDetail = app;
        DataContext = applicationDetail;

        ConnectedAnimationService animationService = ConnectedAnimationService.GetForCurrentView();
        // Connected animations are looked up by key, and TryStart runs only when the previous page
        // prepared one under that key.
        var iconAnimation = animationService.GetAnimation("IconAnimation");
        iconAnimation?.TryStart(IconImage);
        var textAnimation = animationService.GetAnimation("TextBoxAnimation");
        textAnimation?.TryStart(IconTextBox);

        // Starting using the normal application UI
        UpdateUiView(ApplicationUiView.Normal);
        // Applies the theme to the empty plots; data appears once the first log arrives through
        // Logs_CollectionChanged.
        InitializeGraphs();
        SetupFadeInAnimations();

        // Wire up logs to update graphs
        if (applicationDetail.Logs != null)
        {
            // Subscribed before monitoring starts so the first sample already triggers a redraw.
            applicationDetail.Logs.CollectionChanged += Logs_CollectionChanged;
        }

        // Start monitoring the application
        monitorCancellationTokenSource = new CancellationTokenSource();
        // The cancellation from Dispose is expected to end the await with
        // OperationCanceledException, which is caught here and only logged to the console.
        try
        {
            await applicationDetail.StartMonitoring(monitorCancellationTokenSource);
        }
        catch (OperationCanceledException)
        {
            System.Console.WriteLine("Monitoring was cancelled.");
        }
    }

    /// <summary>
    /// Does nothing in Normal view, so Escape and double-tap are harmless outside the overlay.
    /// </summary>
    private void EscapeOverlay()
    {
        if (applicationUiViewSelected == ApplicationUiView.Overlay)
        {
            UpdateUiView(ApplicationUiView.Normal);
            InitializeGraphs();
        }
    }

    /// <summary>
    /// Records the view first, because ResetPlotStyles at the end reads applicationUiViewSelected
    /// through ApplyPlotTheme.
    /// </summary>
    private void UpdateUiView(ApplicationUiView view)
    {
        applicationUiViewSelected = view;

        var app = Application.Current as App;
        // The null-forgiving operator assumes Application.Current is the App type; the window
        // itself may be null, hence the ?. calls below.
        var mainWindow = app!.GetMainWindow() as MainWindow;
        var isDarkMode = SettingsService.IsDarkModeEnabled;

        if (view == ApplicationUiView.Normal)
        {
            Style = app.Resources["NormalPage"] as Style;
            var theme = isDarkMode ? ApplicationTheme.Dark : ApplicationTheme.Light;
            mainWindow?.SetTitleBar("appstat", app.Resources["AppLogo"] as ImageSource);
            mainWindow?.RenderApplicationTheme(theme);
            DetailView.Style = app.Resources["DetailView"] as Style;
            DetailHeader.Visibility = Visibility.Visible;
        } 
        else if (view == ApplicationUiView.Overlay)
        {
            // Set the title bar to the process name
            var title = "appstat/" + applicationDetail?.ProcessName + " (esc or double-click to exit)";
            var icon = applicationDetail?.IconSource;
            mainWindow?.SetTitleBar(title, icon);

            // Set the theme from the dark mode setting
            ApplicationTheme theme = isDarkMode ? ApplicationTheme.Dark : ApplicationTheme.Light;
            mainWindow?.RenderApplicationTheme(theme);

            // Set relevant styles based on the theme
            Style = app.Resources["OverlayPage"] as Style;
            DetailView.Style = app.Resources["DetailViewOverlay"] as Style;
            DetailHeader.Visibility = Visibility.Collapsed;
            mainWindow?.ForceUIRefresh();
        }

        // Goes through SelectApplicationDetailRow, which redraws the plots when there is at least
        // one log, so the new view's colours are applied at once.
        ResetPlotStyles();
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote, CR or LF, doubling inner quotes, e.g.
    /// a"b,c becomes "a""b,c"; null and empty both give an empty field.
    /// </summary>
    private static string EscapeCsvField(string field)
    {
        if (string.IsNullOrEmpty(field)) return "";
        if (field.Contains(',') || field.Contains('"') || field.Contains('\r') || field.Contains('\n'))
            return $"\"{field.Replace("\"", "\"\"")}\"";
        return field;
    }

    /// <summary>
    /// Only the log subscription is dropped here; monitoring keeps running until Dispose cancels it
    /// on Unloaded.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);

        if (applicationDetail?.Logs != null)
        {
            applicationDetail.Logs.CollectionChanged -= Logs_CollectionChanged;
        }
    }

    #region Initializers

    /// <summary>
    /// Called from Dispose; the null checks cover plots that were never created.
    /// </summary>
    private void DisposePlots()
    {
        using (plotLock.EnterScope())
        {
            CpuPlot?.Reset();
            MemoryPlot?.Reset();
            DiskPlot?.Reset();
            ThreadPlot?.Reset();
        }
    }

    /// <summary>
    /// ApplyPlotTheme clears each plot, so this also removes every previously added scatter; only
    /// the plot matching the selected row is passed true.
    /// </summary>
    private void InitializeGraphs()
    {
        using (plotLock.EnterScope())
        {
            ApplyPlotTheme(CpuPlot, applicationDetailRowSelected == ApplicationDetailRow.Cpu);
            ApplyPlotTheme(MemoryPlot, applicationDetailRowSelected == ApplicationDetailRow.Memory);
            ApplyPlotTheme(DiskPlot, applicationDetailRowSelected == ApplicationDetailRow.Disk);
            ApplyPlotTheme(ThreadPlot, applicationDetailRowSelected == ApplicationDetailRow.Thread);
        }
    }

    #endregion

    #region Update and events

    /// <summary>
    /// Reacts only to Add and reads only the first new item, so a batch add redraws once with that
    /// item's text values.
    /// </summary>
    private void Logs_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (Application.Current == null || applicationDetail == null) return;

        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            // NewItems is null for some actions, hence the ?. before indexing.
            var newItem = e.NewItems?[0];
            if (newItem is ApplicationDetailLog log)
            {
                // TryEnqueue returns false if the queue is shutting down; the update is then
                // dropped silently.
                dispatcherQueue?.TryEnqueue(() =>
                {
                    UpdateGraphs();
                    UpdateMetrics(log);
                });
            }
        }
    }

    /// <summary>
    /// Running time is the difference between this sample and the first log, e.g. 10:00:00 to
    /// 10:02:05 shows 00:02:05.
    /// </summary>
    private void UpdateMetrics(ApplicationDetailLog metrics)
    {
        if (applicationDetail == null) return;

        var diff = (applicationDetail.Logs.Count > 0)
            ? (metrics.Timestamp - applicationDetail.Logs[0].Timestamp).ToString(@"hh\:mm\:ss")
            : "00:00:00";
        CurrentRunningTime.Text = diff;

        CpuDataUsage.Text = $"Current: {metrics.CpuPercent:F2}%";
        CpuDataUser.Text = $"User: {metrics.UserProcessorTime:hh\\:mm\\:ss}";
        CpuDataSystem.Text = $"System: {metrics.SystemProcessorTime:hh\\:mm\\:ss}";

        MemoryDataUsage.Text = $"Working Set: {metrics.WorkingSetMB:N2} MB";
        if (applicationDetail.Logs.Count > 0)
        {
            // Peak and average are taken over all logs, not just the 60 shown in the graphs.
            var maxMem = applicationDetail.Logs.Max(log => log.WorkingSetMB);
            var avgMem = applicationDetail.Logs.Average(log => log.WorkingSetMB);
            MemoryDataPeak.Text = $"Peak: {maxMem:N2} MB";
            MemoryDataAverage.Text = $"Avg: {avgMem:N2} MB";
        }

        DiskDataRead.Text = $"Read: {metrics.DiskReadMBPerSec:N2} MB/s";
        DiskDataWrite.Text = $"Write: {metrics.DiskWriteMBPerSec:N2} MB/s";

        ThreadDataThreads.Text = $"Threads: {metrics.ThreadCount:N0}";
        ThreadDataHandles.Text = $"Handles: {metrics.HandleCount:N0}";
    }

    /// <summary>
    /// Needs at least one log, because the padding branch reads appMetrics[0]; both callers check
    /// for this first.
    /// </summary>
    private void UpdateGraphs()
    {
        if (Application.Current == null || applicationDetail == null || isDisposing || isDisposed) return;

        var appMetrics = applicationDetail.Logs;

        const int windowSize = 60;
        // Example: with 10 logs padding is 50, so indices 0 to 49 hold zero values and indices 50
        // to 59 hold the real samples; with 60 or more logs padding is zero or negative and the
        // else branch is taken.
        var padding = windowSize - appMetrics.Count;

        var xs = new double[windowSize];
        var cpuUsages = new double[windowSize];
        var workingSets = new double[windowSize];
        var diskReadUsage = new double[windowSize];
        var diskWriteUsage = new double[windowSize];
        var threadUsage = new double[windowSize];
        var handleUsage = new double[windowSize];

        if (padding > 0)
        {
            // Fill left padding with zero values
            for (int i = 0; i < padding; i++)
            {
                // Padding points are spaced one second apart and end one second before the first
                // sample, e.g. with padding 50 they run from first minus 50 s to first minus 1 s,
                // so the x axis always spans a full window.
                xs[i] = appMetrics[0].Timestamp.AddSeconds(-padding + i).ToOADate();
                cpuUsages[i] = 0;
                workingSets[i] = 0;
                diskReadUsage[i] = 0;
                diskWriteUsage[i] = 0;
                threadUsage[i] = 0;
                handleUsage[i] = 0;
            }

            // Fill actual data into the graph window
            for (int i = 0; i < appMetrics.Count; i++)
            {
                var log = appMetrics[i];
                var index = padding + i;
                xs[index] = log.Timestamp.ToOADate();
                cpuUsages[index] = log.CpuPercent;
                workingSets[index] = log.WorkingSetMB;
                diskReadUsage[index] = log.DiskReadMBPerSec;
                diskWriteUsage[index] = log.DiskWriteMBPerSec;
                threadUsage[index] = log.ThreadCount;
                handleUsage[index] = log.HandleCount;
            }
        }
        else
        {
            // Fill graph window with the last n items of appMetrics
            var skip = Math.Max(0, appMetrics.Count - windowSize);
            var filled = appMetrics.Skip(skip).Take(windowSize).ToList();
            for (int i = 0; i < filled.Count; i++)
            {
                var log = filled[i];
                xs[i] = log.Timestamp.ToOADate();
                cpuUsages[i] = log.CpuPercent;
                workingSets[i] = log.WorkingSetMB;
                diskReadUsage[i] = log.DiskReadMBPerSec;
                diskWriteUsage[i] = log.DiskWriteMBPerSec;
                threadUsage[i] = log.ThreadCount;
                handleUsage[i] = log.HandleCount;
            }
        }

        // Apply data to the plot and refresh graphs
        InitializeGraphs();

        // CPU Plot
        var cpuUsagePlot = CpuPlot.Plot.Add.Scatter(xs, cpuUsages, spcLightGraphLinePrimary);
        // NaN values are filtered out before taking the maximum; the Utils helper turns that peak
        // into the top of the right axis.
        var cpuMax = Utils.GetCpuMaxScaled(cpuUsages.Where(v => !double.IsNaN(v)).Max());
        InitScatter(cpuUsagePlot, CpuPlot, cpuMax);

        // Memory Plot
        var memoryUsagePlot = MemoryPlot.Plot.Add.Scatter(xs, workingSets, spcLightGraphLinePrimary);
        var memoryMax = Utils.GetMemoryMaxScaled(workingSets.Where(v => !double.IsNaN(v)).Max());
        InitScatter(memoryUsagePlot, MemoryPlot, memoryMax);

        // Disk Plot
        var diskReadUsagePlot = DiskPlot.Plot.Add.Scatter(xs, diskReadUsage, spcLightGraphLinePrimary);
        var diskWriteUsagePlot = DiskPlot.Plot.Add.Scatter(xs, diskWriteUsage, spcLightGraphLineSecondary);
        // Read and write share one y-range, so it is scaled from the larger peak of the two
        // series.
        var diskMax = Utils.GetIoMaxScaled(Math.Max(diskReadUsage.Where(v => !double.IsNaN(v)).Max(), diskWriteUsage.Where(v => !double.IsNaN(v)).Max()));
        InitScatter(diskReadUsagePlot, DiskPlot, diskMax);
        // Both calls point at the same right axis and set the same limits, so calling it twice is
        // harmless.
        InitScatter(diskWriteUsagePlot, DiskPlot, diskMax);

        // Thread Plot
        var threadUsagePlot = ThreadPlot.Plot.Add.Scatter(xs, threadUsage, spcLightGraphLinePrimary);
        var threadMax = Utils.GetThreadsMaxScaled(threadUsage.Where(v => !double.IsNaN(v)).Max());
        InitScatter(threadUsagePlot, ThreadPlot, threadMax);

        using (plotLock.EnterScope())
        {
            // The x range runs from the oldest to the newest point in the window, including any
            // padding points.
            CpuPlot.Plot.Axes.SetLimits(left: xs[0], right: xs[^1]);
            MemoryPlot.Plot.Axes.SetLimits(left: xs[0], right: xs[^1]);
            DiskPlot.Plot.Axes.SetLimits(left: xs[0], right: xs[^1]);
            ThreadPlot.Plot.Axes.SetLimits(left: xs[0], right: xs[^1]);

            CpuPlot.Refresh();
            MemoryPlot.Refresh();
            DiskPlot.Refresh();
            ThreadPlot.Refresh();
        }
    }

    /// <summary>
    /// Puts the series on the right axis, hides the markers so only a line is drawn, and fixes the
    /// right axis range to 0 through yMax.
    /// </summary>
    private static void InitScatter(Scatter scatter, ScottPlot.WinUI.WinUIPlot plot, double yMax)
    {
        scatter.Axes.YAxis = plot.Plot.Axes.Right; // Required to set ticks on the right scale
        scatter.MarkerSize = 0;
        scatter.LineWidth = 1.667f;

        plot.Plot.Axes.Right.Min = 0;
        plot.Plot.Axes.Right.Max = yMax;
    }

    /// <summary>
    /// Nothing is written if the picker is cancelled; any failure after the window lookup is shown
    /// in a dialog instead of thrown.
    /// </summary>
    public async Task SaveLogsToFileAsync()
    {
        Window? window;
        try
        {
            window = (Application.Current as App)?.GetMainWindow();
        }
        catch (InvalidOperationException)
        {
            // Only a failed window lookup escapes to the caller, and the original exception is not
            // attached.
            throw new InvalidOperationException("Cannot get current window");
        }

        try
        {
            var savePicker = new FileSavePicker
            {
                SuggestedFileName = $"{EscapeCsvField(applicationDetail!.ProcessName)}_{DateTime.Now:yyyyMMdd_HHmmss}"
            };
            savePicker.FileTypeChoices.Add("CSV files", [".csv"]);
            savePicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            // A desktop WinUI app must give a picker its owner window handle before showing it.
            InitializeWithWindow.Initialize(savePicker, WindowNative.GetWindowHandle(window));

            StorageFile file = await savePicker.PickSaveFileAsync();
            // Null means the user cancelled the picker.
            if (file != null)
            {
                // Eleven columns; each row below must list its values in the same order.
                var csvHeader = "Timestamp,Process,Hostname,CPU%,UserTime,SystemTime,WorkingSetMB,Threads,Handles,DiskReadMB/s,DiskWriteMB/s";

                var csvData = new List<string> { csvHeader };
                // Invariant culture keeps '.' as the decimal separator, so numbers never add stray
                // commas; timestamps use the round-trip "O" format, and processor times are
                // written as total seconds.
                csvData.AddRange(applicationDetail.Logs.Select((log) => string.Join(',', [
                    log.Timestamp.ToString("O"),
                    EscapeCsvField(applicationDetail!.ProcessName),
                    EscapeCsvField(Environment.MachineName),
                    log.CpuPercent.ToString("F4", CultureInfo.InvariantCulture),
                    log.UserProcessorTime.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture),
                    log.SystemProcessorTime.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture),
                    log.WorkingSetMB.ToString("F2", CultureInfo.InvariantCulture),
                    log.ThreadCount,
                    log.HandleCount,
                    log.DiskReadMBPerSec.ToString("F4", CultureInfo.InvariantCulture),
                    log.DiskWriteMBPerSec.ToString("F4", CultureInfo.InvariantCulture)
                ])));

                // Defers remote or cloud updates to the file until CompleteUpdatesAsync, which
                // reports whether the write could be committed.
                CachedFileManager.DeferUpdates(file);

                await FileIO.WriteLinesAsync(file, csvData);

                FileUpdateStatus status = await CachedFileManager.CompleteUpdatesAsync(file);

                // Any status other than Complete gets a dialog, though the lines may already have
                // been written.
                if (status != FileUpdateStatus.Complete)
                {
                    var contentDialog = new ContentDialog
                    {
                        Title = "Save Error",
                        Content = "File could not be saved.",
                        CloseButtonText = "OK",
                        XamlRoot = XamlRoot
                    };

                    await contentDialog.ShowAsync();
                }
            }
        }
        catch (Exception ex)
        {
            var contentDialog = new ContentDialog
            {
                Title = "Save Error",
                Content = $"Error while saving: {ex.Message}\n\nHRESULT: 0x{ex.HResult:X8}",
                CloseButtonText = "OK",
                XamlRoot = XamlRoot
            };

            await contentDialog.ShowAsync();
        }
    }

    /// <summary>
    /// Represents a plot theme.
    /// </summary>
    class PlotTheme : ICloneable
    {
        public ScottPlot.Color FigureBackgroundColor { get; set; }
        public ScottPlot.Color DataBackgroundColor { get; set; }
        public ScottPlot.Color AxisColor { get; set; }
        public float AxisFrameWidth { get; set; }
        public ScottPlot.Color MajorGridLineColor { get; set; }
        public ScottPlot.Color MinorGridLineColor { get; set; }
        public ScottPlot.Color TickLabelColor { get; set; }
        public float TickLabelFontSize { get; set; }
        public ScottPlot.Color PrimaryLineColor { get; set; }
        public ScottPlot.Color SecondaryLineColor { get; set; }

        public PlotTheme() { }

        /// <summary>
        /// Copies every property from the source, so Clone gives a separate theme object whose
        /// colours can change without touching the template.
        /// </summary>
        public PlotTheme(PlotTheme source)
        {
            FigureBackgroundColor = source.FigureBackgroundColor;
            DataBackgroundColor = source.DataBackgroundColor;
            AxisColor = source.AxisColor;
            AxisFrameWidth = source.AxisFrameWidth;
            MajorGridLineColor = source.MajorGridLineColor;
            MinorGridLineColor = source.MinorGridLineColor;
            TickLabelColor = source.TickLabelColor;
            TickLabelFontSize = source.TickLabelFontSize;
            PrimaryLineColor = source.PrimaryLineColor;
            SecondaryLineColor = source.SecondaryLineColor;
        }

        public object Clone()
        {
            return new PlotTheme(this);
        }
    }

    internal static string FormatTimeLabel(DateTime dt)
    {
        // The "h" pattern is a 12-hour clock with no AM/PM marker, e.g. 14:05:09 shows as 2:05:09.
        return TimeOnly.FromDateTime(dt).ToString("h:mm:ss");
    }

    /// <summary>
    /// Rebuilds one plot's look from scratch: it clears the plottables, sets colours from a clone
    /// of the current theme, sets time ticks on the bottom axis and hides the left axis ticks. The
    /// selected plot is highlighted only when the view is Overlay and dark mode is on.
    /// </summary>
    private void ApplyPlotTheme(ScottPlot.WinUI.WinUIPlot plot, bool isSelected)
    {
        if (Application.Current == null) return;
        // Returning early here also skips Clear, so that plot keeps its old content.
        if (plot == null) return;

        var isDark = SettingsService.IsDarkModeEnabled;
        var colours = isDark ? DarkTheme.Clone() as PlotTheme : LightTheme.Clone() as PlotTheme;

        if (isSelected && applicationUiViewSelected == ApplicationUiView.Overlay && isDark)
        {
            colours!.TickLabelColor = ScottPlot.Color.FromHex("#cccccc");
            colours!.FigureBackgroundColor = ScottPlot.Color.FromHex("#1165a4");
        }


        plot.Plot.Clear();

        plot.Plot.FigureBackground.Color = colours!.FigureBackgroundColor;
        plot.Plot.DataBackground.Color = colours.DataBackgroundColor;

        // Hide left axis
        var plotTimeTicks = (DateTimeAutomatic)plot.Plot.Axes.DateTimeTicksBottom().TickGenerator;
        plotTimeTicks.LabelFormatter = FormatTimeLabel;
        // Values are read from the right axis, which InitScatter attaches every series to.
        plot.Plot.Axes.Left.RemoveTickGenerator();

        plot.Plot.Axes.Color(color: colours.AxisColor);
        plot.Plot.Axes.FrameWidth(width: colours.AxisFrameWidth);

        // Color gridlines
        plot.Plot.Grid.MajorLineColor = colours.MajorGridLineColor;
        plot.Plot.Grid.MinorLineColor = colours.MinorGridLineColor;

        // Color and size tick labels
        plot.Plot.Axes.Bottom.TickLabelStyle.ForeColor = colours.TickLabelColor;
        plot.Plot.Axes.Right.TickLabelStyle.ForeColor = colours.TickLabelColor;
        // Reserves at least 50 pixels for right-axis labels, so the data area does not shift as
        // label widths change.
        plot.Plot.Axes.Right.MinimumSize = 50;
        plot.Plot.Axes.Bottom.TickLabelStyle.FontSize = colours.TickLabelFontSize;
        plot.Plot.Axes.Right.TickLabelStyle.FontSize = colours.TickLabelFontSize;

        // Disable interaction
        plot.UserInputProcessor.Disable();
    }
    #endregion

    #region Event Handlers
    /// <summary>
    /// Tapping the selected row again clears the selection; a grid that matches no known row is
    /// treated as Undefined.
    /// </summary>
    private void OnRowTapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is Grid tappedGrid)
        {
            var tappedElement = ApplicationDetailRow.Undefined;
            if (tappedGrid == CpuParent)
            {
                tappedElement = ApplicationDetailRow.Cpu;
            }
            else if (tappedGrid == MemoryParent)
            {
                tappedElement = ApplicationDetailRow.Memory;
            }
            else if (tappedGrid == DiskParent)
            {
                tappedElement = ApplicationDetailRow.Disk;
            }
            else if (tappedGrid == ThreadsParent)
            {
                tappedElement = ApplicationDetailRow.Thread;
            }

            var selectedRow = (applicationDetailRowSelected == tappedElement)
                ? ApplicationDetailRow.Undefined
                : tappedElement;
            SelectApplicationDetailRow(selectedRow);
        }
    }

    /// <summary>
    /// Reselects the current row only to reuse its redraw.
    /// </summary>
    private void ResetPlotStyles()
    {
        SelectApplicationDetailRow(applicationDetailRowSelected);
    }

    private void SelectApplicationDetailRow(ApplicationDetailRow row)
    {
        applicationDetailRowSelected = row;
        // The graphs are redrawn at once with the new selection's theme, once there is a sample.
        if (applicationDetail?.Logs.Count > 0) UpdateGraphs();
    }

    private void DoubleTapEscapeOverlay(object sender, DoubleTappedRoutedEventArgs e)
    {
        EscapeOverlay();
    }

    private void KeyboardAcceleratorEscapeOverlay(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        EscapeOverlay();
    }

    /// <summary>
    /// Navigates only when the sender is a Button.
    /// </summary>
    private void NavigateToHome(object sender, RoutedEventArgs e)
    {
        if (sender is Button)
        {
            Frame?.Navigate(typeof(Home));
        }
    }

    /// <summary>
    /// An async void event handler; an exception from SaveLogsToFileAsync, such as the window
    /// lookup failure, escapes to the dispatcher.
    /// </summary>
    private async void SaveLog(object sender, RoutedEventArgs e)
    {
        await SaveLogsToFileAsync();
    }

    private void ToggleOverlayView(object sender, RoutedEventArgs e)
    {
        var newUiView = applicationUiViewSelected == ApplicationUiView.Normal
            ? ApplicationUiView.Overlay
            : ApplicationUiView.Normal;

        UpdateUiView(newUiView);
        // Reapplies the plot themes for the new view after UpdateUiView has switched the page
        // styles.
        InitializeGraphs();
    }

    private void SetupFadeInAnimations()
    {
        UIElement[] elements = [
            CpuDataUsage, CpuDataUser, CpuDataSystem,
            MemoryDataUsage, MemoryDataAverage, MemoryDataPeak,
            DiskDataRead, DiskDataWrite,
            ThreadDataThreads, ThreadDataHandles,
            CurrentRunningTime
        ];

        foreach (var element in elements)
        {
            // Starting at 0 keeps the values hidden before the storyboard begins.
            element.Opacity = 0;

            // Peak and average appear later, e.g. a peak value stays hidden until 2.5 s and is
            // fully visible at 3.0 s; the other values show from 1.5 s to 2.0 s.
            var delaySeconds = element == MemoryDataPeak || element == MemoryDataAverage ? 2.5 : 1.5;

            var storyboard = new Storyboard();
            var animation = new DoubleAnimationUsingKeyFrames();
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame()
            {
                Value = 0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero),
            });
            // Holds opacity at 0 until the delay, after which the linear keyframe fades it in over
            // half a second.
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame()
            {
                Value = 0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(delaySeconds)),
            });
            animation.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                Value = 1.0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(delaySeconds + 0.5)),
            });

            Storyboard.SetTarget(animation, element);
            Storyboard.SetTargetProperty(animation, "Opacity");

            storyboard.Children.Add(animation);
            storyboard.Begin();
        }
    }

    private void OnPlotTapped(object sender, TappedRoutedEventArgs e)
    {
        // Stops the routed tap here.
        e.Handled = true;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var newSize = e.NewSize;

        // Example: a width of 480 is compact, so the four cards collapse and each row's first
        // column shrinks to 0; at 500 or more the cards show and the column is 200 wide.
        var isCompact = newSize.Width < 500;
        var newVisibility = isCompact ? Visibility.Collapsed : Visibility.Visible;
        var newWidth = isCompact ? new GridLength(0) : new GridLength(200);

        var cards = new Border[] { CpuCard, MemoryCard, DiskCard, ThreadCard };
        var columnDefinitions = new ColumnDefinition[]
        {
            CpuParent.ColumnDefinitions[0],
            MemoryParent.ColumnDefinitions[0],
            DiskParent.ColumnDefinitions[0],
            ThreadsParent.ColumnDefinitions[0],
        };

        foreach (var border in cards) border.Visibility = newVisibility;
        foreach (var columnDefinition in columnDefinitions) columnDefinition.Width = newWidth;
    }
    #endregion

    #region Disposable methods
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Dispose();
    }

    public void Dispose()
    {
        // Stops a second call from running the teardown again.
        if (isDisposed || isDisposing) return;
        // isDisposing, and isDisposed after it, also make UpdateGraphs bail out, so queued updates
        // do not draw into plots that are being or have been reset.
        isDisposing = true;

        try
        {
            // Cancelling before disposing lets the cancellation reach StartMonitoring; the field
            // is nulled so nothing uses the disposed source.
            monitorCancellationTokenSource?.Cancel();
            monitorCancellationTokenSource?.Dispose();
            monitorCancellationTokenSource = null;

            if (applicationDetail?.Logs != null)
            {
                applicationDetail.Logs.CollectionChanged -= Logs_CollectionChanged;
            }

            CpuPlot.Tapped -= OnPlotTapped;
            MemoryPlot.Tapped -= OnPlotTapped;
            DiskPlot.Tapped -= OnPlotTapped;
            ThreadPlot.Tapped -= OnPlotTapped;

            Unloaded -= OnUnloaded;

            DisposePlots();
            // The page disposes the ApplicationDetail it was given, so that object cannot be
            // reused after the page unloads.
            applicationDetail?.Dispose();
        } 
        catch (Exception) 
        {
        }
        finally
        {
            isDisposed = true;
            isDisposing = false;
            GC.SuppressFinalize(this);
        }
    }
    #endregion
}
