// A plain stand-in for SQL Server, written from the project's own statements and the public MS-TDS spec.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

/// <summary>The stand-in server: listens on 127.0.0.1 and serves each connection on its own task.</summary>
public sealed class StandIn : IDisposable
{
    readonly TcpListener _listener;
    readonly CancellationTokenSource _stop = new();

    /// <summary>The port listened on.</summary>
    public int Port { get; }
    /// <summary>The instance's state.</summary>
    public ServerState State { get; }

    StandIn(ServerState state, int port)
    {
        State = state;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop();
    }

    /// <summary>Loads the state file and listens on port (0 = a free port).</summary>
    public static StandIn Start(string stateFile, int port) => new(new ServerState(stateFile), port);

    async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await _listener.AcceptTcpClientAsync(_stop.Token); } catch { return; }
            _ = Task.Run(async () => { using (c) try { await new Tds(c.GetStream(), State).Run(); } catch (IOException) { } catch (ObjectDisposedException) { } });
        }
    }

    public void Dispose() { _stop.Cancel(); _listener.Stop(); }
}
