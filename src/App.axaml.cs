/*
 * Sets up the Avalonia application in two phases. Initialize runs first: it loads App.axaml,
 * copies runtime assets, reads the theme and menu-language JSON, pins the working directory to the
 * executable's folder, and then registers the styles and resources built in code.
 * OnFrameworkInitializationCompleted runs afterwards: it performs application setup, creates and
 * maximizes the main window under a desktop lifetime, and queues the window's control reset and
 * startup routine on the UI dispatcher once the window has opened. Styles are appended to
 * Application.Styles in call order after SimpleTheme, so a later matching style overrides an
 * earlier one for the same property. That ordering is how hover and active variants win over their
 * base styles.
 */
using System.IO;
using BrasaVia.Models.Common;
using BrasaVia.Models.Localization;
using BrasaVia.Utilities.Startup;
using System;
using Newtonsoft.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Themes.Simple;
using Avalonia.Threading;

namespace BrasaVia;

public partial class App : Application
{
    /// <summary>
    /// Deserialized from Settings/theme.json when that file exists, otherwise left null. Here only
    /// its themeName is read, for the boot log.
    /// </summary>
    private Theme? theme;
    /// <summary>
    /// Starts as an empty model, so it is non-null before Initialize runs. Initialize replaces it
    /// with the parsed menu.json, or with another empty model on any read or parse failure or a
    /// null result.
    /// </summary>
    private MenuDataModel menu = new MenuDataModel();

    /// <summary>
    /// Avalonia calls this before OnFrameworkInitializationCompleted. The XAML is loaded first, so
    /// the styles appended later by InitializeStyles follow the ones App.axaml defines. Diagnostics
    /// are installed before any of the file work below.
    /// </summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        CrashDiagnostics.Install();
        BootDiagnostics.Info("app init");
        // Runs before GetRuntimeAssetPath is used, so the reads below see whatever this copy step
        // placed in the runtime asset location.
        InitializationManager.CopyRuntimeAssets();

        // Both paths are built with Path.Combine, so the separator matches the platform. They are
        // resolved through GetRuntimeAssetPath rather than against the working directory, which is
        // only pinned further down.
        string runtimeThemePath = InitializationManager.GetRuntimeAssetPath(Path.Combine("Settings", "theme.json"));
        string runtimeLanguagePath = InitializationManager.GetRuntimeAssetPath(Path.Combine("Language", "menu.json"));
        
        // A missing theme file leaves theme null. A file that exists but cannot be read or parsed
        // is not caught here, so that exception leaves Initialize.
        if (File.Exists(runtimeThemePath))
        {
            theme = JsonConvert.DeserializeObject<Theme>(File.ReadAllText(runtimeThemePath));
        }

        // With no theme loaded, the null-conditional access makes the interpolation write an empty
        // name.
        BootDiagnostics.Info($"building theme resources theme={theme?.themeName}");
        try
        {
            // The ?? handles a file whose content parses to JSON null. The catch handles a missing
            // file or invalid JSON. Either way, menu is non-null after this block.
            menu = JsonConvert.DeserializeObject<MenuDataModel>(File.ReadAllText(runtimeLanguagePath)) ?? new MenuDataModel();
        }
        catch
        {
            menu = new MenuDataModel();
        }
        BootDiagnostics.Info("language loaded");

        // mac Finder 실행 시 working directory가 "/"로 잡혀 do 파일·JSON 경로가 모두 실패 → 실행 파일의 실제 위치(AppContext.BaseDirectory)로 작업 디렉토리 고정
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        // Runs last, after App.axaml has been loaded, so everything it appends to Styles follows
        // the styles from the XAML file.
        InitializeStyles();
    }

    /// <summary>
    /// Avalonia calls this once the framework is ready, and this is where the main window is
    /// created. The base call comes at the end, after the window and its Opened handler are in
    /// place.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        BootDiagnostics.Info("framework init completed");
        InitializationManager.InitializeApplication();
        // The working directory is set again here, after InitializeApplication, so window
        // construction and the queued startup work below run with the executable's folder as the
        // working directory.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        BootDiagnostics.Info($"working directory={Environment.CurrentDirectory}");

        // Only the classic desktop lifetime gets a window. Under any other lifetime, this method
        // just calls base and queues no startup work.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            BootDiagnostics.Info("creating main window");
            desktop.MainWindow = new MainWindow();
            BootDiagnostics.Info("main window created");
            // Runs after the window exists but before it is maximized and before its Opened event.
            // Whatever it does therefore happens ahead of the startup work queued below.
            InitializationManager.EnsureSettingsFile(desktop.MainWindow);
            // Set before the desktop lifetime shows the window, so the window opens already
            // maximized.
            desktop.MainWindow.WindowState = WindowState.Maximized;
            // Subscribing to Opened makes the startup work wait until the window is on screen, and
            // posting it lets this handler return first. The two calls have separate try blocks,
            // so a failure in resetControl is logged but StartupManager_Initializing still runs
            // afterwards in the same job.
            desktop.MainWindow.Opened += (_, _) => {
                BootDiagnostics.Info("main window opened");
                // Defer the serial bring-up onto an Avalonia Dispatcher job.
                Dispatcher.UIThread.Post(() =>
                {
                    // Always show something, even if the load path throws.
                    try { ((MainWindow)desktop.MainWindow).resetControl(); }
                    catch (Exception ex)
                    {
                        // Each failure is written twice: to the boot diagnostics with the full
                        // exception, and to Common's error log with only the message, prefixed by
                        // a label for the step.
                        BootDiagnostics.Error("resetControl failed", ex);
                        Common.log_error("App.resetDeviceControl: " + ex.Message);
                    }
                    // Runs after resetControl whether or not that call threw. The cast expects
                    // MainWindow to still hold the MainWindow instance set above; an invalid cast
                    // would be caught and logged like any other failure here.
                    try { ((MainWindow)desktop.MainWindow).LogicManager.StartupManager_Initializing(); }
                    catch (Exception ex)
                    {
                        BootDiagnostics.Error("startup manager failed", ex);
                        Common.log_error("App.StartupManager_Initializing: " + ex.Message);
                    }
                });
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Builds the application's look in code. SimpleTheme is added first as the base, and each
    /// AddStyle call appends one more Style, so a later matching style overrides an earlier one for
    /// the same property. That is why each :pointerover, active or combined variant is added after
    /// the base style it changes. Class names that begin with a colon are matched as
    /// pseudo-classes.
    /// </summary>
    private void InitializeStyles()
    {
        // Default lets the variant follow the platform setting instead of forcing Light or Dark.
        // The colours below are fixed brushes in either case.
        RequestedThemeVariant = ThemeVariant.Default;
        Styles.Add(new SimpleTheme());

        // Colours are ARGB values, so a leading FF means fully opaque. CornerRadius(7, 0, 0, 0)
        // rounds only the top-left corner. The border brush is set, but thickness 0 means no
        // border is drawn unless a control sets its own thickness.
        AddStyle(x => x.OfType<Label>().Class("logo"),
            (TemplatedControl.PaddingProperty, new Thickness(10, 0, 0, 0)),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.BorderBrushProperty, SolidBrush(0xFFF9A825)),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF555555)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(7, 0, 0, 0)));

        // Matches every TabItem in the app. Thickness(0, 0, 1, 1) draws only the right and bottom
        // edges, in the order left, top, right, bottom.
        AddStyle(x => x.OfType<TabItem>(),
            (TemplatedControl.FontSizeProperty, 14d),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
            (TemplatedControl.BorderBrushProperty, SolidBrush(0xFFF9A825)));

        // Device tabs
        AddStyle(x => x.OfType<Border>().Class("devTab"),
            (Layoutable.MarginProperty, new Thickness(0, 7, 0, 0)),
            (Border.CornerRadiusProperty, new CornerRadius(7, 7, 0, 0)),
            (Border.BackgroundProperty, SolidBrush(0xFF464646)));

        // The hover background is added before the active style, so an active tab keeps its own
        // darker background while hovered.
        AddStyle(x => x.OfType<Border>().Class("devTab").Class(":pointerover"),
            (Border.BackgroundProperty, SolidBrush(0xFF555555)));

        // A top margin of 5 instead of 7, plus a fixed height of 32, starts the active tab 2
        // pixels higher than the inactive ones. The 2, 2, 2, 0 border leaves its bottom edge open.
        AddStyle(x => x.OfType<Border>().Class("devTab").Class("active"),
            (Layoutable.MarginProperty, new Thickness(0, 5, 0, 0)),
            (Border.CornerRadiusProperty, new CornerRadius(7, 7, 0, 0)),
            (Border.BackgroundProperty, SolidBrush(0xFF373737)),
            (Border.BorderBrushProperty, SolidBrush(0xFFF9A825)),
            (Border.BorderThicknessProperty, new Thickness(2, 2, 2, 0)),
            (Layoutable.HeightProperty, 32d));

        // Child() is a direct-child combinator. This matches only a TextBlock directly inside a
        // StackPanel directly inside the tab Border, so adding a wrapper element between them
        // stops the style from applying.
        AddStyle(x => x.OfType<Border>().Class("devTab").Child().OfType<StackPanel>().Child().OfType<TextBlock>(),
            (TextBlock.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (Layoutable.MarginProperty, new Thickness(10, 5, 10, 0)));

        // A 16 by 16 button with CornerRadius 15, more than half its size, so its corners are
        // fully rounded. Zero padding and centred content keep the glyph inside that small circle.
        AddStyle(x => x.OfType<Border>().Class("devTab").Child().OfType<StackPanel>().Child().OfType<Button>(),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF464646)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.FontSizeProperty, 15d),
            (TemplatedControl.FontWeightProperty, FontWeight.Light),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (Layoutable.MarginProperty, new Thickness(6)),
            (Layoutable.HeightProperty, 16d),
            (Layoutable.WidthProperty, 16d),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(15)));

        // Gives the button inside an active tab that tab's darker background. The hover style
        // added after this still overrides both backgrounds.
        AddStyle(x => x.OfType<Border>().Class("devTab").Class("active").Child().OfType<StackPanel>().Child().OfType<Button>(),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF373737)));

        AddStyle(x => x.OfType<Border>().Class("devTab").Child().OfType<StackPanel>().Child().OfType<Button>().Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFFF9A825)));

        // A 20 by 20 button matched anywhere by its devTab_add class, not only inside a tab
        // border.
        AddStyle(x => x.OfType<Button>().Class("devTab_add"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF464646)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.FontWeightProperty, FontWeight.Light),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (Layoutable.MarginProperty, new Thickness(4)),
            (Layoutable.HeightProperty, 20d),
            (Layoutable.WidthProperty, 20d),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(7)));

        AddStyle(x => x.OfType<Button>().Class("devTab_add").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFFF9A825)));

        // Side menu
        AddStyle(x => x.OfType<StackPanel>().Class("menu").Child().OfType<Button>(),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF555555)),
            (Layoutable.MarginProperty, new Thickness(10, 10, 10, 0)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
            (TemplatedControl.PaddingProperty, new Thickness(11, 18, 11, 18)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));

        AddStyle(x => x.OfType<StackPanel>().Class("menu").Child().OfType<Button>().Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF646464)));

        AddStyle(x => x.OfType<TextBlock>().Class("deviceNetworkTitle"),
            (TextBlock.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.FontSizeProperty, 12d));

        // Device list
        AddStyle(x => x.OfType<StackPanel>().Class("deviceLinks").Child().OfType<Button>().Class("deviceLink"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFBDBDBD)),
            (TemplatedControl.PaddingProperty, new Thickness(4, 3, 4, 3)),
            (Layoutable.MarginProperty, new Thickness(12, 0, 10, 0)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));

        // On hover, the transparent base background (alpha byte 00 in 0x00FFFFFF) becomes a solid
        // dark grey, and the text takes the accent colour.
        AddStyle(x => x.OfType<StackPanel>().Class("deviceLinks").Child().OfType<Button>().Class("deviceLink").Class(":pointerover"),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF444444)));

        // Added after the hover style, so an active link keeps bold accent text. This style sets
        // no background, so a hovered active link still takes the hover background.
        AddStyle(x => x.OfType<StackPanel>().Class("deviceLinks").Child().OfType<Button>().Class("deviceLink").Class("active"),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold));

        AddStyle(x => x.OfType<StackPanel>().Class("deviceLinks").Child().OfType<Border>().Class("deviceItem"),
            (Border.BackgroundProperty, SolidBrush(0xFF353535)),
            (Border.BorderBrushProperty, SolidBrush(0xFF4D4D4D)),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(4)),
            (Layoutable.MarginProperty, new Thickness(10, 2, 10, 2)));

        AddStyle(x => x.OfType<StackPanel>().Class("deviceLinks").Child().OfType<Border>().Class("deviceItem").Class(":pointerover"),
            (Border.BackgroundProperty, SolidBrush(0xFF404040)),
            (Border.BorderBrushProperty, SolidBrush(0xFF606060)));

        // The active item has a 2-pixel left border against 1 pixel elsewhere, which marks its
        // left edge in the accent colour.
        AddStyle(x => x.OfType<StackPanel>().Class("deviceLinks").Child().OfType<Border>().Class("deviceItem").Class("active"),
            (Border.BackgroundProperty, SolidBrush(0xFF45423B)),
            (Border.BorderBrushProperty, SolidBrush(0xFFF9A825)),
            (Border.BorderThicknessProperty, new Thickness(2, 1, 1, 1)));

        // connected changes only the border colour. Because it comes after active, an item that is
        // both would take this colour. The next style restores the accent border for that case, so
        // it must stay after this one.
        AddStyle(x => x.OfType<StackPanel>().Class("deviceLinks").Child().OfType<Border>().Class("deviceItem").Class("connected"),
            (Border.BorderBrushProperty, SolidBrush(0xFF608A68)));

        AddStyle(x => x.OfType<StackPanel>().Class("deviceLinks").Child().OfType<Border>().Class("deviceItem").Class("active").Class("connected"),
            (Border.BorderBrushProperty, SolidBrush(0xFFF9A825)));

        // Descendant() matches at any depth below the deviceItem border. A deviceLink button
        // inside such a border is not a direct child of the deviceLinks panel, so this group, not
        // the deviceLinks one above, styles it.
        AddStyle(x => x.OfType<Border>().Class("deviceItem").Descendant().OfType<Button>().Class("deviceLink"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.PaddingProperty, new Thickness(8, 6, 3, 6)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(3, 0, 0, 3)),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));

        // Keeps the button transparent on hover, so the visible highlight comes from the
        // deviceItem border's own hover style. The border is also pointer-over while the pointer
        // is on its child.
        AddStyle(x => x.OfType<Border>().Class("deviceItem").Descendant().OfType<Button>().Class("deviceLink").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)));

        // The remove button sits at 70 percent opacity and becomes fully opaque with a reddish
        // background on hover. Its right-side corner radius complements the link button's
        // left-side radius, so the pair forms one rounded row.
        AddStyle(x => x.OfType<Border>().Class("deviceItem").Descendant().OfType<Button>().Class("deviceRemove"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFBDBDBD)),
            (Layoutable.WidthProperty, 22d),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 3, 3, 0)),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (Visual.OpacityProperty, 0.7));

        AddStyle(x => x.OfType<Border>().Class("deviceItem").Descendant().OfType<Button>().Class("deviceRemove").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF5A3535)),
            (Visual.OpacityProperty, 1d));

        AddStyle(x => x.OfType<StackPanel>().Class("deviceLinks").Child().OfType<Button>().Class("deviceAdd"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
            (TemplatedControl.BorderBrushProperty, SolidBrush(0xFF555555)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFD0D0D0)),
            (TemplatedControl.PaddingProperty, new Thickness(9, 7, 9, 7)),
            (Layoutable.MarginProperty, new Thickness(10, 7, 10, 4)));

        AddStyle(x => x.OfType<StackPanel>().Class("deviceLinks").Child().OfType<Button>().Class("deviceAdd").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF414141)),
            (TemplatedControl.BorderBrushProperty, SolidBrush(0xFFF9A825)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)));

        // connectionToggle and networkSelector buttons are also direct children of the menu panel.
        // The general menu button style applies to them first, and these later styles override its
        // background, border, padding and margin.
        AddStyle(x => x.OfType<StackPanel>().Class("menu").Child().OfType<Button>().Class("connectionToggle"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFBDBDBD)),
            (TemplatedControl.FontSizeProperty, 11d),
            (TemplatedControl.PaddingProperty, new Thickness(11, 4, 11, 4)),
            (Layoutable.MarginProperty, new Thickness(10, 2, 10, 0)));

        AddStyle(x => x.OfType<StackPanel>().Class("menu").Child().OfType<Button>().Class("networkSelector"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFBDBDBD)),
            (TemplatedControl.PaddingProperty, new Thickness(11, 6, 11, 6)),
            (Layoutable.MarginProperty, new Thickness(10, 6, 10, 0)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));

        AddStyle(x => x.OfType<StackPanel>().Class("menu").Child().OfType<Button>().Class("networkSelector").Class(":pointerover"),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF444444)));

        AddStyle(x => x.OfType<Button>().Class("networkHeader"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (TemplatedControl.PaddingProperty, new Thickness(10, 4, 10, 4)),
            (Layoutable.MarginProperty, new Thickness(4, 0, 0, 0)),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        AddStyle(x => x.OfType<Button>().Class("networkHeader").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF444444)));

        // Content panels
        AddStyle(x => x.OfType<Grid>().Class("con_menu").Child().OfType<Border>(),
            (Layoutable.MarginProperty, new Thickness(10, 24, 10, 0)));

        // Labels in a con_menu grid act as a header tab over a field: their top-rounded corners
        // pair with the bottom-rounded TextBox style further down. IsHitTestVisible false lets
        // clicks pass through the label to whatever lies under it.
        AddStyle(x => x.OfType<Grid>().Class("con_menu").Child().OfType<Label>(),
            (InputElement.IsHitTestVisibleProperty, false),
            (TemplatedControl.FontSizeProperty, 11d),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF555555)),
            (TemplatedControl.PaddingProperty, new Thickness(11, 0, 11, 1)),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
            (Layoutable.MarginProperty, new Thickness(10, 9, 10, 0)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(7, 7, 0, 0)));

        // unit labels also match the style above. This later style overrides the background to
        // transparent and the alignment to the right, which places the unit over the right end of
        // the field.
        AddStyle(x => x.OfType<Grid>().Class("con_menu").Child().OfType<Label>().Class("unit"),
            (TemplatedControl.FontSizeProperty, 11d),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            (TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
            (TemplatedControl.PaddingProperty, new Thickness(11, 0, 11, 1)),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
            (Layoutable.MarginProperty, new Thickness(10, 9, 10, 0)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)));

        AddStyle(x => x.OfType<ComboBoxItem>(),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.PaddingProperty, new Thickness(6, 2, 6, 2)));

        AddStyle(x => x.OfType<ComboBox>().Class("threshold").Child().OfType<ComboBoxItem>(),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.PaddingProperty, new Thickness(3, 2, 3, 2)));

        // Template() reaches into the ComboBoxItem's control template. It relies on that template
        // containing a ContentPresenter named PART_ContentPresenter.
        AddStyle(x => x.OfType<ComboBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.CornerRadiusProperty, new CornerRadius(7)));

        AddStyle(x => x.OfType<ComboBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.CornerRadiusProperty, new CornerRadius(7)));

        // Caret and selection colours for every TextBox, so the caret stays visible on the dark
        // field backgrounds used below.
        AddStyle(x => x.OfType<TextBox>(),
            (TextBox.CaretBrushProperty, SolidBrush(0xFFFFFFFF)),
            (TextBox.SelectionBrushProperty, SolidBrush(0xFF646464)));

        // MaxLength limits input, not just appearance: these fields accept at most 12 characters,
        // while threshold TextBoxes further down accept at most 7.
        AddStyle(x => x.OfType<Grid>().Class("con_menu").Child().OfType<Border>().Child().OfType<TextBox>(),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF373737)),
            (TemplatedControl.PaddingProperty, new Thickness(10, 2, 10, 2)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (TemplatedControl.BorderBrushProperty, SolidBrush(0xFF555555)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(2, 0, 2, 2)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 7, 7)),
            (TextBox.MaxLengthProperty, 12));

        // These four template styles set the inner template Border named border to the same grey
        // on hover and focus, matching the field's normal border brush.
        AddStyle(x => x.OfType<Grid>().Class("con_menu").Child().OfType<Border>().Child().OfType<TextBox>().Class(":pointerover").Template().OfType<Border>().Name("border"),
            (Border.BorderBrushProperty, SolidBrush(0xFF555555)));

        AddStyle(x => x.OfType<TextBox>().Class("threshold").Class(":pointerover").Template().OfType<Border>().Name("border"),
            (Border.BorderBrushProperty, SolidBrush(0xFF555555)));

        AddStyle(x => x.OfType<Grid>().Class("con_menu").Child().OfType<Border>().Child().OfType<TextBox>().Class(":focus").Template().OfType<Border>().Name("border"),
            (Border.BorderBrushProperty, SolidBrush(0xFF555555)));

        AddStyle(x => x.OfType<TextBox>().Class("threshold").Class(":focus").Template().OfType<Border>().Name("border"),
            (Border.BorderBrushProperty, SolidBrush(0xFF555555)));

        // Draws only the right and bottom borders and rounds only the bottom-right corner, so the
        // field joins the elements beside and above it.
        AddStyle(x => x.OfType<TextBox>().Class("threshold"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF373737)),
            (TemplatedControl.PaddingProperty, new Thickness(10, 2, 10, 2)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (TemplatedControl.BorderBrushProperty, SolidBrush(0xFF555555)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 2, 2)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 7, 0)),
            (TextBox.MaxLengthProperty, 7));

        // Tab buttons
        AddStyle(x => x.OfType<Button>().Class("tab_button"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF555555)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (Grid.RowProperty, 0),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
            (Layoutable.MarginProperty, new Thickness(10, 10, 0, 0)),
            (TemplatedControl.PaddingProperty, new Thickness(7)));

        AddStyle(x => x.OfType<Button>().Class("tab_button").Class("settings"),
            (Layoutable.MarginProperty, new Thickness(10, 10, 10, 0)));

        AddStyle(x => x.OfType<Button>().Class("tab_button").Class("active"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFFF9A825)));

        AddStyle(x => x.OfType<Button>().Class("tab_button").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF646464)));

        // The active-plus-hover style must come after both the active and the hover styles.
        // Otherwise, hovering an active tab button would show the plain hover grey instead of the
        // lighter accent.
        AddStyle(x => x.OfType<Button>().Class("tab_button").Class("active").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFFFAB950)));

        // While pressed, the template's ContentPresenter takes the base colour for normal buttons
        // and the accent colour for active ones.
        AddStyle(x => x.OfType<Button>().Class("tab_button").Class(":pressed").Template().OfType<ContentPresenter>(),
            (ContentPresenter.BackgroundProperty, SolidBrush(0xFF555555)));

        AddStyle(x => x.OfType<Button>().Class("tab_button").Class("active").Class(":pressed").Template().OfType<ContentPresenter>(),
            (ContentPresenter.BackgroundProperty, SolidBrush(0xFFF9A825)));

        // Inside a settings grid, con_menu borders and labels lose their 10-pixel side margins.
        // These styles come after the general con_menu styles, so they override them.
        AddStyle(x => x.OfType<Grid>().Class("settings").Child().OfType<Grid>().Class("con_menu").Child().OfType<Border>(),
            (Layoutable.MarginProperty, new Thickness(0, 24, 0, 0)));

        AddStyle(x => x.OfType<Grid>().Class("settings").Child().OfType<Grid>().Class("con_menu").Child().OfType<Label>(),
            (Layoutable.MarginProperty, new Thickness(0, 9, 0, 0)));

        // Horizontal separator with caption
        AddStyle(x => x.OfType<Grid>().Class("H_ln").Child().OfType<TextBlock>(),
            (TextBlock.PaddingProperty, new Thickness(2, 7, 2, 0)),
            (TextBlock.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            (TextBlock.BackgroundProperty, SolidBrush(0xFF373737)),
            (TextBlock.FontSizeProperty, 12d),
            (TextBlock.FontWeightProperty, FontWeight.ExtraLight));

        // One gradient brush instance is shared by every separator border. Stops at 0, 0.3, 0.7
        // and 1 fade from 0xFF373737 at both ends to the accent colour across the middle 40
        // percent.
        LinearGradientBrush separatorBrush = new LinearGradientBrush();
        separatorBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFF373737), 0));
        separatorBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFFF9A825), 0.3));
        separatorBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFFF9A825), 0.7));
        separatorBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFF373737), 1));

        // Height 1 with no border thickness, so only the gradient background shows, as a thin line
        // under the caption TextBlock.
        AddStyle(x => x.OfType<Grid>().Class("H_ln").Child().OfType<Border>(),
            (Border.BorderThicknessProperty, new Thickness(0)),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (Layoutable.HeightProperty, 1d),
            (Layoutable.MarginProperty, new Thickness(0, 9, 0, 0)),
            (Border.BackgroundProperty, separatorBrush));

        // Buttons
        AddStyle(x => x.OfType<Button>().Class("btn"),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF555555)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
            (Layoutable.HeightProperty, 30d));

        AddStyle(x => x.OfType<Button>().Class("btn").Class("active"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFFF9A825)));

        AddStyle(x => x.OfType<Button>().Class("btn").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF646464)));

        AddStyle(x => x.OfType<Button>().Class("btn").Class("active").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFFFAB950)));

        // Info panels
        AddStyle(x => x.OfType<StackPanel>().Class("info").Child().OfType<TextBlock>(),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            (TextBlock.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)),
            (TextBlock.FontWeightProperty, FontWeight.Light));

        AddStyle(x => x.OfType<StackPanel>().Class("info").Child().OfType<StackPanel>(),
            (StackPanel.OrientationProperty, Orientation.Horizontal));

        AddStyle(x => x.OfType<StackPanel>().Class("info").Child().OfType<StackPanel>().Child().OfType<TextBlock>(),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            (TextBlock.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)));

        // NthChild(0, 2) has step 0, so it matches only a TextBlock that is the second child of
        // its parent, counting from 1.
        AddStyle(x => x.OfType<StackPanel>().Class("info").Child().OfType<StackPanel>().Child().OfType<TextBlock>().NthChild(0, 2),
            (TextBlock.FontWeightProperty, FontWeight.Light));

        // Selectors.Or lets one style cover both kinds of log row. The TextBlock properties apply
        // to SelectableTextBlock because it derives from TextBlock.
        AddStyle(x => Selectors.Or(
                x.OfType<StackPanel>().Class("log").Child().OfType<TextBlock>(),
                x.OfType<StackPanel>().Class("log").Child().OfType<SelectableTextBlock>()),
            (TextBlock.FontSizeProperty, 11d),
            (TextBlock.TextWrappingProperty, TextWrapping.Wrap));

        AddStyle(x => x.OfType<Button>().Class("WindowControl"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.FontWeightProperty, FontWeight.Light),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
            (Layoutable.HeightProperty, 25d),
            (Layoutable.WidthProperty, 25d),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(7)));

        // r, sensorLabels and sensorValues are extra classes on an info panel. These styles follow
        // the general info TextBlock style, so they override its right alignment and, for r, its
        // colour and weight.
        AddStyle(x => x.OfType<StackPanel>().Class("info").Class("r").Child().OfType<TextBlock>(),
            (TextBlock.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (TextBlock.FontWeightProperty, FontWeight.Normal),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left));

        AddStyle(x => x.OfType<StackPanel>().Class("info").Class("sensorLabels").Child().OfType<TextBlock>(),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            (TextBlock.TextAlignmentProperty, TextAlignment.Left));

        AddStyle(x => x.OfType<StackPanel>().Class("info").Class("sensorValues").Child().OfType<TextBlock>(),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            (TextBlock.TextAlignmentProperty, TextAlignment.Right));

        // Display
        AddStyle(x => x.OfType<Grid>().Class("display").Child().OfType<TextBlock>(),
            (TextBlock.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));

        AddStyle(x => x.OfType<Grid>().Class("display").Child().OfType<Label>(),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (TemplatedControl.FontWeightProperty, FontWeight.Bold),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));

        AddStyle(x => x.OfType<Grid>().Class("display").Child().OfType<Avalonia.Controls.Shapes.Ellipse>(),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));

        // Sidebar menu
        AddStyle(x => x.OfType<Border>().Class("sidebarMenu"),
            (Border.BackgroundProperty, SolidBrush(0xFF303030)),
            (Border.BorderBrushProperty, SolidBrush(0xFF666666)),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(10)),
            (Decorator.PaddingProperty, new Thickness(7)),
            (Layoutable.WidthProperty, 146d),
            (Border.BoxShadowProperty, BoxShadows.Parse("0 4 12 0 #60000000")));

        // Uses the same padding, corner radius and colours as the side-menu buttons, plus a
        // minimum height of 52 and a stretched width to fill the 146-pixel sidebar.
        AddStyle(x => x.OfType<Button>().Class("sidebarMenuItem"),
            (TemplatedControl.FontSizeProperty, 14d),
            (Layoutable.MinHeightProperty, 52d),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF555555)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
            (TemplatedControl.PaddingProperty, new Thickness(11, 18, 11, 18)),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));

        AddStyle(x => x.OfType<Button>().Class("sidebarMenuItem").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF646464)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFF9A825)));

        // Added after the menu hover style and sets the same 0xFF646464, so a menu button with
        // menuOpen looks hovered even when the pointer is elsewhere.
        AddStyle(x => x.OfType<StackPanel>().Class("menu").Child().OfType<Button>().Class("menuOpen"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF646464)));

        // Counter info
        AddStyle(x => x.OfType<Border>().Class("c_info"),
            (Border.BorderBrushProperty, SolidBrush(0xFFF9A825)),
            (Border.BorderThicknessProperty, new Thickness(2)),
            (Border.CornerRadiusProperty, new CornerRadius(7)));

        AddStyle(x => x.OfType<Border>().Class("c_info").Child().OfType<StackPanel>(),
            (Layoutable.MarginProperty, new Thickness(0, 4, 0, 0)));

        AddStyle(x => x.OfType<Border>().Class("c_info").Child().OfType<StackPanel>().Child().OfType<TextBlock>(),
            (TextBlock.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (TextBlock.FontSizeProperty, 32d),
            (TextBlock.FontWeightProperty, FontWeight.Bold),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));

        // NthLastChild(0, 1) matches only the last child. The final TextBlock becomes small white
        // caption text, while the TextBlocks before it keep the large bold accent style.
        AddStyle(x => x.OfType<Border>().Class("c_info").Child().OfType<StackPanel>().Child().OfType<TextBlock>().NthLastChild(0, 1),
            (TextBlock.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
            (TextBlock.FontSizeProperty, 14d),
            (TextBlock.FontWeightProperty, FontWeight.Normal),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));

        // Combining con_menu with c shrinks the top margin of the plain con_menu border and
        // removes the label margin.
        AddStyle(x => x.OfType<Grid>().Class("con_menu").Class("c").Child().OfType<Border>(),
            (Layoutable.MarginProperty, new Thickness(0, 15, 0, 0)));

        AddStyle(x => x.OfType<Grid>().Class("con_menu").Class("c").Child().OfType<Label>(),
            (Layoutable.MarginProperty, new Thickness(0)));

        AddStyle(x => x.OfType<Label>().Class("logC"),
            (TemplatedControl.BackgroundProperty, SolidBrush(0xFF000000)),
            (TemplatedControl.PaddingProperty, new Thickness(7, 5, 7, 5)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(2)),
            (TemplatedControl.BorderBrushProperty, SolidBrush(0xFF555555)),
            (TemplatedControl.ForegroundProperty, SolidBrush(0xFFF9A825)),
            (TemplatedControl.FontSizeProperty, 11d),
            (Layoutable.MarginProperty, new Thickness(10)));

        // AddDeferred stores a factory that runs on the first lookup of its key, so no theme or
        // brush below is built until something asks for it. Entries keyed by a control type act as
        // that type's default ControlTheme.
        ResourceDictionary resources = new ResourceDictionary();
        // The ComboBox, CheckBox and RadioButton themes come from ControlThemeFactory and receive
        // the lookup's service provider. The ScrollBar theme is built locally and ignores it.
        resources.AddDeferred(typeof(ComboBox), provider => ControlThemeFactory.BuildComboBoxTheme(provider!));
        resources.AddDeferred(typeof(CheckBox), provider => ControlThemeFactory.BuildCheckBoxTheme(provider!));
        resources.AddDeferred(typeof(RadioButton), provider => ControlThemeFactory.BuildRadioButtonTheme(provider!));
        resources.AddDeferred(typeof(ScrollBar), _ => BuildScrollBarTheme());
        Resources = resources;
        // These keys are added after Resources is assigned, and still take effect because the same
        // dictionary object was assigned. Application resources are searched before those of its
        // Styles, so these keys replace SimpleTheme's same-named brushes inside the built-in
        // control templates.
        resources.AddDeferred("ThemeControlHighBrush", _ => BuildThemeControlHighBrush());
        resources.AddDeferred("ThemeAccentBrush4", _ => BuildThemeAccentBrush4());
        resources.AddDeferred("ThemeControlHighlightMidBrush", _ => BuildThemeControlHighlightMidBrush());
        resources.AddDeferred("ThemeAccentBrush3", _ => BuildThemeAccentBrush3());
        resources.AddDeferred("ThemeAccentBrush2", _ => BuildThemeAccentBrush2());
    }

    /// <summary>
    /// Turns one selector function and a list of property/value pairs into a Style, adding one
    /// Setter per pair, and appends it to Styles. The order of calls is therefore the precedence
    /// order among these styles.
    /// </summary>
    private void AddStyle(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
    {
        Style style = new Style(selector);
        foreach ((AvaloniaProperty property, object value) in setters)
        {
            style.Setters.Add(new Setter(property, value));
        }
        Styles.Add(style);
    }

    /// <summary>
    /// Reads the uint as ARGB, so the top byte is alpha. Each call returns a new immutable brush.
    /// </summary>
    private static IBrush SolidBrush(uint color) => new ImmutableSolidColorBrush(color);

    /// <summary>
    /// Sizes and background only: the templates of both orientations come from App.axaml's
    /// ScrollBar styles.
    /// </summary>
    private static ControlTheme BuildScrollBarTheme()
    {
        // Reached as the default ScrollBar theme through the type-keyed resource in
        // InitializeStyles. Nesting() refers to the ScrollBar itself, so :vertical fixes only its
        // width at 10 and :horizontal only its height at 10.
        ControlTheme theme = new ControlTheme(typeof(ScrollBar));
        theme.Add(new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF373737)));
        Style vertical = new Style(x => x.Nesting().Class(":vertical"));
        vertical.Add(new Setter(Layoutable.WidthProperty, 10d));
        theme.Add(vertical);
        Style horizontal = new Style(x => x.Nesting().Class(":horizontal"));
        horizontal.Add(new Setter(Layoutable.HeightProperty, 10d));
        theme.Add(horizontal);
        return theme;
    }

    /// <summary>
    /// These back the SimpleTheme keys registered above. Accent brushes 2, 3 and 4 all resolve to
    /// the same accent colour, and the control-high and highlight-mid brushes match the base and
    /// hover greys used in the styles.
    /// </summary>
    private static IBrush BuildThemeControlHighBrush() => SolidBrush(0xFF555555);

    private static IBrush BuildThemeAccentBrush4() => SolidBrush(0xFFF9A825);

    private static IBrush BuildThemeControlHighlightMidBrush() => SolidBrush(0xFF646464);

    private static IBrush BuildThemeAccentBrush3() => SolidBrush(0xFFF9A825);

    private static IBrush BuildThemeAccentBrush2() => SolidBrush(0xFFF9A825);
}
