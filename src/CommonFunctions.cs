/*
 * Wraps the Win32 INI-file functions from kernel32 (WritePrivateProfileString,
 * GetPrivateProfileString, GetPrivateProfileSectionNames) in instance methods and adds a helper
 * that reads a version string from an INI file. Every wrapper discards the native return value, so
 * callers learn nothing about success or about how many characters were copied.
 */
using System;
using System.ServiceProcess;
using System.Management;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;
using Ionic.Zip;

namespace FenteDex
{
    class CommonFunctions
    {
        /// <summary>
        /// Declared with Unicode, so both strings and file paths are passed as UTF-16 to the
        /// wide-character variant.
        /// </summary>
        [DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool WritePrivateProfileString(string sectionName, string keyName, string keyValue, string filePath);
        [DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern int GetPrivateProfileString(string sectionName, string keyName, string defaultReturnString, System.Text.StringBuilder returnString, int returnStringLength, string filePath);
        /// <summary>
        /// No CharSet is given, so the ANSI variant is used. It fills the byte buffer with section
        /// names, each ending in a null, followed by one more null at the end.
        /// </summary>
        [DllImport("kernel32")]
        static extern int GetPrivateProfileSectionNames(byte[] lpszReturnBuffer, int nSize, string lpFileName);
        public void WriteProfile(string sectionName, string keyName, string keyValue, string filePath)
        {
            WritePrivateProfileString(sectionName, keyName, keyValue, filePath);
        }

        /// <summary>
        /// Results land in returnString and are truncated to fit returnStringLength characters. A
        /// missing key yields defaultReturnString instead.
        /// </summary>
        public void GetProfile(string sectionName, string keyName, string defaultReturnString, StringBuilder returnString, int returnStringLength, string filePath)
        {
            GetPrivateProfileString(sectionName, keyName, defaultReturnString, returnString, returnStringLength, filePath);
        }
        public void GetAllSection(byte[] lpszReturnBuffer, int nSize, string lpFileName)
        {
            GetPrivateProfileSectionNames(lpszReturnBuffer, nSize, lpFileName);
        }

        /// <summary>
        /// Reads key Version from section EvvoRo and returns "0" when the key or the file is
        /// absent. Values of 255 characters or more are cut short.
        /// </summary>
        public string readversionini(string inipath)
        {
            StringBuilder returnString = new StringBuilder(255);
            GetProfile("EvvoRo", "Version", "0", returnString, 255, inipath);
            return returnString.ToString();
        }
    }
}
