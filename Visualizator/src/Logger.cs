/*
 * Static logging for the application. Messages go to a numbered, auto-flushed log file and to the
 * status text set through the storage. Info trims long messages and pairs ##start with ##done or
 * ##stop markers to append elapsed times. It also tags calls from threads other than the main
 * window's dispatcher thread and honours the #nolog and #noshow markers. Progress reuses the last
 * message with a percentage. Eventry reports a named event by starting wget against the configured
 * event server, when sending is allowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Visualizator
{
    internal class Logger
    {
        /// <summary>
        /// Opened lazily on the first write and then kept open.
        /// </summary>
        static StreamWriter file = null;

        static int line_count = 1;

        /// <summary>
        /// The last text passed through Info, before any background-thread prefix. Progress appends
        /// to it.
        /// </summary>
        static string last_message = null;
        // One thread at a time: the writer and the line count are shared.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void WriteFile(string m) {
            if (file == null)
            {
                try
                {
                    // If output.log cannot be opened, a per-process name such as output.1234.log
                    // is used instead.
                    file = new StreamWriter(log_file_name ="output.log");
                }
                catch
                {
                    file = new StreamWriter(log_file_name = String.Format("output.{0}.log", Process.GetCurrentProcess().Id));
                }
                // Each line is flushed at once, so the file holds everything written so far.
                file.AutoFlush = true;
            }
            file.WriteLine("{0} {1}", line_count++, m);
        }

        /// <summary>
        /// Stack of start times: nested ##start markers are matched with ##done or ##stop in
        /// last-in, first-out order.
        /// </summary>
        private static readonly List<DateTime> benchmark_starts = new List<DateTime>();

        static string log_file_name;

        #region helpers
        public static void Info(string m)
        {
            // Messages longer than 10240 characters are cut to that length.
            if (m.Length > 10*1024)
            {
                m = m.Substring(0, 10 * 1024);
            }

            // Messages come from background threads too: one at a time uses the stack.
            lock (benchmark_starts)
            {
                if (m.IndexOf("##") >= 0)
                {
                    if (m.IndexOf("##start") >= 0)
                    {
                        benchmark_starts.Add(DateTime.Now);
                    }
                    else if (m.IndexOf("##done") >= 0 || m.IndexOf("##stop") >= 0)
                    {
                        // A ##done with no pending start is logged unchanged.
                        if (benchmark_starts.Count > 0)
                        {
                            DateTime finish = DateTime.Now;
                            // Example: a ##start at 10:00:00 and a ##done at 10:00:02.5 append "
                            // benchmark (hh:mm:ss.ms): 00:00:02.5000000".
                            TimeSpan elapsed = finish - benchmark_starts.Last();
                            benchmark_starts.RemoveAt(benchmark_starts.Count - 1);
                            m = m + String.Format(" benchmark (hh:mm:ss.ms): {0}", elapsed);
                        }
                    }
                }
            }

            last_message = m;
            if (MainWindow.TheEngine.Dispatcher.Thread != Thread.CurrentThread)
            {
                m = String.Format("BACKGROUND THREAD [{0}]: {1}", Thread.CurrentThread.ManagedThreadId, m);
            }
            // The markers stay in the text, so a #noshow message is written to the file with the
            // marker included.
            if (m.IndexOf("#nolog") < 0) { WriteFile(m); }
            if (m.IndexOf("#noshow") < 0) { MainWindow.TheStorage.SetState(m); }
        }

        public static void Info(string m, Object arg0, Object arg1 = null, Object arg2 = null, Object arg3 = null)
        {
            Info(String.Format(m, arg0, arg1, arg2, arg3));
        }

        public static void Debug(string m)
        {
            Info("DEBUG: " + m);
        }

        public static void Progress(int percent)
        {
            // Shows, for example, "Loading Progress: 40%". Nothing is written to the file.
            MainWindow.TheStorage.SetState(last_message + String.Format(" Progress: {0}%", percent));
        }

        public void info(string m)
        {
            Info(m);
        }

        public void progress(int pct)
        {
            Progress(pct);
        }

        /// <summary>
        /// Machine name plus process id, for example HOST_1234. It is sent with every event.
        /// </summary>
        private static readonly string session_id = Environment.MachineName + "_" + Process.GetCurrentProcess().Id.ToString();

        public static void Eventry(string name, params string[] attributes)
        {
            if (!MainWindow.Config.AllowEventSending) return;
            try
            {
                string attr = String.Empty;
                // session identifier
                attr = "?attributes%5bsession%5d=" + session_id;
                // Attributes come as name/value pairs, and a trailing name without a value is
                // dropped. The names "value" and "comment" become plain query keys. Other names
                // are wrapped as attributes[name], with the brackets sent as %5b and %5d. Because
                // attr already holds the session parameter, each pair is joined with "&".
                for (int i = 0; i + 1 < attributes.Length; i += 2)
                {
                    attr += (attr.Length == 0) ? "?" : "&";
                    if (attributes[i] == "value")
                    {
                        // Commas in a value become dots, so "3,5" is sent as "3.5".
                        attr += attributes[i] + "=" + Uri.EscapeDataString(attributes[i + 1].Replace(',', '.'));
                    }
                    else if (attributes[i] == "comment")
                    {
                        attr += attributes[i] + "=" + Uri.EscapeDataString(attributes[i + 1]);
                    }
                    else
                        attr += "attributes%5b" + Uri.EscapeDataString(attributes[i]) + "%5d=" + Uri.EscapeDataString(attributes[i + 1]);

                }
                string url = MainWindow.Config.EventServerUrl + "/push_static/sharpeye/" + name + attr;

                ProcessStartInfo StartInfo = new ProcessStartInfo();
                StartInfo.UseShellExecute = false;
                StartInfo.FileName = MainWindow.ProgramExeDirectory + @"\wget.exe";
                // Backslashes and quotes are percent-encoded so that the URL stays one quoted
                // argument. --spider makes wget only request the URL, with up to 10 tries.
                StartInfo.Arguments = "--spider --tries=10 --retry-connrefused \"" + url.Replace("\\", "%5C").Replace("\"", "%22") + "\"";
                StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                StartInfo.CreateNoWindow = true;
                Process exeProcess = null;
                exeProcess = new Process();
                exeProcess.StartInfo = StartInfo;
                exeProcess.Start();
                // The process is not waited for. Disposing releases only this handle.
                exeProcess.Dispose();


                Info("Eventry: sent url {0} #noshow", url);
            }
            catch(Exception exc)
            {
                // Any exception from building the URL or starting wget is logged, not rethrown.
                Info("Eventry failed, message: " + exc.Message);
            }
        }
        #endregion
    }
}
