using System;
using System.IO;
using System.Net;
using MqCenCore;
using MqUtilsNET;

namespace MelnoLor
{
    /// <summary>
    /// Delivers export files that can't be copied to an upload folder: they are posted to the
    /// program's server (the settings' VIZORURL) as a form upload, at the upload folder's path.
    /// </summary>
    class ExtSystemFileTx
    {
        readonly ExtConnectorSettings _settings;
        readonly string _outputPath;

        public ExtSystemFileTx(ExtConnectorSettings settings, string outputPath)
        {
            _settings = settings;
            _outputPath = outputPath;
        }

        /// <summary>
        /// Makes the output folder.
        /// </summary>
        public void Prepare()
        {
            Directory.CreateDirectory(_outputPath);
        }

        /// <summary>
        /// Posts the file to VIZORURL/uploadFolder; a failure, a missing VIZORURL among them, is
        /// thrown to the caller.
        /// </summary>
        public void Transfer(string localFile, string uploadFolder)
        {
            if (String.IsNullOrEmpty(_settings.VIZORURL))
                throw new InvalidOperationException("No server URL to post " + localFile + " to: the upload folder " + uploadFolder + " is not a folder.");
            string url = _settings.VIZORURL.TrimEnd('/') + "/" + (uploadFolder ?? "").Replace('\\', '/').Trim('/');
            MqEventLog.LogInformation("ExtSystemFileTx.Transfer, " + localFile + " to " + url, MqEventLog.EventLogLevel.LogVerbose);
            using (WebClient client = new WebClient())
                client.UploadFile(url, "POST", localFile);
        }
    }
}
