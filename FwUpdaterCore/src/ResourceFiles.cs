/*
 * A single shared instance writes byte arrays to files in the current working directory and
 * records each path, so RemoveUnpackedFiles can later delete them all and empty the record.
 */
using System.Collections.Generic;
using System.IO;

namespace FwUpdaterCore
{
	public class ResourceFiles
	{
		public List<string> sm_files = new List<string>();
		private ResourceFiles() { }
		public static ResourceFiles Instance { get; } = new ResourceFiles();
		public void UnpackFwFile(byte[] resource, string fwFileName)
		{ 
			string strDirPath = Directory.GetCurrentDirectory();
			SaveResourceToDisk(resource, strDirPath + "\\" + fwFileName);
		}

		public void RemoveUnpackedFiles()
		{ 

			foreach (string filename in sm_files)
			{
				File.Delete(filename);
			}
			sm_files.Clear();
		}


		private void SaveResourceToDisk(byte[] resource, string resourceFile)
		{
			// Deleting first lets FileMode.CreateNew succeed when the file already exists;
			// CreateNew would otherwise throw.
			File.Delete(resourceFile);
			using FileStream fs = new FileStream(resourceFile, FileMode.CreateNew, FileAccess.Write, FileShare.Write);
			fs.Write(resource, 0, resource.Length);
			fs.Close();

			sm_files.Add(resourceFile);
		}
	}
}
