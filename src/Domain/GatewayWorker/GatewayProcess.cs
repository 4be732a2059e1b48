/*
 * Launches the worker executable as a child process and passes it the instance id string, so it
 * can find the matching master-side endpoint. Dispose does nothing until Start has run. After that
 * it kills a worker that is still running and releases the process handle.
 */
using GaltaNorGateway.Domain.Wcf;
using System;
using System.Diagnostics;
using System.IO;

namespace DrabeMex.Domain.GatewayWorker
{
    public class GatewayProcess : IDisposable
    {
        private readonly Process _workerProcess = new Process();
        /// <summary>
        /// Does nothing before Start, so disposing an unstarted instance leaves the Process object
        /// untouched.
        /// </summary>
        private Action _dispose =()=> { };

        public GatewayProcess(
            Guid instanceId,
            AddressService addressService)
        {
            _workerProcess.StartInfo.Arguments = addressService.InstanceIdAsString(instanceId);
            _workerProcess.StartInfo.UseShellExecute = false;
            // The executable is looked up by its full path in the application's base directory.
            _workerProcess.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            _workerProcess.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalraVoGateway.exe");
        }

        public void Dispose()
        {
            _dispose();
        }

        public void Start()
        {
            _workerProcess.Start();

            _dispose = () =>
                {
                    if (!_workerProcess.HasExited)
                    { try {_workerProcess.Kill(); }
                        catch (Exception ) { }
                    }
                    _workerProcess.Dispose();
                };
        }
    }
}
