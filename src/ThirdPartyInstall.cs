/*
 * Tells whether the ValreVio integration for a third-party shader framework is installed. An
 * integration is installed when a folder named for it lies under Assets/ValreVio/; its package is
 * the file under Assets/ValreVio/ named for it with the .unitypackage extension, e.g.
 * "Assets/ValreVio/Integrations/Alloy3.unitypackage".
 */
using System.IO;
using System.Linq;

public static class ThirdPartyInstall
{
	public enum ThirdPartyDependency
	{
		Alloy3,
		UBER,
		Lux,
		Skyshop
	}

	// False only when the integration is missing and the project holds its package, whose path
	// is then given out.
	public static bool CheckDependency( string[] paths, ThirdPartyDependency dependency, out string packagePath )
	{
		string name = dependency.ToString();
		string[] ours = paths.Where( p => p.StartsWith( "Assets/ValreVio/" ) ).ToArray();
		packagePath = ours.FirstOrDefault( p => Path.GetFileName( p ) == name + ".unitypackage" );
		bool installed = ours.Any( p => p.Split( '/' ).Contains( name ) );
		return installed || packagePath == null;
	}
}
