using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixvonex.Tests;

/// <summary>A program of the project, run as its users run it, with its output kept.</summary>
class Program : IDisposable
{
    /// <summary>
    /// Bounds every wait in the tests. Monitor.Wait starts it afresh after each new output line.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    Process process;
    List<string> output = new List<string>();

    public Program(string file, string arguments, string directory)
    {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments) { WorkingDirectory = directory, RedirectStandardOutput = true };
        process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, line) =>
        {
            lock (output)
            {
                // Data is null when the stream ends and is kept as "". PulseAll wakes every
                // WaitForOutput.
                output.Add(line.Data ?? "");
                Monitor.PulseAll(output);
            }
        };
        process.Start();
        process.BeginOutputReadLine();
    }

    public void WaitForOutput(string text)
    {
        lock (output)
        {
            // Searches all output so far, so text printed before the call also counts.
            while (!output.Any(line => line.Contains(text)))
            {
                // Monitor.Wait returns false after the timeout has passed with no new line.
                Assert.True(Monitor.Wait(output, Timeout), "no output: " + text);
            }
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a port. It is released before returning, so another
        // process can still take it before the server binds.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // True ends the process's children too.
        process.Kill(true);
        process.WaitForExit();
    }
}

/// <summary>The MongoDB stand-in with the bots' data file, started once for all tests.</summary>
static class Database
{
    /// <summary>
    /// Lazy is thread-safe by default, so parallel tests start only one stub and share it.
    /// </summary>
    static Lazy<string> connectionString = new Lazy<string>(() =>
    {
        string root = AppContext.BaseDirectory;
        // Walks up from the build folder to the folder that holds Ixvonex.slnx, where the stub and
        // the data file are found.
        while (!File.Exists(Path.Combine(root, "Ixvonex.slnx")))
        {
            root = Path.GetDirectoryName(root);
        }
        int port = Program.FreePort();
        Program mongod = new Program("/usr/bin/python3", $"stubs/mongo/mongod.py {port} Ixvonex src/Ixvonex/Data/Players.json", root);
        // Started once for the whole run, so it is stopped only when the test process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => mongod.Dispose();
        mongod.WaitForOutput("listening");
        return "mongodb://127.0.0.1:" + port;
    });

    public static string ConnectionString => connectionString.Value;

    /// <summary>
    /// Opens a new client on each use.
    /// </summary>
    public static IMongoCollection<Player> Players =>
        new MongoClient(ConnectionString).GetDatabase("Ixvonex").GetCollection<Player>("Players");

    /// <summary>
    /// Throws unless exactly one player has the nickname.
    /// </summary>
    public static Player Find(string nickname) => Players.Find(p => p.nickname == nickname).Single();

    public static void WaitUntil(string nickname, Func<Player, bool> condition)
    {
        Stopwatch waited = Stopwatch.StartNew();
        // Polls every 50 ms until the condition holds or the timeout fails the test.
        while (!condition(Find(nickname)))
        {
            Assert.True(waited.Elapsed < Program.Timeout, "player " + nickname + " never reached the state");
            Thread.Sleep(50);
        }
    }
}

/// <summary>The server, started by the host program on a free port.</summary>
class GameServer : Program
{
    public int port;

    /// <summary>
    /// Waits for the start line. The two-argument constructor does not, so a host that fails to
    /// start can still be checked.
    /// </summary>
    public GameServer(int roomTime = 600) : this(FreePort(), roomTime)
    {
        WaitForOutput("Server Started !");
    }

    public GameServer(int port, int roomTime)
        : base("dotnet", $"Ixvonex.Host.dll --port {port} --roomTime {roomTime} --mongo {Database.ConnectionString} --db Ixvonex", AppContext.BaseDirectory)
    {
        this.port = port;
    }
}

/// <summary>A player's connection, one JSON message a frame.</summary>
class Client : IDisposable
{
    TcpClient tcp;
    NetworkStream stream;
    /// <summary>
    /// Random values keep tests apart in the shared database: the nickname is "p" and 12 hex
    /// digits.
    /// </summary>
    public string nickname = "p" + Guid.NewGuid().ToString("N")[..12];
    public string phone = Guid.NewGuid().ToString("N")[..10];
    public string device = Guid.NewGuid().ToString("N");
    public int color;

    public Client(GameServer server)
    {
        // The server prints that it started just before it listens.
        for (Stopwatch waited = Stopwatch.StartNew(); tcp == null;)
        {
            try
            {
                tcp = new TcpClient("127.0.0.1", server.port);
            }
            catch (SocketException) when (waited.Elapsed < Program.Timeout)
            {
                Thread.Sleep(50);
            }
        }
        stream = tcp.GetStream();
        // Makes Receive fail after the timeout instead of blocking for ever.
        stream.ReadTimeout = (int)Program.Timeout.TotalMilliseconds;
    }

    public void Send(Netmsg_Main msg)
    {
        byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg));
        // A two-byte length comes first, low byte first: 300 bytes are sent as 44, 1.
        stream.Write([(byte)json.Length, (byte)(json.Length >> 8), .. json]);
    }

    public JObject Receive()
    {
        byte[] length = new byte[2];
        stream.ReadExactly(length);
        // Rebuilds the length in the same order: 44 | 1 << 8 is 300.
        byte[] json = new byte[length[0] | length[1] << 8];
        stream.ReadExactly(json);
        return JObject.Parse(Encoding.UTF8.GetString(json));
    }

    /// <summary>Every message up to the first of T, which comes last.</summary>
    public List<JObject> Until<T>() where T : Netmsg_Main, new()
    {
        List<JObject> got = new List<JObject>();
        do
        {
            got.Add(Receive());
        } while (!got[^1].Is<T>());
        return got;
    }

    public T WaitFor<T>() where T : Netmsg_Main, new() => Until<T>()[^1].ToObject<T>();

    /// <summary>Every message sent to this client before the answer to a KeepAlive sent now.</summary>
    public List<JObject> Sync()
    {
        // Relies on the echo coming after everything the server sent this client earlier.
        Send(new Netmsg_Main());
        return Until<Netmsg_Main>();
    }

    public List<JObject> Do(Netmsg_Main msg)
    {
        Send(msg);
        return Sync();
    }

    public Net_SignupRes SignUp()
    {
        Send(new Net_Signup { nickname = nickname, password = "pw", age = 20, phonNumber = phone, deviceId = device });
        return WaitFor<Net_SignupRes>();
    }

    public void Dispose() => tcp.Dispose();
}

static class Messages
{
    /// <summary>
    /// Compares the OP field with the OP a new T carries.
    /// </summary>
    public static bool Is<T>(this JObject msg) where T : Netmsg_Main, new() => (NetOP)(int)msg["OP"] == new T().OP;

    public static List<T> Of<T>(this List<JObject> got) where T : Netmsg_Main, new() =>
        got.Where(m => m.Is<T>()).Select(m => m.ToObject<T>()).ToList();
}

/// <summary>Two players in a started game, with the bots Goshi (colour 0) and Goshi2 (colour 1).</summary>
class Game : IDisposable
{
    public GameServer server;
    public Client a, b;
    public int turn;
    public Net_StartAlert start;

    public Game(int roomTime = 600)
    {
        server = new GameServer(roomTime);
        a = new Client(server);
        b = new Client(server);
        a.SignUp();
        b.SignUp();
        a.Send(new Net_JoinRoom());
        b.Send(new Net_JoinRoom());
        foreach (Client player in new[] { a, b })
        {
            // Each opening ends with GameTimer. Start and turn are left as they were read from b.
            List<JObject> opening = player.Until<Net_GameTimer>();
            Assert.Equal(new[] { NetOP.StartAlert, NetOP.StartingGame, NetOP.SendTurn, NetOP.GameTimer },
                opening.Select(m => (NetOP)(int)m["OP"]));
            start = opening.Of<Net_StartAlert>()[0];
            player.color = start.c;
            turn = opening.Of<Net_SendTurn>()[0].t;
        }
    }

    /// <summary>
    /// Gives null for the bot colours 0 and 1.
    /// </summary>
    public Client Player(int color) => new[] { a, b }.FirstOrDefault(p => p.color == color);

    public Client Holder(Net_StartAlert state, int item) => new[] { a, b }.FirstOrDefault(p => Seat(state, p).items.Contains(item));

    /// <summary>The room as the server holds it: a player in a live room who joins again gets it.</summary>
    public Net_StartAlert State() => a.Do(new Net_JoinRoom()).Of<Net_StartAlert>().Last();

    public InRoomPlayers Seat(Net_StartAlert state, Client player) => state.inRoomPlayers.Single(p => p.nickname == player.nickname);

    /// <summary>Passes the turn with the chat's 6test until it is a player's, and gives that player.</summary>
    public Client TurnToPlayer()
    {
        Client player;
        while ((player = Player(turn)) == null)
        {
            // "6test" passes the turn one seat on, from whichever player sends it.
            turn = a.Do(new Net_SendMessageInRoom { text = "6test" }).Of<Net_SendTurn>().Last().t;
        }
        // Drops what the passes sent, so the caller sees only its own replies.
        Clear();
        return player;
    }

    /// <summary>Shoots the front shell at Goshi until the room is ready, then forgets what the shots sent.</summary>
    public Net_StartAlert Arrange(Func<Net_StartAlert, bool> ready)
    {
        // Gives up after 100 shots and fails the test.
        for (int shots = 0; shots < 100; shots++)
        {
            Net_StartAlert state = State();
            if (ready(state))
            {
                Clear();
                return state;
            }
            // Each shot at Goshi uses up the front shell, and the last shell starts a new round
            // with new shells and items.
            turn = TurnToPlayer().Do(new Net_Shoot { c = 0 }).Of<Net_SendTurn>().Last().t;
        }
        throw new Xunit.Sdk.XunitException("the room never got ready");
    }

    /// <summary>Forgets what both players have been sent so far.</summary>
    public void Clear()
    {
        a.Sync();
        b.Sync();
    }

    public void Dispose()
    {
        // The clients close before the host is killed.
        a.Dispose();
        b.Dispose();
        server.Dispose();
    }
}
