// Stand-in for the game's networking, whose assembly can't be had here: a server and its clients are
// separate processes joined by TCP on this machine's loopback address; an RPC carries its arguments in
// a ZPackage, and a routed RPC travels inside one to the peer it is meant for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
	public enum ConnectionStatus
	{
		None,
		Connecting,
		Connected,
		ErrorVersion,
		ErrorConnectFailed
	}

	public static ZNet instance;
	private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
	private readonly List<ZNetPeer> m_peers = new();
	private TcpListener m_listener;
	private bool m_isServer = true;
	private ZRoutedRpc m_routedRpc;

	/// <summary>A single-player game until Host or Connect: a server without peers.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake()
	{
		instance = this;
		long sessionID = new System.Random().Next(1, int.MaxValue);
		m_routedRpc = new ZRoutedRpc(sessionID);
		new ZDOMan(sessionID);
	}

	/// <summary>Listens on the loopback address; port 0 takes a free one. Gives the port.</summary>
	public int Host(int port)
	{
		m_listener = new TcpListener(IPAddress.Loopback, port);
		m_listener.Start();
		return ((IPEndPoint)m_listener.LocalEndpoint).Port;
	}

	public void Connect(string host, int port)
	{
		m_isServer = false;
		m_connectionStatus = ConnectionStatus.Connecting;
		TcpClient client = new();
		try
		{
			client.Connect(host, port);
		}
		catch (SocketException)
		{
			m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
			return;
		}
		ZNetPeer peer = new(new ZSocket(client));
		m_peers.Add(peer);
		OnNewConnection(peer);
	}

	public bool IsServer() => m_isServer;

	public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

	public List<ZNetPeer> GetPeers() => m_peers;

	public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

	/// <summary>Takes new connections, has each peer handle what arrived, and drops closed ones.</summary>
	public void Update()
	{
		while (m_listener != null && m_listener.Pending())
		{
			ZNetPeer peer = new(new ZSocket(m_listener.AcceptTcpClient()));
			m_peers.Add(peer);
			OnNewConnection(peer);
		}
		foreach (ZNetPeer peer in m_peers.ToArray())
		{
			peer.m_rpc.Update();
			if (m_peers.Contains(peer) && !peer.m_socket.IsConnected())
				Disconnect(peer);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnNewConnection(ZNetPeer peer)
	{
		peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
		peer.m_rpc.Register<int>("Error", RPC_Error);
		peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => m_routedRpc.RPC_RoutedRPC(pkg));
		if (!m_isServer)
			SendPeerInfo(peer.m_rpc);
	}

	private void SendPeerInfo(ZRpc rpc)
	{
		ZPackage pkg = new();
		pkg.Write(m_routedRpc.m_id);
		rpc.Invoke("PeerInfo", pkg);
	}

	/// <summary>The server records the client's id and answers with its own; a client records the server's.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
	{
		m_peers.Find(peer => peer.m_rpc == rpc).m_uid = pkg.ReadLong();
		if (m_isServer)
			SendPeerInfo(rpc);
		else
			m_connectionStatus = ConnectionStatus.Connected;
	}

	/// <summary>Keeps the status the other side gives (3: incompatible version) and disconnects.</summary>
	private void RPC_Error(ZRpc rpc, int error)
	{
		m_connectionStatus = (ConnectionStatus)error;
		Disconnect(m_peers.Find(peer => peer.m_rpc == rpc));
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Disconnect(ZNetPeer peer)
	{
		peer.m_socket.Close();
		m_peers.Remove(peer);
	}
}

public class ZNetPeer
{
	public readonly ISocket m_socket;
	public readonly ZRpc m_rpc;
	public long m_uid;

	public ZNetPeer(ISocket socket)
	{
		m_socket = socket;
		m_rpc = new ZRpc(socket);
	}
}

public interface ISocket
{
	string GetHostName();
	bool IsConnected();
	void Send(ZPackage pkg);
	/// <summary>The next whole package that arrived, or null.</summary>
	ZPackage Recv();
	void Close();
}

/// <summary>Packages over TCP, each behind its length.</summary>
public class ZSocket : ISocket
{
	private readonly TcpClient m_client;
	private readonly NetworkStream m_stream;
	private readonly string m_hostName;
	private bool m_closed;

	public ZSocket(TcpClient client)
	{
		m_client = client;
		m_client.NoDelay = true;
		m_stream = client.GetStream();
		m_hostName = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
	}

	public string GetHostName() => m_hostName;

	public bool IsConnected() => !m_closed && !(m_client.Client.Poll(0, SelectMode.SelectRead) && m_client.Available == 0);

	public void Send(ZPackage pkg)
	{
		byte[] data = pkg.GetArray();
		lock (m_stream)
		{
			m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
			m_stream.Write(data, 0, data.Length);
		}
	}

	public ZPackage Recv()
	{
		if (m_closed || m_client.Available < 4)
			return null;
		return new ZPackage(ReadExactly(BitConverter.ToInt32(ReadExactly(4), 0)));
	}

	private byte[] ReadExactly(int count)
	{
		byte[] buffer = new byte[count];
		for (int read = 0; read < count;)
		{
			int n = m_stream.Read(buffer, read, count - read);
			if (n == 0)
				throw new EndOfStreamException();
			read += n;
		}
		return buffer;
	}

	public void Close()
	{
		m_closed = true;
		m_client.Close();
	}
}

public class ZRpc
{
	public readonly ISocket m_socket;
	private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new();

	public ZRpc(ISocket socket) => m_socket = socket;

	public void Register<T>(string name, Action<ZRpc, T> f) =>
		m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)ZPackage.ReadParameter(pkg, typeof(T)));

	public void Invoke(string method, params object[] parameters)
	{
		ZPackage pkg = new();
		pkg.Write(method.GetStableHashCode());
		pkg.WriteParameters(parameters);
		m_socket.Send(pkg);
	}

	/// <summary>Calls the handler of each RPC that arrived; one with no handler is dropped.</summary>
	public void Update()
	{
		for (ZPackage pkg; m_socket.IsConnected() && (pkg = m_socket.Recv()) != null;)
			if (m_functions.TryGetValue(pkg.ReadInt(), out Action<ZRpc, ZPackage> f))
				f(this, pkg);
	}
}

public class ZRoutedRpc
{
	public static ZRoutedRpc instance;
	public readonly long m_id;
	private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new();

	public ZRoutedRpc(long id)
	{
		m_id = id;
		instance = this;
	}

	public void Register<T>(string name, Action<long, T> f) =>
		m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)ZPackage.ReadParameter(pkg, typeof(T)));

	/// <summary>The server's own id on the server, and the id of the server that a client is connected to.</summary>
	public long GetServerPeerID() => ZNet.instance.IsServer() ? m_id : ZNet.instance.GetPeers().Select(peer => peer.m_uid).FirstOrDefault();

	/// <summary>Runs here where the target is this peer, else goes to that peer, if connected.</summary>
	public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
	{
		ZPackage routed = new();
		routed.Write(m_id);
		routed.Write(methodName.GetStableHashCode());
		ZPackage args = new();
		args.WriteParameters(parameters);
		routed.Write(args);
		if (targetPeerID == m_id)
			RPC_RoutedRPC(new ZPackage(routed.GetArray()));
		else
			ZNet.instance.GetPeer(targetPeerID)?.m_rpc.Invoke("RoutedRPC", routed);
	}

	public void RPC_RoutedRPC(ZPackage routed)
	{
		long sender = routed.ReadLong();
		if (m_functions.TryGetValue(routed.ReadInt(), out Action<long, ZPackage> f))
			f(sender, routed.ReadPackage());
	}
}

public class ZPackage
{
	private readonly MemoryStream m_stream = new();
	private readonly BinaryWriter m_writer;
	private readonly BinaryReader m_reader;

	public ZPackage()
	{
		m_writer = new BinaryWriter(m_stream);
		m_reader = new BinaryReader(m_stream);
	}

	public ZPackage(byte[] data) : this()
	{
		m_stream.Write(data, 0, data.Length);
		m_stream.Position = 0;
	}

	public byte[] GetArray() => m_stream.ToArray();

	public void Write(string data) => m_writer.Write(data);

	public void Write(int data) => m_writer.Write(data);

	public void Write(long data) => m_writer.Write(data);

	public void Write(bool data) => m_writer.Write(data);

	public void Write(ZPackage pkg)
	{
		byte[] data = pkg.GetArray();
		m_writer.Write(data.Length);
		m_writer.Write(data);
	}

	public string ReadString() => m_reader.ReadString();

	public int ReadInt() => m_reader.ReadInt32();

	public long ReadLong() => m_reader.ReadInt64();

	public bool ReadBool() => m_reader.ReadBoolean();

	public ZPackage ReadPackage() => new(m_reader.ReadBytes(m_reader.ReadInt32()));

	internal void WriteParameters(object[] parameters)
	{
		foreach (object parameter in parameters)
			switch (parameter)
			{
				case string s: Write(s); break;
				case int i: Write(i); break;
				case long l: Write(l); break;
				case bool b: Write(b); break;
				case ZPackage pkg: Write(pkg); break;
				default: throw new ArgumentException("No RPC parameter of type " + parameter.GetType());
			}
	}

	internal static object ReadParameter(ZPackage pkg, Type type)
	{
		if (type == typeof(string)) return pkg.ReadString();
		if (type == typeof(int)) return pkg.ReadInt();
		if (type == typeof(long)) return pkg.ReadLong();
		if (type == typeof(bool)) return pkg.ReadBool();
		if (type == typeof(ZPackage)) return pkg.ReadPackage();
		throw new ArgumentException("No RPC parameter of type " + type);
	}
}
