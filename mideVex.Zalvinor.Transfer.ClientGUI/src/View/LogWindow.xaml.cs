/*
 * Shows the error log and the transaction log, with paths taken from ClientShared.Util, as
 * coloured FlowDocuments in two viewers. RefreshLog runs at construction and on the refresh
 * button. It reads each file with shared access and groups lines into entries that begin with "[".
 * A level is picked for each entry from text such as "] ERROR", and the entry becomes one coloured
 * run. A missing, empty or unreadable file becomes a single bold message instead. Those messages
 * come from the window's own resources, so localization has to be merged before the first refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using mideVex.Zalvinor.Transfer.ClientShared;

namespace mideVex.Zalvinor.Transfer.ClientGUI.View
{
    public partial class LogWindow : Window
    {
        public LogWindow()
        {
            InitializeComponent();
            // Must precede RefreshLog, because CreateLogDocument reads its messages from these
            // resources.
            App.ReplaceLocalization(this.Resources, "../Localization/LogWindow", CultureInfo.CurrentUICulture);
			RefreshLog();
			
			// Scrolls again once each viewer has loaded, since the scroll inside the constructor's
			// RefreshLog happens before that.
			this.ErrorLogContent.Loaded += ErrorLogContent_Loaded;
			this.TransactionLogContent.Loaded += TransactionLogContent_Loaded;
        }

		private void TransactionLogContent_Loaded(object sender, RoutedEventArgs e)
		{
			this.TransactionLogContent.ScrollToEnd();
		}

		private void ErrorLogContent_Loaded(object sender, RoutedEventArgs e)
		{
			this.ErrorLogContent.ScrollToEnd();
		}

		/// <summary>
		/// Rebuilds both documents from disk on every call, replacing the previous content.
		/// </summary>
		private void RefreshLog()
        {
            string errorLogPath = ClientShared.Util.ErrorLogPath;
            FlowDocument errorDocument = CreateLogDocument(errorLogPath);
			
			this.ErrorLogContent.Document = errorDocument;
			this.ErrorLogContent.ScrollToEnd();

            string transactionLogPath = ClientShared.Util.TransactionLogPath;
            FlowDocument transactionDocument = CreateLogDocument(transactionLogPath);

            this.TransactionLogContent.Document = transactionDocument;
            this.TransactionLogContent.ScrollToEnd();
        }

        private FlowDocument CreateLogDocument(string logPath)
        {
            // Either logLines ends up with at least one line and errorMessage stays null, or
            // errorMessage is set. The branch below relies on this, so logLines is only iterated
            // when it was read.
            string[] logLines = null;

            string errorMessage = null;
            try
            {
                if (File.Exists(logPath))
                {
                    logLines = ReadLogFile(logPath);   // read with shared access - don't use ReadAllLines that will complain because the file is already open

                    if (logLines == null || logLines.Length == 0)
                    {
                        // Log file empty
                        string errorLogEmpty = this.Resources["Log_Message_FileEmpty"] as string;
                        errorMessage = "***\n" + errorLogEmpty + "\n***\n" +  logPath;
                    }
                }
                else
                {
                    // Log file not available
                    string errorLogNotAvailable = this.Resources["Log_Message_FileNotAvailable"] as string;
                    errorMessage = "***\n" + errorLogNotAvailable + "\n***\n" +  logPath;
                }
            }
            catch (Exception ex)
            {
                // Error loading log file
                string errorLoadingLog = this.Resources["Log_Message_ErrorloadingFile"] as string;
                // A read failure shows the full exception text after the message, in place of the
                // path.
                errorMessage = "***\n" + errorLoadingLog + "\n***\n" +  ex.ToString();
            }

            Paragraph p = new Paragraph();

            if (string.IsNullOrEmpty(errorMessage))
            {
                StringBuilder currentEntry = new StringBuilder();
                
                string currentEntryType = "INFO";
                
                // A line starting with "[" closes the current entry and opens a new one, and other
                // lines continue the current entry. The level comes from the first of "] FATAL",
                // "] ERROR", "] WARN", "] INFO" or "] DEBUG" found. A header with none of these
                // keeps the previous entry's level, and lines before the first header form an INFO
                // entry. Example: "[t] ERROR a", "  at b", "[t] INFO c" gives a bold red two-line
                // run and a white one-line run.
                foreach (string line in logLines)
                {
                    if (line.StartsWith("["))
                    {
                        if (currentEntry.Length!=0)
                        {
                            p.Inlines.Add(CreateEntry(currentEntry.ToString(), currentEntryType));
                        }

                        if (line.Contains("] FATAL"))
                        {
                            currentEntryType = "FATAL";
                        }
                        else if (line.Contains("] ERROR"))
                        {
                            currentEntryType = "ERROR";
                        }
                        else if (line.Contains("] WARN"))
                        {
                            currentEntryType = "WARN";
                        }
                        else if (line.Contains("] INFO"))
                        {
                            currentEntryType = "INFO";
                        }
                        else if (line.Contains("] DEBUG"))
                        {
                            currentEntryType = "DEBUG";
                        }

                        currentEntry = new StringBuilder();
                        currentEntry.AppendLine(line);
                    }
                    else
                    {
                        currentEntry.AppendLine(line);
                    }
                }

                // Flushes the last entry, which no later header closes.
                if (currentEntry.Length!=0)
                {
                    p.Inlines.Add(CreateEntry(currentEntry.ToString(), currentEntryType));
                }
            }
            else
            {
                // The message becomes the document's only content, in bold.
                p.Inlines.Add(new Bold(new Run(errorMessage)));
            }

            return new FlowDocument
            {
                Blocks = { p }
            };
        }

        /// <summary>
        /// DEBUG gets a turquoise background, INFO white and WARN yellow. ERROR is bold on red, and
        /// FATAL is bold yellow text on red. Any other type stays a plain run with no background.
        /// </summary>
        private static Inline CreateEntry(string entryText, string type)
        {
            Brush errorColor = Brushes.Red;
            Brush fatalColor = Brushes.Yellow;
            Brush warnColor = Brushes.Yellow;
            Brush infoColor = Brushes.White;
            Brush debugColor = Brushes.Turquoise;

            Inline result = new Run(entryText);
            
            switch (type)
            {
                case "DEBUG":
                    result.Background = debugColor;
                    break;
                    
                case "INFO":
                    result.Background = infoColor;
                    break;
                    
                case "WARN":
                    result.Background = warnColor;
                    break;
                    
                case "ERROR":
                    result = new Bold(result);
                    result.Background = errorColor;
                    break;
                    
                case "FATAL":
                    result = new Bold(result);
                    result.Background = errorColor;
                    result.Foreground = fatalColor;
                    break;
            }


            return result;
        }

        /// <summary>
        /// ReadLine splits on \n, \r\n or \r and drops the terminators; an empty file yields an
        /// empty array, which the caller reports as empty.
        /// </summary>
        private string[] ReadLogFile(string path)
        {
            IList<string> lines = new List<string>();
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader rdr = new StreamReader(fs))
            {
                string line = rdr.ReadLine();
                while (line != null)
                {
                    lines.Add(line);
                    line = rdr.ReadLine();
                }
            }
            return lines.ToArray();
        }

        private void ButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshLog();
        }

        /// <summary>
        /// Opens a fixed help web address through the shell's default handler.
        /// </summary>
        private void ButtonHelp_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.midevex.dk/");
        }
    }
}
