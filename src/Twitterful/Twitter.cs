/*
 * Static helpers that call the Twitter XML API asynchronously, with optional network credentials.
 * Each public request method builds a URL and hands it to RequestXml. RequestXml downloads with a
 * GET when no form values are given and posts them otherwise. Both completion handlers turn the
 * response into a stream, and HandleCallback parses it into an XmlDocument for the caller.
 * Cancellation, request errors and unparseable bodies all reach the caller's callback as null.
 * ExplodeUri separately sends a non-redirecting request to learn where a link points.
 */
using System;
using System.IO;
using System.Net;
using System.Globalization;
using System.Xml;
using System.Collections.Specialized;

namespace Twitterful
{
	public delegate void Callback();
	public delegate void XmlResponse(XmlDocument response);
	public delegate void UriCallback(string uri);
	public delegate void UserEventHandler(object sender, UserEventArgs e);

	internal class Twitter
	{
		const string TwitterBaseUrl = "https://twitter.com/";
		const string TwitterStatusUrl = "https://twitter.com/statuses/";
		const string TimelineBaseUrl = "https://twitter.com/statuses/friends_timeline.xml";
		const string TwitterUserUrl = "https://twitter.com/users/show/";
		const string UpdateBaseUrl = "https://twitter.com/statuses/update.xml";
		const string TwitterStarUrl = "https://twitter.com/favourings";
		const string AddStarUrl = "https://twitter.com/favourings/create/";
		const string RemoveStarUrl = "https://twitter.com/favourings/destroy/";
		const string DeleteStatusUrl = "https://twitter.com/statuses/destroy/";

		/// <summary>
		/// A null username sends no credentials. The callback is passed as the async user state,
		/// which is how the shared completion handlers find it again.
		/// </summary>
		public static void RequestXml(string username, string password,
									  string uri, NameValueCollection postValues, XmlResponse callback)
		{
			WebClient client = new WebClient();
			if (username != null)
				client.Credentials = new NetworkCredential(username, password);
			if (postValues == null)
			{
				client.OpenReadCompleted += OnXmlOpenReadCompleted;
				client.OpenReadAsync(new Uri(uri), callback);
			}
			else
			{
				client.UploadValuesCompleted += OnXmlUploadCompleted;
				client.UploadValuesAsync(new Uri(uri), "POST", postValues, callback);
			}
		}

		/// <summary>
		/// DateTime.MinValue means no filter. Otherwise the time is converted to UTC, formatted
		/// with invariant day and month names, and escaped (spaces become %20), then " GMT" is
		/// appended as "+GMT".
		/// </summary>
		static string TimelineUrl(DateTime sinceWhen)
		{
			if (sinceWhen > DateTime.MinValue)
			{
				string time = sinceWhen.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture);
				return String.Format("{0}?since={1}+GMT", TimelineBaseUrl, Uri.EscapeUriString(time));
			}
			return TimelineBaseUrl;
		}

		/// <summary>
		/// The file value is appended and followed by ".xml"; for example, the delete base with id
		/// 42 ends in "destroy/42.xml".
		/// </summary>
		static string XmlUri(string baseUri, object file)
		{
			return String.Format("{0}{1}.xml", baseUri, file);
		}

		static string UserUrl(string username)
		{
			return XmlUri(TwitterUserUrl, username);
		}

		public static void RequestTimeline(string username, string password,
										   DateTime sinceWhen, XmlResponse callback)
		{
			RequestXml(username, password, TimelineUrl(sinceWhen), null, callback);
		}

		public static void RequestUserDetail(string username, string password, string forUser,
											 XmlResponse callback)
		{
			RequestXml(username, password, UserUrl(forUser), null, callback);
		}

		public static void UpdateStatus(string username, string password, string newStatus,
										XmlResponse callback)
		{
			NameValueCollection postvalues = new NameValueCollection();
			postvalues["status"] = newStatus;
			postvalues["source"] = "twitterful";

			RequestXml(username, password, UpdateBaseUrl, postvalues, callback);
		}

		public static void ChangeStatusStar(string username, string password,
											int id, bool addStar, XmlResponse callback)
		{
			RequestXml(username, password, XmlUri(addStar ? AddStarUrl : RemoveStarUrl, id), null, callback);
		}

		public static void RetrieveStars(string username, string password,
										 XmlResponse callback)
		{
			// An empty file value leaves the favourings base followed directly by ".xml".
			RequestXml(username, password, XmlUri(TwitterStarUrl, ""), null, callback);
		}

		public static void DeleteStatus(string username, string password,
											int id, XmlResponse callback)
		{
			RequestXml(username, password, XmlUri(DeleteStatusUrl, id), null, callback);
		}

		/// <summary>
		/// Automatic redirects are turned off so the first response's Location header can be read;
		/// a response without that header yields null. The callback runs on the thread that
		/// completes the request.
		/// </summary>
		public static void ExplodeUri(string uri, UriCallback callback)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
			req.AllowAutoRedirect = false;
			req.BeginGetResponse(delegate(IAsyncResult result) {
				string location = null;
				try
				{
					var response = req.EndGetResponse(result);
					location = response.Headers["Location"];
					response.Close();
				}
				catch (WebException e)
				{
					// Error statuses arrive as a WebException; its response is closed and the
					// callback still receives null.
					if (e.Response != null)
						e.Response.Close();
					location = null;
				}
				callback(location);
			},
			null);
		}

		static void HandleCallback(object userState, Stream stream)
		{
			XmlResponse callback = userState as XmlResponse;
			if (callback == null)
				return;
			// A null stream means the request failed or was cancelled.
			if (stream == null)
			{
				callback(null);
				return;
			}
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.Load(stream);
			}
			catch
			{
				callback(null);
				return;
			}
			finally
			{
				stream.Close();
			}
			callback(doc);
		}
		static void OnXmlUploadCompleted(object sender, UploadValuesCompletedEventArgs e)
		{
			// Reading e.Result after an error or cancellation would throw, so those cases are
			// checked first. The uploaded response bytes are wrapped in a MemoryStream to share
			// the stream-based parsing path.
			HandleCallback(e.UserState, (e.Cancelled || e.Error != null) ? null : new MemoryStream(e.Result));
		}

		static void OnXmlOpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
		{
			HandleCallback(e.UserState, (e.Cancelled || e.Error != null) ? null : e.Result);
		}
	}
}
