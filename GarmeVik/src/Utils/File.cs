/*
 * Wraps the application's isolated storage with static helpers that test, delete, append to and
 * read a file by path. Each call opens the application's user store itself and catches every
 * exception, so failures surface only as false, an empty string or no effect.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace GarmeVik.Utils
{
    public class File
    {
        /// <summary>
        /// Returns false both when the file is absent and when the store cannot be opened.
        /// </summary>
        public static bool Exists(string path)
        {
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    return store.FileExists(path);
                }
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// Deletes only when the file exists; a missing file or a failed delete is ignored.
        /// </summary>
        public static void Remove(string path)
        {
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (store.FileExists(path))
                    {
                        store.DeleteFile(path);
                    }
                }
            }
            catch (Exception) { }
        }

        public static void Append(string path, string text)
        {
            IsolatedStorageFileStream fileStream = null;
            StreamWriter fileWriter = null;

            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // FileMode.Append creates the file when missing and writes after any existing
                    // content.
                    fileStream = store.OpenFile(path, FileMode.Append);
                    fileWriter = new StreamWriter(fileStream);
                    fileWriter.Write(text);
                }
            }
            catch (Exception) { }
            finally
            {
                // Closing the writer flushes its buffered text; the stream is closed separately
                // for the case where the writer was never created.
                if (fileWriter != null)
                {
                    fileWriter.Close();
                    fileWriter = null;
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream = null;
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the file is missing or cannot be read, which callers cannot
        /// tell apart from an empty file.
        /// </summary>
        public static string Read(string path)
        {
            string content = "";

            IsolatedStorageFileStream fileStream = null;
            StreamReader fileReader = null;

            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    fileStream = store.OpenFile(path, FileMode.Open);
                    fileReader = new StreamReader(fileStream);

                    // Reads the whole file into memory at once.
                    content = fileReader.ReadToEnd();
                }

            }
            catch (Exception)
            {
            }
            finally
            {
                if (fileReader != null)
                {
                    fileReader.Close();
                    fileReader = null;
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream = null;
                }
            }

            return content;
        }
    }
}
