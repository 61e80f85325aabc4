/*
 * Tests Twitter against a TwitterStub server on a free local port, covering mention order,
 * truncation, empty values and the rate limit.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Xunit;
namespace IrcTwitterGateway {
	public class TwitterTests {
		static string Stub(int limit) {
			// Port 0 makes the system pick a free port; it is released so the stub can listen on
			// it.
			TcpListener free = new TcpListener(IPAddress.Loopback,0);
			free.Start();
			int port = ((IPEndPoint) free.LocalEndpoint).Port;
			free.Stop();
			TwitterStub.Server.Start(port,limit);
			return "http://localhost:"+port+"/";
		}

		[Fact]
		public void MentionsArriveOldestFirstAfterTheBaseline() {
			string api = Stub(150);
			Twitter alice = new Twitter("alice","a") { apiUrl=api }, bob = new Twitter("bob","b") { apiUrl=api };
			List<string> got = new List<string>();
			bob.OnTwitterMessage+=(id,message) => got.Add(id+": "+message);
			alice.Post("@bob before");
			// This first Get only sets a baseline, so the earlier "before" mention is not
			// delivered.
			bob.Get(bob.id,bob.pass);
			Assert.Empty(got);
			alice.Post("@bob one");
			alice.Post("@bob two");
			bob.Get(bob.id,bob.pass);
			Assert.Equal(new[] { "alice: one","alice: two" },got);
		}

		[Fact]
		public void LongStatusIsCutAndEmptyValuesThrow() {
			string api = Stub(150);
			Twitter alice = new Twitter("alice","a") { apiUrl=api }, bob = new Twitter("bob","b") { apiUrl=api };
			List<string> got = new List<string>();
			bob.OnTwitterMessage+=(id,message) => got.Add(message);
			bob.Get(bob.id,bob.pass);
			alice.Post("@bob "+new string('x',195));
			bob.Get(bob.id,bob.pass);
			// "@bob " plus 195 x's makes 200 characters; 5 + 152 + 3 ("...") gives 160 characters
			// kept.
			Assert.Equal(new string('x',152)+"...",Assert.Single(got));
			Assert.Throws<Twitter.InvalidLengthException>(() => new Twitter("","a"));
			Assert.Throws<Twitter.InvalidLengthException>(() => new Twitter("alice",""));
			Assert.Throws<Twitter.InvalidLengthException>(() => alice.Post(""));
		}

		[Fact]
		public void RateLimitedGetThrowsAPILimitException() {
			// A limit of 0 makes the stub answer 400 to every mentions request.
			Twitter bob = new Twitter("bob","b") { apiUrl=Stub(0) };
			Assert.Throws<Twitter.APILimitException>(() => bob.Get(bob.id,bob.pass));
		}
	}
}
