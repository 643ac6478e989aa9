namespace SocketIOClient.Messages
{
	/// <summary>socket.io 0.9 message type 4 (JSON data).</summary>
	public class JSONMessage : Message
	{
		public JSONMessage() : base(eSocketIOMessageTypes.JSONMessage)
		{
		}

		public static JSONMessage Deserialize(string data)
		{
			return Parse(new JSONMessage(), data);
		}
	}
}
