/*
 * Saves named foldout open or closed states in EditorPrefs under keys like
 * "ValreVio.UI.Foldout.Layers" for name "Layers", so they last across editor sessions.
 */
using UnityEditor;

namespace ValreVio
{
	public class CustomUIState
	{
		private static string GetEditorPrefsKey( string type, string name )
		{
			return "ValreVio.UI." + type + "." + name;
		}

		public static bool SetFoldout( string name, bool state )
		{
			EditorPrefs.SetBool( GetEditorPrefsKey( "Foldout", name ), state );
			return state;
		}

		public static bool GetFoldout( string name, bool defaultState )
		{
			string key = GetEditorPrefsKey( "Foldout", name );
			// A missing key is first stored with the default, so later reads return it until
			// SetFoldout changes it.
			if( !EditorPrefs.HasKey( key ) )
			{
				EditorPrefs.SetBool( key, defaultState );
			}
			return EditorPrefs.GetBool( key );
		}
	}
}
