using System;

/// <summary>
/// SocketIOClient carries the socketio client implementation of c#
/// </summary>
namespace SocketIOClient
{
	/// <summary>
	/// SocketIOClient namespace holds the default messages supported by socket.io
	/// </summary>
	namespace Messages
	{
		/// <summary>Default socket.io message class</summary>
		public class Message : EventArgs
		{
			public Message()
			{
				AckId = -1;
				Type  = eSocketIOMessageTypes.Undefined;
			}

			public Message(eSocketIOMessageTypes type)
			{
				AckId = -1;
				Type  = type;
			}

			public string MessageText
			{
				get;
				set;
			}

			public int AckId
			{
				get;
				set;
			}

			public eSocketIOMessageTypes Type
			{
				get;
				private set;
			}

			public string Endpoint
			{
				get;
				set;
			}

			public virtual string Encoded
			{
				get
				{
					// Inherit classes with content can override
					int msgType = (int)Type;
					if(AckId >= 0)
					{ // Message with nonce
						return string.Format("{0}:{1}:{2}:{3}", msgType, AckId, Endpoint, MessageText);
					}
					else // Message without nonce
						return string.Format("{0}::{1}:{2}", msgType, Endpoint, MessageText);
				}
			}

			/// <summary>Fills msg from the wire form "type:id:endpoint:data" (an id may end in '+').</summary>
			protected static T Parse<T>(T msg, string data) where T : Message
			{
				string[] parts = data.Split(new char[] { ':' }, 4);
				int id;
				if (parts.Length > 1 && int.TryParse(parts[1].TrimEnd('+'), out id))
					msg.AckId = id;
				msg.Endpoint    = parts.Length > 2 ? parts[2] : string.Empty;
				msg.MessageText = parts.Length > 3 ? parts[3] : string.Empty;
				return msg;
			}
		}
	}
}
