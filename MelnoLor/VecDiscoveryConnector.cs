/*
 * Connector for VecDiscovery sources, recognised by rules that read from NODES. Before the query
 * runs, it checks that the base checks passed and that a service logon info file exists. If so, it
 * opens a trusted session to the users database and tidies the source. Duplicate computers by
 * serial number are removed first. Then NODES.FKLOCATIONS is filled in from, in turn, the offline
 * ID prefix, the Active Directory OU and the domain name. Each fill step touches only rows still
 * without FKLOCATIONS, so the first step that matches decides a computer's organization.
 * GetSelectAppend exports FKLOCATIONS as the organization when no fixed organization is
 * configured.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Data;
using MqUtilsNET;
using CyneZo;
using MqCenCore;

namespace MelnoLor
{
    /// <summary>
    ///  A connector of VecDiscovery 
    /// </summary>
    class VecDiscoveryConnector : GenericSQLQueryFilesExternalDataConnector
    {
        /// <summary>
        /// The first 4 characters of the offline ID are compared with a user account abbreviation:
        /// for example, a value "AB12-0001" matches the abbreviation "AB12".
        /// </summary>
        const int OFFLINE_PREFIX_LENGTH = 4;
        const string PROP_OFFLINE_ID = "$OfflineId";


        public VecDiscoveryConnector(MqCenCore.ExtConnectorConfiguration config, DataTable dtQueryRules) : base(config, dtQueryRules)
        {
        }

        public static bool IsConnectorOfType(DataTable dtExportRules)
        {
            bool isVecDisco = false;
            foreach (DataRow dr in dtExportRules.Rows)
            {
                // Case-sensitive substring match on tSQLFrom; one matching row is enough.
                if (VNDataRow.Get(dr, "tSQLFrom").Contains("NODES"))
                {
                    isVecDisco = true;
                    break;
                }
            }
            return isVecDisco;
        }

        public override bool OnBeforeQueryData(ExtSystemFileTx fileTx)
        {
            bool queryNow = base.OnBeforeQueryData(fileTx);
            // The session work never changes the return value; failures there are logged and the
            // run still goes ahead.
            if (queryNow )
            {
                string logonInfoFile = MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile();
                if (!String.IsNullOrEmpty(logonInfoFile) && File.Exists(logonInfoFile))
                {
                    MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                    MqCenCore.VNLogonInfoFile logonInfo = new MqCenCore.VNLogonInfoFile(logonInfoFile);
                    if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "<TRUSTED_SESSION_KEY>"))
                    {
                        FixComputerUniqueness(session, Source); 
                        SetComputerOrganization(session, Source);
                    }
                    // Closed whether or not the trusted session opened.
                    session.CloseSession();
                }
                else
                {
                    MqEventLog.LogInformation("The Vector Discovery connector can only set the Organization ID if it's local to the VIZOR server. Missing logon info file " + logonInfoFile,
                            MqEventLog.EventLogLevel.LogWarning);
                }
            }
            return queryNow;
        }

        /// <summary>
        /// Setup runs first to ensure the users fields and the extra PKGRPTDB fields exist. Prefix
        /// matching then runs before the AD-based steps, so it takes precedence, because each later
        /// step skips rows that already have FKLOCATIONS.
        /// </summary>
        void SetComputerOrganization(MqCenCore.MqCensusSessionCore session, CyneZo.VNDataStore dsSource)
        {
            Setup(session, dsSource);
            SetComputerOrganizationFromPrefix(dsSource, session);
            SetComputerOrganizationFromADDomain(dsSource, session);
        }

        void Setup(MqCenCore.MqCensusSessionCore session, CyneZo.VNDataStore source)
        {
            try
            {
                //make sure we have the Organization ID
                MqCenCore.UsersSetup  usSetup = new UsersSetup(session.Projects.GetUsersProject());
                // If this throws, the PKGRPTDB fields below are not added in this run, because
                // both steps share one try.
                usSetup.Setup_Fields();

                SetupVecDiscoverydb(session, source);
            }catch(Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        void SetupVecDiscoverydb(MqCenCore.MqCensusSessionCore session, CyneZo.VNDataStore source)
        {
            try
            {
                DBTable pkgrDBTable = source.GetTable("PKGRPTDB");
                pkgrDBTable.AddField("ISPATCH", DataType.Integer, 10);
                pkgrDBTable.AddField("FKLOCATIONS", DataType.Long, 3);
                
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        
        void FixComputerUniqueness(MqCenCore.MqCensusSessionCore session, CyneZo.VNDataStore source)
        {
            try
            {
                SQLStatementBuilder sb = new SQLStatementBuilder();
                // Each row returned by the duplicates query carries a PCSERIALNUM, which is
                // resolved on its own below.
                sb.SelectDuplicates("HWMAIN", new string[] { "PCSERIALNUM" });
                VNDataRowCollection rows = source.ExecuteQuery_GetRows(sb.GetSQL());
                if (rows != null)
                {
                    foreach (VNDataRow row in rows)
                    {
                        RemoveDuplicatesOfSerialNumber(session, source, row.Get("PCSERIALNUM"));
                    }
                }
            } catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        void RemoveDuplicatesOfSerialNumber(MqCenCore.MqCensusSessionCore session, CyneZo.VNDataStore source, string sn)
        {
            try
            {
                // Blank or whitespace serial numbers are skipped, so machines lacking a serial are
                // never removed here.
                if (!String.IsNullOrWhiteSpace(sn))
                {
                    string log = "Removing old duplicates of the computer with serial number: " + sn;
                    SQLStatementBuilder sb = new SQLStatementBuilder();
                    sb.Select("HWMAIN", new string[] { "NODENAME", "FKNODES" });
                    sb.AddEqualCondition("PCSERIALNUM", sn);
                    // Newest HWDATE first, so the most recently reported computer name is the one
                    // kept.
                    sb.Sort("HWDATE", OrderDirection.Descending);
                    VNDataRowCollection rows = source.ExecuteQuery_GetRows(sb.GetSQL());

                    string computerName = "";
                    //Do not delete the first row. All the rest that have the same serial number but a different computer name needs to be deleted.
                    foreach (VNDataRow row in rows)
                    {
                        // Example: rows PC-B (newest), PC-A, PC-B keep PC-B, remove PC-A and leave
                        // the second PC-B, since rows carrying the kept name are never removed. If
                        // the newest row has an empty name, the next row becomes the kept one.
                        if (String.IsNullOrEmpty(computerName))
                        {
                            computerName = row.Get("NODENAME");
                            log += "\nWe will keep the computer with the name: " + computerName ;
                        }
                        else if (computerName != row.Get("NODENAME"))
                        {
                            //delete the computer 
                            VecDiscoveryComputer vdc = new VecDiscoveryComputer(row.Get("NODENAME"), source);
                            // The ID comes from FKNODES, which the log reports as the tSID.
                            vdc.ID = row.GetL("FKNODES");
                            vdc.RemoveBecauseDuplicateSerialNumber(session);

                            log += "\nWe will remove the computer with the name: " + vdc.ComputerName + " and Vector Discovery ID (tSID): " + vdc.ID;
                        }
                    }
                    MqEventLog.LogInformation(log);
                }                
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        void SetComputerOrganizationFromPrefix(CyneZo.VNDataStore dsSource, MqCenCore.MqCensusSessionCore session)
        {
            try
            {
                SetComputerOrganizationFromPrefix_RunSQL(dsSource, session.GetUsersDataStore());
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        
        void SetComputerOrganizationFromPrefix_RunSQL(VNDataStore dsSource, VNDataStore dsUsers)
        {
            try
            {
                // Sets FKLOCATIONS on each unassigned node to the ID of an organization account
                // whose abbreviation equals the first 4 characters of the node's $OfflineId
                // property. Nodes without a match stay NULL. The users database is addressed by a
                // three-part name, so it has to be on the same SQL Server instance as the source.
                string sql = "UPDATE NODES SET FKLOCATIONS = U." + UserAccount.DtsFields.ID.Name + " FROM NODES AS N " +
               " LEFT JOIN NODEPROP AS NP ON N.NODENAME = NP.NODENAME" +
               " LEFT JOIN " + MqCenUtils.BracketString(dsUsers.DatabaseName) + ".dbo.tblUser AS U ON U." + UserAccount.DtsFields.Abbreviation.Name + " = SUBSTRING(NP.PROPVALUE, 1," + OFFLINE_PREFIX_LENGTH + ") " +
               " WHERE FKLOCATIONS IS NULL " +
               " AND NP.PROPNAME = '" + PROP_OFFLINE_ID + "' " +
               " AND U." + UserAccount.DtsFields.Security_Type.Name + " = " + (int)ConsoleUser.UserSecurityType.Organization +
               " AND U." + UserAccount.DtsFields.Abbreviation.Name + " IS NOT NULL ";

                dsSource.ExecuteNonQuery(sql);
            } catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        void SetComputerOrganizationFromADDomain(CyneZo.VNDataStore dsSource, MqCenCore.MqCensusSessionCore session)
        {
            try
            {
                // The OU-based update runs before the plain domain update, so an OU match takes
                // precedence.
                SetComputerOrganizationFromADOU_RunSQL(dsSource, session.GetUsersDataStore());
                SetComputerOrganizationFromDomain_RunSQL(dsSource, session.GetUsersDataStore());

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        void SetComputerOrganizationFromADOU_RunSQL(VNDataStore dsSource, VNDataStore dsUsers)
        {
            try
            {
                // Takes the part of the OU name before its first backslash, or the whole name if
                // it has none, and compares it with the organization account's network domain.
                // "CORP\Sales" gives CHARINDEX 5 and so "CORP"; "CORP" gives CHARINDEX 0, so LEN 4
                // is used and the result is again "CORP".
                string sql = "UPDATE NODES SET FKLOCATIONS = U." + UserAccount.DtsFields.ID.Name + " FROM NODES AS N " +
               " LEFT JOIN ADOUMEMBERS AS AM ON N.NODENAME = AM.NODENAME" +
               " LEFT JOIN ADOUNAMES AS AN ON AM.OUID = AN.OUID" +
               " LEFT JOIN " + MqCenUtils.BracketString(dsUsers.DatabaseName) + ".dbo.tblUser AS U ON U." + UserAccount.DtsFields.Network_Domain.Name + " = SUBSTRING(AN.OUNAME, 1, IIF(CHARINDEX('\\', AN.OUNAME, 1 )<1, LEN(AN.OUNAME), CHARINDEX( '\\', AN.OUNAME, 1 )-1 ) ) " +
               "WHERE FKLOCATIONS IS NULL " +
               " AND U." + UserAccount.DtsFields.Security_Type.Name + " = " + (int)ConsoleUser.UserSecurityType.Organization +
               " AND U." + UserAccount.DtsFields.Network_Domain.Name + " IS NOT NULL ";

                dsSource.ExecuteNonQuery(sql);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        void SetComputerOrganizationFromDomain_RunSQL(VNDataStore dsSource, VNDataStore dsUsers)
        {
            try
            {
                // Last fallback: matches the node's DOMAINNAME directly against the organization
                // account's network domain.
                string sql = "UPDATE NODES SET FKLOCATIONS = U." + UserAccount.DtsFields.ID.Name + " FROM NODES AS N " +
               " LEFT JOIN " + MqCenUtils.BracketString(dsUsers.DatabaseName) + ".dbo.tblUser AS U ON U." + UserAccount.DtsFields.Network_Domain.Name + " = N.DOMAINNAME " +
               " WHERE FKLOCATIONS IS NULL " +
               " AND U." + UserAccount.DtsFields.Security_Type.Name + " = " + (int)ConsoleUser.UserSecurityType.Organization +
               " AND U." + UserAccount.DtsFields.Network_Domain.Name + " IS NOT NULL ";

                dsSource.ExecuteNonQuery(sql);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Unlike the base version, this always emits both columns. Organization is the quoted
        /// configured ID or, if none is set, the FKLOCATIONS column filled above. Location is the
        /// quoted LocationID, even when it is empty. With no organization and location "L1", the
        /// result is ", FKLOCATIONS AS " plus the bracketed Organization, then ", " plus the quoted
        /// L1, " AS " and the bracketed Location.
        /// </summary>
        public override string GetSelectAppend()
        {
            string organization = "";
            if (!String.IsNullOrEmpty(Configuration.Settings.OrganizationID))
            {
                organization = ", " + VNString.SurroundSingleQuote(Configuration.Settings.OrganizationID);
            } else
            {
                organization = ", " + "FKLOCATIONS";
            }
            organization = organization + " AS " + MqCenUtils.BracketString("Organization");
            return organization + ", " + VNString.SurroundSingleQuote(Configuration.Settings.LocationID) + " AS " + MqCenUtils.BracketString("Location");
        }

    }
}
