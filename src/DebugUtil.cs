using UnityEngine;
using System;

public class DebugUtil {    
    public static void Log(object value)
    {
#if (UNITY_STANDALONE || UNITY_EDITOR)
		Debug.Log(value);
#endif
    }

    public static void LogError(object value)
    {
#if (UNITY_STANDALONE || UNITY_EDITOR)
		Debug.LogError(value);
#endif
    }

    public static void LogWarning(object value)
    {
#if (UNITY_STANDALONE || UNITY_EDITOR)
			Debug.LogWarning(value);
#endif
    }

    public static void LogException(Exception value)
    {
#if (UNITY_STANDALONE || UNITY_EDITOR)
		Debug.LogException(value);
#endif
    }
}
