/*
 * A login control that exposes the typed username as a bindable dependency property and the
 * password through the password box. Clicking sign-in raises a bubbling SignIn routed event, so
 * any ancestor element can handle it and read both values from the control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Twitterful
{
	public partial class LoginPage : UserControl
	{
		public static readonly DependencyProperty UsernameProperty =
			DependencyProperty.Register("Username", typeof(string), typeof(LoginPage),
										new PropertyMetadata(""));

		public static readonly RoutedEvent SignInEvent =
			EventManager.RegisterRoutedEvent("SignIn", RoutingStrategy.Bubble,
											 typeof(RoutedEventHandler), typeof(LoginPage));

		public LoginPage()
		{
			InitializeComponent();
		}

		public string Username
		{
			get { return (string)GetValue(UsernameProperty); }
			set { SetValue(UsernameProperty, value); }
		}

		/// <summary>
		/// This is a plain property backed by the password box, not a dependency property, so it
		/// cannot be the target of a binding.
		/// </summary>
		public string Password
		{
			get { return password.Password; }
			set { password.Password = value; }
		}

		public event RoutedEventHandler SignIn
		{
			add { AddHandler(SignInEvent, value); }
			remove { RemoveHandler(SignInEvent, value); }
		}

		private void signin_Click(object sender, RoutedEventArgs e)
		{
			// The event carries no data, so handlers read Username and Password from the sender.
			RaiseEvent(new RoutedEventArgs(LoginPage.SignInEvent));
		}
	}
}
