namespace SocketIOClient.Messages
{
	/// <summary>socket.io 0.9 message type 0 (disconnect).</summary>
	public class DisconnectMessage : Message
	{
		public DisconnectMessage() : base(eSocketIOMessageTypes.Disconnect)
		{
		}

		public static DisconnectMessage Deserialize(string data)
		{
			return Parse(new DisconnectMessage(), data);
		}
	}
}
