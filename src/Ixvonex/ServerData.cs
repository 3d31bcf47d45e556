/*
 * Holds the inspector-set serverPort and ccu values for other server components to read.
 */
using UnityEngine;

public class ServerData : MonoBehaviour
{
    public ushort serverPort;
    public int ccu;
}
