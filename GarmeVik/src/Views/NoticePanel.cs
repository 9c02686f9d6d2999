using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GarmeVik.Views
{
    /// <summary>
    /// A notice with a title and a text, shown for a number of seconds and then hidden again.
    /// </summary>
    public class NoticePanel : UserControl
    {
        private TextBlock _title = new TextBlock();
        private TextBlock _text = new TextBlock() { TextWrapping = TextWrapping.Wrap };
        private DispatcherTimer _timer = new DispatcherTimer();

        public NoticePanel()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(_title);
            panel.Children.Add(_text);
            Content = panel;
            Visibility = Visibility.Collapsed;
            _timer.Tick += new EventHandler(_timer_Tick);
        }

        public string Title
        {
            get { return _title.Text; }
            set { _title.Text = value; }
        }

        public string Text
        {
            get { return _text.Text; }
            set { _text.Text = value; }
        }

        /// <summary>
        /// Showing again while shown starts the time over.
        /// </summary>
        public void Show(int seconds)
        {
            _timer.Stop();
            _timer.Interval = TimeSpan.FromSeconds(seconds);
            Visibility = Visibility.Visible;
            _timer.Start();
        }

        void _timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();
            Visibility = Visibility.Collapsed;
        }
    }
}
