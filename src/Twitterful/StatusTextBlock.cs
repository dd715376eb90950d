/*
 * Fills a text block's existing inlines with a status message, turning at most two http or https
 * links into hyperlinks labelled "(link)". RefreshContent only sets text on inlines the markup
 * already supplies: a leading Run, then a Hyperlink and Run for each link. It fails on a cast if
 * they are missing. Each hyperlink's target is then replaced asynchronously with its redirect
 * location from Twitter.ExplodeUri. A click on any hyperlink opens its current target through the
 * shell.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Twitterful
{
	/// <summary>
	/// Control for displaying the body of a status update which is converted into
	/// a TextBlock with runs and hyperlinks.
	/// </summary>
	internal class StatusTextBlock : TextBlock
	{
		public static readonly DependencyProperty StatusTextProperty =
			DependencyProperty.Register("StatusText", typeof(string), typeof(StatusTextBlock),
										new PropertyMetadata("", OnStatusTextChanged));

		public StatusTextBlock()
		{
			AddHandler(Hyperlink.ClickEvent, new RoutedEventHandler(OnHyperlinkClick));
		}

		public string StatusText
		{
			get { return (string)GetValue(StatusTextProperty); }
			set { SetValue(StatusTextProperty, value); }
		}

		private static void OnStatusTextChanged(DependencyObject source,
										DependencyPropertyChangedEventArgs e)
		{
			StatusTextBlock tb = (StatusTextBlock)source;
			tb.RefreshContent();
		}

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			RefreshContent();
		}

		public void RefreshContent()
		{
			// Before initialization this returns without work; OnInitialized calls it again, so a
			// StatusText set from markup is still applied.
			if (!IsInitialized)
				return;
			Run run = (Run)Inlines.FirstInline;
			if (run == null)
				return;
			
			string text = StatusText;
			Match m = Regex.Match(text, @"(?<link>(https?)://[^\s]+)");
			if (!m.Success)
				run.Text = text;
			else
			{
				run.Text = text.Substring(0, m.Index);
				Hyperlink h = (Hyperlink)run.NextInline;
				// If the matched text is not a valid absolute URI, the hyperlink has no target,
				// and both ExplodeUri and clicks then do nothing for it.
				Uri.TryCreate(m.Value, UriKind.Absolute, out Uri uri);
				h.NavigateUri = uri;
				h.ToolTip = m.Value;
				ExplodeUri(h);
				((Run)h.Inlines.FirstInline).Text = "(link)";
				int next_index = m.Index + m.Length;
				Run lastRun = (Run)h.NextInline;

				m = m.NextMatch();
				// Only a second link is converted; a third or later link stays in the final run as
				// plain text.
				if (m != null && m.Success)
				{
					lastRun.Text = text.Substring(next_index, m.Index - next_index);
					h = (Hyperlink)lastRun.NextInline;
					Uri.TryCreate(m.Value, UriKind.Absolute, out uri);
					h.NavigateUri = uri;
					h.ToolTip = m.Value;
					ExplodeUri(h);
					((Run)h.Inlines.FirstInline).Text = "(link)";
					next_index = m.Index + m.Length;
					lastRun = (Run)h.NextInline;
				}
				lastRun.Text = text.Substring(next_index);
			}
		}

		void ExplodeUri(Hyperlink link)
		{
			if (link.NavigateUri == null)
				return;
			Twitter.ExplodeUri(link.NavigateUri.ToString(),
				delegate(string uri) {
					// The lookup callback runs off the UI thread, so the change is posted to the
					// dispatcher; a null or invalid location keeps the original target.
					Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Callback(
						delegate { 
							if (uri != null && Uri.TryCreate(uri, UriKind.Absolute, out Uri target))
							{
								link.NavigateUri = target;
								link.ToolTip = uri;
							}
						}));
				});
		}

		private void OnHyperlinkClick(object sender, RoutedEventArgs e)
		{
			Hyperlink link = (Hyperlink)e.OriginalSource;
			if (link.NavigateUri == null)
				return;
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.NavigateUri.ToString()) { UseShellExecute = true });
		}
	}
}
