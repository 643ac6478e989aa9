/*
 * Delegate types for callbacks taking zero to three arguments, plus a listener-requirement mode.
 */
using UnityEngine;

public delegate void Callback();
public delegate void Callback<T>( T arg1 );
public delegate void Callback<T,U>( T arg1, U arg2 );
public delegate void Callback<T,U,V>( T arg1, U arg2, V arg3 );

public enum MessengerMode {
	DONT_REQUIRE_LISTENER,
	REQUIRE_LISTENER,
}
