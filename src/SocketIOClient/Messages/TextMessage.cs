namespace SocketIOClient.Messages
{
	/// <summary>socket.io 0.9 message type 3 (plain text).</summary>
	public class TextMessage : Message
	{
		public TextMessage() : base(eSocketIOMessageTypes.TextMessage)
		{
		}

		public static TextMessage Deserialize(string data)
		{
			return Parse(new TextMessage(), data);
		}
	}
}
