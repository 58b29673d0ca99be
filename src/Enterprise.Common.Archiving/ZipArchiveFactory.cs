/*
 * Opens a zip file for reading behind IArchive, so callers list its entries and close the file
 * through one disposable object. ZipFileArchive only forwards Entries and Dispose to the
 * ZipArchive it wraps.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace Enterprise.Common.Archiving
{
	public interface IArchiveFactory
	{
		IArchive OpenRead(string path);
	}

	public interface IArchive : IDisposable
	{
		IEnumerable<ZipArchiveEntry> Entries { get; }
	}

	public sealed class ZipArchiveFactory : IArchiveFactory
	{
		public IArchive OpenRead(string path)
		{
			return new ZipFileArchive(ZipFile.OpenRead(path));
		}

		private sealed class ZipFileArchive : IArchive
		{
			private readonly ZipArchive _archive;

			public ZipFileArchive(ZipArchive archive)
			{
				_archive = archive;
			}

			public IEnumerable<ZipArchiveEntry> Entries
			{
				get { return _archive.Entries; }
			}

			public void Dispose()
			{
				_archive.Dispose();
			}
		}
	}
}
