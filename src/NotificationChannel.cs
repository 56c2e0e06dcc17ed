/*
 * Broadcasts JSON-serialized messages to every channel of the platform's message channel manager
 * under a given sender name. When the manager is not running, posting is skipped and a warning is
 * logged.
 */
using System;
using BPMSoft.Core;
using BPMSoft.Messaging.Common;
using Common.Logging;
using Newtonsoft.Json;

namespace QUASAREL.Core {
	public class NotificationChannel
	{
		
		public const string ProcessEngineSenderName = "ProcessEngine";
		public const string ProcessEngineBackHistoryStateSenderName = "ProcessEngineBackHistoryState";
		private static readonly ILog Log = LogManager.GetLogger("WebSocket");
		
		private static bool CheckCanPostMessage()
		{
			if (!MsgChannelManager.IsRunning)
			{
				Log.WarnFormat("Can't post message while MsgChannelManager is not running");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Each message gets an empty Guid id and the text as its body, and is logged at debug
		/// level before it is posted.
		/// </summary>
		private static void PostMessageInternal(IMsgChannel channel, string sender, string msg)
		{
			var simpleMessage = new SimpleMessage()
			{
				Id = default(Guid),
				Body = msg
			};
			simpleMessage.Header.Sender = sender;
			Log.Debug($"Channel {channel.Name} post for {sender} msg: {msg}");
			channel.PostMessage(simpleMessage);
			
		}

		/// <summary>
		/// The userConnection argument is not used; the message goes to all channels.
		/// </summary>
		public static void PostMessage(UserConnection userConnection, string senderName, object message)
		{
			if(!CheckCanPostMessage()) return;
			var msgText = JsonConvert.SerializeObject(message);

			PostMessageToAll(senderName, msgText);
		}

		/// <summary>
		/// Checks the running state again, so direct calls are guarded too.
		/// </summary>
		public static void PostMessageToAll(string senderName, string messageText)
		{
			if(!CheckCanPostMessage()) return;
			MsgChannelManager msgChannelManager = MsgChannelManager.Instance;
			foreach(IMsgChannel channel in msgChannelManager.Channels.Values) {
				PostMessageInternal(channel, senderName, messageText);
			}
		}

	}
}
