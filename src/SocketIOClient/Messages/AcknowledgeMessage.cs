using SimpleJSON;

namespace SocketIOClient.Messages
{
	/// <summary>socket.io 0.9 acknowledgement (type 6), data "id" or "id+[args...]".</summary>
	public class AcknowledgeMessage : Message
	{
		public AcknowledgeMessage() : base(eSocketIOMessageTypes.AckMessage)
		{
		}

		/// <summary>The acknowledgement's arguments (empty if it carries none).</summary>
		public JSONArray Args { get; private set; }

		public static AcknowledgeMessage Deserialize(string data)
		{
			AcknowledgeMessage msg = Parse(new AcknowledgeMessage(), data);
			string[] parts = msg.MessageText.Split(new char[] { '+' }, 2);
			int id;
			if (int.TryParse(parts[0], out id))
				msg.AckId = id;
			msg.Args = (parts.Length > 1 ? JSONNode.Parse(parts[1]) as JSONArray : null) ?? new JSONArray();
			return msg;
		}
	}
}
