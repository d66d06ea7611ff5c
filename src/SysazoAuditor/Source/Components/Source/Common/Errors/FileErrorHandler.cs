/*
 * Appends timestamped lines to ErrorLog.txt in a folder, sharing one handler per folder path so
 * that every writer to a log locks the same object. GetErrorHandler creates a handler on the first
 * request for a path, under a lock on the static dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Errors
{
    public class FileErrorHandler : IErrorHandler
    {
        /// <summary>
        /// Keys are compared as exact strings, so two spellings of one folder get separate
        /// handlers.
        /// </summary>
        static readonly Dictionary<string, FileErrorHandler> handlers = new Dictionary<string, FileErrorHandler>();
        string directory;

        FileErrorHandler(string directory)
        {
            this.directory = directory;
        }

        public static IErrorHandler GetErrorHandler(string directory)
        {
            lock (handlers)
            {
                FileErrorHandler handler;
                if (!handlers.TryGetValue(directory, out handler))
                {
                    handler = new FileErrorHandler(directory);
                    handlers[directory] = handler;
                }
                return handler;
            }
        }

        public void HandleError(string message)
        {
            lock (this)
            {
                // The folder is created on each write, so a log can start in a folder that does
                // not exist yet.
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "ErrorLog.txt"), $"{DateTime.Now:yyyy/MM/dd HH:mm:ss} : {message}{Environment.NewLine}");
            }
        }
    }
}
