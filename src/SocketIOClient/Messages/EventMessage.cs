using SimpleJSON;

namespace SocketIOClient.Messages
{
	/// <summary>socket.io 0.9 event (type 5), data {"name":...,"args":[...]}.</summary>
	public class EventMessage : Message
	{
		private bool m_bAckWithData;

		private EventMessage() : base(eSocketIOMessageTypes.EventMessage)
		{
		}

		/// <summary>args holds the arguments under "args"; ackWithData asks the server to answer with data ("id+" on the wire).</summary>
		public EventMessage(string name, JSONNode args, string endpoint, bool ackWithData) : base(eSocketIOMessageTypes.EventMessage)
		{
			JSONClass data = new JSONClass();
			data["name"] = name;
			data["args"] = args["args"];
			MessageText = data.ToString();
			Endpoint = endpoint;
			m_bAckWithData = ackWithData;
		}

		public override string Encoded
		{
			get
			{
				if (m_bAckWithData && AckId >= 0)
					return string.Format("{0}:{1}+:{2}:{3}", (int)Type, AckId, Endpoint, MessageText);
				return base.Encoded;
			}
		}

		public static EventMessage Deserialize(string data)
		{
			return Parse(new EventMessage(), data);
		}
	}
}
