// Stands in for System.ServiceProcess.ServiceBase, Windows' service control manager (the served package
// throws on this platform even when a service is constructed). Only the members ServiceMain and Program
// use: Run starts each service with OnStart, waits until the process is asked to end (SIGTERM, or
// Ctrl+C), then stops each with OnStop.
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase : IDisposable
    {
        public bool CanStop { get; set; }
        public bool CanShutdown { get; set; }
        public bool CanPauseAndContinue { get; set; }
        public bool CanHandleSessionChangeEvent { get; set; }
        public bool CanHandlePowerEvent { get; set; }

        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }

        public static void Run(ServiceBase[] services)
        {
            foreach (var service in services) service.OnStart(new string[0]);

            using (var end = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; end.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; end.Set(); }))
                end.Wait();

            foreach (var service in services) service.OnStop();
        }

        public void Dispose() { }
    }
}
