using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Collections.Generic;

/// <summary>Wraps a TCP-Connection to a Websocket</summary>
public class TCPClientWS
{
	private	TcpClient			m_Client = new TcpClient();
	private string				m_sLastError			= string.Empty;
	private bool				m_bThreadRunning		= false;
	private bool				m_bStopThread			= false;
	private bool				m_bWasPreviouslyConnected = false;

	// Both lists are shared by the receiving thread and the callers' threads, so each use locks the list.
	private	List<WSMessage>		m_lMessageList			= new List<WSMessage>();
	private List<byte[]>		m_lSendList				= new List<byte[]>();

	private bool				m_bMaskSend = true;
	private System.Random		m_Random	= new System.Random();

	#region Publics Methodes
	/// <summary>Constructor.</summary>
	public TCPClientWS()
	{
		m_Client.ReceiveTimeout = 0;
		m_Client.SendTimeout	= 0;
	}

	/// <summary>Destructor.</summary>
	~TCPClientWS()
	{
		if(m_Client.Connected)
			Disconnect();
	}

	/// <summary>Connects to a specific TCP endpoint.</summary>
	public bool Connect(string IP, int Port)
	{
		try
		{	// Parse the IP
			IPAddress adress = IPAddress.Parse(IP);

			// Init Client
			try
			{
				Disconnect(); // A previous client is closed and its thread stopped first
				m_Client = new TcpClient( IP, Port );
			}
			catch(Exception)
			{
				m_sLastError = "Cannot connect to "+IP;
				DebugUtil.LogError(m_sLastError);
			}
		}
		catch(Exception)
		{
			m_sLastError = IP+" is no valid IP-Adress";
			DebugUtil.LogError(m_sLastError);
		}
		
		// Check if succeeded
		if(m_Client.Connected)
		{
            m_bWasPreviouslyConnected = true;
			// Do all the work in a thread.
			m_bThreadRunning = false;
			m_bStopThread = false;
			Thread newThread = new Thread(new ThreadStart(ReceivingThread));
			newThread.Start();
			DebugUtil.Log("Client connected to "+IP);
		}

		return m_Client.Connected;
	}

	/// <summary>Checks if connected.</summary>
	public bool IsConnected()
	{
		return m_Client.Connected;
	}

    public bool WasPreviouslyConnected()
    {
        return m_bWasPreviouslyConnected;
    }

	/// <summary>Disconnects the client.</summary>
	public bool Disconnect()
	{
		m_bStopThread = true;
		while(m_bThreadRunning)
		{ // Waiting for thread to close.
			Thread.Sleep(1); 
		}

		try
		{
			m_Client.Close();
		}
		catch(Exception)
		{
			m_sLastError = "Disconnection failed";
			DebugUtil.LogError(m_sLastError);
		}

		return !m_Client.Connected; // return only if socket was diconnected
	}
	#endregion // Publics Methodes

	#region Local Methodes

	/// <summary>Recieving Thread.</summary>
	void ReceivingThread()
	{
		m_bThreadRunning = true;
		bool bTextMessageStarted = false;
		NetworkStream stream = m_Client.GetStream();

		WSFrame				currWSFrame 		= new WSFrame();	// Current frame
		List<WSFrame>		currWSFrames		= new List<WSFrame>();	// List of streams, which belongs to the current message
		WSMessage			currWSMessage		= new WSMessage();		// Current reassembled message
		currWSMessage.m_uiID				= 0;
		uint				msgID				= 0;

		int					bytesread			= 0;
		byte[]				btBuffer			= new byte[1];	// Buffer for currently receiving bytes

		while(!m_bStopThread)
		{
			if(true == stream.CanRead)
			{
				// read all the available bytes
				while(stream.DataAvailable)
				{
					bytesread = stream.Read (btBuffer, 0 , 1);

					if(bytesread > 0)
					{
						bTextMessageStarted = bTextMessageStarted || btBuffer[0] > 127;
						// Text
						if(false == bTextMessageStarted)
						{
							currWSMessage.m_sText += (char)btBuffer[0];
							if(currWSMessage.m_sText.EndsWith("\n\r\n"))
							{
								currWSMessage.m_sText = currWSMessage.m_sText.Remove(currWSMessage.m_sText.Length - 3);
								lock(m_lMessageList) m_lMessageList.Add(currWSMessage);
								currWSMessage = new WSMessage();
								currWSMessage.m_uiID = ++msgID;
							}
						}
						else
						{ // Framed
							if(currWSFrame.AddByte(btBuffer[0]))			// Adding bytes to current stream, returns true if stream is complete
							{
								if(currWSFrame.IsFinalSegment())		// Check if its the last stream of the message
								{
									foreach(WSFrame wsf in currWSFrames)	// Read all the data, which messaged belongs to
									{
										currWSMessage.m_sText += System.Text.Encoding.UTF8.GetString(wsf.GetPayload());	// websocket text is UTF-8
									}
									currWSMessage.m_sText += System.Text.Encoding.UTF8.GetString(currWSFrame.GetPayload());
									currWSFrame = new WSFrame();
									currWSFrames.Clear();

									lock(m_lMessageList) m_lMessageList.Add(currWSMessage); // add current Message
									currWSMessage = new WSMessage();
									currWSMessage.m_uiID = ++msgID;
								}
								else
								{
									currWSFrames.Add(currWSFrame);
									currWSFrame = new WSFrame();
								}
							}
						}
					}
				}
			}

			if(true == stream.CanWrite)
			{
				while(m_lSendList.Count > 0 && !m_bStopThread)
				{
					try
					{
						byte[] chunk;
						// Taken from the list before sending, so a message whose write fails is dropped, not retried endlessly nor sent first on the next connection
						lock(m_lSendList) { chunk = m_lSendList[0]; m_lSendList.RemoveAt(0); }
						stream.Write(chunk, 0, chunk.Length); // Sending the current message
					}
					catch(Exception)
					{
						m_sLastError = "Cannot send message";
						DebugUtil.LogError(m_sLastError);
					}
				}
			}
			
			// Put the Thread to sleep for a while
			Thread.Sleep(1);
		}
		
		m_bThreadRunning = false;
	}

	/// <summary>Return the next message from the message list. returns true if one was found.</summary>
	public bool GetMessage(out string msg)
	{
		msg = string.Empty;
		lock(m_lMessageList)
		{
			if(m_lMessageList.Count > 0)
			{
				msg = m_lMessageList[0].m_sText;
				m_lMessageList.RemoveAt(0);
				return true;
			}
		}
		return false;
	}

	/// <summary>Sends a msg to the given socket server.</summary>
	public bool SetEncodedMessage(string msg)
	{
		if(msg.Length > 0)
		{
			int msgLen			= System.Text.Encoding.UTF8.GetByteCount(msg);	// websocket text is UTF-8; the length counts its bytes
			byte[] msgBytes		= System.Text.Encoding.UTF8.GetBytes(msg);
			int chunkSize		= 1 + (((msgLen < 126)?(1):((msgLen < 32768)?(3):(9)))) + (m_bMaskSend?4:0) + msgLen;
			byte[] chunk		= new byte[chunkSize];

			// https://en.wikipedia.org/wiki/WebSocket

			// Header
			// FIN and OpCode [x][0][0][0]+[1][0][0][0] or biary 1000 000 |0x80
			chunk[0] = 0x80 | 0x01; 

			// Set message length
			int payloadStart	= 2;
			if( msgLen < 126 )
				chunk[1] = (byte)((m_bMaskSend?0x80:0)|(byte)msgLen);
			else if( msgLen < 32768 ) // 2^16 16Bits+Mask fits in this chunk
			{
				chunk[1] = (byte)((m_bMaskSend?0x80:0)|0x7E);
				byte[] len = BitConverter.GetBytes( (ushort)msgLen );
				if(!BitConverter.IsLittleEndian)
				{
					chunk[2]	= len[0];
					chunk[3]	= len[1];
				}
				else
				{
					chunk[3]	= len[0];
					chunk[2]	= len[1];
				}
				payloadStart = 4;
			}
			else // 2^16 and above 63Bits(max len in ws)+Mask fits in this chunk
			{
				chunk[1] = (byte)((m_bMaskSend?0x80:0)|0x7F);
				byte[] len = BitConverter.GetBytes( (ulong)msgLen );
				if(!BitConverter.IsLittleEndian)
				{
					for (int i=0; i<8; i++)
					{
						chunk[2+i]	= len[i];
					}
				}
				else
				{
					for (int i=0; i<8; i++)
					{
						chunk[9-i]	= len[i];
					}
				}
				payloadStart = 10;
			}

			byte[] mask = new byte[4];
			if(m_bMaskSend)
			{
				m_Random.NextBytes(mask);

				//Masking key (0 or 4 bytes)
				for(int i = 0; i < 4; i++)
				{
					mask[i] = 0;
					chunk[payloadStart+i] = mask[i];
				}
				payloadStart += 4;
			}
			

			// Payloaddata (x bytes)
			int curr = 0;
			while(curr < msgLen)
			{
				chunk[payloadStart+curr] = (byte)(m_bMaskSend?(msgBytes[curr] ^ mask[(curr % 4)]):msgBytes[curr]);
				++curr;
			}

			lock(m_lSendList) m_lSendList.Add(chunk); // Add encoded message to sendlist, has to be sended in thread in order to ensure correct order
			return true;
		}
		return false;
	}

    public bool SetMessage(string msg)
    {
        lock(m_lSendList) m_lSendList.Add(System.Text.Encoding.ASCII.GetBytes(msg));
        return true;
    }

    #endregion // LocalMethodes
}
