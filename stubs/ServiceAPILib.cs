// Stand-in for the vendor's ServiceAPILib COM library: the process-wide log that every log helper
// writes to, and the Senselock licence dongle. The dongle stand-in opens and reports its serial
// (taken from the device GUID), but holds no licence file and refuses every update file and every
// licence index, always.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ServiceAPILib
{
    public enum LogStringType
    {
        LST_INFO,
        C_LOG_INFO = LST_INFO,
        Info = LST_INFO,
        ST_ERROR,
        Error = ST_ERROR
    }

    public enum LicenseFileStateInfo
    {
        LicenseFileNotPresent,
        NoUPROMILE,
        Fake,
        Tempered,
        LicenseFileComplete
    }

    public interface IXMLDOMNode
    {
    }

    public interface ILogHelper
    {
        void PostString(LogStringType type, string text);
        void PostData(string name, byte[] data);
        void ExportToFile(string fileName);
    }

    public class CoLogHelper : ILogHelper
    {
        private static readonly List<string> Lines = new List<string>();

        public void PostString(LogStringType type, string text)
        {
            lock (Lines)
            {
                Lines.Add(DateTime.Now.ToString("HH:mm:ss.fff") + " " + type + " " + text);
            }
        }

        public void Log(LogStringType type, string text)
        {
            PostString(type, text);
        }

        public void LogString(LogStringType type, string text)
        {
            PostString(type, text);
        }

        public void PostData(string name, byte[] data)
        {
            PostString(LogStringType.Info, name + " " + Encoding.UTF8.GetString(data));
        }

        public void LogBinary(string name, byte[] data)
        {
            PostString(LogStringType.Info, name + " " + BitConverter.ToString(data));
        }

        public void ExportToFile(string fileName)
        {
            lock (Lines)
            {
                File.WriteAllLines(fileName, Lines);
            }
        }
    }

    public class CoLogHelperClass : CoLogHelper
    {
    }

    public class CoSenselockUtility
    {
        private byte[] serial;

        public LicenseFileStateInfo LicenseFileState
        {
            get { return LicenseFileStateInfo.LicenseFileNotPresent; }
        }

        public int LicenseFileUpdateIndex
        {
            get { return 0; }
        }

        public object deviceSerial
        {
            get { return serial; }
        }

        public bool Open(object guid)
        {
            serial = (byte[])((byte[])guid).Clone();
            return true;
        }

        public void Close()
        {
            serial = null;
        }

        public bool CheckLicense(ushort licenseIndex)
        {
            return false;
        }

        public LicenseFileStateInfo CheckUpdateFile(IXMLDOMNode updateFile)
        {
            return LicenseFileStateInfo.Fake;
        }

        public void UploadUpdate(IXMLDOMNode updateFile)
        {
            throw new InvalidOperationException();
        }
    }

    public class CoSenselockUtilityClass : CoSenselockUtility
    {
    }
}
