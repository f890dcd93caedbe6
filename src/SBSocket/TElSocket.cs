/*
 * Wraps a .NET Socket in a state machine kept in FState: 0 means no socket, 2 created by Init, 3
 * bound, 5 listening and 4 connected, with 1 used briefly during Init and connect start and 6
 * while a background connect is pending. Connect picks one of three paths: a direct
 * Socket.Connect, a SOCKS version 4 or 5 handshake, or an HTTP CONNECT tunnel. Both proxy paths
 * put the proxy's address into FRemoteAddress/FRemotePort for the connect call and then restore
 * the target before negotiating. Reads go through FBuffer, which also takes any bytes the proxy
 * sent past its reply, so later Receive calls see those bytes first. Send and Receive can cap
 * throughput per one-second window using the Fbl* counters, and most failures come back as return
 * codes with socket errors copied into __Global.LastNetError.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SBUtils;
namespace SBSocket
{
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	public class TElSocket : TSBControlBase
	{
		/// <summary>
		/// Null until Init creates it and again after Close; Accept(int) replaces it with the
		/// accepted connection.
		/// </summary>
		protected Socket FSocket;
		/// <summary>
		/// 0 creates a TCP stream socket with keep-alive and 1 a UDP datagram socket; CanReceive
		/// and CanSend demand the connected state only for type 0.
		/// </summary>
		protected int FSktType;
		protected bool FDisposed;
		protected int FState;
		protected string FRemoteAddress;
		protected int FRemotePort;
		protected string FBoundAddress;
		protected int FBoundPort;
		protected string FListenAddress;
		protected int FListenPort;
		protected int FListenPortRangeFrom;
		protected int FListenPortRangeTo;
		/// <summary>
		/// Bytes allowed per one-second window for Receive and Send. 0 turns the limit off, and the
		/// limiter runs only while FBandwidthPolicy is 1.
		/// </summary>
		protected int FIncomingSpeedLimit;
		protected int FOutgoingSpeedLimit;
		protected int FBandwidthPolicy;
		/// <summary>
		/// Tick at which the current send window began; the next three fields hold the receive tick
		/// and the bytes already counted in each window. DoAfterConnect restarts all four.
		/// </summary>
		protected int FblLastSentTime;
		protected int FblLastRecvTime;
		protected int FblLastSentSize;
		protected int FblLastRecvSize;
		protected TElSocketBinding FLocalBinding;
		/// <summary>
		/// Unread received bytes are FBuffer[FBufStart..FBufLen). The constructor allocates 0x4000
		/// (16384) bytes, and Receive reads chunks of up to that size into it before handing them
		/// out.
		/// </summary>
		protected byte[] FBuffer;
		protected int FBufStart;
		protected int FBufLen;
		protected bool CloseRequest;
		protected int FSocksAuthentication;
		protected string FSocksPassword;
		protected int FSocksPort;
		protected bool FSocksResolveAddress;
		protected string FSocksServer;
		protected string FSocksUserCode;
		/// <summary>
		/// 1 selects the SOCKS version 5 exchange in SocksConnect; any other value runs the version
		/// 4 exchange. The constructor sets 1.
		/// </summary>
		protected int FSocksVersion;
		protected bool FUseSocks;
		protected bool FUseWebTunneling;
		protected string FWebTunnelAddress;
		protected int FWebTunnelAuthentication;
		protected string FWebTunnelPassword;
		protected int FWebTunnelPort;
		protected string FWebTunnelUserId;
		/// <summary>
		/// HTTP status code from the last tunnel reply; Connect and AsyncConnect reset it to 0.
		/// </summary>
		protected int FProxyResult;

		/// <summary>
		/// Completes a connect that BeginConnect finished in the background: it marks the socket
		/// connected, records the local end point the system picked, and starts fresh bandwidth
		/// windows.
		/// </summary>
		protected void FinishAsyncConnect()
		{
			FState = 4;
			FBoundAddress = (FSocket.LocalEndPoint as IPEndPoint).Address.ToString();
			FBoundPort = (FSocket.LocalEndPoint as IPEndPoint).Port;
			DoAfterConnect();
		}
		
		/// <summary>
		/// Starts both rate-limit windows at the current tick with zero bytes counted, so limits
		/// after a connect are measured from that moment.
		/// </summary>
		protected virtual void DoAfterConnect()
		{
			FblLastSentTime = SBUtils.__Global.GetTickCount();
			FblLastRecvTime = FblLastSentTime;
			FblLastSentSize = 0;
			FblLastRecvSize = 0;
		}
		
		/// <summary>
		/// Opens a tunnel through an HTTP proxy with CONNECT. It connects to
		/// WebTunnelAddress:WebTunnelPort, sends the request, waits for the whole reply header, and
		/// accepts only an HTTP/1.x status of 200. Returns 0 on success, a Bind error code, or -1.
		/// </summary>
		protected int HTTPConnect(int Timeout)
		{
			int HTTPConnectRet = 0;
			byte[] Buf = null;
			byte[] Base64Buf = null;
			byte[] RemBuf = null;
			// With an outgoing interface configured, bind first unless the socket is already bound
			// (state 3). The same guard opens SocksConnect, AsyncConnect and AsyncConnectEx.
			if ((((FLocalBinding.LocalIntfAddress != null) ? FLocalBinding.LocalIntfAddress.Length : 0) > 0) && !(FState == 3))
				HTTPConnectRet = Bind(true);
			else
				HTTPConnectRet = 0;
			if (HTTPConnectRet != 0)
				return HTTPConnectRet;
			int BufSize = 1024;
			// AsyncConnect reads its target from Address and Port, so the proxy's address sits in
			// those fields only for that call. The real target goes back right after, so Address
			// keeps naming the tunnelled host and the request below uses it.
			string TargetAddress = FRemoteAddress;
			ushort TargetPort = (ushort)FRemotePort;
			FRemoteAddress = FWebTunnelAddress;
			FRemotePort = FWebTunnelPort;
			AsyncConnect(Timeout);
			FRemoteAddress = TargetAddress;
			FRemotePort = TargetPort;
			SBUtils.__Global.SetLength(ref Buf, BufSize);
			try
			{
				// Any AsyncConnect failure leaves State other than 4; its error code is dropped
				// and -1 is returned.
				if (FState != 4)
				{
					HTTPConnectRet = -1;
					return HTTPConnectRet;
				}

				string Tmp;
				int AuthMode = 0;
				// Basic credentials are sent only when authentication mode is 1 and both user id
				// and password are non-empty; otherwise the request has no Proxy-Authorization
				// header.
				if (FWebTunnelAuthentication == 1)
				{
					if ((((FWebTunnelUserId != null) ? FWebTunnelUserId.Length : 0) != 0) && (((FWebTunnelPassword != null) ? FWebTunnelPassword.Length : 0) != 0))
						AuthMode = 1;
				}

				if (AuthMode == 1)
				{
					Tmp = String.Format("{0}:{1}", FWebTunnelUserId, FWebTunnelPassword);
					// Base64Encode runs twice. The first call, with BufSize 0 and no buffer, sets
					// BufSize to the length needed; the buffer is sized to it and the second call
					// fills it. A 7-byte user:password pair encodes to 12 characters.
					BufSize = 0;
					SBUtils.__Global.Base64Encode(Encoding.ASCII.GetBytes(Tmp), ref Base64Buf, ref BufSize, false);
					SBUtils.__Global.SetLength(ref Base64Buf, BufSize);
					if (BufSize > 0)
					{
						SBUtils.__Global.Base64Encode(Encoding.ASCII.GetBytes(Tmp), ref Base64Buf, ref BufSize, false);
						SBUtils.__Global.SetLength(ref Base64Buf, BufSize);
					}
					Tmp = String.Format("CONNECT {0}:{1} HTTP/1.1\x000d\x000aHost: {0}:{1}\x000d\x000aUser-agent: SecureBlackbox\x000d\x000aProxy-Authorization: Basic {2}\x000d\x000a\x000d\x000a", FRemoteAddress, TargetPort.ToString(), Encoding.ASCII.GetString(Base64Buf, 0, ((Base64Buf != null) ? Base64Buf.Length : 0)));
				}
				else
				{
					Tmp = String.Format("CONNECT {0}:{1} HTTP/1.1\x000d\x000aHost: {0}:{1}\x000d\x000aUser-agent: SecureBlackbox\x000d\x000a\x000d\x000a", FRemoteAddress, TargetPort.ToString());
				}
				byte[] TmpB = Encoding.ASCII.GetBytes(Tmp);
				int BufLen = ((TmpB != null) ? TmpB.Length : 0);
				// Buf holds 1024 bytes, so the whole request must fit in it; the same array then
				// receives the proxy reply.
				SBUtils.__Global.Move(TmpB, 0, Buf, 0, BufLen);
				int ReadLen = 0;
				int WasRead = 0;
				// NeedDoubleCRLF makes SocksSendReceive keep reading until the blank line that
				// ends the reply headers arrives, or until the timeout.
				if (!SocksSendReceive(Timeout, ref Buf, BufLen, out ReadLen, ref Buf, 1024, out WasRead, true))
					HTTPConnectRet = -1;
				if (ReadLen < 12)
					HTTPConnectRet = -1;
				if (HTTPConnectRet == -1)
					return HTTPConnectRet;
				int Maj1 = 0;
				int Min = 0;
				int ResultCode = 0;
				try
				{
					// The status line is read at fixed offsets: in "HTTP/1.1 200 Connection
					// established", offset 5 is the major version 1, offset 7 the minor version 1
					// and offsets 9 to 11 the code 200. A parse exception leaves the remaining
					// values at 0, and the check below then fails.
					Maj1 = Int16.Parse(Encoding.ASCII.GetString(Buf, 5, 1));
					Min = Int16.Parse(Encoding.ASCII.GetString(Buf, 7, 1));
					ResultCode = Int16.Parse(Encoding.ASCII.GetString(Buf, 9, 3));
				}
				catch
				{
				}
				// Accepts major version 1 with minor 0 or 1 and status 200 only. Any other code,
				// such as 407, gives -1 but is still kept in FProxyResult.
				if ((1 == Maj1) && ((0 != Min) ? 1 == Min : true) && (ResultCode == 200))
					HTTPConnectRet = 0;
				else
					HTTPConnectRet = -1;
				FProxyResult = ResultCode;
				if (HTTPConnectRet == 0)
				{
					// Bytes after the header terminator already belong to the tunnelled stream and
					// go back into FBuffer. Example: 50 bytes read with CRLFCRLF starting at 38
					// leaves 50 - 42 = 8 bytes, returned from offset 42.
					SBUtils.__Global.SetLength(ref RemBuf, WasRead);
					SBUtils.__Global.Move(Buf, 0, RemBuf, 0, WasRead);
					ReadLen = SBUtils.__Global.SBPos(CRLFCRLFByteArray, RemBuf, 0);
					if ((ReadLen >= 0) && (ReadLen + 4 < WasRead))
						ReturnData(Buf, ReadLen + 4, WasRead - (ReadLen + 4));
				}
			}
			finally
			{
				// Runs on every exit after the proxy connection opened, including the early -1
				// returns, so a failed negotiation does not leave a connected socket behind.
				if ((FState == 4) && !(HTTPConnectRet == 0))
					Close(true);
			}
			return HTTPConnectRet;
		}

		protected void ReturnData(byte[] Data, int Start, int DataLen)
		{
			// ReturnData puts Data in front of any bytes that are still unread. The old tail moves
			// to offset DataLen first, and then Data is copied to offset 0. This way
			// earlier-arrived proxy leftovers are read before buffered data.
			// FBuffer only grows: Receive takes its size as the cutoff for direct reads.
			int Keep = FBufLen - FBufStart;
			if (((FBuffer != null) ? FBuffer.Length : 0) < DataLen + Keep)
				SBUtils.__Global.SetLength(ref FBuffer, DataLen + Keep);
			// Example: FBufStart 10, FBufLen 30, DataLen 5. The 20 kept bytes move to offsets
			// 5..24, the new 5 bytes go to 0..4, and FBufLen becomes 25.
			SBUtils.__Global.Move(FBuffer, FBufStart, FBuffer, DataLen, Keep);
			SBUtils.__Global.Move(Data, Start, FBuffer, 0, DataLen);
			FBufStart = 0;
			FBufLen = DataLen + Keep;
		}
		
		/// <summary>
		/// Passes value to Assign on the existing FLocalBinding instead of replacing the field, so
		/// OutgoingLocalBinding keeps returning the same object.
		/// </summary>
		protected void SetLocalBinding(TElSocketBinding value)
		{
			FLocalBinding.Assign(value);
		}
		
		/// <summary>
		/// The target may change only with no socket (state 0) or with an unbound, unconnected one
		/// (state 2). The proxy paths write FRemoteAddress directly and so bypass this check.
		/// </summary>
		protected void SetAddress(string Value)
		{
			switch (FState)
			{
				case 0:
				case 2:
					FRemoteAddress = Value;
					break;
				default:
					throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "SetAddress"), 0x17802, 0);
			}
		}
		
		/// <summary>
		/// Same state rule as SetAddress.
		/// </summary>
		protected void SetPort(int Value)
		{
			switch (FState)
			{
				case 0:
				case 2:
					FRemotePort = Value;
					break;
				default:
					throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "SetPort"), 0x17802, 0);
			}
		}
		
		/// <summary>
		/// Connects through the SOCKS proxy at SocksServer:SocksPort and asks it for a tunnel to
		/// Address:Port. It uses the version 5 exchange when FSocksVersion is 1 and version 4
		/// otherwise. Returns 0 on success, a Bind error code, -1 on most failures, or, for version
		/// 5, the nonzero reply code from the proxy.
		/// </summary>
		protected int SocksConnect(int Timeout)
		{
			int SocksConnectRet = 0;
			byte[] Bufr = null;
			if ((((FLocalBinding.LocalIntfAddress != null) ? FLocalBinding.LocalIntfAddress.Length : 0) > 0) && !(FState == 3))
				SocksConnectRet = Bind(true);
			else
				SocksConnectRet = 0;
			if (SocksConnectRet != 0)
				return SocksConnectRet;
			byte[] DstAddr;
			SocksConnectRet = -1;
			// The target host name is encoded before the address swap; it is sent as-is when the
			// proxy resolves names.
			DstAddr = Encoding.ASCII.GetBytes(FRemoteAddress);
			string TargetAddress = FRemoteAddress;
			ushort Port = (ushort)FRemotePort;
			FRemoteAddress = FSocksServer;
			FRemotePort = FSocksPort;
			AsyncConnect(Timeout);
			FRemoteAddress = TargetAddress;
			FRemotePort = Port;
			IPAddress Destination = null;
			// True only when the connection to the proxy succeeded; otherwise -1 is returned and
			// there is nothing to close.
			if (State == 4)
			{
				int BufSize = 0x400;
				SBUtils.__Global.SetLength(ref Bufr, BufSize);
				try
				{
					int i;
					if (FSocksVersion == 1)
					{
						// Greeting: authentication mode 1 sends 4 bytes and mode 0 sends 3.
						int BufLen = 4;
						if (FSocksAuthentication == 1)
						{
							SBUtils.__Global.PlaceIntToByteArray(ref Bufr, 0, 0x02000205);
						}
						else
						{
							if (FSocksAuthentication == 0)
							{
								SBUtils.__Global.PlaceIntToByteArray(ref Bufr, 0, 0x0105);
								BufLen = 3;
							}
						}
						// Both out arguments alias i. SocksSendReceive writes the read count last,
						// so afterwards i holds the number of reply bytes.
						if (!SocksSendReceive(Timeout, ref Bufr, BufLen, out i, ref Bufr, 0x400, out i, false))
							return SocksConnectRet;
						// In SOCKS5, method 0xFF means the proxy accepts none of the offered
						// methods, and method 2 asks for a user name and password.
						if ((Bufr[0] == 5) && (Bufr[1] == 0xff))
							return SocksConnectRet;
						if ((Bufr[0] == 5) && (Bufr[1] == 2))
						{
							// The user/password subrequest is: version byte 1, user length, user
							// bytes, password length, password bytes. With a 3-byte user and a
							// 2-byte password, BufLen = 2 + 3 + 3 = 8.
							i = (((FSocksUserCode != null) ? FSocksUserCode.Length : 0));
							Bufr[0] = 1;
							Bufr[1] = (byte)i;
							if (i > 0)
								SBUtils.__Global.Move(Encoding.ASCII.GetBytes(FSocksUserCode), 0, Bufr, 2, i);
							BufLen = (((FSocksPassword != null) ? FSocksPassword.Length : 0));
							Bufr[i + 2] = (byte)BufLen;
							if (BufLen > 0)
								SBUtils.__Global.Move(Encoding.ASCII.GetBytes(FSocksPassword), 0, Bufr, i + 3, BufLen);
							BufLen = BufLen + i + 3;
							if (!SocksSendReceive(Timeout, ref Bufr, BufLen, out i, ref Bufr, 0x400, out i, false))
								return SocksConnectRet;
							// Status byte 0 means the credentials were accepted.
							if (Bufr[1] != 0)
								return SocksConnectRet;
						}
						// A request length of 8 covers the 4-byte header and an IPv4 address; the
						// port is written at BufLen.
						BufLen = 8;
						Destination = null;
						try
						{
							Destination = IPAddress.Parse(TargetAddress);
						}
						catch (FormatException E)
						{
						}
						// The inner if/else is the body of "if (Destination == null)". A host name
						// is either sent to the proxy (address type 3) or resolved here to its
						// first DNS address (type 1), and a literal IP takes the outer else (type
						// 1). For type 3, an 11-byte name puts 11 at offset 4 and the name at
						// 5..15, and sets BufLen to 16.
						if (Destination == null)
						if (FSocksResolveAddress)
						{
							BufLen = (DstAddr != null) ? DstAddr.Length : 0;
							SBUtils.__Global.Move(DstAddr, 0, Bufr, 5, BufLen);
							Bufr[4] = (byte)BufLen;
							Bufr[2] = 0;
							Bufr[3] = 3;
							BufLen = 5 + BufLen;
						}
						else
						{
							try
							{
								Destination = Dns.GetHostByName(TargetAddress).AddressList[0];
								SBUtils.__Global.PlaceIntToByteArray(ref Bufr, 4, (UInt32)Destination.Address);
							}
							catch
							{
								return SocksConnectRet;
							}
							Bufr[2] = 0;
							Bufr[3] = 1;
						}
						else
						{
							SBUtils.__Global.PlaceIntToByteArray(ref Bufr, 4, (UInt32)Destination.Address);
							Bufr[2] = 0;
							Bufr[3] = 1;
						}
						Bufr[0] = 5;
						Bufr[1] = 1;
						// The port is written high byte first: 443 (0x01BB) gives 0x01, 0xBB. The
						// request totals BufLen + 2 bytes, which is 10 for an IPv4 target.
						Bufr[BufLen] = (byte)(Port >> 8 & 0xff);
						Bufr[BufLen + 1] = (byte)(Port & 0xff);
						BufLen = BufLen + 2;
						if (!SocksSendReceive(Timeout, ref Bufr, BufLen, out i, ref Bufr, 0x400, out i, false))
							return SocksConnectRet;
						// The reply code becomes the return value, so 0 means the proxy granted
						// the connection.
						SocksConnectRet = Bufr[1];
						int ReplyLen;
						// Reply length depends on the address type in byte 3. IPv4 gives 4 + 4 + 2
						// = 10, a name of length n gives 4 + 1 + n + 2, and IPv6 gives 4 + 16 + 2
						// = 22. An unknown type ends the method with the reply code.
						if (Bufr[3] == 1)
						{
							ReplyLen = 10;
						}
						else
						{
							if (Bufr[3] == 3)
							{
								ReplyLen = 4 + (1 + Bufr[4]) + 2;
							}
							else
							{
								if (Bufr[3] == 4)
								{
									ReplyLen = 22;
								}
								else
								{
									ReplyLen = -1;
								}
							}
						}
						if (ReplyLen == -1)
							return SocksConnectRet;
						// Any bytes past the reply already belong to the tunnel, so Receive
						// returns them first.
						if (ReplyLen < i)
							ReturnData(Bufr, ReplyLen, i - ReplyLen);
					}
					else
					{
						// SOCKS4 request: version 4, command 1, port high byte first at 2..3,
						// address at 4..7, then the user id from offset 8 and a zero byte. With a
						// 3-byte user id, BufLen is 12 and the zero sits at 11.
						Bufr[0] = 4;
						Bufr[1] = 1;
						Bufr[2] = (byte)(Port >> 8 & 0xff);
						Bufr[3] = (byte)(Port & 0xff);
						i = (((FSocksUserCode != null) ? FSocksUserCode.Length : 0));
						if (i > 0)
							SBUtils.__Global.Move(Encoding.ASCII.GetBytes(FSocksUserCode), 0, Bufr, 8, i);
						int BufLen = i + 8 + 1;
						Bufr[BufLen - 1] = 0x00;
						Destination = null;
						try
						{
							Destination = IPAddress.Parse(TargetAddress);
						}
						catch (FormatException E)
						{
						}
						// Same three cases as version 5. When the proxy resolves names, offsets
						// 4..7 get a fixed value and the host name follows the user id's zero
						// byte, with its own zero after it. A 3-byte id and an 11-byte name put
						// the name at 12..22, the final zero at 23, and BufLen at 24.
						if (Destination == null)
						if (FSocksResolveAddress)
						{
							i = (DstAddr != null) ? DstAddr.Length : 0;
							SBUtils.__Global.PlaceIntToByteArray(ref Bufr, 4, 0xff000000);
							SBUtils.__Global.Move(DstAddr, 0, Bufr, BufLen, i);
							BufLen = BufLen + i + 1;
							Bufr[BufLen - 1] = 0x00;
						}
						else
						{
							try
							{
								Destination = Dns.GetHostByName(TargetAddress).AddressList[0];
							}
							catch
							{
								return SocksConnectRet;
							}
							byte[] Bytes = Destination.GetAddressBytes();
							SBUtils.__Global.Move(Bytes, 0, Bufr, 4, ((Bytes != null) ? Bytes.Length : 0));
						}
						else
							SBUtils.__Global.PlaceIntToByteArray(ref Bufr, 4, (UInt32)Destination.Address);
						if (!SocksSendReceive(Timeout, ref Bufr, BufLen, out i, ref Bufr, 0x400, out i, false))
							return SocksConnectRet;
						// Only reply code 0x5a counts as success. The version 4 reply is 8 bytes
						// long, so anything past offset 8 goes to FBuffer.
						if (Bufr[1] == 0x5a)
							SocksConnectRet = 0;
						else
							return SocksConnectRet;
						if ((SocksConnectRet == 0) && (i > 8))
							ReturnData(Bufr, 8, i - 8);
					}
				}
				finally
				{
					// Closes with a graceful shutdown whenever the proxy connection opened but the
					// handshake failed.
					if ((SocksConnectRet != 0) && (State == 4))
						Close(false);
				}
			}

			return SocksConnectRet;
		}
		
		/// <summary>
		/// Setting either proxy flag to true clears the other through its property. Setting false
		/// leaves the other flag alone, so the two setters never call each other in a loop.
		/// </summary>
		protected void SetUseSocks(bool Value)
		{
			FUseSocks = Value;
			if (Value)
				UseWebTunneling = false;
		}
		
		protected void SetUseWebTunneling(bool Value)
		{
			FUseWebTunneling = Value;
			if (Value)
				UseSocks = false;
		}
		
		/// <summary>
		/// Sends one request and reads the reply during a proxy handshake. One Timeout budget in
		/// milliseconds, measured from StartTick, covers both phases, and 0 waits without limit. It
		/// polls for writability and sends once, then polls and reads until one chunk arrives or,
		/// with NeedDoubleCRLF, until CRLFCRLF appears. Returns false on timeout, on a poll or
		/// socket error, or when the peer closes.
		/// </summary>
		protected bool SocksSendReceive(int Timeout, ref byte[] sendBuf, int sendBufSize, out int wasSent, ref byte[] readBuf, int readBufSize, out int wasRead, [DefaultParameterValue(false)] bool NeedDoubleCRLF)
		{
			int Lim;
			int Sel;
			UInt32 Elapsed;
			UInt32 StartTick = (UInt32)SBUtils.__Global.GetTickCount();
			int ReadPos;
			int Received = 0;
			byte[] Request = null;
			wasSent = 0;
			wasRead = 0;
			for (;;)
			{
				Elapsed = SBUtils.__Global.TickDiff(StartTick, (UInt32)SBUtils.__Global.GetTickCount());
				if (Timeout > 0)
				{
					if ((int)Elapsed >= Timeout)
						return false;
				}
				// Poll takes microseconds: a Timeout of 5000 with 1200 elapsed gives 3,800,000; -1
				// waits indefinitely.
				if (Timeout == 0)
					Lim = -1;
				else
					Lim = (Timeout - (int)Elapsed) * 1000;
				Sel = -1;
				try
				{
					if (FSocket.Poll(Lim, SelectMode.SelectWrite))
						Sel = 1;
					else
						Sel = 0;
				}
				catch (SocketException E)
				{
					__Global.LastNetError = (int)E.SocketErrorCode;
					Sel = -1;
				}
				catch (Exception E)
				{
					Sel = -1;
				}
				if ((0 != Sel) && (Sel != -1))
				{
					// Send applies the outgoing speed limit and requires State 4, which the
					// connect paths set before calling here.
					if (0 != Send(sendBuf, 0, sendBufSize, ref wasSent))
						return false;
					break;
				}
				if (Sel == -1)
					return false;
			}

			ReadPos = 0;
			SBUtils.__Global.FillChar(readBuf, readBufSize, (byte)0, 0);
			wasRead = 0;
			for (;;)
			{
				Elapsed = (UInt32)(SBUtils.__Global.GetTickCount() - (int)StartTick);
				if (Timeout > 0)
				{
					if ((int)Elapsed >= Timeout)
						return false;
				}
				if (Timeout == 0)
					Lim = -1;
				else
					Lim = (Timeout - (int)Elapsed) * 1000;
				Sel = -1;
				try
				{
					if (FSocket.Poll(Lim, SelectMode.SelectRead))
						Sel = 1;
					else
						Sel = 0;
				}
				catch (SocketException E)
				{
					__Global.LastNetError = (int)E.SocketErrorCode;
					Sel = -1;
				}
				if ((0 != Sel) && (Sel != -1))
				{
					// Receive draws on FBuffer first. readBufSize shrinks by each chunk, so reads
					// never run past the end of readBuf: with 1024 bytes and 300 received, the
					// next read takes at most 724 at offset 300.
					SBUtils.__Global.SetLength(ref Request, readBufSize);
					// Nothing read from a readable socket: the proxy has closed the connection.
					if ((0 != Receive(ref Request, readBufSize, ref Received)) || (Received == 0))
						return false;
					SBUtils.__Global.Move(Request, 0, readBuf, ReadPos, Received);
					ReadPos += Received;
					wasRead = wasRead + Received;
					readBufSize -= Received;
					if (NeedDoubleCRLF)
					{
						// Tests every window start from 0 to wasRead - 4. With 10 bytes read, Cnt
						// becomes 7 and offsets 0..6 are tested, the last one covering bytes 6..9.
						// With fewer than 4 bytes the scan is skipped.
						int Cnt = wasRead - 4;
						int i = 0;
						if (0 <= Cnt)
						{
							Cnt++;
							do
							{
								if (SBUtils.__Global.CompareMem(readBuf, i, CRLFCRLFByteArray, 0, (CRLFCRLFByteArray != null) ? CRLFCRLFByteArray.Length : 0))
									return true;
								i++;
							} while (i != Cnt);
						}
					}
					else
						return true;
				}
				else
				if (Sel == -1)
					return false;
			}
		}
		
		/// <summary>
		/// Starts a background connect with BeginConnect to the first address of Address, on Port.
		/// Under the lock it shares with OnSocketConnectCallback, it leaves State at 6 while
		/// pending, at 4 if already connected (finishing the connect here), or at 2 with the error
		/// code if the callback has already failed. Returns that error code, or -1 both when
		/// pending and when connected, so callers should check State.
		/// </summary>
		protected int StartAsyncConnect()
		{
			if ((FSocket == null) && !(Init(0) == 0))
				throw new EElSocketError("Not a socket", 0x17803, 0);
			if (!(State == 2) && !(State == 3))
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "StartAsyncConnect"), 0x17802, 0);
			int StartAsyncConnectRet;
			int InProgressCond;
			try
			{
				// State 1 marks the start; the callback resets a failed connect to 2 only from
				// state 1 or 6.
				FState = 1;
				IPAddress Dest;
				try
				{
					Dest = IPAddress.Parse(Address);
				}
				catch
				{
					Dest = null;
				}
				if (Dest == null)
					Dest = Dns.Resolve(Address).AddressList[0];
				// A host name resolves to its first address only. Literal IPs skip DNS.
				// Set first: the callback may fail and record its error before BeginConnect returns.
				__Global.LastNetError = (int)SocketError.WouldBlock;
				FSocket.BeginConnect(new IPEndPoint(Dest, Port), OnSocketConnectCallback, this);
				StartAsyncConnectRet = -1;
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				StartAsyncConnectRet = __Global.LastNetError;
				FState = 2;
			}
			catch (Exception E)
			{
				__Global.LastNetError = -1;
				StartAsyncConnectRet = -1;
				FState = 2;
			}
			if (StartAsyncConnectRet != 0)
			{
				// The lock stops the callback from changing State between the read of LastNetError
				// and the choice of the new state.
				Monitor.Enter(this);
				InProgressCond = __Global.LastNetError;
				// 0x2733 (10035, set above before BeginConnect), 0x2734 and 0x2748 are WinSock
				// codes for a connect that is pending, in progress or already connected. Any other
				// code is a real failure and returns the socket to state 2.
				if ((InProgressCond != (int)SocketError.WouldBlock) && (InProgressCond != (int)SocketError.IsConnected) && (InProgressCond != (int)SocketError.InProgress))
				{
					FState = 2;
					StartAsyncConnectRet = InProgressCond;
				}
				else
				{
					if (InProgressCond == (int)SocketError.IsConnected)
						FState = 4;
					else
					{
						// Only state 1 moves to 6; if the callback has already set 4, that result
						// stands.
						if (FState == 1)
							FState = 6;
					}
				}
				Monitor.Exit(this);
			}
			else
				FState = 4;
			if (FState == 4)
				FinishAsyncConnect();
			else
			{
				// A failure returns the last network error.
				if (FState != 6)
					StartAsyncConnectRet = __Global.LastNetError;
			}
			return StartAsyncConnectRet;
		}
		
		/// <summary>
		/// Runs when BeginConnect completes, possibly on another thread. EndConnect throws on
		/// failure. Success sets State 4 whatever it was before. A failure changes State only while
		/// the connect is still starting or pending, so a Close in between (state 0) stays in
		/// effect.
		/// </summary>
		protected void OnSocketConnectCallback(IAsyncResult ar)
		{
			try
			{
				TElSocket t = ar.AsyncState as TElSocket;
				t.FSocket.EndConnect(ar);
				Monitor.Enter(t);
				// Completion is signalled only through FState, under the same lock that
				// StartAsyncConnect takes. A failed connect goes back to state 2 with its error.
				t.FState = 4;
				Monitor.Exit(t);
			}
			catch (Exception E)
			{
				Monitor.Enter(this);
				if ((FState == 1) || (FState == 6))
				{
					__Global.LastNetError = (E is SocketException) ? (int)(E as SocketException).SocketErrorCode : -1;
					FState = 2;
				}
				Monitor.Exit(this);
			}
		}
		
		/// <summary>
		/// Performs a reverse DNS lookup of the bound address on every call; returns an empty
		/// string unless the socket is bound or connected.
		/// </summary>
		protected string GetLocalHostName()
		{
			IPHostEntry HostInfo;
			string GetLocalHostNameRet = "";
			if ((State == 3) || (State == 4))
			{
				HostInfo = Dns.GetHostByAddress(BoundAddress);
				if (HostInfo != null)
					GetLocalHostNameRet = HostInfo.HostName;
			}
			return GetLocalHostNameRet;
		}
		
		/// <summary>
		/// Reads the live socket's peer, not FRemoteAddress. After a SOCKS or HTTP tunnel this is
		/// the proxy's address, while Address still names the target.
		/// </summary>
		protected string GetRemoteAddress()
		{
			return (FSocket.RemoteEndPoint as IPEndPoint).Address.ToString();
		}
		
		/// <summary>
		/// Binds to the outgoing-interface settings (Outgoing true) or to the listen settings, and
		/// only from state 2, creating the socket first if there is none. An empty address binds to
		/// all interfaces. A nonzero port, or no range, binds that port once; otherwise ports are
		/// tried upward from max(From, 1). Success records the bound end point and sets State 3; a
		/// failure returns the socket error code or -1.
		/// </summary>
		protected int Bind(bool Outgoing)
		{
			if ((FSocket == null) && !(Init(0) == 0))
				throw new EElSocketError("Not a socket", 0x17803, 0);
			if (State != 2)
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "Bind"), 0x17802, 0);
			string BindAddr;
			if (Outgoing)
				BindAddr = FLocalBinding.LocalIntfAddress;
			else
				BindAddr = FListenAddress;
			int BindRet;
			try
			{
				IPAddress Addr;
				if ((((BindAddr != null) ? BindAddr.Length : 0) == 0))
					Addr = IPAddress.Any;
				else
					Addr = IPAddress.Parse(BindAddr);
				int Port;
				if (!Outgoing)
				{
					if ((FListenPort != 0) || ((FListenPortRangeFrom == 0) && (FListenPortRangeTo == 0)))
						Port = FListenPort;
					else
						Port = SBUtils.__Global.Max(FListenPortRangeFrom, 1);
				}
				else
				{
					if ((FLocalBinding.Port != 0) || ((FLocalBinding.PortRangeFrom == 0) && (FLocalBinding.PortRangeTo == 0)))
						Port = FLocalBinding.Port;
					else
						Port = SBUtils.__Global.Max(FLocalBinding.PortRangeFrom, 1);
				}
				BindRet = 0;
				// Only AddressAlreadyInUse moves to the next port, and only in range mode.
				// Example: with range 5000..5002 and 5000 and 5001 in use, the socket binds 5002.
				// If 5002 is also busy, port 5003 is past the range and the error is rethrown and
				// returned. A range end of 0 or less allows ports up to 65535.
				for (;;)
				{
					try
					{
						FSocket.Bind(new IPEndPoint(Addr, Port));
						break;
					}
					catch (SocketException E)
					{
						if (E.SocketErrorCode == SocketError.AddressAlreadyInUse)
						{
							if (!Outgoing)
							{
								if ((FListenPort != 0) || ((FListenPortRangeFrom == 0) && (FListenPortRangeTo == 0)))
									throw;
								Port++;
								if ((FListenPortRangeTo <= 0) ? (Port > 65535) : (Port > FListenPortRangeTo))
									throw;
							}
							else
							{
								if ((FLocalBinding.Port != 0) || ((FLocalBinding.PortRangeFrom == 0) && (FLocalBinding.PortRangeTo == 0)))
									throw;
								Port++;
								if ((FLocalBinding.PortRangeTo <= 0) ? (Port > 65535) : (Port > FLocalBinding.PortRangeTo))
									throw;
							}
						}
						else
							throw;
					}
				}

				// The recorded end point shows the port actually taken; for port 0 that is the one
				// the system chose.
				FBoundAddress = (FSocket.LocalEndPoint as IPEndPoint).Address.ToString();
				FBoundPort = (FSocket.LocalEndPoint as IPEndPoint).Port;
				BindRet = 0;
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				BindRet = __Global.LastNetError;
			}
			catch (Exception E)
			{
				__Global.LastNetError = -1;
				BindRet = -1;
			}
			if (BindRet == 0)
				FState = 3;
			return BindRet;
		}
		
		/// <summary>
		/// Only the first call does any work. Disposing closes the socket with a graceful shutdown,
		/// and base.Dispose runs even if Close throws.
		/// </summary>
		protected override void Dispose(bool Disposing)
		{
			if (!FDisposed)
			{
				try
				{
					if (Disposing)
					{
						if (this != null)
							Close(false);
						GC.SuppressFinalize(this);
					}
					FDisposed = true;
				}
				finally
				{
					base.Dispose(Disposing);
				}
			}
		}
		
		/// <summary>
		/// Starts in state 0 with no socket; Init runs lazily on the first Bind, Listen, Accept or
		/// connect. Defaults are a 16 KB read buffer, the SOCKS version 5 path, bandwidth policy 1
		/// and zero speed limits, which leave the limiter off.
		/// </summary>
		public TElSocket(Component Owner) : base()
		{
			FSocket = null;
			FSktType = 0;
			FState = 0;
			SBUtils.__Global.SetLength(ref FBuffer, 0x4000);
			FSocksVersion = 1;
			FProxyResult = 0;
			FLocalBinding = new TElSocketBinding();
			FBandwidthPolicy = 1;
		}
		
		public TElSocket() : this(null)
		{
		}
		
		/// <summary>
		/// Drops any unread buffered bytes. Without Forced, Shutdown is tried first and its errors
		/// are ignored. The socket is released and State returns to 0, so the next use creates a
		/// new socket. With no socket but State 1, it only sets CloseRequest and resets State.
		/// </summary>
		public void Close(bool Forced)
		{
			if (FSocket != null)
			{
				FBufStart = 0;
				FBufLen = 0;
				if (!Forced)
				{
					try
					{
						FSocket.Shutdown(SocketShutdown.Both);
					}
					catch
					{
					}
				}
				FSocket.Close();
				FSocket = null;
				FState = 0;
			}
			else
			if (FState == 1)
			{
				CloseRequest = true;
				FState = 0;
			}
		}
		
		/// <summary>
		/// Connects synchronously with Socket.Connect to the first address of Address, on Port. On
		/// success it records the local end point, sets State 4 and restarts the bandwidth windows.
		/// On failure it returns the socket error code or -1 and leaves State at 2 or 3.
		/// </summary>
		public int AsyncConnect(int Timeout)
		{
			FProxyResult = 0;
			int AsyncConnectRet = 0;
			if ((((FLocalBinding.LocalIntfAddress != null) ? FLocalBinding.LocalIntfAddress.Length : 0) > 0) && !(FState == 3))
				AsyncConnectRet = Bind(true);
			else
				AsyncConnectRet = 0;
			if (AsyncConnectRet != 0)
				return AsyncConnectRet;
			if ((FSocket == null) && !(Init(0) == 0))
				throw new EElSocketError("Not a socket", 0x17803, 0);
			if (!(State == 2) && !(State == 3))
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "AsyncConnect"), 0x17802, 0);
			try
			{
				IPAddress Dest;
				try
				{
					Dest = IPAddress.Parse(Address);
				}
				catch
				{
					Dest = null;
				}
				if (Dest == null)
					Dest = Dns.Resolve(Address).AddressList[0];
				FSocket.Connect(new IPEndPoint(Dest, Port));
				FBoundAddress = (FSocket.LocalEndPoint as IPEndPoint).Address.ToString();
				FBoundPort = (FSocket.LocalEndPoint as IPEndPoint).Port;
				AsyncConnectRet = 0;
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				AsyncConnectRet = __Global.LastNetError;
			}
			catch (Exception E)
			{
				__Global.LastNetError = -1;
				AsyncConnectRet = -1;
			}
			if (AsyncConnectRet == 0)
				FState = 4;
			if (FState == 4)
				DoAfterConnect();
			return AsyncConnectRet;
		}
		
		public static void FinalizeWinSock()
		{
		}
		
		/// <summary>
		/// From state 0 it creates the socket and moves to 2; from state 2 it only clears the read
		/// buffer; any other state throws. If creation fails, State goes back to 0 and the error
		/// code is returned.
		/// </summary>
		public int Init(int SktType)
		{
			if ((FState != 0) && !(FState == 2))
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "Init"), 0x17802, 0);
			FBufStart = 0;
			FBufLen = 0;
			int InitRet = 0;
			if (FState == 0)
			{
				FState = 1;
				FSktType = SktType;
				if (FSocket == null)
				{
					InitRet = 0;
					try
					{
						switch (SktType)
						{
							case 0:
								FSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
								try
								{
									// A failure to set keep-alive is ignored and the socket is
									// kept.
									FSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
								}
								catch
								{
								}
								break;
							case 1:
								FSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
								break;
						}
					}
					catch (SocketException E)
					{
						__Global.LastNetError = (int)E.SocketErrorCode;
						InitRet = __Global.LastNetError;
						FState = 0;
					}
					catch (Exception E)
					{
						__Global.LastNetError = -1;
						InitRet = -1;
						FState = 0;
					}
				}
				else
					InitRet = 0;
			}
			else
				InitRet = 0;
			if (InitRet == 0)
				FState = 2;
			return InitRet;
		}
		
		public static void InitializeWinSock()
		{
		}
		
		/// <summary>
		/// Reads up to DataLen bytes into Data and requires state 4. Buffered bytes are served
		/// first. Otherwise a request larger than FBuffer reads straight into Data, and a smaller
		/// one fills FBuffer and recurses once to copy out. Returns 0 with Received set, where 0
		/// bytes means the peer closed, or an error code with Received 0.
		/// </summary>
		public int Receive(ref byte[] Data, int DataLen, ref int Received)
		{
			if (State != 4)
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "Receive"), 0x17802, 0);
			int ReceiveRet;
			if (FBufLen > FBufStart)
			{
				ReceiveRet = 0;
				// Example: FBufStart 100, FBufLen 400 and DataLen 256 copy 256 bytes and move
				// FBufStart to 356. A later call for 256 gets the remaining 44 bytes and resets
				// both indices.
				if (FBufLen - FBufStart > DataLen)
					Received = DataLen;
				else
					Received = FBufLen - FBufStart;
				SBUtils.__Global.Move(FBuffer, FBufStart, Data, 0, Received);
				if (Received < FBufLen - FBufStart)
					FBufStart += Received;
				else
				{
					FBufStart = 0;
					FBufLen = 0;
				}
			}
			else
			{
				int ToRead;
				int Tick;
				// Limiter: once 1000 ms have passed since the window began, a new window starts
				// and up to the full limit may be read. Within a window only the unused rest may
				// be read; when none is left, the thread sleeps 100 ms and checks again. Example:
				// limit 1000, 800 used and DataLen 4096 give ToRead 200.
				if (FIncomingSpeedLimit > 0)
					if (FBandwidthPolicy == 1)
					{
						ToRead = 0;
						Tick = SBUtils.__Global.GetTickCount();
						for (;;)
						{
							if (SBUtils.__Global.TickDiff((UInt32)FblLastRecvTime, (UInt32)Tick) >= 1000)
							{
								FblLastRecvSize = 0;
								ToRead = SBUtils.__Global.Min(DataLen, FIncomingSpeedLimit);
								FblLastRecvTime = Tick;
								break;
							}
							else
							{
								ToRead = SBUtils.__Global.Min(DataLen, FIncomingSpeedLimit - FblLastRecvSize);
								if (ToRead <= 0)
								{
									Thread.Sleep(100);
									Tick = SBUtils.__Global.GetTickCount();
								}
								else
									break;
							}
						}
					}
					else
						ToRead = DataLen;
				else
				ToRead = DataLen;
				try
				{
					// Direct path: if data is waiting, the read is cut to Available; if none is,
					// Socket.Receive blocks until data arrives.
					if (ToRead > (((FBuffer != null) ? FBuffer.Length : 0)))
					{
						if (FSocket.Available > 0)
							ToRead = SBUtils.__Global.Min(FSocket.Available, ToRead);
						ReceiveRet = FSocket.Receive(Data, ToRead, SocketFlags.None);
						FblLastRecvSize += ReceiveRet;
					}
					else
					{
						// FBufStart is 0 here, because every path that empties the buffer resets
						// both indices. With a limit, only ToRead bytes are taken so the window
						// count stays exact; without one, as much as fits in FBuffer.
						if (FIncomingSpeedLimit == 0)
							ToRead = (((FBuffer != null) ? FBuffer.Length : 0));
						ReceiveRet = FSocket.Receive(FBuffer, ToRead, SocketFlags.None);
						FblLastRecvSize += ReceiveRet;
						FBufLen = ReceiveRet;
						// The recursive call finds FBufLen > FBufStart and copies the bytes out.
						if (FBufLen > 0)
							Receive(ref Data, DataLen, ref Received);
						else
							Received = 0;
						ReceiveRet = 0;
						return ReceiveRet;
					}
				}
				catch (SocketException E)
				{
					Received = 0;
					__Global.LastNetError = (int)E.SocketErrorCode;
					ReceiveRet = -1;
				}
				catch (Exception E)
				{
					Received = 0;
					ReceiveRet = -1;
				}
				if (ReceiveRet == -1)
				{
					Received = 0;
					ReceiveRet = __Global.LastNetError;
				}
				else
				{
					Received = ReceiveRet;
					ReceiveRet = 0;
				}
			}

			return ReceiveRet;
		}
		
		/// <summary>
		/// Sends with a single Socket.Send call, so Sent can be less than Len when the limiter caps
		/// ToSend, and the caller must send the rest. Requires state 4. Returns 0, or the error
		/// code with Sent 0.
		/// </summary>
		public int Send(byte[] Data, int Start, int Len, ref int Sent)
		{
			if (State != 4)
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "Send"), 0x17802, 0);
			int SendRet;
			int ToSend, Remain;
			int Tick;
			Remain = Len;
			// Same one-second window scheme as Receive, using the send counters.
			if (FOutgoingSpeedLimit > 0)
				if (FBandwidthPolicy == 1)
				{
					ToSend = 0;
					Tick = SBUtils.__Global.GetTickCount();
					for (;;)
					{
						if (SBUtils.__Global.TickDiff((UInt32)FblLastSentTime, (UInt32)Tick) >= 1000)
						{
							FblLastSentSize = 0;
							ToSend = SBUtils.__Global.Min(Remain, FOutgoingSpeedLimit);
							FblLastSentTime = Tick;
							break;
						}
						else
						{
							ToSend = SBUtils.__Global.Min(Remain, FOutgoingSpeedLimit - FblLastSentSize);
							if (ToSend <= 0)
							{
								Thread.Sleep(100);
								Tick = SBUtils.__Global.GetTickCount();
							}
							else
								break;
						}
					}
				}
				else
					ToSend = Remain;
			else
				ToSend = Remain;
			try
			{
				SendRet = FSocket.Send(Data, Start, ToSend, SocketFlags.None);
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				SendRet = -1;
			}
			catch (Exception E)
			{
				__Global.LastNetError = -1;
				SendRet = -1;
			}
			if (SendRet == -1)
			{
				Sent = 0;
				SendRet = __Global.LastNetError;
			}
			else
			{
				Sent = SendRet;
				FblLastSentSize += Sent;
				SendRet = 0;
			}

			return SendRet;
		}
		
		/// <summary>
		/// When connected, this is a plain Receive that reports the stored Address and Port as the
		/// sender. When bound (state 3), it is a datagram ReceiveFrom that fills in the actual
		/// sender. Any other state throws.
		/// </summary>
		public int ReceiveFrom(ref byte[] Data, int DataLen, ref int Received, ref string RemoteAddress, ref ushort RemotePort)
		{
			int ReceiveFromRet;
			if (State == 4)
			{
				ReceiveFromRet = Receive(ref Data, DataLen, ref Received);
				RemoteAddress = FRemoteAddress;
				RemotePort = (UInt16)FRemotePort;
			}
			else
			{
				if (State != 3)
					throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "ReceiveFrom"), 0x17802, 0);
				IPEndPoint EP = new IPEndPoint(IPAddress.Any, 0);
				EndPoint Sender = EP;
				try
				{
					Received = FSocket.ReceiveFrom(Data, DataLen, SocketFlags.None, ref Sender);
					EP = Sender as IPEndPoint;
					RemotePort = (UInt16)EP.Port;
					RemoteAddress = EP.Address.ToString();
					ReceiveFromRet = 0;
				}
				catch (SocketException E)
				{
					Received = 0;
					__Global.LastNetError = (int)E.SocketErrorCode;
					ReceiveFromRet = __Global.LastNetError;
				}
			}

			return ReceiveFromRet;
		}
		
		public int SendTo(byte[] Data, int Start, int Len, ref int Sent, string RemoteAddress, ushort RemotePort)
		{
			if (State == 4)
				return Send(Data, Start, Len, ref Sent);
			IPEndPoint EP;
			if (RemoteAddress != "255.255.255.255")
			{
				try
				{
					IPAddress IP = Dns.Resolve(RemoteAddress).AddressList[0];
					EP = new IPEndPoint(IP.Address, RemotePort);
				}
				catch
				{
					throw new EElSocketError("Invalid address", 0x17804, 0);
				}
			}
			else
			EP = new IPEndPoint(IPAddress.Broadcast, RemotePort);

			try
			{
				Sent = FSocket.SendTo(Data, Start, Len, SocketFlags.None, EP);
				if ((FState == 2) && !(FSocket.LocalEndPoint == null))
				{
					FBoundPort = (FSocket.LocalEndPoint as IPEndPoint).Port;
					FBoundAddress = (FSocket.LocalEndPoint as IPEndPoint).Address.ToString();
				}
				return 0;
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				return __Global.LastNetError;
			}
			catch (Exception E)
			{
				__Global.LastNetError = -1;
				return -1;
			}
		}
		
		public int AddToMulticastSrv(string GroupAddress, string BindAddress)
		{
			if (State != 3)
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "AddToMulticastSrv"), 0x17802, 0);
			string BindAddr;
			try
			{
				if (((((BindAddress != null) ? BindAddress.Length : 0) == 0)))
					BindAddr = "0.0.0.0";
				else
					BindAddr = BindAddress;
				FSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(GroupAddress), IPAddress.Parse(BindAddr)));
				return 0;
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				return __Global.LastNetError;
			}
			catch (Exception E)
			{
				__Global.LastNetError = -1;
				return -1;
			}
		}
		
		public int AddToMulticastCli(string BindAddress, byte TTL, bool DoLoop)
		{
			int LoopOpt;
			if (!(State == 3) && !(State == 2))
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "AddToMulticastCli"), 0x17802, 0);
			try
			{
				if (DoLoop)
					LoopOpt = 1;
				else
					LoopOpt = 0;
				if ((((BindAddress != null) ? BindAddress.Length : 0) == 0))
					FSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, (Int32)System.Net.IPAddress.Parse("0.0.0.0").Address);
				else
					FSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, (Int32)System.Net.IPAddress.Parse(BindAddress).Address);
				FSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, TTL);
				FSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, LoopOpt);
				return 0;
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				return __Global.LastNetError;
			}
			catch (Exception E)
			{
				__Global.LastNetError = -1;
				return -1;
			}
		}
		
		/// <summary>
		/// Buffered bytes return true at once, in any state; otherwise stream sockets must be
		/// connected. With WaitTime 0, a used-up incoming window returns false, and otherwise only
		/// Available is checked. A nonzero WaitTime is milliseconds for Poll: 250 becomes 250000
		/// microseconds, and -1 waits indefinitely.
		/// </summary>
		public bool CanReceive([DefaultParameterValue(0)] int WaitTime)
		{
			bool CanReceiveRet;
			if (FBufLen > FBufStart)
			{
				CanReceiveRet = true;
				return CanReceiveRet;
			}
			if (!(State == 4) && (FSktType == 0))
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "CanReceive"), 0x17802, 0);
			if (FIncomingSpeedLimit > 0)
			{
				int Tick = SBUtils.__Global.GetTickCount();
				if ((FBandwidthPolicy == 1) && (WaitTime == 0) && (SBUtils.__Global.TickDiff((UInt32)FblLastRecvTime, (UInt32)Tick) < 1000) && (FblLastRecvSize >= FIncomingSpeedLimit))
				{
					CanReceiveRet = false;
					return CanReceiveRet;
				}
			}
			try
			{
				if (WaitTime == 0)
					CanReceiveRet = FSocket.Available > 0;
				else
				{
					if (FSocket.Available == 0)
					{
						if (WaitTime != -1)
							WaitTime *= 1000;
						CanReceiveRet = FSocket.Poll(WaitTime, SelectMode.SelectRead);
					}
					else
						CanReceiveRet = true;
				}
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				CanReceiveRet = false;
			}
			return CanReceiveRet;
		}
		
		/// <summary>
		/// WaitTime works as in CanReceive, except that Poll runs even for 0. Exceptions from Poll
		/// return true.
		/// </summary>
		public bool CanSend([DefaultParameterValue(0)] int WaitTime)
		{
			bool CanSendRet;
			if (!(State == 4) && (FSktType == 0))
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "CanSend"), 0x17802, 0);
			if (FOutgoingSpeedLimit > 0)
			{
				int Tick = SBUtils.__Global.GetTickCount();
				if ((FBandwidthPolicy == 1) && (WaitTime == 0) && (SBUtils.__Global.TickDiff((UInt32)FblLastSentTime, (UInt32)Tick) < 1000) && (FblLastSentSize >= FOutgoingSpeedLimit))
				{
					CanSendRet = false;
					return CanSendRet;
				}
			}
			try
			{
				if (WaitTime != -1)
					WaitTime *= 1000;
				CanSendRet = FSocket.Poll(WaitTime, SelectMode.SelectWrite);
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				CanSendRet = true;
			}
			catch (Exception E)
			{
				__Global.LastNetError = -1;
				CanSendRet = true;
			}
			return CanSendRet;
		}
		
		/// <summary>
		/// A listening socket that is readable has a connection pending. There is no state check,
		/// so FSocket must already exist.
		/// </summary>
		public bool CanAccept([DefaultParameterValue(0)] int WaitTime)
		{
			try
			{
				if (WaitTime != -1)
					WaitTime *= 1000;
				return FSocket.Poll(WaitTime, SelectMode.SelectRead);
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				return false;
			}
		}

		/// <summary>
		/// UseSocks is checked first; the property setters keep at most one of the two flags true.
		/// </summary>
		public int Connect(int Timeout)
		{
			FProxyResult = 0;
			if (FUseSocks)
				return SocksConnect(Timeout);
			else if (FUseWebTunneling)
				return HTTPConnect(Timeout);
			else
				return AsyncConnect(Timeout);
		}
		
		/// <summary>
		/// Binds using the listen settings, the step before Listen.
		/// </summary>
		public int Bind()
		{
			return Bind(false);
		}
		
		/// <summary>
		/// Requires a bound socket (state 3), listens with a backlog of 1 and sets state 5.
		/// </summary>
		public int Listen()
		{
			if ((FSocket == null) && !(Init(0) == 0))
				throw new EElSocketError("Not a socket", 0x17803, 0);
			if (State != 3)
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "Listen"), 0x17802, 0);
			try
			{
				FSocket.Listen(1);
				FState = 5;
				return 0;
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				return __Global.LastNetError;
			}
			catch (Exception E)
			{
				__Global.LastNetError = -1;
				return -1;
			}
		}
		
		/// <summary>
		/// Blocks until a connection arrives, then closes the listening socket and turns this
		/// object into that connection, in state 4 with both end points recorded. Accepting another
		/// connection needs a new Bind and Listen.
		/// </summary>
		public int Accept(int Timeout)
		{
			if ((FSocket == null) && !(Init(0) == 0))
				throw new EElSocketError("Not a socket", 0x17803, 0);
			if (State != 5)
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "Accept"), 0x17802, 0);
			int AcceptRet;
			Socket Accepted;
			try
			{
				Accepted = FSocket.Accept();
				if (Accepted == null)
					throw new Exception("");
				FSocket.Close();
				FSocket = Accepted;
				FBoundAddress = (FSocket.LocalEndPoint as IPEndPoint).Address.ToString();
				FBoundPort = (FSocket.LocalEndPoint as IPEndPoint).Port;
				FRemoteAddress = (FSocket.RemoteEndPoint as IPEndPoint).Address.ToString();
				FRemotePort = (FSocket.RemoteEndPoint as IPEndPoint).Port;
				AcceptRet = 0;
			}
			catch (SocketException E)
			{
				__Global.LastNetError = (int)E.SocketErrorCode;
				AcceptRet = __Global.LastNetError;
			}
			catch (Exception E)
			{
				__Global.LastNetError = -1;
				AcceptRet = -1;
			}
			if (AcceptRet == 0)
				FState = 4;
			return AcceptRet;
		}
		
		/// <summary>
		/// Leaves this socket listening and returns the connection as a new TElSocket in state 4,
		/// or null if none arrives within Timeout milliseconds. The new object starts with default
		/// settings, not this one's.
		/// </summary>
		public void Accept(int Timeout, ref TElSocket Socket)
		{
			Socket = null;
			if ((FSocket == null) && !(Init(0) == 0))
				throw new EElSocketError("Not a socket", 0x17803, 0);
			Socket Accepted;
			if (State != 5)
				throw new EElSocketError(String.Format("Wrong socket state {0} in {1}", State, "Accept"), 0x17802, 0);
			if (FSocket.Poll(Timeout * 1000, SelectMode.SelectRead))
			{
				Accepted = FSocket.Accept();
				if (Accepted == null)
					throw new Exception("");
				Socket = new TElSocket();
				Socket.FState = 4;
				Socket.FSocket = Accepted;
				Socket.FBoundAddress = (Accepted.LocalEndPoint as IPEndPoint).Address.ToString();
				Socket.FBoundPort = (Accepted.LocalEndPoint as IPEndPoint).Port;
				Socket.FRemoteAddress = (Accepted.RemoteEndPoint as IPEndPoint).Address.ToString();
				Socket.FRemotePort = (Accepted.RemoteEndPoint as IPEndPoint).Port;
			}
		}
		
		/// <summary>
		/// Connects in the background while watching an optional secondary socket. It starts the
		/// connect, then runs Socket.Select until the callback moves State off 6 or Timeout
		/// milliseconds pass (0 means no limit). SecondarySocket must be non-null when SecSend or
		/// SecRecv is set. Returns 0 when connected, the callback's error, the timed-out code if
		/// still pending, or -1 when SecEvent cancels.
		/// </summary>
		public int AsyncConnectEx(int Timeout, TElSocket SecondarySocket, bool SecSend, bool SecRecv, TElSocketSecondaryEvent SecEvent)
		{
			int AsyncConnectExRet;
			if ((((FLocalBinding.LocalIntfAddress != null) ? FLocalBinding.LocalIntfAddress.Length : 0) > 0) && !(FState == 3))
				AsyncConnectExRet = Bind(true);
			else
				AsyncConnectExRet = 0;
			if (AsyncConnectExRet != 0)
				return AsyncConnectExRet;
			// Its return value is ignored; the loop below reads State instead.
			StartAsyncConnect();
			ArrayList C = new ArrayList();
			ArrayList W = new ArrayList();
			ArrayList R = new ArrayList();
			int Delay = 0;
			int Sel;
			int ConnectSecCond;
			bool Cancel;
			while ((State == 6) && ((Delay < Timeout) || (Timeout == 0)))
			{
				C.Clear();
				W.Clear();
				R.Clear();
				W.Add(FSocket);
				if (SecSend)
					W.Add(SecondarySocket.FSocket);
				if (SecRecv)
					C.Add(SecondarySocket.FSocket);
				int Lim;
				// Select also takes microseconds: a Timeout of 3000 with Delay 1200 gives
				// 1,800,000.
				if (Timeout != 0)
					Lim = (Timeout - Delay) * 1000;
				else
					Lim = -1;
				DateTime N = DateTime.Now;
				Sel = -1;
				try
				{
					// C is the read list, W the write list and R the error list. Select removes
					// each socket that is not ready, so the sockets left in a list are the ready
					// ones.
					Socket.Select(C, W, R, Lim);
					Sel = C.Count + W.Count + R.Count;
				}
				catch (SocketException E)
				{
					__Global.LastNetError = (int)E.SocketErrorCode;
					Sel = -1;
				}
				catch (Exception E)
				{
					Sel = -1;
				}
				if (Sel > 0)
				{
					Cancel = false;
					if (IsInSet(FSocket, R))
					{
						AsyncConnectExRet = __Global.LastNetError;
						FState = 2;
						Close(true);
						return AsyncConnectExRet;
					}
					// SecEvent gets 0 when the secondary socket is only readable and 2 when it is
					// writable.
					if ((SecondarySocket != null) && (IsInSet(SecondarySocket.FSocket, C) || IsInSet(SecondarySocket.FSocket, W)))
					{
						ConnectSecCond = 0;
						if (IsInSet(SecondarySocket.FSocket, C))
							ConnectSecCond = 0;
						if (IsInSet(SecondarySocket.FSocket, W))
							if (ConnectSecCond == 0)
								ConnectSecCond = 2;
							else
								ConnectSecCond = 1;
						Cancel = false;
						if (SecEvent != null)
							SecEvent(this, SecondarySocket, ConnectSecCond, ref Cancel);
					}
					// A writable main socket restarts the loop at once so State is read again; for
					// that round the cancel check and the Delay update are skipped.
					if (IsInSet(FSocket, W))
						continue;
					if (Cancel)
					{
						FState = 2;
						Close(true);
						AsyncConnectExRet = -1;
						return AsyncConnectExRet;
					}
				}
				else
					if (Sel == -1)
					{
						FState = 2;
						AsyncConnectExRet = __Global.LastNetError;
						return AsyncConnectExRet;
					}
				// Delay adds the measured round time in milliseconds, rounded up: 12.3 ms gives
				// Round(12.8) = 13.
				TimeSpan Diff = DateTime.Now - N;
				Delay += (int)System.Math.Round(Diff.TotalMilliseconds + 0.5);
			}

			if (State != 4)
			{
				// 0x274C is the WinSock timed-out code. It is returned when the loop ends with the
				// connect still pending; a connect that failed returns the error its callback recorded.
				AsyncConnectExRet = (FState == 6) ? (int)SocketError.TimedOut : __Global.LastNetError;
				FState = 2;
			}
			else
				AsyncConnectExRet = 0;
			// A connect that the callback completed has not yet recorded its local end point.
			if (FState == 4)
				FinishAsyncConnect();
			return AsyncConnectExRet;
		}
		
		public string LocalHostName
		{
			get { return GetLocalHostName();}
		}
		
		public string RemoteAddress
		{
			get { return GetRemoteAddress();}
		}
		
		public int State
		{
			get { return FState; }
		}
		
		public string Address
		{
			get { return FRemoteAddress; }
			set { SetAddress(value); }
		}
		
		public int Port
		{
			get { return FRemotePort; }
			set { SetPort(value); }
		}
		
		/// <summary>
		/// Bind(false) reads ListenPort and the range below; a nonzero ListenPort disables the
		/// range.
		/// </summary>
		public int ListenPort
		{
			get { return FListenPort; }
			set { FListenPort = value; }
		}
		
		public int ListenPortRangeFrom
		{
			get { return FListenPortRangeFrom; }
			set { FListenPortRangeFrom = value; }
		}
		
		public int ListenPortRangeTo
		{
			get { return FListenPortRangeTo; }
			set { FListenPortRangeTo = value; }
		}
		
		public string ListenAddress
		{
			get { return FListenAddress; }
			set { FListenAddress = value;}
		}
		
		/// <summary>
		/// Updated by Bind, by each successful connect path, by Accept, and by the implicit bind in
		/// SendTo.
		/// </summary>
		public int BoundPort
		{
			get { return FBoundPort; }
		}
		
		public string BoundAddress
		{
			get { return FBoundAddress; }
		}
		
		public TElSocketBinding OutgoingLocalBinding
		{
			get { return FLocalBinding; }
			set { SetLocalBinding(value); }
		}
		
		public int IncomingSpeedLimit
		{
			get { return FIncomingSpeedLimit; }
			set { FIncomingSpeedLimit = value; }
		}
		
		public int OutgoingSpeedLimit
		{
			get { return FOutgoingSpeedLimit; }
			set { FOutgoingSpeedLimit = value; }
		}
		
		public int SocksAuthentication
		{
			get { return FSocksAuthentication; }
			set { FSocksAuthentication = value; }
		}
		
		public string SocksPassword
		{
			get { return FSocksPassword; }
			set { FSocksPassword = value; }
		}
		
		public int SocksPort
		{
			get { return FSocksPort; }
			set { FSocksPort = value; }
		}
		
		public bool SocksResolveAddress
		{
			get { return FSocksResolveAddress; }
			set { FSocksResolveAddress = value; }
		}
		
		public string SocksServer
		{
			get { return FSocksServer; }
			set { FSocksServer = value; }
		}
		
		public string SocksUserCode
		{
			get { return FSocksUserCode; }
			set { FSocksUserCode = value; }
		}
		
		public int SocksVersion
		{
			get { return FSocksVersion; }
			set { FSocksVersion = value; }
		}
		
		public bool UseSocks
		{
			get { return FUseSocks; }
			set { SetUseSocks(value); }
		}
		
		public bool UseWebTunneling
		{
			get { return FUseWebTunneling; }
			set { SetUseWebTunneling(value); }
		}
		
		public string WebTunnelAddress
		{
			get { return FWebTunnelAddress; }
			set { FWebTunnelAddress = value; }
		}
		
		public int WebTunnelAuthentication
		{
			get { return FWebTunnelAuthentication; }
			set { FWebTunnelAuthentication = value; }
		}
		
		public string WebTunnelPassword
		{
			get { return FWebTunnelPassword; }
			set { FWebTunnelPassword = value; }
		}
		
		public int WebTunnelPort
		{
			get { return FWebTunnelPort; }
			set { FWebTunnelPort = value; }
		}
		
		public string WebTunnelUserId
		{
			get { return FWebTunnelUserId; }
			set { FWebTunnelUserId = value; }
		}
		
		/// <summary>
		/// 0 after a direct or SOCKS connect; the HTTP status after a tunnel attempt.
		/// </summary>
		public int ProxyResult
		{
			get { return FProxyResult;}
		}

		/// <summary>
		/// Tests membership by reference in a list that Socket.Select has already pruned.
		/// </summary>
		bool IsInSet(Socket ASocket, ArrayList ASet)
		{
			return ASet.Contains(ASocket);
		}
		
		/// <summary>
		/// Marks the end of HTTP headers: SocksSendReceive scans for it and HTTPConnect splits the
		/// reply there.
		/// </summary>
		static readonly byte[] CRLFCRLFByteArray = new byte[] {13, 10, 13, 10};
	}
}
