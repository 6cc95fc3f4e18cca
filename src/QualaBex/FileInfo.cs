/*
 * Holds one listed entry's name, folder flag, size and modification time.
 */
using System;

namespace QualaBex
{
	internal class FileInfo
	{
        public string name;
        public bool isFolder;
        public long size;
        public DateTime? lastModified;
	}
}
