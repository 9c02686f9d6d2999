/*
 * Gives phone pages a short bobbing animation for a list item, moving it up and back with a
 * one-off storyboard.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace GarmeVik.Utils
{
    public static class PageExtensions
    {
        /// <summary>
        /// Plays a small bobbing animation on the listbox item passed in.
        /// </summary>
        /// <param name="page"></param>
        /// <param name="item"></param>
        public static void AnimateListItem(this PhoneApplicationPage page, ListBoxItem item)
        {
            // A null item is skipped without animating.
            if (item == null)
                return;
            TranslateTransform transform = new TranslateTransform();
            // Replaces any existing RenderTransform on the item with a fresh translation.
            item.RenderTransform = transform;

            DoubleAnimation moveUp = new DoubleAnimation();
            moveUp.From = 0.0;
            moveUp.To = -10;
            moveUp.Duration = TimeSpan.FromMilliseconds(150);
            // AutoReverse brings the item back to 0 after it rises 10 pixels, so one run lasts 300
            // ms in all.
            moveUp.AutoReverse = true;
            // Ease-out slows the motion as it nears the top.
            CubicEase easing = new CubicEase();
            easing.EasingMode = EasingMode.EaseOut;
            moveUp.EasingFunction = easing;
            Storyboard.SetTarget(moveUp, transform);
            Storyboard.SetTargetProperty(moveUp, new PropertyPath(TranslateTransform.YProperty));

            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(moveUp);
            storyboard.Begin();
        }
    }
}
