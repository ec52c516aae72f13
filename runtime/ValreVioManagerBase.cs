using System.Collections.Generic;
using UnityEngine;

namespace ValreVio
{
	/// <summary>
	/// The scene's ValreVio manager: the virtual textures it serves and the editor's placeholders.
	/// Instance is set when the component is enabled and kept while it is disabled.
	/// </summary>
	[ExecuteInEditMode]
	public partial class ValreVioManagerBase : MonoBehaviour
	{
		private static ValreVioManagerBase m_instance;

		public List<VirtualTextureBase> VirtualTextures = new List<VirtualTextureBase>();

		public Texture2D m_emptyPageTable;
		public TextAsset m_dummyAsset;

		public static ValreVioManagerBase Instance { get { return m_instance; } }

		public bool EnabledAndActive { get { return enabled && gameObject.activeInHierarchy; } }

		private void OnEnable()
		{
			m_instance = this;
		}
	}
}
