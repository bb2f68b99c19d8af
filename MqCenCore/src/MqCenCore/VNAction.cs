using System;
using System.Collections.Generic;
using System.Data;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// An action of the actions project (its record in tblDts) with its execution (its row in
    /// tblActionExec, there once the action is queued).
    /// </summary>
    public class VNAction
    {
        public const string EXEC_TABLE = "tblActionExec";

        public enum ActionTypeEnum
        {
            HelpDesk = 1,
            ChangeMgmt = 2,
            Command = 3,
            Email = 4,
            Manual = 5,
            Approval = 6,
            AD = 7
        }

        /// <summary>
        /// What an action is for: an employee's provisioning or de-provisioning (the numbers of
        /// MqCenInt.actionEventType), or a resource's status change.
        /// </summary>
        public enum EventTypeEnum
        {
            Provisioning = 1,
            Deprovisioning = 2,
            Status = 3
        }

        /// <summary>
        /// tblActionExec.nStatus; NotQueued for an action without an execution row.
        /// </summary>
        public enum ExecutionStatus
        {
            NotQueued = 0,
            Pending = 1,
            Running = 2,
            Terminated = 3
        }

        /// <summary>
        /// The operator's answer on a manual or approval action (Action_Result).
        /// </summary>
        public enum ActionResultEnum
        {
            None = 0,
            Done = 1,
            Approved = Done,
            Rejected = 2
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(3001, "nID");
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(3002, "Name");
            public static readonly DeclaredDtsField Action_Type = new DeclaredDtsField(3003, "Action_Type");
            public static readonly DeclaredDtsField Event_Type = new DeclaredDtsField(3004, "Event_Type");
            public static readonly DeclaredDtsField Employee_ID = new DeclaredDtsField(3005, "Employee_ID");
            public static readonly DeclaredDtsField PrevAction = new DeclaredDtsField(3006, "PrevAction");
            public static readonly DeclaredDtsField EarliestStartDate = new DeclaredDtsField(3007, "EarliestStartDate");
            public static readonly DeclaredDtsField Description = new DeclaredDtsField(3008, "Description");
            public static readonly DeclaredDtsField Command = new DeclaredDtsField(3009, "Command");
            public static readonly DeclaredDtsField Action_Result = new DeclaredDtsField(3010, "Action_Result");

            /// <summary>
            /// The kind of a charge, a field of the Accounts project (its money transactions).
            /// </summary>
            public static readonly DeclaredDtsField Charge_Type = MoneyTransaction.DtsFields.Charge_Type;
        }

        public VNAction(DataRow row)
        {
            ID = VNDataRow.GetL(row, DtsFields.ID);
            Name = VNDataRow.Get(row, DtsFields.Name);
            ActionType = (ActionTypeEnum)VNDataRow.GetL(row, DtsFields.Action_Type);
            EventType = VNDataRow.GetL(row, DtsFields.Event_Type);
            EmployeeID = VNDataRow.GetL(row, DtsFields.Employee_ID);
            PrevAction = VNDataRow.GetL(row, DtsFields.PrevAction);
            EarliestStartDate = VNDataRow.GetD(row, DtsFields.EarliestStartDate);
            Description = VNDataRow.Get(row, DtsFields.Description);
            Command = VNDataRow.Get(row, DtsFields.Command);
            ActionResult = (ActionResultEnum)VNDataRow.GetL(row, DtsFields.Action_Result);
            ExecStatus = (ExecutionStatus)VNDataRow.GetL(row, "nStatus");
            TicketID = VNDataRow.GetL(row, "nTicketID");
        }

        public int ID { get; }
        public string Name { get; }
        public ActionTypeEnum ActionType { get; }
        public int EventType { get; }
        public int EmployeeID { get; }
        public int PrevAction { get; }
        public DateTime EarliestStartDate { get; }
        public string Description { get; }
        public string Command { get; }
        public ActionResultEnum ActionResult { get; }
        public ExecutionStatus ExecStatus { get; private set; }
        public int TicketID { get; private set; }

        /// <summary>
        /// Records the new status of the execution, with a result text when one is given; the
        /// start time is set when it runs, the end time when it terminates.
        /// </summary>
        public bool SetExecStatus(VNDataStore actionsDS, ExecutionStatus status, string result = null)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Update(EXEC_TABLE);
            st.AddUpdateSet("nStatus", (int)status);
            if (status == ExecutionStatus.Running)
                st.AddUpdateSet("dStarted", DateTime.Now);
            if (status == ExecutionStatus.Terminated)
                st.AddUpdateSet("dEnded", DateTime.Now);
            if (result != null)
                st.AddUpdateSet("tResult", result);
            st.AddEqualCondition("nActionID", ID);
            MqEventLog.LogInformation("Action #" + ID + " " + status + (result != null ? ": " + result : ""));
            if (actionsDS.ExecuteNonQuery(st) != 1)
                return false;
            ExecStatus = status;
            return true;
        }

        public bool SetTicketID(VNDataStore actionsDS, int ticketID)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Update(EXEC_TABLE);
            st.AddUpdateSet("nTicketID", ticketID);
            st.AddEqualCondition("nActionID", ID);
            if (actionsDS.ExecuteNonQuery(st) != 1)
                return false;
            TicketID = ticketID;
            return true;
        }
    }
}
