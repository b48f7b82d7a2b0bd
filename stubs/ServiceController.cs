// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController),
// whose Mono version throws NotImplementedException on Linux. A service's state is kept in a file
// named after the service in the working directory, e.g. "wsusservice.service": its first word is
// the status (Running or Stopped); the word "unstoppable" after it makes Stop fail.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        public string ServiceName { get; set; }

        string StateFile { get { return ServiceName + ".service"; } }

        string[] ReadState()
        {
            if (!File.Exists(StateFile))
                throw new InvalidOperationException("Service " + ServiceName + " was not found on this computer.");
            return File.ReadAllText(StateFile).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        void WriteStatus(ServiceControllerStatus status)
        {
            string[] state = ReadState();
            state[0] = status.ToString();
            File.WriteAllText(StateFile, string.Join(" ", state) + Environment.NewLine);
        }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ReadState()[0]); }
        }

        public void Stop()
        {
            if (Array.IndexOf(ReadState(), "unstoppable") > 0)
                throw new InvalidOperationException("Cannot stop " + ServiceName + " service on this computer.");
            WriteStatus(ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            WriteStatus(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
                Thread.Sleep(250);
        }
    }
}
