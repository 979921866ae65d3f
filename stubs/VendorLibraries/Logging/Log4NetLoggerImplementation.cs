// Stand-in for the vendor's log4net logger implementation (GeniusSports.Logging.Log4Net), used
// because the vendor library is not available here. Start() configures log4net for the entry
// assembly from the <log4net> section of the given config file (a relative path is resolved
// against AppContext.BaseDirectory).
using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Repository;

namespace GeniusSports.Logging.Log4Net
{
    public class Log4NetLoggerImplementation : ILoggerImplementation
    {
        private readonly string _configFile;
        private readonly bool _configure;
        private readonly bool _watch;
        private readonly string _name;

        /// <param name="configFile">File holding a &lt;log4net&gt; element (e.g. the app .config).</param>
        /// <param name="configure">Apply the file to log4net on Start.</param>
        /// <param name="watch">Re-apply the file when it changes.</param>
        /// <param name="name">Logger name used for this implementation's own messages.</param>
        public Log4NetLoggerImplementation(string configFile, bool configure, bool watch, string name)
        {
            if (string.IsNullOrEmpty(configFile))
                throw new ArgumentException("Config file must be given.", nameof(configFile));
            _configFile = Path.IsPathRooted(configFile) ? configFile : Path.Combine(AppContext.BaseDirectory, configFile);
            _configure = configure;
            _watch = watch;
            _name = name;
        }

        public void Start()
        {
            if (!_configure)
                return;
            ILoggerRepository repository = LogManager.GetRepository(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly());
            FileInfo file = new FileInfo(_configFile);
            if (_watch)
                XmlConfigurator.ConfigureAndWatch(repository, file);
            else
                XmlConfigurator.Configure(repository, file);
            LogManager.GetLogger(repository.Name, _name ?? nameof(Log4NetLoggerImplementation)).Info("log4net configured from " + file.FullName);
        }
    }
}
