/*
 * Supplies the shared file locations under the machine-wide application data folder, creating
 * missing folders and a default logging configuration when they are read, plus helpers to probe
 * directory write access, name the calling method, round-trip objects through DataContract XML,
 * read embedded text resources and pick a free file name. Every path property goes through
 * ApplicationDataDirectoryPath, so reading any of them creates the base folder if needed.
 * LogConfigurationPath reads the three log path properties, which in turn create the Log folder
 * before the template is written.
 */
namespace mideVex.Zalvinor.Transfer.ClientShared
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml;

    public static class Util
    {
        public static string ApplicationDataDirectoryPath
        {
            // Nothing is cached: each read asks for the folder again and checks that it exists.
            get
            {
                // https://msdn.microsoft.com/en-us/library/system.environment.specialfolder(v=vs.110).aspx#CommonApplicationData
                // http://stackoverflow.com/questions/11676383/where-to-write-files-if-using-local-appdata-folder
                var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Machine-wide data folder, shared by the client and the service, e.g.
                // "C:\ProgramData\mideVex\Zalvinor Transfer".
                var applicationDataFolder = Path.Combine(commonApplicationData, "mideVex", "Zalvinor Transfer");

                // CreateDirectory also makes missing parent folders, so the mideVex level is
                // created along with Zalvinor Transfer.
                if (!Directory.Exists(applicationDataFolder))
                {
                    Directory.CreateDirectory(applicationDataFolder);
                }

                return applicationDataFolder;
            }
        }

        public static string AuthenticationFilePath
        {
            // The base folder is ensured, but the token file itself is neither created nor
            // checked.
            get { return Path.Combine(ApplicationDataDirectoryPath, "auth.token"); }
        }

        public static string ConfigurationFilePath
        {
            // As with the token file, only the folder is ensured, not the configuration file.
            get { return Path.Combine(ApplicationDataDirectoryPath, "configuration.xml"); }
        }

        public static string DownloadDataDirectoryPath
        {
            get
            {
                var path = Path.Combine(ApplicationDataDirectoryPath, "DownloadData");
                // Created on first read like the base folder; DownloadMetaDataDirectoryPath
                // repeats this for its own subfolder.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return path;
            }
        }

        public static string DownloadMetaDataDirectoryPath
        {
            get
            {
                var path = Path.Combine(ApplicationDataDirectoryPath, "DownloadMetaData");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return path;
            }
        }

        public static string LogConfigurationPath
        {
            get
            {
                var result = Path.Combine(ApplicationDataDirectoryPath, "logging.xml");
                // The template is written only when logging.xml is missing, so an edited file on
                // disk is kept as it is.
                if (!File.Exists(result))
                {
                    // Reads the embedded resource
                    // mideVex.Zalvinor.Transfer.ClientShared.loggingDefault.xml and fills its
                    // three placeholders with the log file paths.
                    var template = GetResourceTextFile(typeof(Util), "loggingDefault.xml");
                    template = template.Replace("{{debugLogFile}}", DebugLogPath);
                    template = template.Replace("{{errorLogFile}}", ErrorLogPath);
                    template = template.Replace("{{transactionLogFile}}", TransactionLogPath);
                    File.WriteAllText(result, template);
                }

                return result;
            }
        }

        public static string LogDirectoryPath
        {
            get
            {
                var result = Path.Combine(ApplicationDataDirectoryPath, "Log");

                if (!Directory.Exists(result))
                {
                    Directory.CreateDirectory(result);
                }

                return result;
            }
        }

        public static string DebugLogPath
        {
            get { return Path.Combine(LogDirectoryPath, "debug.log"); }
        }

        public static string ErrorLogPath
        {
            get { return Path.Combine(LogDirectoryPath, "error.log"); }
        }

        public static string TransactionLogPath
        {
            get { return Path.Combine(LogDirectoryPath, "transaction.log"); }
        }

        /// <summary>
        /// Check whether a path exists and has write access, by checking its attributes and writing and deleting a test file.
        /// http://stackoverflow.com/questions/1410127/c-sharp-test-if-user-has-write-access-to-a-folder
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        public static bool HasDirectoryWriteAccess(string directoryPath, out string errortext)
        {
            // Returns true only when the path exists, has neither the ReadOnly nor the System
            // attribute, and a probe file can be written, found and deleted; every other outcome
            // returns false with errortext set.
            try
            {
                // ResourceExists connects to UNC paths through the network API and uses
                // Directory.Exists for anything else; a null path throws there and is caught by
                // the outer catch.
                if (UncUtil.ResourceExists(directoryPath))
                {
                    var directoryInfo = new DirectoryInfo(directoryPath);

                    try
                    {
                        // A ReadOnly or System attribute counts as not writable, and no write is
                        // tried.
                        if (directoryInfo.Attributes.HasFlag(FileAttributes.ReadOnly))
                        {
                            errortext = string.Format("folder '{0}' has the '{1}' attribute flag and cannot be written to", directoryPath, FileAttributes.ReadOnly.ToString());
                            return false;
                        }

                        if (directoryInfo.Attributes.HasFlag(FileAttributes.System))
                        {
                            errortext = string.Format("folder '{0}' has the '{1}' attribute flag and cannot be written to", directoryPath, FileAttributes.System.ToString());
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure to read the attributes ends the check as not writable.
                        errortext = string.Format("Unable to retrieve directory attributes for path '{0}'", directoryPath);
                        return false;
                    }

                    // create a temporary file name to use for testing write access by trying to create the temporary file.
                    var fileName = Guid.NewGuid().ToString() + "-ZalvinorTransfer-test.html";
                    // The GUID prefix keeps the probe name from clashing with a file already in
                    // the folder.
                    var testFilePath = Path.Combine(directoryPath, fileName);
                    bool result;

                    // The finally runs after a failed write as well, so a partly written probe is
                    // still removed; write errors other than UnauthorizedAccessException pass
                    // through it to the outer catch blocks.
                    try
                    {
                        try
                        {
                            File.WriteAllText(testFilePath, "<html><body><h1>This file can safely be deleted</h1><p>It was created to test access to this directory.</p></body></html>");
                        }
                        catch (UnauthorizedAccessException)
                        {
                            errortext = string.Format("Unable to write test file '{1}' to path '{0}'", directoryPath, fileName);
                            return false;
                        }
                    }
                    finally
                    {
                        // Try to delete the file afterwards
                        try
                        {
                            // Success is decided here: the probe must exist after the write and be
                            // deleted without an access error.
                            if (File.Exists(testFilePath))
                            {
                                File.Delete(testFilePath);
                                errortext = string.Empty;
                                result = true;
                            }
                            else
                            {
                                errortext = string.Format("Unable to locate newly created file '{0}' in folder '{1}'", fileName, directoryPath);
                                result = false;
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            errortext = string.Format("Unable to delete test file '{0}' from folder '{1}'", fileName, directoryPath);
                            result = false;
                        }
                    }

                    return result;
                }
                else
                {
                    errortext = string.Format("The given path does not point to a valid directory: [{0}]", directoryPath);
                    return false;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access errors not handled by the inner blocks end here with a permissions
                // message.
                errortext = string.Format("Not sufficient permissions to list, read and write in directory '{0}'", directoryPath);
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is reported in errortext with its full details instead of
                // being thrown, so callers see only false and the text.
                errortext = string.Format("An error occured while checking write capability for path '{0}'.\nError details: {1}", directoryPath, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the declaring type and name of the calling method.
        /// http://stackoverflow.com/a/3328258/53077
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetCurrentLocation()
        {
            // Frame 0 is this method and frame 1 its caller; NoInlining keeps this method's own
            // frame on the stack so index 1 is the caller, e.g. a call from Foo.Bar returns
            // "[Foo.Bar]".
            var m = new System.Diagnostics.StackTrace()
                .GetFrame(1).GetMethod();

            var declaringTypeName
                = m.DeclaringType.Name;

            var methodName = m.Name;

            return string.Format("[{0}.{1}]", declaringTypeName, methodName);
        }

        public static string DataContractSerialize<T>(T objectToSerialize, params Type[] knownTypes)
        {
            using (StringWriter textWriter = new StringWriter())
            {
                using (XmlTextWriter xmlWriter = new XmlTextWriter(textWriter) { Formatting = Formatting.Indented })
                {
                    // knownTypes lets the serializer write subtypes reached through T's members;
                    // the XML is indented and written into the StringWriter's buffer.
                    var ser = new DataContractSerializer(typeof(T), knownTypes);
                    ser.WriteObject(xmlWriter, objectToSerialize);
                    return textWriter.GetStringBuilder().ToString();
                }
            }
        }

        public static T DataContractDeserialize<T>(string textToDeserialize, params Type[] knownTypes)
        {
            DataContractSerializer deserializer = new DataContractSerializer(typeof(T), knownTypes);
            using (var textStream = new MemoryStream(Encoding.UTF8.GetBytes(textToDeserialize)))
            {
                object obj = deserializer.ReadObject(textStream);
                // A null result fails the is test and returns default(T); malformed XML still
                // throws from ReadObject.
                if (obj is T)
                {
                    return (T)obj;
                }
                else
                {
                    return default(T);
                }
            }
        }

        public static string GetResourceTextFile(Type type, string filename)
        {
            string result = string.Empty;
            // The resource name is the type's namespace plus the file name, e.g. typeof(Util) with
            // "loggingDefault.xml" gives
            // mideVex.Zalvinor.Transfer.ClientShared.loggingDefault.xml; a missing resource yields
            // a null stream and StreamReader throws.
            using (Stream stream = type.Assembly.GetManifestResourceStream(type.Namespace + "." + filename))
            using (StreamReader sr = new StreamReader(stream))
            {
                result = sr.ReadToEnd();
            }

            return result;
        }

        /// <summary>
        /// Uniqueify the given filename and path by appending a datetime strig and/or an incremental index to the filename if a file with that path already exists
        /// </summary>
        /// <param name="targetPath"></param>
        /// <returns></returns>
        public static string UniqueifyPath(string targetPath)
        {
            var folderPath = Path.GetDirectoryName(targetPath);
            var fileName = Path.GetFileNameWithoutExtension(targetPath);
            var fileExtension = Path.GetExtension(targetPath);
            // Taken once in local time to the second, so every candidate shares the same stamp and
            // only the index changes.
            var dateString = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            if (File.Exists(targetPath))
            {
                // the file path already exists, append the dateString
                targetPath = Path.Combine(folderPath, fileName + "_" + dateString + fileExtension);
            }

            int index = 0;
            // A path that does not exist comes back unchanged; otherwise report.txt becomes
            // report_stamp.txt, then report_stamp_1.txt, report_stamp_2.txt and so on until a free
            // name is found.
            while (File.Exists(targetPath))
            {
                // the file path already exists, append the dateString and an index
                index++;
                targetPath = Path.Combine(folderPath, fileName + "_" + dateString + "_" + index.ToString() + fileExtension);
            }

            return targetPath;
        }
    }
}
