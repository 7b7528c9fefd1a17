/*
 * Appends timestamped entries to a log file, either as plain text or as one XML logEntry element
 * per call. Callers set the public fields first: logging is off by default, and nothing is written
 * until GenerateLog is true and FilePath names a writable file. Each write opens the file in
 * append mode, writes a single entry and closes it. Any error is swallowed, so logging never
 * throws to the caller. The filename helpers build date-prefixed names for use as FilePath.
 */
using System;
using System.Xml.Linq;
using System.Text;
using System.IO;

namespace AlviRio
{
    public class BasicLogging
    {
        /// <summary>
        /// Starts empty. If GenerateLog is turned on before a path is set, the StreamWriter
        /// constructor throws, and that exception is swallowed, so nothing is logged.
        /// </summary>
        public String FilePath;
        /// <summary>
        /// In XML mode each call writes a standalone element, so the file is a sequence of logEntry
        /// elements without a single root.
        /// </summary>
        public Boolean isXml;
        public Boolean GenerateLog;
        public Boolean Verbose;

        public BasicLogging()
        {
            FilePath = String.Empty;
            isXml = false;
            GenerateLog = false;
            Verbose = false;
        }

        /// <summary>
        /// Get Filename string of Current Date with specified Suffix and Extension
        /// </summary>
        public string GetFilenameYYYMMDD(string suffix, string extension)
        {
            // Month and day are zero-padded. For example, suffix "_run" with extension ".log"
            // gives the date in yyyy_MM_dd form followed by "_run.log".
            return DateTime.Now.ToString("yyyy_MM_dd") + suffix + extension;
        }

        public string GetFilenameYYYMMDD(string desc, string instanceName, string extension)
        {
            // Only the part before the first ';' is kept, and colons become underscores. For
            // example, "srv:5000;db" becomes "srv_5000", giving the date followed by desc,
            // "[srv_5000]" and the extension. A null instanceName throws here.
            string[] ary = instanceName.Split(';');
            if (ary.Length > 1) instanceName = ary[0];
            instanceName = instanceName.Replace(":", "_");
            return DateTime.Now.ToString("yyyy_MM_dd") + desc + "[" + instanceName + "]" + extension;
        }

        /// <summary>
        /// Writes messages to the log file if the logging flag is true.
        /// </summary>
        public void WriteLog(string message)
        {
            try
            {
                if (!GenerateLog) return;
                // The second argument makes the writer append, and it creates the file if it does
                // not exist.
                StreamWriter sw = new StreamWriter(FilePath, true);
                if (isXml)
                {
                    XElement logEntry = new XElement("logEntry",
                            new XElement("Date", DateTime.Now.ToString()),
                            new XElement("Message", message)
                            );
                    sw.WriteLine(logEntry.ToString());
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    // The timestamp uses the current culture's default DateTime format.
                    sb.Append(DateTime.Now.ToString() + " ==> " + message);
                    sw.WriteLine(sb.ToString());
                }
                sw.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Dump Exception messages in the report log file
        /// </summary>
        /// <param name="ex">Derived from System.Exception class</param>
        public void WriteLog(Exception ex)
        {

            if (!GenerateLog) return;

            try
            {
                StreamWriter sw = new StreamWriter(FilePath, true);
                if (isXml)
                {
                    XElement logEntry = new XElement("logEntry",
                            new XElement("Date", DateTime.Now.ToString()),
                            new XElement("Exception",
                                        new XElement("Source", ex.Source),
                                        new XElement("Message", ex.Message),
                                        new XElement("Stack", ex.StackTrace)
                                        )
                            );
                    if (ex.InnerException != null)
                    {
                        // The inner exception is nested inside the Exception element rather than
                        // placed beside it.
                        logEntry.Element("Exception").Add(
                                new XElement("InnerException",
                                             new XElement("Source", ex.InnerException.Source),
                                             new XElement("Message", ex.InnerException.Message),
                                             new XElement("Stack", ex.InnerException.StackTrace
                                                         )
                                            )
                                           );
                    }
                    sw.WriteLine(logEntry.ToString());
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Date: " + DateTime.Now.ToString());
                    sb.AppendLine("Exception:");
                    sb.AppendLine("Source: " + ex.Source);
                    sb.AppendLine("Message: " + ex.Message);
                    sb.AppendLine("Stack Trace: " + ex.StackTrace);
                    if (ex.InnerException != null)
                    {
                        sb.AppendLine("Inner Exception:");
                        sb.AppendLine("Source: " + ex.InnerException.Source);
                        sb.AppendLine("Message: " + ex.InnerException.Message);
                        sb.AppendLine("Stack Trace: " + ex.InnerException.StackTrace);
                    }
                    sw.WriteLine(sb.ToString());
                }
                sw.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
