using UnityEngine;
using UnityEditor;

namespace ValreVio
{
	/// <summary>
	/// The one ValreVio window; its menu item picks whether it draws the editor's Tools, Settings
	/// or About.
	/// </summary>
	public class InternalWindow : EditorWindow
	{
		private enum Page
		{
			Tools,
			Settings,
			About
		}

		private Page m_page = Page.Tools;

		/// <summary>
		/// The tools this window enabled; they are disabled again, saving their choices, when the
		/// window goes or the editor instance changes.
		/// </summary>
		private InternalTools m_tools;

		[MenuItem( "Window/ValreVio/Tools" )]
		public static void OpenTools()
		{
			Open( Page.Tools );
		}

		[MenuItem( "Window/ValreVio/Settings" )]
		public static void OpenSettings()
		{
			Open( Page.Settings );
		}

		[MenuItem( "Window/ValreVio/About" )]
		public static void OpenAbout()
		{
			Open( Page.About );
		}

		[MenuItem( "Assets/Create/ValreVio/Virtual Texture" )]
		public static void CreateVirtualTexture()
		{
			VirtualTextureEditorBase.CreateNewAsset();
		}

		private static void Open( Page page )
		{
			GetWindow<InternalWindow>( false, "ValreVio " + page ).m_page = page;
		}

		private void OnEnable()
		{
			if( InternalEditor.CheckInstance() )
			{
				m_tools = InternalEditor.Instance.Tools;
				m_tools.OnEnable();
			}
		}

		private void OnDisable()
		{
			if( m_tools != null )
				m_tools.OnDisable();
			m_tools = null;
		}

		private void OnGUI()
		{
			InternalEditor editor = InternalEditor.Instance;
			if( editor == null )
				return;

			// A new editor instance (after play mode) brings new tools, which load the choices
			// the old ones saved.
			if( m_tools != editor.Tools )
			{
				OnDisable();
				OnEnable();
			}

			if( m_page == Page.Tools )
				m_tools.OnGUI();
			else if( m_page == Page.Settings )
				editor.Settings.OnGUI();
			else
				editor.About.OnGUI();
		}
	}
}
