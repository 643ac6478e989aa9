using System.Collections.Generic;
using System.IO;

namespace SimpleJSON
{
	/// <summary>
	/// JSON object: children in insertion order, reachable by key and by position.
	/// </summary>
	public class JSONClass : JSONNode
	{
		private List<string> m_Keys = new List<string>();
		private List<JSONNode> m_Nodes = new List<JSONNode>();

		public override JSONNode this[string aKey]
		{
			get
			{
				int index = m_Keys.IndexOf(aKey);
				return index < 0 ? new JSONLazyCreator(this, aKey) : m_Nodes[index];
			}
		}

		public override JSONNode this[int aIndex]
		{
			get
			{
				return aIndex < 0 || aIndex >= m_Nodes.Count ? new JSONLazyCreator(this, null) : m_Nodes[aIndex];
			}
			set
			{
				if (aIndex < 0 || aIndex >= m_Nodes.Count)
					Add(null, value);
				else
					m_Nodes[aIndex] = value;
			}
		}

		public override int Count
		{
			get { return m_Nodes.Count; }
		}

		public override IEnumerable<JSONNode> Childs
		{
			get
			{
				foreach (JSONNode node in m_Nodes)
					yield return node;
			}
		}

		public override bool HasKey(string aKey, out int aIndex)
		{
			aIndex = m_Keys.IndexOf(aKey);
			return aIndex >= 0;
		}

		/// <summary>Adds the child under aKey, or replaces the child already stored under it.</summary>
		public override void Add(string aKey, JSONNode aItem)
		{
			int index = aKey == null ? -1 : m_Keys.IndexOf(aKey);
			if (index >= 0)
			{
				m_Nodes[index] = aItem;
			}
			else
			{
				m_Keys.Add(aKey);
				m_Nodes.Add(aItem);
			}
		}

		public override JSONNode Remove(JSONNode aNode)
		{
			int index = m_Nodes.IndexOf(aNode);
			if (index < 0)
				return null;
			m_Keys.RemoveAt(index);
			m_Nodes.RemoveAt(index);
			return aNode;
		}

		public override string ToString(string aPrefix)
		{
			List<string> items = new List<string>();
			for (int i = 0; i < m_Nodes.Count; i++)
				items.Add("\"" + Escape(m_Keys[i] ?? string.Empty) + "\":" + m_Nodes[i].ToString(aPrefix));
			return "{" + string.Join(",", items) + "}";
		}

		public override void Serialize(BinaryWriter aWriter)
		{
			aWriter.Write((byte)JSONBinaryTag.Class);
			aWriter.Write(m_Nodes.Count);
			for (int i = 0; i < m_Nodes.Count; i++)
			{
				aWriter.Write(m_Keys[i] ?? string.Empty);
				m_Nodes[i].Serialize(aWriter);
			}
		}
	}
}
