using System;
using System.Net;

namespace Cyteza.Auxiliary
{
	/// <summary>
	/// Hands log lines to the attached handlers; a level is enabled while a handler is attached.
	/// </summary>
	public class CytezaLogHelper
	{
		public delegate void InfoLogHandler(string sInfoLog);
		public delegate void ErrorLogHandler(string sErrorLog);

		public event InfoLogHandler OnInfoLog;
		public event ErrorLogHandler OnErrorLog;

		public void InfoLog(string sText)
		{
			InfoLogHandler handler = OnInfoLog;
			if (handler != null) handler(sText);
		}

		public void ErrorLog(string sText)
		{
			ErrorLogHandler handler = OnErrorLog;
			if (handler != null) handler(sText);
		}

		public bool IsInfoLogEnabled()
		{
			return OnInfoLog != null;
		}

		public bool IsErrorLogEnabled()
		{
			return OnErrorLog != null;
		}
	}

	public static class CytezaAux
	{
		/// <summary>
		/// True on Windows 95/98/Me and Windows NT 4, which have no adapter enumeration.
		/// </summary>
		public static bool Is95NT()
		{
			OperatingSystem os = Environment.OSVersion;
			return os.Platform == PlatformID.Win32Windows || (os.Platform == PlatformID.Win32NT && os.Version.Major == 4);
		}

		public static string GetEndpointString(IPEndPoint ep)
		{
			return ep.Address.ToString() + ":" + ep.Port.ToString();
		}
	}
}
