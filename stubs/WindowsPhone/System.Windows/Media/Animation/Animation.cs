// Stand-in of System.Windows.Media.Animation: animations complete at once (their end values are
// set) and Completed is raised on the UI thread.
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Markup;

namespace System.Windows.Media.Animation
{
    public enum EasingMode { EaseOut, EaseIn, EaseInOut }
    public enum FillBehavior { HoldEnd, Stop }
    public enum ClockState { Active, Filling, Stopped }

    public struct RepeatBehavior
    {
        public static RepeatBehavior Forever { get { return new RepeatBehavior { IsForever = true }; } }
        public bool IsForever { get; private set; }
    }

    public abstract class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public double Ease(double normalizedTime) { return normalizedTime; }
        public EasingMode EasingMode { get { return Get(EasingMode.EaseOut); } set { Set(value); } }
    }

    public sealed class CubicEase : EasingFunctionBase { }
    public sealed class QuadraticEase : EasingFunctionBase { }
    public sealed class ExponentialEase : EasingFunctionBase { public double Exponent { get; set; } }
    public sealed class SineEase : EasingFunctionBase { }

    public abstract class Timeline : DependencyObject
    {
        internal static readonly DependencyProperty TargetProperty = DependencyProperty.RegisterAttached("Target", typeof(DependencyObject), typeof(Storyboard), null);
        internal static readonly DependencyProperty TargetNameProperty = DependencyProperty.RegisterAttached("TargetName", typeof(string), typeof(Storyboard), null);
        internal static readonly DependencyProperty TargetPropertyProperty = DependencyProperty.RegisterAttached("TargetProperty", typeof(PropertyPath), typeof(Storyboard), null);

        public event EventHandler Completed;

        public Duration Duration { get { return Get<Duration>(); } set { Set(value); } }
        public TimeSpan? BeginTime { get { return Get<TimeSpan?>(TimeSpan.Zero); } set { Set(value); } }
        public bool AutoReverse { get { return Get(false); } set { Set(value); } }
        public RepeatBehavior RepeatBehavior { get { return Get<RepeatBehavior>(); } set { Set(value); } }
        public FillBehavior FillBehavior { get { return Get(FillBehavior.HoldEnd); } set { Set(value); } }

        internal object NameRoot; // the XAML file's root object, for Storyboard.TargetName

        internal virtual void Finish(DependencyObject target, object nameRoot)
        {
            if (Completed != null) Completed(this, EventArgs.Empty);
        }

        internal DependencyObject ResolveTarget(DependencyObject inherited, object nameRoot)
        {
            var t = (DependencyObject)GetValue(TargetProperty);
            if (t != null) return t;
            string name = (string)GetValue(TargetNameProperty);
            var root = (NameRoot ?? nameRoot) as FrameworkElement;
            if (name != null && root != null) return root.FindName(name) as DependencyObject;
            return inherited;
        }

        // Sets the end value along a path such as "Opacity" or "(UIElement.RenderTransform).(TranslateTransform.Y)".
        internal void SetEnd(DependencyObject target, object value)
        {
            var path = (PropertyPath)GetValue(TargetPropertyProperty);
            if (target == null || path == null || path.Path == null) return;
            MatchCollection steps = Regex.Matches(path.Path, @"\((?:[\w:]+\.)?(\w+)\)|(\w+)");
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
        public double? By { get { return Get<double?>(); } set { Set(value); } }
        public IEasingFunction EasingFunction { get { return Get<IEasingFunction>(); } set { Set(value); } }

        internal override void Finish(DependencyObject target, object nameRoot)
        {
            double? end = AutoReverse ? From : To ?? (From.HasValue && By.HasValue ? From + By : null);
            if (end.HasValue) SetEnd(ResolveTarget(target, nameRoot), end.Value);
            base.Finish(target, nameRoot);
        }
    }

    public interface IEasingFunction { double Ease(double normalizedTime); }

    public sealed class ObjectAnimationUsingKeyFrames : Timeline
    {
        private readonly ObjectKeyFrameCollection _frames = new ObjectKeyFrameCollection();
        public ObjectKeyFrameCollection KeyFrames { get { return _frames; } }

        internal override void Finish(DependencyObject target, object nameRoot)
        {
            if (_frames.Count > 0) SetEnd(ResolveTarget(target, nameRoot), _frames[_frames.Count - 1].Value);
            base.Finish(target, nameRoot);
        }
    }

    public sealed class ObjectKeyFrameCollection : Collection<ObjectKeyFrame> { }

    public abstract class ObjectKeyFrame : DependencyObject
    {
        public object Value { get; set; }
        public TimeSpan KeyTime { get; set; }
    }

    public sealed class DiscreteObjectKeyFrame : ObjectKeyFrame { }

    public sealed class TimelineCollection : Collection<Timeline> { }

    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        private readonly TimelineCollection _children = new TimelineCollection();
        public TimelineCollection Children { get { return _children; } }

        public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.SetValue(TargetProperty, target); }
        public static void SetTargetName(Timeline element, string name) { element.SetValue(TargetNameProperty, name); }
        public static string GetTargetName(Timeline element) { return (string)element.GetValue(TargetNameProperty); }
        public static void SetTargetProperty(Timeline element, PropertyPath path) { element.SetValue(TargetPropertyProperty, path); }
        public static PropertyPath GetTargetProperty(Timeline element) { return (PropertyPath)element.GetValue(TargetPropertyProperty); }

        public void Begin()
        {
            Dispatcher.BeginInvoke(new Action(() => Finish(null, NameRoot)));
        }

        internal override void Finish(DependencyObject target, object nameRoot)
        {
            DependencyObject t = ResolveTarget(target, nameRoot);
            foreach (Timeline c in _children) c.Finish(t, NameRoot ?? nameRoot);
            base.Finish(target, nameRoot);
        }

        public void Stop() { }
        public void Pause() { }
        public void Resume() { }
        public void Seek(TimeSpan offset) { }
        public ClockState GetCurrentState() { return ClockState.Stopped; }
    }
}
