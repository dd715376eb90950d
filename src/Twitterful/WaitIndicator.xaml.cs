/*
 * A wait indicator driven by three storyboard resources. Start plays the fade-in, then begins a
 * spin that repeats forever; Stop pauses a running spin and plays the fade-out. _Animating records
 * whether the spin has begun, so a later Start rewinds it and Stop only pauses a spin that exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Twitterful
{
	public partial class WaitIndicator : UserControl
	{
		bool _Animating = false;

		public WaitIndicator()
		{
			InitializeComponent();
		}

		public void Start()
		{
			Storyboard sb = (Storyboard)FindResource("fadein");
			Storyboard rotate = (Storyboard)FindResource("spin");
			if (_Animating)
				rotate.Seek(this, TimeSpan.FromSeconds(0), TimeSeekOrigin.BeginTime);
			rotate.RepeatBehavior = RepeatBehavior.Forever;
			EventHandler fadeDone = null;
			fadeDone = delegate(object sender, EventArgs e) {
				// The final true makes the storyboard controllable, which Seek and Pause need.
				BeginStoryboard(rotate, HandoffBehavior.SnapshotAndReplace, true);
				_Animating = true;
				// The handler removes itself, so repeated Start calls do not stack extra spin
				// starts on the shared fade-in storyboard.
				sb.Completed -= fadeDone;
			};
			sb.Completed += fadeDone;
			BeginStoryboard(sb);
		}

		public void Stop()
		{
			Storyboard rotate = (Storyboard)FindResource("spin");
			if (_Animating)
			{
				rotate.Pause(this);
				_Animating = false;
			}
			Storyboard sb = (Storyboard)FindResource("fadeout");
			BeginStoryboard(sb);
		}
	}
}
