using System;
using System.Collections.Generic;

/// <summary>Wrapper class to store incoming bytestreams and handle parts of message framing.</summary>
public class WSFrame
{
	// Header-Infos
	private byte[] 	m_byHeader = new byte[14];	// To handle Int64 we need 1*7bit+2*8bit+1*32bit per stream - storing the header here
	private bool	m_bHeaderOK					= false;
	private ulong	m_iHeaderBytesWritten		= 0;
	private ulong	m_iSizeBytesRequired		= 2; // Could be 2, 4 or 10 depending on payload length
	
	// Payload-Infos
	private ulong			m_uiPayloadSize;
	private ulong			m_iPayloadBytesWritten		= 0;
	private bool			m_bSizeRead 				= false;
	private byte[]			m_byMask 					= new byte[4];
	private bool			m_bUseMask					= false;
	private bool			m_bFinalFragment			= false;
	private List<byte>		m_Payload 					= new List<byte>();

	// Default constructor
	public WSFrame()
	{
	}

	// Adding current stream to the buffer
	public bool AddByte(byte b)
	{
		if (!m_bHeaderOK) // Filling the header
		{
			m_byHeader[m_iHeaderBytesWritten] = b;
			m_iHeaderBytesWritten ++;
			
			if (m_iHeaderBytesWritten == 1)        // We got the first Bytes, which contains the Fin-bit an the Opcode
            {
				m_bFinalFragment = ((b & 128) == 128)? true:false;
			}

			if (m_iHeaderBytesWritten == 2)        // We got the second Byte, which tells us if we have a Mask and the size of the payload
			{
				m_bUseMask 		= ((b & 128) == 128)? true:false;
				m_uiPayloadSize = (ulong)(b & 127);
				switch (m_uiPayloadSize)
				{
				case 126: 
					m_iSizeBytesRequired = 2 + 2;
					break;
				case 127: 
					m_iSizeBytesRequired = 2 + 8;
					break;
				default: m_iSizeBytesRequired = 2;
					m_bSizeRead = true; // In this case we already have the size, because it is smaller than 126
					m_bHeaderOK = !m_bUseMask; // Also in this case the header is finished if we don't use a mask
					break;
				}
			}

			if (m_iHeaderBytesWritten > 2)
			{
				if (!m_bSizeRead)                  // We need to read the size, because this is a message with bytes > 125
				{
					if (m_iHeaderBytesWritten == m_iSizeBytesRequired) // We finished the size
					{
						if (BitConverter.IsLittleEndian)
                        { // Swap bytes, because while parsing we get them in the wrong direction
							byte swap = 0;
							switch (m_uiPayloadSize)
							{
							case 126: // 16 Bit Size
								swap = m_byHeader[2];
								m_byHeader[2] = m_byHeader[3];
								m_byHeader[3] = swap;
								break;
							case 127: // 64 Bit Size
								swap = m_byHeader[2];
								m_byHeader[2] = m_byHeader[9];
								m_byHeader[9] = swap;
								
								swap = m_byHeader[3];
								m_byHeader[3] = m_byHeader[8];
								m_byHeader[8] = swap;

								swap = m_byHeader[4];
								m_byHeader[4] = m_byHeader[7];
								m_byHeader[7] = swap;
								
								swap = m_byHeader[5];
								m_byHeader[5] = m_byHeader[6];
								m_byHeader[6] = swap;
								break;
							default: break;
							}
						}
						else
						{ // not yet supported for big endians
						}

						switch(m_uiPayloadSize)
						{
						case 126: m_uiPayloadSize = BitConverter.ToUInt16(m_byHeader, 2); break;
						case 127: m_uiPayloadSize = BitConverter.ToUInt64(m_byHeader, 2); break;
						default: break;
						}
						m_bSizeRead = true;
						m_bHeaderOK = !m_bUseMask; // If we don't use a mask, we can say that the header is finished here
					}
				}
				else if (m_iHeaderBytesWritten == m_iSizeBytesRequired + 4)   // We finished the mask
                { // Fill the mask of the header
					for (int i = 0; i<4; i++)
					{
						m_byMask[i] = m_byHeader[(ulong)((long)m_iSizeBytesRequired + i)];
					}
					m_bHeaderOK = true; // Finish header, because we got the mask
				}
			}

			if (m_bHeaderOK && m_uiPayloadSize == 0)
				return true; // No payload (e.g. an empty ping or close) -> the frame ends with its header
		}
		else // HEADER: OK
		{
			if (m_bUseMask)
				m_Payload.Add((byte)(b ^ m_byMask[(ulong)((long)m_iPayloadBytesWritten % 4)]));	// Make byte unmasked by XOR it with mask
			else
				m_Payload.Add(b);

			m_iPayloadBytesWritten++;
			if (m_iPayloadBytesWritten >= m_uiPayloadSize)
				return true; // Payload fully read -> process it
		}
		return false;
	}

	public bool IsFinalSegment()
	{
		return m_bFinalFragment;
	}

	public bool IsComplete()
	{
		return (m_iPayloadBytesWritten >= m_uiPayloadSize);
	}

	public byte[] GetPayload()
	{
		return m_Payload.ToArray();
	}
}
