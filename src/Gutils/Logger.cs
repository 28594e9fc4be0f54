/*
 * Appends timestamped lines to a file under the application's base folder.
 */
using System;
using System.IO;

namespace bratalix.Gutils
{
    public class Logger
    {
        private string path;

        public Logger(string path)
        {
            this.path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        public void write(string message)
        {
            // Locking on the type makes writes from every Logger in the process run one at a time.
            lock (typeof(Logger))
            {
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }
    }
}
