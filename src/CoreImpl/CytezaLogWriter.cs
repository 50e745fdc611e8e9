using System;
using System.IO;
using Microsoft.Win32;

namespace Cyteza.EibnetIp.CoreImpl
{
    public class CytezaLogWriter
    {
        private bool _isInfoLogOn;
        private bool _isErrorLogOn;
        private string _filename = @"C:\";

        /// <summary>
        /// A missing key or value throws inside the try; then both log flags stay false and nothing
        /// is ever written.
        /// </summary>
        public CytezaLogWriter(string sComponentLogName)
        {
            RegistryKey welrotroLogKey = null;
            int nLogLevel;

            try
            {
                // The registry key opened here is closed in finally, also when a read fails.
                welrotroLogKey = Registry.LocalMachine.OpenSubKey(@"Software\Welrotro s.c.\EibaLog");
                _filename = (string)welrotroLogKey.GetValue("LogfileDir");
                // When the directory value exists, a separator is appended so the file name below
                // is placed inside that directory.
                _filename += @"\";
                nLogLevel = (int)welrotroLogKey.GetValue("DefaultOptions");

                // Bit 0 turns on info logging and bit 1 turns on error logging; for example 3
                // enables both and 2 enables errors only.
                _isInfoLogOn = (nLogLevel & 0x01) != 0;
                _isErrorLogOn = (nLogLevel & 0x02) != 0;
            }
            catch (Exception ) { }
            finally
            {
                if (welrotroLogKey != null) welrotroLogKey.Close();
            }
            // For example, "CytezaUsbEnumerator" becomes
            // "<LogfileDir>\CytezaUsbEnumerator.hlg".
            _filename += sComponentLogName + ".hlg";
        }

        public void LogInfo(string text)
        {
            if (_isInfoLogOn)
                Append(text);
            
        }

        public void LogError(string text)
        {
            if (_isErrorLogOn)
                Append(text);

        }

        /// <summary>
        /// Opens and closes the file on every call, so no handle stays open between messages. Write
        /// errors are swallowed, so logging never throws to the caller.
        /// </summary>
        private void Append(string text)
        {
            try
            {
                StreamWriter sw = null;
                // Create an instance of StreamWriter to write text to a file.
                try
                {
                    // OpenOrCreate together with the Seek to End appends to the file; without the
                    // Seek, new lines would overwrite the start of the existing log.
                    sw = new StreamWriter(new FileStream(_filename, FileMode.OpenOrCreate));
                    sw.BaseStream.Seek(0, SeekOrigin.End);
                    // The "u" format with invariant info gives a sortable UTC stamp, such as
                    // "2000-01-02 03:04:05Z", whatever the user's culture.
                    String sLogLine = System.DateTime.UtcNow.ToString("u", System.Globalization.DateTimeFormatInfo.InvariantInfo) + " ";
                    sLogLine += text;
                    sw.WriteLine(sLogLine);
                }
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
            catch (Exception ) { }
        }

    }
}
