/*
 * Abstracts a config file, read as text and written as text or a stream, and a download folder
 * that stores named streams.
 */
using System.IO;

namespace VisionExchangeApp.Infrastructures.FileSystem
{
    public interface IFileSystem
    {
        IFile GetConfigFile();
        IFolder GetDownloadFolder();
    }

    public interface IFile
    {
        string Load();
        void Save(string text);
        void Save(Stream stream);
    }

    public interface IFolder
    {
        void Save(Stream stream, string name);
    }
}
