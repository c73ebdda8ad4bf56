/*
 * Keeps one audiobook's audio file paths, the index and offset reached in them, its title, artist
 * and cover image, and stores all of it as XML in a single file under the user's application-data
 * folder. BuildNewList expands the given paths into files, and Create keeps the audio files in
 * FileSorter order, takes an image file as cover and reads title and artist from the first audio
 * file through DetectMediaInfo; Save then writes the result. Load and Save share one path from
 * GetFileName, so each new list replaces the one saved before. File kinds come from the MIME
 * content type registered in the Windows registry for the file extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace AudiobookPlayer.Code
{
    /// <summary>
    /// Represents list of files in the audiobook, and current position in it
    /// </summary>
    public class AudiobookList
    {
        #region Data

        /// <summary>
        /// Position in the file currently played. Resets if the current file changes
        /// </summary>
        public double Position;
        /// <summary>
        /// Index of the file currently played
        /// </summary>
        public int FileIndex;
        /// <summary>
        /// Audiobook Author
        /// </summary>
        public string Artist = string.Empty;
        /// <summary>
        /// Audiobook title
        /// </summary>
        public string Title = string.Empty;
        /// <summary>
        /// Name of a file containing cover art
        /// </summary>
        public string CoverArtFile;
        /// <summary>
        /// List of filenames assigned to the current audiobook.
        /// </summary>
        public List<string> FileList;
        

        #endregion

        #region Serialization

        /// <summary>
        /// Reload audiobook information from the file, or null if file doesn't exists or have wrong content
        /// </summary>
        /// <returns>AudiobookList or null</returns>
        public static AudiobookList Load()
        {
            AudiobookList list;
            string fileName = GetFileName();
            try
            {
                // XmlSerializer reads and writes every public field, so a new public field also
                // becomes part of the saved file.
                XmlSerializer serializer = new XmlSerializer(typeof(AudiobookList));
                using (FileStream reader = new FileStream(fileName, FileMode.Open))
                {
                    list = (AudiobookList)serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                // A missing file, malformed XML or denied access all end here, and callers treat
                // null as having no saved audiobook.
                return null;
            }
            return list;
        }


        /// <summary>
        /// Save audiobook position information to the file
        /// </summary>
        public static void Save(AudiobookList list)
        {
            string fileName = GetFileName();
            // Any exception in this block is dropped, so a failed save gives the caller no signal.
            try
            {
                string foldername = Path.GetDirectoryName(fileName);
                // Needed on the first save, when the application folder may not exist yet; it does
                // nothing if the folder is already there.
                Directory.CreateDirectory(foldername);

                XmlSerializer serializer = new XmlSerializer(typeof(AudiobookList));
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                using (FileStream writer = new FileStream(fileName, FileMode.Create))
                {
                    serializer.Serialize(writer, list);
                }

            }
            catch (Exception)
            {
                
            }            
        }

        /// <summary>
        /// Create new audiobook List from the list of filenames, and save it on the disk       
        /// </summary>
        /// <param name="filenames">Collection of filenames of files/directories</param>
        /// <returns>Creted list</returns>
        public static AudiobookList BuildNewList(IEnumerable<string> filenames)
        {
            List<string> fileNames=new List<string>();
            GetFilesRecursive(filenames, fileNames);

            AudiobookList list = Create(fileNames);
            // Saving happens even when no audio file was found, so in that case the saved
            // audiobook is replaced by an empty one.
            Save(list);

            return list;
        }

        /// <summary>
        /// Unpack directories recursively
        /// </summary>
        private static void GetFilesRecursive(IEnumerable<string> strings, ICollection<string> fileList)
        {
            foreach (string dataToProcess in strings)
            {
                // Paths that are neither an existing file nor a directory are skipped without
                // error.
                if (File.Exists(dataToProcess))
                {
                    fileList.Add(dataToProcess);
                }
                else if (Directory.Exists(dataToProcess))
                {
                    // Entries include both files and subdirectories, so the recursive call sorts
                    // each one out through the same two checks, to any depth.
                    string[] processList = Directory.GetFileSystemEntries(dataToProcess);
                    GetFilesRecursive(processList, fileList);
                }
            }
        }

        /// <summary>
        /// Create audiobook list from the list of files
        /// </summary>
        public static AudiobookList Create(List<string> fileNames)
        {
            AudiobookList list = new AudiobookList();
            list.FileList = new List<string>();

            AddFiles(list, fileNames);

            // With no audio file, Title and Artist stay empty strings and no tags are read.
            if (list.FileList.Count>0)
            {
                Directory.CreateDirectory(GetBasePath());
                MediaInfo info = DetectMediaInfo.GetInfoFromFile(list.FileList[0], GetBasePath());

                list.Title = info.Album;
                list.Artist = info.Artist;
                // A cover image found among the input files takes precedence over art taken from
                // the first file's tags.
                if (string.IsNullOrEmpty(list.CoverArtFile))
                {
                    list.CoverArtFile = info.ArtFileName;
                }
            }

            return list;
        }

        /// <summary>
        /// Add mp3 files into existing audiobook list
        /// </summary>
        private static void AddFiles(AudiobookList list, List<String> fileNames)
        {
            foreach (var fileName in fileNames)
            {
                FileType fileType=DetermineFileType(fileName);
                switch (fileType)
                {
                    // Images don't join the play list; when several are given, the last one in
                    // input order becomes the cover, and other files are dropped.
                    case FileType.Audio:
                        list.FileList.Add(fileName);
                        break;
                    case FileType.Image:
                        list.CoverArtFile = fileName;
                        break;
                    case FileType.Other:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            FileSorter sorter = new FileSorter();
            // Sorting runs once, after all files are collected, and replaces FileList with the
            // ordered copy.
            list.FileList = sorter.OrderFiles(list.FileList);
        }

        public static FileType DetermineFileType(string filename)
        {
            // For example, ".mp3" registered with content type "audio/mpeg" gives Audio, while an
            // unregistered extension gets the default below and gives Other.
            string mime = MimeType(filename);
            if (mime.StartsWith("image"))
            {
                return FileType.Image;
            }
            if (mime.StartsWith("audio"))
            {
                return FileType.Audio;
            }
            return FileType.Other;
        }

        private static string MimeType(string filename)
        {
            // Fallback when the extension has no registry key or no Content Type value; it starts
            // with neither prefix tested in DetermineFileType.
            string mime = "application/octetstream";
            string ext = System.IO.Path.GetExtension(filename).ToLower();
            // The answer depends on the file types registered on the running machine; the key is
            // opened read-only and disposed after one read.
            using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(ext))
            {
                if (rk != null && rk.GetValue("Content Type") != null)
                    mime = rk.GetValue("Content Type").ToString();
            }
            return mime;
        }

        #endregion

        #region Service Methods

        private static string GetFileName()
        {
            return Path.Combine(GetBasePath(), "Audiobook.list");
        }

        private static string GetBasePath()
        {
            // Per-user roaming application data, so the saved state belongs to the current Windows
            // user.
            string basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            basePath = Path.Combine(basePath, "AudioBookPlayer");
            return basePath;
        }

        public static bool ContainsAudioFiles(string[] fileNames)
        {
            if (fileNames==null)
            {
                return false;
            }

            // Returns at the first audio file found, so a large folder is scanned only until a
            // match; unlike GetFilesRecursive it builds no list.
            foreach (var fileName in fileNames)
            {
                if (File.Exists(fileName) && DetermineFileType(fileName) == FileType.Audio)
                {
                    return true;
                }

                if (Directory.Exists(fileName))
                {
                    if (CheckDirectoryRecursive(fileName))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool CheckDirectoryRecursive(string name)
        {
            // Files of this folder are checked before its subfolders, which are then searched
            // depth-first.
            string[] files = Directory.GetFiles(name);
            foreach (string file in files)
            {
                if (DetermineFileType(file) == FileType.Audio)
                {
                    return true;
                }
            }

            string[] subDirectories = Directory.GetDirectories(name);
            foreach (var subDirectory in subDirectories)
            {
                if (CheckDirectoryRecursive(subDirectory))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
