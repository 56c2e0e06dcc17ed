/*
 * Carries a loaded file's name, folder, size, content stream and origin back to callers.
 */
using System.IO;

namespace QUASAREL.Core
{
	public class FileInfo
	{
		public string Name { get; set; }
		public string Folder { get; set; }
		public int Size { get; set; }
		public Stream Stream { get; set; }
		public string Origin { get; set; }
	}
}
