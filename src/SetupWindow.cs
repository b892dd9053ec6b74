/*
 * Shows a WPF setup window that either runs a background download-and-launch loop or, when a
 * preview output path is set, renders one fixed frame of itself to a PNG and closes. The layout is
 * parsed from an inline XAML string, and its named elements are pulled into fields.
 * ContentRendered chooses between the two modes. The worker thread posts progress to the UI
 * through the dispatcher; on failure it shows the error banner and blocks on a manual-reset event
 * until Retry, Cancel or window closing sets it. The volatile flags are shared between the UI
 * thread and the worker, and ExitCode ends as 0 only on a successful path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace IxneVio.EmTroLy.Setup
{
    /// <summary>
    /// Bootstrap shell: live status and progress, embedded brand assets,
    /// inline error banner with retry, and optional preview capture.
    /// </summary>
    internal sealed class SetupWindow : Window
    {
        /// <summary>Inner layout: top pill, status and progress, error banner, actions row.</summary>
        private const string WindowContentXaml =
@"
<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Margin='16'
        Background='#FFFFFF'
        BorderBrush='#E2E8F0'
        BorderThickness='1'
        CornerRadius='14'
        Padding='24,20'>
  <Border.Resources>
    <Style x:Key='PrimaryActionBtn' TargetType='Button'>
      <Setter Property='Background' Value='#2563EB'/>
      <Setter Property='Foreground' Value='#FFFFFF'/>
      <Setter Property='FontFamily' Value='Segoe UI'/>
      <Setter Property='FontSize' Value='13'/>
      <Setter Property='FontWeight' Value='SemiBold'/>
      <Setter Property='Height' Value='36'/>
      <Setter Property='Padding' Value='18,0'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='BorderThickness' Value='0'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='8' Padding='{TemplateBinding Padding}'>
              <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'>
                <Setter TargetName='bd' Property='Background' Value='#1D4ED8'/>
              </Trigger>
              <Trigger Property='IsEnabled' Value='False'>
                <Setter TargetName='bd' Property='Opacity' Value='0.5'/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key='SecondaryActionBtn' TargetType='Button'>
      <Setter Property='Background' Value='#FFFFFF'/>
      <Setter Property='Foreground' Value='#334155'/>
      <Setter Property='BorderBrush' Value='#CBD5E1'/>
      <Setter Property='BorderThickness' Value='1'/>
      <Setter Property='FontFamily' Value='Segoe UI'/>
      <Setter Property='FontSize' Value='13'/>
      <Setter Property='FontWeight' Value='SemiBold'/>
      <Setter Property='Height' Value='36'/>
      <Setter Property='MinWidth' Value='92'/>
      <Setter Property='Padding' Value='16,0'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8' Padding='{TemplateBinding Padding}'>
              <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'>
                <Setter TargetName='bd' Property='Background' Value='#F8FAFC'/>
                <Setter TargetName='bd' Property='BorderBrush' Value='#94A3B8'/>
              </Trigger>
              <Trigger Property='IsEnabled' Value='False'>
                <Setter TargetName='bd' Property='Opacity' Value='0.45'/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
  </Border.Resources>

  <StackPanel>
    <!-- Top Brand Logo & Official Security Pill -->
    <DockPanel Margin='0,0,0,14'>
      <Border DockPanel.Dock='Right'
              Background='#ECFDF5'
              BorderBrush='#A7F3D0'
              BorderThickness='1'
              CornerRadius='12'
              Padding='10,4'
              VerticalAlignment='Center'>
        <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
          <Ellipse Width='7' Height='7' Fill='#10B981' VerticalAlignment='Center' Margin='0,0,6,0'/>
          <TextBlock Text='Xác thực SHA-256' FontSize='11.5' FontWeight='Bold' Foreground='#065F46' VerticalAlignment='Center'/>
        </StackPanel>
      </Border>
      <Border x:Name='BrandLogoHost'
              Background='#F8FAFC'
              BorderBrush='#E2E8F0'
              BorderThickness='1'
              CornerRadius='8'
              Padding='10,5'
              HorizontalAlignment='Left'
              VerticalAlignment='Center'>
        <Image x:Name='BrandLogoImage' Height='28' Stretch='Uniform' RenderOptions.BitmapScalingMode='HighQuality'/>
      </Border>
    </DockPanel>

    <!-- Title & Subtitle -->
    <TextBlock Text='Em Trợ Lý — Bộ Cài Đặt Chính Thức'
               FontSize='17.5'
               FontWeight='Bold'
               Foreground='#0F172A'
               TextWrapping='Wrap'/>
    <TextBlock Text='Tự động kiểm tra, tải phiên bản mới nhất và mở giao diện quản lý trọn gói'
               FontSize='12.5'
               Foreground='#64748B'
               Margin='0,4,0,0'
               TextWrapping='Wrap'/>

    <Border Height='1' Background='#F1F5F9' Margin='0,14,0,14'/>

    <!-- Live Status Message + Percentage Pill -->
    <Grid Margin='0,0,0,10'>
      <Grid.ColumnDefinitions>
        <ColumnDefinition Width='*'/>
        <ColumnDefinition Width='Auto'/>
      </Grid.ColumnDefinitions>
      <TextBlock x:Name='StatusText'
                 Grid.Column='0'
                 Text='Đang kết nối máy chủ phát hành chính thức...'
                 FontSize='13'
                 FontWeight='SemiBold'
                 Foreground='#1E293B'
                 LineHeight='19'
                 TextWrapping='Wrap'
                 VerticalAlignment='Center'/>
      <Border x:Name='PercentPill'
              Grid.Column='1'
              Background='#EFF6FF'
              BorderBrush='#BFDBFE'
              BorderThickness='1'
              CornerRadius='8'
              Padding='10,3'
              Margin='12,0,0,0'
              VerticalAlignment='Top'>
        <TextBlock x:Name='PercentText'
                   Text='5%'
                   FontSize='12'
                   FontWeight='Bold'
                   Foreground='#1D4ED8'/>
      </Border>
    </Grid>

    <!-- Smooth Rounded Progress Track & Indicator -->
    <Border x:Name='ProgressTrack'
            Height='10'
            Background='#DBEAFE'
            CornerRadius='5'
            ClipToBounds='True'>
      <Border x:Name='ProgressFill'
              HorizontalAlignment='Left'
              Height='10'
              Width='24'
              Background='#2563EB'
              CornerRadius='5'/>
    </Border>

    <!-- Inline Error Banner -->
    <Border x:Name='ErrorBanner'
            Background='#FEF2F2'
            BorderBrush='#FECACA'
            BorderThickness='1'
            CornerRadius='10'
            Padding='13,10'
            Margin='0,12,0,0'
            Visibility='Collapsed'>
      <TextBlock x:Name='ErrorText'
                 Text=''
                 FontSize='12.5'
                 Foreground='#B91C1C'
                 LineHeight='18'
                 TextWrapping='Wrap'/>
    </Border>

    <!-- Footer Hint & Action Buttons -->
    <DockPanel Margin='0,16,0,0'>
      <StackPanel DockPanel.Dock='Right' Orientation='Horizontal' VerticalAlignment='Center'>
        <Button x:Name='RetryButton'
                Style='{StaticResource PrimaryActionBtn}'
                Content='Thử lại ngay'
                Margin='0,0,8,0'
                Visibility='Collapsed'/>
        <Button x:Name='CancelButton'
                Style='{StaticResource SecondaryActionBtn}'
                Content='Hủy'/>
      </StackPanel>
      <TextBlock x:Name='FooterHint'
                 Text='An toàn tuyệt đối · Giữ nguyên dữ liệu trên máy'
                 FontSize='11.5'
                 Foreground='#94A3B8'
                 VerticalAlignment='Center'
                 Margin='0,0,12,0'
                 TextWrapping='Wrap'/>
    </DockPanel>
  </StackPanel>
</Border>";

        /// <summary>
        /// Read for RenderPreviewFile and DownloadOnly, and passed whole to
        /// Program.DownloadAndVerifyInstaller on every attempt.
        /// </summary>
        private readonly BootstrapOptions _options;
        private readonly TextBlock _statusText;
        private readonly Border _percentPill;
        private readonly TextBlock _percentText;
        private readonly Border _progressTrack;
        private readonly Border _progressFill;
        private readonly Border _errorBanner;
        private readonly TextBlock _errorText;
        private readonly Button _retryButton;
        private readonly Button _cancelButton;
        /// <summary>
        /// Manual-reset gate the worker waits on after a failure; Retry, Cancel and Closing each
        /// set it, and the worker resets it before it waits again.
        /// </summary>
        private readonly ManualResetEvent _retrySignal;

        /// <summary>
        /// Written on the UI thread and polled by the worker; volatile so each thread sees the
        /// other's writes without locking.
        /// </summary>
        private volatile bool _cancelled;
        private volatile bool _finished;
        private volatile bool _waitingForRetry;
        /// <summary>
        /// Last clamped percentage (0 to 100); kept so RefreshProgressBarWidth can recompute the
        /// fill whenever the track is resized.
        /// </summary>
        private int _currentPercent;

        /// <summary>
        /// Starts at 1, so a window closed by the user or by a failure reports 1 unless a success
        /// path has set 0.
        /// </summary>
        public int ExitCode;

        public SetupWindow(BootstrapOptions options)
        {
            _retrySignal = new ManualResetEvent(false);
            // Matches the 5% shown by the XAML, so the first width refresh agrees with the pill
            // text.
            _currentPercent = 5;
            ExitCode = 1;

            _options = options;
            Title = "Em Trợ Lý — Anh Lập Trình";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BrushFromHex("#F1F5F9");
            FontFamily = new FontFamily("Segoe UI");
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

            TryLoadWindowIcon();
            // The cast and the FindName lookups below depend on the root being a Border and on the
            // x:Name values in WindowContentXaml; renaming one there makes the matching cast fail
            // or the field null.
            var root = (Border)XamlReader.Parse(WindowContentXaml);
            Content = root;

            var brandLogoHost = (Border)root.FindName("BrandLogoHost");
            var brandLogoImage = (Image)root.FindName("BrandLogoImage");
            _statusText = (TextBlock)root.FindName("StatusText");
            _percentPill = (Border)root.FindName("PercentPill");
            _percentText = (TextBlock)root.FindName("PercentText");
            _progressTrack = (Border)root.FindName("ProgressTrack");
            _progressFill = (Border)root.FindName("ProgressFill");
            _errorBanner = (Border)root.FindName("ErrorBanner");
            _errorText = (TextBlock)root.FindName("ErrorText");
            _retryButton = (Button)root.FindName("RetryButton");
            _cancelButton = (Button)root.FindName("CancelButton");

            // A missing or undecodable embedded logo hides its whole framed host, so no empty
            // bordered box is left in the header.
            if (!TryLoadEmbeddedBrandLogo(brandLogoImage) && brandLogoHost != null)
            {
                brandLogoHost.Visibility = Visibility.Collapsed;
            }

            // ActualWidth is 0 until layout runs, so the fill is recomputed whenever the track
            // gets or changes its real size.
            _progressTrack.SizeChanged += (s, e) => RefreshProgressBarWidth();

            // Only acts while the worker is blocked after a failure and the user has not
            // cancelled, so stray clicks cannot release the gate early. It resets the error
            // visuals, shows 8% in the in-progress colours and then sets the signal, which makes
            // the worker loop back for another attempt.
            _retryButton.Click += (s, e) =>
            {
                if (!_waitingForRetry || _cancelled)
                {
                    return;
                }

                _waitingForRetry = false;
                _errorBanner.Visibility = Visibility.Collapsed;
                _retryButton.Visibility = Visibility.Collapsed;
                _cancelButton.Content = "Hủy";
                ApplyProgressVisual("Đang thử kết nối lại máy chủ GitHub...", 8, false);
                _retrySignal.Set();
            };

            // Disables both buttons and sets the signal so a worker blocked after a failure wakes
            // and sees the cancellation. While a download is running the window stays open until
            // the worker notices _cancelled and closes it itself.
            _cancelButton.Click += (s, e) =>
            {
                _cancelled = true;
                _cancelButton.IsEnabled = false;
                _retryButton.IsEnabled = false;
                _statusText.Text = "Đang đóng...";
                _retrySignal.Set();
                // When the worker is waiting after an error it is not downloading, so the window
                // can close at once.
                if (_waitingForRetry)
                {
                    Close();
                }
            };

            // Starts the chosen mode only after the first render, so the preview capture and
            // progress updates find a laid-out window.
            ContentRendered += (s, e) =>
            {
                RefreshProgressBarWidth();
                if (!string.IsNullOrWhiteSpace(_options.RenderPreviewFile))
                {
                    RunPreviewCapture(_options.RenderPreviewFile);
                }
                else
                {
                    StartWorker();
                }
            };

            // Closing through the title bar during a download counts as a cancel: the flag stops
            // the loop and the signal frees a worker waiting for retry. Once _finished or
            // _cancelled is already set this does nothing.
            Closing += (s, e) =>
            {
                if (!_finished && !_cancelled)
                {
                    _cancelled = true;
                    _retrySignal.Set();
                }
            };
        }

        /// <summary>
        /// Any failure in finding or converting the icon is swallowed, leaving the window's default
        /// icon; an empty assembly location is skipped.
        /// </summary>
        private void TryLoadWindowIcon()
        {
            try
            {
                var exePath = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                {
                    Icon = CreateIconFromExe(exePath);
                }
            }
            catch { }
        }

        private static ImageSource CreateIconFromExe(string exePath)
        {
            // Returns null when no icon can be taken from the file, and the using block disposes
            // the System.Drawing icon after conversion.
            using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath))
            {
                return icon == null ? null : System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
        }

        /// <summary>
        /// Returns true only when the manifest resource named EmTroLyLogo.png exists and decodes;
        /// the caller uses false to hide the logo host.
        /// </summary>
        private static bool TryLoadEmbeddedBrandLogo(Image target)
        {
            if (target == null)
            {
                return false;
            }

            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EmTroLyLogo.png"))
                {
                    if (stream == null)
                    {
                        return false;
                    }

                    // The resource is copied into memory and loaded with OnLoad caching, which
                    // decodes the image fully during EndInit, so the buffer can be disposed right
                    // afterwards.
                    var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    buffer.Position = 0;

                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = buffer;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only before it is assigned as the image
                    // source.
                    bitmap.Freeze();
                    buffer.Dispose();

                    target.Source = bitmap;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each call parses the hex text and returns a new brush, frozen where possible; the
        /// progress methods call it on every update instead of caching brushes.
        /// </summary>
        private static SolidColorBrush BrushFromHex(string hex)
        {
            var brush = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
            if (brush != null && brush.CanFreeze)
            {
                brush.Freeze();
            }
            return brush;
        }

        /// <summary>
        /// The fill width is the track width times the clamped percentage, floored at 12 units so
        /// the rounded end stays visible. Example: a 440-wide track at 68% gives 299.2, and at 1%
        /// gives 4.4, which is raised to 12. At 0% the fill is emptied.
        /// </summary>
        private void RefreshProgressBarWidth()
        {
            var trackWidth = _progressTrack.ActualWidth;
            if (trackWidth <= 0)
            {
                return;
            }

            int targetPct = Math.Max(0, Math.Min(100, _currentPercent));
            if (targetPct <= 0)
            {
                _progressFill.Width = 0;
                return;
            }

            _progressFill.Width = Math.Max(12.0, trackWidth * targetPct / 100.0);
        }

        /// <summary>
        /// Must run on the UI thread. Clamps the percent (150 becomes 100), updates the status and
        /// pill text, then picks green when isSuccess is set or the value reaches 100, otherwise
        /// blue, before resizing the fill.
        /// </summary>
        private void ApplyProgressVisual(string message, int percent, bool isSuccess)
        {
            _currentPercent = Math.Max(0, Math.Min(100, percent));
            _statusText.Text = message;
            _percentText.Text = _currentPercent.ToString() + "%";

            if (isSuccess || _currentPercent >= 100)
            {
                _progressFill.Background = BrushFromHex("#10B981");
                _percentPill.Background = BrushFromHex("#ECFDF5");
                _percentPill.BorderBrush = BrushFromHex("#A7F3D0");
                _percentText.Foreground = BrushFromHex("#065F46");
            }
            else
            {
                _progressFill.Background = BrushFromHex("#2563EB");
                _percentPill.Background = BrushFromHex("#EFF6FF");
                _percentPill.BorderBrush = BrushFromHex("#BFDBFE");
                _percentText.Foreground = BrushFromHex("#1D4ED8");
            }

            RefreshProgressBarWidth();
        }

        /// <summary>
        /// Preview mode: shows a fixed 68% frame, waits 220 ms on a one-shot dispatcher timer so
        /// layout and rendering settle, then writes the card to a PNG and closes. The download
        /// worker is never started in this mode.
        /// </summary>
        private void RunPreviewCapture(string outputPath)
        {
            ApplyProgressVisual("Đang tải bộ cài Em Trợ Lý v2026.11.24.5 (1.5 / 2.2 MB)...", 68, false);
            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(220);
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                try
                {
                    UpdateLayout();
                    // The card's ActualWidth and ActualHeight exclude its 16-unit margin, so 32 is
                    // added to draw that border back around it. Example: a 470×320 card at a DPI
                    // scale of 1.5 gives a 753×528 pixel bitmap.
                    var card = (FrameworkElement)Content;
                    var dpi = VisualTreeHelper.GetDpi(this);
                    var w = Math.Max(1, (int)Math.Round((card.ActualWidth + 32) * dpi.DpiScaleX));
                    var h = Math.Max(1, (int)Math.Round((card.ActualHeight + 32) * dpi.DpiScaleY));

                    var backdrop = new DrawingVisual();
                    using (var dc = backdrop.RenderOpen())
                    {
                        // The window background is painted first, then the card is drawn through a
                        // VisualBrush offset by 16 units so it sits centred on that backdrop.
                        dc.DrawRectangle(Background, null, new System.Windows.Rect(0, 0, card.ActualWidth + 32, card.ActualHeight + 32));
                        var brush = new VisualBrush(card) { Stretch = Stretch.None };
                        dc.DrawRectangle(brush, null, new System.Windows.Rect(16, 16, card.ActualWidth, card.ActualHeight));
                    }

                    var rtb = new RenderTargetBitmap(w, h, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                    rtb.Render(backdrop);

                    // The output folder is created when needed, and FileMode.Create overwrites an
                    // existing file.
                    var fullPath = Path.GetFullPath(outputPath);
                    var dir = Path.GetDirectoryName(fullPath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(rtb));
                    using (var stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
                    {
                        encoder.Save(stream);
                    }

                    // Exit code 0 only after the PNG is saved; any failure writes its message to
                    // standard error and leaves 1. The window closes in both cases.
                    ExitCode = 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    ExitCode = 1;
                }

                // Setting _finished before Close keeps the Closing handler from treating this as a
                // cancel.
                _finished = true;
                Close();
            };
            timer.Start();
        }

        private void StartWorker()
        {
            var thread = new Thread(RunDownloadLoop);
            // A background thread does not keep the process alive once the window has closed.
            thread.IsBackground = true;
            thread.Name = "EmTroLyBootstrapWorker";
            thread.Start();
        }

        /// <summary>
        /// Runs on the worker thread. Each pass calls Program.DownloadAndVerifyInstaller with the
        /// options, the progress callback and a cancellation check; on success it launches the
        /// installer unless DownloadOnly is set, then closes with exit code 0. Every exit path sets
        /// _finished and closes through the dispatcher, because the window cannot be touched from
        /// this thread.
        /// </summary>
        private void RunDownloadLoop()
        {
            while (!_cancelled)
            {
                try
                {
                    var path = Program.DownloadAndVerifyInstaller(
                        _options,
                        UpdateProgressSafe,
                        () => _cancelled);

                    // A short pause before the final cancellation check; a cancel that arrives
                    // during the download or this pause ends the run without launching.
                    Thread.Sleep(280);
                    if (_cancelled)
                    {
                        throw new OperationCanceledException();
                    }
                    if (!_options.DownloadOnly)
                    {
                        Program.LaunchInstaller(path);
                    }

                    ExitCode = 0;
                    _finished = true;
                    Dispatcher.BeginInvoke(new Action(() => Close()));
                    return;
                }
                catch (OperationCanceledException)
                {
                    ExitCode = 1;
                    _finished = true;
                    Dispatcher.BeginInvoke(new Action(() => Close()));
                    return;
                }
                catch (Exception ex)
                {
                    // Any exception raised after the user cancelled is treated as a cancellation,
                    // not shown as an error.
                    if (_cancelled)
                    {
                        ExitCode = 1;
                        _finished = true;
                        Dispatcher.BeginInvoke(new Action(() => Close()));
                        return;
                    }

                    var friendly = Program.FormatFriendlyErrorMessage(ex);
                    // The gate is reset before _waitingForRetry is raised, so a signal set by an
                    // earlier retry cannot let the following WaitOne pass straight through.
                    _retrySignal.Reset();
                    _waitingForRetry = true;

                    // Invoke blocks until the error state is on screen, so the banner, Retry and
                    // Close buttons are visible before the worker waits.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        _statusText.Text = "Chưa tải được bộ cài tự động";
                        _progressFill.Background = BrushFromHex("#EF4444");
                        _percentPill.Background = BrushFromHex("#FEF2F2");
                        _percentPill.BorderBrush = BrushFromHex("#FECACA");
                        _percentText.Foreground = BrushFromHex("#B91C1C");
                        _percentText.Text = "Tạm dừng";
                        _errorText.Text = friendly;
                        _errorBanner.Visibility = Visibility.Visible;
                        _retryButton.Visibility = Visibility.Visible;
                        _retryButton.IsEnabled = true;
                        _cancelButton.Content = "Đóng";
                        _cancelButton.IsEnabled = true;
                    }));

                    // Blocks until Retry, Cancel or Closing sets the signal; only Retry leaves
                    // _cancelled false, and that case loops back for a new attempt.
                    _retrySignal.WaitOne();
                    _waitingForRetry = false;

                    if (_cancelled)
                    {
                        ExitCode = 1;
                        _finished = true;
                        Dispatcher.BeginInvoke(new Action(() => Close()));
                        return;
                    }

                    continue;
                }
            }
        }

        /// <summary>
        /// Progress callback called from the worker thread. BeginInvoke posts the update without
        /// blocking the download. Updates that reach the UI after _finished is set are dropped so
        /// they cannot overwrite the final state. A percent of 100 or more is drawn in the success
        /// colours, and exceptions from posting are swallowed so the worker continues.
        /// </summary>
        private void UpdateProgressSafe(string text, int percent)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_finished)
                    {
                        ApplyProgressVisual(text, percent, percent >= 100);
                    }
                }));
            }
            catch { }
        }
    }
}
