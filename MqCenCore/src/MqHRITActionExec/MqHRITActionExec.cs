/*
 * Runs one pass of action processing for a census session. It first marks job rows whose end has
 * passed as Terminating and queues de-provisioning for those employees. It then lets the
 * expired-asset and pending-request handlers run, loads all actions, refreshes running ones, and
 * starts pending ones whose prerequisite is cleared. Last, it moves resources whose actions are
 * all terminated to Provisioned or Deprovisioned. Employee job rows are read and written through a
 * job table named by the ApplicationMode setting, while resources and actions come from the Action
 * project's data stores. Most steps catch and log their own exceptions and return a default, so a
 * failing step does not stop the ones after it.
 */
using System;
using MqDBTools404;
using MqCenInt;
using MqCenCore;
using CyneZo;
using MqUtilsNET;
using MqSQL10;

using System.Data;
using System.Runtime.InteropServices;


namespace MqHRITActionExec
{
    /// <summary>
    /// The class is exposed to COM, but ExecuteActions is marked non-visible, so COM clients reach
    /// it only through the entry points that take CMqDataStore and IMqCenApp.
    /// </summary>
    [ComVisible(true)]
    public class MqHRITActionExec : IMqHRITActionExec
    {

        private const string ACTIONS_PROJECT_NAME = "Actions";
        private const int USERS_PROJECT_ID = 8 ;
		/// <summary>
		/// Project id checked with session.Projects.Exists in SetResourceProvisionedStatus before
		/// any resource status is changed.
		/// </summary>
		private const int RESOURCE_PROJECT_ID = 15 ;

		#region IMqActionExec Members
        public void PerformActions(MqCenX20.CMqProject actionsMqProject, MqCenX20.IMqCenApp	cenApp)
        {
            //Body moved to ExecuteActions(cenSession)
        }

        //Called by CensusApp

        [ComVisible(false)]
		public void ExecuteActions(MqCensusSessionCore session)
		{
            // The steps run in a fixed order, and the action collection loaded below is shared by
            // the update and start steps, so both work on the same snapshot.
            try
            {
                MqEventLog.LogInformation("ExecuteActions, Start");

                // The Action project supplies the Resources and Actions stores used in every step,
                // while the Users store comes from the session itself.
                VNProject actionProject = session.Projects.Get(VNProject.ProjTemplate.Action);
                MqActionCol allActions = new MqActionCol();

                // Runs before everything else, so the de-provisioning requests it queues for ended
                // jobs exist before the asset handlers and action steps below run.
                CheckForNewlyTerminatedEmployees(actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Resources),
                    actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Actions),
                    session.DataStore(CyneZo.VNDataStore.DataStoreType.Users),
                    session); //#658

                ExpiredAssets eav = new ExpiredAssets();
                eav.TriggerActions(session);

                MqEventLog.LogInformation("Call Handle Action Request Assets");
                VNAssetMgr vam = new VNAssetMgr();
                vam.HandlePendingRequests(session);

                //remove terminated employees in deprovisioning/provisioning
                //get all relevant actions
                MqEventLog.LogInformation("Call Load of Actions");
                // Actions are loaded only once here and then walked by UpdateActiveActions and
                // StartNextActions in turn.
                allActions.Load("", actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Actions),
                    actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Resources));

                //evaluate actions status - pending/running/terminated
                MqEventLog.LogInformation("Call Update Active Actions");
                // Running actions are refreshed before the start step, because StartNextActions
                // only starts a follower whose prerequisite is already Terminated.
                UpdateActiveActions(allActions,
                    actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Actions),
                    actionProject, session);

                //start action requirements
                MqEventLog.LogInformation("Call Start Next Actions");
                StartNextActions(session,
                    allActions,
                    actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Actions),
                    actionProject);
                //start actions this one includes code running - very important prec-1611

                MqEventLog.LogInformation("Call Set Assets Provisioned Status");
                // An empID of 0 adds no employee filter in SetResourceProvisionedStatus, so every
                // matching resource in the store is checked.
                SetResourceProvisionedStatus(session, actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Resources),
                    actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Actions),
                    actionEventType.provisioning, 0);

                MqEventLog.LogInformation("Call Set Assets De-provisioned Status");
                // With the deprovisioning type, only resources in DeprovisionFailed are selected,
                // and each moves to Deprovisioned once its actions are all terminated.
                SetResourceProvisionedStatus(session, actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Resources),
                    actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Actions),
                    actionEventType.deprovisioning, 0);

                MqEventLog.LogInformation("ExecuteActions End");
            }
            catch (Exception ex)
            {
                // Any exception that escapes the steps above is logged here, which skips the
                // remaining steps for this pass without reporting to the caller.
                MqEventLog.LogError(ex);
            }
		}

        /// <summary>
        /// This COM entry point wraps the raw stores in VNDataStore and builds a fresh
        /// MqCensusSessionCore from the application, then delegates to the private overload. If
        /// either store is null, it does nothing.
        /// </summary>
        [ComVisible(true)]
        public void AddActionsToBeExecuted(CMqDataStore resourcesDat, CMqDataStore actionsDat, int employeeID, actionEventType type, MqCenX20.IMqCenApp cenApp)
        {
            try
            {
                MqEventLog.LogInformation("In AddActionsToBeExecuted");
                if (resourcesDat != null && actionsDat != null)
                {
                    CyneZo.VNDataStore rds = new CyneZo.VNDataStore(resourcesDat);
                    CyneZo.VNDataStore ads = new CyneZo.VNDataStore(actionsDat);
                    MqCensusSessionCore session = new MqCensusSessionCore(cenApp);
                    AddActionsToBeExecuted(rds, ads, employeeID, type, session);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
            }
        }
		/// <summary>
		/// Looks up the actions of this event type recorded for the employee and passes their IDs
		/// to ExecutableActions for queueing. When the lookup throws, GetActionIDs returns null and
		/// nothing is queued.
		/// </summary>
		private void AddActionsToBeExecuted(CyneZo.VNDataStore resourcesDat, CyneZo.VNDataStore actionsDat, int employeeID, actionEventType type, MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("In AddActionsToBeExecuted");
                if (resourcesDat != null && actionsDat != null)
                {
                    int[] actionIDs = GetActionIDs(employeeID, type, actionsDat);
                    MqEventLog.LogInformation("actionIDs=" + actionIDs);
                    if (actionIDs != null)
                    {
                        ExecutableActions ea = new ExecutableActions(session);
                        ea.AddToBeExecuted(actionIDs);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
            }
        }

        /// <summary>
        /// Queues work by resource and status rather than by employee, through a session built from
        /// the application.
        /// </summary>
        [ComVisible(true)]
        public void AddActionsToBeExecutedByResource(CMqDataStore resourcesDat, CMqDataStore actionsDat, int resourceID, int resourceStatus,  actionEventType type, MqCenX20.IMqCenApp cenApp)
        {
            
            try
                    {
                        ExecutableActions ea = new ExecutableActions(new MqCensusSessionCore(cenApp));
                        ea.AddToBeExecuted(resourceID, resourceStatus, type);
                    }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
            }
        }

        
        /// <summary>
        /// Handles every Terminating job row whose end moment has passed. If the employee still has
        /// another job that is not Terminating, only the resources tied to this job's position are
        /// de-provisioned, plus those tied to its title, department or unit where no other active
        /// job shares that role. Otherwise, all of the employee's de-provisioning actions are
        /// queued and the user account is terminated. After either branch, that employee's
        /// resources are re-checked for the Deprovisioned status.
        /// </summary>
        private void CheckForNewlyTerminatedEmployees(CyneZo.VNDataStore resourcesDat, CyneZo.VNDataStore actionsDat, CyneZo.VNDataStore usersDB,  MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("In CheckForNewlyTerminatedEmployees");

                //get employees who should have been terminated
                SetStatusForTerminatedEmployeeJobs(session, usersDB);

                // This must run after the marking step, because the query only returns rows whose
                // Employment_Status is already Terminating.
                DataSet recentlyTerminatedEmployees = GetRecentlyTerminatedEmployees(usersDB, session);

                // GetRecentlyTerminatedEmployees returns null when its query throws, and this pass
                // then does nothing for employees.
                if (recentlyTerminatedEmployees != null)
                {
                    foreach (DataRow employeeRow in recentlyTerminatedEmployees.Tables[0].Rows)
                    {
                        //Pi2879 - Add Check that termination_Date + Termination_Time < Now
                        DateTime termination_Date = MqCenUtils.MergeDateAndTime(VNDataRow.GetD(employeeRow, "End_Date"), VNDataRow.GetD(employeeRow, "End_Time"));
                        // A positive difference means the merged end moment is past. For example,
                        // an end of 17:00 checked at 17:00:05 gives 5 seconds and proceeds. A row
                        // ending later today is skipped and seen again on a later pass.
                        TimeSpan dif = DateTime.Now.Subtract(termination_Date);
                        if (dif.TotalSeconds > 0)
                        {

                            int empID = VNDataRow.GetL(employeeRow, "nID");
                            // The row in hand is Terminating, so any other row with the same nID
                            // that is not Terminating counts as an active job.
                            if (EmployeeHasActiveJobs(empID, usersDB, session))
                            {
                                // Job_Position is used as a role ID in tblEmpRes, in the same way
                                // as the three role columns below.
                                int jobID = VNDataRow.GetL(employeeRow, "Job_Position");
                                TerminateJobResources(resourcesDat, actionsDat, empID, jobID, session);

                                // Each column holds a role ID, and its name is also passed on so
                                // the same-role query filters on that exact column.
                                string[] rolesFieldNames = { "Job_Title", "Department", "Unit" };
                                for (int i = rolesFieldNames.GetLowerBound(0); i <= rolesFieldNames.GetUpperBound(0); i++)
                                {
                                    int roleID = VNDataRow.GetL(employeeRow, rolesFieldNames[i]);
                                    // Resources linked through a role are kept while another
                                    // active job of the employee has the same value in that
                                    // column.
                                    if (!EmployeeHasOtherJobsSameRole(empID, roleID, rolesFieldNames[i], usersDB, session))
                                    {
                                        TerminateJobResources(resourcesDat, actionsDat, empID, roleID, session);
                                    }
                                }
                            }
                            else //all of the employee's jobs are terminated - trigger de-provision actions
                            {
                                // Queues the de-provisioning actions recorded for the employee in
                                // the actions store before the account is terminated.
                                AddActionsToBeExecuted(resourcesDat, actionsDat, empID, actionEventType.deprovisioning, session);

                                //terminate the user account
                                UserAccount account = new UserAccount(session, empID);
                                account.Terminate();
                            }

                            // Runs in both branches with this employee's ID, so only resources
                            // linked to the employee in tblEmpRes that are in DeprovisionFailed
                            // are re-checked.
                            SetResourceProvisionedStatus(session, resourcesDat, actionsDat, actionEventType.deprovisioning, empID);
                        }//end of if time check pi2879
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here also skips the remaining employee rows for this pass.
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
            }
        }

        // #34793 this method is used to set records where End_Date/End_Time < NOW To the status decremental
        private bool SetStatusForTerminatedEmployeeJobs(MqCensusSessionCore session, CyneZo.VNDataStore usersDB)
        {
            try
            {
                MqEventLog.LogInformation("In SetStatusForTerminatedEmployeeJobs");

                // Today's date and the current time are formatted separately for the store's
                // provider, so End_Date and End_Time can be compared apart. For example, a job
                // ending yesterday matches the first branch, and one ending today at 09:00,
                // checked at 10:00, matches the second.
                CMqSQLWhereHelper sqlWhereHelper = new CMqSQLWhereHelper();
                string sDate = sqlWhereHelper.FormatValue(DateTime.Now.ToString(), CMqSQLWhereHelper.FIELD_TYPE_DATE, usersDB.ProviderType);
                // #34793
                string sTime = sqlWhereHelper.FormatValue(DateTime.Now.ToString(), CMqSQLWhereHelper.FIELD_TYPE_TIME, usersDB.ProviderType);

                string userJobTable = GetJobTable(session);

                // When FormatValue yields no date text, nothing is marked, but the method still
                // returns true.
                if (sDate != "")
                {
                    // Pi34793 - Check Time of DTS >= SQL now time
                    // Enhancement #13 - Use decremental status
                    string sql = "SELECT [nID] " +
                                 "FROM [" + userJobTable + "] " +
                                 "WHERE ([End_Date] < " + sDate + " " +
                                 "OR ([End_Date] = " + sDate + " AND [End_Time] < " + sTime + ")) " +
                                 "AND ([Employment_Status] <> " + (int)VNUser.UserStatus.Terminating + " " +
                                 "OR [Employment_Status] IS NULL)";
                    MqEventLog.LogInformation("sql=" + sql);

                    // The IDs are read before the update, because once a row's Employment_Status
                    // is Terminating the same condition no longer matches it.
                    int[] termEmpIDs = usersDB.Execute_GetIDs(sql);
                    // The ended jobs are marked too: the steps below read the job table's Employment_Status.
                    CyneZo.SQLStatementBuilder markJobs = new CyneZo.SQLStatementBuilder();
                    markJobs.Start_Update(userJobTable);
                    markJobs.AddUpdateSet("Employment_Status", (int)VNUser.UserStatus.Terminating);
                    // The text after "WHERE " (six characters) is reused as the update's
                    // condition, so the update touches the rows that the select just matched.
                    markJobs.AndToAllWhere(sql.Substring(sql.IndexOf("WHERE ") + 6));
                    usersDB.ExecuteNonQuery(markJobs);
                    
                    // Enhancement #13 - MSiRLI-39899
                    FieldValueCollection htUpdate = new FieldValueCollection( session.Projects.GetUsersProject() );
                    htUpdate.Add(UserAccount.DtsFields.Status, (int)VNUser.UserStatus.Terminating, "");
                    session.Projects.GetUsersProject().Records.Update(termEmpIDs, htUpdate);
                    
                }
                // False is returned only when an exception was thrown.
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Returns every job row currently in Terminating state, with the role and end columns that
        /// CheckForNewlyTerminatedEmployees reads. Returns null on error.
        /// </summary>
        private DataSet GetRecentlyTerminatedEmployees(CyneZo.VNDataStore usersDB, MqCensusSessionCore session)
        {
            try
            {
                string userJobTable = GetJobTable(session);

                string sql = "SELECT [nID], [Job_Position], [Job_Title], [Department], [Unit], [End_Date], [End_Time] " +
                             "FROM [" + userJobTable + "] WHERE [Employment_Status]=" + (int)VNUser.UserStatus.Terminating;
                return usersDB.ExecuteQuery(sql);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return null;
            }
        }

        /// <summary>
        /// Selects, from tblDts in the actions store, the IDs recorded for this employee and event
        /// type. The result stays null if the query throws.
        /// </summary>
        private int[] GetActionIDs(int employeeID, actionEventType type, CyneZo.VNDataStore actionsDat)
        {
            int[] actIDs = null;
            try
            {
                MqEventLog.LogInformation("In GetActionIDs for " + employeeID);
                string sql = "SELECT [nID] " +
                                "FROM [tblDts] " +
                                "WHERE [Event_Type]=" + (int)type + " " +
                                "AND [Employee_ID] = " + employeeID;
                MqEventLog.LogInformation("sql=" + sql);
                actIDs = actionsDat.Execute_GetIDs(sql);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
            }
            return actIDs;
        }
        
        /// <summary>
        /// Only actions in Running state are handed to the handler for their type. Help desk and
        /// change management actions go on only when a ticket ID already exists. AD actions and any
        /// unlisted type are left untouched.
        /// </summary>
        private void UpdateActiveActions(MqActionCol actions, CyneZo.VNDataStore actionsDB,  VNProject project, MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("In UpdateActiveActions");

                foreach (VNAction vnAct in actions)
                {
                    //update RUNNING actions to terminated status
                    if (vnAct.ExecStatus == VNAction.ExecutionStatus.Running)
                    {
                        switch (vnAct.ActionType)
                        {
                            case VNAction.ActionTypeEnum.AD:
                            
                                break;
                            case VNAction.ActionTypeEnum.HelpDesk:
                                if (vnAct.TicketID > 0)
                                {
                                    MqHDTicket hdt = new MqHDTicket();
                                    hdt.HandleUpdateHelpDeskTicket(vnAct, project);
                                }
                                break;
                            case VNAction.ActionTypeEnum.ChangeMgmt:
                                if (vnAct.TicketID > 0)
                                {
                                    MqCMTicket cmt = new MqCMTicket();
                                    cmt.HandleUpdateChangeMgmtTicket(vnAct, project);
                                }
                                break;
                            case VNAction.ActionTypeEnum.Manual:
                                MqManual man = new MqManual();
                                man.HandleActionUpdated(vnAct, actionsDB, project);
                                break;
                            case VNAction.ActionTypeEnum.Approval:
                                MqApproval appr = new MqApproval();
                                // project is passed by reference, so the handler may replace the
                                // reference this method uses for the remaining actions in the
                                // loop.
                                appr.HandleApprovalUpdated(vnAct, actionsDB, ref project, session);
                                break;                               
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
            }
        }

        /// <summary>
        /// Starts each pending action whose earliest start date has passed and that either has no
        /// prerequisite (PrevAction 0) or has a prerequisite in this collection that is Terminated.
        /// Returns false only when an exception ends the loop.
        /// </summary>
        private bool StartNextActions(MqCensusSessionCore session, 
            MqActionCol actions, 
            CyneZo.VNDataStore actionsDB, 
            VNProject project)
        {
            try
            {
                // The mode is read once, and the same value is passed to every StartAction call in
                // this pass.
                ExecutableActions.ExecuteMode execMode = (ExecutableActions.ExecuteMode)session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.ExecuteMode);
                if (execMode == ExecutableActions.ExecuteMode.Unknown)
                {
                    execMode = ExecutableActions.ExecuteMode.Bulk;
                }

                foreach (VNAction vnAct in actions)
                {
                    if (vnAct != null)
                    {
                        //if pre-requisite has been terminated or is not applicable
                        if (vnAct.PrevAction == 0 && vnAct.ExecStatus == VNAction.ExecutionStatus.Pending &&
                            vnAct.EarliestStartDate <= DateTime.Now)
                        {
                            StartAction(session.CenSessionApp, vnAct, actionsDB.MQDataStore, project, execMode);
                        }
                        else if (vnAct.ExecStatus == VNAction.ExecutionStatus.Pending &&
                            actions.Exists(vnAct.PrevAction) &&
                            actions.Item(vnAct.PrevAction).ExecStatus == VNAction.ExecutionStatus.Terminated &&
                            vnAct.EarliestStartDate <= DateTime.Now)
                        {

                            StartAction(session.CenSessionApp, vnAct, actionsDB.MQDataStore, project, execMode);
                        }

                    }

                }


                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Dispatches on action type and returns the handler's success flag. Help desk and change
        /// management actions that already have a ticket (TicketID above 0) are not started again
        /// and return false. Any type not listed also returns false.
        /// </summary>
        private bool StartAction(MqCenX20.IMqCenApp cenApp, VNAction action, CMqDataStore actionsDB, VNProject project, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                bool success = false;
                MqEventLog.LogInformation("Action #" + action.ID + " (Type " + action.ActionType + ")");
                switch(action.ActionType)
                {
                    case VNAction.ActionTypeEnum.HelpDesk:
                        if (action.TicketID <= 0)
                            {
                                MqHDTicket hdTicket = new MqHDTicket();
                                success = hdTicket.HandleCreateHelpDeskTicket(action, project, execMode);
                            }
                        break;
                    case VNAction.ActionTypeEnum.ChangeMgmt:
                           
                            if (action.TicketID <= 0)
                            {
                                 MqCMTicket cmTicket = new MqCMTicket();
                                 success = cmTicket.HandleCreateChangeMgmtTicket(action, project, execMode);
                            }
                        break;
                    case VNAction.ActionTypeEnum.Command:
                            MqCommand cmd = new MqCommand();
                            success = cmd.HandleRunCommand(cenApp, project.MqProject, action, actionsDB, execMode);
                        break;
                    case VNAction.ActionTypeEnum.Email:
                            MqEmail email = new MqEmail();
                            success = email.HandleSendEmail(cenApp, project.MqProject, action, actionsDB, execMode);
                        break;
                    case VNAction.ActionTypeEnum.Manual:
                            MqManual manAction = new MqManual();
                            success = manAction.HandleStartManualAction(cenApp, action, actionsDB, project.MqProject, execMode);
                        break;
                    case VNAction.ActionTypeEnum.Approval:
                            MqApproval appAction = new MqApproval();
                            success = appAction.HandleStartApprovalAction(cenApp, action, actionsDB, project.MqProject, execMode);
                        break;
                    case VNAction.ActionTypeEnum.AD:
                            MqActiveDirectory AD = new MqActiveDirectory();
                            success = AD.HandleADTask(cenApp, project.MqProject, action, actionsDB, execMode);
                        break;

                }

               return success;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }
        }
        
        /// <summary>
        /// Looks at resources with nUsageType 1 and the tShowInSummary value shown in the query.
        /// For provisioning, it takes those whose Status is NULL or not Provisioned, Deprovisioned
        /// or DeprovisionFailed, and sets them to Provisioned. For deprovisioning, it takes only
        /// DeprovisionFailed resources and sets them to Deprovisioned.
        /// </summary>
        private bool SetResourceProvisionedStatus(MqCensusSessionCore session, CyneZo.VNDataStore resDatDB, CyneZo.VNDataStore actDatDB, actionEventType type, int empID)
        {
            try
            {
                MqEventLog.LogInformation("In SetResourceProvisionedStatus, type="+type);

                int provisionedStatus = (int)VNAsset.AssetProvisionStatus.Provisioned;
                string statusAndClause = "(([Status] NOT IN (" + provisionedStatus + ", " + (int)VNAsset.AssetProvisionStatus.Deprovisioned + ", " + (int)VNAsset.AssetProvisionStatus.DeprovisionFailed + ")) OR [Status] IS NULL)";

                if (type == actionEventType.deprovisioning)
                {
                    provisionedStatus = (int)VNAsset.AssetProvisionStatus.Deprovisioned;
                    statusAndClause = "([Status]=" + (int)VNAsset.AssetProvisionStatus.DeprovisionFailed + ")";
                }

               
                // The left joins keep resources with no action link, giving a NULL nActID for the
                // branch below. A resource appears once for each linked action and employee pair.
                string sql = "SELECT [tblDts].[nID], [tblActRes].[nActID], [tblEmpRes].[nEmpID] " +
                             "FROM (([tblDts] " +
                             "LEFT JOIN [tblActRes] ON [tblDts].[nID] = [tblActRes].[nResID]) " +
                             "LEFT JOIN [tblEmpRes] ON [tblDts].[nID] = [tblEmpRes].[nResID]) " +
                             "WHERE ((" + statusAndClause +
                                 ") AND [nUsageType] = 1 AND [tShowInSummary]='-1')";

                // With empID 0, every matching resource is considered. A positive empID keeps only
                // resources linked to that employee in tblEmpRes.
                if (empID > 0)
                {
                    sql = sql + " AND [tblEmpRes].[nEmpID]=" + empID;
                }

                MqEventLog.LogInformation("sql=" + sql);

                DataSet resourcesToProvision = resDatDB.ExecuteQuery(sql);
                if (resourcesToProvision != null)
                {
                    if (resourcesToProvision.Tables[0].Rows.Count > 0)
                    {
                        // The resource project, fetched by its template below, must exist before
                        // any Asset is built.
                        if (session.Projects.Exists(RESOURCE_PROJECT_ID))
                        {
                            foreach (DataRow res in resourcesToProvision.Tables[0].Rows)
                            {
                                int resID = VNDataRow.GetL(res, "nID");
                                int resEmpID = VNDataRow.GetL(res, "nEmpID");

                                //make sure job hiring approval actions are complete, if asset is associated with job
                                MqApproval appr = new MqApproval();
                                // The hiring-approval check applies only to provisioning. When
                                // de-provisioning, the condition short-circuits and every row
                                // passes.
                                if (type != actionEventType.provisioning || appr.AllHiringApprovalActionsAreComplete(resEmpID, actDatDB))
                                {
                                    Asset vna = new Asset(session.Projects.Get(VNProject.ProjTemplate.Resources), resID);

                                    //set asset status based on associated assets
                                    if (res["nActID"] == null || Convert.IsDBNull(res["nActID"]))
                                    {
                                        MqEventLog.LogInformation("No actions for asset id:"+ resID);
                                        vna.SetProvisioningStatus(provisionedStatus);
                                    }
                                    else
                                    {
                                        MqEventLog.LogInformation("There are actions for asset id:"+resID);



                                        // The check uses the asset's actions defined for status 0,
                                        // not the joined nActID. If any of them is not terminated,
                                        // the status is left unchanged and the same row is
                                        // selected again on a later pass.
                                        if (ActionsAreTerminatedForResource(resID, actDatDB, 0, session))
                                        {
                                            //provisioned/deprovisioned
                                            MqEventLog.LogInformation("All actions for " + resID + " are terminated");
                                            vna.SetProvisioningStatus(provisionedStatus);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Returns true when none of the asset's actions for this status has a tblActionExec row
        /// whose nStatus is other than Terminated. An empty ID list also counts as all terminated,
        /// while a null list or an exception gives false. For example, IDs 4 and 9 with execution
        /// rows in Terminated and Running give a count of 1, so the result is false.
        /// </summary>
        private bool ActionsAreTerminatedForResource(int resourceID, CyneZo.VNDataStore actionsDat, int resourceStatus, MqCensusSessionCore session)
        {
            string sql = "";//For debugging
            try
            {
                bool allTerminated = false;
                Asset asset = new Asset(session.Projects.Get(VNProject.ProjTemplate.Resources), resourceID);
                int[] actIDs = asset.GetDefinedActionIDs(resourceStatus);
                if (actIDs != null)
                {
                    string sActIDs = string.Join<int>(",", actIDs);
                    MqEventLog.LogInformation("actionIDs for " + resourceID + "=" + sActIDs);
                    if (sActIDs != "")
                    {
                        // ToString("d") writes the enum's numeric value into the SQL. An action
                        // with no execution row adds nothing to the count, so it does not block
                        // the result.
                        sql = "SELECT Count([nActionID]) FROM [tblActionExec] WHERE [nActionID] IN(" + sActIDs + ") AND [nStatus]<>" + VNAction.ExecutionStatus.Terminated.ToString("d");
                        allTerminated = (MqCenUtils.IfNullL(actionsDat.ExecuteScalar(sql)) == 0);
                    }
                    else
                    {
                        allTerminated = true;
                    }
                }
                return allTerminated;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("SQL:" + sql);
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Returns true when the job table has any row for this employee whose Employment_Status is
        /// NULL or not Terminating. An error gives false, which sends
        /// CheckForNewlyTerminatedEmployees into its full de-provisioning branch.
        /// </summary>
        private bool EmployeeHasActiveJobs(int employeeID, CyneZo.VNDataStore usersDB, MqCensusSessionCore session)
        {
            try
            {
                bool employeeHasActiveJobs = false;

                string userJobTable = GetJobTable(session);

                //p1411 - we must check the job is not terminated
                string sql = "SELECT * FROM [" + userJobTable + "] WHERE [nID]=" + employeeID + " AND ([Employment_Status] IS NULL OR [Employment_Status] <> " + (int)VNUser.UserStatus.Terminating + ")";

                DataSet activeJobs = usersDB.ExecuteQuery(sql);
                if (activeJobs != null)
                {
                    if (activeJobs.Tables[0].Rows.Count > 0)
                    {
                        employeeHasActiveJobs = true;
                    }
                }

                return employeeHasActiveJobs;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// For each resource linked to the employee under this role ID in tblEmpRes, queues the
        /// actions for a status change to Deprovisioned. A new ExecutableActions is built for each
        /// resource.
        /// </summary>
        private bool TerminateJobResources(CyneZo.VNDataStore resourcesDat, CyneZo.VNDataStore actionsDat, int empID, int jobID, MqCensusSessionCore session)
        {
            try
            {
                string sql = "SELECT [nResID] FROM [tblEmpRes] WHERE [nEmpID]=" + empID + " AND nRoleID = " + jobID;
                int[] resIDs = resourcesDat.Execute_GetIDs(sql);

                if (resIDs != null)
                {
                    foreach (int resID in resIDs)
                    {
                        ExecutableActions ea = new ExecutableActions(session);
                        ea.AddToBeExecuted(resID, (int)VNAsset.AssetProvisionStatus.Deprovisioned, VNAction.EventTypeEnum.Status);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Returns true when some job of this employee that is not Terminating holds the same role
        /// ID in the named column. The Terminating row being processed is excluded by the status
        /// filter. An error gives false, which lets that role's resources be de-provisioned.
        /// </summary>
        private bool EmployeeHasOtherJobsSameRole(int employeeID, int roleID, string roleFieldName, CyneZo.VNDataStore usersDB, MqCensusSessionCore session)
        {
            try
            {
                bool sameRole = false;

                string userJobTable = GetJobTable(session);

                // As in EmployeeHasActiveJobs, a job with a NULL Employment_Status counts as active.
                string sql = "SELECT * FROM [" + userJobTable + "] WHERE [" + roleFieldName + "]=" + roleID + " " +
                             "AND [nID]=" + employeeID + " AND ([Employment_Status] IS NULL OR [Employment_Status]<>" + (int)VNUser.UserStatus.Terminating + ")";

                DataSet otherEmpJobs = usersDB.ExecuteQuery(sql);
                if (otherEmpJobs != null)
                {
                    if (otherEmpJobs.Tables[0].Rows.Count > 0)
                    {
                        sameRole = true;
                    }
                }

                return sameRole;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }
        }

        #region helpers

        /// <summary>
        /// Gets the name of the job table, depending on the current setting
        /// </summary>
        private string GetJobTable(MqCensusSessionCore session) //#10891
        {
            // Only the exact text "1" selects tblUser, and every other value selects
            // tblUser_Employment. The setting is read afresh on each call, so each helper looks it
            // up again.
            string settingVal = new ConfigurationItemManager(session).GetSettingValue(ConfigurationItemManager.Setting.ApplicationMode);
            string jobTableName = "";

            if (settingVal == "1")
            {
                jobTableName = "tblUser";
            }
            else
            {
                jobTableName = "tblUser_Employment";
            }

            return jobTableName;
        }

        #endregion
        #endregion
    }
}
