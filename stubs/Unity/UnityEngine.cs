// Stand-in for the Unity engine's UnityEngine API: only the members that the Ixvonex scripts call.
// Unity itself is the host program; host/ plays its part (creating components, calling their
// messages, running the frame loop).
using System;

namespace UnityEngine
{
    public class GameObject
    {
    }

    public class MonoBehaviour
    {
        public GameObject gameObject = new GameObject();

        public static void print(object message)
        {
            Debug.Log(message);
        }

        public static void DontDestroyOnLoad(GameObject target)
        {
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Mathf
    {
        public static int FloorToInt(float f)
        {
            return (int)Math.Floor(f);
        }
    }

    public static class Random
    {
        /// <summary>A whole number from minInclusive up to maxExclusive, not including it.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            return System.Random.Shared.Next(minInclusive, maxExclusive);
        }

        public static float value => System.Random.Shared.NextSingle();
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
    }

    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }
}
