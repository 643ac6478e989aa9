/*
 * Stores a JSON leaf value as text. The number and bool constructors store it through the JSONNode
 * As setters, and Serialize picks a binary tag by checking which typed form gives back the same
 * text.
 */
using System.IO;

namespace SimpleJSON
{
	public class JSONData : JSONNode
	{
		private string m_Data;
		
		public JSONData(string aData)
        {
            m_Data = aData;
        }
        public JSONData(float aData)
        {
            AsFloat = aData;
        }
        public JSONData(double aData)
        {
            AsDouble = aData;
        }
        public JSONData(bool aData)
        {
            AsBool = aData;
        }
        public JSONData(int aData)
        {
            AsInt = aData;
        }
		
		public override string Value
		{
			get
			{
				return m_Data;
			}
			set
			{
				m_Data = value;
			}
		}
		
		public override string ToString ()
        {
            return "\"" + JSONNode.Escape(m_Data) + "\"";
		}

		/// <summary>
		/// The prefix is not used, so a value prints on one line either way.
		/// </summary>
		public override string ToString (string aPrefix)
        {
			return "\"" + JSONNode.Escape(m_Data) + "\"";
		}

		public override void Serialize (System.IO.BinaryWriter aWriter)
        {
            JSONData tmp = new JSONData(string.Empty);
			tmp.AsInt = AsInt;
			// The probes run in order: int, float, double, bool. The first one whose setter writes
			// back exactly the stored text decides the tag. If none matches, the raw string is
			// written.
			if (tmp.m_Data == m_Data)
            {
				aWriter.Write((byte)JSONBinaryTag.IntValue);
				aWriter.Write(AsInt);
				return;
			}
			tmp.AsFloat = AsFloat;
			if (tmp.m_Data == m_Data)
            {
				aWriter.Write((byte)JSONBinaryTag.FloatValue);
				aWriter.Write(AsFloat);
				return;
			}
			tmp.AsDouble = AsDouble;
			if (tmp.m_Data == m_Data)
            {
				aWriter.Write((byte)JSONBinaryTag.DoubleValue);
				aWriter.Write(AsDouble);
				return;
			}
			tmp.AsBool = AsBool;
			if (tmp.m_Data == m_Data) {
				aWriter.Write((byte)JSONBinaryTag.BoolValue);
				aWriter.Write(AsBool);
				return;
			}
			aWriter.Write((byte)JSONBinaryTag.Value);
			aWriter.Write(m_Data);
		}
	}
}
