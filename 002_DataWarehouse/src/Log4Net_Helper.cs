using System.IO;
using System.Text;
using System.Xml;

namespace InArenaPlugin
{
    /// <summary>
    /// Edits the log4net section of the program's configuration file (InArenaPlugin.dll.config in
    /// the given directory), so a setting changed at run time holds when the file is loaded again.
    /// </summary>
    class Log4Net_Helper
    {
        public const string ConfigFileName = "InArenaPlugin.dll.config";

        public enum Log4NetConfigItem
        {
            RollingFileAppender_FileOutput
        }

        private readonly string configFilePath;

        public Log4Net_Helper(string executingDirectory)
        {
            configFilePath = Path.Combine(executingDirectory, ConfigFileName);
        }

        /// <summary>
        /// RollingFileAppender_FileOutput: writes value into the file element of the appender named
        /// RollingFileAppender. A missing file or element leaves everything unchanged.
        /// </summary>
        public void UpdateConfiguration(Log4NetConfigItem item, string value)
        {
            if (!File.Exists(configFilePath)) return;

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.Load(configFilePath);

            switch (item)
            {
                case Log4NetConfigItem.RollingFileAppender_FileOutput:
                    XmlElement file = doc.SelectSingleNode("/configuration/log4net/appender[@name='RollingFileAppender']/file") as XmlElement;
                    if (file == null) return;
                    file.SetAttribute("value", value);
                    break;
            }
            using (StreamWriter writer = new StreamWriter(configFilePath, false, new UTF8Encoding(false)))
                doc.Save(writer);
        }
    }
}
