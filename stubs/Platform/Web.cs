// Stand-in of the platform's messaging and web types: only what src/ calls. The host sets
// MsgChannelManager running, adds its channels, builds the requests and reads the redirects.
namespace BPMSoft.Messaging.Common
{
	using System;
	using System.Collections.Generic;

	public interface IMsgChannel
	{
		string Name { get; }
		void PostMessage(SimpleMessage message);
	}

	public class MsgChannelManager
	{
		public static bool IsRunning { get; set; }
		public static MsgChannelManager Instance { get; } = new MsgChannelManager();
		public Dictionary<string, IMsgChannel> Channels { get; } = new Dictionary<string, IMsgChannel>();
	}

	public class SimpleMessage
	{
		public Guid Id { get; set; }
		public string Body { get; set; }
		public MsgHeader Header { get; } = new MsgHeader();
	}

	public class MsgHeader
	{
		public string Sender { get; set; }
	}
}

namespace BPMSoft.Web.Http.Abstractions
{
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;

	public class HttpRequest
	{
		public NameValueCollection Form { get; } = new NameValueCollection();
		public NameValueCollection Headers { get; } = new NameValueCollection();
		public Dictionary<string, HttpPostedFile> Files { get; } = new Dictionary<string, HttpPostedFile>();
	}

	public class HttpPostedFile
	{
		public Stream InputStream { get; set; }
	}

	public class HttpResponse
	{
		public string RedirectLocation { get; private set; }

		public void Redirect(string url)
		{
			RedirectLocation = url;
		}
	}

	public class HttpContext
	{
		public HttpResponse Response { get; } = new HttpResponse();
	}

	public interface IHttpContextAccessor
	{
		HttpContext GetInstance();
	}
}

namespace BPMSoft.Web.Common
{
	using BPMSoft.Core;
	using BPMSoft.Web.Http.Abstractions;

	/// <summary>
	/// The platform sets the connection and the request's context before it calls a service method.
	/// </summary>
	public abstract class BaseService
	{
		public UserConnection UserConnection { get; set; }
		public IHttpContextAccessor HttpContextAccessor { get; set; }
	}
}
