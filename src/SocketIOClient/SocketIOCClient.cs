using System;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;

using SocketIOClient.Messages;

/// <summary>
/// SocketIOClient implementing WebSocket uses http://tools.ietf.org/html/rfc6455 as a standard.
/// </summary> 
namespace SocketIOClient
{
	/// <summary>WebSocket client.</summary>
	public class SocketIOCClient
	{
		/// <summary>Describes the status of TCP connection state of the client.</summary>
		public enum TCPStatus
		{
			DISCONNECTED	= 0x00,
			CONNECTING		= 0x01,
			CONNECTED		= 0x02
		}

		/// <summary>Describes the connection state as seen by using the web socket.</summary>
		private enum ConnectionState
		{
			DISCONNECTED		= 0x00,
			CONNECTED			= 0x01,
			KEY_REQUEST			= 0x02,
			KEY_OK				= 0x03,
			HANDSHAKE_REQUEST 	= 0x04,
			HANDSHAKE_OK		= 0x05,
			ESTABLISHED			= 0x06
		}

		public event EventHandler<Message> OnClosed;
		public event EventHandler<Message> OnOpened;
		public event EventHandler<Message> OnHeartbeat;
		public event EventHandler<Message> OnMessage;
		public event EventHandler<Message> OnError;
		public event EventHandler<AcknowledgementEventArgs> OnAcknowledge;

		private TCPClientWS		m_TCPClientWS		= new TCPClientWS();
		private TCPStatus		m_eTCPStatus		= TCPStatus.DISCONNECTED;
		private ConnectionState m_eConStatus		= ConnectionState.DISCONNECTED;
		private string			m_sURL				= string.Empty;
		private string			m_sKey				= string.Empty;
		private string			m_sLastError		= string.Empty;
		private ushort			m_usCurrentReconnect= 0;
		private int				m_iMsgOUTCounter	= 1;
		private int				m_iMsgINCounter		= 0;
		private long			m_lHeartbeat		= 15 * TimeSpan.TicksPerSecond;
		private long			m_lTimeout			= 30 * TimeSpan.TicksPerSecond;
		private long			m_lNextHeartbeat;
		private long			m_lLimitTimeout;
		private bool			m_bThreadRunning	= false;
		private bool			m_bStopThread		= false;
		private Thread			m_ReceivingThread;
		private Dictionary<int, IOAcknowledge> m_DicAcknowledgements;

		/// <summary>Instantiates the client.</summary>
		public SocketIOCClient()
		{
			m_DicAcknowledgements = new Dictionary<int, IOAcknowledge>();
			m_lNextHeartbeat = System.DateTime.Now.Ticks;
			m_lLimitTimeout  = System.DateTime.Now.Ticks + m_lTimeout;

			ReconnectCount = 5;
		}

        public ushort ReconnectCount
        {
            get;
            set;
        }

        public string GetLastError()
        {
            return m_sLastError;
        }

		/// <summary>Sets the heartbeat timeout in seconds.</summary>
		public void SetHeartbeat(long hbSec)
		{
			m_lHeartbeat = TimeSpan.TicksPerSecond * hbSec;
		}

		/// <summary>Gets the heartbeat timeout in seconds.</summary>
		public long GetHeartbeat()
		{
			return m_lHeartbeat / TimeSpan.TicksPerSecond;
		}

		/// <summary>Sets the recieval timeout in seconds.
		/// If timeout happens the client will try to reconnect.</summary>
		public void SetTimeout(long hbSec)
		{
			m_lTimeout = TimeSpan.TicksPerSecond * hbSec;
		}

		/// <summary>Gets the recieval timeout in seconds.
		/// If timeout happens the client will try to reconnect.</summary>
		public long GetTimeout()
		{
			return m_lTimeout / TimeSpan.TicksPerSecond;
		}

		public bool StartConnection(string server)
		{
			if(m_eTCPStatus != TCPStatus.DISCONNECTED)
			{
				m_sLastError = "WS already " + (m_eTCPStatus == TCPStatus.CONNECTED ? "connected." : "trying to connect.");
				return false;
			}
			
			m_usCurrentReconnect = 0;
			m_sURL = server;
			m_eTCPStatus = TCPStatus.CONNECTING;

			// Do all the work in a thread.
			Thread newThread = new Thread(new ThreadStart(Connect));
			newThread.Start();
			
			return true;
		}

		/// <summary>Connects synchronously to the given URL.</summary>
		private void Connect()
		{
			Disconnect(); // clean up

			if(!Regex.IsMatch(m_sURL, @"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}"))
			{
				// seems not to be an IP
				System.Net.IPAddress[] addrIPs = new System.Net.IPAddress[0];
				try { addrIPs = System.Net.Dns.GetHostAddresses(m_sURL); }
				catch(Exception) {} // a name that does not resolve throws; it is handled as no address
				if(addrIPs.Length > 0)
					m_sURL = addrIPs[0].ToString();
				else
				{
					m_sLastError = "Cannot resolve Hostname " + m_sURL + " to IP.";
					DebugUtil.Log(m_sLastError);
					// The connects below then fail and report it, so a later StartConnection is not refused.
				}
			}

			// maybe it is a flooding backend server,
			// so try x times to connect
			do
			{
				if(m_TCPClientWS.Connect(m_sURL, 80))
				{
					m_eConStatus = ConnectionState.CONNECTED;
					m_eTCPStatus = TCPStatus.CONNECTED;
					m_lNextHeartbeat = System.DateTime.Now.Ticks;
					m_lLimitTimeout  = System.DateTime.Now.Ticks + m_lTimeout;

					// Do all the connection stuff in a thread, once the new connection's state is set,
					// so that it does not start from an old timeout and connect again.
					m_bThreadRunning = false;
					m_bStopThread = false;
					m_ReceivingThread = new Thread(new ThreadStart(ReceivingThread));
					m_ReceivingThread.Start();
				}
				else
				{
					m_usCurrentReconnect++;
					m_eConStatus = ConnectionState.DISCONNECTED;
					m_eTCPStatus = TCPStatus.DISCONNECTED;
				}
			} while((false == m_TCPClientWS.IsConnected()) && (m_usCurrentReconnect < ReconnectCount));

			if(false == m_TCPClientWS.IsConnected())
			{
                if (m_TCPClientWS.WasPreviouslyConnected())
                {
                    Messenger<string>.Broadcast("socketio connection lost", "Lost connection to sailing server!");
                }
                else
                {
                    Messenger<string>.Broadcast("socketio error", "Error while connecting to sailing server!");
                }
				DebugUtil.LogError("Reconnection canceled after "+m_usCurrentReconnect.ToString()+" attempts.");
				Disconnect();
			}
		}

		/// <summary>Disconnects from the given URL.</summary>
		public void Disconnect()
		{
			NodeCommunicator.GetInstance("DALTANO_PROD").SetChannelsNotReady();
            NodeJSClient.GetInstance("DALTANO_PROD").m_State = NodeJSClient.NodeStates.Disconnected;
			if(m_eTCPStatus == TCPStatus.CONNECTED)
			{
				m_bStopThread = true;
				while(m_bThreadRunning && Thread.CurrentThread != m_ReceivingThread)
				{ // Waiting for thread to close, unless it is the receiving thread itself (the server's disconnect packet); it ends after this message.
					Thread.Sleep(0x01); 
				}

				m_eTCPStatus = TCPStatus.DISCONNECTED;
				m_TCPClientWS.Disconnect();
				m_eConStatus = ConnectionState.DISCONNECTED;
			}
		}

		/// <summary>Returns the status of the connection; CONNECTING until the socket.io session is established.</summary>
		public TCPStatus GetConnectionStatus()
		{
			if(m_eTCPStatus == TCPStatus.CONNECTED &&
			   m_eConStatus == ConnectionState.ESTABLISHED)
				return TCPStatus.CONNECTED;

			if(m_eTCPStatus == TCPStatus.CONNECTED)
				return TCPStatus.CONNECTING;

			return m_eTCPStatus;
		}

		/// <summary>Sends the key request package to the server.</summary>
		private void wsRequestKey()
		{
			string msg = string.Empty;

			msg += "GET /socket.io/1/?t=1360136617253 HTTP/1.1\n";
			msg += "User-Agent: node-XMLHttpRequest\n";
			msg += "Accept: */*\n";
			msg += "Connection: keep - alive\n\n";

			m_TCPClientWS.SetMessage(msg);
			m_eConStatus = ConnectionState.KEY_REQUEST;
		}

		/// <summary>Extracts the session key from the server's response.</summary>
		private void wsExtractKey(string msg)
		{
			string[] strSplit = msg.Split('\n');

			// Get the Key of the msg
			if(strSplit.Length > 1)
			{
				string[] cut = strSplit[1].Split(':');
				if(cut.Length > 0)
				{
					m_sKey = cut[0];
					m_eConStatus = ConnectionState.KEY_OK;
					DebugUtil.Log("Key received: "+m_sKey);
				}
			}
		}

		/// <summary>Sends the handshake package to the server.</summary>
		private void wsHandshake()
		{
			string msg = string.Empty;
			
			msg += "GET /socket.io/1/websocket/";
			msg += m_sKey;
			msg += " HTTP/1.1\n";
			msg += "Connection: Upgrade\n";
			msg += "Upgrade: websocket\n";
			msg += "Sec-WebSocket-Version: 13\n";
			msg += "Sec-WebSocket-Key:";
            msg += Convert.ToBase64String(Encoding.Default.GetBytes(m_sKey));
			msg += "==\n\n";

			m_TCPClientWS.SetMessage(msg);
			m_eConStatus = ConnectionState.HANDSHAKE_REQUEST;
		}

		/// <summary>Receiving Thread.</summary> 
		private void ReceivingThread()
		{
			m_bThreadRunning = true;
			
			// Within the thread always cycle, only option to stop the thread is to set the m_bStopThread to true,
			// or a reconnect, which starts a receiving thread of its own
			while(false == m_bStopThread)
			{
				bool bRC = false;

				bool isTimeout = m_lTimeout > 0?m_lLimitTimeout < System.DateTime.Now.Ticks:false;
				// SocketIO reconnection
				if(!m_TCPClientWS.IsConnected() || isTimeout)
				{
					Thread newThread = new Thread(new ThreadStart(Connect));
					newThread.Start();
					break;
				}

				// Depending on connection status do different things
				switch(m_eConStatus)
				{
				case ConnectionState.CONNECTED:	// New TCP Connection was established, so do a GET
					wsRequestKey();
					break;
				case ConnectionState.KEY_OK:
					wsHandshake();
					break;
				default:
					break;
				}

				string strData = string.Empty;
				bRC = m_TCPClientWS.GetMessage(out strData);

				// receiving a message resets reconnect experiment
				if(bRC)
				{
					m_usCurrentReconnect = 0;
					m_lLimitTimeout = System.DateTime.Now.Ticks + m_lTimeout;
				}

				if(bRC)
				{
					// We have a websocket message, what we're doing with it will depend on our state
					if(m_eConStatus == ConnectionState.KEY_REQUEST && bRC)
					{	// Check if the current message is a key
						while(!m_TCPClientWS.GetMessage(out strData) && !m_bStopThread)
							Thread.Sleep(1); // receive response-message, unless the thread is asked to stop
						
						wsExtractKey(strData);
						bRC = false;
					}

					if(m_eConStatus == ConnectionState.HANDSHAKE_REQUEST && bRC)
					{	// Check if the current message is a GET response
						m_eConStatus = ConnectionState.HANDSHAKE_OK;
						DebugUtil.Log("Handshake done: "+strData);
						bRC = false;
					}

					// Connection Upgrade done, do something with the packages we get here
					if(m_eConStatus == ConnectionState.HANDSHAKE_OK || m_eConStatus == ConnectionState.ESTABLISHED)
					{	// Open can be notified, but first the websocket must be made "connectable"
						if(bRC)
						{ // Check if the current message needs handling
							bRC = false;
							m_iMsgINCounter++; // inc MsgID

							if(Regex.IsMatch(strData, "^[0-8]{1}:"))
							{	// Message recieved
								char msgCode = strData[0];
								Message msg = null;
								
								switch(msgCode)
								{
								case '0':
									msg = DisconnectMessage.Deserialize(strData);
									break;
								case '1':
									msg = ConnectMessage.Deserialize(strData);
									break;
								case '2':
									msg = new Heartbeat();
									break;
								case '3':
									msg = TextMessage.Deserialize(strData);
									break;
								case '4':
									msg = JSONMessage.Deserialize(strData);
									break;
								case '5':
									msg = EventMessage.Deserialize(strData);
									break;
								case '6':
									msg = AcknowledgeMessage.Deserialize(strData);
									break;
								case '7':
									msg = ErrorMessage.Deserialize(strData);
									break;
								case '8':
									msg = new NoopMessage();
									break;
								default:
									msg = new Message();
									break;
								}

								if(msgCode == '1') // Connect
								{
									m_eConStatus = ConnectionState.ESTABLISHED;
									if(OnOpened != null)
										OnOpened(this, msg);
								}
								else if(msgCode == '0') // Disconnect
								{ 
									Disconnect();
									if(OnClosed != null)
										OnClosed(this, msg);
								}
								else if(msgCode == '2') // Heartbeat
								{
									if(OnHeartbeat != null)
										OnHeartbeat(this, msg);
								}
								else if(msgCode == '7') // Error
								{
									if(OnError != null)
										OnError(this, msg);
								}
								else if(msgCode == '6') // Acknowledge
								{
									int ackID = msg.AckId;
									lock(m_DicAcknowledgements) // SynthesizeAck adds to it on the callers' threads
									{
										if(m_DicAcknowledgements.ContainsKey(ackID))
										{
											if(OnAcknowledge != null)
											{
												AcknowledgementEventArgs e = new AcknowledgementEventArgs();
												e.Acknowledgment = m_DicAcknowledgements[ackID];
												e.Message = (AcknowledgeMessage)msg;
												OnAcknowledge(this, e);
											}
										}
										else
											DebugUtil.Log("Received unknown acknowledge package");
									}
								}
								else
								{
									if(OnMessage != null)
										OnMessage(this, msg);
								}
							}
							else
							{
								m_sLastError = "Cannot parse Message: \n"+strData;
							}
						}
					}
				}

				// Send heartbeat
				if(m_lHeartbeat > 0 && m_eConStatus == ConnectionState.ESTABLISHED)
				{
					if(System.DateTime.Now.Ticks >= m_lNextHeartbeat)
					{
						m_lNextHeartbeat += m_lHeartbeat;
						SendMessage(new Heartbeat());
						DebugUtil.Log("Heartbeat send...");
					}
				}
				
				// When ending the thread, make sure its always sleeping for a while
				Thread.Sleep(1);
			}
			
			m_bThreadRunning = false;
		}

		/// <summary>Sends an message to server.</summary>
		public void SendMessage(Message msg)
		{
			m_TCPClientWS.SetEncodedMessage(msg.Encoded);
		}

		/// <summary>Sends an message to server.</summary>
		public void SendMessage(Message msg, IOAcknowledge ack)
		{
			SynthesizeAck(msg, ack);
			DebugUtil.Log(msg.Encoded);
			m_TCPClientWS.SetEncodedMessage(msg.Encoded);
		}

		/// <summary>Sets an message reply</summary>
		private Message SynthesizeAck(Message msg, IOAcknowledge ack)
		{
			if(ack != null)
			{
				lock(m_DicAcknowledgements) // the receiving thread reads it
				{
					int nextID = this.m_iMsgOUTCounter++;
					m_DicAcknowledgements.Add(nextID, ack);
					msg.AckId = nextID;
				}
			}
			return msg;
		}
	}

	/// <summary>Default socket.io Event Class</summary>
	public class AcknowledgementEventArgs : EventArgs
	{
		public AcknowledgementEventArgs()
		{
		}

		public IOAcknowledge Acknowledgment
		{
			get;
			set;
		}

		public AcknowledgeMessage Message
		{
			get;
			set;
		}
	}

}
