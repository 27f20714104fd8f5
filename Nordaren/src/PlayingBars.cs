/*
 * Draws four thin rounded bars side by side, each scaled vertically about its centre. Visibility
 * changes drive Start and Stop, and the _running flag keeps repeated calls from stacking or
 * undoing work. Each bar gets its own period and delay, so the bars drift out of phase. The Rest
 * values are both the initial scale and the value restored on Stop.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Nordaren;

// Long-reading mark: four coral bars easing scale-Y out of phase — breath, not motion
// graphics. Animates only while visible and when the OS allows client-area animation; each bar
// returns to its rest height when it stops.
public sealed class PlayingBars : StackPanel
{
    /// <summary>
    /// Its length sets the number of bars, and each index lines up with _scales.
    /// </summary>
    static readonly double[] Rest = [0.45, 0.80, 0.60, 0.35];

    readonly List<ScaleTransform> _scales = new();
    /// <summary>
    /// Also makes Stop a no-op when Start returned early because animation is off.
    /// </summary>
    bool _running;

    public PlayingBars()
    {
        Orientation = System.Windows.Controls.Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        Height = 14;
        System.Windows.Automation.AutomationProperties.SetName(this, "Playing");

        foreach (var rest in Rest)
        {
            var scale = new ScaleTransform(1, rest);
            var bar = new System.Windows.Shapes.Rectangle
            {
                Width = 2.5, Height = 14, RadiusX = 1.25, RadiusY = 1.25,
                Margin = new Thickness(1, 0, 1, 0),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = scale,
            };
            bar.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Coral");
            _scales.Add(scale);
            Children.Add(bar);
        }

        IsVisibleChanged += (_, _) =>
            { if (IsVisible) Start(); else Stop(); };
    }

    void Start()
    {
        // The system setting is checked only when starting; if it is off, the bars simply stay at
        // their rest heights.
        if (!SystemParameters.ClientAreaAnimation || _running) return;
        _running = true;
        for (var i = 0; i < _scales.Count; i++)
        {
            // Example: bar 0 runs 380 ms each way with no delay, while bar 3 runs 590 ms after a
            // 330 ms delay. Because the periods differ, the phases keep shifting against each
            // other.
            var anim = new DoubleAnimation(0.25, 1.0, TimeSpan.FromMilliseconds(380 + 70 * i))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromMilliseconds(110 * i),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            _scales[i].BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }
    }

    void Stop()
    {
        if (!_running) return;
        _running = false;
        for (var i = 0; i < _scales.Count; i++)
        {
            // Removing the animation first lets the local ScaleY set next take effect; a running
            // animation would otherwise override it.
            _scales[i].BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _scales[i].ScaleY = Rest[i];
        }
    }
}
