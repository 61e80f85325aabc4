/*
 * Relays each line typed on standard input to Twitter as a post, and prints incoming messages as
 * "<id> message". The main thread reads input until it ends. A background thread polls Get once a
 * minute and stops when Main returns.
 */
using System;
using System.Threading;
namespace IrcTwitterGateway {
	class Program {
		static int Main(string[] args) {
			if (args.Length<2) {
				Console.WriteLine("usage: IrcTwitterGateway id pass [api url]");
				return 1;
			}
			Twitter twitter;
			try { twitter=new Twitter(args[0],args[1]); } catch (Twitter.InvalidLengthException e) { Print(e); return 1; }
			if (args.Length>2) { twitter.apiUrl=args[2]; }
			twitter.OnTwitterMessage+=(id,message) => Console.WriteLine("<"+id+"> "+message);
			new Thread(() => {
				while (true) {
					// A failed poll is only printed, so the loop keeps polling after errors such
					// as a rate limit.
					try { twitter.Get(twitter.id,twitter.pass); } catch (Exception e) { Print(e); }
					Thread.Sleep(60000);
				}
			}) { IsBackground=true }.Start();
			for (string line;(line=Console.ReadLine())!=null;) {
				try { twitter.Post(line); } catch (Exception e) { Print(e); }
			}
			return 0;
		}

		static void Print(Exception e) { Console.WriteLine(e.GetType().Name+": "+e.Message); }
	}
}
