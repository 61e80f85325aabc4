// Stand-in for the Twitter API, which these machines can't reach: statuses/update.xml and
// statuses/mentions.xml over HttpListener, with Basic authorization and an hourly mention limit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
namespace TwitterStub {
	public class Server {
		List<(int id,string user,string text)> statuses = new List<(int,string,string)>();
		Dictionary<string,List<DateTime>> asked = new Dictionary<string,List<DateTime>>();
		int limit;

		public static void Main(string[] args) {
			Start(int.Parse(args[0]),args.Length>1 ? int.Parse(args[1]) : 150);
			Thread.Sleep(Timeout.Infinite);
		}

		public static void Start(int port,int limit) {
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://localhost:"+port+"/");
			listener.Start();
			Server server = new Server { limit=limit };
			new Thread(() => {
				while (true) { server.Handle(listener.GetContext()); }
			}) { IsBackground=true }.Start();
		}

		void Handle(HttpListenerContext ctx) {
			HttpListenerRequest req = ctx.Request;
			string auth = req.Headers["Authorization"];
			XElement answer = null;
			int code = 200;
			if (auth==null || !auth.StartsWith("Basic ")) {
				code=401;
			} else {
				// The password after the colon is ignored, so any password is accepted, unlike the
				// Twitter API, which rejects wrong credentials.
				string user = Encoding.ASCII.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':')[0];
				if (req.HttpMethod=="POST" && req.Url.AbsolutePath.EndsWith("/statuses/update.xml")) {
					statuses.Add((statuses.Count+1,user,req.QueryString["status"]));
					answer=Xml(statuses[^1]);
					Console.WriteLine(statuses[^1]);
				} else if (req.HttpMethod=="GET" && req.Url.AbsolutePath.EndsWith("/statuses/mentions.xml")) {
					if (!asked.ContainsKey(user)) { asked[user]=new List<DateTime>(); }
					asked[user].RemoveAll(t => t<DateTime.UtcNow.AddHours(-1));
					if (asked[user].Count>=limit) {
						code=400;
					} else {
						asked[user].Add(DateTime.UtcNow);
						int since = int.Parse(req.QueryString["since_id"] ?? "0");
						answer=new XElement("statuses",statuses.Where(s => s.id>since && s.text.Contains("@"+user)).Reverse().Select(Xml));
					}
				} else {
					code=404;
				}
			}
			ctx.Response.StatusCode=code;
			if (answer!=null) {
				byte[] buf = Encoding.UTF8.GetBytes(answer.ToString());
				ctx.Response.ContentType="application/xml; charset=utf-8";
				ctx.Response.OutputStream.Write(buf,0,buf.Length);
			}
			ctx.Response.Close();
		}

		static XElement Xml((int id,string user,string text) s) {
			return new XElement("status",new XElement("id",s.id),new XElement("text",s.text),new XElement("user",new XElement("screen_name",s.user)));
		}
	}
}
