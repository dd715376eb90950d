/*
 * Routed event data that carries the screen name of the clicked user.
 */
using System.Windows;

namespace Twitterful
{
	public class UserEventArgs : RoutedEventArgs
	{
		public readonly string UserName;

		public UserEventArgs(RoutedEvent routedEvent, object source, string userName)
			: base(routedEvent, source)
		{
			UserName = userName;
		}
	}
}
