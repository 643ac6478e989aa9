namespace SocketIOClient.Messages
{
	/// <summary>socket.io 0.9 message type 1 (connect).</summary>
	public class ConnectMessage : Message
	{
		public ConnectMessage() : base(eSocketIOMessageTypes.Connect)
		{
		}

		public static ConnectMessage Deserialize(string data)
		{
			return Parse(new ConnectMessage(), data);
		}
	}
}
