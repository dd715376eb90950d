/*
 * Shows a status list bound through an XmlDataProvider and keeps it current. Refresh sends a
 * timeline request. The first reply becomes the bound document, and later replies are merged into
 * the top of it. Fixup adds display-only child elements to each status, such as relative_time, the
 * text split around links, and deletable. Button clicks inside list items are told apart by
 * element Name and act on the XmlElement held in the button's Tag. A status box with a placeholder
 * text posts a status on Enter. A two-minute timer repeats the refresh after each reply while a
 * user is signed in.
 */
#region Using Directives

using System;
using System.Globalization;
using System.Text.RegularExpressions;

using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using System.Xml;

#endregion

namespace Twitterful
{
	public partial class TimelinePage : UserControl
	{
		/// <summary>
		/// Raised from OnMouseDownInList with the clicked username text, and bubbles to the hosting
		/// window.
		/// </summary>
		public static readonly RoutedEvent ShowUserEvent = EventManager.RegisterRoutedEvent(
				  "ShowUser", RoutingStrategy.Bubble, typeof(UserEventHandler), typeof(LoginPage));

		/// <summary>
		/// Newest created_at seen so far. It is passed to each request and reset to MinValue when
		/// the credentials change.
		/// </summary>
		private DateTime _Latest = DateTime.MinValue;

		/// <summary>
		/// Placeholder shown in the empty status box. It is treated as no text everywhere below.
		/// </summary>
		const string Status_Default = "What are you doing?";
		public TimelinePage()
		{
			InitializeComponent();
			status.GotFocus += OnStatusGotFocus;
			status.LostFocus += OnStatusLostFocus;
			status.TextChanged += OnStatusTextChanged;

			Application.Current.Activated += OnParentActivated;
			Application.Current.Deactivated += OnParentDeactivated;

			// The timer stays off until a request completes. Refresh turns it off and the request
			// callback turns it back on, so at most one timed request is pending.
			_Timer = new DispatcherTimer();
			_Timer.Interval = TimeSpan.FromMinutes(2);
			_Timer.Tick += OnTimerTick;

			// Handlers are added on this control so that routed events from any item template
			// element reach them. Both click handlers get every click, and each one filters by
			// type and Name.
			AddHandler(MouseDownEvent, new RoutedEventHandler(OnMouseDownInList));
			AddHandler(Button.ClickEvent, new RoutedEventHandler(OnButtonClick));
			AddHandler(Button.ClickEvent, new RoutedEventHandler(OnStarClick));
		}

		/// <summary>
		/// Only a TextBlock named "username" counts. Its displayed text becomes the UserName of the
		/// raised event.
		/// </summary>
		void OnMouseDownInList(object sender, RoutedEventArgs e)
		{
			TextBlock text = e.OriginalSource as TextBlock;

			if (text == null)
				return;

			if (text.Name != "username")
				return;

			this.RaiseEvent(new UserEventArgs(ShowUserEvent, text, text.Text));
		}
		void OnButtonClick(object sender, RoutedEventArgs e)
		{
			Button button = e.OriginalSource as Button;

			if (button == null)
				return;

			string name = button.Name;

			if (!name.StartsWith("btn_"))
				return;

			if (name == "btn_direct")
			{
				status.Text = string.Format("D {0} ", ((XmlElement)button.Tag).InnerText);
				status.Focus();
				status.Select(status.Text.Length, 0);
			}
			else if (name == "btn_reply")
			{
				status.Text = string.Format("@{0} ", ((XmlElement)button.Tag).InnerText);
				status.Focus();
				status.Select(status.Text.Length, 0);
			}
			else if (name == "btn_trash")
			{
				// The confirm panel is looked up inside the same list item as the button, so only
				// that status's confirmation animates.
				FrameworkElement confirm = FindRelatedItemByName(button, "trash_confirm");

				if (confirm != null)
				{
					Storyboard sb = (Storyboard)confirm.FindResource("ConfirmDelete");
					confirm.BeginStoryboard(sb);
				}
			}
			else if (name == "btn_cancel_delete")
			{
				FrameworkElement confirm = FindRelatedItemByName(button, "trash_confirm");

				if (confirm != null)
				{
					Storyboard sb = (Storyboard)confirm.FindResource("CancelDelete");
					confirm.BeginStoryboard(sb);
				}
			}
			else if (name == "btn_really_delete")
			{
				// The local node is removed only when the delete callback gets a non-null
				// document. A failed call leaves the list unchanged.
				if (!GetID(button.Tag, out int id))
					return;

				Twitter.DeleteStatus(_Username, _Password, id, doc => { if (doc != null) RemoveStatusFromList(id); });
			}
		}
		/// <summary>
		/// Walks up logical Parent links until it reaches an element named "grid", which is taken
		/// as the item's root. It returns null if the chain reaches a non-FrameworkElement or runs
		/// out first.
		/// </summary>
		FrameworkElement FindItemRoot(FrameworkElement child)
		{
			DependencyObject obj = child;

			while (true)
			{
				FrameworkElement fe = obj as FrameworkElement;

				if (fe == null)
					return null;

				if (fe.Name == "grid")
					return fe;

				obj = fe.Parent;
			}
		}
		FrameworkElement FindRelatedItemByName(FrameworkElement child, string name)
		{
			FrameworkElement item = FindItemRoot(child);

			if (item == null) return null;
			return item.FindName(name) as FrameworkElement;
		}
		/// <summary>
		/// Removes the first status whose id text equals id.ToString(). Because the list is bound
		/// to this document, the removal also drops the item from view.
		/// </summary>
		void RemoveStatusFromList(int id)
		{
			XmlNode found = null;
			XmlDocument doc = GetDocument();
			if (doc == null) return;

			foreach (XmlNode node in doc["statuses"])
			{
				if (node["id"].InnerText == id.ToString())
				{
					found = node;
					break;
				}
			}

			if (found != null)
				doc["statuses"].RemoveChild(found);
		}
		/// <summary>
		/// Returns true only when tag is an XmlElement whose text parses as an int. On false, id
		/// has no usable value.
		/// </summary>
		bool GetID(object tag, out int id)
		{
			id = -1;
			XmlElement elem = tag as XmlElement;
			return elem != null && int.TryParse(elem.InnerText, out id);
		}
		/// <summary>
		/// Sends the star state only when IsChecked has a value. No callback is passed, so a failed
		/// call does not reset the toggle.
		/// </summary>
		void OnStarClick(object sender, RoutedEventArgs e)
		{
			ToggleButton button = e.OriginalSource as ToggleButton;

			if (button == null)
				return;

			if (button.Name != "btn_star")
				return;
			if (!GetID(button.Tag, out int id) || !button.IsChecked.HasValue)
				return;
			Twitter.ChangeStatusStar(_Username, _Password, id, button.IsChecked.Value, null);
		}

		public event UserEventHandler ShowUser
		{
			add { AddHandler(ShowUserEvent, value); }
			remove { RemoveHandler(ShowUserEvent, value); }
		}

		/// <summary>
		/// When the app loses activation, focus does not change, so the placeholder is restored
		/// here if the box is empty.
		/// </summary>
		void OnParentDeactivated(object sender, EventArgs e)
		{
			if (status.Text == "")
				status.Text = Status_Default;
		}
		/// <summary>
		/// On return to the app, the placeholder is cleared if the box still holds focus, and
		/// restored if the box is empty but unfocused.
		/// </summary>
		void OnParentActivated(object sender, EventArgs e)
		{
			if (status.IsFocused && status.Text == Status_Default)
				status.Text = "";

			else if (!status.IsFocused && status.Text == "")
				status.Text = Status_Default;
		}
		void OnStatusGotFocus(object sender, RoutedEventArgs e)
		{
			if (status.Text == Status_Default)
				status.Text = "";
		}
		void OnStatusLostFocus(object sender, RoutedEventArgs e)
		{
			if (status.Text == "")
				status.Text = Status_Default;
		}
		void OnStatusTextChanged(object sender, TextChangedEventArgs e)
		{
			// The placeholder counts as no text. With 150 characters typed this shows "-10 chars
			// left".
			int chars = 140;

			if (status.Text != Status_Default)
				chars = 140 - status.Text.Length;

			remaining.Text = PluralString("{0} char{1} left", chars);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (status.IsFocused)
			{
				// On Enter with real text, the status is posted and the box is cleared at once.
				// The list refreshes only when the post's callback runs.
				if (e.Key == Key.Return && status.Text != "" && status.Text != Status_Default)
				{
					Twitter.UpdateStatus(_Username, _Password, status.Text, doc => Refresh());
					status.Text = "";
					e.Handled = true;
				}
				else if (e.Key == Key.Escape)
				{
					status.Text = "";
					e.Handled = true;
				}
			}

			base.OnKeyDown(e);
		}

		/// <summary>
		/// Skips timer ticks after logout, when the credentials are null.
		/// </summary>
		void OnTimerTick(object sender, EventArgs e)
		{
			if (_Username == null)
				return;

			Refresh();
		}

		#region Date/Time

		/// <summary>
		/// {0} takes the number and {1} takes "s" unless the number is exactly 1. For example, 1
		/// gives "1 char" and 0 gives "0 chars".
		/// </summary>
		public static string PluralString(string fmt, int arg)
		{
			return string.Format(fmt, arg, arg == 1 ? "" : "s");
		}
		public static string PluralString(string fmt, double arg)
		{
			return PluralString(fmt, (int)Math.Round(arg));
		}

		/// <summary>
		/// Whole calendar days between the dates pick the wording, so a time from late yesterday
		/// reads "yesterday @" even if it was minutes ago. For today's times, 90 minutes gives
		/// TotalHours 1.5, which rounds to "2 hours ago".
		/// </summary>
		public static string GetRelativeString(DateTime time)
		{
			TimeSpan age = DateTime.Now - time;
			TimeSpan agediff = DateTime.Today - time.Date;

			if (agediff.TotalDays > 2)
				return time.ToString("dddd @ h:mmtt").ToLower();

			if (agediff.TotalDays >= 1)
				return "yesterday @ " + time.ToString("h:mmtt").ToLower();

			if (age.TotalHours > 1)
				return PluralString("{0} hour{1} ago", age.TotalHours);

			if (age.TotalMinutes > 1)
				return PluralString("{0} minute{1} ago", age.TotalMinutes);

			return PluralString("{0} second{1} ago", age.TotalSeconds);
		}

		#endregion
		#region Xml helpers

		/// <summary>
		/// Reuses an existing child with this name, so running Fixup again on a status overwrites
		/// the values instead of adding duplicate elements.
		/// </summary>
		public static XmlNode AppendNode(XmlNode parent, string name, string innerText)
		{
			XmlNode node = parent[name];

			if (node == null)
			{
				node = parent.OwnerDocument.CreateElement(name);
				parent.AppendChild(node);
			}

			node.InnerText = innerText;
			return node;
		}

		#endregion

		private DispatcherTimer _Timer;

		/// <summary>
		/// Returns the document behind the current list binding, or null if there is no binding or
		/// no XmlDataProvider.
		/// </summary>
		XmlDocument GetDocument()
		{
			Binding bin = BindingOperations.GetBinding(statusList, ItemsControl.ItemsSourceProperty);

			if (bin == null)
				return null;

			XmlDataProvider xdp = bin.Source as XmlDataProvider;

			if (xdp == null)
				return null;

			return xdp.Document;
		}

		string _Username;
		string _Password;
		/// <summary>
		/// Resets _Latest and drops the binding, so the next reply becomes a fresh document instead
		/// of being merged into the old one.
		/// </summary>
		public void Refresh(string username, string password)
		{
			_Username = username;
			_Password = password;
			_Latest = DateTime.MinValue;
			BindingOperations.ClearBinding(statusList, ItemsControl.ItemsSourceProperty);
			Refresh();
		}
		public void Refresh()
		{
			_Timer.IsEnabled = false;

			if (_Username == null)
				return;

			wait.Start();

			Binding bin = BindingOperations.GetBinding(statusList, ItemsControl.ItemsSourceProperty);

			XmlDataProvider prov;
			XmlDocument orig = null;

			// With no provider bound, a new one is created, and the reply will become its whole
			// document. Otherwise orig keeps the shown document for merging.
			if (bin == null || (prov = bin.Source as XmlDataProvider) == null)
			{
				prov = new XmlDataProvider();
				prov.XPath = "/statuses/status";
				bin = new Binding();
				bin.Source = prov;
				bin.Mode = BindingMode.OneWay;

				BindingOperations.SetBinding(statusList, ItemsControl.ItemsSourceProperty, bin);
			}
			else
				orig = prov.Document;

			Twitter.RequestTimeline(_Username, _Password, _Latest, doc =>
				{
					wait.Stop();
					_Timer.IsEnabled = true;

					// The shown statuses are fixed up again before the null check, so their
					// relative times and deletable flags are updated even when the request fails.
					if (orig != null)
						Fixup(orig);

					if (doc == null)
						return;

					Fixup(doc);

					if (orig == null)
					{
						prov.Document = doc;
					}
					else
					{
						XmlElement newRoot = doc["statuses"];
						XmlElement shownRoot = orig["statuses"];

						// New nodes are imported because they belong to another XmlDocument. Each
						// is inserted before the old first child, so they keep their reply order
						// above the old items.
						XmlNode before = shownRoot.ChildNodes.Count == 0 ? null : shownRoot.ChildNodes[0];

						foreach (XmlNode node in newRoot)
							shownRoot.InsertBefore(orig.ImportNode(node, true), before);

						// The same number of nodes is then trimmed from the end, so the list
						// length stays fixed. For example, 20 shown plus 3 new becomes 23, and
						// trimming leaves 20.
						for (int i = 0; i < newRoot.ChildNodes.Count; i++)
							shownRoot.RemoveChild(shownRoot.ChildNodes[shownRoot.ChildNodes.Count - 1]);

						DelayShine(newRoot.ChildNodes.Count);
					}
				});
		}
		/// <summary>
		/// Shine is deferred to ApplicationIdle so the containers for the newly inserted items are
		/// generated before it looks them up.
		/// </summary>
		void DelayShine(int count)
		{
			Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (NoArgs)(() => Shine(count)));
		}
		/// <summary>
		/// The merged items are at indices 0 to count-1. Items without a generated container are
		/// skipped, and the rest play their "shine" storyboard.
		/// </summary>
		void Shine(int count)
		{
			for (int i = count - 1; i >= 0; i--)
			{
				ContentPresenter Entry = (ContentPresenter)statusList.ItemContainerGenerator.ContainerFromIndex(i);

				if (Entry == null)
					continue;

				DataTemplate Template = Entry.ContentTemplate;
				Grid Shinebox = (Grid)Template.FindName("grid", Entry);

				if (Shinebox != null)
				{
					Storyboard sb = (Storyboard)Shinebox.FindResource("shine");
					Shinebox.BeginStoryboard(sb);
				}
			}
		}

		/// <summary>
		/// For each status, adds or overwrites deletable (Visible only when screen_name equals the
		/// signed-in user, case-sensitively), relative_time, source_name and the text parts, and
		/// raises _Latest to the newest created_at.
		/// </summary>
		void Fixup(XmlDocument doc)
		{
			if (doc == null)
				return;

			foreach (XmlNode node in doc["statuses"])
			{
				AppendNode(node, "deletable", string.Compare(node["user"]["screen_name"].InnerText, _Username) == 0 ? "Visible" : "Collapsed");

				// ParseExact throws if created_at does not match this exact pattern.
				DateTime time = DateTime.ParseExact(node["created_at"].InnerText, "ddd MMM dd HH:mm:ss zzzz yyyy", CultureInfo.InvariantCulture);

				if (time > _Latest)
					_Latest = time;

				AppendNode(node, "relative_time", GetRelativeString(time));

				// <a href="http://en.wikipedia.org/wiki/ASP.NET" rel="nofollow">ASP.NET</a>
				string source = node["source"].InnerText;
				// The greedy match takes the text between the first '>' and the last '<'. Plain
				// text without tags is used as is.
				Match match = Regex.Match(source, @"\>(?<name>.+)\<");
				AppendNode(node, "source_name", match.Success ? match.Groups["name"].Value : source);

				string text = node["text"].InnerText;
				match = Regex.Match(text, @"(?<link>(https?)://[^\s]+)");

				if (match.Success)
				{
					AppendNode(node, "text1", text.Substring(0, match.Index));
					AppendNode(node, "link1", match.Value);

					int next = match.Index + match.Length;
					match = match.NextMatch();

					if (match.Success)
					{
						AppendNode(node, "text2", text.Substring(next, match.Index - next));
						AppendNode(node, "link2", match.Value);

						next = match.Index + match.Length;
					}

					AppendNode(node, "text3", text.Substring(next));
				}
				else
				{
					AppendNode(node, "text1", text);
				}
			}
		}

		void RunStoryboard(string name)
		{
			Storyboard sb = (Storyboard)this.FindResource(name);
			this.BeginStoryboard(sb);
		}
		/// <summary>
		/// True means the next click hides the status area.
		/// </summary>
		bool _Collapsing = true;
		void collapse_Click(object sender, RoutedEventArgs e)
		{
			if (_Collapsing)
				RunStoryboard("HideStatus");
			else
				RunStoryboard("ShowStatus");

			_Collapsing = !_Collapsing;
		}
		/// <summary>
		/// Gives the lambda a concrete delegate type, so it can be passed to
		/// Dispatcher.BeginInvoke.
		/// </summary>
		delegate void NoArgs();
	}
}
