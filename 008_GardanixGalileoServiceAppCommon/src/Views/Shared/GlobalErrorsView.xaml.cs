using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Shared
{
	/// <summary>
	/// Interaction logic for GlobalErrorsView.xaml
	/// </summary>
	public partial class GlobalErrorsView : UserControl
	{
		/// <summary>
		/// Starts at -1 so the first increment shows error 0.
		/// </summary>
		private int _currentDisplayedIndex = -1;
		private DateTime _lastAnimation = DateTime.MinValue;
		private GlobalErrorsViewModel _dataContext;

		public GlobalErrorsView()
		{
			InitializeComponent();
			// Starts a loop that calls itself again every 3.5 seconds for as long as the view
			// lives, even before a data context exists.
			StartAnimateErrors();
			DataContextChanged += GlobalErrorsView_DataContextChanged;
		}

		private void GlobalErrorsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			_dataContext = e.NewValue as GlobalErrorsViewModel;
			if (_dataContext != null)
			{
				// Each new data context adds a handler, and handlers added to an earlier
				// collection are never removed.
				_dataContext.Errors.CollectionChanged += (s, ev) =>
				{
					AnimateErrors();
				};
			}
		}

		private void StartAnimateErrors()
		{
			// we wait 3.5 seconds
			TimedAction.RunOnce(() =>
			{
				// Errors from the dispatcher call, for instance during shutdown, are swallowed,
				// and the loop then stops.
				try
				{
					Dispatcher.Invoke(() =>
					{
						// animate the carousel
						AnimateErrorsRepeat();
					});
				}
				catch
				{
				}
			}, 3500);
		}

		private void AnimateErrorsRepeat()
		{
			AnimateErrors();
			StartAnimateErrors();
		}

		private void AnimateErrors()
		{
			// don't animate if one animation occured in last 2 seconds
			if ((DateTime.Now - _lastAnimation).TotalSeconds <= 2)
				return;

			// only animate if we have at least one error
			if (Errors.Items.Count > 0)
			{
				_lastAnimation = DateTime.Now;
				// get the index to animate
				_currentDisplayedIndex++;
				// Wraps to the first error once past the last one, so with 3 errors the index runs
				// 0, 1, 2, 0.
				if (_currentDisplayedIndex > Errors.Items.Count - 1)
					_currentDisplayedIndex = 0;
				// animate the canvas because it is a canvas
				var banner = new Storyboard();

				// get the current marginX to animate from
				var sourceMarginX = ErrorsCanvas.Margin.Left;
				// get a destinationX to animate to
				var destinationMarginX = _currentDisplayedIndex * -7500.0;
				// only animate if sourceX != destinationX
				if (sourceMarginX != destinationMarginX)
				{
					ThicknessAnimationUsingKeyFrames Thicknessanim =
						new ThicknessAnimationUsingKeyFrames {DecelerationRatio = .75};
					var t = Thicknessanim.KeyFrames;
					t.Add(new EasingThicknessKeyFrame
					{
						KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)),
						Value = new Thickness(sourceMarginX, 0, 0, 0)
					});

					// Going back to the first error, the canvas jumps to 750 on the right and
					// slides in to 0 instead of scrolling back across every error.
					if (_currentDisplayedIndex == 0)
					{
						Thicknessanim.KeyFrames.Add(new EasingThicknessKeyFrame
						{
							// the first one moves from right hand side back to 0, therefore it will be in the same spot as the last one
							KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)), Value = new Thickness(750.0, 0, 0, 0)
						});

						Thicknessanim.KeyFrames.Add(new EasingThicknessKeyFrame
						{
							//ease out quicly so it looks like a ticker is actually coming from the right hand side
							KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1)), Value = new Thickness(destinationMarginX, 0, 0, 0)
						});
					}
					else
					{
						// Jumps 750 to the right of the target at time zero, then slides in over
						// one second, so each error enters from the right.
						Thicknessanim.KeyFrames.Add(new EasingThicknessKeyFrame
						{
							KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)), Value = new Thickness(destinationMarginX + 750.0, 0, 0, 0)
						});
						Thicknessanim.KeyFrames.Add(new EasingThicknessKeyFrame
						{
							KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1)), Value = new Thickness(destinationMarginX, 0, 0, 0)
						});
					}

					banner.Children.Add(Thicknessanim);
					Storyboard.SetTarget(Thicknessanim, ErrorsCanvas);
					Storyboard.SetTargetProperty(
						Thicknessanim, new PropertyPath(MarginProperty));
					banner.Begin();
				}
			}
		}
	}
}
