// log4net reads its configuration (log4net.config beside the program) when the first logger is made.
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config")]
