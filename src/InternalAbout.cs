/*
 * Draws the About page: the product name in bold and the current version.
 */
using UnityEngine;
using UnityEditor;

namespace ValreVio
{
	public class InternalAbout
	{
		public void OnGUI ()
		{
			GUILayout.Space(10);
			GUILayout.Label("ValreVio", EditorStyles.boldLabel);
			GUILayout.Label("Version " + VersionInfo.StaticToString(), EditorStyles.label);
		}
	}
}
