/*
 * Exercises the TElSocket wrapper against small loopback servers built on raw .NET sockets. Serve
 * underlies every helper server: it hands one accepted connection to a handler on a pool thread
 * and returns the port at once, so a test can point a client at it before anyone connects. Echo,
 * Socks and Http build on Serve, and Socks and Http record what the client sent into a shared log.
 * The test reads that log only after Connect returns, because the proxy has read its input by
 * then. The tests cover TCP, UDP, multicast, port ranges, SOCKS and HTTP CONNECT tunnels, the send
 * rate limit and the asynchronous connect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SBSocket;
using Xunit;

namespace Security.Tests
{
	public class SocketTests
	{
		// The servers below and the socket's connect callback run on pool threads; other test
		// classes running meanwhile can hold the pool's threads for seconds.
		static SocketTests()
		{
			ThreadPool.SetMinThreads(32, 32);
		}

		/// <summary>
		/// Exposes the wrapper's underlying socket so tests can check options and endpoints that
		/// the wrapper does not report.
		/// </summary>
		class TestSocket : TElSocket
		{
			public Socket Raw { get { return FSocket; } }
		}

		// Accepts one connection on 127.0.0.1 within 10 s and hands it over; every read times out after 5 s.
		static int Serve(Action<Socket> Handle)
		{
			// Port 0 lets the OS pick a free port, so parallel tests never collide; the listener
			// is started before returning so the port is already accepting.
			var L = new TcpListener(IPAddress.Loopback, 0);
			L.Start();
			Task.Run(async () =>
			{
				try
				{
					// The token ends the accept after 10 s if no client ever comes, so the pool
					// thread and the port are released. The empty catch turns that cancellation
					// and any read timeout into a quiet end of the server.
					using (var S = await L.AcceptSocketAsync(new CancellationTokenSource(10000).Token))
					{
						S.ReceiveTimeout = 5000;
						Handle(S);
					}
				}
				catch { }
				finally { L.Stop(); }
			});
			return ((IPEndPoint)L.LocalEndpoint).Port;
		}

		static int Echo()
		{
			// Echoes until the peer closes (Receive returns 0); a peer that goes silent ends the
			// loop through the 5 s read timeout instead.
			return Serve(S => { var B = new byte[65536]; int N; while ((N = S.Receive(B)) > 0) S.Send(B, N, 0); });
		}

		/// <summary>
		/// Logs exactly the bytes of a single Receive of at most 1 KB, so each protocol message is
		/// expected to arrive in one read; the logged copy is returned so callers can inspect it.
		/// </summary>
		static byte[] Rcv(Socket S, List<byte[]> Log)
		{
			var B = new byte[1024];
			int N = S.Receive(B);
			Log.Add(B.Take(N).ToArray());
			return Log[Log.Count - 1];
		}

		// One exchange: what the client sends goes to the target, and the target's answer comes back.
		static void Relay(Socket S, int Target)
		{
			using (var T = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				T.ReceiveTimeout = 5000;
				T.Connect(IPAddress.Loopback, Target);
				var B = new byte[1024];
				// Only one read in each direction is forwarded, so a test may make just a single
				// request and answer through the tunnel.
				T.Send(B, S.Receive(B), 0);
				S.Send(B, T.Receive(B), 0);
			}
		}

		// SOCKS4 or 5 by the first byte; picks the last method offered; answers with "EARLY" after its reply.
		static int Socks(int Target, List<byte[]> Log, bool AuthOk = true)
		{
			return Serve(S =>
			{
				// A first byte of 5 is a SOCKS5 greeting (version, method count, methods);
				// anything else is treated as a SOCKS4 request, answered with the 8-byte reply
				// whose second byte 0x5A grants it.
				var G = Rcv(S, Log);
				byte[] Reply = { 0, 0x5A, 0, 0, 0, 0, 0, 0 };
				if (G[0] == 5)
				{
					// Choosing the last offered method means a client that offers {0, 2} gets
					// method 2 (username/password), which then runs the sub-negotiation below.
					S.Send(new byte[] { 5, G[G.Length - 1] });
					if (G[G.Length - 1] == 2)
					{
						Rcv(S, Log);
						// Status 0 accepts the credentials; with a refusal the handler returns and
						// Serve closes the connection.
						S.Send(new byte[] { 1, (byte)(AuthOk ? 0 : 1) });
						if (!AuthOk)
							return;
					}
					Rcv(S, Log);
					Reply = new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 };
				}
				// "EARLY" goes out in the same send as the reply, so the client must keep bytes
				// that arrive after the reply and hand them to the caller.
				S.Send(Reply.Concat(Encoding.ASCII.GetBytes("EARLY")).ToArray());
				Relay(S, Target);
			});
		}

		static int Http(int Target, List<string> Log, string Reply)
		{
			return Serve(S =>
			{
				string Req = "";
				var B = new byte[1024];
				// Keeps reading until the blank line that ends the headers, since the CONNECT
				// request may arrive in several pieces.
				while (!Req.Contains("\r\n\r\n"))
					Req += Encoding.ASCII.GetString(B, 0, S.Receive(B));
				Log.Add(Req);
				S.Send(Encoding.ASCII.GetBytes(Reply));
				// Only a 200 reply opens the tunnel; for any other reply the handler ends and the
				// connection closes.
				if (Reply.Contains(" 200 "))
					Relay(S, Target);
			});
		}

		static string Recv(TElSocket S, int Count)
		{
			var Res = "";
			var B = new byte[1024];
			int R = 0;
			// Stops once Count characters are collected, on a nonzero return code, or when a read
			// returns 0 bytes, so a closed peer yields a short string rather than a hang.
			while (Res.Length < Count && S.Receive(ref B, 1024, ref R) == 0 && R > 0)
				Res += Encoding.ASCII.GetString(B, 0, R);
			return Res;
		}

		static void SendStr(TElSocket S, string Text)
		{
			int Sent = 0;
			// Both the return code and the count are checked, so any partial send fails the test.
			Assert.Equal(0, S.Send(Encoding.ASCII.GetBytes(Text), 0, Text.Length, ref Sent));
			Assert.Equal(Text.Length, Sent);
		}

		static TestSocket Client(string Host, int Port)
		{
			var S = new TestSocket();
			// Init(0) prepares a stream socket here (UDP tests use Init(1)); the socket is left
			// unconnected so each test can set proxies first.
			Assert.Equal(0, S.Init(0));
			S.Address = Host;
			S.Port = Port;
			return S;
		}

		static int ClosedPort()
		{
			var L = new TcpListener(IPAddress.Loopback, 0);
			L.Start();
			// The port is released again right away, so a later connect to it is expected to be
			// refused.
			int P = ((IPEndPoint)L.LocalEndpoint).Port;
			L.Stop();
			return P;
		}

		[Fact]
		public void TcpConnectSendReceiveClose()
		{
			var S = Client("127.0.0.1", Echo());
			// After Init the state is 2 and keep-alive is already set on the raw socket; Connect
			// moves it to 4 and Close back to 0.
			Assert.Equal(2, S.State);
			Assert.Equal(1, (int)S.Raw.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive));
			Assert.Equal(0, S.Connect(5000));
			Assert.Equal(4, S.State);
			Assert.Equal("127.0.0.1", S.BoundAddress);
			Assert.True(S.BoundPort > 0);
			Assert.Equal("127.0.0.1", S.RemoteAddress);
			Assert.True(S.CanSend(0));
			// Nothing has been sent yet, so no data can be waiting to read.
			Assert.False(S.CanReceive(0));
			SendStr(S, "hello");
			// Above the 16 KB buffer Receive reads directly; with nothing arrived yet it must still wait for data.
			var B = new byte[20000];
			int R = 0;
			Assert.Equal(0, S.Receive(ref B, 20000, ref R));
			Assert.Equal("hello", Encoding.ASCII.GetString(B, 0, R));
			SendStr(S, "again");
			Assert.True(S.CanReceive(2000));
			Assert.Equal("again", Recv(S, 5));
			S.Close(false);
			Assert.Equal(0, S.State);
		}

		[Fact]
		public void TcpErrors()
		{
			Assert.Equal(10061, Client("127.0.0.1", ClosedPort()).Connect(5000));
			// A socket never initialised is in state 0, and Receive reports that state in an
			// exception rather than a return code.
			var E = Assert.Throws<EElSocketError>(() => { var B = new byte[4]; int R = 0; new TElSocket().Receive(ref B, 4, ref R); });
			Assert.Equal(0x17802, E.HResult);
			Assert.Equal("Wrong socket state 0 in Receive", E.Message);
		}

		[Fact]
		public void ListenAndAcceptBothForms()
		{
			var Srv = new TElSocket();
			Srv.Init(0);
			Srv.ListenAddress = "127.0.0.1";
			Assert.Equal(0, Srv.Bind());
			Assert.Equal(3, Srv.State);
			Assert.Equal(0, Srv.Listen());
			Assert.Equal(5, Srv.State);
			Assert.False(Srv.CanAccept(0));
			var C1 = Client("127.0.0.1", Srv.BoundPort);
			Assert.Equal(0, C1.Connect(5000));
			Assert.True(Srv.CanAccept(2000));
			TElSocket Peer = null;
			// This form hands the connection to a new socket in state 4 and leaves the server
			// listening in state 5; Peer.Port is the client's local port.
			Srv.Accept(2000, ref Peer);
			Assert.Equal(4, Peer.State);
			Assert.Equal(C1.BoundPort, Peer.Port);
			Assert.Equal(5, Srv.State);
			SendStr(C1, "one");
			Assert.Equal("one", Recv(Peer, 3));
			var C2 = Client("127.0.0.1", Srv.BoundPort);
			Assert.Equal(0, C2.Connect(5000));
			// This form has no output socket: the listening socket itself becomes the connection
			// (state 4), which is why the server then sends to C2.
			Assert.Equal(0, Srv.Accept(2000));
			Assert.Equal(4, Srv.State);
			SendStr(Srv, "two");
			Assert.Equal("two", Recv(C2, 3));
		}

		// To = 0 leaves the range open up to 65535; From alone (no range) is a fixed port that is busy.
		[Theory]
		[InlineData(5, 0)]
		[InlineData(0, 0)]
		[InlineData(-1, 10048)]
		public void ListenOnPortRangeSkipsBusyPort(int ToOffset, int Expected)
		{
			var Busy = new TcpListener(IPAddress.Loopback, 0);
			Busy.Start();
			try
			{
				int P = ((IPEndPoint)Busy.LocalEndpoint).Port;
				var Srv = new TElSocket();
				Srv.Init(0);
				Srv.ListenAddress = "127.0.0.1";
				if (ToOffset < 0)
					Srv.ListenPort = P;
				else
				{
					Srv.ListenPortRangeFrom = P;
					Srv.ListenPortRangeTo = (ToOffset == 0) ? 0 : P + ToOffset;
				}
				// With From = P the search moves past the busy port, so both range cases land in
				// P+1..P+5 (e.g. P = 50000 binds 50001 when that port is free); the fixed port
				// returns 10048 instead.
				Assert.Equal(Expected, Srv.Bind());
				if (Expected == 0)
				{
					Assert.InRange(Srv.BoundPort, P + 1, P + 5);
					Assert.Equal(0, Srv.Listen());
				}
				Srv.Close(true);
			}
			finally
			{
				Busy.Stop();
			}
		}

		[Fact]
		public void UdpSendToReceiveFrom()
		{
			var A = new TElSocket();
			A.Init(1);
			A.ListenAddress = "127.0.0.1";
			Assert.Equal(0, A.Bind());
			var B = new TElSocket();
			B.Init(1);
			int Sent = 0;
			// B was never bound; SendTo binds it implicitly, which the BoundPort check and the
			// FromPort match below rely on.
			Assert.Equal(0, B.SendTo(Encoding.ASCII.GetBytes("dgram"), 0, 5, ref Sent, "127.0.0.1", (ushort)A.BoundPort));
			Assert.Equal(5, Sent);
			Assert.True(B.BoundPort > 0);
			Assert.True(A.CanReceive(2000));
			var Buf = new byte[100];
			int R = 0;
			string From = null;
			ushort FromPort = 0;
			Assert.Equal(0, A.ReceiveFrom(ref Buf, 100, ref R, ref From, ref FromPort));
			Assert.Equal("dgram", Encoding.ASCII.GetString(Buf, 0, R));
			Assert.Equal("127.0.0.1", From);
			Assert.Equal(B.BoundPort, FromPort);
		}

		[Fact]
		public void Multicast()
		{
			var Rcv = new TElSocket();
			Rcv.Init(1);
			Rcv.ListenAddress = "";
			// The receiver binds before joining the group so the sender can target its bound port
			// at the group address 239.1.2.3.
			Assert.Equal(0, Rcv.Bind());
			Assert.Equal(0, Rcv.AddToMulticastSrv("239.1.2.3", "127.0.0.1"));
			var Snd = new TElSocket();
			Snd.Init(1);
			Assert.Equal(0, Snd.AddToMulticastCli("127.0.0.1", 1, true));
			int Sent = 0;
			Assert.Equal(0, Snd.SendTo(Encoding.ASCII.GetBytes("group"), 0, 5, ref Sent, "239.1.2.3", (ushort)Rcv.BoundPort));
			Assert.True(Rcv.CanReceive(2000));
			var Buf = new byte[100];
			int R = 0;
			string From = null;
			ushort FromPort = 0;
			Assert.Equal(0, Rcv.ReceiveFrom(ref Buf, 100, ref R, ref From, ref FromPort));
			Assert.Equal("group", Encoding.ASCII.GetString(Buf, 0, R));
			// An empty interface means the default one.
			var Other = new TElSocket();
			Other.Init(1);
			Assert.Equal(0, Other.Bind());
			Assert.Equal(0, Other.AddToMulticastSrv("239.1.2.4", ""));
			Assert.Equal(0, Other.AddToMulticastCli("", 1, true));
		}

		/// <summary>
		/// The 9 name bytes expected in SOCKS5 type-3 and SOCKS4a requests; the 9 also appears as
		/// the length byte in the SOCKS5 case.
		/// </summary>
		static readonly byte[] Localhost = Encoding.ASCII.GetBytes("localhost");

		// Version 1 is SOCKS5, 0 SOCKS4; ResolveAddress sends the name (SOCKS5 type 3, SOCKS4a).
		[Theory]
		[InlineData(1, 0, "127.0.0.1", false)]
		[InlineData(1, 1, "localhost", true)]
		[InlineData(1, 0, "localhost", false)]
		[InlineData(0, 0, "127.0.0.1", false)]
		[InlineData(0, 0, "localhost", true)]
		public void SocksConnect(int Version, int Auth, string Host, bool Resolve)
		{
			int Target = Echo();
			var Log = new List<byte[]>();
			var S = Client(Host, Target);
			S.UseWebTunneling = true;
			S.UseSocks = true;
			// Turning SOCKS on turns web tunnelling off, so only one proxy kind is ever active.
			Assert.False(S.UseWebTunneling);
			S.SocksServer = "127.0.0.1";
			S.SocksPort = Socks(Target, Log);
			S.SocksVersion = Version;
			S.SocksAuthentication = Auth;
			S.SocksUserCode = "user";
			S.SocksPassword = "pass";
			S.SocksResolveAddress = Resolve;
			Assert.Equal(0, S.Connect(5000));
			SendStr(S, "abc");
			// The proxy's "EARLY" bytes come before the echoed "abc", proving bytes read past the
			// reply are kept.
			Assert.Equal("EARLYabc", Recv(S, 8));
			// Ports travel big-endian: a target port of 50000 (0xC350) becomes {0xC3, 0x50}.
			byte[] Port = { (byte)(Target >> 8), (byte)Target };
			byte[] Ip = { 127, 0, 0, 1 };
			byte[] User = Encoding.ASCII.GetBytes("user");
			byte[][] Expected;
			if (Version == 1)
			{
				byte[] Dest = Resolve ? new byte[] { 3, 9 }.Concat(Localhost).ToArray() : new byte[] { 1 }.Concat(Ip).ToArray();
				byte[] Req = new byte[] { 5, 1, 0 }.Concat(Dest).Concat(Port).ToArray();
				// With Auth 1 the greeting offers methods 0 and 2, the proxy picks 2, and the
				// client sends {1, 4, "user", 4, "pass"} before the CONNECT request.
				Expected = (Auth == 1)
					? new[] { new byte[] { 5, 2, 0, 2 }, new byte[] { 1, 4 }.Concat(User).Concat(new byte[] { 4 }).Concat(Encoding.ASCII.GetBytes("pass")).ToArray(), Req }
					: new[] { new byte[] { 5, 1, 0 }, Req };
			}
			else
			{
				byte[] Req = new byte[] { 4, 1 }.Concat(Port).Concat(Resolve ? new byte[] { 0, 0, 0, 255 } : Ip).Concat(User).Concat(new byte[] { 0 }).ToArray();
				Expected = new[] { Resolve ? Req.Concat(Localhost).Concat(new byte[] { 0 }).ToArray() : Req };
			}
			Assert.Equal(Expected, Log.ToArray());
		}

		[Fact]
		public void SocksRefusedAuthenticationFails()
		{
			var S = Client("127.0.0.1", ClosedPort());
			S.UseSocks = true;
			S.SocksServer = "127.0.0.1";
			// The target is never reached because the proxy refuses the credentials, so port 0 and
			// a closed port are enough.
			S.SocksPort = Socks(0, new List<byte[]>(), false);
			S.SocksAuthentication = 1;
			S.SocksUserCode = "user";
			S.SocksPassword = "wrong";
			// Failed proxy negotiation returns -1 and drops the socket back to state 0.
			Assert.Equal(-1, S.Connect(5000));
			Assert.Equal(0, S.State);
			// A proxy that closes without a reply refuses too.
			S = Client("127.0.0.1", ClosedPort());
			S.UseSocks = true;
			S.SocksServer = "127.0.0.1";
			// This proxy reads the greeting and closes without any reply.
			S.SocksPort = Serve(T => T.Receive(new byte[16]));
			Assert.Equal(-1, S.Connect(5000));
		}

		// Bytes after the reply belong to the tunnel: a single one, and more than the 1 KB the reply is read with.
		// A reply cut off by the proxy before its blank line fails at once, not at the timeout.
		[Theory]
		[InlineData(1, "HTTP/1.1 200 Connection established\r\n\r\n", 1, 0, 200)]
		[InlineData(0, "HTTP/1.0 200 OK\r\nProxy-agent: t\r\n\r\n", 1500, 0, 200)]
		[InlineData(0, "HTTP/1.1 403 Forbidden\r\n\r\n", 0, -1, 403)]
		[InlineData(0, "HTTP/1.1 403 Forbidden\r\n", 0, -1, 0)]
		public void HttpConnect(int Auth, string Reply, int Early, int Ret, int Result)
		{
			int Target = Echo();
			var Log = new List<string>();
			var S = Client("127.0.0.1", Target);
			S.UseSocks = true;
			S.UseWebTunneling = true;
			// Turning web tunnelling on turns SOCKS off, the mirror of the SOCKS test.
			Assert.False(S.UseSocks);
			S.WebTunnelAddress = "127.0.0.1";
			S.WebTunnelPort = Http(Target, Log, Reply + new string('e', Early));
			S.WebTunnelAuthentication = Auth;
			S.WebTunnelUserId = "user";
			S.WebTunnelPassword = "pass";
			var W = Stopwatch.StartNew();
			Assert.Equal(Ret, S.Connect(5000));
			// The 4 s bound is below the 5 s connect timeout, so a reply cut short must be
			// detected by the closed connection, not by waiting.
			Assert.InRange(W.ElapsedMilliseconds, 0, 4000);
			// ProxyResult holds the status code from the reply line, and stays 0 when the reply
			// never ended with its blank line.
			Assert.Equal(Result, S.ProxyResult);
			Assert.StartsWith("CONNECT 127.0.0.1:" + Target + " HTTP/1.1\r\n", Log[0]);
			// The Basic credential header appears only when Auth is 1.
			Assert.Equal(Auth == 1, Log[0].Contains("\r\nProxy-Authorization: Basic dXNlcjpwYXNz\r\n"));
			if (Ret != 0)
			{
				Assert.Equal(0, S.State);
				return;
			}
			SendStr(S, "abc");
			Assert.Equal(new string('e', Early) + "abc", Recv(S, Early + 3));
		}

		[Fact]
		public void OutgoingSpeedLimit()
		{
			// With 1000 bytes per window, 1500 bytes need ceil(1500/1000) = 2 sends; the second
			// has to wait for the next window.
			const int Limit = 1000, Total = 1500;
			var S = Client("127.0.0.1", Serve(T => { var B = new byte[4096]; while (T.Receive(B) > 0) { } }));
			Assert.Equal(0, S.Connect(5000));
			S.OutgoingSpeedLimit = Limit;
			var Data = new byte[Total];
			int Done = 0, Calls = 0, Sent = 0;
			var W = Stopwatch.StartNew();
			while (Done < Total)
			{
				Assert.Equal(0, S.Send(Data, Done, Total - Done, ref Sent));
				Assert.InRange(Sent, 1, Limit);
				Done += Sent;
				Calls++;
			}
			// Each 1000 ms window carries at most Limit bytes.
			Assert.Equal((Total + Limit - 1) / Limit, Calls);
			// (1500 - 1) / 1000 = 1 full window must pass, so at least 900 ms, which leaves 100 ms
			// of timer slack.
			Assert.True(W.ElapsedMilliseconds >= 900 * ((Total - 1) / Limit));
		}

		[Fact]
		public void AsyncConnectExWatchesSecondary()
		{
			// The secondary socket is connected and has the echoed "x" waiting, so it is readable
			// while the main connect runs.
			var Sec = Client("127.0.0.1", Echo());
			Assert.Equal(0, Sec.Connect(5000));
			SendStr(Sec, "x");
			Assert.True(Sec.CanReceive(2000));
			var States = new List<int>();
			var S = Client("127.0.0.1", Echo());
			// Every state reported to the callback must be 0, and the connect must still finish in
			// state 4 with BoundPort matching the raw socket.
			Assert.Equal(0, S.AsyncConnectEx(5000, Sec, false, true, (object Sender, TElSocket Socket, int State, ref bool Cancel) => States.Add(State)));
			Assert.Equal(4, S.State);
			Assert.Equal(((IPEndPoint)S.Raw.LocalEndPoint).Port, S.BoundPort);
			Assert.All(States, St => Assert.Equal(0, St));
			SendStr(S, "abc");
			Assert.Equal("abc", Recv(S, 3));
			var Refused = Client("127.0.0.1", ClosedPort());
			// Timeout 0 waits without limit, so only the failed connect itself can end the wait.
			var T = Task.Run(() => Refused.AsyncConnectEx(0, null, false, false, null));
			// The task must finish well before the test would hang, and return 10061, the refusal
			// error the plain Connect also gives for a closed port.
			Assert.True(T.Wait(5000));
			Assert.Equal(10061, T.Result);
			Assert.NotEqual(4, Refused.State);
		}
	}
}
