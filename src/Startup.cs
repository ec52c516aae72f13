/*
 * Unity runs this static constructor when the editor loads, calling InternalEditor.CheckInstance.
 */
using UnityEngine;
using UnityEditor;

namespace ValreVio
{
	[InitializeOnLoad]
	public class Startup
	{
		static Startup()
		{
			InternalEditor.CheckInstance();
		}
	}
}
