namespace SocketIOClient.Messages
{
	/// <summary>socket.io 0.9 message type 2 (heartbeat); no content.</summary>
	public class Heartbeat : Message
	{
		public Heartbeat() : base(eSocketIOMessageTypes.Heartbeat)
		{
		}
	}
}
