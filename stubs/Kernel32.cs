// Stand-in for kernel32's GetPrivateProfileString and WritePrivateProfileString, which Mono does
// not have: the same work on the ini file, done through ini-parser-netstandard.
using System.IO;
using System.Text;
using IniParser.Model;
using IniParser.Parser;

namespace Win32
{
    public static class Kernel32
    {
        // Puts the value, or def when the file, the section or the key is missing, into retVal,
        // cut to size - 1 characters, and returns its length.
        public static int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath)
        {
            string value = def ?? "";
            if (File.Exists(filePath))
            {
                IniData data = new IniDataParser().Parse(File.ReadAllText(filePath));
                if (data.Sections.ContainsSection(section) && data[section].ContainsKey(key))
                    value = data[section][key];
            }
            if (value.Length > size - 1)
                value = value.Substring(0, size - 1);
            retVal.Clear();
            retVal.Append(value);
            return value.Length;
        }

        // Sets the key, creating the file and the section as needed.
        public static bool WritePrivateProfileString(string section, string key, string val, string filePath)
        {
            IniData data = File.Exists(filePath) ? new IniDataParser().Parse(File.ReadAllText(filePath)) : new IniData();
            if (!data.Sections.ContainsSection(section))
                data.Sections.AddSection(section);
            data[section][key] = val;
            File.WriteAllText(filePath, data.ToString());
            return true;
        }
    }
}
