namespace MqCenInt
{
    /// <summary>
    /// The kind of employee event an action belongs to; the number is what the actions'
    /// Event_Type column holds.
    /// </summary>
    public enum actionEventType
    {
        provisioning = 1,
        deprovisioning = 2
    }

    /// <summary>
    /// The action engine as the host application calls it.
    /// </summary>
    public interface IMqHRITActionExec
    {
        void PerformActions(MqCenX20.CMqProject actionsMqProject, MqCenX20.IMqCenApp cenApp);

        void AddActionsToBeExecuted(MqDBTools404.CMqDataStore resourcesDat, MqDBTools404.CMqDataStore actionsDat, int employeeID, actionEventType type, MqCenX20.IMqCenApp cenApp);

        void AddActionsToBeExecutedByResource(MqDBTools404.CMqDataStore resourcesDat, MqDBTools404.CMqDataStore actionsDat, int resourceID, int resourceStatus, actionEventType type, MqCenX20.IMqCenApp cenApp);
    }
}
