using System;
using MqUtilsNET;
using ServiceManager;

namespace MqCenCore
{
    /// <summary>
    /// Starts or stops a service through the service manager and waits for it. A service that is
    /// not installed, or that does not reach the state in time, is logged and gives false.
    /// </summary>
    public class WindowsService
    {
        private readonly ServiceController _service;

        public WindowsService(string serviceName)
        {
            _service = new ServiceController(serviceName);
        }

        /// <summary>
        /// The flag's meaning is not known from the callers (start passes true, stop false); it
        /// changes nothing here.
        /// </summary>
        public bool Start(TimeSpan maxWait, bool flag)
        {
            return ChangeStatus(ServiceControllerStatus.Running, maxWait);
        }

        public bool Stop(TimeSpan maxWait, bool flag)
        {
            return ChangeStatus(ServiceControllerStatus.Stopped, maxWait);
        }

        private bool ChangeStatus(ServiceControllerStatus wanted, TimeSpan maxWait)
        {
            try
            {
                if (_service.Status != wanted)
                {
                    if (wanted == ServiceControllerStatus.Running)
                    {
                        _service.Start();
                    }
                    else
                    {
                        _service.Stop();
                    }
                    _service.WaitForStatus(wanted, maxWait);
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
