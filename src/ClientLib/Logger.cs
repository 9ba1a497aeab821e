using System;
using System.IO;

namespace ClientLib
{
    /// <summary>
    /// Schreibt jede Zeile mit Zeitstempel auf die Konsole und, sobald LogFile gesetzt ist, sofort
    /// in die Logdatei.
    /// </summary>
    public class Logger
    {
        public StreamWriter LogFile { get; set; }

        public void Log(String format, params object[] args)
        {
            // Without arguments the message is written as it is, so braces in it do not matter.
            Write(args.Length == 0 ? format : String.Format(format, args));
        }

        public void Log(String message, Exception e)
        {
            Write(message + Environment.NewLine + e);
        }

        private void Write(String message)
        {
            String line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
            Console.WriteLine(line);
            if (LogFile != null)
            {
                LogFile.WriteLine(line);
                LogFile.Flush();
            }
        }
    }
}
