using System;
using System.Collections.Generic;

namespace ValreVio
{
	/// <summary>
	/// The combos of a virtual texture: current ones, and those added and removed by the last
	/// Update.
	/// </summary>
	[Serializable]
	public class TextureCollection
	{
		public List<TextureCombo> m_current;
		public List<TextureCombo> m_added = new List<TextureCombo>();
		public List<TextureCombo> m_removed = new List<TextureCombo>();

		// For deserialization.
		private TextureCollection()
		{
		}

		public TextureCollection(List<TextureCombo> current)
		{
			m_current = new List<TextureCombo>(current);
		}

		/// <summary>
		/// Makes the given combos current: combos not current before are added, current ones no
		/// longer given are removed.
		/// </summary>
		public void Update(Dictionary<string, TextureCombo> combos)
		{
			var previous = new HashSet<TextureCombo>(m_current);
			var present = new HashSet<TextureCombo>(combos.Values);

			m_added.Clear();
			m_removed.Clear();

			foreach (var combo in m_current)
			{
				if (!present.Contains(combo))
					m_removed.Add(combo);
			}

			foreach (var combo in combos.Values)
			{
				if (!previous.Contains(combo))
					m_added.Add(combo);
			}

			m_current = new List<TextureCombo>(combos.Values);
		}

		public int GetCurrentMaterialCount()
		{
			int count = 0;
			foreach (var combo in m_current)
				count += combo.m_materials.Count;
			return count;
		}
	}
}
