// The host of the Ixvonex server, doing Unity's part for a scene that holds the ServerData, Mongo and
// Server components: it creates them, sets their inspector fields from the command line, calls every
// Awake, then every Start, then Update once a frame at Application.targetFrameRate on one thread,
// running what async methods post to that thread between frames, and OnDestroy when stopped
// (Ctrl+C or SIGTERM). An exception from a component is written to the output and the loop goes on.
//
// usage: Ixvonex.Host [--port 7777] [--ccu 100] [--roomTime 20]
//                     [--mongo mongodb://localhost:27017] [--db Ixvonex]
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

/// <summary>
/// Runs the Unity life cycle for the ServerData, Mongo and Server components without an engine,
/// with every message and every async continuation on the thread that calls Run.
/// </summary>
public class Host
{
    public MonoBehaviour[] components;
    /// <summary>
    /// Volatile because the signal handler clears it on another thread while Run reads it every
    /// frame.
    /// </summary>
    public volatile bool running = true;
    FrameContext frameContext = new FrameContext();

    public Host(string[] args)
    {
        string Setting(string name, string fallback)
        {
            int i = Array.IndexOf(args, "--" + name);
            // Only the first occurrence of a flag counts. A flag given last with no value falls
            // back too, so "--port" alone gives "7777".
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
        ServerData serverData = new ServerData();
        // A value that is not a number or is above 65535 throws here, and the host never starts.
        serverData.serverPort = ushort.Parse(Setting("port", "7777"));
        serverData.ccu = int.Parse(Setting("ccu", "100"));
        Mongo mongo = new Mongo();
        mongo.connectionString = Setting("mongo", "mongodb://localhost:27017");
        mongo.databaseName = Setting("db", "Ixvonex");
        Server server = new Server();
        server.m_serverData = serverData;
        server.mongo = mongo;
        server.roomTime = int.Parse(Setting("roomTime", "20"));
        components = new MonoBehaviour[] { serverData, mongo, server };
    }

    public void Run()
    {
        // Set before Awake so that continuations of awaits started in Awake or Start come back to
        // this thread.
        SynchronizationContext.SetSynchronizationContext(frameContext);
        SendToAll("Awake");
        SendToAll("Start");
        while (running)
        {
            SendToAll("Update");
            frameContext.RunPosted();
            if (Application.targetFrameRate > 0)
            {
                // Integer milliseconds, not counting the frame's own time: 60 gives 16 ms, and
                // anything above 1000 gives 0.
                Thread.Sleep(1000 / Application.targetFrameRate);
            }
        }
        // Runs only after the frame in progress when the signal came has finished.
        SendToAll("OnDestroy");
    }

    /// <summary>Calls the named message of every component that has it, as Unity does.</summary>
    void SendToAll(string message)
    {
        foreach (MonoBehaviour component in components)
        {
            try
            {
                component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                // Only exceptions thrown by the message itself are caught, and the next component
                // still gets the message.
                Debug.Log(e.InnerException);
            }
        }
    }

    public static void Main(string[] args)
    {
        Host host = new Host(args);
        Action<PosixSignalContext> stop = context =>
        {
            // Cancelling stops the runtime from ending the process, so the loop can leave and
            // OnDestroy runs.
            context.Cancel = true;
            host.running = false;
        };
        using PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
        using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
        host.Run();
    }
}

/// <summary>Queues what async methods post to the frame loop's thread and runs it between frames.</summary>
class FrameContext : SynchronizationContext
{
    ConcurrentQueue<(SendOrPostCallback callback, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

    public override void Post(SendOrPostCallback callback, object state)
    {
        posted.Enqueue((callback, state));
    }

    public void RunPosted()
    {
        // The count is taken first, so work posted by these callbacks waits for the next frame and
        // cannot hold off Update.
        for (int count = posted.Count; count > 0 && posted.TryDequeue(out var work); count--)
        {
            try
            {
                work.callback(work.state);
            }
            catch (Exception e)
            {
                Debug.Log(e);
            }
        }
    }
}
