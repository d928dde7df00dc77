using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace SynoNia.Views;

/// <summary>
/// The startup window: one progress bar that never goes backwards and fills to 100% before
/// the window closes.
/// </summary>
public partial class SplashWindow : Window
{
    private double _percent;
    private bool _drawing;

    public SplashWindow(string title)
    {
        InitializeComponent();
        TitleText.Text = title;
    }

    /// <summary>
    /// Shows the text and advances the bar to at least <paramref name="percent"/> (never
    /// backwards), then lets the window paint before the loading goes on.
    /// </summary>
    public void Step(string text, double percent)
    {
        StatusText.Text = text;
        // Clamped and never lowered. With the bar at 60, Step(x, 40) keeps 60 and Step(x, 130)
        // gives 100.
        _percent = Math.Clamp(Math.Max(_percent, percent), 0, 100);

        // Before the first layout ActualWidth is 0, so the track width is taken as the window
        // width minus 142.
        var track = Track.ActualWidth > 0 ? Track.ActualWidth : Width - 142;
        var animation = new DoubleAnimation(track * _percent / 100.0, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new QuadraticEase(),
        };
        Fill.BeginAnimation(FrameworkElement.WidthProperty, animation);

        // Dispatcher.Invoke below pumps the queue and can run another Step. This flag stops that
        // nested call from pumping again.
        if (_drawing)
        {
            return;
        }

        _drawing = true;
        try
        {
            // Lets WPF paint this step before the heavy loading continues.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
        }
        catch
        {
        }
        finally
        {
            _drawing = false;
        }
    }

    /// <summary>
    /// Checks now and then whether the loading is done; once it is (or the patience runs out)
    /// the bar reaches 100%, stays a moment, and the window closes.
    /// </summary>
    public void CloseWhen(Func<bool> ready, TimeSpan patience, Action closed)
    {
        var started = DateTime.UtcNow;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        timer.Tick += async (_, _) =>
        {
            var done = false;
            try
            {
                // A ready() that throws counts as not done, so the window then waits out the
                // patience.
                done = ready();
            }
            catch
            {
            }

            if (!done && DateTime.UtcNow - started < patience)
            {
                return;
            }

            // The timer is stopped before the await so that later ticks cannot run the close a
            // second time.
            timer.Stop();
            Step("Ready", 100);
            // 280 ms is longer than the 220 ms bar animation, so 100% is seen before the window
            // closes.
            await System.Threading.Tasks.Task.Delay(280);
            Close();
            closed();
        };
        timer.Start();
    }
}
