/*
 * A generic three-argument front end to a string-keyed event table shared with MessengerInternal.
 * Listeners of every arity live in one dictionary, and the shared checks run before each add,
 * remove and broadcast.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Messenger class which uses arguments.
/// </summary>
/// <typeparam name="T">Argument 1 type.</typeparam>
/// <typeparam name="U">Argument 2 type.</typeparam>
/// <typeparam name="V">Argument 3 type.</typeparam>
public static class Messenger<T,U,V>  {

    private static Dictionary<string, Delegate> eventTable = MessengerInternal.eventTable;
    
    public static void AddListener(string eventType, Callback<T,U,V> handler) {
        MessengerInternal.OnListenerAdding(eventType, handler);
        // Delegate addition chains the handler onto any handlers already stored under this name.
        eventTable[eventType] = (Callback<T,U,V>)eventTable[eventType] + handler;
    }
    
    public static void RemoveListener(string eventType, Callback<T,U,V> handler) {
        MessengerInternal.OnListenerRemoving(eventType, handler);
        eventTable[eventType] = (Callback<T,U,V>)eventTable[eventType] - handler;
        MessengerInternal.OnListenerRemoved(eventType);
    }
    
    public static void Broadcast(string eventType, T arg1, U arg2, V arg3) {
        Broadcast(eventType, arg1, arg2, arg3, MessengerInternal.DEFAULT_MODE);
    }
 
    public static void Broadcast(string eventType, T arg1, U arg2, V arg3, MessengerMode mode) {
        MessengerInternal.OnBroadcasting(eventType, mode);
        Delegate d;
        // An unknown event name is silently ignored. A stored value that is not a Callback<T,U,V>,
        // including a null one, raises the signature exception.
        if (eventTable.TryGetValue(eventType, out d)) {
            Callback<T, U, V> callback = d as Callback<T, U, V>;
            
            if (callback != null) {
                callback(arg1, arg2, arg3);
            } else {
                throw MessengerInternal.CreateBroadcastSignatureException(eventType);
            }
        }
    }

}
