/*
 * Socket.IO message kinds, numbered from zero in declared order.
 */
namespace SocketIOClient.Messages
{
	public enum eSocketIOMessageTypes
	{
		Disconnect,
		Connect,
		Heartbeat,
		TextMessage,
		JSONMessage,
		EventMessage,
		AckMessage,
		ErrorMessage,
		Noop,
		Undefined,
	}
}
