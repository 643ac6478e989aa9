namespace SimpleJSON
{
	/// <summary>
	/// What a read of a missing child returns. It has no value; once something is assigned to it
	/// (a value, a keyed child or an indexed child) it attaches the new node to its parent.
	/// </summary>
	public class JSONLazyCreator : JSONNode
	{
		private JSONNode m_Parent;
		private string m_Key;

		public JSONLazyCreator(JSONNode aParent, string aKey)
		{
			m_Parent = aParent;
			m_Key = aKey;
		}

		public override string Value
		{
			set { m_Parent.Add(m_Key, new JSONData(value)); }
		}

		/// <summary>Attaches an object (named child) or an array (no key) to the parent and adds aItem to it.</summary>
		public override void Add(string aKey, JSONNode aItem)
		{
			JSONNode node = aKey == null ? (JSONNode)new JSONArray() : new JSONClass();
			m_Parent.Add(m_Key, node);
			node.Add(aKey, aItem);
		}
	}
}
