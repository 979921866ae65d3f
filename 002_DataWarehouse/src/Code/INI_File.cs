/*
 * Reads and writes keys in named sections of one INI file through the Windows kernel32
 * private-profile functions. The path is set in the constructor and can be changed through
 * FilePath, which redirects every later call.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Code
{
    internal class INI_File
    {
        string filePath;

        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// INIFile Constructor.
        /// </summary>
        public INI_File(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Write Data to the INI File
        /// </summary>
        public void Write(string section, string key, string value)
        {
            // Goes to the file at the current filePath, so a change to FilePath takes effect here
            // at once.
            WritePrivateProfileString(section, key, value, this.filePath);
        }

        /// <summary>
        /// Read Data Value From the Ini File
        /// </summary>
        public string Read(string section, string key)
        {
            StringBuilder temp = new StringBuilder(255);
            // The buffer of 255 holds at most 254 characters plus the terminator, so a longer
            // value comes back cut short. A missing key or section returns the default "".
            GetPrivateProfileString(section, key, "", temp, 255, this.filePath);
            return temp.ToString();
        }

        public string FilePath { get => filePath; set => filePath = value; }
    }
}
