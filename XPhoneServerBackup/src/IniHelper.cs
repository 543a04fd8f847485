/*
 * Reads and writes single key values of an INI file through the Windows profile functions in
 * kernel32, always against the file named in the public path field.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace XPhoneServerBackup
{
    /// <summary>
    /// INI文件读写类
    /// </summary>
    public class IniHelper
    {
         public String path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        
         
        public IniHelper(String INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// 写INI文件
        /// </summary>
        /// <param name="Section">节</param>
        /// <param name="Key">键</param>
        /// <param name="Value">值</param>
        public void IniWriteValue(String Section, String Key, String Value)
        {
            // A null Value makes the Windows call delete the key rather than write it.
            WritePrivateProfileString(Section, Key, Value, this.path);
        }

        /// <summary>
        /// 读取INI文件指定值
        /// </summary>
        /// <param name="Section">节</param>
        /// <param name="Key">键</param>
        /// <returns></returns>
        public string IniReadValue(String Section, String Key)
        {             
            StringBuilder temp = new StringBuilder(255);
            // A missing section or key yields the empty default. The 255-character buffer holds at
            // most 254 characters plus the terminator, so longer values come back cut short.
            GetPrivateProfileString(Section, Key, "", temp, 255, this.path);
            return temp.ToString();
        }

    }
}
