using MongoDB.Driver;
using Xunit;

namespace Ixvonex.Tests;

public class AccountTests
{
    [Fact]
    public void Start_AcceptsConnections_AndSaysWhenThePortIsTaken()
    {
        using GameServer server = new GameServer();
        using Client client = new Client(server);
        // A fresh connection is sent nothing unasked, so the only message is the KeepAlive echo.
        Assert.Single(client.Sync());

        using GameServer second = new GameServer(server.port, 600);
        // The second host reports the taken port in its output. Its two-argument constructor does
        // not wait for a start line.
        second.WaitForOutput("Failed to bind port : " + server.port);
    }

    [Fact]
    public void KeepAlive_IsSentBackToItsSender()
    {
        using GameServer server = new GameServer();
        using Client sender = new Client(server), other = new Client(server);
        sender.Send(new Netmsg_Main());
        // An empty KeepAlive comes back exactly as sent.
        Assert.Equal("{\"OP\":0}", sender.Receive().ToString(Newtonsoft.Json.Formatting.None));
        // The echo goes only to the sender, never to other connections.
        Assert.Single(other.Sync());
    }

    [Fact]
    public void SignUp_StoresThePlayer_AndConnectsIt()
    {
        using GameServer server = new GameServer();
        // Not in a using, because closing the connection is the step under test.
        Client client = new Client(server);
        Net_SignupRes answer = client.SignUp();
        // On success the message is 0. New players start with avatar_0 and no coins or gems.
        Assert.Equal((true, 0, client.nickname, "avatar_0", 0, 0), (answer.status, answer.message, answer.nickname, answer.avatar, answer.coin, answer.gem));
        Player stored = Database.Find(client.nickname);
        // The age is the 20 that Client.SignUp sends, and "" means not in a room.
        Assert.Equal((20, client.phone, client.device, true, ""), (stored.Age, stored.phoneNumber, stored.deviceId, stored.IsOnline, stored.inRoomId));
        Assert.NotEqual("pw", stored.Password);

        client.Dispose();
        Database.WaitUntil(client.nickname, p => !p.IsOnline);
    }

    [Fact]
    public void SignUp_RefusesATakenNicknameOrPhoneNumber()
    {
        using GameServer server = new GameServer();
        using Client first = new Client(server), second = new Client(server);
        first.SignUp();
        string nickname = second.nickname;

        second.nickname = first.nickname;
        Net_SignupRes answer = second.SignUp();
        // -1 means the nickname is taken.
        Assert.Equal((false, -1), (answer.status, answer.message));

        second.nickname = nickname;
        second.phone = first.phone;
        answer = second.SignUp();
        // -2 means the phone number is taken. A refused sign-up stores no player.
        Assert.Equal((false, -2), (answer.status, answer.message));
        Assert.Empty(Database.Players.Find(p => p.nickname == nickname).ToList());
    }

    [Fact]
    public void Login_MarksThePlayerOnline_AndRefusesAWrongPasswordOrNickname()
    {
        using GameServer server = new GameServer();
        // Begins from a stored player who is offline, so the test can see login change that.
        string nickname = SignedUpOffline(server);
        using Client client = new Client(server);

        client.Send(new Net_Login { nickname = nickname, password = "wrong" });
        Assert.False(client.WaitFor<Net_LoginRes>().status);
        client.Send(new Net_Login { nickname = nickname + "x", password = "pw" });
        Assert.False(client.WaitFor<Net_LoginRes>().status);
        // Failed logins leave the player offline.
        Assert.False(Database.Find(nickname).IsOnline);

        client.Send(new Net_Login { nickname = nickname, password = "pw" });
        Net_LoginRes answer = client.WaitFor<Net_LoginRes>();
        Assert.Equal((true, nickname, "avatar_0", 0, 0), (answer.status, answer.nickname, answer.avatar, answer.coin, answer.gem));
        Database.WaitUntil(nickname, p => p.IsOnline);
    }

    [Fact]
    public void AutoLogin_FindsThePlayerByDevice()
    {
        using GameServer server = new GameServer();
        string nickname = SignedUpOffline(server);
        using Client client = new Client(server);

        client.Send(new Net_AutoLogin { deviceId = "unknown device" });
        Assert.False(client.WaitFor<Net_LoginRes>().status);

        client.Send(new Net_AutoLogin { deviceId = Database.Find(nickname).deviceId });
        Net_LoginRes answer = client.WaitFor<Net_LoginRes>();
        Assert.Equal((true, nickname, "avatar_0"), (answer.status, answer.nickname, answer.avatar));
        Database.WaitUntil(nickname, p => p.IsOnline);
        client.Dispose();
        Database.WaitUntil(nickname, p => !p.IsOnline);
    }

    [Fact]
    public void Coins_AreThoseOfTheNamedPlayer()
    {
        using GameServer server = new GameServer();
        using Client client = new Client(server);
        client.SignUp();
        // Written straight to the database, so the answer has to reflect values the server never
        // set itself.
        Database.Players.UpdateOne(p => p.nickname == client.nickname, Builders<Player>.Update.Set(p => p.Coins, 120).Set(p => p.Gems, 7));

        client.Send(new Net_GetPlayerCoin { nickname = client.nickname });
        Net_GetPlayerCoinsRes answer = client.WaitFor<Net_GetPlayerCoinsRes>();
        Assert.Equal((120, 7), (answer.coins, answer.gems));
    }

    /// <summary>A player who signed up and left.</summary>
    static string SignedUpOffline(GameServer server)
    {
        using (Client client = new Client(server))
        {
            client.SignUp();
            Database.WaitUntil(client.nickname, p => p.IsOnline);
            // Closed inside the using so the offline state can be awaited. The second Dispose at
            // the end of the using then has nothing left to close.
            client.Dispose();
            Database.WaitUntil(client.nickname, p => !p.IsOnline);
            return client.nickname;
        }
    }
}
