/*
 * Runs the game launcher's whole user flow inside one window: it builds the UI from an embedded
 * XAML string, checks the published release on load, and then offers install, update,
 * pause/resume, verify and play. Work that can block runs on thread-pool tasks, and results come
 * back to the UI thread through Ui. The fields engine, release, missing and work are shared by
 * both sides, so each method copies them into locals before using them. Every visible state change
 * goes through Show. Show sets the mode, the main button's handler, link visibility, the progress
 * bar and the download timer, and other methods read that mode afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Match3D.RebornLauncher {
    /// <summary>
    /// Borderless, fixed-size window. Its buttons and links call into a small state machine driven
    /// by Check, StartDownload, Pause, Ready, Play and Fail.
    /// </summary>
    internal sealed class LauncherWindow : Window {
        /// <summary>
        /// Show reads the mode to choose link visibility and the progress style. It also starts the
        /// download timer only in Downloading, and Closing asks for confirmation only in
        /// Downloading.
        /// </summary>
        private enum Mode { Busy, Install, Downloading, Paused, Ready, Running, Error }

        /// <summary>
        /// Parsed once in the constructor, and the x:Name elements are looked up by Find. Body and
        /// Shadow share an 18 px margin and a corner radius of 22, so the window has a soft shadow
        /// around a rounded panel. The transparent window shows through the margin. SetProgress and
        /// SetProgressQuiet drive Fill's Width and Margin inside Track, and Track's ClipToBounds
        /// hides the sweep segment when it moves outside.
        /// </summary>
        private const string Xaml = @"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Grid.Resources>
    <LinearGradientBrush x:Key='Brand' StartPoint='0,0' EndPoint='1,0'>
      <GradientStop Color='#FF2E83' Offset='0'/><GradientStop Color='#FF5A5F' Offset='0.45'/><GradientStop Color='#FF7A2F' Offset='0.75'/><GradientStop Color='#FFB52E' Offset='1'/>
    </LinearGradientBrush>
    <LinearGradientBrush x:Key='ActionBrush' StartPoint='0,0' EndPoint='1,1'>
      <GradientStop Color='#E8177A' Offset='0'/><GradientStop Color='#D6176F' Offset='0.45'/><GradientStop Color='#D04525' Offset='1'/>
    </LinearGradientBrush>
    <Style x:Key='Chrome' TargetType='Button'>
      <Setter Property='Foreground' Value='#A996B8'/><Setter Property='Width' Value='46'/><Setter Property='Height' Value='34'/>
      <Setter Property='FontFamily' Value='Segoe MDL2 Assets'/><Setter Property='FontSize' Value='10'/><Setter Property='Cursor' Value='Hand'/>
      <Setter Property='Focusable' Value='False'/>
      <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
        <Border x:Name='B' Background='Transparent' CornerRadius='9'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='#24FFFFFF'/><Setter Property='Foreground' Value='#FFF1F8'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style x:Key='CloseChrome' TargetType='Button' BasedOn='{StaticResource Chrome}'>
      <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
        <Border x:Name='B' Background='Transparent' CornerRadius='9'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='#D92D4A'/><Setter Property='Foreground' Value='White'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style x:Key='Primary' TargetType='Button'>
      <Setter Property='Foreground' Value='White'/><Setter Property='FontSize' Value='19'/><Setter Property='FontWeight' Value='Bold'/>
      <Setter Property='Cursor' Value='Hand'/><Setter Property='Focusable' Value='False'/>
      <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
        <Grid>
          <Border x:Name='Glow' CornerRadius='15' Background='{StaticResource ActionBrush}'>
            <Border.Effect><DropShadowEffect Color='#FF2E83' BlurRadius='30' ShadowDepth='0' Opacity='0.55'/></Border.Effect>
          </Border>
          <Border x:Name='Shine' CornerRadius='15' Opacity='0'>
            <Border.Background><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#50FFFFFF' Offset='0'/><GradientStop Color='#08FFFFFF' Offset='1'/></LinearGradientBrush></Border.Background>
          </Border>
          <Border x:Name='Rim' CornerRadius='15' BorderBrush='#38FFFFFF' BorderThickness='1'/>
          <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Shine' Property='Opacity' Value='1'/></Trigger>
          <Trigger Property='IsPressed' Value='True'><Setter TargetName='Glow' Property='Opacity' Value='0.82'/></Trigger>
          <Trigger Property='IsEnabled' Value='False'>
            <Setter TargetName='Glow' Property='Background' Value='#2E2142'/><Setter TargetName='Glow' Property='Effect' Value='{x:Null}'/>
            <Setter TargetName='Rim' Property='BorderBrush' Value='#14FFFFFF'/><Setter Property='Foreground' Value='#8F7FA0'/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style x:Key='Link' TargetType='TextBlock'>
      <Setter Property='Foreground' Value='#A996B8'/><Setter Property='FontSize' Value='12.5'/><Setter Property='Cursor' Value='Hand'/>
      <Style.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Foreground' Value='#FF5AA5'/></Trigger></Style.Triggers>
    </Style>
  </Grid.Resources>

  <Border x:Name='Shadow' Margin='18' CornerRadius='22' Background='#140C1D'>
    <Border.Effect><DropShadowEffect BlurRadius='26' ShadowDepth='0' Opacity='0.65' Color='Black'/></Border.Effect>
  </Border>
  <Grid x:Name='Body' Margin='18'>
    <Grid.Background>
      <LinearGradientBrush StartPoint='0,0' EndPoint='1,1'>
        <GradientStop Color='#2B1742' Offset='0'/><GradientStop Color='#170E22' Offset='0.55'/><GradientStop Color='#0E0815' Offset='1'/>
      </LinearGradientBrush>
    </Grid.Background>
    <Grid.RowDefinitions><RowDefinition Height='46'/><RowDefinition Height='*'/><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>

    <Ellipse Grid.RowSpan='4' Width='760' Height='760' HorizontalAlignment='Left' VerticalAlignment='Top' Margin='-300,-380,0,0' IsHitTestVisible='False'>
      <Ellipse.Fill><RadialGradientBrush><GradientStop Color='#66FF2E83' Offset='0'/><GradientStop Color='#00FF2E83' Offset='1'/></RadialGradientBrush></Ellipse.Fill>
    </Ellipse>
    <Ellipse Grid.RowSpan='4' Width='820' Height='820' HorizontalAlignment='Right' VerticalAlignment='Bottom' Margin='0,0,-360,-430' IsHitTestVisible='False'>
      <Ellipse.Fill><RadialGradientBrush><GradientStop Color='#4CFF7A2F' Offset='0'/><GradientStop Color='#00FF7A2F' Offset='1'/></RadialGradientBrush></Ellipse.Fill>
    </Ellipse>
    <Ellipse Grid.RowSpan='4' Width='640' Height='640' HorizontalAlignment='Left' VerticalAlignment='Bottom' Margin='-240,0,0,-380' IsHitTestVisible='False'>
      <Ellipse.Fill><RadialGradientBrush><GradientStop Color='#40B520C8' Offset='0'/><GradientStop Color='#00B520C8' Offset='1'/></RadialGradientBrush></Ellipse.Fill>
    </Ellipse>
    <Ellipse Grid.RowSpan='4' Width='520' Height='520' HorizontalAlignment='Center' VerticalAlignment='Center' Margin='0,-120,0,0' IsHitTestVisible='False'>
      <Ellipse.Fill><RadialGradientBrush><GradientStop Color='#30FF5A5F' Offset='0'/><GradientStop Color='#00FF5A5F' Offset='1'/></RadialGradientBrush></Ellipse.Fill>
    </Ellipse>

    <Grid x:Name='TitleBar' Background='#01000000'>
      <StackPanel Orientation='Horizontal' VerticalAlignment='Center' Margin='22,0,0,0'>
        <Ellipse Width='8' Height='8' Fill='{StaticResource Brand}' VerticalAlignment='Center'/>
        <TextBlock Text='Match3D Reborn' Foreground='#D8C5E3' FontSize='12.5' FontWeight='SemiBold' Margin='9,0,0,0'/>
      </StackPanel>
      <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,8,0'>
        <Button x:Name='MinButton' Style='{StaticResource Chrome}' Content='&#xE921;'/>
        <Button x:Name='CloseButton' Style='{StaticResource CloseChrome}' Content='&#xE8BB;' Margin='4,0,0,0'/>
      </StackPanel>
    </Grid>

    <StackPanel Grid.Row='1' VerticalAlignment='Center' HorizontalAlignment='Center' Margin='0,-6,0,0'>
      <Image x:Name='Logo' Height='272' Stretch='Uniform' RenderOptions.BitmapScalingMode='HighQuality'>
        <Image.RenderTransform><TranslateTransform x:Name='Float'/></Image.RenderTransform>
        <Image.Effect><DropShadowEffect Color='#FF2E83' BlurRadius='60' ShadowDepth='0' Opacity='0.38'/></Image.Effect>
      </Image>
      <Border HorizontalAlignment='Center' Margin='0,16,0,0' CornerRadius='13' Background='#B32E2142' BorderBrush='#1FFFFFFF' BorderThickness='1' Padding='14,5'>
        <TextBlock x:Name='Pill' Foreground='#D8C5E3' FontSize='12.5' FontWeight='SemiBold' Text='Unity 6.6'/>
      </Border>
    </StackPanel>

    <Border Grid.Row='2' Margin='30,0,30,0' CornerRadius='18' Background='#D91A1226' BorderBrush='#22FFFFFF' BorderThickness='1' Padding='26,20'>
      <Grid>
        <Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>
        <StackPanel VerticalAlignment='Center'>
          <TextBlock x:Name='Status' Foreground='#FFF1F8' FontSize='18' FontWeight='SemiBold' TextTrimming='CharacterEllipsis'/>
          <TextBlock x:Name='Detail' Foreground='#A996B8' FontSize='13' Margin='0,5,0,14' TextTrimming='CharacterEllipsis'/>
          <Grid x:Name='Track' Height='8' ClipToBounds='True'>
            <Border CornerRadius='4' Background='#120C1A'/>
            <Border x:Name='Fill' HorizontalAlignment='Left' Width='0' CornerRadius='4' Background='{StaticResource Brand}'>
              <Border.Effect><DropShadowEffect Color='#FF5A5F' BlurRadius='12' ShadowDepth='0' Opacity='0.7'/></Border.Effect>
            </Border>
          </Grid>
        </StackPanel>
        <Button x:Name='Action' Grid.Column='1' Style='{StaticResource Primary}' Width='236' Height='62' Margin='28,0,0,0'/>
      </Grid>
    </Border>

    <Grid Grid.Row='3' Margin='34,13,34,19'>
      <StackPanel Orientation='Horizontal' HorizontalAlignment='Left'>
        <TextBlock x:Name='Folder' Foreground='#7A6A88' FontSize='12.5' MaxWidth='470' TextTrimming='CharacterEllipsis'/>
        <TextBlock x:Name='ChangeFolder' Style='{StaticResource Link}' Margin='14,0,0,0'/>
      </StackPanel>
      <StackPanel Orientation='Horizontal' HorizontalAlignment='Right'>
        <TextBlock x:Name='Verify' Style='{StaticResource Link}'/>
        <TextBlock x:Name='OpenFolder' Style='{StaticResource Link}' Margin='20,0,0,0'/>
        <TextBlock x:Name='Version' Foreground='#5E5070' FontSize='12' Margin='20,0,0,0'/>
      </StackPanel>
    </Grid>
  </Grid>
</Grid>";

        private readonly Settings settings;
        private readonly string[] args;
        private readonly Grid body;
        private readonly TextBlock status, detail, folder, changeFolder, verify, openFolder, pill;
        private readonly Button action;
        private readonly Border fill;
        private readonly Grid track;
        /// <summary>
        /// Started and stopped only by Show, so it ticks every 250 ms only while the mode is
        /// Downloading.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        /// <summary>
        /// When non-empty, Snap writes a PNG of the window on every Show call and at most every 40
        /// s during a download.
        /// </summary>
        private readonly string snapDir = Environment.GetEnvironmentVariable("M3D_LAUNCHER_SNAP");
        /// <summary>
        /// When set, it overrides the install folder. It also skips the launcher self-update, the
        /// install prompt, the launcher copy and the shortcuts, and Ready closes the window 3 s
        /// after reaching the ready state.
        /// </summary>
        private readonly string autoDir = Environment.GetEnvironmentVariable("M3D_LAUNCHER_AUTO");
        private Mode mode;
        /// <summary>
        /// Handler for the main button. Every Show call replaces it, and a null value leaves the
        /// button disabled.
        /// </summary>
        private Action onAction;
        /// <summary>
        /// Background tasks write engine, release and missing, and UI callbacks read them. A new
        /// Check can replace them at any time.
        /// </summary>
        private Engine engine;
        private Release release;
        private System.Collections.Generic.List<Entry> missing;
        /// <summary>
        /// Cancels the current background job. Check and StartDownload cancel the previous source
        /// before creating a new one.
        /// </summary>
        private CancellationTokenSource work;
        private string installDir;
        /// <summary>
        /// -1 means Tick has no earlier sample yet, so its next call only records a baseline and
        /// computes no speed.
        /// </summary>
        private long lastDone;
        private DateTime lastTick = DateTime.UtcNow;
        /// <summary>
        /// Smoothed download rate in bytes per second. Tick updates it, and StartDownload resets it
        /// to 0.
        /// </summary>
        private double speed;
        private DateTime lastSnap = DateTime.UtcNow;
        private int snaps;
        /// <summary>
        /// True while the sweep animation runs. SetProgress uses it to set a determinate width
        /// directly instead of animating from the sweep segment's width.
        /// </summary>
        private bool indeterminate;

        /// <summary>
        /// Sets up the window chrome, builds the UI, wires every handler and picks the install
        /// folder. The first Check starts only once the window has loaded.
        /// </summary>
        internal LauncherWindow(Settings settings, string[] args) {
            this.settings = settings;
            this.args = args;
            Title = "Match3D Reborn";
            Width = 1060; Height = 660;
            ResizeMode = ResizeMode.CanMinimize;
            // No system frame, plus transparency, so the rounded Body and its shadow margin show
            // the desktop behind them. The TitleBar grid and the two chrome buttons replace the
            // frame's caption.
            WindowStyle = WindowStyle.None; AllowsTransparency = true;
            Background = Brushes.Transparent;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            UseLayoutRounding = true;
            // BitmapCacheOption.OnLoad reads the whole stream during Create, so the stream can be
            // disposed right after.
            using (var icon = Resource("icon.ico"))
                Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Created here because SetProgress writes its progress state and value on every Show
            // call.
            TaskbarItemInfo = new TaskbarItemInfo();

            // FindName resolves names in the parsed root's name scope. A name of the wrong type
            // fails the cast in Find.
            var root = (Grid)XamlReader.Parse(Xaml);
            Content = root;
            body = Find<Grid>(root, "Body");
            status = Find<TextBlock>(root, "Status");
            detail = Find<TextBlock>(root, "Detail");
            folder = Find<TextBlock>(root, "Folder");
            changeFolder = Find<TextBlock>(root, "ChangeFolder");
            verify = Find<TextBlock>(root, "Verify");
            openFolder = Find<TextBlock>(root, "OpenFolder");
            pill = Find<TextBlock>(root, "Pill");
            action = Find<Button>(root, "Action");
            fill = Find<Border>(root, "Fill");
            track = Find<Grid>(root, "Track");
            Find<TextBlock>(root, "Version").Text = "Launcher " + Program.Version;

            // OnLoad decodes the image during EndInit so it does not keep reading the stream
            // later. Freeze then makes the bitmap immutable.
            var logo = new BitmapImage();
            logo.BeginInit(); logo.StreamSource = Resource("logo.png");
            logo.CacheOption = BitmapCacheOption.OnLoad; logo.EndInit(); logo.Freeze();
            Find<Image>(root, "Logo").Source = logo;
            // Gentle float of the whole logo composition.
            Find<TranslateTransform>(root, "Float").BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, -7, TimeSpan.FromSeconds(3.4)) {
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });

            // Rebuilt on each resize so the body's contents are cut to the same 22 px corners as
            // the Shadow border.
            body.SizeChanged += (_, __) =>
                body.Clip = new RectangleGeometry(new Rect(body.RenderSize), 22, 22);
            // A single click starts a window drag. A double click does not call DragMove here.
            Find<Grid>(root, "TitleBar").MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 1) DragMove(); };
            // Lets a press anywhere drag the window, except on a TextBlock with a Cursor set,
            // which is how the Link style marks clickable text. DragMove throws
            // InvalidOperationException when the left button is no longer down, so that case is
            // checked and caught.
            MouseLeftButtonDown += (_, e) => { if (!(e.OriginalSource is TextBlock t && t.Cursor != null)) if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch (InvalidOperationException) { } };
            Find<Button>(root, "MinButton").Click += (_, __) => WindowState = WindowState.Minimized;
            Find<Button>(root, "CloseButton").Click += (_, __) => Close();
            // Forwards to whatever handler the last Show call installed.
            action.Click += (_, __) => onAction?.Invoke();
            Link(changeFolder, Lang.T("change"), ChooseFolder);
            // A user-requested verify always runs the deep check.
            Link(verify, Lang.T("verify_files"), () => Check(true));
            Link(openFolder, Lang.T("open_folder"), () => {
                // The path is wrapped in quotes so Explorer treats a folder with spaces as one
                // argument.
                if (Directory.Exists(installDir)) System.Diagnostics.Process.Start("explorer.exe", "\"" + installDir + "\"");
            });

            // Picks the first of: the automation folder, the saved install folder, or
            // LocalApplicationData\Programs\Match3D Reborn.
            installDir = autoDir ?? settings.InstallDir
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Match3D Reborn");
            timer.Tick += (_, __) => Tick();
            // Only an active download asks before closing, and any answer other than Yes cancels
            // the close. Otherwise the current job is cancelled, which is why the shutdown paths
            // first set the mode to Busy and clear or cancel work.
            Closing += (_, e) => {
                if (mode == Mode.Downloading && MessageBox.Show(this, Lang.T("close_confirm"), "Match3D Reborn",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { e.Cancel = true; return; }
                work?.Cancel();
            };
            // The first check on open is the shallow one, and Verify asks for the deep one.
            Loaded += (_, __) => Check(deep: false);
        }

        private static Stream Resource(string name) =>
            typeof(LauncherWindow).Assembly.GetManifestResourceStream(name);
        private static T Find<T>(Grid root, string name) where T : class => (T)root.FindName(name);
        /// <summary>
        /// Marks the press as handled so the window's drag handler never sees it. The click action
        /// then runs on button release.
        /// </summary>
        private static void Link(TextBlock text, string label, Action click) {
            text.Text = label;
            text.MouseLeftButtonDown += (_, e) => e.Handled = true;
            text.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        }

        /// <summary>
        /// Every state change goes through this method, and each call replaces the mode, texts,
        /// button label and handler, and link visibility. The mode is assigned first because
        /// SetProgress reads it.
        /// </summary>
        private void Show(Mode next, string title, string info, string button, Action act, double? progress) {
            mode = next;
            status.Text = title;
            detail.Text = info;
            action.Content = button ?? "";
            action.IsEnabled = act != null;
            onAction = act;
            // "Installed" here means a folder is saved in settings, not that game files exist
            // there.
            var installed = settings.InstallDir != null;
            folder.Text = Lang.T(installed ? "installed_in" : "will_install", installDir);
            // The folder can be changed only before an install is saved, and only on the Install
            // or Error screens.
            changeFolder.Visibility = !installed && (next == Mode.Install || next == Mode.Error)
                ? Visibility.Visible : Visibility.Collapsed;
            // Verify appears only when the engine reports an installed copy and the screen is
            // Ready or Error.
            verify.Visibility = (engine?.IsInstalled ?? false) && (next == Mode.Ready || next == Mode.Error)
                ? Visibility.Visible : Visibility.Collapsed;
            openFolder.Visibility = installed && Directory.Exists(installDir) ? Visibility.Visible : Visibility.Collapsed;
            // A progress value means a determinate bar. Null means a sweep in Busy, or a full or
            // empty bar otherwise.
            SetProgress(progress);
            if (next == Mode.Downloading) timer.Start(); else timer.Stop();
            // No-op unless a snapshot directory is set.
            Snap();
        }

        /// <summary>
        /// Picks one of three bar styles. A value sets a determinate width, for example 0.4 on a
        /// 500 px track gives 200 px. Null in Busy starts the sweep. Null in any other mode gives a
        /// full bar for Ready or Running and an empty bar otherwise.
        /// </summary>
        private void SetProgress(double? value) {
            // Removes any running sweep animation before the margin is reset.
            fill.BeginAnimation(MarginProperty, null);
            if (value.HasValue) {
                var fraction = Math.Max(0, Math.Min(1, value.Value));
                // The value is clamped to 0..1. The width is floored at 1 px so a track that has
                // not been measured yet still yields a width.
                var target = fraction * Math.Max(1, track.ActualWidth);
                fill.Margin = new Thickness(0);
                // Coming from the sweep, the width is set directly so the bar does not grow from
                // the segment's size.
                if (indeterminate) {
                    fill.BeginAnimation(WidthProperty, null);
                    fill.Width = target;
                } else {
                    // An animation with only a target eases from the current width to the new one
                    // over 260 ms.
                    fill.BeginAnimation(WidthProperty,
                        new DoubleAnimation(target, TimeSpan.FromMilliseconds(260)));
                }
                indeterminate = false;
                // The taskbar shows progress only in Downloading or Busy. Ready and Running pass 1
                // here, which fills the bar in the window but not on the taskbar.
                TaskbarItemInfo.ProgressState = (mode == Mode.Downloading || mode == Mode.Busy)
                    ? TaskbarItemProgressState.Normal : TaskbarItemProgressState.None;
                TaskbarItemInfo.ProgressValue = value.Value;
            } else if (mode == Mode.Busy) {
                // Indeterminate state that reads as motion: a segment sweeps.
                indeterminate = true;
                fill.BeginAnimation(WidthProperty, null);
                // The segment is 22% of the track with a 60 px minimum, for example 110 px on a
                // 500 px track.
                fill.Width = Math.Max(60, track.ActualWidth * 0.22);
                // The left margin moves from minus the segment width, fully off the left edge, to
                // the track width, fully off the right edge, and then repeats.
                fill.BeginAnimation(MarginProperty, new ThicknessAnimation(
                        new Thickness(-fill.Width, 0, 0, 0), new Thickness(Math.Max(1, track.ActualWidth), 0, 0, 0),
                        TimeSpan.FromSeconds(1.5)) {
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    });
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
            } else {
                indeterminate = false;
                fill.Margin = new Thickness(0);
                fill.BeginAnimation(WidthProperty, null);
                // With no value, only Ready and Running show a full bar, and every other mode
                // clears it.
                fill.Width = mode == Mode.Ready || mode == Mode.Running ? Math.Max(1, track.ActualWidth) : 0;
                TaskbarItemInfo.ProgressState = mode == Mode.Error ? TaskbarItemProgressState.Error : TaskbarItemProgressState.None;
            }
        }

        /// <summary>
        /// Posts the action to the UI dispatcher without waiting. Background tasks use it for every
        /// UI change.
        /// </summary>
        private void Ui(Action a) => Dispatcher.BeginInvoke(a);

        /// <summary>
        /// Cancels any running job and shows Busy, then on a worker thread fetches the release, may
        /// replace the launcher, and either offers the first install or verifies and downloads.
        /// </summary>
        private void Check(bool deep) {
            work?.Cancel();
            work = new CancellationTokenSource();
            var token = work.Token;
            Show(Mode.Busy, Lang.T("checking"), Lang.T("contacting"), Lang.T("wait"), null, null);
            Task.Run(() => {
                try {
                    // A new Engine is built on every check, so a folder chosen in ChooseFolder is
                    // used.
                    engine = new Engine(installDir);
                    Release fetched;
                    // A failed fetch falls back to offline play only when a copy is already
                    // installed and the error is not a CryptographicException. Every other failure
                    // reaches the outer catch and Fail.
                    try {
                        fetched = Engine.FetchRelease(settings.Sequence);
                    } catch (Exception e) when (engine.IsInstalled && !(e is System.Security.Cryptography.CryptographicException)) {
                        // No connection (or server down): keep playing the copy on disk.
                        Program.Log("offline: " + e.Message);
                        Ui(() => Ready(Lang.T("offline_title"), Lang.T("offline_detail", engine.State.version)));
                        return;
                    }
                    // The release field is set only after a successful fetch, so the offline path
                    // keeps the earlier release.
                    release = fetched;
                    // A self-update happens only when the published launcher build is newer and
                    // the launcher is not in automation mode. A false result or an exception
                    // continues the check with the current launcher.
                    if (release.launcher.build > Program.Version && autoDir == null) {
                        // The launcher is outdated: replace it with the published build.
                        Ui(() => Show(Mode.Busy, Lang.T("updating_launcher"), Lang.T("moment"), Lang.T("wait"), null, null));
                        try {
                            if (Engine.UpdateLauncher(release.launcher, args)) {
                                Ui(() => {
                                    // Clearing work and setting Busy keep the Closing handler from
                                    // asking for confirmation or cancelling anything during
                                    // shutdown.
                                    work = null;
                                    mode = Mode.Busy; // no close confirmation on the way out
                                    System.Windows.Application.Current.Shutdown();
                                });
                                return;
                            }
                        } catch (Exception e) {
                            Program.Log("launcher update failed: " + e.Message);
                        }
                    }
                    // The stored sequence only moves forward. An IOException on save is ignored,
                    // and the next check tries again.
                    if (settings.Sequence < release.sequence) {
                        settings.Sequence = release.sequence;
                        try { settings.Save(); } catch (IOException) { }
                    }
                    Ui(() => pill.Text = release.version + " · Unity 6.6");

                    // With no saved folder and no automation folder, this is a first run. It
                    // offers Install with two totals, the sum of Engine.Transfer over all files
                    // and the sum of each file's s value, and stops here.
                    if (settings.InstallDir == null && autoDir == null) {
                        var size = release.files.Sum(Engine.Transfer);
                        Ui(() => {
                            Show(Mode.Install, Lang.T("ready_install"),
                                Lang.T("install_size", Program.Size(size), Program.Size(release.files.Sum(f => f.s))),
                                Lang.T("install"), Install, 0);
                        });
                        return;
                    }
                    // The label tells a deep verify apart from the quick install check.
                    Ui(() => Show(Mode.Busy, Lang.T(deep ? "verifying" : "checking_install"), "", Lang.T("wait"), null, null));
                    // Runs on this same worker thread, so cancellation and errors reach the
                    // catches below.
                    VerifyThenDownload(deep, token);
                } catch (OperationCanceledException) {
                } catch (Exception exception) {
                    Fail(exception);
                }
            });
        }

        /// <summary>
        /// Runs on the worker thread. It copies engine and release into locals so a concurrent
        /// Check that replaces the fields cannot mix two releases. This constructor starts the
        /// DispatcherTimer at once on the UI dispatcher, so its ticks can touch the UI while
        /// Missing runs here.
        /// </summary>
        private void VerifyThenDownload(bool deep, CancellationToken token) {
            var engineNow = engine;
            var releaseNow = release;
            var verifying = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal, (_, __) => {
                // Progress is shown only during the verify phase, and the Total check prevents
                // dividing by zero.
                if (engineNow.Phase == "verify" && engineNow.Total > 0) {
                    detail.Text = Program.Size(engineNow.Done) + " / " + Program.Size(engineNow.Total);
                    SetProgressQuiet((double)engineNow.Done / engineNow.Total);
                }
            }, Dispatcher);
            try {
                // The result is stored in a field because StartDownload and Resume read the list
                // from there.
                missing = engineNow.Missing(releaseNow, deep, token);
            } finally {
                // The timer belongs to the UI dispatcher, so it is stopped through Ui. The finally
                // block stops it after cancellation or failure too.
                Ui(() => verifying.Stop());
            }
            // Nothing is missing, so the saved state is brought to the release version before
            // Ready reports that it is up to date.
            if (missing.Count == 0) {
                if (engineNow.State.version != releaseNow.version) {
                    engineNow.State.version = releaseNow.version;
                    engineNow.SaveState();
                }
                Ui(() => Ready(Lang.T("ready_play"), Lang.T("up_to_date", releaseNow.version)));
            } else {
                // StartDownload shows dialogs and starts timers, so it runs on the UI thread.
                Ui(StartDownload);
            }
        }

        /// <summary>
        /// Sets the width without animation, because it is called every 250 ms. For example, 0.25
        /// on a 400 px track gives 100 px. The taskbar gets the unclamped value.
        /// </summary>
        private void SetProgressQuiet(double v) {
            if (fill.HasAnimatedProperties) fill.BeginAnimation(MarginProperty, null);
            fill.BeginAnimation(WidthProperty, null);
            fill.Margin = new Thickness(0);
            fill.Width = Math.Max(0, Math.Min(1, v)) * track.ActualWidth;
            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
            TaskbarItemInfo.ProgressValue = v;
        }

        /// <summary>
        /// Shows a folder picker that opens at the parent of the current folder. If the chosen
        /// folder neither holds the game exe nor is named Match3D Reborn, a Match3D Reborn
        /// subfolder is appended: D:\Games becomes D:\Games\Match3D Reborn. It then rechecks, and
        /// Install saves the folder later.
        /// </summary>
        private void ChooseFolder() {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog {
                Description = Lang.T("choose_folder"), ShowNewFolderButton = true,
                SelectedPath = Directory.Exists(Path.GetDirectoryName(installDir)) ? Path.GetDirectoryName(installDir) : ""
            }) {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                var chosen = dialog.SelectedPath;
                // TrimEnd removes a trailing backslash, which would otherwise make GetFileName
                // return an empty string.
                if (!File.Exists(Path.Combine(chosen, "Match3D Reborn.exe"))
                    && !Path.GetFileName(chosen.TrimEnd('\\')).Equals("Match3D Reborn", StringComparison.OrdinalIgnoreCase))
                    chosen = Path.Combine(chosen, "Match3D Reborn");
                installDir = chosen;
                Check(deep: false);
            }
        }

        /// <summary>
        /// Saves the folder, copies this launcher into it, creates shortcuts to that copy, then
        /// starts the copy with --continue and exits. When already running from the install folder,
        /// or in automation mode, it runs a quick check instead.
        /// </summary>
        private void Install() {
            try {
                Directory.CreateDirectory(installDir);
                var self = Path.Combine(installDir, "Match3D Reborn Launcher.exe");
                settings.InstallDir = installDir;
                // Saved before the copy starts so the relaunched copy reads the new install
                // folder.
                settings.Save();
                if (autoDir == null) {
                    if (!Program.SamePath(self, Program.Self)) File.Copy(Program.Self, self, true);
                    Shortcuts(self);
                    if (!Program.SamePath(self, Program.Self)) {
                        // The job is cancelled and the mode set to Busy so shutdown neither asks
                        // for confirmation nor leaves a task running.
                        work?.Cancel();
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(self, "--continue")
                        { WorkingDirectory = installDir, UseShellExecute = false });
                        mode = Mode.Busy;
                        System.Windows.Application.Current.Shutdown();
                        return;
                    }
                }
                Check(deep: false);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                settings.InstallDir = null;
                try { settings.Save(); } catch (IOException) { }
                Fail(new Shown(Lang.T("cannot_write", installDir), e));
            }
        }

        /// <summary>
        /// Creates a shortcut on the desktop and in the Start menu Programs folder through the
        /// WScript.Shell COM object. A missing ProgID stops the loop, and a failure in one folder
        /// is logged without stopping the other.
        /// </summary>
        private static void Shortcuts(string target) {
            string[] dirs = {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            };
            foreach (var dir in dirs) {
                try {
                    var t = Type.GetTypeFromProgID("WScript.Shell");
                    if (t == null) break;
                    dynamic shell = Activator.CreateInstance(t);
                    try {
                        dynamic link = shell.CreateShortcut(Path.Combine(dir, "Match3D Reborn.lnk"));
                        link.TargetPath = target;
                        link.WorkingDirectory = Path.GetDirectoryName(target);
                        // ",0" selects the first icon in the target exe.
                        link.IconLocation = target + ",0";
                        link.Description = "Match3D Reborn";
                        link.Save();
                    } finally {
                        // Releases the COM object for every folder, whether or not the save
                        // succeeded.
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                    }
                } catch (Exception e) {
                    Program.Log("shortcut " + dir + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. While the game is open it polls every 2 s and retries. If free
        /// space is too low it fails. Otherwise it starts a new cancellable download on a worker
        /// thread using the missing list from verification.
        /// </summary>
        private void StartDownload() {
            var engineNow = engine;
            var releaseNow = release;
            var list = missing;
            if (engineNow.GameRunning()) {
                Show(Mode.Running, Lang.T("close_game_title"), Lang.T("close_game_detail", releaseNow.version), Lang.T("playing"), null, 1);
                var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                wait.Tick += (_, __) => { if (!engineNow.GameRunning()) { wait.Stop(); StartDownload(); } };
                wait.Start();
                return;
            }
            // The drive root of the install path, for example C:\ for C:\Games\Match3D Reborn.
            var root = Path.GetPathRoot(Path.GetFullPath(installDir));
            long free;
            try {
                free = new DriveInfo(root).AvailableFreeSpace;
            } catch (Exception) {
                // If free space cannot be read, the check is treated as passed.
                free = long.MaxValue;
            }
            var needed = engineNow.DiskNeeded(list);
            if (free < needed) {
                Fail(new Shown(Lang.T("no_space", root, Program.Size(needed), Program.Size(free)), null));
                return;
            }

            work?.Cancel();
            work = new CancellationTokenSource();
            var token = work.Token;
            // Captured before downloading so the titles say install or update even after the
            // engine's state changes.
            var first = !engineNow.IsInstalled;
            // -1 makes Tick start a new speed baseline, and 0 clears the old smoothed rate.
            lastDone = -1; speed = 0;
            Show(Mode.Downloading, Lang.T(first ? "downloading" : "updating_to", releaseNow.version), Lang.T("preparing"),
                Lang.T("pause"), Pause, engineNow.Total > 0 ? (double)engineNow.Done / engineNow.Total : 0);
            Task.Run(() => {
                try {
                    engineNow.Download(releaseNow, list, token);
                    Program.Log("installed " + releaseNow.version);
                    // The download finished without cancellation, so Ready reports the new
                    // version.
                    Ui(() => Ready(Lang.T(first ? "install_done" : "update_done"), Lang.T("up_to_date", releaseNow.version)));
                } catch (OperationCanceledException) {
                } catch (Exception exception) {
                    Fail(exception);
                }
            });
        }

        /// <summary>
        /// Cancels the download's token. The download's cancellation ends quietly, and Resume calls
        /// StartDownload again with the same missing list.
        /// </summary>
        private void Pause() {
            work?.Cancel();
            var engineNow = engine;
            Show(Mode.Paused, Lang.T("paused"),
                Program.Size(engineNow.Done) + " / " + Program.Size(engineNow.Total), Lang.T("resume"),
                StartDownload, engineNow.Total > 0 ? (double)engineNow.Done / engineNow.Total : 0);
        }

        /// <summary>
        /// Runs on the UI thread every 250 ms during a download. It reads the byte counter, smooths
        /// the rate as 0.88 × old + 0.12 × new, and refreshes the texts and bar. For example,
        /// 1,000,000 B/s, then 400,000 bytes in 0.25 s (1,600,000 B/s), gives 1,072,000 B/s.
        /// </summary>
        private void Tick() {
            var engineNow = engine;
            if (engineNow == null || engineNow.Total <= 0) return;
            var now = DateTime.UtcNow;
            // The counter is written by the download thread, so it is read atomically.
            var done = Interlocked.Read(ref engineNow.Done);
            // Only a tick that has a baseline computes a rate, and a non-positive interval is
            // skipped.
            if (lastDone >= 0) {
                var dt = (now - lastTick).TotalSeconds;
                if (dt > 0) {
                    var rate = Math.Max(0, (done - lastDone) / dt);
                    speed = speed <= 0 ? rate : speed * 0.88 + rate * 0.12;
                }
            }
            lastDone = done; lastTick = now;
            var fraction = (double)done / engineNow.Total;
            // Speed and ETA are shown only above 1024 B/s, so a stalled start gives no huge
            // estimate.
            var eta = speed > 1024 ? Program.Eta((engineNow.Total - done) / speed) : "";
            detail.Text = Program.Size(done) + " / " + Program.Size(engineNow.Total)
                + (speed > 1024 ? "  ·  " + Program.Size((long)speed) + "/s" : "")
                + (eta.Length > 0 ? "  ·  " + Lang.T("eta", eta) : "");
            // The percentage is rounded down, so 0.537 shows as 53 %.
            status.Text = Lang.T(engineNow.IsInstalled ? "updating_to" : "downloading", release?.version ?? "")
                + "  ·  " + Math.Floor(fraction * 100) + " %";
            SetProgressQuiet(fraction);
            // Adds an extra snapshot every 40 s at most during a download.
            if (!string.IsNullOrEmpty(snapDir) && (now - lastSnap).TotalSeconds > 40) {
                lastSnap = now;
                Snap();
            }
        }

        /// <summary>
        /// Shows the Play state. In automation mode it logs the ready version and closes the window
        /// 3 s later.
        /// </summary>
        private void Ready(string title, string info) {
            Show(Mode.Ready, title, info, Lang.T("play"), Play, 1);
            if (autoDir != null) {
                Program.Log("AUTO READY " + engine?.State.version);
                var exit = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                exit.Tick += (_, __) => { exit.Stop(); Close(); };
                exit.Start();
            }
        }

        /// <summary>
        /// Starts the game if its exe exists and it is not already running. A missing exe triggers
        /// a deep check instead. A watch timer then closes the launcher after 4 s, or shows an
        /// error with the exit code if the game exits earlier.
        /// </summary>
        private void Play() {
            var engineNow = engine;
            var exe = Path.Combine(installDir, "Match3D Reborn.exe");
            // A missing exe means a broken install, so a full verify repairs it.
            if (!File.Exists(exe)) { Check(true); return; }
            if (engineNow.GameRunning()) {
                Show(Mode.Running, Lang.T("already_open"), "", Lang.T("playing"), null, 1);
                return;
            }
            Show(Mode.Running, Lang.T("starting"), Lang.T("have_fun"), Lang.T("playing"), null, 1);
            try {
                var game = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
                    { WorkingDirectory = installDir, UseShellExecute = false });
                var started = DateTime.UtcNow;
                // Make sure the game actually came up before closing the window.
                var watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                watch.Tick += (_, __) => {
                    // Exiting within 4 s counts as a failed start, and the Play button stays
                    // available to retry.
                    if (game.HasExited) {
                        watch.Stop();
                        Show(Mode.Error, Lang.T("closed_start"), Lang.T("closed_code", game.ExitCode),
                            Lang.T("play"), Play, null);
                    } else if ((DateTime.UtcNow - started).TotalSeconds > 4) {
                        watch.Stop();
                        Close();
                    }
                };
                watch.Start();
            } catch (Exception e) {
                Fail(e);
            }
        }

        /// <summary>
        /// Can be called from worker threads or the UI thread, so Show is posted through Ui. The
        /// exception maps to a message in priority order: Shown text, unsigned data, a message
        /// starting with "HTTP ", damaged data, write errors, and otherwise no connection.
        /// </summary>
        private void Fail(Exception error) {
            Program.Log("error: " + error);
            string message;
            if (error is Shown s) message = s.Message;
            else if (error is System.Security.Cryptography.CryptographicException) message = Lang.T("not_signed");
            else if (error.Message.StartsWith("HTTP ", StringComparison.Ordinal)) message = Lang.T("server_down");
            else if (error is InvalidDataException) message = Lang.T("damaged");
            else if (error is UnauthorizedAccessException || error is IOException
                && new[] { 5, 32, 33, 39, 112 }.Contains(error.HResult & 0xFFFF))
                message = Lang.T("cannot_write", installDir);
            else message = Lang.T("no_connect");
            // Try again runs a quick check.
            Ui(() => Show(Mode.Error, Lang.T("error_title"), message, Lang.T("try_again"), () => Check(false), null));
        }

        /// <summary>
        /// Writes a PNG of the window to the snapshot directory and returns at once when none is
        /// set. It runs at idle priority so the new state's layout is finished. It renders at twice
        /// the size and 192 DPI, and the file name joins a two-digit counter and the mode, such as
        /// 03-Downloading.png. Any error is logged and ignored.
        /// </summary>
        private void Snap() {
            if (string.IsNullOrEmpty(snapDir)) return;
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() => {
                try {
                    Directory.CreateDirectory(snapDir);
                    var view = (FrameworkElement)Content;
                    var bmp = new RenderTargetBitmap((int)view.ActualWidth * 2, (int)view.ActualHeight * 2,
                        192, 192, PixelFormats.Pbgra32);
                    bmp.Render(view);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bmp));
                    using (var f = File.Create(Path.Combine(snapDir, (++snaps).ToString("00") + "-" + mode + ".png")))
                        encoder.Save(f);
                } catch (Exception e) { Program.Log("snap: " + e.Message); }
            }));
        }
    }
}
