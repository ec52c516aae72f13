/*
 * Persists a table of image asset GUIDs, checksums and write times, keyed by path, to a binary
 * file in the editor cache directory. Start loads the file and reconciles it with the project: it
 * adds new images, rehashes those whose write time changed and drops paths that no longer exist.
 * It then saves the table again, and Stop saves it once more. AssetMonitor keeps the table current
 * between those points through Add, Remove, Change, Move and Fetch. A missing file, or one with another
 * signature, is ignored, so every image is hashed behind a progress bar.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEditor;

namespace ValreVio
{
	//
	// The purpose of this class is to cache information about assets
	// between sessions, greatly reducing initialization time
	//
	public sealed class AssetMonitorCache
	{
		/// <summary>
		/// Written first in the file and checked on load; a mismatch discards the whole file.
		/// </summary>
		private const string Signature = "{DA430773-302A-4739-BF48-249B87E4C97A}";
		private const string Filename = "assetmonitorcache.db";

		private Dictionary<string, Entry> m_entries = new Dictionary<string, Entry>();

		private ProgressBar m_progressBar;
		private int m_lastStep;

		public void Start()
		{
			ImportDB();
			UpdateDB();
			ExportDB();
		}

		public void Stop()
		{
			ExportDB();
		}

		// Import from disk
		private void ImportDB()
		{
			FileStream fileStream = null;
			try
			{
				// Layout: the signature string and the entry count as Int32, then for each entry
				// the path and GUID as length-prefixed strings and the checksum and timestamp as
				// Int64, matching ExportDB. Any failure is swallowed, and entries read before it
				// are kept; the file is closed either way.
				fileStream = new FileStream( InternalEditor.AmplifyCachePath + Filename, FileMode.Open, FileAccess.Read );
				BinaryReader reader = new BinaryReader( fileStream );
				if( reader.ReadString() != Signature )
				{
					throw ( new System.Exception() );
				}

				int count = reader.ReadInt32();
				// A negative count or int.MaxValue is rejected before any entry is read.
				if( count < 0 || count == int.MaxValue )
				{
					throw ( new System.Exception() );
				}

				for( int i = 0; i < count; i++ )
				{
					string path = reader.ReadString();
					string guid = reader.ReadString();
					long crc = reader.ReadInt64();
					long timeStamp = reader.ReadInt64();

					// A later duplicate of a path replaces the earlier one, because Add assigns by
					// key.
					Add( path, guid, crc, timeStamp );
				}
			}
			catch( System.Exception ) { }
			finally
			{
				if( fileStream != null )
					fileStream.Close();
			}
		}

		// Export to disk
		private void ExportDB()
		{
			try
			{
				// Ensure the target directory exists
				if( !Directory.Exists( InternalEditor.AmplifyCachePath ) )
				{
					Directory.CreateDirectory( InternalEditor.AmplifyCachePath );
				}

				// FileMode.Create truncates any existing file, so it holds exactly the current
				// table.
				FileStream fileStream = new FileStream( InternalEditor.AmplifyCachePath + Filename, FileMode.Create, FileAccess.Write );
				BinaryWriter writer = new BinaryWriter( fileStream );
				writer.Write( Signature );

				writer.Write( m_entries.Count );
				foreach( KeyValuePair<string, Entry> entry in m_entries )
				{
					Entry value = entry.Value;
					writer.Write( value.Path );
					writer.Write( value.GUID );
					writer.Write( value.CRC );
					writer.Write( value.TimeStamp );
				}

				writer.Close();
				fileStream.Close();
			}
			catch( System.Exception )
			{
				Debug.LogError( "[ValreVio] Failed exporting asset monitor cache." );
			}
		}

		internal void Add( string path )
		{
			string guid = AssetDatabase.AssetPathToGUID( path );
			long crc = FileUtil.CRC32( path );
			// The timestamp is the last write time as a Windows file time; UpdateDB compares it to
			// spot changed files.
			long timeStamp = File.GetLastWriteTime( path ).ToFileTime();
			Add( path, guid, crc, timeStamp );
		}

		internal void Add( string path, string guid, long crc, long timeStamp )
		{
			Entry entry = new Entry( path, guid, crc, timeStamp );
			m_entries[ path ] = entry;
		}

		internal void Remove( string path )
		{
			if( m_entries.ContainsKey( path ) )
			{
				m_entries.Remove( path );
			}
		}

		internal void Change( string path )
		{
			Remove( path );
			// Recomputes GUID, checksum and timestamp from the file.
			Add( path );
		}

		internal void Move( string path, string newPath )
		{
			Entry entry = null;
			if( m_entries.TryGetValue( path, out entry ) )
			{
				// Only the path, GUID and timestamp are refreshed; the checksum is kept. The
				// entry is re-keyed, so Fetch finds it under the new path.
				entry.Move( newPath );
				m_entries.Remove( path );
				m_entries[ newPath ] = entry;
			}
		}

		private void ResetProgressBar()
		{
			m_progressBar = new ProgressBar();
			m_progressBar.Open( "ValreVio - Asset Monitor Cache", "Please wait...", 0.0f, false );
			m_lastStep = 0;
		}

		private void CloseProgressBar()
		{
			m_progressBar.Close();
		}

		private void UpdateProgressBar( string text, float progress )
		{
			// Progress is scaled to thousandths and the bar redraws only when that rounded value
			// grows, so there are at most 1000 redraws: with 5000 files, about every fifth file.
			int thisStep = Mathf.RoundToInt( progress * 1000.0f );
			if( thisStep > m_lastStep )
			{
				m_progressBar.Update( text, progress );
				m_lastStep = thisStep;
			}
		}

		// Try to load the database to a register list, then update it
		private void UpdateDB()
		{
			// Copy all asset paths, filtered and converted to an array
			string[] allAssets = AssetDatabase.GetAllAssetPaths()
				.Where( c => AssetMonitor.CheckImageSupport( c ) )
				.ToArray();

			// Make a local register list for asset entries
			Dictionary<string, object> localEntries = new Dictionary<string, object>();
			List<string> toAddEntries = new List<string>();
			List<string> toChangeEntries = new List<string>();

			for( int i = 0; i < allAssets.Length; i++ )
			{
				string asset = allAssets[ i ];

				// Lookup the asset entry
				Entry entry = null;
				if( !m_entries.TryGetValue( asset, out entry ) )
				{
					// If not found, prepare to add entry
					toAddEntries.Add( asset );
				}
				else
				{
					// If found, check timestamp and prepare to change entry if outdated
					long timeStamp = File.GetLastWriteTime( asset ).ToFileTime();
					// Only the write time is compared; an unchanged time reuses the cached
					// checksum without reading the file.
					if( entry.TimeStamp != timeStamp )
					{
						toChangeEntries.Add( asset );
					}
				}

				// Always register
				localEntries.Add( asset, null );
			}

			// Find all entries not registered locally
			List<string> toRemove = m_entries.Keys.ToList();
			// Keys were copied into a list first because Remove changes the dictionary during this
			// scan.
			for( int i = 0; i < toRemove.Count; i++ )
			{
				string path = toRemove[ i ];
				if( !localEntries.ContainsKey( path ) )
				{
					// Entry is not registered locally, remove it
					Remove( path );
				}
			}

			// Process entries to add and change

			int step = 1;
			// Steps run from 1 across both lists, so progress reaches 1.0 on the last file.
			int totalSteps = toAddEntries.Count + toChangeEntries.Count;
			if( totalSteps > 0 )
			{
				ResetProgressBar();

				try
				{
					for( int i = 0; i < toAddEntries.Count; i++ )
					{
						string path = toAddEntries[ i ];
						Add( path );
						UpdateProgressBar( "Hashing.....  " + step + " of " + totalSteps + "   " + Path.GetFileName( path ), (float)step / totalSteps );
						step++;
					}

					for( int i = 0; i < toChangeEntries.Count; i++ )
					{
						string path = toChangeEntries[ i ];
						Change( path );
						UpdateProgressBar( "Hashing.....  " + step + " of " + totalSteps + "   " + Path.GetFileName( path ), (float)step / totalSteps );
						step++;
					}
				}
				catch( System.Exception e )
				{
					// An exception stops the remaining adds and changes; entries processed so far
					// stay, and finally always closes the bar.
					Debug.LogError( e );
				}
				finally
				{
					CloseProgressBar();
				}
			}
		}

		// Fetch an entry by path
		public Entry Fetch( string path )
		{
			Entry entry = null;
			m_entries.TryGetValue( path, out entry );
			// Returns null when the path is not cached.
			return entry;
		}

		// Entry
		public class Entry
		{
			protected string m_path = "";
			protected string m_guid = "";
			protected long m_crc;
			protected long m_timeStamp;

			public string Path { get { return m_path; } }
			public string GUID { get { return m_guid; } }
			public long CRC { get { return m_crc; } }
			public long TimeStamp { get { return m_timeStamp; } }

			public Entry( string path, string guid, long crc, long timeStamp )
			{
				m_path = path;
				m_guid = guid;
				m_crc = crc;
				m_timeStamp = timeStamp;
			}

			public void Move( string path )
			{
				m_path = path;
				m_guid = AssetDatabase.AssetPathToGUID( path );
				m_timeStamp = File.GetLastWriteTime( path ).ToFileTime();
			}
		}
	}
}
