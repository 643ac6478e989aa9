using System.Collections.Generic;
using System.IO;

namespace SimpleJSON
{
	/// <summary>
	/// JSON array: children by position; a key given to Add is ignored.
	/// </summary>
	public class JSONArray : JSONNode
	{
		private List<JSONNode> m_List = new List<JSONNode>();

		public override JSONNode this[int aIndex]
		{
			get
			{
				return aIndex < 0 || aIndex >= m_List.Count ? new JSONLazyCreator(this, null) : m_List[aIndex];
			}
			set
			{
				if (aIndex < 0 || aIndex >= m_List.Count)
					m_List.Add(value);
				else
					m_List[aIndex] = value;
			}
		}

		public override int Count
		{
			get { return m_List.Count; }
		}

		public override IEnumerable<JSONNode> Childs
		{
			get
			{
				foreach (JSONNode node in m_List)
					yield return node;
			}
		}

		public override void Add(string aKey, JSONNode aItem)
		{
			m_List.Add(aItem);
		}

		public override JSONNode Remove(JSONNode aNode)
		{
			return m_List.Remove(aNode) ? aNode : null;
		}

		public override string ToString(string aPrefix)
		{
			List<string> items = new List<string>();
			foreach (JSONNode node in m_List)
				items.Add(node.ToString(aPrefix));
			return "[" + string.Join(",", items) + "]";
		}

		public override void Serialize(BinaryWriter aWriter)
		{
			aWriter.Write((byte)JSONBinaryTag.Array);
			aWriter.Write(m_List.Count);
			foreach (JSONNode node in m_List)
				node.Serialize(aWriter);
		}
	}
}
