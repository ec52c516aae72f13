/*
 * Records which ValreVio version an asset was built with and checks it against this code's
 * version, 2.0.0. Matches needs all three numbers to be equal, Supports needs only the major one,
 * and both reject null.
 */
using System;
using UnityEngine;

namespace ValreVio
{
	/// <summary>
	/// The ValreVio version an asset was built with.
	/// </summary>
	[Serializable]
	public class AssetVersion
	{
		[SerializeField] private int m_major;
		[SerializeField] private int m_minor;
		[SerializeField] private int m_release;

		public int Major { get { return m_major; } }
		public int Minor { get { return m_minor; } }
		public int Release { get { return m_release; } }

		// For deserialization.
		private AssetVersion()
		{
		}

		public AssetVersion(int major, int minor, int release)
		{
			m_major = major;
			m_minor = minor;
			m_release = release;
		}

		public override string ToString()
		{
			return m_major + "." + m_minor + "." + m_release;
		}
	}

	public static class VersionInfo
	{
		public const int Major = 2;
		public const int Minor = 0;
		public const int Release = 0;

		/// <summary>
		/// Builds a new AssetVersion on every read.
		/// </summary>
		public static AssetVersion Current { get { return new AssetVersion(Major, Minor, Release); } }

		public static bool Matches(AssetVersion version)
		{
			return version != null && version.Major == Major && version.Minor == Minor && version.Release == Release;
		}

		// Assets of the same major version need no rebuild.
		public static bool Supports(AssetVersion version)
		{
			// For example, 2.3.1 is supported but doesn't match, and 1.9.0 is neither.
			return version != null && version.Major == Major;
		}

		public static string StaticToString()
		{
			return Current.ToString();
		}
	}
}
