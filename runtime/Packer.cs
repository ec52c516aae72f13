using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValreVio
{
	/// <summary>
	/// Places combos in the virtual texture in whole tiles. A combo takes its size rounded up to
	/// whole tiles plus one border tile on every side. Combos placed since the last Reset keep their
	/// place; the others go where a skyline over the tile columns is lowest (then leftmost).
	/// </summary>
	[Serializable]
	public class Packer
	{
		[SerializeField] private VirtualTextureBase m_asset;
		[SerializeField] private int m_round;

		// For deserialization.
		private Packer()
		{
		}

		public Packer(VirtualTextureBase asset)
		{
			m_asset = asset;
		}

		/// <summary>
		/// Forgets every place.
		/// </summary>
		public void Reset(VirtualTextureBase asset)
		{
			m_asset = asset;
			m_round++;
		}

		/// <summary>
		/// Places every current combo that has no place yet and queues it as added, since its pages
		/// must be built. Returns false when one doesn't fit.
		/// </summary>
		public bool Pack(TextureCollection collection)
		{
			int tileSize = m_asset.TileSize;
			int tableSize = m_asset.PageTableSize;
			// skyline[x]: the first free tile row of column x below every placed combo.
			var skyline = new int[tableSize];
			var pending = new List<TextureCombo>();

			foreach (var combo in collection.m_current)
			{
				if (combo.m_packRound == m_round)
				{
					for (int x = combo.m_tileLeft; x <= combo.m_tileRight; x++)
						skyline[x] = Math.Max(skyline[x], combo.m_tileBottom + 1);
				}
				else
				{
					pending.Add(combo);
				}
			}

			// Tallest first, then widest, so rows fill evenly.
			pending.Sort((a, b) => a.ComboHeight != b.ComboHeight ? b.ComboHeight.CompareTo(a.ComboHeight) : b.ComboWidth.CompareTo(a.ComboWidth));

			foreach (var combo in pending)
			{
				int width = (combo.ComboWidth + tileSize - 1) / tileSize + 2;
				int height = (combo.ComboHeight + tileSize - 1) / tileSize + 2;

				int bestX = -1;
				int bestY = tableSize;
				for (int x = 0; x + width <= tableSize; x++)
				{
					int y = 0;
					for (int i = x; i < x + width; i++)
						y = Math.Max(y, skyline[i]);

					if (y < bestY && y + height <= tableSize)
					{
						bestX = x;
						bestY = y;
					}
				}

				if (bestX < 0)
					return false;

				for (int i = bestX; i < bestX + width; i++)
					skyline[i] = bestY + height;

				combo.m_tileLeft = bestX;
				combo.m_tileTop = bestY;
				combo.m_tileRight = bestX + width - 1;
				combo.m_tileBottom = bestY + height - 1;
				combo.m_packedRect = new Rectangle(bestX * tileSize, bestY * tileSize, width * tileSize, height * tileSize);
				combo.m_packRound = m_round;

				if (!collection.m_added.Contains(combo))
					collection.m_added.Add(combo);
			}

			return true;
		}
	}
}
