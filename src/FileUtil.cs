/*
 * Editor file helpers: a file's CRC-32, a chunked copy behind a cancelable progress bar, and the
 * deployment of an asset's page file, either as it is or optimized down to the pages its table
 * still points at.
 */
using System.IO;

namespace ValreVio
{
	public static class FileUtil
	{
		private const int ChunkSize = 1 << 20;
		private const int RecordLength = 16;

		private static uint[] m_crcTable = MakeCRCTable();

		private static uint[] MakeCRCTable()
		{
			uint[] table = new uint[ 256 ];
			for( uint i = 0; i < 256; i++ )
			{
				uint c = i;
				for( int k = 0; k < 8; k++ )
					c = ( ( c & 1 ) != 0 ) ? ( 0xEDB88320u ^ ( c >> 1 ) ) : ( c >> 1 );
				table[ i ] = c;
			}
			return table;
		}

		// CRC-32 (IEEE) over the whole file.
		public static long CRC32( string path )
		{
			uint crc = 0xFFFFFFFFu;
			foreach( byte b in File.ReadAllBytes( path ) )
				crc = m_crcTable[ ( crc ^ b ) & 0xFF ] ^ ( crc >> 8 );
			return ~crc;
		}

		/// <summary>
		/// Copies in chunks, reading the next chunk while the last one is written. True only when
		/// the whole file was copied; a cancel leaves the partial target for the caller.
		/// </summary>
		public static bool CopyWithProgress( string source, string target, string title )
		{
			ProgressBar progressBar = new ProgressBar();
			progressBar.Open( title, "Please wait...", 0 );
			try
			{
				using( FileStream input = new FileStream( source, FileMode.Open, FileAccess.Read ) )
				using( FileStream output = new FileStream( target, FileMode.Create, FileAccess.Write ) )
				{
					long length = input.Length;
					long copied = 0;
					bool canceled = false;
					byte[] chunk = new byte[ ChunkSize ];
					byte[] ahead = new byte[ ChunkSize ];
					AsyncRead read = new AsyncRead( input, ahead, 0, ChunkSize );
					// Every read started is ended by the loop's step, even after a cancel, before
					// the streams close.
					for( int count = read.EndRead(); count > 0 && !canceled; count = read.EndRead() )
					{
						byte[] swap = chunk;
						chunk = ahead;
						ahead = swap;
						read = new AsyncRead( input, ahead, 0, ChunkSize );
						output.Write( chunk, 0, count );
						copied += count;
						progressBar.Update( "Copying.....  " + Path.GetFileName( source ), (float)copied / length, ref canceled );
					}
					return copied == length;
				}
			}
			finally
			{
				progressBar.Close();
			}
		}

		public static bool Deploy( string title, VirtualTextureBase asset, string target )
		{
			if( !asset.PageFile.IsCreated() )
				return false;

			return CopyWithProgress( asset.PageFile.GetFullPath(), target, title );
		}

		/// <summary>
		/// Writes the header with the table renumbered and only the records it points at,
		/// contiguous and in table order, so the dead space of removed pages is left behind.
		/// </summary>
		public static bool DeployOptimized( string title, VirtualTextureBase asset, string target )
		{
			if( !asset.PageFile.IsCreated() )
				return false;

			ProgressBar progressBar = new ProgressBar();
			progressBar.Open( title, "Please wait...", 0 );
			bool canceled = false;
			try
			{
				using( BinaryReader reader = new BinaryReader( File.OpenRead( asset.PageFile.GetFullPath() ) ) )
				using( BinaryWriter writer = new BinaryWriter( File.Create( target ) ) )
				{
					// Magic, signature and page count are kept as they are.
					writer.Write( reader.ReadBytes( PageFile.TableOffset - 4 ) );
					uint count = reader.ReadUInt32();
					writer.Write( count );

					uint[] table = new uint[ count ];
					uint next = 0;
					for( int i = 0; i < count; i++ )
					{
						table[ i ] = reader.ReadUInt32();
						writer.Write( ( table[ i ] == 0 ) ? 0u : ++next );
					}

					long headerLength = PageFile.TableOffset + 4L * count;
					for( int i = 0; i < count && !canceled; i++ )
					{
						if( table[ i ] != 0 )
						{
							reader.BaseStream.Position = headerLength + ( table[ i ] - 1L ) * RecordLength;
							writer.Write( reader.ReadBytes( RecordLength ) );
						}
						if( ( i & 0xFFF ) == 0 )
							progressBar.Update( "Pages.....  " + i + " of " + count, (float)i / count, ref canceled );
					}
				}
			}
			finally
			{
				progressBar.Close();
			}
			return !canceled;
		}
	}
}
