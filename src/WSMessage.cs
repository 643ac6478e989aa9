/// <summary>Reassembled message.</summary>
public class WSMessage
{
	/// <summary>
	/// Sequence number set by the reader when the message starts.
	/// </summary>
	public uint				m_uiID;
	public bool				m_bData;
	public byte[]			m_byData;
	/// <summary>
	/// Reassembled text, never null.
	/// </summary>
	public string			m_sText	= "";
}
