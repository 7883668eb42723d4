/*
 * Shows a borderless, transparent, topmost splash window that holds a canvas with the cake image,
 * three blurred flame glows, the logo image and the subtitle image, all loaded from
 * Resources/Splash beside the executable. The constructor builds the visual tree and hooks Loaded.
 * On load the window activates and queues StartAnimation, which schedules two sounds, starts the
 * looping flame flicker and runs keyframe timelines on transform objects created with the window.
 * The logo lands at 1.08s, which is also when the cake thump and the slam sound begin. The
 * subtitle rises from 1.58s, the root fades from 2.83s, and a timer closes the window at 3.2s.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace VELSANOR;

/// <summary>
/// VELSANOR's splash presentation: a borderless, transparent cover that plays the
/// stamp animation and closes itself after 3.2s.
/// </summary>
public sealed class SplashWindow : Window
{
    /// <summary>
    /// Flame X positions are in unscaled art units and are multiplied by ArtScale, and several
    /// fixed offsets are multiples of it, such as 6.67 = 10 × ArtScale.
    /// </summary>
    private const double ArtScale = 0.667;
    /// <summary>
    /// The canvas and the cake image share this size; the window is 30 larger each way, so the
    /// centred canvas has a 15 px margin on every side.
    /// </summary>
    private const double CanvasW = 426.213;
    private const double CanvasH = 410.205;

    private readonly Grid _root = new();
    private readonly ScaleTransform _cakeScale = new(1, 1);
    private readonly TranslateTransform _cakeMove = new();
    /// <summary>
    /// These starting values equal the first keyframes of the logo drop (3.6 scale, -156.745 Y, -7
    /// degrees), so the logo already has its start pose before its animations begin at 0.28s.
    /// </summary>
    private readonly ScaleTransform _velsanorScale = new(3.6, 3.6);
    private readonly TranslateTransform _velsanorMove = new(0, -156.745);
    private readonly RotateTransform _velsanorRotate = new(-7);
    /// <summary>
    /// Like the logo, the subtitle starts at the first values of its rise (0.78 scale, 76.705 Y,
    /// which is 115 × ArtScale).
    /// </summary>
    private readonly ScaleTransform _subScale = new(0.78, 0.78);
    private readonly TranslateTransform _subMove = new(0, 76.705);
    /// <summary>
    /// Its interval and Tick handler are set only in StartAnimation.
    /// </summary>
    private readonly DispatcherTimer _closeTimer = new();
    private readonly Ellipse[] _flameGlows = new Ellipse[3];
    /// <summary>
    /// Assigned in BuildVisualTree, which the constructor runs, so these are set before any
    /// animation code reads them.
    /// </summary>
    private Image _velsanor = null!, _subtitle = null!;

    public SplashWindow()
    {
        Title = "VELSANOR";
        Width = CanvasW + 30;
        Height = CanvasH + 30;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF only allows a transparent window when WindowStyle is None, so WindowStyle must be
        // set to None first.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        BuildVisualTree();
        Content = _root;
        // Animations wait for Loaded, so their timing starts once the window is shown and not
        // while it is still being built.
        Loaded += OnLoaded;
    }

    private void BuildVisualTree()
    {
        var canvas = new Canvas { Width = CanvasW, Height = CanvasH, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _root.Background = Brushes.Transparent;
        _root.Children.Add(canvas);

        // The pivot at (.5, .55) is about 225.6 px down the 410.205 px canvas, so the squash and
        // stretch during the landing happen around a point just below the centre.
        var cakeGroup = new Grid
        {
            Width = CanvasW,
            Height = CanvasH,
            RenderTransformOrigin = new Point(.5, .55),
            RenderTransform = new TransformGroup { Children = { _cakeScale, _cakeMove } }
        };
        cakeGroup.Children.Add(MakeImage("cake.png", CanvasW, CanvasH));
        canvas.Children.Add(cakeGroup);

        // Each X is the centre of a glow in art units; subtracting 36, half the 72-unit glow
        // width, gives the left edge, e.g. (180 − 36) × 0.667 = 96.048.
        var flameXs = new[] { 180.0, 312.0, 450.0 };
        for (var i = 0; i < 3; i++)
        {
            // Width 48.024 and height 61.364 are 72 and 92 art units × ArtScale. Each glow gets
            // its own ScaleTransform, which StartAnimation finds again through a pattern match to
            // pulse it.
            var flame = new Ellipse
            {
                Width = 48.024,
                Height = 61.364,
                Fill = new RadialGradientBrush(
                    Color.FromArgb(165, 255, 214, 72),
                    Color.FromArgb(0, 255, 120, 0)),
                Opacity = .18,
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(.5, .65),
                RenderTransform = new ScaleTransform(1, 1),
                Effect = new BlurEffect { Radius = 9 }
            };
            Canvas.SetLeft(flame, (flameXs[i] - 36) * ArtScale);
            Canvas.SetTop(flame, 29.348);
            canvas.Children.Add(flame);
            _flameGlows[i] = flame;
        }

        // The size and position are art units × ArtScale, e.g. 360 × 0.667 = 240.12 wide and 140 ×
        // 0.667 = 93.38 from the left.
        _velsanor = MakeImage("velsanor.png", 240.12, 86.71);
        _velsanor.Opacity = 0;
        _velsanor.RenderTransformOrigin = new Point(.5, .55);
        // Transforms apply as scale, then rotate, then translate, so the Y offset animated on
        // _velsanorMove stays in canvas pixels and is neither scaled by 3.6 nor rotated.
        _velsanor.RenderTransform = new TransformGroup { Children = { _velsanorScale, _velsanorRotate, _velsanorMove } };
        Canvas.SetLeft(_velsanor, 93.38);
        Canvas.SetTop(_velsanor, 158.746);
        canvas.Children.Add(_velsanor);

        // These are also scaled art units: 523 × 0.667 = 348.841 wide, placed at 58 and 405 units.
        _subtitle = MakeImage("subtitle.png", 348.841, 33.35);
        _subtitle.Opacity = 0;
        _subtitle.RenderTransformOrigin = new Point(.5, .5);
        _subtitle.RenderTransform = new TransformGroup { Children = { _subScale, _subMove } };
        Canvas.SetLeft(_subtitle, 38.686);
        Canvas.SetTop(_subtitle, 270.135);
        canvas.Children.Add(_subtitle);
    }

    /// <summary>
    /// The path resolves against the application base directory, and a missing file throws
    /// FileNotFoundException out of the constructor. OnLoad caching reads the whole file during
    /// EndInit, and Fill stretches the bitmap to the given size whatever its pixel dimensions.
    /// </summary>
    private static Image MakeImage(string fileName, double width, double height)
    {
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "Splash", fileName);
        if (!System.IO.File.Exists(path))
        {
            throw new System.IO.FileNotFoundException("Required splash asset was not found.", path);
        }

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return new Image { Source = bitmap, Width = width, Height = height, Stretch = Stretch.Fill };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Dispatching at Loaded priority lets queued work of higher priority, such as rendering,
        // run before the animations start.
        Activate();
        Dispatcher.BeginInvoke(new Action(StartAnimation), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Builds a from/to animation that waits begin seconds and holds its end value, e.g. Anim(0, 1,
    /// .28, .08) fades the logo in between 0.28s and 0.36s.
    /// </summary>
    private static DoubleAnimation Anim(double from, double to, double begin, double duration,
        EasingFunctionBase? easing = null) => new(from, to, TimeSpan.FromSeconds(duration))
        {
            BeginTime = TimeSpan.FromSeconds(begin),
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        };

    /// <summary>
    /// With no ease the segment into this frame is linear; with one, that easing shapes only this
    /// segment. Seconds count from the animation's own BeginTime.
    /// </summary>
    private static void AddFrame(DoubleAnimationUsingKeyFrames a, double value, double seconds, EasingFunctionBase? ease = null)
    {
        if (ease is null)
        {
            a.KeyFrames.Add(new LinearDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds))));
            return;
        }

        a.KeyFrames.Add(new EasingDoubleKeyFrame(
            value,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds)),
            ease));
    }

    /// <summary>
    /// Each call makes its own one-shot timer; the delay counts from the moment of the call, which
    /// StartAnimation makes at the same instant it starts the animations. A missing file is skipped
    /// in silence.
    /// </summary>
    private void PlaySoundAt(string fileName, double seconds)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // The handler is declared first so the lambda can unsubscribe itself, and stopping the
        // timer ensures it fires only once.
        EventHandler? handler = null;
        handler = (_, _) =>
        {
            timer.Stop();
            timer.Tick -= handler;
            try
            {
                var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "Splash", fileName);
                if (!System.IO.File.Exists(path))
                {
                    return;
                }

                var player = new System.Windows.Media.MediaPlayer();
                player.MediaEnded += delegate { player.Close(); };
                player.MediaFailed += delegate { player.Close(); };
                player.Open(new Uri(path, UriKind.Absolute));
                // The slam plays at 0.80 volume and any other file at 0.48.
                player.Volume = fileName == "velsanor_slam.wav" ? .80 : .48;
                player.Play();
            }
            catch (Exception)
            {
                // The visual splash is the launch success signal; an unavailable
                // media backend must not block VELSANOR startup.
            }
        };
        timer.Tick += handler;
        timer.Start();
    }

    private void StartAnimation()
    {
        // 1.08s is the logo's landing (0.28 + 0.80), and 1.86s is when the subtitle reaches its
        // highest overshoot (1.58 + 0.28).
        PlaySoundAt("velsanor_slam.wav", 1.08);
        PlaySoundAt("subtitle_thunk.wav", 1.86);

        for (var i = 0; i < _flameGlows.Length; i++)
        {
            var flame = _flameGlows[i];
            var opacity = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            // Phase shifts the values and times per glow: glow 2 (phase .07) runs .20, .35, .20,
            // .43, .23, .36. Its loop lasts .61s against .54s and .575s for the others, so the
            // three flickers drift apart.
            var phase = i * .035;
            AddFrame(opacity, .13 + phase, 0);
            AddFrame(opacity, .42 - phase, .10 + phase);
            AddFrame(opacity, .20, .19 + phase);
            AddFrame(opacity, .50 - phase, .30 + phase);
            AddFrame(opacity, .16 + phase, .42 + phase);
            AddFrame(opacity, .36, .54 + phase);
            flame.BeginAnimation(OpacityProperty, opacity);

            // The ScaleX half-periods are .16, .185 and .21s and the ScaleY ones .13, .16 and
            // .19s, so each glow stretches unevenly.
            if (flame.RenderTransform is ScaleTransform scale)
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(.88, 1.12, TimeSpan.FromSeconds(.16 + i * .025))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                });
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(.92, 1.18, TimeSpan.FromSeconds(.13 + i * .03))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                });
            }
        }

        // Logo drop: appears at 0.28s, lands and settles by 1.44s.
        _velsanor.BeginAnimation(OpacityProperty, Anim(0, 1, .28, .08));
        // One keyframe set drives both axes through a clone, giving a uniform shrink from 3.6 to a
        // .94 undershoot at .88, then a settle at 1.0 by 1.16 (1.44s overall).
        var scaleY = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromSeconds(.28)
        };
        AddFrame(scaleY, 3.6, 0);
        AddFrame(scaleY, 3.25, .10);
        AddFrame(scaleY, 2.90, .20);
        AddFrame(scaleY, 2.52, .30);
        AddFrame(scaleY, 2.15, .40);
        AddFrame(scaleY, 1.80, .50);
        AddFrame(scaleY, 1.50, .60);
        AddFrame(scaleY, 1.25, .70);
        AddFrame(scaleY, 1.06, .80);
        AddFrame(scaleY, .94, .88);
        AddFrame(scaleY, 1.035, .98);
        AddFrame(scaleY, .99, 1.08);
        AddFrame(scaleY, 1.00, 1.16);
        _velsanorScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleY);
        _velsanorScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY.Clone());

        // Y reaches 0 at .80, the landing, then bounces by 10, −5 and 2 × ArtScale before it
        // settles; the start, −156.745, is −235 × ArtScale.
        var y = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromSeconds(.28)
        };
        AddFrame(y, -156.745, 0);
        AddFrame(y, -145.406, .10);
        AddFrame(y, -132.066, .20);
        AddFrame(y, -116.058, .30);
        AddFrame(y, -97.382, .40);
        AddFrame(y, -77.372, .50);
        AddFrame(y, -56.028, .60);
        AddFrame(y, -34.684, .70);
        AddFrame(y, 0, .80);
        AddFrame(y, 6.67, .88);
        AddFrame(y, -3.335, .98);
        AddFrame(y, 1.334, 1.08);
        AddFrame(y, 0, 1.16);
        _velsanorMove.BeginAnimation(TranslateTransform.YProperty, y);

        // The tilt unwinds from −7 degrees, overshoots to +1 at .60, then swings smaller each time
        // until it reaches 0 when scale and Y settle.
        var rotation = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromSeconds(.28)
        };
        AddFrame(rotation, -7, 0);
        AddFrame(rotation, -5.5, .15);
        AddFrame(rotation, -3.5, .30);
        AddFrame(rotation, -1.5, .45);
        AddFrame(rotation, 1, .60);
        AddFrame(rotation, -.7, .80);
        AddFrame(rotation, .5, .98);
        AddFrame(rotation, 0, 1.16);
        _velsanorRotate.BeginAnimation(RotateTransform.AngleProperty, rotation);

        // Cake hard-thunk contact and one small residual landing wobble.
        var cakeMove = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromSeconds(1.08)
        };
        // Contact begins at 1.08s, the logo's landing, and the 8.004 peak is 12 × ArtScale
        // pixels downward.
        AddFrame(cakeMove, 0, 0);
        AddFrame(cakeMove, 6.003, .055);
        AddFrame(cakeMove, 8.004, .10);
        AddFrame(cakeMove, -2.668, .18);
        AddFrame(cakeMove, 1.334, .27);
        AddFrame(cakeMove, 0, .38);
        _cakeMove.BeginAnimation(TranslateTransform.YProperty, cakeMove);

        // The vertical squash to .955 is paired with a horizontal widening to 1.018 at the same
        // .075 mark.
        var cakeScaleY = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromSeconds(1.08)
        };
        AddFrame(cakeScaleY, 1, 0);
        AddFrame(cakeScaleY, .955, .075);
        AddFrame(cakeScaleY, 1.025, .18);
        AddFrame(cakeScaleY, .992, .28);
        AddFrame(cakeScaleY, 1, .38);
        _cakeScale.BeginAnimation(ScaleTransform.ScaleYProperty, cakeScaleY);

        var cakeScaleX = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromSeconds(1.08)
        };
        AddFrame(cakeScaleX, 1, 0);
        AddFrame(cakeScaleX, 1.018, .075);
        AddFrame(cakeScaleX, .992, .18);
        AddFrame(cakeScaleX, 1.00, .38);
        _cakeScale.BeginAnimation(ScaleTransform.ScaleXProperty, cakeScaleX);

        // Subtitle rises into place under the logo from 1.58s.
        _subtitle.BeginAnimation(OpacityProperty, Anim(0, 1, 1.58, .10));
        // Only the first two segments are eased (quadratic, then cubic ease-out); the small
        // bounces after them are linear.
        var subY = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromSeconds(1.58) };
        AddFrame(subY, 76.705, 0);
        AddFrame(subY, 34.684, .14, new QuadraticEase { EasingMode = EasingMode.EaseOut });
        AddFrame(subY, -4.669, .28, new PowerEase { Power = 3, EasingMode = EasingMode.EaseOut });
        AddFrame(subY, 2.668, .38);
        AddFrame(subY, -0.667, .48);
        AddFrame(subY, 0, .58);
        _subMove.BeginAnimation(TranslateTransform.YProperty, subY);

        // The clone gives Y the same keyframes, so the subtitle grows uniformly, overshooting to
        // 1.06.
        var subScaleX = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromSeconds(1.58) };
        AddFrame(subScaleX, .78, 0);
        AddFrame(subScaleX, 1.06, .28);
        AddFrame(subScaleX, .98, .40);
        AddFrame(subScaleX, 1.0, .58);
        _subScale.BeginAnimation(ScaleTransform.ScaleXProperty, subScaleX);
        _subScale.BeginAnimation(ScaleTransform.ScaleYProperty, subScaleX.Clone());

        // Completed artwork fades as one unit before closing at 3.2s.
        _root.BeginAnimation(OpacityProperty, Anim(1, 0, 2.83, .30, new QuadraticEase { EasingMode = EasingMode.EaseIn }));

        // The fade ends at 3.13s, so the window is already invisible when the timer closes it.
        _closeTimer.Interval = TimeSpan.FromSeconds(3.20);
        _closeTimer.Tick += (_, _) =>
        {
            // Stopping first keeps Close from running on a later tick.
            _closeTimer.Stop();
            Close();
        };
        _closeTimer.Start();
    }
}
