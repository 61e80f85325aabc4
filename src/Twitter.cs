/*
 * Wraps a status service's XML HTTP API with Basic authentication. Post sends one status, and Get
 * polls mentions and raises OnTwitterMessage for each new one. Both try up to six times, with a
 * longer timeout and pause after each failure, and rethrow the last exception if every attempt
 * throws. Get keeps prevRepliesId between calls as the since_id cursor: the first call only sets
 * the cursor, and later calls report mentions newer than it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.Xml;
namespace IrcTwitterGateway {
	class Twitter {
		/// <summary>
		/// Both credentials must be non-empty. They are used for Basic authentication in Post and
		/// to strip the leading mention in Get.
		/// </summary>
		public Twitter(string id,string pass) {
			if (id.Length == 0 || pass.Length == 0) {
				throw new InvalidLengthException();
			}
			this.id=id;
			this.pass=pass;
		}

		[Serializable]
		public class InvalidLengthException:Exception {
			public InvalidLengthException() { }
			public InvalidLengthException(string message) : base(message) { }
			public InvalidLengthException(string message,Exception inner) : base(message,inner) { }
			protected InvalidLengthException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
				: base(info,context) { }
		}

		[Serializable]
		public class APILimitException:Exception {
			public APILimitException() { }
			public APILimitException(string message) : base(message) { }
			public APILimitException(string message,Exception inner) : base(message,inner) { }
			protected APILimitException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
				: base(info,context) { }
		}

		public delegate void TwitterMessageHandler(string id,string message);
		private TwitterMessageHandler handlers = null;
		public string id;
		public string pass;
		public string apiUrl = "https://twitter.com/";
		/// <summary>
		/// Since-id cursor: null until the first Get, then the id of the first status in the latest
		/// non-empty response, or 0 if the first response had none.
		/// </summary>
		decimal? prevRepliesId = null;
		/// <summary>
		/// Handlers are combined and removed under a lock on this instance, so concurrent
		/// subscribers do not lose each other.
		/// </summary>
		public event TwitterMessageHandler OnTwitterMessage {
			add { lock (this) { handlers+=value; } }
			remove { lock (this) { handlers-=value; } }
		}

		private struct TwitterMessage {
			public decimal messageId;
			public string id;
			public string message;
		}

		public void Post(string message) {
			if (message.Length == 0) { throw new InvalidLengthException(); }
			// Longer messages are cut to 157 characters plus "...", which makes exactly 160 in
			// all.
			if (message.Length>160) { message=message.Substring(0,157)+"..."; }
			Exception ex = null;
			// Attempt i waits up to i*10 seconds for a response and, after an exception, sleeps
			// i*10 seconds before the next try, so six failing attempts sleep 210 seconds in
			// total.
			for (int i = 1;i<=6;i++) {
				try {
					// The request body is empty; the status text travels URL-encoded in the query
					// string.
					byte[] buf = Encoding.ASCII.GetBytes("");
					HttpWebRequest req = (HttpWebRequest) HttpWebRequest.Create(apiUrl+"statuses/update.xml?source=irctwittergateway&status="+HttpUtility.UrlEncode(message));
					req.Method="POST";
					req.ContentLength=buf.Length;
					req.ContentType="application/x-www-form-urlencoded";
					req.Headers.Add("Authorization: Basic "+Convert.ToBase64String(Encoding.ASCII.GetBytes(id+":"+pass)));
					req.Headers.Add("X-Twitter-Client: IrcTwitterGateway");
					req.Headers.Add("X-Twitter-Client-Version: 0.01");
					req.Headers.Add("X-Twitter-Client-URL: http://gateway.example/itg.xml");
					req.Timeout=i*10000;
					using (Stream strm = req.GetRequestStream()) {
						strm.Write(buf,0,buf.Length);
					}
					HttpWebResponse res = (HttpWebResponse) req.GetResponse();
					if (res.StatusCode==HttpStatusCode.OK) {
						using (StreamReader sr = new StreamReader(res.GetResponseStream())) {
							sr.ReadToEnd();
						}
						ex=null;
						break;
					}
				} catch (Exception e) {
					ex=e;
					System.Threading.Thread.Sleep(i*10000);
					continue;
				}
			}
			if (ex != null) { throw ex; }
		}

		public void Get(string id,string pass) {
			if (id.Length == 0 || pass.Length == 0) {
				throw new InvalidLengthException();
			}
			Exception ex = null;
			string xml = "";
			for (int i = 1;i<=6;i++) {
				try {
					HttpWebRequest req = (HttpWebRequest) HttpWebRequest.Create(apiUrl+"statuses/mentions.xml"+(prevRepliesId!=null ? "?since_id="+prevRepliesId : ""));
					req.Method="GET";
					req.Headers.Add("Authorization: Basic "+Convert.ToBase64String(Encoding.ASCII.GetBytes(id+":"+pass)));
					req.Headers.Add("X-Twitter-Client: IrcTwitterGateway");
					req.Headers.Add("X-Twitter-Client-Version: 0.01");
					req.Headers.Add("X-Twitter-Client-URL: http://gateway.example/itg.xml");
					req.Timeout=i*10000;
					HttpWebResponse res;
					// A 400 response normally surfaces as a WebException. This filter keeps its
					// response so the check below can turn it into APILimitException, which the
					// outer catch then retries like any other failure.
					try { res=(HttpWebResponse) req.GetResponse(); } catch (WebException we) when ((we.Response as HttpWebResponse)?.StatusCode==HttpStatusCode.BadRequest) { res=(HttpWebResponse) we.Response; }
					if (res.StatusCode==HttpStatusCode.BadRequest) {
						throw new APILimitException();
					}
					if (res.StatusCode==HttpStatusCode.OK) {
						using (StreamReader sr = new StreamReader(res.GetResponseStream())) {
							xml=sr.ReadToEnd();
						}
						ex=null;
						break;
					}
				} catch (Exception e) {
					ex=e;
					System.Threading.Thread.Sleep(i*10000);
					continue;
				}
			}
			if (ex != null) { throw ex; }
			XmlDocument doc = new XmlDocument();
			// A null resolver stops the parser from fetching external DTDs or entities.
			doc.XmlResolver=null;
			doc.LoadXml(xml);
			XmlNodeList statuses = doc.GetElementsByTagName("status");
			List<TwitterMessage> messages = new List<TwitterMessage>();
			foreach (XmlNode status in statuses) {
				TwitterMessage message;
				// Each status must have id, text and user/screen_name children; if one is missing,
				// a NullReferenceException escapes Get.
				message.messageId=decimal.Parse(status["id"].InnerText);
				message.message=status["text"].InnerText;
				message.id=status["user"]["screen_name"].InnerText;
				messages.Add(message);
			}
			// On the first call the statuses only set the cursor, so mentions already present are
			// never raised.
			if (prevRepliesId!=null) {
				if (messages.Count>0) {
					prevRepliesId=messages[0].messageId;
				}
				// Handlers get mentions in reverse response order; the cursor was taken from
				// messages[0] before the reversal.
				messages.Reverse();
				foreach (TwitterMessage message in messages) {
					TwitterMessage postMessage = message;
					// This uses the id field, not the id parameter. For example, with id "bob",
					// "@bob hi" becomes "hi", because "@bob " is id.Length+2 = 5 characters.
					if (postMessage.message.StartsWith("@"+this.id+" ")) {
						postMessage.message=postMessage.message.Substring(this.id.Length+2);
					}
					if (handlers != null) {
						handlers(postMessage.id,postMessage.message);
					}
				}
			} else {
				prevRepliesId=messages.Count>0 ? messages[0].messageId : 0;
			}
		}
	}
}
