/*
 * Holds the server's state for one room: its settings, turn and round counters, a timer, the
 * bullet list and the players in it. InRoomPlayers and Bullets are also sent to clients inside
 * Net_StartAlert.
 */
using System.Collections.Generic;
using System.Threading;

public class Rooms
{
    public string roomId;
    public int gameType;
    public int membersLimit;
    public bool inGame;
    public int turn;
    public bool reverse;
    public int cost;
    public bool boostShot;
    public int rounds;
    public int defrounds;
    public float timer;
    public bool timerRunning;
    public List<Bullets> bullets;
    public List<InRoomPlayers> inRoomPlayers;
    /// <summary>
    /// Winners starts as an empty list, while bullets and inRoomPlayers stay null until they are
    /// assigned.
    /// </summary>
    public List<int> Winners = new List<int>();
    public CancellationTokenSource cancellationTokenSource;
}

public class InRoomPlayers
{
    public string nickname;
    public string avatar;
    public bool isOnline;
    public int color;
    public int health;
    public List<int> items;
}

public class Bullets
{
    public int type; // 1 live, 0 blank
}

public class Events
{
}
