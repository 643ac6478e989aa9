/*
 * Routes string-keyed events to delegates stored in one dictionary shared by Messenger,
 * Messenger<T> and Messenger<T, U>. AddListener lets MessengerInternal create the key and reject a
 * mismatched delegate type, then combines the handler in. RemoveListener validates, subtracts the
 * handler, and drops the key once no handlers remain. Broadcast checks the mode, then invokes the
 * stored delegate only if its type matches that arity exactly, and throws otherwise. Because the
 * table is shared, one event name carries one signature at a time.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Messenger internal. Use for global event(type) broadcasting,
/// it allows event receivers to be registered and unregistered dynamically
/// and automatically unregisters all receivers at level loaded,
/// so that the invalid receiver wouldn't exist or throws errors.
///
/// Limitation : only one parameter supported for each delegate at most. 
/// </summary>
static internal class MessengerInternal
{
	/// <summary>
	/// The mode used by the Broadcast overloads that take none: broadcasting a name absent from the
	/// table throws.
	/// </summary>
	static public readonly MessengerMode DEFAULT_MODE = MessengerMode.REQUIRE_LISTENER;
	/// <summary>
	/// Maps each event name to the combined delegate of its listeners; a key holds null only
	/// between OnListenerAdding and the combine that follows.
	/// </summary>
	static public Dictionary<string,Delegate> eventTable = new Dictionary<string, Delegate>();

	static public void OnListenerAdding ( string eventType, Delegate listenerBeingAdded )
	{
		if (!eventTable.ContainsKey(eventType)) {
			// The null placeholder lets the first AddListener combine directly, since a null
			// delegate plus a handler yields that handler.
			eventTable.Add(eventType, null );
		}
		
		Delegate d = eventTable[eventType];
		// The type check is exact, so a Callback<int> and a Callback<long> registered under the
		// same name conflict and throw.
		if (d != null && d.GetType() != listenerBeingAdded.GetType()) {
			throw new ListenerException(string.Format("Attempting to add listener with inconsistent signature for event type {0}. Current listeners have type {1} and listener being added has type {2}", eventType, d.GetType().Name, listenerBeingAdded.GetType().Name));
		}
	}
	
	/// <summary>
	/// Throws for an unknown name, a null entry, or a different delegate type. Removing a correctly
	/// typed handler that was never added passes, and the subtraction leaves the delegate
	/// unchanged.
	/// </summary>
	static public void OnListenerRemoving (string eventType, Delegate listenerBeingRemoved )
	{
		if (eventTable.ContainsKey(eventType)) {
			Delegate d = eventTable[eventType];
			
			if (d == null) {
				throw new ListenerException(string.Format("Attempting to remove listener with for event type {0} but current listener is null.", eventType));
			} else if (d.GetType() != listenerBeingRemoved.GetType()) {
				throw new ListenerException(string.Format("Attempting to remove listener with inconsistent signature for event type {0}. Current listeners have type {1} and listener being removed has type {2}", eventType, d.GetType().Name, listenerBeingRemoved.GetType().Name));
			}
		} else {
			throw new ListenerException(string.Format("Attempting to remove listener for type {0} but Messenger doesn't know about this event type.", eventType));
		}
	}
	
	/// <summary>
	/// Runs after the subtraction: when the last handler goes, the delegate becomes null and the
	/// key is deleted, so a later REQUIRE_LISTENER broadcast of that name throws.
	/// </summary>
	static public void OnListenerRemoved(string eventType)
	{
		if (eventTable.ContainsKey (eventType)) {
			Delegate d = eventTable[eventType];
			
			if (d == null) {
				eventTable.Remove (eventType);
			}
		}
	}
	
	static public void OnBroadcasting(string eventType, MessengerMode mode)
	{
		// Any other mode skips this check, and Broadcast then does nothing for an unknown name.
		if (mode == MessengerMode.REQUIRE_LISTENER && !eventTable.ContainsKey(eventType)) {
			throw new MessengerInternal.BroadcastException(string.Format("Broadcasting message {0} but no listener found. Try marking the message with Messenger.MarkAsPermanent or use Messenger.AddListener/Messenger.RemoveListener.", eventType));
		}
	}
	
	static public BroadcastException CreateBroadcastSignatureException(string eventType)
	{
		return new BroadcastException (string.Format ("Broadcasting message {0} but listeners have a different signature than the broadcaster.", eventType));
	}
	
	public class BroadcastException : Exception
	{
		public BroadcastException(string msg) : base(msg) {}
	}
	
	public class ListenerException : Exception
	{
		public ListenerException(string msg) : base(msg) {}
	}
}


// Messenger class for no parameter
static public class Messenger 
{
	/// <summary>
	/// Refers to the same dictionary instance as MessengerInternal.eventTable, so all arities share
	/// keys.
	/// </summary>
	private static Dictionary<string, Delegate> eventTable = MessengerInternal.eventTable;

	// Add a listener to receive this type of event or message.
	static public void AddListener(string eventType, Callback handler)
	{
		MessengerInternal.OnListenerAdding(eventType, handler);
		// OnListenerAdding has already created the key and rejected any other delegate type, so
		// the cast here succeeds.
		eventTable[eventType] = (Callback) eventTable[eventType] + handler;
	}
	
	// Remove a listener.
	static public void RemoveListener(string eventType, Callback handler)
	{
		MessengerInternal.OnListenerRemoving(eventType, handler);
		eventTable[eventType] = (Callback) eventTable[eventType] - handler;
		MessengerInternal.OnListenerRemoved(eventType);
	}
	
	// Broadcast an event to all registered receivers.
	static public void Broadcast(string eventType)
	{
		Broadcast (eventType, MessengerInternal.DEFAULT_MODE);
	}
	
	
	static public void Broadcast(string eventType, MessengerMode mode)
	{
		MessengerInternal.OnBroadcasting (eventType, mode);
		
		Delegate d;
		if (eventTable.TryGetValue(eventType, out d))
		{
			// A stored delegate of another arity or type argument fails the as-cast and raises the
			// signature exception.
			Callback callback = d as Callback;
			if (callback != null)
			{
				callback();
			} else {
				throw MessengerInternal.CreateBroadcastSignatureException (eventType);
			}
		}
	}
}


// Messenger class for 1 parameter
static public class Messenger<T> 
{
	/// <summary>
	/// Each closed Messenger&lt;T&gt; type gets its own static field, but every one of them refers
	/// to the single shared dictionary.
	/// </summary>
	private static Dictionary<string, Delegate> eventTable = MessengerInternal.eventTable;

	static public void AddListener(string eventType, Callback<T> handler)
	{
		MessengerInternal.OnListenerAdding(eventType, handler);
		eventTable[eventType] = (Callback<T>) eventTable[eventType] + handler;
	}
	
	static public void RemoveListener(string eventType, Callback<T> handler)
	{
		MessengerInternal.OnListenerRemoving(eventType, handler);
		eventTable[eventType] = (Callback<T>) eventTable[eventType] - handler;
		MessengerInternal.OnListenerRemoved(eventType);
	}
	
	static public void Broadcast(string eventType, T arg1)
	{
		Broadcast (eventType, arg1, MessengerInternal.DEFAULT_MODE);
	}
	
	static public void Broadcast(string eventType, T arg1, MessengerMode mode)
	{
		MessengerInternal.OnBroadcasting (eventType, mode);
		Delegate d;
		if (eventTable.TryGetValue(eventType, out d))
		{
			Callback<T> callback = d as Callback<T>;
			if (callback != null)
			{
				callback(arg1);
			} else {
				throw MessengerInternal.CreateBroadcastSignatureException (eventType);
			}
		}
	}
}

// Messenger class for 2 parameter
static public class Messenger<T, U>
{
	private static Dictionary<string, Delegate> eventTable = MessengerInternal.eventTable;

	static public void AddListener(string eventType, Callback<T, U> handler)
	{
		MessengerInternal.OnListenerAdding(eventType, handler);
		eventTable[eventType] = (Callback<T, U>) eventTable[eventType] + handler;
	}
	
	static public void RemoveListener(string eventType, Callback<T, U> handler)
	{
		MessengerInternal.OnListenerRemoving(eventType, handler);
		eventTable[eventType] = (Callback<T, U>) eventTable[eventType] - handler;
		MessengerInternal.OnListenerRemoved(eventType);
	}
	
	static public void Broadcast(string eventType, T arg1, U arg2)
	{
		Broadcast (eventType, arg1, arg2, MessengerInternal.DEFAULT_MODE);
	}
	
	static public void Broadcast(string eventType, T arg1, U arg2, MessengerMode mode)
	{
		MessengerInternal.OnBroadcasting (eventType, mode);
		Delegate d;
		if (eventTable.TryGetValue(eventType, out d))
		{
			Callback<T, U> callback = d as Callback<T, U>;
			if (callback != null)
			{
				callback(arg1, arg2);
			} else {
				throw MessengerInternal.CreateBroadcastSignatureException (eventType);
			}
		}
	}
}
