/*
 * Decodes a binary race-tracking stream held in one byte array and writes its content into
 * RaceData and GlobalData. GetData walks the bytes and finds each message start, and ParseMessage
 * dispatches on the ID byte to a parser. Each parser reads a two-byte length and then its fields
 * as big-endian numbers through GetNumberInvByte; IDs without a parser are skipped by their
 * length. Timestamp, frame and marks messages update the shared fields, and competitor messages
 * fill a hash-to-name table. Each trackers message turns that state into a RaceData frame and
 * writes the positions of the known boats.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text;

public class Import_2
{
	/// <summary>
	/// Fraction of the payload scanned so far, from 0 to 1, updated after every step in GetData.
	/// </summary>
	public float m_fProgress = 0f;
	/// <summary>
	/// Set when GetData ends its walk at the end of the payload or after Stop; a failed message
	/// returns earlier and leaves it unset.
	/// </summary>
	public bool m_bDone = false;
	
	// period
	private bool m_bReferenceTimeSet = false;
	/// <summary>
	/// Stream times are whole seconds, taken from millisecond timestamps by integer division.
	/// </summary>
	private Int64 m_dtReferenceTime = 0;
	private Int64 m_dtCurrentTime = 0;
    /// <summary>
    /// Current time of the last frame written to RaceData; Parse_Trackers skips any message whose
    /// current time is below it.
    /// </summary>
    private Int64 m_dtLastFrameWritten = 0;
    /// <summary>
    /// Current time at which the last frame message was parsed, the base for extrapolating race
    /// time in Parse_Trackers.
    /// </summary>
    private Int64 m_dtLastFrameData = 0;
	
	// race
	private float m_fRaceTime = 0f;
	private int m_iRaceStatus = 0;
	
	// location
	private Vector2 m_v2ReferenceLocation = new Vector2(0f, 0f);
	
    // course
    private float m_fDistToMark = 0f;
    /// <summary>
    /// m_iNextMark is the value passed to RaceData; m_iNextMarkTemp holds the last frame's raw
    /// value until Parse_Trackers decides whether to accept it.
    /// </summary>
    private int m_iNextMark = 0;
    private int m_iNextMarkTemp = 0;
		
	// wind
	private float m_fWindDirection = -1f;
	/// <summary>
	/// -1 means no wind value has arrived yet; it stays so until a mark record carries a
	/// non-negative value.
	/// </summary>
	private float m_fWindSpeed = -1f;
    private bool m_bFrameValid = false;
	
	// weather
	private string m_sCurrentWeather = string.Empty;
    /// <summary>
    /// Start and estimated start as whole seconds of day; 0 or below means not given.
    /// </summary>
    private Int64 m_dtStartTime = 0;
    private Int64 m_dtEstStartTime = 0;
	
	// flag
	private RaceData.RaceFlag m_eCurrentFlag = RaceData.RaceFlag.NONE;
	/// <summary>
	/// Current time after which m_eCurrentFlag is cleared.
	/// </summary>
	private Int64 m_dtFlagTimeout = 0;

    // hash to id conversion
    struct HashID
    {
        /// <summary>
        /// Maps the 4-byte hash used in tracker records to the name and status from competitor
        /// info.
        /// </summary>
        public string sID;
        public Int32 iHash;
        public Int32 iStatus;
    }
    
    /// <summary>
    /// Searched linearly; AddHashID keeps at most one entry per hash.
    /// </summary>
    List<HashID> m_HashList = new List<HashID>();
    
    private bool m_bStop = false;
    
    private int m_iCurrentTemperature = 0;
    private int m_iCurrentHumidity = 0;
	
	public void ClearAllData()
	{
        // Restores every field, the hash table and m_bStop included, so the instance can decode a
        // new stream; m_bDone is left as it is.
        m_bFrameValid = false;
		m_dtReferenceTime = 0;
		m_dtCurrentTime = 0;
        m_dtLastFrameWritten = 0;
        m_dtLastFrameData = 0;
		m_v2ReferenceLocation = new Vector2(0f, 0f);
		m_fRaceTime = 0f;
		m_iRaceStatus = 0;
        m_fDistToMark = 0f;
        m_iNextMark = 0;
        m_iNextMarkTemp = 0;
		m_fWindDirection = -1f;
		m_fWindSpeed = -1f;
		m_sCurrentWeather = string.Empty;
        m_iCurrentTemperature = 0;
        m_iCurrentHumidity = 0;
		m_bReferenceTimeSet = false;
		m_eCurrentFlag = RaceData.RaceFlag.NONE;
		m_dtFlagTimeout = 0;
		m_HashList.Clear();
        m_bStop = false;
        m_fProgress = 0f;
	}
	
	/// <summary>
	/// The payload needs at least one byte, since the first byte is read before the loop condition
	/// is tested. Returns false as soon as a message fails to parse, else true.
	/// </summary>
	public bool GetData( ref byte[] payload )
	{
		bool bMessageInProgress = false;
		int iIDX = 0;
		
		do
		{
			// Outside a message, bytes are passed over until a 0x02 marker; ParseMessage then
			// leaves iIDX just past that message's payload.
			if( !bMessageInProgress )
			{
				if( payload[iIDX] == 0x02 ) // this signifies beginning of StartOfHeader - the start of a new message
				{
					bMessageInProgress = true;
					iIDX++;
					
					// parse the message
                    if( !ParseMessage(ref payload, ref iIDX) )
                    {
                        return false;
                    }
				}
				else
				{
					iIDX++;
				}
			}
			else
			{
                // Inside a message, bytes are passed over until 0x03 or 0x04 ends it, so a 0x02
                // found here does not start a new message.
                if( payload[iIDX] == 0x03 ) // this signifies end of text
                {
                    bMessageInProgress = false;
                }
                else if( payload[iIDX] == 0x04 ) // end of transmission
                {
                    bMessageInProgress = false;
                }
                iIDX++;
			}

            // For a 200-byte payload with iIDX at 50 this gives 0.25.
            m_fProgress = (float)iIDX / (float)payload.Length;
			
		} while( iIDX < payload.Length && !m_bStop );
        
        m_bDone = true;
		
		return true;
	}
	
	private bool ParseMessage( ref byte[] data, ref int idx )
	{
		// Fails when the start marker was the last byte. Otherwise the ID byte is read, and the
		// parser gets idx at the length field and must advance it to the end of the payload.
		if( idx >= data.Length )
		{
			return false;
		}
		
		byte id = data[idx++];
		
		switch( id )
		{
			case 0x00: // Reference Timestamp
				return Parse_ReferenceTimestamp(ref data, ref idx);
			case 0x01: // Reference Location
				return Parse_ReferenceLocation(ref data, ref idx);
			case 0x02: // Protocol Version
				return Parse_ProtocolVersion(ref data, ref idx);
			case 0x09: // Keyframe Index
				return Parse_Keyframe(ref data, ref idx);
			case 0x0A: // Race Scope Code
				return Parse_RSC(ref data, ref idx);
			case 0x71: // Marks
				return Parse_Marks(ref data, ref idx);
			case 0x74: // Crossover
				return Parse_Crossover(ref data, ref idx);
			case 0x79: // Competitor Info
				return Parse_CompetitorInfo(ref data, ref idx);
			case 0x7A: // Frame
				return Parse_Frame(ref data, ref idx);
			case 0x7B: // Ranking
				return Parse_Ranking(ref data, ref idx);
			case 0x7C: // Trackers
				return Parse_Trackers(ref data, ref idx);
			case 0x81: // Bracket
				return Parse_Bracket(ref data, ref idx);
			case 0x82: // Final Ranking
				return Parse_FinalRanking(ref data, ref idx);
			case 0x83: // Round Robin
				return Parse_RoundRobin(ref data, ref idx);
			default: // Invalid ID - skip message
				return SkipMessage(ref data, ref idx);
		}
	}
	
	private bool Parse_ReferenceTimestamp( ref byte[] data, ref int idx )
	{
		int iSize = GetMessageSize(ref data, ref idx);
		// Sizes from 1 to 8 are accepted; any other size fails the message.
		if( iSize > 0 && iSize <= 8 )
		{
			// The first timestamp after ClearAllData fixes the reference and current time
			// together; later ones move only the current time, e.g. 90500 ms becomes 90.
			if( m_bReferenceTimeSet )
			{
				// calc race time - reference time is helper
				// divide by 1000 to get seconds rather than milliseconds
				m_dtCurrentTime = GetNumberInvByte(ref data, ref idx, iSize) / 1000;
			}
			else
			{
				// divide by 1000 to get seconds rather than milliseconds
				m_dtReferenceTime = GetNumberInvByte(ref data, ref idx, iSize) / 1000;
				m_dtCurrentTime = m_dtReferenceTime;
				m_bReferenceTimeSet = true;
			}
			
			return true;
		}
		
		return false;
	}
	
	private bool Parse_ReferenceLocation( ref byte[] data, ref int idx )
	{
		int iSize = GetMessageSize(ref data, ref idx);
		// Needs an 8-byte payload, a length field of 13. It holds two signed 4-byte values in
		// units of 1e-7 degrees, e.g. 475000000 becomes 47.5.
		if( iSize == 8 ) // lat lon message
		{
			// lat
            m_v2ReferenceLocation.x =  GetNumberInvByte(ref data, ref idx, 4) / 10000000f;
                        
			// lon
            m_v2ReferenceLocation.y = GetNumberInvByte(ref data, ref idx, 4) / 10000000f;
			
			return true;
		}
		
		return false;
	}
	
	private bool Parse_ProtocolVersion( ref byte[] data, ref int idx )
	{
		// skip
		return SkipMessage(ref data, ref idx);
	}
	
	private bool Parse_Keyframe( ref byte[] data, ref int idx )
	{
		// skip
		return SkipMessage(ref data, ref idx);
	}
	
	private bool Parse_RSC( ref byte[] data, ref int idx )
	{
		// string with RSC
		int iSize = GetMessageSize(ref data, ref idx);
		if( iSize > 0 )
		{
            // The whole payload is the code, decoded with the platform default encoding and not
            // trimmed.
            string race_code = Encoding.Default.GetString(data, idx, iSize);
			RaceData.SetRaceCode(race_code);
			
			idx += iSize;
			
			return true;
		}
			
		return false;
	}
	
	private bool Parse_Marks( ref byte[] data, ref int idx )
	{
		// course and wind
		int iSize = GetMessageSize(ref data, ref idx);
		// A zero-size message still enters the do-while loop once, fails the 30-byte check and
		// returns false.
		if( iSize >= 0 )
		{
			int temp_idx = idx;
			
			// move next idx forward to next message
			idx += iSize;
			
			// sizes are always correct, parse all marks and set wind if available
			int iWindDirSum = 0;
			int iWindDirCounter = 0;
			int iWindSpeedSum = 0;
			int iWindSpeedCounter = 0;
			do
			{
				// Each mark record is 30 bytes: status 1, race code 8, type 1, extension 8,
				// description 8, wind speed 2, wind direction 2; text fields are
				// whitespace-trimmed.
				if( !HasBytes(temp_idx, 30, idx) )
				{
					return false;
				}
				
				byte status = data[temp_idx++];
				string race_code = Encoding.Default.GetString(data, temp_idx, 8).Trim();
				temp_idx += 8;
				
				byte type = data[temp_idx++];
				string type_ext = Encoding.Default.GetString(data, temp_idx, 8).Trim();
				temp_idx += 8;
				
				string description = Encoding.Default.GetString(data, temp_idx, 8).Trim();
				temp_idx += 8;
								
                int iWindSpeed = (int)GetNumberInvByte(ref data, ref temp_idx, 2);
                int iWindDir = (int)GetNumberInvByte(ref data, ref temp_idx, 2);
				
				// The 2-byte reads are signed, so FF FF arrives as -1 and is read as no value;
				// when several marks carry wind, the last one wins.
				if( iWindSpeed > -1 )
				{
					iWindSpeedCounter++;
					iWindSpeedSum += iWindSpeed;
					m_fWindSpeed = iWindSpeed;
					DebugUtil.Log("wind speed: " + iWindSpeed);
				}
				
				if( iWindDir > -1 )
				{
					iWindDirCounter++;
					iWindDirSum += iWindDir;
					m_fWindDirection = iWindDir;
					DebugUtil.Log("wind direction: " + iWindDir);
				}
								
				RaceData.SetMark(race_code, type, type_ext, description, status);
				
			} while( temp_idx < idx );
			
			DebugUtil.Log("wind info: " + m_fWindSpeed + " " + iWindSpeedSum + " " + iWindSpeedCounter);
			
            // Every record is checked to fit before idx, so a completed loop always stops exactly
            // at idx.
            return ( temp_idx == idx );
		}
		
		return false;
	}
	
	private bool Parse_Crossover( ref byte[] data, ref int idx )
	{
		// skip
		return SkipMessage(ref data, ref idx);
	}
	
	private bool Parse_CompetitorInfo( ref byte[] data, ref int idx )
	{
		// load all boats
		
		int iSize = GetMessageSize(ref data, ref idx);
		// Payload: a 2-byte boat count, then per boat a 4-byte hash, a 3-byte race code, a
		// length-prefixed name, a length-prefixed country, status, type and 6 trailing bytes.
		if( iSize > 0 )
		{
			int tempIDX = idx;
			int end = idx + iSize;
			
			// split boats
			if( !HasBytes(tempIDX, 2, end) )
			{
				return false;
			}
			int numBoats = (int)GetNumberInvByte(ref data, ref tempIDX, 2);
			
			// A count larger than the records present fails a bounds check; fewer records than the
			// payload holds leave tempIDX short of the end and return false.
			for( int i = 0; i < numBoats; i++ )
			{
				// These 8 bytes are hash, race code and name length. Each later check also covers
				// the following fixed bytes: len + 1 takes in the country length byte, len + 8 the
				// status, type and 6 trailing bytes.
				if( !HasBytes(tempIDX, 8, end) )
				{
					return false;
				}
				
				int hash = (int)GetNumberInvByte(ref data, ref tempIDX, 4);
				string rsc = Encoding.Default.GetString(data, tempIDX, 3);
				tempIDX += 3;
				
				byte len = data[tempIDX++];
				
				if( !HasBytes(tempIDX, len + 1, end) )
				{
					return false;
				}
				
				string name = string.Empty;
				
				if (len > 0)
				{
					name = Encoding.Default.GetString(data, tempIDX, len);
					tempIDX += len;
				}
				
				len = data[tempIDX++];
				
				if( !HasBytes(tempIDX, len + 8, end) )
				{
					return false;
				}
				
				string country = string.Empty;
				if (len > 0)
				{
					country = Encoding.Default.GetString(data, tempIDX, len);
					tempIDX += len;
				}
				
				// status
				byte status = data[tempIDX++];
				
				// text type
				RaceData.TrackerType type;
				byte typeByte = data[tempIDX++];
				// Codes 1 to 5 map to tracker types; any other value becomes Undefined.
				switch( typeByte )
				{
					case 1:
						type = RaceData.TrackerType.Competitor;
						break;
					case 2:
						type = RaceData.TrackerType.Jury;
						break;
					case 3:
						type = RaceData.TrackerType.Buoy;
						break;
					case 4:
						type = RaceData.TrackerType.TimingScoring;
						break;
					case 5:
						type = RaceData.TrackerType.Committee;
						break;
					default:
						type = RaceData.TrackerType.Undefined;
						break;
				}
				
				// skip 6 unknown bytes
				tempIDX += 6;
				
				// Boats with an empty name are read over but not registered, so their tracker
				// records are later dropped.
				if (name.Length > 0)
				{
					AddHashID(hash, name, status);
					RaceData.AddTracker(name, type, rsc, country);
				}
			}
			
			// skip message
			idx += iSize;
			
			// check numbers
			return ( idx == tempIDX );
		}
		
		return false;
	}
	
    private bool Parse_Frame(ref byte[] data, ref int idx)
    {
		// racing data
		int iSize = GetMessageSize(ref data, ref idx);
		if( iSize > 0 )
		{
			int tempIDX = idx;
			// GetNumberInvByte returns a 3-byte read shifted left by 8 bits, so dividing by 256
			// gives back the 3-byte value. Bytes 00 0A 80 decode to 688128 and yield 2688; race
			// time keeps it as a float, start times as whole numbers.
			int end = idx + iSize;
			
			// The 19 fixed bytes are: device 1, race time 3, start 3, estimated start 3, status 1,
			// distance to mark 2, weather code 1, humidity 2, temperature 2, and the count byte
			// read into iFlagsCount.
			if( !HasBytes(tempIDX, 19, end) )
			{
				return false;
			}
			
			// skip master device id
			tempIDX++;
			
			// race time
			m_fRaceTime = (float)GetNumberInvByte(ref data, ref tempIDX, 3) / 256f;
            		
            // start time
            m_dtStartTime = GetNumberInvByte(ref data, ref tempIDX, 3) / 256;

            // estimated start time
            m_dtEstStartTime = GetNumberInvByte(ref data, ref tempIDX, 3) / 256;
			
			// status
			m_iRaceStatus = data[tempIDX++];
			
			// distance to next mark
            m_fDistToMark =  GetNumberInvByte(ref data, ref tempIDX, 2);
            
            // weather
            byte w = data[tempIDX++];
            // Both are signed 16-bit values handed unchanged to SetWeather.
            int iHumidity = (int)GetNumberInvByte(ref data, ref tempIDX, 2);
            int iTemperature = (int)GetNumberInvByte(ref data, ref tempIDX, 2);
			
			// weather
            SetWeather(w, iTemperature, iHumidity);
			
			// flags
			byte iFlagsCount = data[tempIDX++];
			
			// iFlagsCount bytes of text follow, then 5 more: ab, flag, flag extension and the
			// 2-byte next mark.
			if( !HasBytes(tempIDX, iFlagsCount + 5, end) )
			{
				return false;
			}
			
			string rsc = string.Empty;
			if( iFlagsCount > 0 )
			{
				rsc = Encoding.Default.GetString(data, tempIDX, (int)iFlagsCount);
				tempIDX += iFlagsCount;
			}
			
			byte ab = data[tempIDX++];
			byte flag = data[tempIDX++];			
			byte flag_ext = data[tempIDX++];
			
			// if actually a flag packaged
			if( flag > 20 && flag < 124 )
			{
				// Codes 21 to 123 set a flag held for 10 to 60 seconds depending on the code; e.g.
				// code 41 at second 3600 lapses once the current time passes 3610. A code inside
				// that range but not listed sets NONE, and codes outside it leave the flag and
				// timeout as they were.
				m_dtFlagTimeout = m_dtCurrentTime;
				
				switch (flag)
				{
					case 21:
						m_eCurrentFlag = RaceData.RaceFlag.AP;
						m_dtFlagTimeout += 60L;
						break;
					case 22:
						m_eCurrentFlag = RaceData.RaceFlag.APoP1;
						m_dtFlagTimeout += 60L;
						break;
					case 23:
						m_eCurrentFlag = RaceData.RaceFlag.APoP2;
						m_dtFlagTimeout += 60L;
						break;
					case 24:
						m_eCurrentFlag = RaceData.RaceFlag.APoP3;
						m_dtFlagTimeout += 60L;
						break;
					case 25:
						m_eCurrentFlag = RaceData.RaceFlag.APoA;
						m_dtFlagTimeout += 60L;
						break;
					case 26:
						m_eCurrentFlag = RaceData.RaceFlag.APoH;
						m_dtFlagTimeout += 60L;
						break;
					case 41:
						m_eCurrentFlag = RaceData.RaceFlag.P;
						m_dtFlagTimeout += 10L;
						break;
					case 42:
						m_eCurrentFlag = RaceData.RaceFlag.I;
						m_dtFlagTimeout += 10L;
						break;
					case 43:
						m_eCurrentFlag = RaceData.RaceFlag.Z;
						m_dtFlagTimeout += 10L;
						break;
					case 44:
						m_eCurrentFlag = RaceData.RaceFlag.IZ;
						m_dtFlagTimeout += 10L;
						break;
					case 45:
						m_eCurrentFlag = RaceData.RaceFlag.Black;
						m_dtFlagTimeout += 10L;
						break;
					case 81:
						m_eCurrentFlag = RaceData.RaceFlag.X;
						m_dtFlagTimeout += 10L;
						break;
					case 82:
						m_eCurrentFlag = RaceData.RaceFlag.FistSub;
						m_dtFlagTimeout += 30L;
						break;
					case 101:
						m_eCurrentFlag = RaceData.RaceFlag.S;
						m_dtFlagTimeout += 20L;
						break;
					case 102:
						m_eCurrentFlag = RaceData.RaceFlag.C;
						m_dtFlagTimeout += 20L;
						break;
					case 121:
						m_eCurrentFlag = RaceData.RaceFlag.N;
						m_dtFlagTimeout += 60L;
						break;
					case 122:
						m_eCurrentFlag = RaceData.RaceFlag.NoA;
						m_dtFlagTimeout += 60L;
						break;
					case 123:
						m_eCurrentFlag = RaceData.RaceFlag.NoH;
						m_dtFlagTimeout += 60L;
						break;
					default:
						m_eCurrentFlag = RaceData.RaceFlag.NONE;
						break;
				}
			}
			
			
            // next mark to round
            m_iNextMarkTemp = (int)GetNumberInvByte(ref data, ref tempIDX, 2);
			
			// Parse_Trackers extrapolates race time from this stamp.
			m_dtLastFrameData = m_dtCurrentTime;
			
			// move next idx forward to next message
			idx += iSize;
			
			// check numbers
            m_bFrameValid = ( idx == tempIDX );
			// Also kept in m_bFrameValid: true only when the payload was consumed exactly.
			return m_bFrameValid;
		}
		
		return false;
    }
    
    private bool Parse_Ranking(ref byte[] data, ref int idx)
    {
        // skip
		return SkipMessage(ref data, ref idx);
    }
    
    /// <summary>
    /// Boat positions. At most one frame per stream second is written to RaceData: AddFrame drops a
    /// second frame for the same second, so later tracker messages in that second write their boats
    /// into its frame.
    /// </summary>
    private bool Parse_Trackers(ref byte[] data, ref int idx)
    {
		int iSize = GetMessageSize(ref data, ref idx);
		if( iSize > 0 )
		{
            // only done if a valid position frame has been read (time and distance to mark)
			if( m_dtLastFrameWritten <= m_dtCurrentTime )
			{
                // Seconds since the first reference timestamp, e.g. 36000 against 35400 gives 600.
                float fRaceTime = m_dtCurrentTime - m_dtReferenceTime;

				// Calculate time
				TimeSpan dayTime = TimeSpan.FromSeconds (m_dtCurrentTime);
				// Drops whole days: a count of 90061 seconds becomes 01:01:01, i.e. 3661 seconds
				// of day.
				TimeSpan curTime = new TimeSpan (dayTime.Hours, dayTime.Minutes, dayTime.Seconds);
                
                float dtTime = 0;
                int dtTask = 0;
				
                // With no start time given, a race with status above 1 adds the seconds since the
                // last frame to its race time, e.g. 120.5 + 3 = 123.5, and dtTask takes the
                // status. A lower status falls back to time of day with dtTask 0.
                if (m_dtEstStartTime <= 0 && m_dtStartTime <= 0)
                {
                    // Race started
                    if (m_iRaceStatus > 1)
                    {
                        // Time passed since last known race time
                        float raceTimeOffset = m_dtCurrentTime - m_dtLastFrameData;
						
                        // Current race time
                        dtTime = m_fRaceTime + raceTimeOffset;
                        dtTask = m_iRaceStatus;
                    }
                    else
                    {
                        // Use time of day when start unknown
                        dtTime = (float)curTime.TotalSeconds;
                    }
                }
                else
                {
                    // Use actual start time if available
                    TimeSpan startTime = TimeSpan.FromSeconds (m_dtStartTime > 0 ? m_dtStartTime : m_dtEstStartTime);
	                    
                    // Difference between current time of day and official - estimated start time
                    // is passed/inhibit time until race starts
                    dtTime = (float)curTime.Subtract(startTime).TotalSeconds;
                    // Negative before the start gives task 1, otherwise 2; e.g. 01:00:00 against a
                    // start at 01:01:00 gives -60 and task 1.
                    dtTask = (dtTime < 0) ? 1 : 2;
                }
                
                // The flag lapses once the current time passes the timeout set in Parse_Frame.
                if (m_dtFlagTimeout < m_dtCurrentTime)
                {
                    m_eCurrentFlag = RaceData.RaceFlag.NONE;
                }

                if (dtTask < 2)
                {
                    // Reset next mark status when not started
                    m_iNextMark = 0;
                    
                    // Reset remaining as new sailing instructions might be provided
                    m_iNextMarkTemp = 0;
                }

                // From 0, any value except 255 is accepted; after that only a larger one. With
                // m_iNextMark at 3, a value of 2 is ignored and 5 is taken.
                if ((m_iNextMark == 0 && m_iNextMarkTemp != 255) || (m_iNextMark != 0 && m_iNextMarkTemp > m_iNextMark))
                {
                    m_iNextMark = m_iNextMarkTemp;
                }

                // Add frame with race information
                RaceData.AddFrame(fRaceTime, dtTime, dtTask, m_fDistToMark, m_iNextMark, m_fWindDirection, m_fWindSpeed, m_sCurrentWeather, m_iCurrentTemperature, m_iCurrentHumidity, m_v2ReferenceLocation.x, m_v2ReferenceLocation.y, m_eCurrentFlag);
                
                // The frame is written and this stamp set before the tracker records are checked,
                // so a truncated record list still leaves its frame in RaceData.
                m_dtLastFrameWritten = m_dtCurrentTime;

                // Split trackers
                int tempIDX = idx;
                int end = idx + iSize;
                if (!HasBytes(tempIDX, 2, end))
                {
                    return false;
                }
                int numItems = (int)GetNumberInvByte(ref data, ref tempIDX, 2);

                for (int i = 0; i < numItems; i++)
                {
                    // Each record is 35 bytes: hash 4, latitude 4, longitude 4, course 2, speed 2,
                    // heading 2, rate of turn 2, status 1, mark distance 2, mark direction 2,
                    // package age 2, mark ID 2, then 6 trailing bytes.
                    if (!HasBytes(tempIDX, 35, end))
                    {
                        return false;
                    }

                    int hash = (int)GetNumberInvByte(ref data, ref tempIDX, 4);
                    float lat = (float)GetNumberInvByte(ref data, ref tempIDX, 4) / 10000000f;
                    float lon = (float)GetNumberInvByte(ref data, ref tempIDX, 4) / 10000000f;
                    float cog = GetNumberInvByte(ref data, ref tempIDX, 2);
                    // Speed comes in tenths, e.g. 65 becomes 6.5; positions use the same 1e-7
                    // degree scale as the reference location.
                    float sog = (float)GetNumberInvByte(ref data, ref tempIDX, 2) / 10f;
                    float heading = GetNumberInvByte(ref data, ref tempIDX, 2);
                    float rot = GetNumberInvByte(ref data, ref tempIDX, 2);
                    byte Status = data[tempIDX++];
                    int iMarkDistance = (int)GetNumberInvByte(ref data, ref tempIDX, 2);
	                float fMarkDirection = GetNumberInvByte(ref data, ref tempIDX, 2);
	                float fPackageAge = GetNumberInvByte(ref data, ref tempIDX, 2);
                    int markID = (int)GetNumberInvByte(ref data, ref tempIDX, 2);
                    tempIDX += 6;

                    // convert
                    int iCompetitorStatus = 0;
                    // A hash not registered by competitor info gives an empty ID and the record is
                    // dropped; a found entry also supplies the boat status.
                    string id = GetHashID(hash, ref iCompetitorStatus);

                    if (id.Length > 0)
                    {
                        // Positions are passed as the reference location minus the boat's
                        // coordinates, along with the reference itself.
                        RaceData.SetTrackerData(id, iCompetitorStatus, m_v2ReferenceLocation.x - lat, m_v2ReferenceLocation.y - lon, cog, sog, markID, fPackageAge, fMarkDirection, iMarkDistance, string.Empty, m_v2ReferenceLocation.x, m_v2ReferenceLocation.y);
                    }
                }

                // skip message
                idx += iSize;

                return (idx == tempIDX);
			}
			else
			{
				// skip message
				idx += iSize;
				
				// When the current time is below the last frame written, the whole message is
				// passed over and none of its positions are applied.
				return true;
			}
		}
		
		return false;
    }
    
    private bool Parse_Bracket(ref byte[] data, ref int idx)
    {
        // skip
		return SkipMessage(ref data, ref idx);
    }
    
    private bool Parse_FinalRanking(ref byte[] data, ref int idx)
    {
        // skip
		return SkipMessage(ref data, ref idx);
    }
	
	private bool Parse_RoundRobin( ref byte[] data, ref int idx )
	{
        // skip
		return SkipMessage(ref data, ref idx);
	}
	
	private bool SkipMessage( ref byte[] data, ref int idx )
	{
		int iSize = GetMessageSize(ref data, ref idx);
		// Any size from zero up is passed over; this fails only when GetMessageSize does.
		if( iSize >= 0 )
		{
			idx += iSize;
			return true;
		}
		
		return false;
	}
	
	// helpers
	private int GetMessageSize( ref byte[] data, ref int idx )
	{
        // Two bytes are needed for the length field; with fewer left, -1 is returned.
        if( idx < 0 || idx > data.Length - 2 )
        {
            return -1;
        }
        
        // The length field counts 5 bytes beyond the payload, so a field of 13 leaves 8. A field
        // below 5 gives a negative size, which every caller's size check rejects.
        int iSize = (int)( GetNumberInvByte(ref data, ref idx, 2)) - 5;
        if( iSize > data.Length - idx )
        {
            return -1;
        }
        
        return iSize;
	}

    private static bool HasBytes(int idx, int count, int end)
    {
        // Comparing count with end - idx rather than summing idx + count keeps the check from
        // overflowing.
        return count >= 0 && idx >= 0 && count <= end - idx;
    }

    /// <summary>
    /// Fills a zero-padded buffer from its most significant end and converts it with BitConverter,
    /// which yields the big-endian value on little-endian hosts. Sizes 1 and 2 both read two bytes
    /// as a signed 16-bit value, 3 and 4 use 32 bits, and 5 to 8 use 64 bits. Bytes 01 02 give 258
    /// and FF FF gives -1. A read shorter than its type width comes back shifted left: 3 bytes
    /// yield 256 times their value.
    /// </summary>
    private Int64 GetNumberInvByte(ref byte[] data, ref int idx, int size)
    {
        // standard conversion to little endian does not work!
        // data is received in big endian mode: highest byte first, lowest byte last!

        if (size > 4)
        {
            // 64bit
            byte[] num = new byte[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
            for (int i = 7; i >= 8 - size; i--)
            {
                num[i] = data[idx++];
            }
            return (BitConverter.ToInt64(num, 0));
        }
        else if (size > 2)
        {
            // 32bit
            byte[] num = new byte[4] { 0, 0, 0, 0 };
            for (int i = 3; i >= 4 - size; i--)
            {
                num[i] = data[idx++];
            }
            return (BitConverter.ToInt32(num, 0));
        }
        else
        {
            // 16bit
            byte[] num = new byte[2] { 0, 0 };
            num[1] = data[idx++];
            num[0] = data[idx++];
            return (BitConverter.ToInt16(num, 0));
        }
    }
        
    /// <summary>
    /// Maps the weather code to a display label and sets GlobalData.m_eCurrentWeather; an unlisted
    /// code leaves the label empty and the global weather unchanged. Temperature and humidity are
    /// kept for the next frame.
    /// </summary>
    private void SetWeather( byte w, int temp, int hum )
    {
        string str = string.Empty;
        
        switch( w )
        {
            case 209:
                str = "Blizzard";
                GlobalData.m_eCurrentWeather = WeatherType.Thunderstorm;
                break;
            case 186:
                str = "Cloudy";
                GlobalData.m_eCurrentWeather = WeatherType.Cloudy;
                break;
            case 57:
                str = "Sky Clear";
                GlobalData.m_eCurrentWeather = WeatherType.Clear;
                break;
            case 127:
                str = "Fog";
                GlobalData.m_eCurrentWeather = WeatherType.Overcasted;
                break;
            case 21:
                str = "Hail";
                GlobalData.m_eCurrentWeather = WeatherType.Thunderstorm;
                break;
            case 0:
                str = "Haze";
                GlobalData.m_eCurrentWeather = WeatherType.Overcasted;
                break;
            case 122:
                str = "Heavy Rain";
                GlobalData.m_eCurrentWeather = WeatherType.Thunderstorm;
                break;
            case 160:
                str = "Lightning";
                GlobalData.m_eCurrentWeather = WeatherType.Thunderstorm;
                break;
            case 191:
                str = "Light Rain";
                GlobalData.m_eCurrentWeather = WeatherType.Rain;
                break;
            case 38:
                str = "Light Snow";
                GlobalData.m_eCurrentWeather = WeatherType.Rain;
                break;
            case 61:
                str = "Limited Visibility";
                GlobalData.m_eCurrentWeather = WeatherType.Overcasted;
                break;
            case 219:
                str = "Mostly Cloudly";
                GlobalData.m_eCurrentWeather = WeatherType.Cloudy;
                break;
            case 112:
                str = "Moderate Rain";
                GlobalData.m_eCurrentWeather = WeatherType.Rain;
                break;
            case 180:
                str = "Overcast";
                GlobalData.m_eCurrentWeather = WeatherType.Overcasted;
                break;
            case 210:
                str = "Partly Cloudly";
                GlobalData.m_eCurrentWeather = WeatherType.Cloudy;
                break;
            case 27:
                str = "Rain";
                GlobalData.m_eCurrentWeather = WeatherType.Rain;
                break;
            case 33:
                str = "Rain Snow";
                GlobalData.m_eCurrentWeather = WeatherType.Rain;
                break;
            case 240:
                str = "Showers";
                GlobalData.m_eCurrentWeather = WeatherType.Rain;
                break;
            case 68:
                str = "Snow";
                GlobalData.m_eCurrentWeather = WeatherType.Rain;
                break;
            case 128:
                str = "Sunny";
                GlobalData.m_eCurrentWeather = WeatherType.Clear;
                break;
            case 177:
                str = "Torrential Rain";
                GlobalData.m_eCurrentWeather = WeatherType.Thunderstorm;
                break;
            case 165:
                str = "Tropical Cyclone";
                GlobalData.m_eCurrentWeather = WeatherType.Thunderstorm;
                break;
            case 247:
                str = "Thunderstorm";
                GlobalData.m_eCurrentWeather = WeatherType.Thunderstorm;
                break;
            case 153:
                str = "Unstable";
                GlobalData.m_eCurrentWeather = WeatherType.Overcasted;
                break;
            case 244:
                str = "Windy";
                GlobalData.m_eCurrentWeather = WeatherType.Cloudy;
                break;
            case 28:
                str = "Wind & Rain";
                GlobalData.m_eCurrentWeather = WeatherType.Rain;
                break;
            case 4:
                str = "Wind & Snow";
                GlobalData.m_eCurrentWeather = WeatherType.Rain;
                break;
        }

        m_sCurrentWeather = str;
        m_iCurrentTemperature = temp;
        m_iCurrentHumidity = hum;
    }
    
    private bool AddHashID(int hash, string ID, int status)
    {
        // A hash already present is updated in place instead of being added again.
        for (int i = 0; i < m_HashList.Count; i++)
        {
            if (m_HashList[i].iHash == hash)
            {
                // Update if one is available already but content may have changed
                return UpdateHashID(hash, ID, status);
            }
        }
        
        HashID hid = new HashID();
        hid.sID = ID;
        hid.iHash = hash;
        hid.iStatus = status;
        
        m_HashList.Add(hid);
        
        return true;
    }
    
    private bool UpdateHashID(int hash, string id, int status)
    {
        for (int i = 0; i < m_HashList.Count; i++)
        {
            if (m_HashList[i].iHash == hash)
            {
                // List indexing returns a copy of the struct, so the copy is changed and written
                // back.
                HashID hid = m_HashList[i];
                hid.sID = id;
                hid.iStatus = status;                
                m_HashList[i] = hid;
                
                return true;
            }
        }
        
        return false;
    }
    
    private string GetHashID(int hash, ref int status)
    {
        // On a miss returns an empty string and leaves status untouched.
        for (int i = 0; i < m_HashList.Count; i++)
        {
            if (m_HashList[i].iHash == hash)
            {
                status = m_HashList[i].iStatus;
                return (m_HashList[i].sID);
            }
        }
        
        return string.Empty;
    }
    
    public void Stop()
    {
        // Clearing has to come first, since ClearAllData resets m_bStop to false.
        ClearAllData();
        
        m_bStop = true;
    }
}
