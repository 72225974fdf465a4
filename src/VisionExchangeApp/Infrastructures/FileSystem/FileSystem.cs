/*
 * Maps config and download locations under the user's documents folder to file and folder objects
 * that read and write there, creating missing directories and files before writing.
 */
using System;
using System.IO;

namespace VisionExchangeApp.Infrastructures.FileSystem
{
    public class FileSystem : IFileSystem
    {
        public IFile GetConfigFile()
        {
            return new File($"{System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments)}/Library/VisionExchangeApp/Config/Config.json");
        }

        public IFolder GetDownloadFolder()
        {
            return new Folder($"{System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments)}/Library/VisionExchangeApp/Downlodad");
        }
    }

    public class Folder : IFolder
    {
        private string _path;

        public Folder(string path)
        {
            _path = path;
        }

        public void Save(Stream stream, string name)
        {
            // CreateDirectory does nothing when the folder exists, and FileMode.Create replaces
            // any file of the same name.
            Directory.CreateDirectory(_path);

            using var file = new FileStream(Path.Combine(_path, name), FileMode.Create);
            // Copies from the stream's current position to its end.
            stream.CopyTo(file);
        }
    }

    public class File : IFile
    {
        private string _path;

        public File(string path)
        {
            _path = path;
        }

        public string Load()
        {
            // Throws if the file does not exist, since nothing on the load path creates it.
            return System.IO.File.ReadAllText(_path);
        }

        public void Save(string text)
        {
            EnsureFile();

            System.IO.File.WriteAllText(_path, text);
        }

        public void Save(Stream stream)
        {
            EnsureFile();

            using var file = new FileStream(_path, FileMode.Create);
            stream.CopyTo(file);
        }

        /// <summary>
        /// Creates the parent directory and an empty file if either is missing; Close releases the
        /// handle from File.Create so the following write can open the path.
        /// </summary>
        private void EnsureFile()
        {
            if (!Directory.Exists(Path.GetDirectoryName(_path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
            }

            if (!System.IO.File.Exists(_path))
            {
                System.IO.File.Create(_path).Close();
            }
        }
    }
}
