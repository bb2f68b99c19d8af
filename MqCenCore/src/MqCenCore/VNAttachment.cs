using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// Where the program keeps its files: under the folder named by MQCEN_DATA, or MqCenCore in the
    /// temp folder.
    /// </summary>
    public static partial class VIZORInstallationPaths
    {
        public static string DataFolder()
        {
            string path = Environment.GetEnvironmentVariable("MQCEN_DATA");
            return String.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "MqCenCore") : path;
        }

        /// <summary>
        /// The folder where files to import are dropped, one subfolder per import rule ID.
        /// </summary>
        public static string ExternalImportsFolder()
        {
            return Path.Combine(DataFolder(), "Import Files");
        }

        public static string AttachmentsFolder()
        {
            return Path.Combine(DataFolder(), "Attachments");
        }
    }

    public enum AttachmentSource
    {
        FilePath,
        VNProject
    }

    /// <summary>
    /// A file attached to a record (VNProject: in the record's attachments folder, Name is the file
    /// name) or a file anywhere (FilePath: Name is the full path).
    /// </summary>
    public class VNAttachment
    {
        private readonly VNProject _project;

        public VNAttachment(VNProject project)
        {
            _project = project;
        }

        public int ID { get; set; }
        public string Name { get; set; } = "";
        public string FieldGID { get; set; } = "";
        public AttachmentSource Source { get; set; } = AttachmentSource.VNProject;

        /// <summary>
        /// The folder of the record's attachments of a field: Attachments/project/field/record ID.
        /// </summary>
        public string BasePath(string fieldGID)
        {
            return System.IO.Path.Combine(VIZORInstallationPaths.AttachmentsFolder(), _project.ID.ToString(), fieldGID, ID.ToString());
        }

        /// <summary>
        /// The file's path for a record ID.
        /// </summary>
        public string Path(string recordID)
        {
            return Source == AttachmentSource.FilePath ? Name : System.IO.Path.Combine(VIZORInstallationPaths.AttachmentsFolder(), _project.ID.ToString(), FieldGID, recordID, Name);
        }

        public string LocalPath
        {
            get { return Path(ID.ToString()); }
        }

        /// <summary>
        /// Writes the list of files still attached to the record into its field.
        /// </summary>
        public void Save()
        {
            if (Source != AttachmentSource.VNProject)
                return;
            string folder = BasePath(FieldGID);
            string[] names = Directory.Exists(folder) ? Directory.GetFiles(folder).Select(System.IO.Path.GetFileName).ToArray() : new string[0];
            CyneZo.Field field = _project.Fields.GetField(FieldGID, true);
            if (field != null)
                new DtsRecord(_project, ID).UpdateField(field.ID, String.Join(";", names));
        }
    }

    public class VNAttachmentCollection : IEnumerable<VNAttachment>
    {
        private readonly VNProject _project;

        public VNAttachmentCollection(VNProject project)
        {
            _project = project;
        }

        public List<VNAttachment> Items { get; } = new List<VNAttachment>();

        public int Count
        {
            get { return Items.Count; }
        }

        public void Add(VNAttachment attachment)
        {
            Items.Add(attachment);
        }

        public void Append(VNAttachmentCollection other)
        {
            Items.AddRange(other.Items);
        }

        public IEnumerator<VNAttachment> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public partial class VNProject
    {
        /// <summary>
        /// The files attached to the import rule's record (its ImportFiles folder).
        /// </summary>
        public VNAttachmentCollection GetAttachments(ImportRule rule)
        {
            VNAttachmentCollection attachments = new VNAttachmentCollection(this);
            VNAttachment folder = new VNAttachment(this) { ID = rule.ID, FieldGID = ConfigurationItem.DtsFields.ImportFiles.GID };
            string path = folder.BasePath(folder.FieldGID);
            if (Directory.Exists(path))
            {
                foreach (string file in Directory.GetFiles(path))
                    attachments.Add(new VNAttachment(this) { ID = rule.ID, FieldGID = folder.FieldGID, Name = System.IO.Path.GetFileName(file) });
            }
            return attachments;
        }

        /// <summary>
        /// Deletes the attachment's file.
        /// </summary>
        public void Remove(VNAttachment attachment)
        {
            if (File.Exists(attachment.LocalPath))
                File.Delete(attachment.LocalPath);
        }
    }
}
