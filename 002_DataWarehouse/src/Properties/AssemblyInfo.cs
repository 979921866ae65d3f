// log4net reads its configuration (the log4net section of the program's configuration file) when the first logger is made.
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "InArenaPlugin.dll.config")]
