/*
 * Sends Trace output to a logs.dat file in the folder given to Init and deletes that file once it
 * is 15 days old. Init must run before writes reach the file, and a timer checks the file's age
 * periodically and once at startup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Timers;

namespace Garsafen.PTZAssistant.Managers
{
    public class LogManager
    {
        private static TextWriterTraceListener listener = new TextWriterTraceListener();
        private static string file;

        /// <summary>
        /// 6000 * 1000 ms is 6,000,000 ms, one check every 100 minutes.
        /// </summary>
        private static Timer timer = new Timer(6000 * 1000);
        private static void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (File.Exists(file))
                {
                    DateTime date = File.GetCreationTime(file);
                    if ((DateTime.Now - date).TotalDays >= 15)
                    {
                        // il listener tiene aperto il file: lo chiudo e alla prossima scrittura lo riapre
                        listener.Writer.Close();
                        listener.Writer = null;
                        File.Delete(file);
                    }
                }
            }
            catch { }
        }

        public static void Init(string path)
        {
            file = Path.Combine(path, "logs.dat");
            listener = new TextWriterTraceListener(file);
            listener.Name = "LogManager";
            // Removing a listener with the same name first keeps repeated Init calls from writing
            // each line twice.
            if (Trace.Listeners[listener.Name] != null)
                Trace.Listeners.Remove(listener.Name);
            Trace.Listeners.Add(listener);
            Trace.AutoFlush = true;
            timer.Elapsed += timer_Elapsed;
            timer.Start();
            timer_Elapsed(null, null);
        }
   
        public static void Write(Exception ex)
        {
            Write(ex.Message + "\r\n" + ex.StackTrace);
        }

        public static void Write(string text)
        {
            // Each line starts with the local time in the current culture's format, then a colon
            // and a tab.
            string message = string.Format("{0}:\t{1}", DateTime.Now, text);
            try
            {
                Trace.WriteLine(message);
            }
            catch { }
        }
    }
}
