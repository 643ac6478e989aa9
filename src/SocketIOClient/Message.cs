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
		}
	}
}
