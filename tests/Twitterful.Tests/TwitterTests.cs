using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Twitterful.Tests
{
	/// <summary>
	/// Starts the twitter.com stand-in on a free loopback port, makes it the proxy of every request and
	/// trusts its certificate, as a user of the stand-in does.
	/// </summary>
	public class StandIn : IDisposable
	{
		readonly WebApplication _App = TwitterApi.Program.Create(new[] { "--urls", "http://127.0.0.1:0" });

		public StandIn()
		{
			_App.StartAsync().GetAwaiter().GetResult();
			WebRequest.DefaultWebProxy = new WebProxy(_App.Urls.First(u => u.StartsWith("http:")));
			// Create has already run Certificate, which writes twitter.com.crt beside the program.
			X509Certificate2 trusted = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(AppContext.BaseDirectory, "twitter.com.crt"));
			ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => trusted.Equals(certificate);
		}

		public void Dispose()
		{
			_App.StopAsync().GetAwaiter().GetResult();
		}
	}

	public class TwitterTests : IClassFixture<StandIn>
	{
		static async Task<T> Answer<T>(Action<TaskCompletionSource<T>> request)
		{
			// Continuations run asynchronously, so the awaiting test does not resume inline inside
			// the Twitter callback that calls SetResult.
			TaskCompletionSource<T> done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			request(done);
			// WaitAsync throws TimeoutException if the callback never arrives, so a lost answer
			// fails the test instead of hanging it.
			return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
		}

		static Task<XmlDocument> Timeline(string username, string password, DateTime since)
		{
			return Answer<XmlDocument>(done => Twitter.RequestTimeline(username, password, since, done.SetResult));
		}

		static string[] Values(XmlDocument doc, string xpath)
		{
			return doc.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
		}

		static DateTime[] Times(XmlDocument doc)
		{
			return Values(doc, "/statuses/status/created_at")
				.Select(t => DateTime.ParseExact(t, "ddd MMM dd HH:mm:ss zzzz yyyy", CultureInfo.InvariantCulture)).ToArray();
		}

		[Fact]
		public async Task TimelineHoldsOwnAndFollowedStatusesNewestFirstAndSinceOnlyNewer()
		{
			XmlDocument all = await Timeline("alice", "wonderland", DateTime.MinValue);
			// Alice's timeline holds her own statuses plus those of the users her seed entry
			// follows.
			Assert.Equal(new[] { "alice", "bob", "carol" }, Values(all, "/statuses/status/user/screen_name").Distinct().OrderBy(n => n));
			DateTime[] times = Times(all);
			// The times are sorted newest first when the descending sort leaves them unchanged.
			Assert.Equal(times.OrderByDescending(t => t), times);

			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			XmlDocument newer = await Timeline("alice", "wonderland", times[2]);
			Assert.Equal(Values(all, "/statuses/status/id").Take(2), Values(newer, "/statuses/status/id"));
		}

		[Fact]
		public async Task PostedStatusLeadsTheTimeline()
		{
			XmlDocument posted = await Answer<XmlDocument>(done => Twitter.UpdateStatus("dave", "diamonds", "Hello from the tests", done.SetResult));
			Assert.Equal("twitterful", posted["status"]["source"].InnerText);

			XmlDocument timeline = await Timeline("dave", "diamonds", DateTime.MinValue);
			Assert.Equal(posted["status"]["id"].InnerText, Values(timeline, "/statuses/status/id")[0]);
			Assert.Equal("Hello from the tests", Values(timeline, "/statuses/status/text")[0]);
		}

		[Fact]
		public async Task StarAndUnstarShowInTheTimeline()
		{
			await Answer<XmlDocument>(done => Twitter.ChangeStatusStar("bob", "builder", 1, true, done.SetResult));
			XmlDocument starred = await Timeline("bob", "builder", DateTime.MinValue);
			// Stars are kept per caller and status, so favorited shows bob's own star on status 1.
			Assert.Equal("true", starred.SelectSingleNode("/statuses/status[id=1]/favorited").InnerText);

			await Answer<XmlDocument>(done => Twitter.ChangeStatusStar("bob", "builder", 1, false, done.SetResult));
			XmlDocument unstarred = await Timeline("bob", "builder", DateTime.MinValue);
			Assert.Equal("false", unstarred.SelectSingleNode("/statuses/status[id=1]/favorited").InnerText);
		}

		[Fact]
		public async Task DeletedOwnStatusLeavesTheTimeline()
		{
			XmlDocument deleted = await Answer<XmlDocument>(done => Twitter.DeleteStatus("carol", "christmas", 6, done.SetResult));
			Assert.Equal("6", deleted["status"]["id"].InnerText);

			XmlDocument timeline = await Timeline("carol", "christmas", DateTime.MinValue);
			Assert.DoesNotContain("6", Values(timeline, "/statuses/status/id"));
		}

		[Fact]
		public async Task UserDetailsOfAnotherUser()
		{
			XmlDocument doc = await Answer<XmlDocument>(done => Twitter.RequestUserDetail("alice", "wonderland", "carol", done.SetResult));
			XmlElement user = doc["user"];
			Assert.Equal("Carol Carter", user["name"].InnerText);
			Assert.Equal("Glasgow", user["location"].InnerText);
			Assert.Equal("Librarian. Collects links.", user["description"].InnerText);
			Assert.Equal("http://example.com/images/carol.png", user["profile_image_url"].InnerText);
		}

		[Fact]
		public async Task ExplodeUriGivesTheTargetOfAShortLinkOnly()
		{
			Assert.Equal("http://example.com/xaml-intro", await Answer<string>(done => Twitter.ExplodeUri("http://tinyurl.com/5bq2ko", done.SetResult)));
			Assert.Null(await Answer<string>(done => Twitter.ExplodeUri("http://example.com/a", done.SetResult)));
		}

		[Fact]
		public async Task WrongPasswordGivesNull()
		{
			Assert.Null(await Timeline("alice", "not-her-password", DateTime.MinValue));
		}
	}
}
