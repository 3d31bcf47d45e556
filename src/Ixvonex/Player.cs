using MongoDB.Bson;

/// <summary>
/// A document of the Players collection
/// </summary>
public class Player
{
    public ObjectId _id;
    public string nickname;
    public string Password;
    public string Avatar = "avatar_0";
    public bool IsOnline;
    public string inRoomId = "";
    public int Coins;
    public int Gems;
    public int Age;
    public string phoneNumber;
    public string deviceId;
}
