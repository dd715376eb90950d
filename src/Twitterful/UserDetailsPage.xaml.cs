/*
 * Shows one user's profile: real name, location, bio and image URI as dependency properties for
 * binding. Setting Username clears those four values and requests the user's details with
 * AuthUsername and AuthPassword. On a non-null reply, they are filled from the reply's "user"
 * element. The back button raises the bubbling Back event, which the hosting window handles.
 */
#region Using Directives

using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Xml;

#endregion

namespace Twitterful
{
	public partial class UserDetailsPage : UserControl
	{
		public static readonly RoutedEvent BackEvent = EventManager.RegisterRoutedEvent(
			"Back", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(LoginPage));

		/// <summary>
		/// The change callback runs only when the value actually changes, so setting the same
		/// username again does not reload the details.
		/// </summary>
		public static readonly DependencyProperty UsernameProperty = DependencyProperty.Register(
				   "Username", typeof(string), typeof(UserDetailsPage),
				   new PropertyMetadata("", OnUsernameChanged));

		public static readonly DependencyProperty RealNameProperty = DependencyProperty.Register(
					"RealName", typeof(string), typeof(UserDetailsPage), new PropertyMetadata(""));

		public static readonly DependencyProperty LocationProperty = DependencyProperty.Register(
			"Location", typeof(string), typeof(UserDetailsPage), new PropertyMetadata(""));

		public static readonly DependencyProperty BioProperty = DependencyProperty.Register(
			"Bio", typeof(string), typeof(UserDetailsPage), new PropertyMetadata(""));

		public static readonly DependencyProperty ImageUriProperty = DependencyProperty.Register(
			"ImageUri", typeof(string), typeof(UserDetailsPage), new PropertyMetadata(""));

		public UserDetailsPage()
		{
			InitializeComponent();
		}

		public event RoutedEventHandler Back
		{
			add { AddHandler(BackEvent, value); }
			remove { RemoveHandler(BackEvent, value); }
		}

		void back_Click(object sender, RoutedEventArgs e)
		{
			this.RaiseEvent(new RoutedEventArgs(BackEvent));
		}

		public string Username
		{
			get { return (string)GetValue(UsernameProperty); }
			set { SetValue(UsernameProperty, value); }
		}

		static void OnUsernameChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			UserDetailsPage page = obj as UserDetailsPage;

			// Old values are cleared first, so the previous user's details are not shown while the
			// request is pending.
			page.ImageUri = null;
			page.Bio = null;
			page.Location = null;
			page.RealName = null;

			// If the reply is null, the fields stay cleared.
			Twitter.RequestUserDetail(page.AuthUsername, page.AuthPassword, page.Username, doc =>
				{
					if (doc == null)
						return;

					XmlElement user = doc["user"];
					page.ImageUri = user["profile_image_url"].InnerText;
					page.Bio = user["description"].InnerText;
					page.Location = user["location"].InnerText;
					page.RealName = user["name"].InnerText;
				});
		}

		public string RealName
		{
			get { return (string)GetValue(RealNameProperty); }
			set { SetValue(RealNameProperty, value); }
		}

		public string Location
		{
			get { return (string)GetValue(LocationProperty); }
			set { SetValue(LocationProperty, value); }
		}

		public string Bio
		{
			get { return (string)GetValue(BioProperty); }
			set { SetValue(BioProperty, value); }
		}

		public string ImageUri
		{
			get { return (string)GetValue(ImageUriProperty); }
			set { SetValue(ImageUriProperty, value); }
		}

		/// <summary>
		/// These must be set before Username changes, because the change callback reads them for
		/// the request.
		/// </summary>
		public string AuthUsername;
		public string AuthPassword;
	}
}
