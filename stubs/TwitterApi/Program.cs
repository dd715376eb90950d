// Stand-in for the twitter.com XML API and for link shorteners, so that Twitterful can run and be
// tested where the real servers can't be reached. It is not Twitter's code: it answers the requests
// that Twitter.cs makes, on users and statuses held in memory and loaded at start from seed.xml.
// The app reaches it as its proxy (HTTP_PROXY and HTTPS_PROXY=http://127.0.0.1:8080), so Twitter.cs keeps
// its addresses: requests for https://twitter.com go to the API, which answers only over TLS with its own
// certificate, and requests for any other host to the short links.

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipelines;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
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

			X509Certificate2 certificate = Certificate();
			WebApplication app = null;
			WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
			builder.WebHost.ConfigureKestrel(kestrel =>
			{
				kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);
				kestrel.ConfigureEndpointDefaults(listen => listen.Use(next => connection => Tunnel(app, connection, next)));
			});
			app = builder.Build();
			foreach (string url in (app.Configuration["urls"] ?? "http://localhost:5000").Split(';'))
				app.Urls.Add(url);
			app.Urls.Add("https://127.0.0.1:0");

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
				if (!context.Request.IsHttps)
				{
					context.Response.StatusCode = StatusCodes.Status403Forbidden;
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

			// Every matching status comes back in one answer, whereas Twitter's friends_timeline
			// gave at most 20 by default and took count and page arguments for more.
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
					// The text is stored as sent, with no check of its length, while Twitter's
					// update did not accept statuses over 140 characters.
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

			// Deleting is answered on GET here, while Twitter's statuses/destroy asked for POST or
			// DELETE.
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

		// A self-signed certificate for twitter.com, made at the first start and kept beside the program,
		// with twitter.com.crt written next to it: the certificate that a client of the stand-in trusts.
		static X509Certificate2 Certificate()
		{
			string pfx = Path.Combine(AppContext.BaseDirectory, "twitter.com.pfx");
			if (!File.Exists(pfx))
			{
				using RSA key = RSA.Create(2048);
				CertificateRequest request = new CertificateRequest("CN=twitter.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
				names.AddDnsName("twitter.com");
				request.CertificateExtensions.Add(names.Build());
				File.WriteAllBytes(pfx, request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)).Export(X509ContentType.Pfx));
			}
			X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
			File.WriteAllText(Path.ChangeExtension(pfx, ".crt"), certificate.ExportCertificatePem());
			return certificate;
		}

		// An https request through the proxy starts with CONNECT: its tunnel leads to the stand-in's own TLS
		// endpoint, whatever host it names. Any other connection goes on to the server.
		static async Task Tunnel(WebApplication app, ConnectionContext connection, ConnectionDelegate next)
		{
			PipeReader input = connection.Transport.Input;
			while (true)
			{
				ReadResult read = await input.ReadAsync();
				string head = Encoding.ASCII.GetString(read.Buffer.ToArray());
				if (read.IsCompleted || !(head.StartsWith("CONNECT ", StringComparison.Ordinal) || "CONNECT ".StartsWith(head, StringComparison.Ordinal)))
				{
					input.AdvanceTo(read.Buffer.Start);
					await next(connection);
					return;
				}
				int end = head.IndexOf("\r\n\r\n", StringComparison.Ordinal);
				if (end >= 0)
				{
					input.AdvanceTo(read.Buffer.GetPosition(end + 4));
					break;
				}
				input.AdvanceTo(read.Buffer.Start, read.Buffer.End);
			}
			using TcpClient server = new TcpClient();
			await server.ConnectAsync(IPAddress.Loopback, new Uri(app.Urls.First(u => u.StartsWith("https:", StringComparison.Ordinal))).Port);
			using NetworkStream tls = server.GetStream();
			await connection.Transport.Output.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
			await Task.WhenAny(input.AsStream().CopyToAsync(tls), tls.CopyToAsync(connection.Transport.Output.AsStream()));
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
