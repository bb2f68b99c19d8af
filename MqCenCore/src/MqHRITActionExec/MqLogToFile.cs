/*
 * Appends a timestamped message to a per-day log file in an ActionExecLogs folder, which is
 * created when missing. The folder sits under the application's server location, or under this
 * assembly's folder when that location is empty.
 */
using System;
using System.IO;
using System.Reflection;
using MqUtilsNET;

namespace MqHRITActionExec
{
	internal class MqLogToFile
	{
		private string mInstallPath = "";

		public MqLogToFile(MqCenX20.IMqCenApp cenApp)
		{
            mInstallPath = cenApp.ServerLocation;
		}

		public void LogAction(string msg)
		{
			// The name is day_month_year without zero padding, so day 5 of month 3 gives "5_3_",
			// then the year and ".log".
			string fileName = System.DateTime.Now.Day + "_" + System.DateTime.Now.Month +
							  "_" + System.DateTime.Now.Year + ".log";
			string sFileData = "";

			string location = mInstallPath;
			if( location == "")
			{
				location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}
	 		 
			location = System.IO.Path.Combine(location, @"ActionExecLogs");
	 		 
			if( System.IO.Directory.Exists(location) == false)
			{
				System.IO.Directory.CreateDirectory(location);
			}
			location = System.IO.Path.Combine(location, fileName);
	 		 
			MqEventLog.LogInformation("Logging to file:" + fileName);
	 		 	 
			// The whole file is read, and then rewritten with the new line appended after a line
			// break.
			if( System.IO.File.Exists(location) == true)
			{
				System.IO.StreamReader sr = new System.IO.StreamReader(location);
				sFileData = sr.ReadToEnd(); 
				sr.Close();
			}
			sFileData = sFileData + System.Environment.NewLine + System.DateTime.Now + "   -   " + msg;
			System.IO.File.WriteAllText(location, sFileData);
		}
	}
}
