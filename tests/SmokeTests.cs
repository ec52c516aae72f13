using System.IO;
using Xunit;

namespace ValreVio.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void EditorLoadHashesImages()
		{
			using (Project p = new Project("Assets/Textures/a.png:32x32", "Assets/Textures/b.png:64x32"))
			{
				string output = p.Run();
				string cache = File.ReadAllText(p["Library/AmplifyCache/assetmonitorcache.db"]);
				Assert.Contains("Assets/Textures/a.png", cache);
				Assert.Contains("Assets/Textures/b.png", cache);
			}
		}
	}
}
