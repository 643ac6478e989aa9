namespace SocketIOClient.Messages
{
	/// <summary>socket.io 0.9 message type 8 (noop); no content.</summary>
	public class NoopMessage : Message
	{
		public NoopMessage() : base(eSocketIOMessageTypes.Noop)
		{
		}
	}
}
