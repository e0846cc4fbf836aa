/*
 * Slides a control up out of view or back down whenever its attached IsHidden value changes. The
 * static constructor registers one class handler for all controls, so setting IsHidden through
 * SetIsHidden, a style or a binding starts AnimateRibbon. AnimateRibbon reuses or installs a
 * TranslateTransform and moves its Y between 0 and minus AnimationDistance. A DispatcherTimer
 * ticks about every 16 ms for 200 ms, applying a cubic ease-out, and the last tick snaps Y to the
 * exact target.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Animation.Easings;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Ribbon
{
    public static class RibbonAnimationHelper
    {
        // Attached property to control visibility state
        public static readonly AttachedProperty<bool> IsHiddenProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>(
                "IsHidden",
                typeof(RibbonAnimationHelper),
                defaultValue: false);

        // Attached property for animation distance
        public static readonly AttachedProperty<double> AnimationDistanceProperty =
            AvaloniaProperty.RegisterAttached<Control, double>(
                "AnimationDistance",
                typeof(RibbonAnimationHelper),
                defaultValue: 50);

        /// <summary>
        /// The handler runs on changes only, so a control that keeps the default false never
        /// animates until IsHidden is first set to true.
        /// </summary>
        static RibbonAnimationHelper()
        {
            // Add property changed handler
            IsHiddenProperty.Changed.AddClassHandler<Control>((control, e) =>
            {
                if (e.NewValue is bool isHidden)
                {
                    AnimateRibbon(control, isHidden);
                }
            });
        }

        public static bool GetIsHidden(Control element)
        {
            return element.GetValue(IsHiddenProperty);
        }

        public static void SetIsHidden(Control element, bool value)
        {
            element.SetValue(IsHiddenProperty, value);
        }

        public static double GetAnimationDistance(Control element)
        {
            return element.GetValue(AnimationDistanceProperty);
        }

        public static void SetAnimationDistance(Control element, double value)
        {
            element.SetValue(AnimationDistanceProperty, value);
        }

        private static void AnimateRibbon(Control control, bool isHidden)
        {
            double distance = GetAnimationDistance(control);

            // An existing TranslateTransform is reused so the offset builds on the same object,
            // while any other kind of render transform is replaced and lost.
            var translateTransform = control.RenderTransform as TranslateTransform
                                     ?? new TranslateTransform();

            if (control.RenderTransform is not TranslateTransform)
            {
                control.RenderTransform = translateTransform;
            }

            // Calculate target position
            double fromValue;
            double toValue;

            // Start points are fixed rather than read from the current Y; with the default
            // distance of 50, hiding runs 0 to -50 and showing runs -50 to 0.
            if (isHidden)
            {
                // Hiding - move up and out of view
                fromValue = 0;
                toValue = -distance;
            }
            else
            {
                // Showing - move down into view
                fromValue = -distance;
                toValue = 0;
            }

            // Simple animation without Storyboard
            double duration = 200; // milliseconds
            // Progress is measured in wall-clock time, so a late tick advances further instead of
            // slowing the motion.
            DateTime startTime = DateTime.Now;

            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };

            timer.Tick += (s, e) =>
            {
                var elapsed = (DateTime.Now - startTime).TotalMilliseconds;

                // The final tick sets the exact target, since eased steps rarely land on it, and
                // stops the timer.
                if (elapsed >= duration)
                {
                    translateTransform.Y = toValue;
                    timer.Stop();
                    return;
                }

                // Calculate progress with easing
                double progress = elapsed / duration;

                // Cubic ease out
                double easedProgress = 1 - Math.Pow(1 - progress, 3);

                // At 100 ms progress is 0.5 and eased progress is 1 - 0.5³ = 0.875, so hiding with
                // distance 50 gives Y = -43.75.
                double currentValue = fromValue + (toValue - fromValue) * easedProgress;
                translateTransform.Y = currentValue;
            };

            timer.Start();
        }
    }
}
