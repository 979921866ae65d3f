using System.Collections.Generic;

namespace DataObjects
{
    /// <summary>One command line between the host and the plug-in (Source/Destination e.g. "PLG"/"LS").</summary>
    public class PluginCommand
    {
        public string Source = "";
        public List<string> Destination = new List<string>();
        public string Command = "";
        public List<PluginCommandParameters> Parameters = new List<PluginCommandParameters>();
    }

    public class PluginCommandParameters
    {
        public string ParamName = "";
        public string ParamValue = "";
    }

    /// <summary>One field where the server's match data and the host's differ.</summary>
    public class MatchMismatch
    {
        public string identification = "";
        public string server_value = "";
        public string local_value = "";
        public string property_name = "";
    }

    /// <summary>One diagnostic test result; type and result hold TestType / TestResult names.</summary>
    public class Test
    {
        public string testType = "";
        public string testValue = "";
        public string testResult = "";
    }

    public class DeviceInformation
    {
        public string item = "";
        public string value = "";
    }
}
