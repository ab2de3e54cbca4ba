/*
 * Shows a two-button reconnect prompt with a 120-second countdown driven by a one-second
 * dispatcher timer. When the count reaches zero, the timer stops, the left button (the one that
 * returns true) is disabled and the countdown text is hidden, so only the right button, which
 * returns false, can close the dialog. The timer is also stopped whenever the window closes.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace LormeLix.View
{
    public partial class ReconnectDialog : Window
    {
        private DispatcherTimer _timer;
        /// <summary>
        /// Counted down once per tick, so it reaches 0 after 120 one-second ticks.
        /// </summary>
        private int _countdown = 120;
        public ReconnectDialog(string title, string message, string leftButtonContent, string rightButtonContent)
        {
            InitializeComponent();
            Title = title;
            TextBlock.Text = message;
            LeftButton.Content = leftButtonContent;
            RightButton.Content = rightButtonContent;
            InitializeTimer();
        }
        private void InitializeTimer()
        {
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Timer_Tick;
            _timer.Start();
            // Stopping the timer on close keeps ticks from touching the controls after the window
            // is gone.
            Closed += (s, e) => _timer.Stop();
            UpdateCountdownDisplay();
        }
        private void LeftButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void RightButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        private void Timer_Tick(object? sender, EventArgs e)
        {
            _countdown--;
            // On the 120th tick the count goes from 1 to 0, and this branch runs.
            if (_countdown <= 0)
            {
                _timer.Stop();
                LeftButton.IsEnabled = false;
                CountdownTextBlock.Visibility = Visibility.Hidden;
            }
            UpdateCountdownDisplay();
        }

        private void UpdateCountdownDisplay()
        {
            // At start the three runs read "(", "120" and "s )".
            LeftBracketRun.Text = "(";
            CountdownRun.Text = _countdown.ToString();
            RightBracketRun.Text = "s )";
        }

    }
}
