/*
 * Stores an optional buffering progress number as a single int in an isolated-storage file, with
 * no file meaning no value. Both accessors hold a named mutex while touching the file, so code in
 * any process that opens a mutex of the same name takes turns with it. Each accessor makes up to
 * three attempts, sleeping 100 ms after a failure and releasing the mutex after every attempt.
 */
using System;
using System.IO.IsolatedStorage;
using System.IO;
using System.Threading;

namespace ZensaVan.Utils
{
    public static class BufferingStateWrapper
    {
        static readonly IsolatedStorageFile _store = IsolatedStorageFile.GetUserStoreForApplication();
        static readonly string _bufferingStateFile = "/Shared/ShellContent/GarmeVik.BufferProgress.bin";

        /// <summary>
        /// Created without initial ownership, so each accessor takes it with WaitOne.
        /// </summary>
        static readonly Mutex _lock = new Mutex(false, "GarmeVik.BackgroundAudio");

        public static int? Buffering
        {
            get
            {
                for (int i = 0; i < 3; i++) // try 3 times
                {
                    try
                    {
                        _lock.WaitOne();
                        // A missing file returns null at once, without retrying.
                        if (!_store.FileExists(_bufferingStateFile))
                        {
                            return null;
                        }

                        using (IsolatedStorageFileStream stream = _store.OpenFile(_bufferingStateFile, FileMode.Open, FileAccess.Read))
                        using (BinaryReader reader = new BinaryReader(stream))
                        {
                            // Reads the four bytes that the setter's BinaryWriter wrote.
                            return reader.ReadInt32();
                        }
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                    }
                    finally
                    {
                        _lock.ReleaseMutex();
                    }

                }

                // Reached after three failed attempts, so null can also mean the file could not be
                // read.
                return null;
            }
            set
            {
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        _lock.WaitOne();
                        // A null value deletes the file, which the getter then reports as null.
                        if (!value.HasValue)
                        {
                            if (_store.FileExists(_bufferingStateFile))
                            {
                                _store.DeleteFile(_bufferingStateFile);
                            }
                            return;
                        }

                        // OpenFile needs the parent directory to exist.
                        _store.CreateDirectory("/Shared/ShellContent"); //Explicitly create the Shared/ShellContent directory
                        // FileMode.Create replaces any earlier value.
                        using (IsolatedStorageFileStream stream = _store.OpenFile(_bufferingStateFile, FileMode.Create, FileAccess.Write))
                        using (BinaryWriter writer = new BinaryWriter(stream))
                        {
                            writer.Write(value.Value);
                            return;
                        }
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                    }
                    finally
                    {
                        _lock.ReleaseMutex();
                    }
                }
            }
        }
    }
}
