namespace SocketIOClient.Messages
{
	/// <summary>socket.io 0.9 message type 7 (error).</summary>
	public class ErrorMessage : Message
	{
		public ErrorMessage() : base(eSocketIOMessageTypes.ErrorMessage)
		{
		}

		public static ErrorMessage Deserialize(string data)
		{
			return Parse(new ErrorMessage(), data);
		}
	}
}
