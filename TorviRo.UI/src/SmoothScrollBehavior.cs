using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace TorviRo.UI;

public static class SmoothScrollBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(SmoothScrollBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    private static readonly DependencyProperty AnimatedOffsetProperty =
        DependencyProperty.RegisterAttached("AnimatedOffset", typeof(double), typeof(SmoothScrollBehavior),
            new PropertyMetadata(0.0, OnAnimatedOffsetChanged));

    private static readonly Duration AnimationDuration = new(TimeSpan.FromMilliseconds(220));

    // Where the in-flight animation is headed, per viewer. Piling each new wheel
    // notch onto this (instead of onto the current animated offset) is what keeps
    // mid-scroll input from undulating.
    private static readonly Dictionary<ScrollViewer, double> _targets = new();

    // One Windows wheel notch is 120 units; this is the flat distance it scrolls.
    private const double PixelsPerNotch = 90;

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a ScrollViewer reacts; on other elements the property does nothing.
        if (d is not ScrollViewer viewer)
        {
            return;
        }

        // Remove first and only re-add when enabled so the handler can never stack.
        viewer.PreviewMouseWheel -= OnPreviewMouseWheel;

        if ((bool)e.NewValue)
        {
            viewer.PreviewMouseWheel += OnPreviewMouseWheel;
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var viewer = (ScrollViewer)sender;
        // Handled unconditionally so the wheel never bubbles up to an ancestor scroller.
        e.Handled = true;

        // With no animation in flight, start from the real offset.
        var current = _targets.TryGetValue(viewer, out var inFlight)
            ? inFlight
            : viewer.VerticalOffset;
        // A positive Delta means the wheel rolled away from the user, and subtracting it scrolls
        // up. For example, Delta -240 is -2 notches, so the target is current + 180, clamped to
        // [0, ScrollableHeight].
        var notches = e.Delta / 120.0;
        var target = Math.Clamp(current - notches * PixelsPerNotch, 0, viewer.ScrollableHeight);
        _targets[viewer] = target;

        // Starts from the live offset so a replacing animation continues without a jump.
        var animation = new DoubleAnimation(viewer.VerticalOffset, target, AnimationDuration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        animation.Completed += (_, _) =>
        {
            // Remove only the target this animation set, so an older completion never discards a
            // newer target.
            if (_targets.TryGetValue(viewer, out var pending) && pending == target)
            {
                _targets.Remove(viewer);
            }
        };
        // VerticalOffset is read-only, so this private property is animated instead and its
        // callback forwards each frame to ScrollToVerticalOffset.
        viewer.BeginAnimation(AnimatedOffsetProperty, animation);
    }

    private static void OnAnimatedOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollViewer viewer)
        {
            viewer.ScrollToVerticalOffset((double)e.NewValue);
        }
    }
}
