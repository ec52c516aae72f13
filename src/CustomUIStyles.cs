/*
 * Builds one shared set of editor GUI styles and the label width in the static constructor, then
 * serves them through static getters that read that single instance. Each style copies a built-in
 * editor style or a named skin style and adjusts alignment, margins or font.
 */
using UnityEngine;
using UnityEditor;

namespace ValreVio
{
	public class CustomUIStyles
	{
		private static CustomUIStyles m_instance;
		/// <summary>
		/// Copied from EditorGUIUtility.labelWidth when styles are gathered, so it keeps that
		/// moment's value, not later changes.
		/// </summary>
		private float m_defaultLabelWidth;
		private GUIStyle m_layerTitleStyle;
		private GUIStyle m_smallTopLabelStyle;
		private GUIStyle m_titleBarStyle;
		private GUIStyle m_minusStyle;
		private GUIStyle m_plusStyle;
		private GUIStyle m_browseStyle;
		private GUIStyle m_subStyle;

		public static float DefaultLabelWidth { get { return m_instance.m_defaultLabelWidth; } }
		public static GUIStyle LayerTitleStyle { get { return m_instance.m_layerTitleStyle; } }
		public static GUIStyle SmallTopLabelStyle { get { return m_instance.m_smallTopLabelStyle; } }
		public static GUIStyle TitleBarStyle { get { return m_instance.m_titleBarStyle; } }
		public static GUIStyle MinusStyle { get { return m_instance.m_minusStyle; } }
		public static GUIStyle PlusStyle { get { return m_instance.m_plusStyle; } }
		public static GUIStyle BrowseStyle { get { return m_instance.m_browseStyle; } }
		public static GUIStyle SubStyle { get { return m_instance.m_subStyle; } }

		/// <summary>
		/// A static constructor runs once, before the first static member access, so the instance
		/// is ready when any getter reads it.
		/// </summary>
		static CustomUIStyles()
		{
			if ( m_instance == null )
			{
				m_instance = new CustomUIStyles();
				m_instance.GatherStyles();
			}
		}

		private void GatherStyles()
		{
			m_defaultLabelWidth = EditorGUIUtility.labelWidth;

			// Each style is built only while its field is null, so calling GatherStyles again
			// keeps existing styles.
			if ( m_layerTitleStyle == null )
			{
				m_layerTitleStyle = new GUIStyle( EditorStyles.miniBoldLabel );
				m_layerTitleStyle.alignment = TextAnchor.MiddleLeft;
				m_layerTitleStyle.margin = new RectOffset( 0, 0, 0, 0 );
			}

			if ( m_smallTopLabelStyle == null )
			{
				m_smallTopLabelStyle = new GUIStyle( EditorStyles.miniBoldLabel );
				m_smallTopLabelStyle.alignment = TextAnchor.MiddleLeft;
				m_smallTopLabelStyle.margin = new RectOffset( 0, 0, 2, 0 );
			}

			if ( m_titleBarStyle == null )
			{
				m_titleBarStyle = new GUIStyle( EditorStyles.foldout );
				m_titleBarStyle.alignment = TextAnchor.MiddleLeft;
				m_titleBarStyle.fontStyle = FontStyle.Bold;
			}

			if ( m_minusStyle == null )
			{
				// Copied by name from the current GUI skin rather than from an EditorStyles
				// member.
				m_minusStyle = new GUIStyle( "OL Minus" );
				m_minusStyle.margin.top = 2;
			}

			if ( m_plusStyle == null )
			{
				m_plusStyle = new GUIStyle( "OL Plus" );
				m_plusStyle.margin.top = 2;
			}

			if ( m_browseStyle == null )
			{
				m_browseStyle = new GUIStyle( EditorStyles.miniButton );
				m_browseStyle.margin.top = 1;
			}

			if ( m_subStyle == null )
			{
				m_subStyle = new GUIStyle( EditorStyles.toggle );
				m_subStyle.margin.top = 1;
			}
		}
	}
}
