using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;

using System.Data;

using System.Threading;
using CyneZo;

namespace RecordImporter
{
  public class GoogleActionExecuter
  {
    private GoogleConnector _gc;
    private MqCensusSessionCore _session;

    public GoogleActionExecuter(GoogleConnector gc, MqCensusSessionCore session)
    {
      _gc = gc;
      _session = session;
    }

    /// <summary>
    /// Runs at most 10 passes of up to 20 assets each, so one call handles at most 200 actions;
    /// each pass takes the assets after the last one tried, so a failed action is not retried in
    /// the same call. Returns the result of the last asset processed, not of the whole batch.
    /// </summary>
    public bool ExecutePendingActions()
    {
      bool ret = false;

      try
      {
        VNProject assetsProj = _session.Projects.Get(VNProject.ProjTemplate.google);
        int lastID = 0;
        for (int i = 0; i < 10; i++)
        {
          List<AssetBase> assetsWithActions = GetAssetsWithPendingAction(assetsProj, _gc.ImportRule.ID, lastID);
          if (assetsWithActions == null || assetsWithActions.Count <= 0)
            break;

          int cntDone = 0;
          foreach (AssetBase asset in assetsWithActions)
          {
            // A fresh collection per asset keeps one asset's result fields from being saved onto
            // another record.
            FieldValueCollection fieldsToUpdate = assetsProj.FieldValuesToSave();
            ret = Execute(asset, asset.ToDoActions, fieldsToUpdate);
            cntDone += 1;
            lastID = asset.ID;
            // Logs the first asset and then every hundredth, to keep the log short on large
            // batches.
            if (cntDone == 1 || (cntDone % 100) == 0)
              MqEventLog.LogInformation("Already executed pending actions on " + cntDone + " assets out of a total of " + assetsWithActions.Count);

            // The record is saved whether the action succeeded or failed: success clears the
            // pending action and failure appends to the activity log.
            Record assetRec = assetsProj.Records.GetRecord(asset.ID, false);
            assetRec.Update(fieldsToUpdate, false);

            // Device data is refreshed only after a successful action.
            if (ret)
              _gc.SyncDevice(asset);
          }
          // Pauses two seconds between passes before querying again.
          Thread.Sleep(2000);
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return ret;
    }

    private static List<AssetBase> GetAssetsWithPendingAction(VNProject assetsProj, int integrationRecID, int afterID)
    {
      List<AssetBase> ret = null;

      SQLStatementBuilder conditions = new SQLStatementBuilder();
      conditions.AddCondition_IsNotNull(Asset.DtsFields.ToDoActions);
      conditions.AddEqualCondition(Asset.DtsFields.IntegrationSource, integrationRecID);
      conditions.AddGTCondition(Asset.DtsFields.ID, afterID);
      conditions.Sort(Asset.DtsFields.ID);

      const int PASS_SIZE = 20;
      DataTable dt = assetsProj.Records.Get(conditions, PASS_SIZE, new string[] { Asset.DtsFields.ID.Name, Asset.DtsFields.ExternalID.Name, Asset.DtsFields.ToDoActions.Name  } );

      if(dt != null && dt.Rows.Count > 0)
      {
        ret = new List<AssetBase>();
        foreach(DataRow row in dt.Rows)
        {
          VNDataRow vnrow = new VNDataRow(row);
          AssetBase asset = new AssetBase(assetsProj);
          asset.ID            = vnrow.GetL(Asset.DtsFields.ID.Name);
          asset.ExternalID    = vnrow.Get(Asset.DtsFields.ExternalID.Name);
          asset.ToDoActions   = vnrow.Get(Asset.DtsFields.ToDoActions.Name);
          ret.Add(asset);
        }

        MqEventLog.LogInformation("Number of devices to process now with pending action (max of per cycle" + PASS_SIZE + "): " + ret.Count);
      }
      return ret;
    }
    /// <summary>
    /// Sends an enable/disable style action. The enum member name is the action string sent to the
    /// service.
    /// </summary>
    private bool ExecuteSimpleAction(AssetBase asset, GoogleDeviceAction action, out string message)
    {
      bool success = false;
      message = "";

      MqEventLog.LogInformation("Executing the action " + action + " on device:" + asset.ExternalID, MqEventLog.EventLogLevel.Debug);
      try
      {
        var chromeOsActionRequest = new ChromeOsDeviceAction();
        chromeOsActionRequest.Action = action.ToString();
        string ret = _gc.DirectoryService.Chromeosdevices.Action(chromeOsActionRequest, _gc.ImportRule.TenantID, asset.ExternalID).Execute();
        // The service returns an empty body on success. Any non-empty text is treated as an error
        // and passed back as the message.
        if (string.IsNullOrEmpty(ret))
        {
          MqEventLog.LogInformation("Successfully executed the action " + action + " on device with VZ ID:" + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID);
          success = true;
        }
        else
        {
          MqEventLog.LogError("Error executing the action " + action + " on device with VZ ID:" + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID + ":\n" + ret);
          message = ret;
        }
      }
      catch (Exception ex)
      {
        //if the device is already in the requested state, we have to consider this action as being successfully executed
        if (ex.Message.IndexOf("Illegal device state transition", StringComparison.CurrentCultureIgnoreCase) > 0)
        {
          // A device already in the requested state counts as success, so the action is cleared
          // instead of being retried on every pass.
          string msg = "Device with VZ ID: " + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID + " seems to be already in the requested state [" + action + "] in Google. ";
          message = msg + "\n" + ex.Message;
          success = true;
        }
        if (ex.Message.IndexOf("quota exceeded", StringComparison.CurrentCultureIgnoreCase) > 0)
        {
          //don't log an error in this case since we don't want to produce a lot of log entries.
          string msg = "QUOTA EXCEEDED: Failed to execute the action [" + action + "] on device with VZ ID: " + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID;
          // Only the first 100 characters of the service message are kept, so repeated quota
          // failures do not bloat the activity log.
          message = msg + "\n" + ex.Message.Substring(0, Math.Min(100, ex.Message.Length));
          success = false;
        }
        else
        {
          string msg = "Failed to execute the action [" + action + "] on device with VZ ID: " + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID;
          MqEventLog.LogError(ex, msg);
          message = msg + "\n" + ex.Message;
        }
      }
      return success;
    }
    /// <summary>
    /// An empty device ID returns false with an empty message, without calling the service.
    /// </summary>
    private bool DeprovisionDevice(string deviceID, GoogleDeviceAction action, out string message)
    {
      bool success = false;
      message = "";

      if(!string.IsNullOrEmpty(deviceID))
      {
        MqEventLog.LogInformation("Device:" + deviceID + " reason:" + action, MqEventLog.EventLogLevel.Debug);
        try
        {
          var chromeOsActionRequest = new ChromeOsDeviceAction();
          chromeOsActionRequest.Action = DEPROVISION;
          // The deprovision reason is the enum member name, so those names must match the reason
          // strings the service accepts.
          chromeOsActionRequest.DeprovisionReason = action.ToString();
          string ret = _gc.DirectoryService.Chromeosdevices.Action(chromeOsActionRequest, _gc.ImportRule.TenantID, deviceID).Execute();
          if (string.IsNullOrEmpty(ret))
          {
            MqEventLog.LogInformation("Device:" + deviceID + " was deprovisioned in Google. Reason:" + action);
            success = true;
          }
          else
          {
            MqEventLog.LogError("GSuiteClient.DeprovisionDevice, Error: " + ret);
            message = ret;
          }
        }
        catch (Exception ex)
        {
          string msg = "Device: " + deviceID + " was NOT deprovisioned in Google. Action was:" + action;
          MqEventLog.LogError(ex, msg);
          message = msg + "\n" + ex.Message;
        }
      }
      return success;
    }

    private const string DEPROVISION = "deprovision";
    /// <summary>
    /// Member names are sent verbatim as wire values. Renaming or recasing a member changes what
    /// the service receives.
    /// </summary>
    private enum GoogleDeviceAction
    {
      // Reason for deprovisioning. It can be:
      // different_model_replacement the user purchased a different model as a replacement for this one.
      // retiring_device: The customer is getting rid of this device without replacing it.
      // same_model_replacement: the user purchased the same model as a replacement for this one.
      // upgrade_transfer: the customer is switching this device for a different one (for example, ChromeOS Flex to a ChromeOS device).
      different_model_replacement,
      retiring_device,
      same_model_replacement,
      upgrade_transfer,
      disable,
      reenable
    }
    public bool Execute(AssetBase asset, string actionNameOrID, FieldValueCollection fieldsToUpdateAfterExecute)
    {
      MqCenCore.Asset.Action actionID;
      bool ret = false;
      try
      {
        // A numeric string is taken as the action's value. Zero, or any non-numeric string, falls
        // through to a case-insensitive name lookup.
        int id = MqCenUtils.IfNullL(actionNameOrID);
        if (id == 0)
        {
          // An unknown name throws here. The catch below returns false without touching the
          // fields, so the pending action stays on the record.
          actionID = (MqCenCore.Asset.Action)Enum.Parse(typeof(MqCenCore.Asset.Action), actionNameOrID, true);      
        }
        else
          actionID = (MqCenCore.Asset.Action)id;

        ret = Execute(asset, actionID, fieldsToUpdateAfterExecute);
      }
      catch (Exception ex)
      {
        MqEventLog.LogInformation("Cannot execute action " + actionNameOrID + " on device with VZ ID: " + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID);
        MqEventLog.LogError(ex);
      }
      return ret;
    }

    public bool Execute(AssetBase asset, MqCenCore.Asset.Action action, FieldValueCollection fieldsToUpdateAfterExecute)
    {
      bool ret = false;
      string message = "";
      switch (action)
      {
        case MqCenCore.Asset.Action.depro_diff_model_replacement:
          ret = DeprovisionDevice(asset.ExternalID, GoogleDeviceAction.different_model_replacement, out message);
          break;
        case MqCenCore.Asset.Action.depro_retiring_device:
          ret = DeprovisionDevice(asset.ExternalID, GoogleDeviceAction.retiring_device, out message);
          break;
        case MqCenCore.Asset.Action.depro_same_model_replacement:
          ret = DeprovisionDevice(asset.ExternalID, GoogleDeviceAction.same_model_replacement, out message);
          break;
        case MqCenCore.Asset.Action.depro_upgrade_transfer:
          ret = DeprovisionDevice(asset.ExternalID, GoogleDeviceAction.upgrade_transfer, out message);
          break;
        case MqCenCore.Asset.Action.disable:
          ret = ExecuteSimpleAction(asset, GoogleDeviceAction.disable, out message);
          break;
        case MqCenCore.Asset.Action.reenable:
          ret = ExecuteSimpleAction(asset, GoogleDeviceAction.reenable, out message);
          break;
        case MqCenCore.Asset.Action.chr_wipe_users:
          ret = IssueCommand(asset.ExternalID, CommandType.WIPE_USERS, out message);
          break;
        case MqCenCore.Asset.Action.chr_powerwash:
          ret = IssueCommand(asset.ExternalID, CommandType.REMOTE_POWERWASH, out message);
          break;
        case MqCenCore.Asset.Action.chr_reboot:
          ret = IssueCommand(asset.ExternalID, CommandType.REBOOT, out message);
          break;
        default:
          MqEventLog.LogInformation("Could not find a valid action to execute for device with VZ ID: " + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID + ". Action specified was:" + action);
          break;
      }

      //execution log and results
      string resultMessage = "";
      if (ret)
      {
        resultMessage = "The action " + action + " was executed successfully on " + DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT);
        // Writing "<mqnull>" clears the pending action, which ends the retry loop for this asset.
        fieldsToUpdateAfterExecute.Add(MqCenCore.Asset.DtsFields.ToDoActions, "<mqnull>", resultMessage);
      }
      else
      {
        resultMessage = "The action " + action + " failed to execute on " + DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT) + ".\n" + message;
        // The trailing newline keeps successive failure entries on separate lines in the log.
        fieldsToUpdateAfterExecute.Add(MqCenCore.Asset.DtsFields.ActivityLog, resultMessage + Environment.NewLine, "");
      }

      return ret;
    }

    /// <summary>
    /// Member names are sent as the command type string, so they must keep their exact spelling.
    /// </summary>
    private enum CommandType
    {
      // Unknown command type, no command will be executed.
      COMMAND_TYPE_UNSPECIFIED,
      // Reboot the device if it's in kiosk mode.
      REBOOT,
      /// Take a screenshot of the device's current screen.
      /// All screenshot capturing happens at a different layer of ChromeOS, 
      /// lower than any ARC app, and therefore should be fully undetectable by any application running on the device.
      TAKE_A_SCREENSHOT,
      /// Set the volume of the device. The volume is set to the exact same value on all internal speakers of the device,
      /// captured audio of the device, and Bluetooth headphones that are connected to the device.
      SET_VOLUME,
      // Wipe or delete the personal information of user accounts that are currently active on the device.
      // If only a kiosk app is running and no user is logged in, no action will be taken and the command results in a error message.
      WIPE_USERS,
      // Performs a powerwash / factory reset of the device and removes all user accounts, but does not de-enroll the device from the domain. The device will re-enroll after the reset.
      REMOTE_POWERWASH
    }
    private bool IssueCommand(string deviceID, CommandType command, out string message)
    {
      bool ret = false;
      message = "";

      if (!string.IsNullOrEmpty(deviceID))
      {
        MqEventLog.LogInformation("Device:" + deviceID, MqEventLog.EventLogLevel.Debug);
        try
        {
          DirectoryChromeosdevicesIssueCommandRequest payload = new DirectoryChromeosdevicesIssueCommandRequest();
          payload.CommandType = command.ToString();
          // Uses the newer customer devices command endpoint, unlike the action endpoint used for
          // disable, reenable and deprovision.
          DirectoryChromeosdevicesIssueCommandResponse resp = _gc.DirectoryService.Customer.Devices.Chromeos.IssueCommand(payload, _gc.ImportRule.TenantID, deviceID).Execute();
          // A command counts as issued only when the service returns a positive command ID. A null
          // response or a zero ID is reported as an invalid response.
          if (resp != null && resp.CommandId > 0)
          {
            MqEventLog.LogInformation("The device:" + deviceID + " was sent a command:" + command + ". Google returned a command id:" + resp.CommandId);
            ret = true;
          }
          else
          {
            message = "Error, invalid response from Google to the command " + command + " sent to the device: " + deviceID;
            MqEventLog.LogError(message);
          }
        }
        catch (Exception ex)
        {
          MqEventLog.LogError(ex);
          message = ex.Message;
        }
      }
      return ret;
    }
  }
}
