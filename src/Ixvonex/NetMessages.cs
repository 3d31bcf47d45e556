/*
 * Defines the operation codes and the message classes that a client and the server exchange, split
 * into requests and answers. Every message derives from Netmsg_Main and sets OP in its own
 * constructor, so that one shared field names the concrete class. Some messages carry nothing
 * beyond OP. Net_StartAlert carries the room's player and bullet lists as the InRoomPlayers and
 * Bullets types.
 */
using System.Collections.Generic;

/// <summary>
/// What every message carries: its operation. A client sends one message, as JSON, a packet
/// </summary>
public enum NetOP
{
    // Requests
    KeepAlive,
    /// <summary>
    /// Members are numbered by position from 0 (KeepAlive is 0, SignUp is 1), so inserting or
    /// reordering one shifts every later value wherever OP is sent as a number.
    /// </summary>
    SignUp,
    Login,
    AutoLogin,
    GetPlayerCoin,
    JoinRoom,
    Shot,
    SendItem,
    SendMessageInRoom,
    AnimationMovment,
    StopAnimMovment,
    // Answers
    SignupRes,
    LoginRes,
    GetPlayerCoinsRes,
    StartAlert,
    StartingGame,
    SendTurn,
    GameTimer,
    ShootRes,
    SendPlayerHealth,
    SendLose,
    SendBulletType
}

/// <summary>
/// Each subclass sets OP when it is constructed, so reading a packet as this base type is enough to
/// learn which subclass it was built from.
/// </summary>
public class Netmsg_Main
{
    public NetOP OP;
}

#region Requests
public class Net_Signup : Netmsg_Main
{
    public Net_Signup() { OP = NetOP.SignUp; }
    public string nickname;
    public string password;
    public int age;
    public string phonNumber;
    public string deviceId;
}

public class Net_Login : Netmsg_Main
{
    public Net_Login() { OP = NetOP.Login; }
    public string nickname;
    public string password;
}

public class Net_AutoLogin : Netmsg_Main
{
    public Net_AutoLogin() { OP = NetOP.AutoLogin; }
    public string deviceId;
}

public class Net_GetPlayerCoin : Netmsg_Main
{
    public Net_GetPlayerCoin() { OP = NetOP.GetPlayerCoin; }
    public string nickname;
}

/// <summary>
/// Has no fields besides OP: the operation alone makes up the request, as with the other empty
/// message classes below.
/// </summary>
public class Net_JoinRoom : Netmsg_Main
{
    public Net_JoinRoom() { OP = NetOP.JoinRoom; }
}

public class Net_Shoot : Netmsg_Main
{
    public Net_Shoot() { OP = NetOP.Shot; }
    public int c; // colour of the target, -1 for the shooter
}

public class Net_SendItem : Netmsg_Main
{
    public Net_SendItem() { OP = NetOP.SendItem; }
    public int i;
    public int adre;
}

public class Net_SendMessageInRoom : Netmsg_Main
{
    public Net_SendMessageInRoom() { OP = NetOP.SendMessageInRoom; }
    public string text;
    public string nickname;
}

public class Net_syncAnim : Netmsg_Main
{
    public Net_syncAnim() { OP = NetOP.AnimationMovment; }
}

public class Net_syncMovement : Netmsg_Main
{
    public Net_syncMovement() { OP = NetOP.StopAnimMovment; }
}
#endregion

#region Answers
public class Net_SignupRes : Netmsg_Main
{
    public Net_SignupRes() { OP = NetOP.SignupRes; }
    public bool status;
    public int message;
    public string nickname;
    public string avatar;
    public int coin;
    public int gem;
}

public class Net_LoginRes : Netmsg_Main
{
    public Net_LoginRes() { OP = NetOP.LoginRes; }
    public bool status;
    public string nickname;
    public string avatar;
    public int coin;
    public int gem;
}

public class Net_GetPlayerCoinsRes : Netmsg_Main
{
    public Net_GetPlayerCoinsRes() { OP = NetOP.GetPlayerCoinsRes; }
    public int coins;
    public int gems;
}

/// <summary>
/// Reuses the room-state classes InRoomPlayers and Bullets, so any field added to them also goes
/// into this message.
/// </summary>
public class Net_StartAlert : Netmsg_Main
{
    public Net_StartAlert() { OP = NetOP.StartAlert; }
    public List<InRoomPlayers> inRoomPlayers;
    public int c;
    public List<Bullets> bullets;
    public int rounds;
    public int defrounds;
}

public class Net_StartingGame : Netmsg_Main
{
    public Net_StartingGame() { OP = NetOP.StartingGame; }
    public int t;
}

public class Net_SendTurn : Netmsg_Main
{
    public Net_SendTurn() { OP = NetOP.SendTurn; }
    public int t;
}

public class Net_GameTimer : Netmsg_Main
{
    public Net_GameTimer() { OP = NetOP.GameTimer; }
    public int t;
}

public class Net_ShootRes : Netmsg_Main
{
    public Net_ShootRes() { OP = NetOP.ShootRes; }
}

public class Net_SendPlayerHealth : Netmsg_Main
{
    public Net_SendPlayerHealth() { OP = NetOP.SendPlayerHealth; }
    public int color;
    public int health;
}

public class Net_SendLose : Netmsg_Main
{
    public Net_SendLose() { OP = NetOP.SendLose; }
}

public class Net_SendBulletType : Netmsg_Main
{
    public Net_SendBulletType() { OP = NetOP.SendBulletType; }
    public int t;
}
#endregion
