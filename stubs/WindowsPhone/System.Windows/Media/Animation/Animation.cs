// Stand-in of System.Windows.Media.Animation: animations complete at once (their end values are
// set) and Completed is raised on the UI thread.
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Markup;

namespace System.Windows.Media.Animation
{
    public enum EasingMode { EaseOut, EaseIn, EaseInOut }

    public interface IEasingFunction { double Ease(double normalizedTime); }

    public abstract class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public EasingMode EasingMode { get { return Get(EasingMode.EaseOut); } set { Set(value); } }
        /// <summary>
        /// The curve is ignored here: every easing function returns its input unchanged whatever
        /// EasingMode says, while Silverlight's easing functions reshape the progress.
        /// </summary>
        public double Ease(double normalizedTime) { return normalizedTime; }
    }

    public sealed class CubicEase : EasingFunctionBase { }

    public abstract class Timeline : DependencyObject
    {
        internal DependencyObject Target;
        internal PropertyPath TargetProperty;

        public event EventHandler Completed;

        public Duration Duration { get { return Get<Duration>(); } set { Set(value); } }
        public bool AutoReverse { get { return Get(false); } set { Set(value); } }

        internal virtual void Finish(DependencyObject target)
        {
            if (Completed != null) Completed(this, EventArgs.Empty);
        }

        // Sets the end value along a path such as "Opacity" or "(UIElement.RenderTransform).(TranslateTransform.Y)".
        internal void SetEnd(DependencyObject target, object value)
        {
            if (target == null || TargetProperty == null || TargetProperty.Path == null) return;
            MatchCollection steps = Regex.Matches(TargetProperty.Path, @"\((?:[\w:]+\.)?(\w+)\)|(\w+)");
            object o = target;
            for (int i = 0; i < steps.Count && o != null; i++) {
                string name = steps[i].Groups[1].Success ? steps[i].Groups[1].Value : steps[i].Groups[2].Value;
                if (i == steps.Count - 1) { XamlReader.SetProperty(o, name, value, null); return; }
                PropertyInfo p = XamlReader.FindProperty(o.GetType(), name);
                o = p == null ? null : p.GetValue(o);
            }
        }
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get { return Get<double?>(); } set { Set(value); } }
        public double? To { get { return Get<double?>(); } set { Set(value); } }
        public IEasingFunction EasingFunction { get { return Get<IEasingFunction>(); } set { Set(value); } }

        internal override void Finish(DependencyObject target)
        {
            // With AutoReverse and no From, nothing is written here, whereas in Silverlight the
            // animation returns to the value the property held when it started.
            double? end = AutoReverse ? From : To;
            if (end.HasValue) SetEnd(Target ?? target, end.Value);
            base.Finish(target);
        }
    }

    public sealed class TimelineCollection : Collection<Timeline> { }

    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        private readonly TimelineCollection _children = new TimelineCollection();
        public TimelineCollection Children { get { return _children; } }

        public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.Target = target; }
        public static void SetTargetProperty(Timeline element, PropertyPath path) { element.TargetProperty = path; }

        public void Begin() { Dispatcher.BeginInvoke(new Action(() => Finish(null))); }
        /// <summary>
        /// Stop does nothing here, so end values already written stay; Silverlight's Stop puts
        /// animated properties back to their values from before the animation.
        /// </summary>
        public void Stop() { }

        internal override void Finish(DependencyObject target)
        {
            foreach (Timeline c in _children) c.Finish(Target ?? target);
            base.Finish(target);
        }
    }
}
