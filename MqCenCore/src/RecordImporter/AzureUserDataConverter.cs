/*
 * Converts Azure user rows for one group before the generic user converter stores them. The
 * constructor looks up the group's display name in the OU configuration table to get a default
 * organization and OU, falling back to the import rule's organization name. RequiredMappedFields
 * lazily builds a fixed list that pairs external Graph column names with internal user fields.
 * ConvertMappedDataRowColumn runs field-specific handlers that rewrite the row's external column
 * in place, then passes the same column to UserDataConverter, so the generic step sees the
 * rewritten value. Every step logs and swallows its exceptions instead of throwing.
 */
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static MqUtilsNET.MqEventLog;
using DBUtils = CyneZo;

namespace RecordImporter
{
    class AzureUserDataConverter : IImportRecordConverter
    {
        private readonly GraphServiceClient _client;
        private readonly MqCensusSessionCore _session;
        private readonly UserDataConverter _userDataConverter;
        ImportRule _importRule = null;
        List<MappedField> _requiredMappedFields;
        /// <summary>
        /// Group display name; the OU lookup matches it against the table's name column.
        /// </summary>
        private readonly string _group;
        /// <summary>
        /// Default organization name for rows with no organization value: the group's configured
        /// organization, else the rule's organization, else empty.
        /// </summary>
        private readonly string _org;
        /// <summary>
        /// nID of the matching OU row as text, or empty when the group has no row with a positive
        /// organization.
        /// </summary>
        private readonly string _ou;
        private const string AU_OU = "tblAD_OU";
        private const string NAME = "tname";
        public AzureUserDataConverter(MqCensusSessionCore session, GraphServiceClient client, ImportRule importRule, Group group)
        {
            _session = session;
            _client = client;
            _userDataConverter = new UserDataConverter(_session);
            _importRule = importRule;
            _userDataConverter.ImportRule = _importRule;
            _group = group.DisplayName;
            // Runs during construction, so it touches the database once per converter, which means
            // once per imported group.
            _org = GetOrgAndOuFromGroup(_group, out _ou);
            if (string.IsNullOrEmpty(_org) && _importRule.Organization != null && !string.IsNullOrEmpty(_importRule.Organization.Name))
            {
                _org = _importRule.Organization.Name;
            }
        }

        public bool ConvertPropertiesInLowerLevels => false;

        public ImportRule ImportRule
        {
            get
            {
                return _importRule;
            }
            set
            {
                _importRule = value;
            }
        }
        /// <summary>
        /// Built on first read and then cached. The mapped fields carry the rule ID that
        /// _importRule had at that moment.
        /// </summary>
        public List<MappedField> RequiredMappedFields
        {
            get
            {
                if (this._requiredMappedFields == null)
                {
                    this._requiredMappedFields = LoadRequiredMappedFields();
                }
                return this._requiredMappedFields;
            }
        }
        /// <summary>
        /// Several external names are reused on purpose of the list as built. Department appears
        /// twice, "Mail" feeds both Email_1 and UserName, and "Notes" feeds both Comments and
        /// Organizational_Unit. Entries that use DtsFields.X.Name take the internal field's own
        /// name as the external column name.
        /// </summary>
        private List<MappedField> LoadRequiredMappedFields()
        {
            List<MappedField> list = new List<MappedField>();

            MappedField item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "id",
                FieldID = MqCenCore.UserAccount.DtsFields.ExternalID.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "givenName",
                FieldID = MqCenCore.UserAccount.DtsFields.First_Name.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "surName",
                FieldID = MqCenCore.UserAccount.DtsFields.Last_Name.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = MqCenCore.UserAccount.DtsFields.Country.Name,
                FieldID = MqCenCore.UserAccount.DtsFields.Country.ID,
                CreateChoiceValIfMissing = true
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "state",
                FieldID = MqCenCore.UserAccount.DtsFields.StateProv.ID,
                CreateChoiceValIfMissing = true
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "Department",
                FieldID = MqCenCore.UserAccount.DtsFields.Department.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = MqCenCore.UserAccount.DtsFields.PostalCode.Name,
                FieldID = MqCenCore.UserAccount.DtsFields.PostalCode.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = MqCenCore.UserAccount.DtsFields.City.Name,
                FieldID = MqCenCore.UserAccount.DtsFields.City.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = MqCenCore.UserAccount.DtsFields.StreetAddress_1.Name,
                FieldID = MqCenCore.UserAccount.DtsFields.StreetAddress_1.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = MqCenCore.UserAccount.DtsFields.EmployeeID.Name,
                FieldID = MqCenCore.UserAccount.DtsFields.EmployeeID.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "businessPhones",
                FieldID = MqCenCore.UserAccount.DtsFields.Phone_1.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "mobilePhone",
                FieldID = MqCenCore.UserAccount.DtsFields.Phone_2.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "external",
                FieldID = MqCenCore.UserAccount.DtsFields.Phone_3.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "officeLocation",
                FieldID = MqCenCore.UserAccount.DtsFields.Location.ID,
                CreateChoiceValIfMissing = true
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = MqCenCore.UserAccount.DtsFields.Department.Name,
                FieldID = MqCenCore.UserAccount.DtsFields.Department.ID
            };
            // Reset to false first so that only a Yes in the rule's AddNewUserDepts setting lets
            // this Department entry create new choice values.
            item.CreateChoiceValIfMissing = false;
            //use this custom property to determine whether to add new value when import user records.
            if (_importRule.DtsRecord.GetFieldValueL(MqCenCore.ConfigurationItem.DtsFields.AddNewUserDepts) == (int)BooleanDef.Yes)
            {
                item.CreateChoiceValIfMissing = true;
            }
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = MqCenCore.UserAccount.DtsFields.JobTitle.Name,
                FieldID = MqCenCore.UserAccount.DtsFields.JobTitle.ID,
                CreateChoiceValIfMissing = true
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = MqCenCore.UserAccount.DtsFields.Groups.Name,
                FieldID = MqCenCore.UserAccount.DtsFields.Groups.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "Mail",
                FieldID = MqCenCore.UserAccount.DtsFields.Email_1.ID
            };
            list.Add(item);
            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "Mail",
                FieldID = MqCenCore.UserAccount.DtsFields.UserName.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "signInActivity",
                FieldID = MqCenCore.UserAccount.DtsFields.LastLogonTime.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "EmployeeOrgData",
                FieldID = MqCenCore.UserAccount.DtsFields.Organization.ID,
                CreateChoiceValIfMissing = true
            };
            // CreateChoiceValIfMissing is what lets ConvertRecordField_Organization fill a default
            // organization and create organizations that do not yet exist.
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "Category",
                FieldID = MqCenCore.UserAccount.DtsFields.Category.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "Notes",
                FieldID = MqCenCore.UserAccount.DtsFields.Comments.ID
            };
            list.Add(item);

            item = new MappedField(_session, _importRule.ID)
            {
                ExternalFieldName = "Notes",
                FieldID = MqCenCore.UserAccount.DtsFields.Organizational_Unit.ID
            };
            list.Add(item);

            return list;
        }
        /// <summary>
        /// The handlers are tested with separate ifs on the field ID, so at most one of them
        /// matches a given field. Whichever handler runs changes the DataRow column named by
        /// ExternalFieldName, and the generic converter then reads that column. If any argument is
        /// null, nothing is converted or logged.
        /// </summary>
        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow mappedRecord, MappedField mappedField)
        {
            try
            {
                if (col != null && mappedRecord != null && mappedField != null)
                {
                    MqEventLog.LogInformation("Before convert,[" + mappedField.ExternalFieldName + "] value:" + mappedRecord.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull());
                    if (mappedField.FieldID == MqCenCore.UserAccount.DtsFields.Location.ID)
                    {
                        ConvertRecordField_Location(col, mappedRecord, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.Email_1.ID)
                    {
                        ConvertRecordField_Email(col, mappedRecord, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.Supervisor.ID)
                    {
                        ConvertRecordField_Supervisor(col, mappedRecord, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.Organization.ID)
                    {
                        ConvertRecordField_Organization(col, mappedRecord, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == MqCenCore.UserAccount.DtsFields.Organizational_Unit.ID)
                    {
                        ConvertRecordField_OU(col, mappedRecord, mappedField, _importRule);
                    }
                    // Always runs after the field-specific handler, so a location name already
                    // turned into an ID, for example, reaches the generic converter as the ID
                    // text.
                    _userDataConverter.ConvertMappedDataRowColumn(col, mappedRecord, mappedField);
                    MqEventLog.LogInformation("After convert,[" + mappedField.ExternalFieldName + "] value:" + mappedRecord.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull());
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Fatal_Errors);
            }
        }

        private void ConvertRecordField_OU(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule importRule)
        {
            try
            {
                // Fills the OU only when the mapping allows new values, the incoming value is
                // empty, and the group resolved to an OU. An existing value is never replaced.
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing && record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull() == "" && !string.IsNullOrEmpty(_ou))
                {
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = _ou;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Fatal_Errors);
            }
        }

        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }

        /// <summary>
        /// Accepts every source object, so no row is rejected at this stage.
        /// </summary>
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return true;
        }

        private void ConvertRecordField_Email(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                // Only the rule's own mapped fields are searched for the UserName mapping, not
                // RequiredMappedFields. Without such a mapping the email column is left as it is.
                if (col != null && record != null)
                {
                    //No email set. Use username
                    MappedField mappedFieldUserName = rule.MappedFields.Where(f => f.FieldID == MqCenCore.UserAccount.DtsFields.UserName.ID).FirstOrDefault();
                    if (mappedField != null && mappedFieldUserName != null)
                    {
                        // Copies only into an empty email and only from a non-empty user name. For
                        // example, email "" and user name "abc" leave the email as "abc", while
                        // email "x" stays "x".
                        if (record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull() == ""
                        && record.VNDataRow.DataRow[mappedFieldUserName.ExternalFieldName].IfNull() != "")
                        {
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = record.VNDataRow.DataRow[mappedFieldUserName.ExternalFieldName].IfNull();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Fatal_Errors);
            }
        }
        /// <summary>
        /// Convert location name to internal ID.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="record"></param>
        /// <param name="mappedField"></param>
        /// <param name="rule"></param>
        private void ConvertRecordField_Location(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    string val = record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull();
                    if (val != "")
                    {
                        // FirstWithAnyKey matches the text against the session's locations. If
                        // none matches, the raw text stays in the column for the generic
                        // converter.
                        VNLocation loc = _session.Locations.FirstWithAnyKey(val);
                        if (loc != null)
                        {
                            val = loc.ID.ToString();
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = val;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Fatal_Errors);
            }
        }

        private void ConvertRecordField_Organization(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    // Without CreateChoiceValIfMissing the organization value passes through
                    // untouched.
                    if (mappedField.CreateChoiceValIfMissing)
                    {
                        string val = record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull();
                        // An empty incoming value takes the group-derived or rule-derived default
                        // kept in _org.
                        if (val == "" && _org != null)
                        {
                            val = _org;
                        }
                        if (val != "")
                        {
                            OrganizationCollection orgs = new OrganizationCollection(_session);
                            // An existing organization keeps its name as the value. A missing one
                            // is created, and the value becomes the new ID as text; for example,
                            // "Sales" not found and Create returning 42 gives "42".
                            if (!orgs.Exists(val))
                            {
                                UserAccountBase newOrg = new UserAccountBase
                                {
                                    Name = val
                                };
                                val = orgs.Create(newOrg).ToString();
                            }
                        }
                        // Written back even when still empty, so an empty default leaves an empty
                        // column.
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = val;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Fatal_Errors);
            }
        }
        /// <summary>
        /// Returns the organization name and, through ou, the OU row's nID for the first row whose
        /// name column equals the group name. Rows are ordered by ascending nID, so the lowest nID
        /// wins. Both results stay empty when the nOrganization column is absent, no row matches,
        /// the organization ID is not positive, or an exception is logged.
        /// </summary>
        private string GetOrgAndOuFromGroup(string group, out string ou)
        {
            string orgName = "";
            ou = string.Empty;
            try
            {
                DBUtils.DBTable tbl = new DBUtils.DBTable(_session.GetUsersDataStore(), AU_OU);
                // The column check runs against the users data store, while the query below runs
                // against the Active Directory project's configuration store.
                if (tbl.FieldExists("nOrganization"))
                {
                    DBUtils.SQLStatementBuilder sql = new DBUtils.SQLStatementBuilder();
                    string[] group_fields = new string[] { "nOrganization", "nID" };
                    sql.Select(AU_OU, group_fields);
                    sql.AddEqualCondition(NAME, group);
                    sql.OrderBy("nID", DBUtils.OrderDirection.Ascending);
                    DataSet ds = _session.Projects.Get(VNProject.ProjTemplate.Active_Directory).DataStore(DBUtils.VNDataStore.DataStoreType.Config).ExecuteQuery(sql);
                    if (ds != null)
                    {
                        DataTable tbl_group = ds.Tables[0];
                        if (tbl_group.Rows.Count > 0 && tbl_group != null)
                        {
                            DataRow group_row = tbl_group.Rows[0];
                            if (group_row != null)
                            {
                                int orgID = DBUtils.VNDataRow.GetL(group_row, "nOrganization");
                                // OU and organization are set together, so an OU is only reported
                                // when the row also has a positive organization.
                                if (orgID > 0)
                                {
                                    ou = DBUtils.VNDataRow.GetL(group_row, "nID").ToString();
                                    orgName = _session.Organizations.Get(orgID).Name;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Fatal_Errors);
            }
            return orgName;
        }
        private void ConvertRecordField_Supervisor(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    //the import converter happens before subRecord import, set a default value. find it later
                    MappedField mappedFieldUserID = rule.MappedFields.Where(f => f.FieldID == MqCenCore.UserAccount.DtsFields.ExternalID.ID).FirstOrDefault();
                    if (mappedField != null && mappedFieldUserID != null)
                    {
                        // A supervisor value already present in the row is kept, and Graph is not
                        // called.
                        if (record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull() == "")
                        {
                            string managerName = "";
                            string userID = record.VNDataRow.DataRow[mappedFieldUserID.ExternalFieldName].IfNull();
                            Microsoft.Graph.User manager = null;
                            // The user's external ID column is used as the Graph user key; an
                            // empty ID skips the lookup.
                            if (userID != "")
                            {
                                try
                                {
                                    Task<DirectoryObject> taskRes = _client.Users[userID].Manager.Request().GetAsync(CancellationToken.None);
                                    int cnt = 0;
                                    while (taskRes.Status == TaskStatus.Running || cnt < AzureConnector.Max_Waiting)
                                    {
                                        cnt = cnt + 100;
                                        taskRes.Wait(100);
                                    }
                                    if (taskRes.Status == TaskStatus.RanToCompletion)
                                    {
                                        // The explicit cast throws if the manager object is not a
                                        // user. That exception, like a failed request surfacing
                                        // through Result, lands in the inner catch and is logged
                                        // as the user having no manager.
                                        manager = (Microsoft.Graph.User)taskRes.Result;
                                    }
                                    if (manager != null)
                                    {
                                        managerName = manager.DisplayName;
                                    }
                                }
                                catch
                                {
                                    MqEventLog.LogInformation("User " + userID + " doesn't have a manager", MqEventLog.EventLogLevel.Display);
                                }

                            }
                            // Only a non-empty manager display name is written, so the column
                            // stays empty when no manager was found.
                            if (managerName != "")
                            {
                                record.VNDataRow.DataRow[mappedField.ExternalFieldName] = managerName;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Fatal_Errors);
            }
        }
    }
}
