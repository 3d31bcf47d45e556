/*
 * Runs a Unity Transport game server. It accepts client connections, reads one JSON message per
 * data event, and dispatches it by its OP field to handlers for accounts, room chat, animation
 * relay, items and a turn-based shooting game. Accounts live in a MongoDB Players collection,
 * while rooms and seats live only in the in-memory Rooms list. The nickname-to-connection
 * dictionary links the two, and most handlers find the sender by scanning it for the connection.
 * Filling a four-seat room runs StartGame, which counts down, picks a first turn and hands off to
 * StartTurnTimer; that timer calls NextTurn whenever a turn's countdown reaches zero. Every reply
 * goes through SendDataToClientMain as JSON on the reliable pipeline.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;
using Newtonsoft.Json;
using System.Linq;
using MongoDB.Driver;
using MongoDB.Bson;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;

/// <summary>
/// One component owns the transport driver, the open connections and all room state; message
/// handlers run from Update, and the async room methods read and write the same lists and rooms.
/// </summary>
public class Server : MonoBehaviour
{
    [Header("Scripts")]
    [SerializeField] public ServerData m_serverData;

    /// <summary>
    /// Created in InitializeServer and disposed in OnDestroy; every send and receive goes through
    /// this driver.
    /// </summary>
    public NetworkDriver m_serverDrive;
    /// <summary>
    /// Accepted connections polled each frame; allocated with Allocator.Persistent, so it has to be
    /// disposed explicitly, which OnDestroy does.
    /// </summary>
    public NativeList<NetworkConnection> m_connections;

    /// <summary>
    /// Pipeline used by SendDataToClientMain for every outgoing message, so replies arrive in order
    /// and lost packets are resent.
    /// </summary>
    private NetworkPipeline _reliablePipeline;
    private NetworkPipeline _unreliablePipeline;
    /// <summary>
    /// Maps a logged-in nickname to its current connection, one entry per nickname; reverse lookups
    /// from a connection scan the values linearly and take the first match, or a null key when none
    /// matches.
    /// </summary>
    public Dictionary<string, NetworkConnection> connectionDictionary = new Dictionary<string, NetworkConnection>();
    #region GameStuff
    int uniqueIdCounter = 1;
    public List<Events> Events = new List<Events>();
    /// <summary>
    /// Live rooms kept only in memory; a room leaves this list through DeleteRoom.
    /// </summary>
    public List<Rooms> Rooms = new List<Rooms>();
    /// <summary>
    /// Seconds a turn lasts: StartTurnTimer and NextTurn reset a room's timer to this value, and
    /// the timer loop counts it down once per second.
    /// </summary>
    public int roomTime;
    #endregion
    /// <summary>
    /// Holds the database handle; every account read or write, including each player's stored
    /// inRoomId, goes through its db property.
    /// </summary>
    [SerializeField] public Mongo mongo;

    #region Awake & Start & Update
    private void Awake()
    {
        // Lets Update run up to a thousand times a second, so incoming events are popped with
        // little delay; it is a cap, not a guarantee.
        Application.targetFrameRate = 1000;
    }
    void Start()
    {
        InitializeServer();
        // Keeps the server object, and with it the driver and all rooms, alive across scene loads.
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Creat Server
    /// </summary>
    public void InitializeServer()
    {
        NetworkSettings settings = new NetworkSettings();

        // The ten numbers are positional, so each one's meaning comes from its place in the
        // parameter list; reordering them silently changes which transport limit it sets.
        settings.WithNetworkConfigParameters(
            0,
            0,
            6000,
            500,
            2000,
            0,
            0,
            512,
            512,
            1400
        );
        m_serverDrive = NetworkDriver.Create(settings);
        _reliablePipeline = m_serverDrive.CreatePipeline(typeof(ReliableSequencedPipelineStage));
        _unreliablePipeline = m_serverDrive.CreatePipeline(typeof(UnreliableSequencedPipelineStage));

        // Listens on every IPv4 interface at the configured port.
        NetworkEndpoint endpoint = NetworkEndpoint.AnyIpv4;
        endpoint.Port = m_serverData.serverPort;

        // Bind returns zero on success; on failure the error is only printed and Listen is
        // skipped, so no client can connect but Update keeps running.
        if (m_serverDrive.Bind(endpoint) != 0)
        {
            print("Failed to bind port : " + m_serverData.serverPort);
        }
        else
        {
            print("Server Started !");
            m_serverDrive.Listen();
        }
        // The ccu value is only the starting capacity; Add grows the list past it, so it does not
        // cap how many connections are kept.
        m_connections = new NativeList<NetworkConnection>(m_serverData.ccu, Allocator.Persistent); // Max Players
    }
    #region Connection Testing
    /// <summary>
    /// Registers the connection under the nickname, replacing any previous one, so a second login
    /// with the same nickname takes over routing for that name.
    /// </summary>
    public void AddPlayerConnection(string nickname, NetworkConnection connection)
    {
        if (connectionDictionary.ContainsKey(nickname))
        {
            connectionDictionary.Remove(nickname);
        }
        // After the removal above this check is always true, so the net effect is an overwrite.
        if (!connectionDictionary.ContainsKey(nickname))
        {
            connectionDictionary[nickname] = connection;
        }
    }
    public void RemovePlayerConnection(string nickname)
    {
        if (connectionDictionary.ContainsKey(nickname))
        {
            connectionDictionary.Remove(nickname);
        }
    }
    /// <summary>
    /// Returns the default connection when the nickname is not mapped, for example after
    /// PlayerDisconnect removed it.
    /// </summary>
    public NetworkConnection GetConnectionByNickname(string nickname)
    {
        if (connectionDictionary.TryGetValue(nickname, out NetworkConnection connection))
        {
            return connection;
        }
        return default;
    }
    #endregion
    /// <summary>
    /// Each frame advances the driver, accepts every pending connection, then drains each
    /// connection's event queue, handling data and disconnect events.
    /// </summary>
    private void Update()
    {
        // Update Server State
        m_serverDrive.ScheduleUpdate().Complete();

        // Accept New Connections
        NetworkConnection c;
        // Accept returns the default connection once nothing more is pending, which ends the loop.
        while ((c = m_serverDrive.Accept()) != default)
        {
            m_connections.Add(c);
        }

        // Process Events
        for (int i = 0; i < m_connections.Length; i++)
        {
            NetworkConnection nc = m_connections[i];

            // Slots whose connection is not created are skipped.
            if (!nc.IsCreated)
            {
                continue;
            }
            else
            {
                NetworkEvent.Type cmd;
                // Pops until Empty, so every queued event for this connection is handled in this
                // frame.
                while ((cmd = m_serverDrive.PopEventForConnection(m_connections[i], out DataStreamReader DSreader)) != NetworkEvent.Type.Empty)
                {
                    switch (cmd)
                    {
                        case NetworkEvent.Type.Data:
                            // Each data event carries one fixed string of up to 4096 bytes, which
                            // holds the whole JSON message.
                            FixedString4096Bytes msg = DSreader.ReadFixedString4096();
                            OnDataClient(msg.ToString(), m_connections[i]);
                            break;
                        case NetworkEvent.Type.Disconnect:
                            // The nickname is found by value; FirstOrDefault gives a null key when
                            // the connection never logged in.
                            string disconnectedPlayer = connectionDictionary.FirstOrDefault(x => x.Value == m_connections[i]).Key;
                            // Loads the account so PlayerDisconnect can clear its online flag and
                            // free or keep its room seat.
                            Player player = mongo.db.GetCollection<Player>("Players").Find(user => user.nickname.Equals(disconnectedPlayer)).SingleOrDefault();
                            if (player != null)
                            {
                                PlayerDisconnect(player, m_connections[i]);
                            }
                            // Removal swaps the last connection into slot i; decrementing i makes
                            // the for loop visit that slot again on its next pass.
                            if (!m_connections[i].IsCreated)
                            {
                                m_connections.RemoveAtSwapBack(i);
                                i--;
                            }
                            break;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Generates a random alphanumeric string, used for unique ID
    /// </summary>
    private string GenerateRandomString(int length)
    {
        // Picks each character uniformly from 62 letters and digits with a new System.Random; a
        // length of 16 gives 62^16 possible ids.
        var random = new System.Random();
        const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        return new string(Enumerable.Range(0, length)
                                    .Select(_ => chars[random.Next(chars.Length)])
                                    .ToArray());
    }
    #endregion
    #region GetData
    /// <summary>
    /// Get the requests from client, parse and deserialse them, and determaine what to do
    /// </summary>
    private void OnDataClient(string dataString, NetworkConnection nc)
    {
        // A cheap text test for a quoted OP key gates deserialization; strings without it are
        // dropped with no reply.
        if (dataString.Contains(@"""OP"""))
        {
            // The base type is read only to learn OP; the handler then deserializes the same text
            // again into the concrete message type.
            Netmsg_Main main_msg = JsonConvert.DeserializeObject<Netmsg_Main>(dataString);
            HandleNetmsgMain(main_msg, dataString, nc);
        }
    }
    /// <summary>
    /// OP values not listed fall through and get no reply; KeepAlive echoes the received base
    /// message straight back to the sender.
    /// </summary>
    void HandleNetmsgMain(Netmsg_Main msg, string dataString, NetworkConnection nc)
    {
        switch (msg.OP)
        {
            case NetOP.KeepAlive:
                SendDataToClientMain(msg, nc);
                break;
            case NetOP.AutoLogin:
                Net_AutoLogin AutoLogin_msg = JsonConvert.DeserializeObject<Net_AutoLogin>(dataString);
                AutoLoginRequest(AutoLogin_msg, nc);
                break;
            case NetOP.Login:
                Net_Login login_msg = JsonConvert.DeserializeObject<Net_Login>(dataString);
                LoginResponse(login_msg, nc);
                break;
            case NetOP.SignUp:
                Net_Signup Signup_msg = JsonConvert.DeserializeObject<Net_Signup>(dataString);
                SignupResponse(Signup_msg, nc);
                break;
            case NetOP.GetPlayerCoin:
                Net_GetPlayerCoin GetPlayerCoin_msg = JsonConvert.DeserializeObject<Net_GetPlayerCoin>(dataString);
                GetPlayerCoinResponse(GetPlayerCoin_msg, nc);
                break;
            case NetOP.JoinRoom:
                Net_JoinRoom JoinRoom_msg = JsonConvert.DeserializeObject<Net_JoinRoom>(dataString);
                JoinRoomResponse(JoinRoom_msg, nc);
                break;
            case NetOP.Shot:
                Net_Shoot Shoot_msg = JsonConvert.DeserializeObject<Net_Shoot>(dataString);
                ShootResponse(Shoot_msg, nc);
                break;
            case NetOP.SendItem:
                Net_SendItem SendItem_msg = JsonConvert.DeserializeObject<Net_SendItem>(dataString);
                SendItemResponse(SendItem_msg, nc);
                break;
            case NetOP.SendMessageInRoom:
                Net_SendMessageInRoom SendMessageInRoom_msg = JsonConvert.DeserializeObject<Net_SendMessageInRoom>(dataString);
                SendMessageInRoomResponse(SendMessageInRoom_msg, nc);
                break;
            case NetOP.AnimationMovment:
                Net_syncAnim syncAnim_msg = JsonConvert.DeserializeObject<Net_syncAnim>(dataString);
                SyncAnim(syncAnim_msg, nc);
                break;
            case NetOP.StopAnimMovment:
                Net_syncMovement syncMovement_msg = JsonConvert.DeserializeObject<Net_syncMovement>(dataString);
                SyncMovement(syncMovement_msg, nc);
                break;
        }

    }
    /// <summary>
    /// Relays the animation message unchanged to every online seat in the sender's room, the sender
    /// included; the room comes from the sender's stored inRoomId, so a sender with no account row
    /// or no live room is ignored.
    /// </summary>
    void SyncAnim(Net_syncAnim msg, NetworkConnection nc)
    {
        // Get the nickname of the player who sent the request
        var playerName = connectionDictionary.FirstOrDefault(x => x.Value == nc).Key;
        IMongoCollection<Player> collection = mongo.db.GetCollection<Player>("Players");
        Player thisPlayer = collection.Find(p => p.nickname == playerName).FirstOrDefault();
        if (thisPlayer == null)
        {
            return;
        }
        // The database only says which room; the room itself is looked up by id in memory.
        Rooms room = Rooms.FirstOrDefault(r => r.roomId == thisPlayer.inRoomId);
        if (room == null)
        {
            return;
        }

        for (int i = 0; i < room.inRoomPlayers.Count; i++)
        {
            if (room.inRoomPlayers[i].isOnline)
            {
                SendDataToClientMain(msg, GetConnectionByNickname(room.inRoomPlayers[i].nickname));
            }
        }
    }
    /// <summary>
    /// Same relay as SyncAnim, for movement messages.
    /// </summary>
    void SyncMovement(Net_syncMovement msg, NetworkConnection nc)
    {
        // Get the nickname of the player who sent the request
        var playerName = connectionDictionary.FirstOrDefault(x => x.Value == nc).Key;
        IMongoCollection<Player> collection = mongo.db.GetCollection<Player>("Players");
        Player thisPlayer = collection.Find(p => p.nickname == playerName).FirstOrDefault();
        if (thisPlayer == null)
        {
            return;
        }
        Rooms room = Rooms.FirstOrDefault(r => r.roomId == thisPlayer.inRoomId);
        if (room == null)
        {
            return;
        }

        for (int i = 0; i < room.inRoomPlayers.Count; i++)
        {
            if (room.inRoomPlayers[i].isOnline)
            {
                SendDataToClientMain(msg, GetConnectionByNickname(room.inRoomPlayers[i].nickname));
            }
        }
    }
    /// <summary>
    /// Broadcasts the chat text to every online seat in the sender's room.
    /// </summary>
    private void SendMessageInRoomResponse(Net_SendMessageInRoom msg, NetworkConnection nc)
    {
        // Get the nickname of the player who sent the request
        var playerName = connectionDictionary.FirstOrDefault(x => x.Value == nc).Key;
        IMongoCollection<Player> collection = mongo.db.GetCollection<Player>("Players");
        Player thisPlayer = collection.Find(p => p.nickname == playerName).FirstOrDefault();
        Rooms room = Rooms.FirstOrDefault(r => r.roomId == thisPlayer.inRoomId);
        if (room == null)
        {
            return;
        }

        if (msg.text == "6test")
        {
            NextTurn(room);
        }
        // Create a response message containing the text sent in the request
        Net_SendMessageInRoom sendMessageInRoomResponse_msg = new Net_SendMessageInRoom();
        sendMessageInRoomResponse_msg.text = msg.text;
        // The nickname comes from the server's own connection map, so whatever name the client put
        // in its message is replaced.
        sendMessageInRoomResponse_msg.nickname = playerName;

        // Broadcast the response message to all online players in the room
        for (int i = 0; i < room.inRoomPlayers.Count; i++)
        {
            if (room.inRoomPlayers[i].isOnline)
            {
                string nickname = room.inRoomPlayers[i].nickname;
                NetworkConnection playerNConnection = GetConnectionByNickname(nickname);
                SendDataToClientMain(sendMessageInRoomResponse_msg, playerNConnection);
            }
        }
    }
    /// <summary>
    /// Uses an item from the sender's seat: with adre 0 it consumes item msg.i itself; with adre 1
    /// it consumes item 4 and applies the effect named by msg.i.
    /// </summary>
    private void SendItemResponse(Net_SendItem msg, NetworkConnection nc)
    {
        // Get the nickname of the player who sent the request
        var playerName = connectionDictionary.FirstOrDefault(x => x.Value == nc).Key;
        IMongoCollection<Player> collection = mongo.db.GetCollection<Player>("Players");
        Player thisPlayer = collection.Find(p => p.nickname == playerName).FirstOrDefault();
        if (thisPlayer == null)
        {
            return;
        }
        Rooms room = Rooms.FirstOrDefault(r => r.roomId == thisPlayer.inRoomId);
        if (room == null)
        {
            return;
        }
        // Stays an empty seat when the sender's nickname is not found in the room.
        InRoomPlayers inRoomPlayer = new InRoomPlayers();
        for (int i = 0; i < room.inRoomPlayers.Count; i++)
        {
            if (room.inRoomPlayers[i].nickname == thisPlayer.nickname)
            {
                inRoomPlayer = room.inRoomPlayers[i];
                break;
            }
        }
        print(inRoomPlayer.items.Contains(4));
        print(msg.adre);
        print("msg.i: " + msg.i);
        for (int i = 0; i < inRoomPlayer.items.Count; i++)
        {
            print(inRoomPlayer.items[i]);
        }
        // Item 4 cannot be used directly. Example: with items [1, 4, 5], i = 5 and adre = 0
        // removes 5 and runs its effect, while i = 2 and adre = 1 removes 4 and runs effect 2 even
        // though 2 is not held.
        if (inRoomPlayer.items.Contains(msg.i) && msg.adre == 0 && msg.i != 4)
        {
            HandleItems(room, inRoomPlayer, msg.i, nc);
            return;
        }
        // At most one branch runs per request, because the first one returns.
        if (inRoomPlayer.items.Contains(4) && msg.adre == 1)
        {
            HandleItemsAdre(room, inRoomPlayer, msg.i, nc);
            return;
        }
    }
    /// <summary>
    /// Removes one occurrence of the item code from the seat's list, then applies its effect to the
    /// shared room state or to the seat.
    /// </summary>
    void HandleItems(Rooms room, InRoomPlayers inRoomPlayer, int i, NetworkConnection nc)
    {
        inRoomPlayer.items.Remove(i);
        switch (i)
        {
            case 0://doubleshoot
                room.boostShot = true;
                break;
            case 1://change
                // Flips the next shell: type 0 becomes 1, and any other type becomes 0.
                room.bullets[0].type = room.bullets[0].type == 0 ? 1 : 0;
                break;
            case 2://lookup
                // The shell type is revealed only to the requesting connection, and only while the
                // seat is marked online.
                if (!inRoomPlayer.isOnline)
                {
                    break;
                }
                Net_SendBulletType bulletType_msg = new Net_SendBulletType();
                bulletType_msg.t = room.bullets[0].type;
                SendDataToClientMain(bulletType_msg, nc);
                break;
            case 3://heal
                // Health has no upper bound; the new value is broadcast to the room.
                inRoomPlayer.health += 1;
                UpdatePlayerHealth(room, inRoomPlayer);
                break;
            case 4://adre
                break;
            case 5://broken, all but the last shell
                // Drops the next shell but never the last one, so the magazine is not emptied here
                // and reloading stays in ShootResponse.
                if (room.bullets.Count > 1)
                    room.bullets.RemoveAt(0);
                break;
            case 6://reverse
                // Makes NextTurn step backwards; the flag is not cleared by NextTurn, so it stays
                // set for later turns.
                room.reverse = true;
                break;
        }
    }
    /// <summary>
    /// Same effects as HandleItems, but the consumed item is 4 whatever effect i names; an i of 4,
    /// or one outside 0 to 6, consumes item 4 and does nothing else.
    /// </summary>
    void HandleItemsAdre(Rooms room, InRoomPlayers inRoomPlayer, int i, NetworkConnection nc)
    {
        inRoomPlayer.items.Remove(4);
        switch (i)
        {
            case 0://doubleshoot
                room.boostShot = true;
                break;
            case 1://change
                room.bullets[0].type = room.bullets[0].type == 0 ? 1 : 0;
                break;
            case 2://lookup
                if (!inRoomPlayer.isOnline)
                {
                    break;
                }
                Net_SendBulletType bulletType_msg = new Net_SendBulletType();
                bulletType_msg.t = room.bullets[0].type;
                SendDataToClientMain(bulletType_msg, nc);
                break;
            case 3://heal
                inRoomPlayer.health += 1;
                UpdatePlayerHealth(room, inRoomPlayer);
                break;
            case 5://broken, all but the last shell
                if (room.bullets.Count > 1)
                    room.bullets.RemoveAt(0);
                break;
            case 6://reverse
                room.reverse = true;
                break;
        }
    }
    /// <summary>
    /// Sends the lose message to the seat's own connection when health is at or below zero, without
    /// an online check, then broadcasts that seat's color and health to every online seat.
    /// </summary>
    void UpdatePlayerHealth(Rooms room, InRoomPlayers inRoomPlayer)
    {
        Net_SendPlayerHealth playerHealth_msg = new Net_SendPlayerHealth();
        playerHealth_msg.color = inRoomPlayer.color;
        playerHealth_msg.health = inRoomPlayer.health;
        if (inRoomPlayer.health <= 0)
        {
            Net_SendLose loseMsg = new Net_SendLose();
            SendDataToClientMain(loseMsg, GetConnectionByNickname(inRoomPlayer.nickname));
        }
        for (int i = 0; i < room.inRoomPlayers.Count; i++)
        {
            if (room.inRoomPlayers[i].isOnline)
            {
                SendDataToClientMain(playerHealth_msg, GetConnectionByNickname(room.inRoomPlayers[i].nickname));
            }
        }
    }

    /// <summary>
    /// In this region we get the commands that player chooses in the game and handle the flow of the game
    /// </summary>
    private void ShootResponse(Net_Shoot msg, NetworkConnection nc)
    {
        // Get the nickname of the player who sent the request
        var playerName = connectionDictionary.FirstOrDefault(x => x.Value == nc).Key;
        // Fires the front shell for the seat whose color equals room.turn; msg.c is the target
        // color, and -1 means the shooter.
        IMongoCollection<Player> collection = mongo.db.GetCollection<Player>("Players");
        Player thisPlayer = collection.Find(p => p.nickname == playerName).FirstOrDefault();
        Rooms room = Rooms.FirstOrDefault(r => r.roomId == thisPlayer.inRoomId);
        if (room != null)
        {
            InRoomPlayers player = room.inRoomPlayers.FirstOrDefault(r => r.nickname == thisPlayer.nickname);
            // Shots sent outside the sender's turn are dropped without a reply.
            if (room.turn != player.color)
            {
                return;
            }
            // The shell is kept before it is removed, so the damage below still uses it even if a
            // reload replaces the list.
            Bullets thisBullet = room.bullets[0];
            Net_ShootRes shootRes = new Net_ShootRes();
            for (int i = 0; i < room.inRoomPlayers.Count; i++)
            {
                if (room.inRoomPlayers[i].isOnline)
                {
                    SendDataToClientMain(shootRes, GetConnectionByNickname(room.inRoomPlayers[i].nickname));
                }
            }
            // Removing the front shell can empty the magazine, which starts a new round.
            room.bullets.RemoveAt(0);
            if(room.bullets.Count == 0)
            {
                room.rounds++;
                // Integer Range excludes its upper bound, so a round has 4 to 6 shells, 1 or 2 of
                // them live and the rest blank. Example: 5 shells with 2 live gives 3 blanks, then
                // random sort keys shuffle them.
                int totalShots = UnityEngine.Random.Range(4,7);
                int totalLives = UnityEngine.Random.Range(1,3);
                int totalBlank = totalShots - totalLives;
                System.Random rng = new System.Random();
                room.bullets = Enumerable.Range(0, totalLives).Select(_ => new Bullets { type = 1 })
                                     .Concat(Enumerable.Range(0, totalBlank).Select(_ => new Bullets { type = 0 }))
                                     .OrderBy(b => rng.Next()).ToList();
                for (int i = 0; i < room.inRoomPlayers.Count; i++)
                {
                    // Each seat gets 4 distinct item codes drawn from 0 to 5 in random order,
                    // replacing what it held; UpdateStatus then sends the new round state.
                    room.inRoomPlayers[i].items = Enumerable.Range(0, 6).OrderBy(x => UnityEngine.Random.value).Take(4).ToList();
                    UpdateStatus(room.inRoomPlayers[i]);
                }
                print("rouns swap: " + room.rounds);
            }
            // Double damage from item 0 applies to this shot only; NextTurn clears the flag
            // afterwards.
            int damage = room.boostShot ? 2 : 1;
            if (thisBullet.type == 1)
            {
                // A live shell with target -1 hurts the shooter; otherwise it hurts the seat named
                // by msg.c. Either way the turn passes.
                if (msg.c == -1)
                {
                    print($"1, Bullet: {thisBullet.type}, Target: {msg.c}");
                    player.health -= damage;
                    UpdatePlayerHealth(room, player);
                    NextTurn(room);
                    return;
                }
                print($"2, Bullet: {thisBullet.type}, Target: {msg.c}");
                // The target is picked by color, which is also the seat's index in the room.
                InRoomPlayers p = room.inRoomPlayers.FirstOrDefault(r => r.color == msg.c);
                p.health -= damage;
                UpdatePlayerHealth(room, p);
                NextTurn(room);
                return;
            }
            // A blank passes the turn whichever target was chosen.
            if (msg.c == -1)
            {
                print($"3, Bullet: {thisBullet.type}, Target: {msg.c}");
                NextTurn(room);
                return;
            }
            else
            {
                print($"4, Bullet: {thisBullet.type}, Target: {msg.c}");
                NextTurn(room);
                return;
            }


        }
    }
    /// <summary>
    /// Sends the full room state to every online seat of the room holding this seat, with c set to
    /// each recipient's own color.
    /// </summary>
    public void UpdateStatus(InRoomPlayers inRoomPlayer)
    {
        Rooms room = Rooms.FirstOrDefault(r => r.inRoomPlayers.Contains(inRoomPlayer));
        Net_StartAlert alert_Msg = new Net_StartAlert();
        alert_Msg.inRoomPlayers = room.inRoomPlayers;
        alert_Msg.rounds = room.rounds;
        alert_Msg.defrounds = room.defrounds;
        for (int i = 0; i < room.inRoomPlayers.Count; i++)
        {
            string nickname = room.inRoomPlayers[i].nickname;
            // Reusing one message object works because SendDataToClientMain serializes it before
            // the next iteration changes c.
            alert_Msg.c = room.inRoomPlayers[i].color;
            alert_Msg.bullets = room.bullets;
            if (room.inRoomPlayers[i].isOnline)
            {
                SendDataToClientMain(alert_Msg, GetConnectionByNickname(nickname));
            }
        }
    }
    /// <summary>
    /// Adds two seconds to the room timer, waits two seconds of game time, then advances the turn.
    /// </summary>
    private IEnumerator WaitAndNextTurn(Rooms availableRoom)
    {
        availableRoom.timer += 2;
        yield return new WaitForSeconds(2);
        NextTurn(availableRoom);
    }
    #region Room&Game
    /// <summary>
    /// Handle join room
    /// </summary>
    public void JoinRoomResponse(Net_JoinRoom msg, NetworkConnection nc)
    {
        // Get the nickname of the player who sent the request
        var playerName = connectionDictionary.FirstOrDefault(x => x.Value == nc).Key;
        IMongoCollection<Player> collection = mongo.db.GetCollection<Player>("Players");
        // The sender's account row decides between rejoining a live room and matchmaking.
        Player plCheck = collection.Find(p => p.nickname == playerName).FirstOrDefault();
        if (plCheck.inRoomId != "")
        { 
            // A non-empty inRoomId whose room is still in Rooms means a rejoin: the seat is marked
            // online and gets the current state, then a starting message with t = 0.
            Rooms PrevRoom = Rooms.Find(r => r.roomId == plCheck.inRoomId);
            if(PrevRoom != null)
            {
                // Send the current room state to the rejoining player
                Net_StartAlert alert_Msg = new Net_StartAlert();
                alert_Msg.inRoomPlayers = PrevRoom.inRoomPlayers;
                for (int i = 0; i < PrevRoom.inRoomPlayers.Count; i++)
                {
                    if (PrevRoom.inRoomPlayers[i].nickname == playerName)
                    {
                        alert_Msg.c = PrevRoom.inRoomPlayers[i].color;
                        PrevRoom.inRoomPlayers[i].isOnline = true;
                    }
                    alert_Msg.bullets = PrevRoom.bullets;
                }
                alert_Msg.rounds = PrevRoom.rounds;
                alert_Msg.defrounds = PrevRoom.defrounds;
                SendDataToClientMain(alert_Msg, GetConnectionByNickname(playerName));
                Net_StartingGame startingGame_msg = new Net_StartingGame();
                startingGame_msg.t = 0;
                SendDataToClientMain(startingGame_msg, GetConnectionByNickname(playerName));
                return;
            }
        }
        
        // Matchmaking takes the first room of game type 4 with a free seat. A seat's color is its
        // index, because it is set to the seat count before the add.
        Rooms availableRoom = Rooms.FirstOrDefault(r => r.gameType == 4 && r.inRoomPlayers.Count < r.membersLimit);
        if (availableRoom == null)
        {
            // A new room has four seats and opens with two offline seats at colors 0 and 1. Two
            // human joins fill it: the first gets color 2, and the second gets color 3 and starts
            // the game.
            string uniqueid = GenerateRandomString(16);
            availableRoom = new Rooms { roomId = uniqueid, gameType = 4, membersLimit = 4, inGame = false, turn = -1, reverse = false, cost = 0,
                                        bullets = new List<Bullets>(), inRoomPlayers = new List<InRoomPlayers>(), rounds = 1};
            // The room joins Rooms before any seat is added, so the next joiner can find it.
            Rooms.Add(availableRoom);
            // Add a bot to the room
            availableRoom.inRoomPlayers.Add(new InRoomPlayers
            {
                nickname = "Goshi",
                avatar = "avatar_0",
                isOnline = false,
                color = availableRoom.inRoomPlayers.Count,
                health = 3,
                items = Enumerable.Range(0, 6).OrderBy(x => UnityEngine.Random.value).Take(4).ToList()
            });
            availableRoom.inRoomPlayers.Add(new InRoomPlayers
            {
                nickname = "Goshi2",
                avatar = "avatar_0",
                isOnline = false,
                color = availableRoom.inRoomPlayers.Count,
                health = 3,
                items = Enumerable.Range(0, 6).OrderBy(x => UnityEngine.Random.value).Take(4).ToList()
            });
        }

        // isOnline is copied from the account row, which PlayerConnect set to true at login.
        availableRoom.inRoomPlayers.Add(new InRoomPlayers
        {
            nickname = plCheck.nickname,
            avatar = plCheck.Avatar,
            isOnline = plCheck.IsOnline,
            color = availableRoom.inRoomPlayers.Count,
            health = 3,
            items = Enumerable.Range(0, 6).OrderBy(x => UnityEngine.Random.value).Take(4).ToList()
        });
        Debug.Log("Player " + plCheck.nickname + " joined Room " + availableRoom.roomId);
        // Only the join that fills the last seat loads the first magazine and starts the game.
        if (availableRoom.inRoomPlayers.Count == availableRoom.membersLimit)
        {
            availableRoom.inGame = true;
            // Same draw as a reload in ShootResponse: 4 to 6 shells, 1 or 2 of them live.
            int totalShots = UnityEngine.Random.Range(4,7);
            int totalLives = UnityEngine.Random.Range(1,3);
            int totalBlank = totalShots - totalLives;
            System.Random rng = new System.Random();
            availableRoom.bullets = Enumerable.Range(0, totalLives).Select(_ => new Bullets { type = 1 })
                                 .Concat(Enumerable.Range(0, totalBlank).Select(_ => new Bullets { type = 0 }))
                                 .OrderBy(b => rng.Next()).ToList();
            StartGame(availableRoom);
        }
    }


    /// <summary>
    /// Starts a game on a full room. It writes the room id to each seat's account and sends each
    /// seat the state, then waits. It then announces and runs a countdown, picks the first turn and
    /// starts the turn timer.
    /// </summary>
    async void StartGame(Rooms room)
    {
        // A room already missing from Rooms goes through DeleteRoom and no game starts.
        if(!Rooms.Contains(room))
        {
            DeleteRoom(room);
            return;
        }
        if (room == null)
        {
            return;
        }
        // Each game gets a fresh token source; DeleteRoom cancels it, which ends this method and
        // StartTurnTimer at their next delay.
        room.cancellationTokenSource = new CancellationTokenSource();
        var token = room.cancellationTokenSource.Token;

        room.inGame = true;
        int waitTime = 5;
        // room.timer holds the seconds for the current phase, here the pre-game wait.
        room.timer = waitTime;

        Debug.Log("Game starting in Room " + room.roomId);

        Net_StartAlert alert_Msg = new Net_StartAlert();
        alert_Msg.inRoomPlayers = room.inRoomPlayers;
        alert_Msg.rounds = room.rounds;
        alert_Msg.defrounds = room.defrounds;
        for (int i = 0; i < room.inRoomPlayers.Count; i++)
        {
            string nickname = room.inRoomPlayers[i].nickname;
            alert_Msg.c = room.inRoomPlayers[i].color;
            alert_Msg.bullets = room.bullets;

            // Update and assign room id on every client in the Room
            var player = mongo.db.GetCollection<Player>("Players").Find(user => user.nickname.Equals(nickname)).SingleOrDefault();
            // Saving inRoomId lets a disconnected player rejoin through JoinRoomResponse and lets
            // NextTurn check that a seat's account still belongs to this room.
            var filter = Builders<Player>.Filter.Eq("_id", player._id);
            var update = Builders<Player>.Update.Set("inRoomId", room.roomId);
            mongo.db.GetCollection<Player>("Players").UpdateOne(filter, update);

            SendDataToClientMain(alert_Msg, GetConnectionByNickname(nickname));
        }
        try
        {
            await Task.Delay(waitTime, token);
            // Each resume checks again that the room is still in a game and not cancelled, since
            // DeleteRoom or NextTurn may have ended it during the wait.
            if (room == null || !room.inGame || token.IsCancellationRequested)
            {
                return;
            }
            Debug.Log("Alerting players in Room " + room.roomId + " to get ready!");
            Net_StartingGame startingGame_msg = new Net_StartingGame();
            // t carries the countdown length in seconds, here 5.
            startingGame_msg.t = waitTime;
            for (int i = 0; i < room.inRoomPlayers.Count; i++)
            {
                string nickname = room.inRoomPlayers[i].nickname;
                SendDataToClientMain(startingGame_msg, GetConnectionByNickname(nickname));
            }

            // room.timer follows the countdown 5, 4, 3, 2, 1, with one second between steps.
            for (int i = waitTime; i > 0; i--)
            {
                if(room == null || !room.inGame || token.IsCancellationRequested)
                {
                    return;
                }
                room.timer = i;
                await Task.Delay(1000, token);
            }

            Net_SendTurn sendTurn_Msg = new Net_SendTurn();
            // Integer Range excludes 4, so the first turn is a seat index from 0 to 3.
            room.turn = UnityEngine.Random.Range(0, 4);
            sendTurn_Msg.t = room.turn;
            for (int i = 0; i < room.inRoomPlayers.Count; i++)
            {
                string nickname = room.inRoomPlayers[i].nickname;
                SendDataToClientMain(sendTurn_Msg, GetConnectionByNickname(nickname));
            }

            if(room == null || !room.inGame || token.IsCancellationRequested)
            {
                return;
            }
            Debug.Log("Game started in Room " + room.roomId);
            StartTurnTimer(room);
        }
        catch (TaskCanceledException)
        {
            // A cancelled delay lands here, and the game start only logs.
            Debug.Log("Game in Room " + room.roomId + " cancelled.");
        }
    }

    /// <summary>
    /// Runs the turn countdown loop for one room: reset the timer to roomTime, tell online seats,
    /// decrement once a second, then call NextTurn. It repeats until the game ends or the token is
    /// cancelled.
    /// </summary>
    private async void StartTurnTimer(Rooms room)
    {
        if (!Rooms.Contains(room))
        {
            DeleteRoom(room);
            return;
        }
        // timerRunning makes later calls return at once while a loop is active, so NextTurn's own
        // call here starts no second loop and the running loop times the next turn.
        if (room == null || room.timerRunning) return; // Prevent multiple timers from starting
        room.timerRunning = true;
        // Uses the token source created in StartGame, so that method has to have run for this room
        // first.
        var token = room.cancellationTokenSource.Token;

        try
        {
            // Each pass of the outer loop times one full turn.
            while (room != null && room.inGame && !token.IsCancellationRequested)
            {
                // Example: with roomTime 20, the loop waits through 20 one-second delays before
                // forcing NextTurn; a NextTurn from a shot in the meantime sets the timer back to
                // roomTime, so the countdown restarts.
                room.timer = roomTime;
                Net_GameTimer timer_msg = new Net_GameTimer();
                timer_msg.t = Mathf.FloorToInt(room.timer);
                for (int i = 0; i < room.inRoomPlayers.Count; i++)
                {
                    string nickname = room.inRoomPlayers[i].nickname;
                    if (room.inRoomPlayers[i].isOnline)
                    {
                        SendDataToClientMain(timer_msg, GetConnectionByNickname(nickname));
                    }
                }
                while (room != null && room.timer > 0 && !token.IsCancellationRequested)
                {
                    await Task.Delay(1000, token);
                    if (room == null || !room.inGame || token.IsCancellationRequested)
                    {
                        return;
                    }
                    room.timer--;
                }

                if (room == null || !room.inGame || token.IsCancellationRequested)
                {
                    return;
                }
                // Time ran out, so the turn passes without a shot.
                NextTurn(room);
            }
        }
        catch (TaskCanceledException)
        {
            Debug.Log("Turn timer in Room " + room.roomId + " cancelled.");
        }
        finally
        {
            // Clears the flag on every exit path, so a later call can start a new loop.
            if (room != null)
            {
                room.timerRunning = false;
            }
        }
    }

    /// <summary>
    /// Ends the game when all but one seat are winners. Otherwise it steps room.turn one seat at a
    /// time, modulo 4, forward or, with reverse set, backward. It skips seats with no health or
    /// listed in Winners.
    /// </summary>
    void NextTurn(Rooms room)
    {
        if (!Rooms.Contains(room))
        {
            DeleteRoom(room);
            return;
        }
        // Winners holds seat indices; with four seats, three winners end the game.
        if(room.Winners.Count == room.membersLimit - 1)
        {
            room.inGame = false;
            Debug.Log("Game over in Room " + room.roomId);
            return;
        }
        int origTurn = room.turn;
        bool foundValidPlayer = false;

        do
        {
            if (room.membersLimit == 4)
            {
                // Example: turn 0 with reverse set gives (0 - 1 + 4) % 4 = 3; without reverse,
                // turn 3 gives 0.
                room.turn = room.reverse ? (room.turn - 1 + 4) % 4 : (room.turn + 1) % 4;
            }
            bool hasHealth = room.inRoomPlayers[room.turn].health > 0;
            bool isNotWinner = !room.Winners.Contains(room.turn);

            if (hasHealth && isNotWinner)
            {
                foundValidPlayer = true;
            }
            else
            {
                Debug.Log($"Skipping Player {room.turn} in Room {room.roomId}: " +
                          $"Health = {room.inRoomPlayers[room.turn].health}, " +
                          $"IsWinner = {room.Winners.Contains(room.turn)}");
            }

            // Safety check to avoid infinite loop
            if (room.turn == origTurn && !foundValidPlayer)
            {
                // Reached only after a full circle back to the starting seat with no valid seat
                // found, the starting seat included; when that seat is still valid, it keeps the
                // turn.
                room.inGame = false;
                Debug.Log("No valid players left to take a turn in Room " + room.roomId + ". Game over.");
                return;
            }
        } while (!foundValidPlayer);
        // CheckRoom deletes the room when every seat is offline.
        CheckRoom(room);
        Debug.Log($"Turn changed to Player {room.turn} in {room.roomId}");
        Net_SendTurn turn_msg = new Net_SendTurn();
        turn_msg.t = room.turn;
        room.timer = roomTime;
        // A seat gets the turn and timer only if it is online and its account still names this
        // room, which costs one database query per seat per turn.
        for (int i = 0; i < room.membersLimit; i++)
        {
            string nickname = room.inRoomPlayers[i].nickname;
            string thisRoomID = mongo.db.GetCollection<Player>("Players").Find(user => user.nickname.Equals(nickname)).Project(p => new { p.inRoomId })
                                                       .FirstOrDefault().ToBsonDocument()["inRoomId"].AsString;
            if (room.roomId == thisRoomID && room.inRoomPlayers[i].isOnline)
            {
                SendDataToClientMain(turn_msg, GetConnectionByNickname(nickname));
                Net_GameTimer timer_msg = new Net_GameTimer();
                timer_msg.t = Mathf.FloorToInt(room.timer);
                SendDataToClientMain(timer_msg, GetConnectionByNickname(nickname));
            }

        }
        // Double damage lasts only for the shot that ended this turn.
        if (room.boostShot == true)
            room.boostShot = false;
        // Returns at once while this room's loop is running, since that loop already restarts the
        // countdown.
        StartTurnTimer(room);
    }
    /// <summary>
    /// Reset turn function
    /// </summary>
    void ResetTurn(Rooms room)
    {
        if(room == null)
        {
            DeleteRoom(room);
            return;
        }
        if ( room == null)
        {
            return;
        }
        if (room.Winners.Count == room.membersLimit - 1)
        {
            room.inGame = false;
            Debug.Log("Game over in Room " + room.roomId);
            return;
        }
        do
        {
        } while (room.Winners.Contains(room.turn));
        CheckRoom(room);
        Debug.Log($"Turn changed to Player {room.turn} in {room.roomId}");
        Net_SendTurn turn_msg = new Net_SendTurn();
        turn_msg.t = room.turn;
        // Unlike NextTurn, the turn goes to every seat whose account names this room, online or
        // not, and no timer message is sent.
        for (int i = 0; i < room.membersLimit; i++)
        {
            string nickname = room.inRoomPlayers[i].nickname;
            string thisRoomID = mongo.db.GetCollection<Player>("Players").Find(user => user.nickname.Equals(nickname)).Project(p => new { p.inRoomId })
                                                       .FirstOrDefault().ToBsonDocument()["inRoomId"].AsString;
            if (room.roomId == thisRoomID)
            {
                SendDataToClientMain(turn_msg, GetConnectionByNickname(nickname));
            }

        }
        room.timer = roomTime;
        StartTurnTimer(room);
    }
    #endregion
    /// <summary>
    /// Get player coin and their name
    /// </summary>
    public void GetPlayerCoinResponse(Net_GetPlayerCoin msg, NetworkConnection nc)
    {
        // Looks the player up by the nickname in the request, not by the connection, and replies
        // with coins and gems; nothing is sent when no account matches.
        IMongoCollection<Player> collection = mongo.db.GetCollection<Player>("Players");

        // Define the projection to include only the coins and gems fields
        var projection = Builders<Player>.Projection.Include(p => p.Coins).Include(p => p.Gems);
        
        // Find the player document with the matching nickname and project the required fields
        var result = collection.Find(p => p.nickname == msg.nickname)
                               .Project(projection)
                               .FirstOrDefault();
        
        // If a document was found, extract the coins and gems fields and send them back
        if (result != null)
        {
            // GetValue falls back to 0 for a missing field, and AsInt32 requires the stored value
            // to be a 32-bit integer.
            int coins = result.GetValue("Coins", 0).AsInt32;
            int gems = result.GetValue("Gems", 0).AsInt32;
            Net_GetPlayerCoinsRes getPlayerCoinsRes_msg = new Net_GetPlayerCoinsRes();
            getPlayerCoinsRes_msg.coins = coins;
            getPlayerCoinsRes_msg.gems = gems;
            // Send the coins and gems to the current client
            SendDataToClientMain(getPlayerCoinsRes_msg, nc);
        }
    }
    #endregion
    #region Players' Data
    /// <summary>
    /// Marks the account online in the database and routes the nickname to this connection; the
    /// login, auto-login and signup handlers call it after success.
    /// </summary>
    public void PlayerConnect(Player player, NetworkConnection nc)
    {
        // Filters on _id, so the Player passed in has to carry its database id.
        var filter = Builders<Player>.Filter.Eq("_id", player._id);
        var update = Builders<Player>.Update.Set("IsOnline", true);
        mongo.db.GetCollection<Player>("Players").UpdateOne(filter, update);
        AddPlayerConnection(player.nickname, nc);
        print("User " + player.nickname + " Connected!");
    }
    /// <summary>
    /// Marks the account offline and drops its route. A seat in a live room is marked offline, and
    /// the room is deleted once no seat stays online; a stored room id with no live room is
    /// cleared.
    /// </summary>
    public void PlayerDisconnect(Player player, NetworkConnection nc)
    {
        var filter = Builders<Player>.Filter.Eq("_id", player._id);
        var update = Builders<Player>.Update.Set("IsOnline", false);
        mongo.db.GetCollection<Player>("Players").UpdateOne(filter, update);
        // Remove the player connection
        RemovePlayerConnection(player.nickname);
        // The in-memory seat keeps its health and items, so JoinRoomResponse can restore it.
        if (player.inRoomId != "")
        {
            Rooms room = Rooms.Find(room => room.roomId == player.inRoomId);
            if (room != null)
            {
                InRoomPlayers pl = room.inRoomPlayers.Find(pl => pl.nickname == player.nickname);
                if (pl != null)
                {
                    pl.isOnline = false;
                    CheckRoom(room);
                    return;
                }
            }
            else
            {
                // Clearing inRoomId sends the player's next join to matchmaking instead of a
                // rejoin.
                var filter1 = Builders<Player>.Filter.Eq("_id", player._id);
                var update1 = Builders<Player>.Update.Set("inRoomId", "");
                mongo.db.GetCollection<Player>("Players").UpdateOne(filter1, update1);
            }
        }
        
    }

    /// <summary>
    /// Handle Login
    /// </summary>
    void LoginResponse(Net_Login msg, NetworkConnection nc)
    {
        // Check if the msg is not null and it has all the necessary parameters
        if (msg != null)
        {
            // Finds the account by nickname and checks the password against the stored salt and
            // hash. Success replies with profile data and then registers the connection; failure
            // replies with status false.
            IMongoCollection<Player> collection = mongo.db.GetCollection<Player>("Players");

            // Define the projection to include only the required fields
            var projection = Builders<Player>.Projection.Include(p => p._id)
                                                        .Include(p => p.nickname)
                                                        .Include(p => p.Avatar)
                                                        .Include(p => p.IsOnline)
                                                        .Include(p => p.inRoomId)
                                                        .Include(p => p.Password)
                                                         .Include(p => p.Coins)
                                                         .Include(p => p.Gems);

            // Find the player document with the matching nickname and project the required fields
            var result = collection.Find(p => p.nickname == msg.nickname)
                                   .Project(projection).FirstOrDefault();

            // Check for if the player exist and password is correct
            if (result != null && PasswordMatches(msg.password, result.GetValue("Password", "").ToString()))
            {
                // If a document was found, extract the fields
                string playerNickname = result.GetValue("nickname", "").AsString;
                string playerAvatar = result.GetValue("Avatar", "").AsString;
                int playerCoins = result.GetValue("Coins", 0).AsInt32;
                int playerGems = result.GetValue("Gems", 0).AsInt32;
                // The reply leaves out IsOnline and inRoomId; they only fill the Player object
                // handed to PlayerConnect.
                Boolean playerIsOnline = result.GetValue("IsOnline", false).AsBoolean;
                string playerInRoomId = result.GetValue("inRoomId", "").AsString;
                Net_LoginRes loginRes_msg = new Net_LoginRes();
                loginRes_msg.status = true;
                loginRes_msg.nickname = playerNickname;
                loginRes_msg.avatar = playerAvatar;
                loginRes_msg.coin = playerCoins;
                loginRes_msg.gem = playerGems;

                Player plyr = new Player();
                // The id has to be set, because PlayerConnect filters its update on it.
                plyr._id = result["_id"].AsObjectId;
                plyr.nickname = playerNickname;
                plyr.Avatar = playerAvatar;
                plyr.Coins = playerCoins;
                plyr.Gems = playerGems;
                plyr.IsOnline = playerIsOnline;
                plyr.inRoomId = playerInRoomId;
                // Send login message to the client
                SendDataToClientMain(loginRes_msg, nc);
                PlayerConnect(plyr, nc);
                return;
            }

            // If login failed, send a failed response
            Net_LoginRes loginResFailed_msg = new Net_LoginRes();
            // An unknown nickname and a wrong password get the same reply.
            loginResFailed_msg.status = false;
            SendDataToClientMain(loginResFailed_msg, nc);
            return;
        }
    }

    /// <summary>
    /// Handle sign up
    /// </summary>
    private void SignupResponse(Net_Signup msg, NetworkConnection nc)
    {
        // A null message gets no reply.
        if (msg != null)
        {
            IMongoCollection<Player> collection = mongo.db.GetCollection<Player>("Players");

            // One query matches either the nickname or the phone number. A nickname clash reports
            // -1 before a phone clash reports -2, and success reports 0. Example: an existing
            // nickname with a new phone gives -1.
            Player player = collection.Find(p => p.nickname == msg.nickname || p.phoneNumber == msg.phonNumber).FirstOrDefault();
            if (player != null)
            {
                if (player.nickname == msg.nickname)
                {
                    Net_SignupRes signupRes_msgFail = new Net_SignupRes();
                    signupRes_msgFail.status = false;
                    signupRes_msgFail.message = -1;
                    SendDataToClientMain(signupRes_msgFail, nc);
                    return;
                }

                // Reached only when the nickname differs, so the match was on the phone number.
                if (player.phoneNumber == msg.phonNumber)
                {
                    Net_SignupRes signupRes_msgFail = new Net_SignupRes();
                    signupRes_msgFail.status = false;
                    signupRes_msgFail.message = -2;
                    SendDataToClientMain(signupRes_msgFail, nc);
                    return;
                }
            }
            else
            {
                Player plyr = new Player();
                plyr.nickname = msg.nickname;
                // Each account gets a fresh 16-byte salt from a cryptographic random generator.
                plyr.Password = HashPassword(msg.password, RandomNumberGenerator.GetBytes(16));
                plyr.Age = msg.age;
                plyr.phoneNumber = msg.phonNumber;
                plyr.deviceId = msg.deviceId;
                plyr.IsOnline = true;
                // The account is stored as online and connected straight away, so no separate
                // login is needed.
                collection.InsertOne(plyr);
                PlayerConnect(plyr, nc);

                Net_SignupRes signupRes_msg = new Net_SignupRes();
                signupRes_msg.status = true;
                // Avatar, coins and gems are whatever a new Player holds by default.
                signupRes_msg.avatar = plyr.Avatar;
                signupRes_msg.nickname = msg.nickname;
                signupRes_msg.coin = plyr.Coins;
                signupRes_msg.gem = plyr.Gems;
                signupRes_msg.message = 0;
                SendDataToClientMain(signupRes_msg, nc);
            }
        }
    }
#endregion
    /// <summary>
    /// Handle login with Auto login
    /// </summary>
    void AutoLoginRequest(Net_AutoLogin msg, NetworkConnection nc)
    {
        // Check if the msg is not null and it has all the necessary parameters
        if (msg != null)
        {
            // Logs in by device id with no password; the reply and connection steps match
            // LoginResponse.
            IMongoCollection<Player> collection = mongo.db.GetCollection<Player>("Players");

            // Define the projection to include only the required fields
            var projection = Builders<Player>.Projection.Include(p => p._id)
                                                        .Include(p => p.nickname)
                                                        .Include(p => p.Avatar)
                                                        .Include(p => p.IsOnline)
                                                        .Include(p => p.IsOnline)
                                                        .Include(p => p.inRoomId)
                                                         .Include(p => p.Coins)
                                                         .Include(p => p.Gems);

            // Find the player document with the matching device id and project the required fields
            var result = collection.Find(p => p.deviceId == msg.deviceId)
                                   .Project(projection).FirstOrDefault();

            // Check for if the player exist
            if (result != null)
            {
                // If a document was found, extract the fields
                string playerNickname = result.GetValue("nickname", "").AsString;
                string playerAvatar = result.GetValue("Avatar", "").AsString;
                int playerCoins = result.GetValue("Coins", 0).AsInt32;
                int playerGems = result.GetValue("Gems", 0).AsInt32;
                Boolean playerIsOnline = result.GetValue("IsOnline", false).AsBoolean;
                string playerInRoomId = result.GetValue("inRoomId", "").AsString;
                Net_LoginRes loginRes_msg = new Net_LoginRes();
                loginRes_msg.status = true;
                loginRes_msg.nickname = playerNickname;
                loginRes_msg.avatar = playerAvatar;
                loginRes_msg.coin = playerCoins;
                loginRes_msg.gem = playerGems;

                Player plyr = new Player();
                // Needed for PlayerConnect's update filter.
                plyr._id = result["_id"].AsObjectId;
                plyr.nickname = playerNickname;
                plyr.Avatar = playerAvatar;
                plyr.Coins = playerCoins;
                plyr.Gems = playerGems;
                plyr.IsOnline = playerIsOnline;
                plyr.inRoomId = playerInRoomId;

                // Send login message to the client
                SendDataToClientMain(loginRes_msg, nc);
                PlayerConnect(plyr, nc);
                return;
            }

            // If login failed, send a failed response
            Net_LoginRes loginResFailed_msg = new Net_LoginRes();
            loginResFailed_msg.status = false;
            SendDataToClientMain(loginResFailed_msg, nc);
            return;
        }
    }


    /// <summary>
    /// A password as it is stored: a salt and its PBKDF2 hash, both base64
    /// </summary>
    string HashPassword(string password, byte[] salt)
    {
        // PBKDF2 with SHA-256, 100000 iterations and a 32-byte output. Example: a 16-byte salt is
        // 24 base64 characters and the hash is 44, so the stored string is 24 + 1 + 44 = 69
        // characters.
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }
    bool PasswordMatches(string password, string stored)
    {
        // Base64 has no colon, so a value written by HashPassword splits into exactly two parts;
        // anything else fails the match.
        string[] parts = stored.Split(':');
        // Hashes again with the stored salt and compares the whole rebuilt string with the stored
        // one in fixed time; FixedTimeEquals returns false when the lengths differ.
        return parts.Length == 2 && CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(HashPassword(password, Convert.FromBase64String(parts[0]))),
            System.Text.Encoding.UTF8.GetBytes(stored));
    }

    public void SendDataToClientMain(Netmsg_Main msg, NetworkConnection nc)
    {
        // Serializes the runtime type, so fields of the derived message type are included.
        string jsonData = JsonConvert.SerializeObject(msg);

        // The JSON travels as a 4096-byte fixed string, the same form in which client messages
        // arrive.
        FixedString4096Bytes fixedJson = jsonData;

        // BeginSend returns 0 on success; any other status only logs the JSON, with no retry.
        if (m_serverDrive.BeginSend(_reliablePipeline, nc, out DataStreamWriter dataWriter) == 0)
        {
            dataWriter.WriteFixedString4096(fixedJson);
            m_serverDrive.EndSend(dataWriter);
        }
        else
        {
            Debug.LogWarning("Failed to begin sending data to client: " + jsonData);
        }
    }

    /// <summary>
    /// Ends a room. Setting inGame to false stops the loop checks, and cancelling the token aborts
    /// pending delays in StartGame and StartTurnTimer. Removal from Rooms makes later calls for it
    /// stop early; this needs the token source StartGame created.
    /// </summary>
    private void DeleteRoom(Rooms room)
    {
        Debug.Log("Deleting Room " + room.roomId + ", stopping all timers.");
        
        room.inGame = false;
        room.cancellationTokenSource.Cancel();
        this.Rooms.Remove(room);
    }

    private void OnDestroy()
    {
        // Releases the native driver and list memory.
        m_serverDrive.Dispose();
        m_connections.Dispose();
    }

    /// <summary>
    /// Deletes the room once every seat is offline, including the offline seats added at creation,
    /// so a room with no connected human is removed.
    /// </summary>
    public void CheckRoom(Rooms room)
    {
        print("CheckingRoom");
        if (room.inRoomPlayers.All(player => !player.isOnline))
        {
            DeleteRoom(room);
        }
    }
}
