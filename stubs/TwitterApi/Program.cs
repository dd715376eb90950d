// Stand-in for the twitter.com XML API and for link shorteners, so that Twitterful can run and be
// tested where the real servers can't be reached. It is not Twitter's code: it answers the requests
// that Twitter.cs makes, on users and statuses held in memory and loaded at start from seed.xml.
// The app reaches it as its HTTP proxy (HTTP_PROXY=http://127.0.0.1:8080), so Twitter.cs keeps its
// addresses: requests for twitter.com go to the API, requests for any other host to the short links.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TwitterApi
{
	public static class Program
	{
		const string CreatedAtFormat = "ddd MMM dd HH:mm:ss +0000 yyyy";
		const string SinceFormat = "ddd, dd MMM yyyy HH:mm:ss 'GMT'";

		public static void Main(string[] args)
		{
			Create(args).Run();
		}

		public static WebApplication Create(string[] args)
		{
			XElement seed = XElement.Load(Path.Combine(AppContext.BaseDirectory, "seed.xml"));
			Dictionary<string, XElement> users = seed.Elements("user").ToDictionary(u => (string)u.Element("screen_name"));
			List<XElement> statuses = seed.Elements("status").ToList();
			HashSet<string> stars = new HashSet<string>();
			object gate = new object();

			XElement StatusXml(XElement s, string caller)
			{
				return new XElement("status",
					new XElement("id", (int)s.Attribute("id")),
					new XElement("created_at", ((DateTime)s.Attribute("created")).ToString(CreatedAtFormat, CultureInfo.InvariantCulture)),
					new XElement("text", s.Value),
					new XElement("source", (string)s.Attribute("source")),
					new XElement("favorited", stars.Contains(caller + " " + (int)s.Attribute("id")) ? "true" : "false"),
					new XElement("user", users[(string)s.Attribute("user")].Elements()));
			}

			IResult Star(HttpContext context, int id, bool add)
			{
				string caller = (string)context.Items["caller"];
				lock (gate)
				{
					XElement s = statuses.Find(x => (int)x.Attribute("id") == id);
					if (s == null)
						return Results.NotFound();
					if (add)
						stars.Add(caller + " " + id);
					else
						stars.Remove(caller + " " + id);
					return Xml(StatusXml(s, caller));
				}
			}

			WebApplication app = WebApplication.CreateBuilder(args).Build();

			app.Use(async (context, next) =>
			{
				if (context.Request.Host.Host != "twitter.com")
				{
					string link = context.Request.Scheme + "://" + context.Request.Host + context.Request.Path;
					XElement known = seed.Elements("link").FirstOrDefault(l => (string)l.Attribute("short") == link);
					if (known == null)
						context.Response.StatusCode = StatusCodes.Status404NotFound;
					else
						context.Response.Redirect((string)known.Attribute("long"), true);
					return;
				}
				string caller = Caller(users, context.Request.Headers.Authorization);
				if (caller == null)
				{
					context.Response.StatusCode = StatusCodes.Status401Unauthorized;
					context.Response.Headers.WWWAuthenticate = "Basic realm=\"Twitter API\"";
					return;
				}
				context.Items["caller"] = caller;
				await next();
			});

			app.MapGet("/statuses/friends_timeline.xml", (HttpContext context, string since = null) =>
			{
				string caller = (string)context.Items["caller"];
				DateTime after = since == null ? DateTime.MinValue : DateTime.ParseExact(since, SinceFormat,
					CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
				string[] follows = ((string)users[caller].Attribute("follows")).Split(' ');
				lock (gate)
				{
					return Xml(new XElement("statuses", new XAttribute("type", "array"), statuses
						.Where(s => ((string)s.Attribute("user") == caller || follows.Contains((string)s.Attribute("user")))
							&& (DateTime)s.Attribute("created") > after)
						.OrderByDescending(s => (DateTime)s.Attribute("created"))
						.ThenByDescending(s => (int)s.Attribute("id"))
						.Select(s => StatusXml(s, caller))));
				}
			});

			app.MapPost("/statuses/update.xml", async (HttpContext context) =>
			{
				string caller = (string)context.Items["caller"];
				IFormCollection form = await context.Request.ReadFormAsync();
				DateTime now = DateTime.UtcNow;
				lock (gate)
				{
					XElement s = new XElement("status",
						new XAttribute("id", statuses.Max(x => (int)x.Attribute("id")) + 1),
						new XAttribute("user", caller),
						new XAttribute("created", now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond))),
						new XAttribute("source", (string)form["source"]),
						(string)form["status"]);
					statuses.Add(s);
					return Xml(StatusXml(s, caller));
				}
			});

			app.MapGet("/statuses/destroy/{id:int}.xml", (HttpContext context, int id) =>
			{
				string caller = (string)context.Items["caller"];
				lock (gate)
				{
					XElement s = statuses.Find(x => (int)x.Attribute("id") == id);
					if (s == null)
						return Results.NotFound();
					if ((string)s.Attribute("user") != caller)
						return Results.StatusCode(StatusCodes.Status403Forbidden);
					statuses.Remove(s);
					return Xml(StatusXml(s, caller));
				}
			});

			app.MapGet("/favourings/create/{id:int}.xml", (HttpContext context, int id) => Star(context, id, true));
			app.MapGet("/favourings/destroy/{id:int}.xml", (HttpContext context, int id) => Star(context, id, false));

			app.MapGet("/users/show/{screen_name}.xml", (string screen_name) =>
			{
				if (!users.TryGetValue(screen_name, out XElement user))
					return Results.NotFound();
				return Xml(new XElement("user", user.Elements()));
			});

			return app;
		}

		static string Caller(Dictionary<string, XElement> users, string authorization)
		{
			if (authorization == null || !authorization.StartsWith("Basic "))
				return null;
			string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
			if (pair.Length != 2 || !users.TryGetValue(pair[0], out XElement user) || (string)user.Attribute("password") != pair[1])
				return null;
			return pair[0];
		}

		static IResult Xml(XElement element)
		{
			return Results.Text(element.ToString(), "application/xml", Encoding.UTF8);
		}
	}
}
