/*
 * Creates SQL Server databases from script folders: each subfolder of a root folder describes one
 * database through a DBInfo.ini file, a Schema folder and a Data folder. For each subfolder the
 * code logs in with administrative rights, checks sys.databases for the name, creates the database
 * only if it is absent, and turns AUTO_CLOSE off. It then logs into the new database and runs the
 * schema scripts as whole files, followed by the data scripts split into single INSERT statements.
 * Failures are logged and turned into false results rather than thrown. A failed statement does
 * not stop the statements or folders after it.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.IO;

using MqDBTools404;
using MqUtilsNET;
using System.Runtime.InteropServices;

namespace CyneZo
{
	public class VNDBScripter
	{
        /// <summary>
        /// Each immediate subfolder is processed on its own; one failing subfolder sets the result
        /// to false but the loop still tries the rest.
        /// </summary>
        public bool CreateDBsFromFolder(string sFolder, string sSQLServer)
        {
            try
            {
                bool OK = true;
                foreach (String folder in Directory.GetDirectories(sFolder))
                {
                    if (!CreateDBFromScripts(folder, sSQLServer))
                    {
                        MqUtilsNET.MqEventLog.LogWarning("VNDBScripter.CreateDBsFromFolder - failed with folder " + folder);
                        OK = false;
                    }


                }

                return OK;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the database was newly created and both the schema and data
        /// scripts ran without a failed statement. A missing ini file, an empty name, an existing
        /// database or a failed login all give false.
        /// </summary>
        private bool CreateDBFromScripts(string sDBInfoFolder, string sSQLServer)
        {
            try
            {

                bool bRet = false;
                string sDBSchemaFile = Path.Combine(sDBInfoFolder, "DBInfo.ini");

                if (File.Exists(sDBSchemaFile) == true)
                {
                    VNIniMgr oIni = new VNIniMgr(sDBSchemaFile);
                    string sDBName = oIni.Read("Name", "DBInfo");
                    string sAdmin = "dbserviceuser";
                    string sPass = SQLServerManager.GetVZP("ENCODED_PASSWORD_PLACEHOLDER");

                    if (sDBName != "")
                    {
                        CMqSQLServer oSQLSvr = (CMqSQLServer)Activator.CreateInstance(
     Marshal.GetTypeFromCLSID(new Guid("AC25F5FA-4227-11D4-9703-00105AA730A1")));
                        string sMsg = "";
                        bool bFlag = true;

                        // The name is escaped twice: single quotes are doubled for the string
                        // literal, and closing brackets are doubled for the [name] identifier. For
                        // example, o'b]x becomes 'o''b]x' in the literal and [o'b]]x] in the
                        // identifier.
                        string sQuotedName = (sDBName ?? "").Replace("'", "''");
                        string sBracketName = (sDBName ?? "").Replace("]", "]]");


                        if (oSQLSvr.LogInSA(ref sMsg, ref sSQLServer, ref bFlag))
                        {

                            //See if DB exists, if not, create
                            String sSql = "SELECT COUNT(*) FROM sys.databases WHERE Name='" + sQuotedName + "'";
                            sMsg = null;
                            int nCount = oSQLSvr.RunStoredProcedureOneResult(ref sSql, ref sMsg);
                            // Only a count of zero leads to creation; an existing database is left
                            // untouched and reported as a warning, and the method then returns
                            // false.
                            if (nCount == 0)
                            {
                                MqUtilsNET.MqEventLog.LogInformation("Creating Database " + sDBName);
                                sSql = "CREATE DATABASE [" + sBracketName + "]";
                                int nRecordsAffected = 0, nErr = 0;
                                bFlag = false;
                                if (oSQLSvr.RunStoredProcedureNoResults(ref sSql, ref bFlag, ref nRecordsAffected, ref nErr))
                                {
                                    //Set auto close for the new db to off to solve overhead issue
                                    try
                                    {
                                        // A failure here is logged only; the database already
                                        // exists, so script loading goes ahead anyway.
                                        sSql = "ALTER DATABASE [" + sBracketName + "] SET AUTO_CLOSE OFF";
                                        bFlag = false;
                                        nRecordsAffected = 0;
                                        nErr = 0;
                                        oSQLSvr.RunStoredProcedureNoResults(ref sSql, ref bFlag, ref nRecordsAffected, ref nErr);
                                    }
                                    catch (Exception ex)
                                    {
                                        MqUtilsNET.MqEventLog.LogWarning("Unable to set Auto Close to off for " + sDBName + ex.Message);
                                    }

                                    //Actually log into the DB
                                    if (oSQLSvr.LogIn(ref sAdmin, ref sPass, ref sDBName, ref sSQLServer) == true)
                                    {
                                        string sSchemaFolder = Path.Combine(sDBInfoFolder, "Schema");
                                        string sDataFolder = Path.Combine(sDBInfoFolder, "Data");
                                        // Both folders must exist, and data is loaded only after
                                        // every schema statement succeeded, so tables exist before
                                        // rows are inserted.
                                        if (Directory.Exists(sSchemaFolder) && Directory.Exists(sDataFolder))
                                        {
                                            if (ExecuteSQLFiles(sSchemaFolder, oSQLSvr, false) == true)
                                            {
                                                bRet = ExecuteSQLFiles(sDataFolder, oSQLSvr, true);
                                            }
                                        }

                                    }
                                }

                            }
                            else
                            {
                                MqUtilsNET.MqEventLog.LogWarning("CreateDBFromScripts - " + sDBName + " not created because it already exists on server " + sSQLServer);

                            }
                        }

                    }
                }
                else
                {
                    MqUtilsNET.MqEventLog.LogWarning("Unable to create DB, " + sDBSchemaFile + " doesn't exist");
                }

                return bRet;

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }




        }

        /// <summary>
        /// Returns false when any statement failed.
        /// </summary>
        private bool ExecuteSQLFiles(string sFolder, CMqSQLServer oSQLSvr, bool bRunSingleLine)
        {
            try
            {
                //Get all sQL files in folder and run them one at a time
                bool bRet = true;
                // Files run in the order Directory.GetFiles returns them, which the code does not
                // sort.
                string[] sFiles = Directory.GetFiles(sFolder, "*.sql");
                foreach (string sFile in sFiles)
                {

                    string sSQL = File.ReadAllText(sFile);
                    int CurPos = 1;
                    int IncPos = 0;
                    string sStatement = "";
                    if (sSQL != "")
                    {
                        // Schema files are sent as one batch per file, while data files are split
                        // so each INSERT runs and fails on its own.
                        if (bRunSingleLine == false)
                        {
                            // The call is placed before "&& bRet" so every statement still runs
                            // after an earlier failure, while the result stays false.
                            bRet = ExecuteSQL(sSQL, oSQLSvr) && bRet;
                        }
                        else
                        {
                            // seperate SQL into lines to be executed one line at a time.
                            // each line has the format:
                            // INSERT [dbo].[tblIP_ChoiceFields] (...) VALUES (...)

                            string InsertCommand = "INSERT [dbo].";
                            // CurPos is one-based and IncPos is the zero-based start of the next
                            // "INSERT [dbo]." found from index CurPos+1. For "INSERT
                            // [dbo].a\nINSERT [dbo].b", the first pass finds 15 and runs
                            // characters 0–13. The second pass starts at index 14, finds nothing
                            // (-1), and runs "\nINSERT [dbo].b" to the end. CurPos then becomes
                            // -1, which ends the loop.
                            while (CurPos > 0)
                            {
                                IncPos = sSQL.IndexOf(InsertCommand, CurPos + 1);
                                // IncPos is -1 when no further INSERT exists, making the
                                // difference negative, so the else branch takes the rest of the
                                // text; it can never equal CurPos because the search starts after
                                // it.
                                if (IncPos - CurPos > 0)
                                {
                                    sStatement = sSQL.Substring(CurPos - 1, IncPos - CurPos);
                                }
                                else
                                {
                                    sStatement = sSQL.Substring(CurPos - 1);
                                }
                                bRet = ExecuteSQL(sStatement, oSQLSvr) && bRet;
                                CurPos = IncPos;
                            }
                        }
                    }

                }

                return bRet;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }


        }


        /// <summary>
        /// Empty text counts as success without a server call. A false return and an exception from
        /// the server call are both logged with the statement text and reported as false.
        /// </summary>
        private bool ExecuteSQL(string sSQL, CMqSQLServer oSQLSvr)
        {
            try
            {
                bool bRet = true;

                if (sSQL != "")
                {
                    try
                    {
                    
                        bool OK = false;

                        int nRecordsAffected = 0;
                        int nErr = 0;
                        if (oSQLSvr.RunStoredProcedureNoResults(ref sSQL, ref OK, ref nRecordsAffected, ref nErr) == false)
                        {
                            MqUtilsNET.MqEventLog.LogWarning("VNDBScripter.ExecuteSQLFiles - failed with " + sSQL);

                            bRet = false;
                        }
                    }
                    catch (Exception ex)
                    {

                        MqEventLog.LogError(ex);
                        MqUtilsNET.MqEventLog.LogWarning("VNDBScripter.ExecuteSQLFiles - failed with " + sSQL);
                        bRet = false;

                    }
                }

              
                return bRet;



            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }

        }
	}
}
