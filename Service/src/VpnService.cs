/*
 * A Windows service that answers requests over one named pipe. OnStart runs PipeServer on a
 * background thread. For each client, Serve writes a greeting line, reads one request line, passes
 * it through ServiceActions and writes one answer line; the pipe is then drained, disconnected and
 * reused. OnStop raises the stopping flag, connects to the pipe itself to end the blocked wait,
 * and joins the thread. Failures go to the Application event log and reach the client as lines
 * starting with ERROR~ ~ ~.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

namespace Service
{
    class VpnService : ServiceBase
    {
        /// <summary>
        /// Serve also hands this log to ServiceActions.
        /// </summary>
        public EventLog eventLog1;

        private Thread pipeThread;

        /// <summary>
        /// The control thread sets this and the pipe thread reads it; volatile makes the loop see
        /// the change.
        /// </summary>
        private volatile bool stopping;

        public VpnService()
        {
            ServiceName = Constants.nameService;
            eventLog1 = new EventLog("Application") { Source = Constants.nameService };
        }

        protected override void OnStart(string[] args)
        {
            stopping = false;
            // As a background thread it does not keep the process alive if it is still blocked
            // when the service ends.
            pipeThread = new Thread(PipeServer) { IsBackground = true };
            pipeThread.Start();
        }

        protected override void OnStop()
        {
            // This flag is set before the wake-up connect, so PipeServer leaves its loop instead
            // of serving that connection.
            stopping = true;
            // A client of our own ends the wait for the next connection.
            try
            {
                using (NamedPipeClientStream wake = new NamedPipeClientStream(".", Constants.namedPipe, PipeDirection.InOut))
                    wake.Connect(2000);
            }
            catch (Exception)
            {
            }
            // Waits at most 5 seconds; a thread still blocked after that is left running in the
            // background.
            pipeThread?.Join(5000);
        }

        // One pipe serves the clients in turn, so no client is turned away between two of them.
        private void PipeServer()
        {
            NamedPipeServerStream pipe = null;
            while (!stopping)
            {
                try
                {
                    if (pipe == null)
                        pipe = CreatePipe();
                    pipe.WaitForConnection();
                    // A connection that arrives once stopping is set, such as OnStop's own, gets
                    // no greeting and no answer.
                    if (stopping)
                        break;
                    Serve(pipe);
                    try
                    {
                        // Lets the client read the answer before Disconnect, which would throw
                        // away unread data; where this call is not supported, the exception is
                        // ignored.
                        pipe.WaitForPipeDrain();
                    }
                    catch (PlatformNotSupportedException)
                    {
                    }
                    // Disconnect frees the same instance for the next WaitForConnection.
                    pipe.Disconnect();
                }
                catch (Exception e)
                {
                    eventLog1.WriteEntry("Pipe error: " + e.Message, EventLogEntryType.Error);
                    // After any failure the pipe is thrown away and made again on the next pass;
                    // the pause keeps a pipe that cannot be created from looping at full speed.
                    pipe?.Dispose();
                    pipe = null;
                    if (!stopping)
                        Thread.Sleep(1000);
                }
            }
            pipe?.Dispose();
        }

        // The service runs as LocalSystem and the client as the user: on Windows authenticated
        // users may read and write the pipe. Where pipes take no ACL it is made without one.
        private static NamedPipeServerStream CreatePipe()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                PipeSecurity security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                // One server instance, so a second client waits until Disconnect frees the pipe.
                return new NamedPipeServerStream(Constants.namedPipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
            }
            return new NamedPipeServerStream(Constants.namedPipe, PipeDirection.InOut, 1);
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            // The reader and writer are left undisposed, because disposing them would close the
            // pipe that is reused for the next client.
            StreamReader reader = new StreamReader(pipe);
            StreamWriter writer = new StreamWriter(pipe);
            writer.WriteLine("Start Connection");
            writer.Flush();

            string answer;
            try
            {
                // ServiceActions gets the single request line; each later step runs only if the
                // one before it succeeded.
                ServiceActions actions = new ServiceActions(reader.ReadLine(), eventLog1);
                if (!actions.ParseMessage())
                    answer = "ERROR~ ~ ~Invalid message";
                else if (!actions.ParseXmlFile())
                    answer = "ERROR~ ~ ~Invalid connection profile " + actions.connName;
                else if (!actions.ExecuteAction())
                    answer = actions.response.StartsWith("ERROR") ? actions.response : "ERROR~ ~ ~Action " + actions.action + " failed";
                else if (actions.response.Length < 1)
                    answer = "ERROR~ ~ ~No response";
                else
                    answer = actions.response;
            }
            catch (Exception e)
            {
                eventLog1.WriteEntry(e.ToString(), EventLogEntryType.Error);
                // Line breaks are replaced so the answer is still written as one line.
                answer = "ERROR~ ~ ~" + e.Message.Replace("\r", " ").Replace("\n", " ");
            }

            writer.WriteLine(answer);
            writer.Flush();
        }
    }
}
