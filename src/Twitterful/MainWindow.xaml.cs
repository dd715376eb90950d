/*
 * Hosts the login, timeline and userDetails pages in one window and moves between them by sliding
 * one page out while the next slides in. The constructor wires each page's routed events to
 * handlers that choose the next page. Signing in copies the credentials to the details page and
 * loads the timeline. Showing a user sets the details page's Username, which starts that page's
 * own load. Logging out slides back to login, clears the stored credentials and empties the list.
 */
#region Using Directives

using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

#endregion

namespace Twitterful
{
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			this.InitializeComponent();

			login.username.Focus();
			login.SignIn += OnSignIn;
			timeline.ShowUser += OnShowUser;
			userDetails.Back += OnBackToTimeline;

			// Only the login page starts visible; SwitchScreens makes the other pages visible as
			// they slide in.
			timeline.Visibility = Visibility.Hidden;
			userDetails.Visibility = Visibility.Hidden;
		}
		/// <summary>
		/// Animates Margin on both pages over 0.5s with Width as the offset. With toLeft true and
		/// Width 400, next moves from (-400,0,400,0) to zero while current moves from zero to
		/// (400,0,-400,0), so the new page enters from the left. Both pages must carry a Name the
		/// window's BeginStoryboard can resolve.
		/// </summary>
		void SwitchScreens(FrameworkElement current, FrameworkElement next, bool toLeft)
		{
			Thickness normal = new Thickness(0, 0, 0, 0);
			Thickness left = new Thickness(-Width, 0, Width, 0);
			Thickness right = new Thickness(Width, 0, -Width, 0);

			TimeSpan begin = TimeSpan.FromSeconds(0);
			TimeSpan end = TimeSpan.FromSeconds(0.5);
			KeyTime bkt = KeyTime.FromTimeSpan(begin);
			KeyTime ekt = KeyTime.FromTimeSpan(end);

			// The page is placed off-screen before it is shown, so it does not flash at its final
			// position.
			next.Margin = toLeft ? left : right;
			next.Visibility = Visibility.Visible;

			Storyboard storyboard = new Storyboard();

			ThicknessAnimationUsingKeyFrames currentAnimation = new ThicknessAnimationUsingKeyFrames();
			currentAnimation.BeginTime = begin;
			Storyboard.SetTargetName(currentAnimation, current.Name);
			Storyboard.SetTargetProperty(currentAnimation, new PropertyPath("(FrameworkElement.Margin)"));
			currentAnimation.KeyFrames.Add(new SplineThicknessKeyFrame(normal, bkt));
			currentAnimation.KeyFrames.Add(new SplineThicknessKeyFrame(toLeft ? right : left, ekt));
			storyboard.Children.Add(currentAnimation);

			ThicknessAnimationUsingKeyFrames nextAnimation = new ThicknessAnimationUsingKeyFrames();
			nextAnimation.BeginTime = begin;
			Storyboard.SetTargetName(nextAnimation, next.Name);
			Storyboard.SetTargetProperty(nextAnimation, new PropertyPath("(FrameworkElement.Margin)"));
			nextAnimation.KeyFrames.Add(new SplineThicknessKeyFrame(toLeft ? left : right, bkt));
			nextAnimation.KeyFrames.Add(new SplineThicknessKeyFrame(normal, ekt));
			storyboard.Children.Add(nextAnimation);

			// The outgoing page is hidden only after the slide ends, so it stays visible while it
			// moves out.
			storyboard.Completed += delegate
			{
				current.Visibility = Visibility.Hidden;
			};

			this.BeginStoryboard(storyboard);
		}
		void OnBackToTimeline(object sender, RoutedEventArgs e)
		{
			SwitchScreens(userDetails, timeline, true);
		}
		void OnShowUser(object sender, UserEventArgs e)
		{
			// Username is set before the slide, so the details page starts loading while it moves
			// in.
			userDetails.Username = e.UserName;
			SwitchScreens(timeline, userDetails, false);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.F5)
				timeline.Refresh();

			base.OnKeyDown(e);
		}

		void OnLogOut(object sender, RoutedEventArgs e)
		{
			SwitchScreens(timeline, login, true);
			// Passing nulls clears the timeline's credentials and list binding and disables its
			// timer, so nothing refreshes after logout.
			timeline.Refresh(null, null);

			login.Username = "";
			login.Password = "";
			login.username.Focus();
		}
		void OnSignIn(object sender, RoutedEventArgs e)
		{
			SwitchScreens(login, timeline, false);

			// The details page needs these credentials for its own requests, and they must be set
			// before any user is shown.
			userDetails.AuthUsername = login.Username;
			userDetails.AuthPassword = login.Password;

			timeline.Refresh(login.Username, login.Password);
		}
	}
}
