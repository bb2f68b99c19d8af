/*
 * Runs actions through tickets: a subclass names the ticket project, CreateTicket opens a ticket
 * there for the action and marks the action Running, and UpdateTicket later terminates the action
 * once that ticket's Status reads Closed. The ticket carries the action's ID and employee, and the
 * action keeps the ticket's ID, which links the two for the update. Failures are logged, and an
 * action whose ticket could not be created or stored keeps its earlier status.
 */
using System;

using MqCenCore;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// An action done through a ticket: a record of a ticket project (help desk or change
    /// management). Creating the ticket sets the action Running; it terminates when the ticket is
    /// closed.
    /// </summary>
    public abstract class MqTicket
    {
        /// <summary>
        /// The values of a ticket's Status.
        /// </summary>
        public enum TicketStatus
        {
            Open = 1,
            Closed = 2
        }

        /// <summary>
        /// The ticket project that both create and update use; each of the two subclasses returns a
        /// fixed ID.
        /// </summary>
        protected abstract int TicketProjectID { get; }

        protected bool CreateTicket(VNAction action, VNProject actionProject, ExecutableActions.ExecuteMode mode)
        {
            try
            {
                // Reached through the action project's session, so the ticket is written within
                // that same session.
                VNProject tickets = actionProject.Session.Projects.Get(TicketProjectID);
                FieldValueCollection values = new FieldValueCollection(tickets);
                values.Add(tickets.Fields.GetField("Subject", true), action.Name);
                values.Add(tickets.Fields.GetField("Description", true),
                    new MqMacroHelper().Resolve(action.Description, actionProject.Session, action.EmployeeID));
                values.Add(tickets.Fields.GetField("Status", true), (int)TicketStatus.Open);
                values.Add(tickets.Fields.GetField("Action_ID", true), action.ID);
                values.Add(tickets.Fields.GetField("Requester", true), action.EmployeeID);
                // A non-positive ID counts as no ticket made; returning false leaves the action's
                // status as it was.
                int ticketID = tickets.Records.Create(values);
                if (ticketID <= 0)
                    return false;
                CyneZo.VNDataStore actionsDS = actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Actions);
                // The && stops after a failed SetTicketID, so an action whose ticket could not be
                // found later is never set Running.
                return action.SetTicketID(actionsDS, ticketID) &&
                       action.SetExecStatus(actionsDS, VNAction.ExecutionStatus.Running, tickets.Name + " ticket " + ticketID);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        protected void UpdateTicket(VNAction action, VNProject actionProject)
        {
            try
            {
                VNProject tickets = actionProject.Session.Projects.Get(TicketProjectID);
                DtsRecord ticket = tickets.Records.GetRecord(action.TicketID);
                // A missing ticket or an empty Status, read as 0, leaves the action Running. Only
                // Status 2, Closed, terminates it, for example with the note "<project name>
                // ticket 42 closed".
                if (ticket != null && MqCenUtils.IfNullL(ticket.GetFieldValue(tickets.Fields.GetField("Status", true).ID)) == (int)TicketStatus.Closed)
                {
                    action.SetExecStatus(actionProject.DataStore(CyneZo.VNDataStore.DataStoreType.Actions),
                        VNAction.ExecutionStatus.Terminated, tickets.Name + " ticket " + action.TicketID + " closed");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }

    public class MqHDTicket : MqTicket
    {
        /// <summary>
        /// The same help-desk project ID that MqEmail uses for its outgoing mail queue.
        /// </summary>
        public const int HELPDESK_PROJECT_ID = (int)VNProject.ProjTemplate.HDTicket;

        protected override int TicketProjectID
        {
            get { return HELPDESK_PROJECT_ID; }
        }

        public bool HandleCreateHelpDeskTicket(VNAction action, VNProject project, ExecutableActions.ExecuteMode mode)
        {
            return CreateTicket(action, project, mode);
        }

        public void HandleUpdateHelpDeskTicket(VNAction action, VNProject project)
        {
            UpdateTicket(action, project);
        }
    }

    public class MqCMTicket : MqTicket
    {
        public const int CHANGE_PROJECT_ID = 5;

        protected override int TicketProjectID
        {
            get { return CHANGE_PROJECT_ID; }
        }

        public bool HandleCreateChangeMgmtTicket(VNAction action, VNProject project, ExecutableActions.ExecuteMode mode)
        {
            return CreateTicket(action, project, mode);
        }

        public void HandleUpdateChangeMgmtTicket(VNAction action, VNProject project)
        {
            UpdateTicket(action, project);
        }
    }
}
