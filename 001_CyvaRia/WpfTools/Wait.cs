/*
 * Shows a borderless, topmost progress window on a new STA thread with a dispatcher of its own, so
 * the window keeps painting and takes the Cancel click while the caller's thread is busy. Start
 * returns only once the window is shown. The ++ operator counts atomically and posts the new count
 * to the bar. Stop closes the window, whose Closed handler shuts the dispatcher down and so ends
 * the thread. Max, Auto and CanBeCancelled are read when the window is built, so they count only
 * if set before Start.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CyvaRia
{
	/// <summary>
	/// A small progress window on a thread and dispatcher of its own, so it paints and takes a cancel
	/// while the caller's loop keeps the caller's thread busy.
	/// </summary>
	public class Wait
	{
		public int Max { get; set; } = 100;
		public bool Auto { get; set; }
		public bool CanBeCancelled { get; set; }
		public event Action CancelRequest;

		private int value;
		private Window window;
		private ProgressBar bar;

		public void Start()
		{
			var shown = new ManualResetEventSlim();
			var thread = new Thread(() =>
			{
				bar = new ProgressBar { Height = 18, Maximum = Max, IsIndeterminate = Auto, Margin = new Thickness(10) };
				var panel = new StackPanel();
				panel.Children.Add(new TextBlock { Text = "Please wait...", Margin = new Thickness(10, 10, 10, 0) });
				panel.Children.Add(bar);
				if (CanBeCancelled)
				{
					var cancel = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(0, 0, 0, 10) };
					// CancelRequest is raised on the window's thread, and the button is disabled
					// first so that a request comes only once.
					cancel.Click += (s, e) => { cancel.IsEnabled = false; CancelRequest?.Invoke(); };
					panel.Children.Add(cancel);
				}
				window = new Window
				{
					Content = new Border { Child = panel, BorderThickness = new Thickness(1), BorderBrush = System.Windows.Media.Brushes.Gray },
					Width = 300,
					SizeToContent = SizeToContent.Height,
					WindowStyle = WindowStyle.None,
					ResizeMode = ResizeMode.NoResize,
					WindowStartupLocation = WindowStartupLocation.CenterScreen,
					ShowInTaskbar = false,
					Topmost = true
				};
				window.Closed += (s, e) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
				window.Show();
				shown.Set();
				Dispatcher.Run();
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			shown.Wait();
		}

		public static Wait operator ++(Wait wait)
		{
			int v = Interlocked.Increment(ref wait.value);
			wait.window?.Dispatcher.BeginInvoke(new Action(() => wait.bar.Value = v));
			return wait;
		}

		public void Stop()
		{
			window?.Dispatcher.Invoke(() => window.Close());
			window = null;
		}
	}
}
