/*
 * Before assets save, passes their paths to the editor instance if one exists; returning them
 * unchanged lets every save proceed.
 */
using UnityEngine;
using UnityEditor;

namespace ValreVio
{
	public sealed class IssueBuildCheck : AssetModificationProcessor
	{
		static string[] OnWillSaveAssets( string[] paths )
		{
			if( InternalEditor.Instance != null )
			{
				InternalEditor.Instance.IssueBuildCheck( paths );
			}
			return paths;
		}
	}
}
