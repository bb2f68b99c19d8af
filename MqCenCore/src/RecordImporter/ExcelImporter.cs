/*
 * Imports user and device records from .xlsx, .xls, .csv and .json files according to the
 * session's scheduled import rules. ImportUsers and ImportAssets walk the due rules, collect files
 * first from the rule's external import folder and otherwise from the import-files project's
 * attachments, and pass each path to the per-file importer. ImportUsersFromFile turns a file into
 * a DataTable through GetSrcData, which picks a reader by extension, then converts the rows and
 * hands them to the rule's Import. Files that import successfully are removed from the project,
 * and the rule's AutoRunIsSet flag is cleared during a run and set again afterwards.
 */
using ExcelDataReader;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.Timers;
using CyneZo;

namespace RecordImporter
{
  public partial class ExcelImporter
  {
    private const string EXT_XLSX = ".xlsx";
    private const string EXT_XLS = ".xls";
    private const string EXT_CSV = ".csv";
    private const string EXT_JSON = ".json";

    public const int LOG_NUMBER = 1;
    private readonly MqCensusSessionCore _session;

    // CONSTRUCTORS
    /// <summary>
    /// Allows the instanciation of a new Excel importer that can import Users or Devices.
    /// </summary>
    /// <param name="session">The session.</param>
    public ExcelImporter(MqCensusSessionCore session)
    {
      _session = session;
    }

    // METHODS

    /// <summary>
    /// Imports the users using the filePath given, or the default importFolderPath (depends on rule)
    /// </summary>
    /// <param name="forceImports">if set to <c>true</c> [force imports].</param>
    public async Task ImportUsers(bool forceImports, string filePath = "")
    {
      // Only the empty-path case does anything; a non-empty filePath makes the call return without
      // importing.
      if (filePath == "")
      {
        foreach (var userImpRule in _session.Rules.UserImportRules)
        {
          if (userImpRule.ScheduledTask.IsDue)
          {
            // & binds tighter than && and || binds loosest, so this reads (forceImports &&
            // Enabled) || ((Enabled & AutoRunIsSet) && IsDue); because of the enclosing check a
            // forced run also needs the rule to be due.
            if ((forceImports && userImpRule.Enabled) || userImpRule.Enabled & userImpRule.ImpRuleDefinition.ScheduledTask.AutoRunIsSet && userImpRule.ScheduledTask.IsDue)
            {
              // Cleared for the duration of the run and set back to true at the end whether or not
              // any file imported.
              userImpRule.ScheduledTask.AutoRunIsSet = false;
              userImpRule.ImpRuleDefinition.Logger.LogInformation("'" + userImpRule.ImpRuleDefinition.Name + "' TASK STARTING EXCEL IMPORTS");
              var projects = await _session.Projects.GetImportFilesProject(_session);
              // The external folder takes priority; project attachments are used only when it
              // yields null or no files.
              var importFiles = GetExternalImportFolderFiles(projects, userImpRule.ImpRuleDefinition);
              if (importFiles == null || importFiles.Count == 0)
              {
                importFiles = projects.GetAttachments(userImpRule.ImpRuleDefinition);
              }
              if (importFiles != null && importFiles.Count > 0)
              {
                foreach (var file in importFiles)
                {
                  if (file.LocalPath != null)
                  {
                    if (ImportUsersFromFile(file.LocalPath, userImpRule))
                    {
                      userImpRule.ImpRuleDefinition.Logger.LogInformation("'" + file.LocalPath + "' was imported.");
                      // Only files that imported are removed from the project and saved; a file
                      // that fails is left where it was found.
                      projects.Remove(file);
                      file.Save();
                      userImpRule.ScheduledTask.AutoRunIsSet = true;
                    }
                  }
                }
              }
              else
              {
                userImpRule.ImpRuleDefinition.Logger.LogInformation("Couldnt find file to import.");
              }
              // The rule is saved even when no file was found, so its state after the attempt is
              // stored.
              userImpRule.Save();
              userImpRule.ScheduledTask.AutoRunIsSet = true;
            }
          }
        }
      }
    }

    /// <summary>
    /// Runs Setup_Google_Integration on the user-groups project; ImportAssets calls this before
    /// every asset pass.
    /// </summary>
    private void Setup()
    {
      var userGroupsProject = _session.Data.GetProject(MqCenCore.VNProject.ProjTemplate.UserGroups);
      ConfigurationSetupData configSetup = new ConfigurationSetupData(userGroupsProject);
      configSetup.Setup_Google_Integration();
    }
    /// <summary>Imports the users from the given filePath</summary>
    /// <param name="filePath">Full File path</param>
    /// <param name="userImpRule">User Import rule to control which data is imported</param>
    /// <returns>True- if imported, False if not</returns>
    public bool ImportUsersFromFile(string filePath, UserImportRule userImpRule)
    {
      bool success = false;
      try
      {
        // A null, empty or nonexistent path returns false without logging.
        if (!String.IsNullOrEmpty(filePath) && File.Exists(filePath))
        {
          userImpRule.ImpRuleDefinition.Logger.LogInformation("Importing from " + filePath + " \r\n" + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + "\r\n");
          int replaceWithDeltaFile = 0;
          List<string> idsOfUnchangedRecords = null;
          if (replaceWithDeltaFile != 0 && filePath.EndsWith(ExcelImporter.EXT_CSV))
          {
            filePath = ReplaceWithDeltaFile(filePath, out idsOfUnchangedRecords);
          }
          Profiler profiler = new Profiler();
          profiler.Start("ImportUsersFromFile");
          // true asks GetSrcData to trim every cell; null comes back for an unreadable file or an
          // unhandled extension, and then nothing is imported and false is returned.
          DataTable srcData = GetSrcData(filePath, true);
          if (srcData != null)
          {
            VNProject usersProject = _session.Projects.GetUsersProject();

            ExcelUsersDataConverter converter = new ExcelUsersDataConverter();
            converter.LoadAdditionalMappings(srcData, usersProject, userImpRule.ImpRuleDefinition);
            userImpRule.ImpRuleDefinition.Logger.LogInformation("Rows to import:" + srcData.Rows.Count);
            converter.ConvertAll(srcData, _session, userImpRule.ImpRuleDefinition);
            userImpRule.ImpRuleDefinition.Logger.LogInformation("Starting to import now");
            userImpRule.Import(srcData, new string[] {UserGroup.BuiltinGroups.Users.Name});
            userImpRule.ImpRuleDefinition.TotalProcessed = srcData.Rows.Count;
            userImpRule.ImpRuleDefinition.Logger.LogInformation(DateTime.Now + ": Finished importing users from the file:" + filePath);
            // The source file is backed up only after a successful import; an exception before
            // this line skips the backup and the method returns false.
            MqFileUtils.Backup(filePath);
            success = true;
          }
          profiler.Stop();
          profiler.Finish();
        }
      }
      catch (System.Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return success;
    }

    /// <summary>
    /// Compares the file with its most recent earlier copy and, when one exists, writes lines added
    /// since then to filePath_add and removed lines to filePath_rem, returning the _add path;
    /// otherwise the original path is returned. The out list gets the row IDs read from the full
    /// current file before it is backed up.
    /// </summary>
    public string ReplaceWithDeltaFile(string filePath, out List<string> idsOfUnchangedRecords)
    {
      var returnedFilePath = filePath;
      idsOfUnchangedRecords = null;
      try
      {
        var previousFile = MqFileUtils.GetMostRecentFile(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath), "bak", filePath);
        // When no earlier file is found or the delta cannot be written, the original path is
        // returned unchanged and the out list stays null.
        if (previousFile != null && CreateDeltaFile(filePath, previousFile.FullName, filePath + "_add", filePath + "_rem"))
        {
          idsOfUnchangedRecords = CSV.GetIDsOfRows(filePath);
          MqFileUtils.Backup(filePath);
          returnedFilePath = filePath + "_add";
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return returnedFilePath;
    }

    /// <summary>
    /// Works as a set difference on whole lines: duplicates collapse and order follows first
    /// appearance, so new lines A,B,C against old lines B,C,D write A to the first output and D to
    /// the second.
    /// </summary>
    private bool CreateDeltaFile(string file1Path, string file2Path, string fileToCreate_InFirstNotInSecond, string fileToCreate_InSecondNotInFirst)
    {
      bool success = false;
      try
      {
        var file1 = File.ReadLines(file1Path);
        var file2 = File.ReadLines(file2Path);
        var inOneNotInTheOther = file1.Except(file2);
        var inTheOtherNotInOne = file2.Except(file1);
        if (inOneNotInTheOther != null)
        {
          File.WriteAllLines(fileToCreate_InFirstNotInSecond, inOneNotInTheOther);
          if (inTheOtherNotInOne != null)
          {
            File.WriteAllLines(fileToCreate_InSecondNotInFirst, inTheOtherNotInOne);
          }
          // Success depends only on both reads and writes finishing without an exception.
          success = true;
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return success;
    }

    /// <summary>
    /// Imports the assets.
    /// </summary>
    /// <param name="forceImports">if set to <c>true</c> [force imports].</param>
    public async Task ImportAssets(bool forceImports, string filePath = "")
    {
      // Setup runs on every call, even when filePath is given and no rule is processed.
      Setup();
      if (filePath == "")
      {
        foreach (DeviceImportRule impRule in _session.Rules.DeviceImportRules)
        {
          if (impRule.ScheduledTask.IsDue)
          {
            if ((forceImports && impRule.Enabled) || impRule.Enabled & impRule.ImpRuleDefinition.ScheduledTask.AutoRunIsSet && impRule.ScheduledTask.IsDue)
            {
              impRule.ScheduledTask.AutoRunIsSet = false;
              impRule.ImpRuleDefinition.Logger.LogInformation("'" + impRule.ImpRuleDefinition.Name + "' TASK STARTING EXCEL IMPORTS");
              var projects = await _session.Projects.GetImportFilesProject(_session);
              var importFiles = GetExternalImportFolderFiles(projects, impRule.ImpRuleDefinition);
              if (importFiles == null || importFiles.Count == 0)
              {
                importFiles = projects.GetAttachments(impRule.ImpRuleDefinition);
              }
              if (importFiles != null && importFiles.Count > 0)
              {
                foreach (var file in importFiles)
                {
                  if (file.LocalPath != null)
                  {
                    if (ImportAssetsFromFile(file.LocalPath, impRule))
                    {
                      impRule.ImpRuleDefinition.Logger.LogInformation("'" + file.LocalPath + "' was imported.");
                      projects.Remove(file);
                      file.Save();
                      impRule.ScheduledTask.AutoRunIsSet = true;
                    }
                  }
                }
              }
              else
              {
                impRule.ImpRuleDefinition.Logger.LogInformation("Couldnt find file to import.");
              }
              // Unlike ImportUsers, which saves the rule itself, this path saves the rule's
              // definition.
              impRule.ImpRuleDefinition.Save();
              impRule.ScheduledTask.AutoRunIsSet = true;
            }
          }
        }
      }
    }
    /// <summary>
    /// Gets the source data.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <param name="trimValues">whether to trim the values in the parsed file</param>
    /// <returns><see cref="DataTable"/> with the contents of the input file. Null if no file given</returns>
    private DataTable GetSrcData(string filePath, bool trimValues)
    {
      System.Data.DataTable srcData = null;
      try
      {
        MqEventLog.LogInformation("Starting GetSrcData");
        // An extension that matches no case leaves srcData null.
        switch (filePath)
        {
          // Extension checks ignore case, so "A.XLSX" is read as ".xlsx". ".xlsx" is tested before
          // ".xls" because a name ending in ".xlsx" does not end in ".xls" but sharing the prefix
          // could invite a wrong order.
          case string s when s.EndsWith(EXT_XLSX, StringComparison.OrdinalIgnoreCase):
            srcData = GetSrcData_xlsx(filePath);
            if (srcData != null)
            {
              if (trimValues)
              {
                VNDataTable.TrimAllValues(srcData);
              }
            }
            break;
          case string s when s.EndsWith(EXT_XLS, StringComparison.OrdinalIgnoreCase):
            srcData = GetSrcData_xls(filePath);
            if (srcData != null)
            {
              if (trimValues)
              {
                VNDataTable.TrimAllValues(srcData);
              }
            }
            break;
          case string s when s.EndsWith(EXT_CSV, StringComparison.OrdinalIgnoreCase):
            // CSV values are trimmed inside the parser rather than afterwards; JSON values are not
            // trimmed.
            srcData = GetSrcData_csv(filePath, trimValues);
            break;
          case string s when s.EndsWith(EXT_JSON, StringComparison.OrdinalIgnoreCase):
            srcData = GetSrcData_json(filePath);
            break;
        }
      }
      catch (System.Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return srcData;
    }

    private DataTable GetSrcData_xlsx(string filePath)
    {
      System.Data.DataTable sheet = null;
      try
      {
        FileStream stream = System.IO.File.OpenRead(filePath);
        if (stream != null)
        {
          // ExcelReaderFactory detects the workbook format from the stream contents.
          var reader = ExcelReaderFactory.CreateReader(stream);

          // UseHeaderRow makes the first row the column names instead of a data row.
          var conf = new ExcelDataSetConfiguration()
          {
            ConfigureDataTable = _ => new ExcelDataTableConfiguration()
            {
              UseHeaderRow = true
            }
          };
          _ = reader.Read();

          var dataSet = reader.AsDataSet(conf);
          if (dataSet != null)
          {
            // Only the first worksheet is read; any other sheets are ignored.
            sheet = dataSet.Tables[0];
          }
          stream.Close();
        }
      }
      catch (System.Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return sheet;
    }

    private DataTable GetSrcData_xls(string filePath)
    {
      System.Data.DataTable sheet;
      try
      {
        // HDR=Yes takes column names from the first row; the Jet 4.0 provider reads the legacy
        // binary .xls format.
        string strConn = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + filePath + ";Extended Properties=\"Excel 8.0;IMEX=0;HDR=Yes\"";
        OleDbConnection conn = new OleDbConnection(strConn);
        conn.Open();

        // Default sheet name, replaced by the first name listed in the schema table.
        string tableName = "Sheet1$";
        System.Data.DataTable schemaTable = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);         // get all the sheets from the worksheet
        if (schemaTable != null && schemaTable.Rows.Count >= 0)
        {
          // Sheet names in the schema table carry a trailing $, such as Sheet1$, which is the form
          // the SELECT below expects.
          tableName = schemaTable.Rows[0]["TABLE_NAME"].ToString();                                         // get the name of the first worksheet
        }

        // A closing bracket in the sheet name is doubled so it cannot end the bracketed identifier
        // early.
        OleDbCommand cmd = new OleDbCommand("SELECT * FROM [" + tableName.Replace("]", "]]") + "]", conn);                               // query string
        OleDbDataAdapter da = new OleDbDataAdapter(cmd);
        sheet = new System.Data.DataTable();                                                                  // create a data table to hold the sheet
        // Locale sets the culture the table uses for string comparison and sorting.
        sheet.Locale = CultureInfo.CurrentCulture;

        da.Fill(sheet);                                                                                 // fill the excel data to data table
        conn.Close();
      }
      catch (System.Exception ex)
      {
        MqEventLog.LogError(ex);
        // Any failure, including opening the provider, returns null.
        sheet = null;
      }
      return sheet;
    }

    private DataTable GetSrcData_csv(string filePath, bool trimValues)
    {
      System.Data.DataTable src = null;
      try
      {
        // A parse exception is logged below and null is returned.
        src = CSV.CSVFileToDataSet(filePath, trimValues);
      }
      catch (System.Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return src;
    }

    private DataTable GetSrcData_json(string filepath)
    {
      System.Data.DataTable src = null;
      try
      {
        // The expected JSON shape is an array of flat row objects that maps to DataTable columns.
        src = File.ReadAllText(filepath).JSON_Deserialize<DataTable>();
      }
      catch (System.Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return src;
    }
    /// <summary>
    /// Gets the full paths to import files.
    /// </summary>
    /// <param name="project">Project to get the data from</param>
    /// <returns>A collection of <see cref="VNAttachment"/> items to be imported</returns>
    public VNAttachmentCollection GetFolderFiles(VNProject project, ImportRule rule)
    {
      VNAttachmentCollection vNAttachments = null;
      try
      {
        // A temporary attachment carrying the rule's ID is built only to ask BasePath for the
        // rule's storage folder; it is not added to any collection.
        VNAttachment att = new VNAttachment(project);
        att.ID = rule.ID;
        string storageFolder = att.BasePath(ConfigurationItem.DtsFields.ImportFiles.GID);
        vNAttachments = GetFolderFiles(project, rule, storageFolder);
      }
      catch (System.Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return vNAttachments;
    }
    private VNAttachmentCollection GetExternalImportFolderFiles(VNProject project, ImportRule rule)
    {
      VNAttachmentCollection vNAttachments = null;
      try
      {
        // For rule ID 42 the folder is the external imports folder joined with 42, giving each
        // rule its own drop folder.
        string importFolder = Path.Combine(VIZORInstallationPaths.ExternalImportsFolder(), rule.ID.ToString());
        vNAttachments = GetFolderFiles(project, rule, importFolder);
      }
      catch (System.Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return vNAttachments;
    }
    private VNAttachmentCollection GetFolderFiles(VNProject project, ImportRule rule, string importFolder)
    {
      // Null, not an empty collection, is returned when the folder is missing or holds no matching
      // files; the import loops treat both alike.
      VNAttachmentCollection vNAttachments = null;
      try
      {
        var importFilesTypes = new[] { EXT_XLSX, EXT_XLS, EXT_CSV, EXT_JSON };
        if (Directory.Exists(importFolder))
        {
          MqEventLog.LogInformation("GetFolderFiles looking for files in " + importFolder);
          // Results are grouped by extension in this order, so .xlsx files come before .xls, .csv
          // and .json.
          foreach (string extension in importFilesTypes)
          {
            // The "*.xls" pattern also matches ".xlsx" files because Windows extension matching
            // treats three-letter extensions specially, so only names ending in the extension are kept.
            string[] filesInFolder = Directory.GetFiles(importFolder, "*" + extension).Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (string fileName in filesInFolder)
            {
              VNAttachment attachment = new VNAttachment(project);
              // Name holds the path returned by Directory.GetFiles, which includes the folder
              // passed in.
              attachment.Name = fileName;
              attachment.Source = AttachmentSource.FilePath;
              MqEventLog.LogInformation("Found " + fileName);
              if (vNAttachments == null)
              {
                vNAttachments = new VNAttachmentCollection(project);
              }
              vNAttachments.Add(attachment);
            }
          }
        }
      }
      catch (System.Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return vNAttachments;
    }

  }
}
