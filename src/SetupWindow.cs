/*
 * Runs a borderless setup window that installs or uninstalls the app by starting an external setup
 * executable silently, and can also draw the same screens into PNG files without showing them. The
 * constructor builds a fixed frame once. SwitchStage then swaps only the lower content area
 * between the welcome or confirm, progress, done and error views, building each one fresh. The
 * install or uninstall work runs on a thread-pool thread, while a dispatcher timer on the UI
 * thread estimates progress from elapsed ticks and, for installs, from bytes on disk. Results come
 * back to the UI thread through Dispatcher.BeginInvoke, and the _isBusy flag blocks a second start
 * and closing the window in between.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace CosmicSetupUI
{
    /// <summary>
    /// The window has no system frame and cannot be resized. Everything it shows, including the
    /// close button and the drag area, comes from BuildChrome, and SwitchStage replaces only the
    /// stage area inside it.
    /// </summary>
    internal sealed class SetupWindow : Window
    {
        /// <summary>
        /// Card size in device-independent pixels. The progress track width is CardW - 64 = 536.
        /// That value is computed both where the track is built and in SetProgressVisual, so
        /// changing CardW moves both together.
        /// </summary>
        private const double CardW = 600;
        private const double CardH = 492;
        /// <summary>
        /// Shared spacing used below the location and toggle cards and above the progress and error
        /// panels.
        /// </summary>
        private const double Pad = 18;

        /// <summary>
        /// _mode selects the install or uninstall views, the accent colours and which worker runs.
        /// _payload is the executable the worker starts; if it is empty or the file is missing, the
        /// worker fails with FileNotFoundException. If _parentPid is zero or negative, the wait
        /// before setup is skipped.
        /// </summary>
        private readonly UiMode _mode;
        private readonly string _payload;
        private readonly string _version;
        private readonly int _parentPid;

        /// <summary>
        /// Install directory. The folder picker is the only thing that changes it after
        /// construction. The workers copy it when they start, and the install progress timer reads
        /// it on every tick.
        /// </summary>
        private string _targetDir;

        /// <summary>
        /// Records the stage most recently passed to SwitchStage.
        /// </summary>
        private UiStage _stage;
        /// <summary>
        /// Set when an install or uninstall starts. It is cleared either on the error path or when
        /// the 360 ms hold after success ends. While it is set, the header close button does
        /// nothing and a second start returns at once.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// Driven by the toggle on the install done view and read only when the finish button is
        /// clicked. It starts as true, so the app launches unless the user turns the toggle off.
        /// </summary>
        private bool _launchAfterFinish = true;
        /// <summary>
        /// Live value of the uninstall confirm toggle, which sets the flag passed to the
        /// uninstaller.
        /// </summary>
        private bool _deleteAppData;

        /// <summary>
        /// Snapshot of _deleteAppData taken when an uninstall starts. The done view picks its
        /// message from this snapshot, so the message matches the option that was actually used.
        /// Previews set both fields directly.
        /// </summary>
        private bool _completedWipeData;

        /// <summary>
        /// Message of the exception that stopped a worker. When it is empty, the error view shows a
        /// generic hint instead.
        /// </summary>
        private string _errorMessage = "";

        /// <summary>
        /// Transforms are kept in fields so StartAmbientAnimations can animate them once the window
        /// loads. _shimmerTx belongs to the progress bar and is animated as soon as the progress
        /// view is built.
        /// </summary>
        private RotateTransform _orbitOuterRot;
        private RotateTransform _orbitInnerRot;
        private ScaleTransform _nebulaPulseScale;
        private TranslateTransform _shimmerTx;

        /// <summary>
        /// These point into the progress view and are reassigned every time BuildProgressView runs.
        /// They stay null until then, which is why SetProgressVisual checks each one before use.
        /// </summary>
        private Border _progressFillBar;
        private Border _progressTrack;
        private TextBlock _progressPctText;
        private TextBlock _progressStatusText;

        /// <summary>
        /// Target of SwitchStage. It must exist before the first SwitchStage call, so the
        /// constructor runs BuildChrome first.
        /// </summary>
        private Border _stageContainer;

        /// <summary>
        /// Both values are ratios from 0 to 1. _targetProgress is the estimate the bar moves toward
        /// and only ever rises. _visualProgress is the value actually drawn, and each tick moves it
        /// part of the way to the target.
        /// </summary>
        private double _targetProgress;
        private double _visualProgress;
        /// <summary>
        /// The timer is non-null only while progress polling runs. _statusTick counts ticks since
        /// polling started; it drives both the time-based estimate and which status phrase is
        /// shown.
        /// </summary>
        private DispatcherTimer _progressTimer;
        private int _statusTick;

        public SetupWindow(UiMode mode, string payload, string targetDir, string version, int parentPid)
        {
            _mode = mode;
            _payload = payload ?? "";
            // A null or empty targetDir falls back to a fixed folder under the user's local
            // application data folder.
            _targetDir = string.IsNullOrEmpty(targetDir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cosmic-bots")
                : targetDir;
            // The version string only feeds the header badge; when none is passed, a built-in
            // string is used.
            _version = string.IsNullOrEmpty(version) ? "0.1.171" : version;
            _parentPid = parentPid;

            Title = mode == UiMode.Uninstall ? "卸载 Cosmic Bots" : "安装 Cosmic Bots";
            // The window is 636 x 528, which leaves an 18 px band around the 600 x 492 card. The
            // card's drop shadow (blur 28, depth 6) is drawn in that band, inside the transparent
            // window.
            Width = CardW + 36;
            Height = CardH + 36;
            WindowStyle = WindowStyle.None;
            // WPF accepts AllowsTransparency only together with WindowStyle.None. With the
            // transparent background, this makes the rounded card and its shadow appear with no
            // rectangle behind them.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = true;
            Icon = LoadEmbeddedLogo();

            // Order matters here: SwitchStage writes into _stageContainer, which BuildChrome
            // creates.
            BuildChrome();
            SwitchStage(UiStage.Welcome, animate: false);

            // Animations start on Loaded. A window built only for preview rendering is never
            // shown, so its ring and nebula transforms stay at their starting values.
            Loaded += (_, __) => StartAmbientAnimations();
        }

        /// <summary>
        /// Writes six PNG files to outputDir, one for each mode and stage, and shows sampleDir as
        /// the install path. The progress shots use fixed ratios: for example, 0.62 draws the fill
        /// at 536 × 0.62 ≈ 332 px with "62%". The toggle is on for the uninstall confirm and done
        /// shots, so the confirm toggle appears on and the done text reports the wipe.
        /// </summary>
        internal static void RenderAllPreviews(string outputDir, string version, string sampleDir)
        {
            RenderOne(UiMode.Install, UiStage.Welcome, false, version, sampleDir, Path.Combine(outputDir, "ui-install-welcome.png"), 0);
            RenderOne(UiMode.Install, UiStage.Progress, false, version, sampleDir, Path.Combine(outputDir, "ui-install-progress.png"), 0.62);
            RenderOne(UiMode.Install, UiStage.Done, false, version, sampleDir, Path.Combine(outputDir, "ui-install-done.png"), 1.0);
            RenderOne(UiMode.Uninstall, UiStage.Welcome, true, version, sampleDir, Path.Combine(outputDir, "ui-uninstall-confirm.png"), 0);
            RenderOne(UiMode.Uninstall, UiStage.Progress, false, version, sampleDir, Path.Combine(outputDir, "ui-uninstall-progress.png"), 0.58);
            RenderOne(UiMode.Uninstall, UiStage.Done, true, version, sampleDir, Path.Combine(outputDir, "ui-uninstall-done.png"), 1.0);
        }

        private static void RenderOne(UiMode mode, UiStage stage, bool toggleState, string version, string sampleDir, string outPath, double progress = 0)
        {
            // An empty payload and pid 0 mean nothing can be started. The constructor has already
            // built the welcome view, which SwitchStage below replaces with the requested stage.
            var win = new SetupWindow(mode, "", sampleDir, version, 0);
            // Both flags are set together, so the confirm view's toggle and the done view's
            // message reflect the same choice.
            win._deleteAppData = toggleState;
            win._completedWipeData = toggleState;
            win.SwitchStage(stage, animate: false);

            // The fill bar exists only after the progress view has been built. SetProgressVisual
            // also replaces the default status line with a fixed sample phrase.
            if (stage == UiStage.Progress && win._progressFillBar != null)
            {
                win.SetProgressVisual(progress, mode == UiMode.Uninstall ? "正在移除桌面组件与注册信息..." : "正在释放应用核心文件与本地 MCP 运行时...");
            }

            // An opaque backdrop the size of the window. Without it, the 18 px shadow band and the
            // rounded corners would come out see-through in the 32-bit PNG.
            var backdrop = new Border
            {
                Width = CardW + 36,
                Height = CardH + 36,
                Background = new SolidColorBrush(ColorFromHex("#050814"))
            };
            // The content must be detached from the window first. A WPF element can have only one
            // logical parent, and giving it to the Border while the window still holds it would
            // throw.
            var content = (UIElement)win.Content;
            win.Content = null;
            backdrop.Child = content;
            // The window is never shown, so layout is forced by hand. Measure, Arrange and
            // UpdateLayout give every element its size and position before the bitmap is rendered.
            backdrop.Measure(new Size(backdrop.Width, backdrop.Height));
            backdrop.Arrange(new Rect(0, 0, backdrop.Width, backdrop.Height));
            backdrop.UpdateLayout();

            // At 96 DPI one device-independent unit equals one pixel, so the image is exactly 636
            // x 528 px.
            var bmp = new RenderTargetBitmap((int)backdrop.Width, (int)backdrop.Height, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(backdrop);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create replaces any existing file at outPath.
            using (var fs = File.Create(outPath))
            {
                encoder.Save(fs);
            }
        }

        /// <summary>
        /// Builds the fixed frame. The root grid is window-sized and holds the rounded card with
        /// its gradient, border and shadow. Inside the card sit the ambient layer and, above it, a
        /// three-row grid: a draggable header with brand and close button, the orbital centerpiece,
        /// and the stage container.
        /// </summary>
        private void BuildChrome()
        {
            var root = new Grid { Width = CardW + 36, Height = CardH + 36 };

            var shadowHost = new Border
            {
                Width = CardW,
                Height = CardH,
                CornerRadius = new CornerRadius(24),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(_mode == UiMode.Uninstall ? ColorFromHex("#2C2229") : ColorFromHex("#1F2433")),
                Background = MakeBackgroundGradient(),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 28, ShadowDepth = 6, Opacity = 0.65 },
                ClipToBounds = true
            };

            var mainGrid = new Grid();
            // ClipToBounds on the Border clips only to its rectangle. This rounded geometry, whose
            // radius of 24 matches the CornerRadius, keeps the blobs from bleeding past the card's
            // rounded corners.
            mainGrid.Clip = new RectangleGeometry(new Rect(0, 0, CardW, CardH), 24, 24);

            // Added first, so it draws beneath the content grid. The canvas has hit testing turned
            // off, so it never takes clicks.
            var ambientCanvas = BuildAmbientCanvas();
            mainGrid.Children.Add(ambientCanvas);

            var contentGrid = new Grid();
            // Row heights are 42 for the header and 128 for the centerpiece; the stage area gets
            // whatever is left of the 492 px card.
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(128) });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // The background is transparent rather than null so the whole header strip is
            // hit-testable and can start a drag from any point, not only over its text.
            var header = new Grid { Background = Brushes.Transparent };
            header.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // DragMove throws InvalidOperationException if the left button is no longer
                    // down by the time it runs. The empty catch absorbs that case.
                    try { DragMove(); } catch { }
                }
            };

            var titlePane = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(22, 0, 0, 0) };
            var brandDot = new Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(_mode == UiMode.Uninstall ? ColorFromHex("#FB7185") : ColorFromHex("#818CF8")),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var brandText = new TextBlock
            {
                Text = "COSMIC BOTS",
                Foreground = new SolidColorBrush(ColorFromHex("#E2E8F0")),
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            var versionBadge = new Border
            {
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromArgb(40, 148, 163, 184)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(65, 148, 163, 184)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "v" + _version, Foreground = new SolidColorBrush(ColorFromHex("#94A3B8")), FontFamily = new FontFamily("Segoe UI"), FontSize = 10.5, FontWeight = FontWeights.SemiBold }
            };
            titlePane.Children.Add(brandDot);
            titlePane.Children.Add(brandText);
            titlePane.Children.Add(versionBadge);

            var closeBtn = MakeCloseButton();
            closeBtn.HorizontalAlignment = HorizontalAlignment.Right;
            closeBtn.VerticalAlignment = VerticalAlignment.Center;
            closeBtn.Margin = new Thickness(0, 0, 16, 0);
            // Clicks are ignored while _isBusy is set, so this button cannot close the window
            // while setup is running.
            closeBtn.Click += (_, __) => { if (!_isBusy) Close(); };

            // Title and close button share one grid cell; their left and right alignments keep
            // them apart.
            header.Children.Add(titlePane);
            header.Children.Add(closeBtn);
            Grid.SetRow(header, 0);
            contentGrid.Children.Add(header);

            var centerpiece = BuildOrbitalCenterpiece();
            Grid.SetRow(centerpiece, 1);
            contentGrid.Children.Add(centerpiece);

            _stageContainer = new Border
            {
                Padding = new Thickness(32, 4, 32, 24)
            };
            Grid.SetRow(_stageContainer, 2);
            contentGrid.Children.Add(_stageContainer);

            mainGrid.Children.Add(contentGrid);
            shadowHost.Child = mainGrid;
            root.Children.Add(shadowHost);
            Content = root;
        }

        private Brush MakeBackgroundGradient()
        {
            // Diagonal gradient from the top-left corner to (0.85, 1). Uninstall mode uses darker,
            // warmer stops than install mode.
            var gradient = new LinearGradientBrush();
            gradient.StartPoint = new Point(0, 0);
            gradient.EndPoint = new Point(0.85, 1.0);
            if (_mode == UiMode.Uninstall)
            {
                gradient.GradientStops.Add(new GradientStop(ColorFromHex("#0D0D11"), 0.0));
                gradient.GradientStops.Add(new GradientStop(ColorFromHex("#151118"), 0.5));
                gradient.GradientStops.Add(new GradientStop(ColorFromHex("#0B0C10"), 1.0));
            }
            else
            {
                gradient.GradientStops.Add(new GradientStop(ColorFromHex("#0A0C12"), 0.0));
                gradient.GradientStops.Add(new GradientStop(ColorFromHex("#101422"), 0.5));
                gradient.GradientStops.Add(new GradientStop(ColorFromHex("#090B10"), 1.0));
            }
            return gradient;
        }

        private Canvas BuildAmbientCanvas()
        {
            // Decorative layer with no hit testing. The blobs and stars are placed at absolute
            // coordinates inside the 600 x 492 card.
            var canvas = new Canvas { IsHitTestVisible = false };

            // The 340 px blob spans x 122 to 462, centred at x 292 near the card's middle. Its top
            // sits at -60, so the upper part is clipped off.
            var bigBlob = new Ellipse { Width = 340, Height = 340 };
            var bigGrad = new RadialGradientBrush();
            var hue = _mode == UiMode.Uninstall ? ColorFromHex("#F43F5E") : ColorFromHex("#6366F1");
            bigGrad.GradientStops.Add(new GradientStop(Color.FromArgb(62, hue.R, hue.G, hue.B), 0.0));
            bigGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0, hue.R, hue.G, hue.B), 1.0));
            bigBlob.Fill = bigGrad;
            Canvas.SetLeft(bigBlob, 122);
            Canvas.SetTop(bigBlob, -60);
            // The scale centre (170, 170) is the blob's own midpoint, so the pulse grows and
            // shrinks evenly around it instead of from its top-left corner.
            _nebulaPulseScale = new ScaleTransform(1.0, 1.0, 170, 170);
            bigBlob.RenderTransform = _nebulaPulseScale;
            canvas.Children.Add(bigBlob);

            var cornerBlob = new Ellipse { Width = 260, Height = 260 };
            var cornerGrad = new RadialGradientBrush();
            var cornerHue = ColorFromHex("#818CF8");
            cornerGrad.GradientStops.Add(new GradientStop(Color.FromArgb(36, cornerHue.R, cornerHue.G, cornerHue.B), 0.0));
            cornerGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0, cornerHue.R, cornerHue.G, cornerHue.B), 1.0));
            cornerBlob.Fill = cornerGrad;
            Canvas.SetLeft(cornerBlob, 340);
            Canvas.SetTop(cornerBlob, 220);
            canvas.Children.Add(cornerBlob);

            // Each triple is x, y and diameter in card coordinates.
            double[][] stars = new[]
            {
                new double[]{42, 64, 2.2}, new double[]{98, 134, 1.6}, new double[]{155, 52, 1.8},
                new double[]{445, 58, 2.0}, new double[]{518, 120, 2.4}, new double[]{492, 232, 1.5},
                new double[]{64, 290, 1.8}, new double[]{536, 336, 2.0}, new double[]{128, 368, 1.4}
            };
            foreach (var star in stars)
            {
                var starDot = new Ellipse { Width = star[2], Height = star[2], Fill = new SolidColorBrush(Color.FromArgb(145, 224, 231, 255)) };
                Canvas.SetLeft(starDot, star[0]);
                Canvas.SetTop(starDot, star[1]);
                canvas.Children.Add(starDot);
            }
            return canvas;
        }

        private UIElement BuildOrbitalCenterpiece()
        {
            // The children of this 220 x 116 grid are centred by default, so the rings and the
            // core orb stack concentrically.
            var composite = new Grid { Width = 220, Height = 116, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            var outerOrbitContainer = new Grid { Width = 112, Height = 112 };
            // The rotation centre (56, 56) is the middle of the 112 px container, so the ring
            // spins in place. The 5 px node pinned to the container's right edge travels around
            // it.
            _orbitOuterRot = new RotateTransform(0, 56, 56);
            outerOrbitContainer.RenderTransform = _orbitOuterRot;
            var outerRing = new Ellipse
            {
                Width = 104, Height = 104,
                Stroke = new SolidColorBrush(Color.FromArgb(46, _mode == UiMode.Uninstall ? (byte)251 : (byte)148, _mode == UiMode.Uninstall ? (byte)113 : (byte)163, _mode == UiMode.Uninstall ? (byte)133 : (byte)184)),
                StrokeThickness = 1
            };
            var outerNode = new Ellipse
            {
                Width = 5, Height = 5,
                Fill = new SolidColorBrush(_mode == UiMode.Uninstall ? ColorFromHex("#FB7185") : ColorFromHex("#818CF8")),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0)
            };
            outerOrbitContainer.Children.Add(outerRing);
            outerOrbitContainer.Children.Add(outerNode);
            composite.Children.Add(outerOrbitContainer);

            var innerOrbitContainer = new Grid { Width = 90, Height = 90 };
            // The rotation centre (45, 45) is the middle of the 90 px container.
            _orbitInnerRot = new RotateTransform(0, 45, 45);
            innerOrbitContainer.RenderTransform = _orbitInnerRot;
            composite.Children.Add(innerOrbitContainer);

            var coreOrb = new Border
            {
                Width = 72, Height = 72, CornerRadius = new CornerRadius(20),
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(_mode == UiMode.Uninstall ? ColorFromHex("#24151D") : ColorFromHex("#1C2235"), 0),
                        new GradientStop(_mode == UiMode.Uninstall ? ColorFromHex("#141017") : ColorFromHex("#0F1320"), 1)
                    }
                },
                BorderBrush = new SolidColorBrush(Color.FromArgb(95, _mode == UiMode.Uninstall ? (byte)251 : (byte)165, _mode == UiMode.Uninstall ? (byte)113 : (byte)180, _mode == UiMode.Uninstall ? (byte)133 : (byte)252)),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { Color = _mode == UiMode.Uninstall ? ColorFromHex("#E11D48") : ColorFromHex("#4F46E5"), BlurRadius = 24, ShadowDepth = 0, Opacity = 0.28 }
            };

            // Loads the embedded icon into the orb. A missing resource gives a null stream, and
            // any failure is swallowed; in both cases the orb's child stays null.
            try
            {
                var assm = Assembly.GetExecutingAssembly();
                using (var stream = assm.GetManifestResourceStream("app-icon-192.png"))
                {
                    if (stream != null)
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.StreamSource = stream;
                        // With OnLoad, the whole image is decoded during EndInit, so the stream
                        // can be disposed when the using block ends. Freeze then makes the bitmap
                        // immutable.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        bi.Freeze();
                        var icon = new Image { Source = bi, Width = 46, Height = 46 };
                        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
                        coreOrb.Child = icon;
                    }
                }
            }
            catch { }

            // Falls back to a text letter when the icon could not be loaded.
            if (coreOrb.Child == null)
            {
                coreOrb.Child = new TextBlock
                {
                    Text = "C",
                    Foreground = Brushes.White,
                    FontSize = 30,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            composite.Children.Add(coreOrb);
            return composite;
        }

        /// <summary>
        /// Reads the same embedded icon as the centerpiece. It returns a frozen, fully loaded
        /// bitmap, or null if the resource is missing or reading it fails.
        /// </summary>
        private static ImageSource LoadEmbeddedLogo()
        {
            try
            {
                var assm = Assembly.GetExecutingAssembly();
                using (var stream = assm.GetManifestResourceStream("app-icon-192.png"))
                {
                    if (stream == null) return null;
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = stream;
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    bi.Freeze();
                    return bi;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Each spin covers exactly 360 degrees (-16 to 344, and 22 to -338), so the loop repeats
        /// with no jump. The outer ring turns clockwise every 14 s and the inner one
        /// counter-clockwise every 19 s. The nebula scales between 0.95 and 1.09 over 3.6 s each
        /// way, a 7.2 s cycle. Using one animation for both X and Y keeps the blob round. Any
        /// failure leaves the window static.
        /// </summary>
        private void StartAmbientAnimations()
        {
            try
            {
                if (_orbitOuterRot != null)
                {
                    var spin = new DoubleAnimation(-16, 344, TimeSpan.FromSeconds(14)) { RepeatBehavior = RepeatBehavior.Forever };
                    _orbitOuterRot.BeginAnimation(RotateTransform.AngleProperty, spin);
                }
                if (_orbitInnerRot != null)
                {
                    var spin2 = new DoubleAnimation(22, -338, TimeSpan.FromSeconds(19)) { RepeatBehavior = RepeatBehavior.Forever };
                    _orbitInnerRot.BeginAnimation(RotateTransform.AngleProperty, spin2);
                }
                if (_nebulaPulseScale != null)
                {
                    var pulse = new DoubleAnimation(0.95, 1.09, TimeSpan.FromSeconds(3.6))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    _nebulaPulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
                    _nebulaPulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a new view on every call and puts it in the stage container. Because views are
        /// rebuilt, they pick up current field values such as the target directory, toggle states
        /// and error message. Any stage other than Welcome, Progress or Done falls through to the
        /// error view.
        /// </summary>
        private void SwitchStage(UiStage stage, bool animate)
        {
            _stage = stage;
            UIElement next;
            if (stage == UiStage.Welcome)
                next = _mode == UiMode.Uninstall ? BuildUninstallConfirmView() : BuildInstallWelcomeView();
            else if (stage == UiStage.Progress)
                next = BuildProgressView();
            else if (stage == UiStage.Done)
                next = _mode == UiMode.Uninstall ? BuildUninstallDoneView() : BuildInstallDoneView();
            else
                next = BuildErrorView();

            _stageContainer.Child = next;

            // When animated, the new view starts 12 px lower and fully transparent. It then fades
            // in over 240 ms and slides up over 260 ms with ease-out. The constructor and preview
            // rendering pass false, so the view appears at once.
            if (animate)
            {
                var translate = new TranslateTransform(0, 12);
                next.RenderTransform = translate;
                next.Opacity = 0;
                var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                var slide = new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                next.BeginAnimation(UIElement.OpacityProperty, fade);
                translate.BeginAnimation(TranslateTransform.YProperty, slide);
            }
        }

        /// <summary>
        /// Install welcome view: title, description, feature chips, a card showing the target
        /// directory with a change button, and the cancel and install buttons.
        /// </summary>
        private UIElement BuildInstallWelcomeView()
        {
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Stretch };
            var heading = MakeTitle("安装 Cosmic Bots");
            var desc = MakeSubtitle("你的个人桌面 AI 机器人团队，预配置 CosmicAPI 模型与思考强度调节");
            desc.Margin = new Thickness(0, 5, 0, 14);

            var featureRow = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) };
            featureRow.Children.Add(MakeChip("CosmicAPI 模型即用"));
            featureRow.Children.Add(MakeChip("思考强度滑条"));
            featureRow.Children.Add(MakeChip("Customization MCP 市场"));

            var locationCard = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(140, 15, 23, 42)),
                BorderBrush = new SolidColorBrush(ColorFromHex("#233052")),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 9, 10, 9),
                Margin = new Thickness(0, 0, 0, Pad)
            };
            var locGrid = new Grid();
            locGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            locGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var locInfo = new StackPanel();
            var locKeyword = new TextBlock { Text = "安装位置", Foreground = new SolidColorBrush(ColorFromHex("#64748B")), FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"), FontSize = 10.5 };
            var dirPath = new TextBlock
            {
                Text = _targetDir,
                Foreground = new SolidColorBrush(ColorFromHex("#E2E8F0")),
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 10, 0)
            };
            locInfo.Children.Add(locKeyword);
            locInfo.Children.Add(dirPath);

            var changeDirBtn = MakeGhostButton("更改目录", 11.5);
            changeDirBtn.Click += (_, __) =>
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "选择 Cosmic Bots 安装文件夹",
                    SelectedPath = Directory.Exists(_targetDir) ? _targetDir : Path.GetDirectoryName(_targetDir)
                })
                {
                    // Cancelling, or an empty selection, leaves the target unchanged. A chosen
                    // folder is passed through SetupApp.NormalizeInstallDir before being stored.
                    // The path text is then updated directly, because this view is not rebuilt.
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath))
                    {
                        _targetDir = SetupApp.NormalizeInstallDir(dialog.SelectedPath, true);
                        dirPath.Text = _targetDir;
                    }
                }
            };

            Grid.SetColumn(locInfo, 0);
            Grid.SetColumn(changeDirBtn, 1);
            locGrid.Children.Add(locInfo);
            locGrid.Children.Add(changeDirBtn);
            locationCard.Child = locGrid;

            var actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var laterBtn = MakeGhostButton("暂不安装", 12.5);
            laterBtn.Height = 42;
            laterBtn.MinWidth = 108;
            laterBtn.Click += (_, __) => Close();

            var installBtn = MakePrimaryButton("立即安装", false);
            installBtn.HorizontalAlignment = HorizontalAlignment.Right;
            installBtn.Height = 42;
            installBtn.MinWidth = 220;
            // Starts the install; the bar moves to the progress stage immediately.
            installBtn.Click += (_, __) => BeginInstallExecution();

            Grid.SetColumn(laterBtn, 0);
            Grid.SetColumn(installBtn, 1);
            actions.Children.Add(laterBtn);
            actions.Children.Add(installBtn);

            panel.Children.Add(heading);
            panel.Children.Add(desc);
            panel.Children.Add(featureRow);
            panel.Children.Add(locationCard);
            panel.Children.Add(actions);

            return panel;
        }

        /// <summary>
        /// Uninstall confirmation view: the target directory, a toggle for wiping local data, and
        /// the cancel and confirm buttons. The confirm button uses the red gradient.
        /// </summary>
        private UIElement BuildUninstallConfirmView()
        {
            var panel = new StackPanel();
            var heading = MakeTitle("卸载 Cosmic Bots");
            var desc = MakeSubtitle("安全移除 Cosmic Bots 桌面程序，可自由选择保留本地对话与记忆数据");
            desc.Margin = new Thickness(0, 5, 0, 14);

            var pathCard = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(135, 15, 23, 42)),
                BorderBrush = new SolidColorBrush(ColorFromHex("#3B253A")),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var pathStack = new StackPanel();
            var pathKey = new TextBlock { Text = "目标安装目录", Foreground = new SolidColorBrush(ColorFromHex("#94A3B8")), FontFamily = new FontFamily("Microsoft YaHei UI"), FontSize = 10.5 };
            var pathVal = new TextBlock
            {
                Text = _targetDir,
                Foreground = new SolidColorBrush(ColorFromHex("#F1F5F9")),
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            pathStack.Children.Add(pathKey);
            pathStack.Children.Add(pathVal);
            pathCard.Child = pathStack;

            // The toggle starts from _deleteAppData, so returning here from the error view keeps
            // the earlier choice. Each click writes the new value back to the field.
            var toggleCard = MakeToggleCard(
                "同时清除本地对话记录、账号缓存与配置文件",
                "关闭开关则仅卸载程序本身，重装后可保留原有机器人与历史记录",
                _deleteAppData,
                (val) => _deleteAppData = val);
            ((FrameworkElement)toggleCard).Margin = new Thickness(0, 0, 0, Pad);

            var actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var cancelBtn = MakeGhostButton("取消卸载", 12.5);
            cancelBtn.Height = 42;
            cancelBtn.MinWidth = 116;
            cancelBtn.Click += (_, __) => Close();

            var confirmBtn = MakePrimaryButton("确认卸载", true);
            confirmBtn.HorizontalAlignment = HorizontalAlignment.Right;
            confirmBtn.Height = 42;
            confirmBtn.MinWidth = 200;
            confirmBtn.Click += (_, __) => BeginUninstallExecution();

            Grid.SetColumn(cancelBtn, 0);
            Grid.SetColumn(confirmBtn, 1);
            actions.Children.Add(cancelBtn);
            actions.Children.Add(confirmBtn);

            panel.Children.Add(heading);
            panel.Children.Add(desc);
            panel.Children.Add(pathCard);
            panel.Children.Add(toggleCard);
            panel.Children.Add(actions);

            return panel;
        }

        /// <summary>
        /// Progress view. It assigns the status text, percentage, track and fill fields that
        /// SetProgressVisual and the polling timer update afterwards.
        /// </summary>
        private UIElement BuildProgressView()
        {
            var panel = new StackPanel();
            panel.Margin = new Thickness(0, Pad, 0, 0);

            var heading = MakeTitle(_mode == UiMode.Uninstall ? "正在卸载 Cosmic Bots..." : "正在安装 Cosmic Bots...");
            heading.Margin = new Thickness(0, 0, 0, 8);

            _progressStatusText = MakeSubtitle(_mode == UiMode.Uninstall ? "正在停止后台进程并清理应用组件..." : "正在写入应用文件与本地 AI 工具链...");
            _progressStatusText.Margin = new Thickness(0, 0, 0, 26);

            var progressInfoRow = new Grid();
            progressInfoRow.Margin = new Thickness(0, 0, 0, 8);
            var progressLabel = new TextBlock { Text = _mode == UiMode.Uninstall ? "清理进度" : "部署进度", Foreground = new SolidColorBrush(ColorFromHex("#94A3B8")), FontFamily = new FontFamily("Microsoft YaHei UI"), FontSize = 11.5 };
            // The starting "8%" and the fill width of 536 × 0.08 ≈ 42.9 px match the 0.08 that
            // both workers put in _visualProgress before switching to this stage.
            _progressPctText = new TextBlock
            {
                Text = "8%",
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = new SolidColorBrush(_mode == UiMode.Uninstall ? ColorFromHex("#FDA4AF") : ColorFromHex("#A5B4FC")),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12.5,
                FontWeight = FontWeights.Bold
            };
            progressInfoRow.Children.Add(progressLabel);
            progressInfoRow.Children.Add(_progressPctText);

            // 600 - 64 = 536. SetProgressVisual repeats the same expression when it sizes the
            // fill.
            double trackW = CardW - 64;
            _progressTrack = new Border
            {
                Width = trackW,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(Color.FromArgb(180, 15, 23, 42)),
                BorderBrush = new SolidColorBrush(ColorFromHex("#22283A")),
                BorderThickness = new Thickness(1),
                Clip = new RectangleGeometry(new Rect(0, 0, trackW, 10), 5, 5)
            };
            // The fill and the shimmer share one grid cell. The shimmer is added later, so it
            // draws on top.
            var fillGrid = new Grid();
            _progressFillBar = new Border
            {
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = trackW * 0.08,
                CornerRadius = new CornerRadius(5),
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 0),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(_mode == UiMode.Uninstall ? ColorFromHex("#E11D48") : ColorFromHex("#6366F1"), 0),
                        new GradientStop(_mode == UiMode.Uninstall ? ColorFromHex("#FB7185") : ColorFromHex("#818CF8"), 0.55),
                        new GradientStop(ColorFromHex("#818CF8"), 1)
                    }
                }
            };
            var shimmerInner = new Border
            {
                Width = 110,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 0),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Colors.Transparent, 0.0),
                        new GradientStop(Color.FromArgb(140, 255, 255, 255), 0.5),
                        new GradientStop(Colors.Transparent, 1.0)
                    }
                }
            };
            // The 110 px shimmer starts at -120, fully left of the track. Every 1.35 s it sweeps
            // to trackW + 40 = 576, past the right end, crossing the whole track rather than only
            // the filled part.
            _shimmerTx = new TranslateTransform(-120, 0);
            shimmerInner.RenderTransform = _shimmerTx;
            try
            {
                var shimmerAnim = new DoubleAnimation(-120, trackW + 40, TimeSpan.FromSeconds(1.35)) { RepeatBehavior = RepeatBehavior.Forever };
                _shimmerTx.BeginAnimation(TranslateTransform.XProperty, shimmerAnim);
            }
            catch { }

            fillGrid.Children.Add(_progressFillBar);
            fillGrid.Children.Add(shimmerInner);
            _progressTrack.Child = fillGrid;

            var hint = new TextBlock
            {
                Text = "全程本地安全执行 · 请勿强制中断窗口",
                Foreground = new SolidColorBrush(ColorFromHex("#64748B")),
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 30, 0, 0)
            };

            panel.Children.Add(heading);
            panel.Children.Add(_progressStatusText);
            panel.Children.Add(progressInfoRow);
            panel.Children.Add(_progressTrack);
            panel.Children.Add(hint);

            return panel;
        }

        /// <summary>
        /// Install done view: a check badge, a toggle for launching afterwards, and a single finish
        /// button.
        /// </summary>
        private UIElement BuildInstallDoneView()
        {
            var panel = new StackPanel();
            panel.Margin = new Thickness(0, 6, 0, 0);

            var badge = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = new SolidColorBrush(Color.FromArgb(45, 16, 185, 129)),
                BorderBrush = new SolidColorBrush(ColorFromHex("#10B981")),
                BorderThickness = new Thickness(1.5),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock { Text = "✓", Foreground = new SolidColorBrush(ColorFromHex("#34D399")), FontSize = 19, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };

            var heading = MakeTitle("Cosmic Bots 已准备就绪");
            var desc = MakeSubtitle("安装成功 · 桌面与开始菜单快捷方式已创建");
            desc.Margin = new Thickness(0, 4, 0, 14);

            var postToggle = MakeToggleCard(
                "安装完成后立即启动 Cosmic Bots",
                "启动后可直接使用 CosmicAPI 统一模型、思考强度调节与 Customization MCP",
                _launchAfterFinish,
                (v) => _launchAfterFinish = v);
            ((FrameworkElement)postToggle).Margin = new Thickness(0, 0, 0, Pad);

            var finalBtn = MakePrimaryButton("完成并启动", false);
            finalBtn.HorizontalAlignment = HorizontalAlignment.Center;
            finalBtn.Height = 42;
            finalBtn.MinWidth = 240;
            // If the toggle is on, the app is launched before the window closes. Launch failures
            // are swallowed, so the window always closes.
            finalBtn.Click += (_, __) =>
            {
                if (_launchAfterFinish) TryLaunchInstalledApp();
                Close();
            };

            panel.Children.Add(badge);
            panel.Children.Add(heading);
            panel.Children.Add(desc);
            panel.Children.Add(postToggle);
            panel.Children.Add(finalBtn);

            return panel;
        }

        /// <summary>
        /// Uninstall done view. The description depends on _completedWipeData, the data-wipe choice
        /// in effect when the uninstall started.
        /// </summary>
        private UIElement BuildUninstallDoneView()
        {
            var panel = new StackPanel();
            panel.Margin = new Thickness(0, 14, 0, 0);

            var badge = new Border
            {
                Width = 42, Height = 42, CornerRadius = new CornerRadius(21),
                Background = new SolidColorBrush(Color.FromArgb(45, 99, 102, 241)),
                BorderBrush = new SolidColorBrush(ColorFromHex("#818CF8")),
                BorderThickness = new Thickness(1.5),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
                Child = new TextBlock { Text = "✓", Foreground = new SolidColorBrush(ColorFromHex("#A5B4FC")), FontSize = 19, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };

            var heading = MakeTitle("Cosmic Bots 已完成卸载");
            var desc = MakeSubtitle(_completedWipeData
                ? "应用程序以及本地对话记录、账号缓存与配置均已清除。"
                : "应用程序与快捷方式已移除；本地机器人配置与历史对话已保留。");
            desc.Margin = new Thickness(0, 6, 0, 28);

            var closeBtn = MakePrimaryButton("完成关闭", false);
            closeBtn.HorizontalAlignment = HorizontalAlignment.Center;
            closeBtn.MinWidth = 220;
            closeBtn.Click += (_, __) => Close();

            panel.Children.Add(badge);
            panel.Children.Add(heading);
            panel.Children.Add(desc);
            panel.Children.Add(closeBtn);

            return panel;
        }

        /// <summary>
        /// Error view: shows the worker's exception message, or a generic hint when there is none,
        /// plus close and retry buttons.
        /// </summary>
        private UIElement BuildErrorView()
        {
            var panel = new StackPanel();
            panel.Margin = new Thickness(0, Pad, 0, 0);

            var heading = MakeTitle(_mode == UiMode.Uninstall ? "卸载未能完成" : "安装未能完成");
            var desc = MakeSubtitle(string.IsNullOrEmpty(_errorMessage) ? "请确认目标目录没有被其他程序占用后重试。" : _errorMessage);
            desc.Margin = new Thickness(0, 8, 0, 28);

            var actions = new Grid();
            actions.HorizontalAlignment = HorizontalAlignment.Center;
            var buttonRow = new StackPanel { Orientation = Orientation.Horizontal };
            var exitBtn = MakeGhostButton("关闭", 12.5);
            exitBtn.Padding = new Thickness(20, 10, 20, 10);
            exitBtn.Margin = new Thickness(0, 0, 12, 0);
            exitBtn.Click += (_, __) => Close();

            var tryAgainBtn = MakePrimaryButton("重试", _mode == UiMode.Uninstall);
            tryAgainBtn.MinWidth = 140;
            // Retry only returns to the welcome or confirm view, built fresh; the user has to
            // start again from there. _isBusy was already cleared on the error path, so starting
            // again is allowed.
            tryAgainBtn.Click += (_, __) => SwitchStage(UiStage.Welcome, animate: true);

            buttonRow.Children.Add(exitBtn);
            buttonRow.Children.Add(tryAgainBtn);
            actions.Children.Add(buttonRow);

            panel.Children.Add(heading);
            panel.Children.Add(desc);
            panel.Children.Add(actions);

            return panel;
        }

        /// <summary>
        /// Starts an install. It switches to the progress view and starts the estimate timer on the
        /// UI thread, then runs the setup executable on a thread-pool thread. The outcome comes
        /// back to the UI thread either as FinishProgressSuccess or as the error view.
        /// </summary>
        private void BeginInstallExecution()
        {
            if (_isBusy) return;
            _isBusy = true;

            // The bar starts at 8% and first eases toward 14% before the timer's estimates take
            // over.
            _visualProgress = 0.08;
            _targetProgress = 0.14;
            SwitchStage(UiStage.Progress, animate: true);
            StartProgressPollingTimer(isInstall: true);

            // Fields are copied into locals so the worker thread works only from these values and
            // never reads window fields.
            string installDir = _targetDir;
            string payload = _payload;
            int parentPid = _parentPid;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Waits at most 2.5 s for the parent process to exit, then stops running
                    // copies of the app inside the target directory, before setup starts.
                    WaitForParentExit(parentPid, 2500);
                    TerminateAppInstancesUnderDir(installDir);

                    if (string.IsNullOrEmpty(payload) || !File.Exists(payload))
                        throw new FileNotFoundException("找不到安装包主体文件。");

                    // UseShellExecute false with CreateNoWindow starts the setup hidden. The
                    // arguments are the silent switch plus the target directory with its trailing
                    // backslashes removed: for example, C:\Apps\Bot\ becomes "/S /D=C:\Apps\Bot".
                    using (var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = payload,
                        Arguments = "/S /D=" + installDir.TrimEnd('\\'),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }))
                    {
                        // Process.Start may return null, which counts as failure. WaitForExit
                        // blocks only this worker thread, and a non-zero exit code becomes an
                        // exception whose message includes the code.
                        if (process == null) throw new InvalidOperationException("无法启动安装引擎。");
                        process.WaitForExit();
                        if (process.ExitCode != 0)
                            throw new InvalidOperationException("安装过程返回异常退出码：" + process.ExitCode);
                    }

                    // UI updates have to happen on the dispatcher thread. BeginInvoke queues them
                    // without blocking the worker.
                    Dispatcher.BeginInvoke((Action)(() => FinishProgressSuccess()));
                }
                catch (Exception ex)
                {
                    // Every exception in the try block ends here, including the missing-payload
                    // check. It stops the timer, clears _isBusy and shows the message on the error
                    // view, all on the UI thread.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        StopProgressTimer();
                        _isBusy = false;
                        _errorMessage = ex.Message;
                        SwitchStage(UiStage.Error, animate: true);
                    }));
                }
            });
        }

        /// <summary>
        /// Starts an uninstall. It follows the same pattern as the install: progress view and timer
        /// on the UI thread, setup executable on a pool thread, result sent back through the
        /// dispatcher.
        /// </summary>
        private void BeginUninstallExecution()
        {
            if (_isBusy) return;
            _isBusy = true;
            // Snapshot of the wipe choice for the done view, taken before any work begins.
            _completedWipeData = _deleteAppData;

            // The bar starts at 8% and first eases toward 16%.
            _visualProgress = 0.08;
            _targetProgress = 0.16;
            SwitchStage(UiStage.Progress, animate: true);
            StartProgressPollingTimer(isInstall: false);

            string installDir = _targetDir;
            string payload = _payload;
            bool deleteData = _deleteAppData;
            int parentPid = _parentPid;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    WaitForParentExit(parentPid, 2500);
                    TerminateAppInstancesUnderDir(installDir);

                    if (string.IsNullOrEmpty(payload) || !File.Exists(payload))
                        throw new FileNotFoundException("找不到卸载程序文件。");

                    // The extra data-wipe flag is appended only when deleteData was true when the
                    // uninstall started.
                    using (var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = payload,
                        Arguments = deleteData ? "/S --delete-app-data" : "/S",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }))
                    {
                        // As with the install, a non-zero exit code becomes an exception whose
                        // message includes the code.
                        if (process == null) throw new InvalidOperationException("无法启动卸载引擎。");
                        process.WaitForExit();
                        if (process.ExitCode != 0)
                            throw new InvalidOperationException("卸载过程返回异常退出码：" + process.ExitCode);
                    }

                    // After the uninstaller exits with 0, this polls every 250 ms, for at most
                    // 60 s, until the app executable is gone. The loop ends on whichever comes
                    // first, and success is reported in both cases.
                    string appExe = Path.Combine(installDir, "Cosmic Bots.exe");
                    var until = DateTime.UtcNow.AddSeconds(60);
                    while (File.Exists(appExe) && DateTime.UtcNow < until)
                    {
                        Thread.Sleep(250);
                    }

                    Dispatcher.BeginInvoke((Action)(() => FinishProgressSuccess()));
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        StopProgressTimer();
                        _isBusy = false;
                        _errorMessage = ex.Message;
                        SwitchStage(UiStage.Error, animate: true);
                    }));
                }
            });
        }

        /// <summary>
        /// Every 110 ms, a new estimate raises _targetProgress. The displayed value then eases
        /// toward it, and the status phrase is chosen by elapsed ticks. The isInstall argument is
        /// captured by the handler and selects the install formula and phrases.
        /// </summary>
        private void StartProgressPollingTimer(bool isInstall)
        {
            // Stopping any earlier timer first ensures only one handler ever ticks.
            StopProgressTimer();
            _statusTick = 0;
            _progressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(110)
            };
            _progressTimer.Tick += (_, __) =>
            {
                _statusTick++;
                if (isInstall)
                {
                    // Measures the target directory on every tick, on the UI thread. A failed
                    // measurement returns 0, which only lowers the data estimate.
                    long measuredBytes = SafeMeasureBytes(_targetDir);
                    double measuredMb = measuredBytes / (1024.0 * 1024.0);
                    // The data estimate maps 0–370 MB onto 0.10–0.88. For example, 185 MB gives
                    // 0.10 + 0.5 × 0.78 = 0.49, and 370 MB or more gives 0.88.
                    double dataRatio = 0.10 + Math.Min(1.0, measuredMb / 370.0) * 0.78;
                    // The time estimate rises from 0.10 toward 0.96 without ever reaching it. At
                    // tick 95 (about 10.5 s) it is 0.10 + 0.86 × (1 − e⁻¹) ≈ 0.644.
                    double timeRatio = 0.10 + 0.86 * (1.0 - Math.Exp(-_statusTick / 95.0));
                    double inferred = Math.Min(0.96, Math.Max(dataRatio, timeRatio));
                    // The larger of the two estimates is taken and capped at 0.96. Because of
                    // Math.Max, the target never moves backward, even when a later measurement
                    // comes back lower.
                    _targetProgress = Math.Max(_targetProgress, inferred);
                }
                else
                {
                    // Uninstall uses time alone and rises faster: at tick 48 (about 5.3 s) it is
                    // 0.12 + 0.84 × 0.632 ≈ 0.651. Applying Math.Min after Math.Max keeps the
                    // target at or below 0.96.
                    double timeRatio = 0.12 + 0.84 * (1.0 - Math.Exp(-_statusTick / 48.0));
                    _targetProgress = Math.Min(0.96, Math.Max(_targetProgress, timeRatio));
                }

                // Each tick closes 22% of the remaining gap; for example, from 0.08 toward 0.14
                // the first tick gives 0.0932. Because of the 0.99 cap, the bar reaches 100% only
                // through FinishProgressSuccess.
                _visualProgress += (_targetProgress - _visualProgress) * 0.22;
                if (_visualProgress > 0.99) _visualProgress = 0.99;

                string[] installPhrases = new[]
                {
                    "正在校验安装环境与磁盘空间...",
                    "正在释放 Cosmic Bots 主程序与桌面内核...",
                    "正在部署内置浏览器、Computer Use 与豆包语音组件...",
                    "正在注册快捷方式并完成启动准备..."
                };
                // The third phrase reads _deleteAppData at the moment of the tick.
                string[] uninstallPhrases = new[]
                {
                    "正在确认已关闭 Cosmic Bots 进程...",
                    "正在移除应用主程序与本地运行组件...",
                    _deleteAppData ? "正在按选项清除本地缓存与账号记录..." : "正在清理快捷方式并保留本地配置...",
                    "正在完成卸载收尾..."
                };

                string[] phrases = isInstall ? installPhrases : uninstallPhrases;
                // The phrase advances every 24 ticks (about 2.6 s). From tick 72 (about 7.9 s)
                // onward it stays on the last phrase.
                int idx = Math.Min(phrases.Length - 1, _statusTick / 24);

                SetProgressVisual(_visualProgress, phrases[idx]);
            };
            _progressTimer.Start();
        }

        /// <summary>
        /// The timer is stopped first so a late tick cannot overwrite the 100% shown here. A
        /// one-shot 360 ms hold keeps the full bar visible before the done view appears. _isBusy is
        /// cleared only when that hold ends.
        /// </summary>
        private void FinishProgressSuccess()
        {
            StopProgressTimer();
            SetProgressVisual(1.0, _mode == UiMode.Uninstall ? "卸载已完成" : "安装已完成");

            var hold = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(360) };
            hold.Tick += (__, ___) =>
            {
                // Stopping the timer inside its own tick makes it fire exactly once.
                hold.Stop();
                _isBusy = false;
                SwitchStage(UiStage.Done, animate: true);
            };
            hold.Start();
        }

        /// <summary>
        /// Safe to call when no timer exists, and calling it repeatedly does nothing further.
        /// </summary>
        private void StopProgressTimer()
        {
            if (_progressTimer != null)
            {
                _progressTimer.Stop();
                _progressTimer = null;
            }
        }

        private void SetProgressVisual(double ratio, string statusText)
        {
            // The ratio is clamped to 0.05–1 and the fill width is 536 × ratio with a 10 px
            // minimum. A ratio of 0 therefore draws 26.8 px and "5%", and 0.62 draws about 332 px
            // and "62%".
            double clamped = Math.Max(0.05, Math.Min(1.0, ratio));
            double total = CardW - 64;
            if (_progressFillBar != null)
            {
                _progressFillBar.Width = Math.Max(10, total * clamped);
            }
            if (_progressPctText != null)
            {
                _progressPctText.Text = string.Format("{0}%", (int)Math.Round(clamped * 100));
            }
            // A null or empty status leaves the current status text in place.
            if (_progressStatusText != null && !string.IsNullOrEmpty(statusText))
            {
                _progressStatusText.Text = statusText;
            }
        }

        /// <summary>
        /// Totals only the top-level files of dir and of its resources subfolder, without recursing
        /// into deeper folders. A missing directory, or any error while reading, returns 0.
        /// </summary>
        private static long SafeMeasureBytes(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return 0;
                long sum = 0;
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.TopDirectoryOnly))
                    sum += new FileInfo(f).Length;
                string res = Path.Combine(dir, "resources");
                if (Directory.Exists(res))
                {
                    foreach (var f in Directory.GetFiles(res, "*", SearchOption.TopDirectoryOnly))
                        sum += new FileInfo(f).Length;
                }
                return sum;
            }
            catch { return 0; }
        }

        /// <summary>
        /// A pid of zero or less skips the wait. If the process is already gone, GetProcessById
        /// throws and the catch returns at once; otherwise the call waits at most maxWaitMs.
        /// </summary>
        private static void WaitForParentExit(int pid, int maxWaitMs)
        {
            if (pid <= 0) return;
            try
            {
                var p = Process.GetProcessById(pid);
                if (!p.HasExited) p.WaitForExit(maxWaitMs);
            }
            catch { }
        }

        /// <summary>
        /// Kills processes with the app's executable name whose file lives under dir, waiting up to
        /// 3 s after each kill. Processes from other locations are left running.
        /// </summary>
        private static void TerminateAppInstancesUnderDir(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            // The single trailing backslash makes the prefix match whole folders only,
            // case-insensitively. For example, C:\Apps\Bot matches C:\Apps\Bot\x.exe but not
            // C:\Apps\Bot2\x.exe.
            string prefix = dir.TrimEnd('\\') + "\\";
            try
            {
                foreach (var proc in Process.GetProcessesByName("Cosmic Bots"))
                {
                    try
                    {
                        // Reading MainModule can throw for processes this one cannot inspect. The
                        // per-process catch skips such a process and moves on to the next.
                        string path = proc.MainModule != null ? proc.MainModule.FileName : "";
                        if (!string.IsNullOrEmpty(path) && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            proc.Kill();
                            proc.WaitForExit(3000);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the installed executable from the current target directory, with that directory
        /// as the working folder. It does nothing if the file is missing, and any launch failure is
        /// swallowed.
        /// </summary>
        private void TryLaunchInstalledApp()
        {
            try
            {
                string exe = Path.Combine(_targetDir, "Cosmic Bots.exe");
                if (File.Exists(exe))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exe,
                        WorkingDirectory = _targetDir,
                        UseShellExecute = true
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Centred bold heading used at the top of every stage view.
        /// </summary>
        private static TextBlock MakeTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(ColorFromHex("#F8FAFC")),
                FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
        }

        /// <summary>
        /// Centred, wrapping secondary text. The progress view keeps the returned block as its
        /// status line.
        /// </summary>
        private static TextBlock MakeSubtitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(ColorFromHex("#94A3B8")),
                FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
        }

        /// <summary>
        /// Small rounded label for the feature row; the WrapPanel moves chips to a new line when
        /// they do not fit.
        /// </summary>
        private static UIElement MakeChip(string text)
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(Color.FromArgb(40, 99, 102, 241)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(75, 129, 140, 248)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(4, 2, 4, 2)
            };
            chip.Child = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(ColorFromHex("#CBD5E1")),
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = 11
            };
            return chip;
        }

        /// <summary>
        /// Builds a clickable card with a label, a hint and a switch.
        /// </summary>
        private static UIElement MakeToggleCard(string label, string hint, bool initialState, Action<bool> onChanged)
        {
            // The card keeps its own copy of the state in this closure variable and reports every
            // change through onChanged. It never reads the caller's field again after it is
            // created.
            bool state = initialState;

            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(145, 15, 23, 42)),
                BorderBrush = new SolidColorBrush(ColorFromHex("#22283A")),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 14, 10),
                Cursor = Cursors.Hand
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel();
            var labelBlock = new TextBlock { Text = label, Foreground = new SolidColorBrush(ColorFromHex("#F1F5F9")), FontFamily = new FontFamily("Microsoft YaHei UI"), FontSize = 12.5, FontWeight = FontWeights.SemiBold };
            var hintBlock = new TextBlock { Text = hint, Foreground = new SolidColorBrush(ColorFromHex("#94A3B8")), FontFamily = new FontFamily("Microsoft YaHei UI"), FontSize = 10.5, Margin = new Thickness(0, 2, 10, 0) };
            textStack.Children.Add(labelBlock);
            textStack.Children.Add(hintBlock);

            var pill = new Border
            {
                Width = 42,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(2)
            };

            var knob = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = Brushes.White
            };

            // Sets the pill colour and knob position from state. It runs once for the initial look
            // and again after every click.
            Action syncVisual = delegate
            {
                pill.Background = state ? new SolidColorBrush(ColorFromHex("#4F46E5")) : new SolidColorBrush(ColorFromHex("#334155"));
                knob.HorizontalAlignment = state ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            };
            syncVisual();

            pill.Child = knob;

            Grid.SetColumn(textStack, 0);
            Grid.SetColumn(pill, 1);
            grid.Children.Add(textStack);
            grid.Children.Add(pill);
            card.Child = grid;

            // The whole card reacts to a left-button release, not only the switch. The visuals are
            // updated before the callback is told the new value.
            card.MouseLeftButtonUp += (_, __) =>
            {
                state = !state;
                syncVisual();
                onChanged(state);
            };

            return card;
        }

        /// <summary>
        /// Rounded pill button with a horizontal gradient. dangerGradient selects the red stops and
        /// red glow instead of the blue ones.
        /// </summary>
        private static Button MakePrimaryButton(string text, bool dangerGradient)
        {
            var btn = new Button
            {
                Content = text,
                Cursor = Cursors.Hand,
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(26, 11, 26, 11)
            };

            var gradient = new LinearGradientBrush();
            gradient.StartPoint = new Point(0, 0);
            gradient.EndPoint = new Point(1, 0);
            if (dangerGradient)
            {
                gradient.GradientStops.Add(new GradientStop(ColorFromHex("#E11D48"), 0.0));
                gradient.GradientStops.Add(new GradientStop(ColorFromHex("#F43F5E"), 1.0));
            }
            else
            {
                gradient.GradientStops.Add(new GradientStop(ColorFromHex("#4F46E5"), 0.0));
                gradient.GradientStops.Add(new GradientStop(ColorFromHex("#0EA5E9"), 1.0));
            }

            // A template built in code replaces the default button chrome. The border is named
            // "bd" so the trigger setter can target it by name.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(22));
            border.SetValue(Border.BackgroundProperty, gradient);
            border.SetValue(Border.PaddingProperty, new Thickness(24, 10, 24, 10));
            border.SetValue(Border.EffectProperty, new DropShadowEffect { Color = dangerGradient ? ColorFromHex("#F43F5E") : ColorFromHex("#4F46E5"), BlurRadius = 16, ShadowDepth = 2, Opacity = 0.45 });
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(cp);
            template.VisualTree = border;
            // On hover, the border is dimmed to 92% opacity.
            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.92, "bd"));
            template.Triggers.Add(trigger);

            btn.Template = template;
            return btn;
        }

        /// <summary>
        /// Outlined, translucent secondary button; fontSize varies by caller.
        /// </summary>
        private static Button MakeGhostButton(string text, double fontSize)
        {
            var btn = new Button
            {
                Content = text,
                Cursor = Cursors.Hand,
                Foreground = new SolidColorBrush(ColorFromHex("#CBD5E1")),
                FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
                FontSize = fontSize
            };

            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(95, 30, 41, 59)));
            border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(ColorFromHex("#334155")));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.PaddingProperty, new Thickness(12, 6, 12, 6));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(cp);
            template.VisualTree = border;

            // On hover, the background switches to the border colour, filling the button.
            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(ColorFromHex("#334155")), "bd"));
            template.Triggers.Add(trigger);

            btn.Template = template;
            return btn;
        }

        /// <summary>
        /// Round, transparent "✕" button for the header. It gets a translucent fill on hover.
        /// </summary>
        private static Button MakeCloseButton()
        {
            var btn = new Button
            {
                Content = "✕",
                Width = 28,
                Height = 28,
                Cursor = Cursors.Hand,
                Foreground = new SolidColorBrush(ColorFromHex("#94A3B8")),
                FontSize = 12
            };

            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(cp);
            template.VisualTree = border;

            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(140, 51, 65, 85)), "bd"));
            template.Triggers.Add(trigger);

            btn.Template = template;
            return btn;
        }

        /// <summary>
        /// ConvertFromString returns a boxed Color, which is unboxed here. An unparseable string
        /// makes the converter throw rather than return a default colour.
        /// </summary>
        private static Color ColorFromHex(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
    }
}
