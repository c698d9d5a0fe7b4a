/*
 * Asks a running AssemblySuite instance to load a file over a named pipe whose name includes that
 * process's id, and reports whether it accepted. It targets the most recently started process with
 * that name and sends one LOAD_FILE line. The single reply line is then mapped to a nullable
 * result.
 */
using AssemblySuite.Elevator.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace AssemblySuite.Elevator.Utilities
{
    public class NamedPipeClient
    {
        public bool? QueryAppInstanceToLoadProject(string filePath)
        {
            try
            {
                // Only the newest process named AssemblySuite is asked, even if several are
                // running; when none is found the method returns false.
                var targetProcess = Process
                    .GetProcessesByName("AssemblySuite")
                    .OrderByDescending(p => p.StartTime)
                    .FirstOrDefault();

                if (targetProcess != null)
                {
                    using NamedPipeClientStream pipeClient = new NamedPipeClientStream(
                        ".",
                        $"AssemblySuiteOpenFilePipe{targetProcess.Id}",
                        PipeDirection.InOut,
                        PipeOptions.Asynchronous);

                    // Waits at most one second for the server to accept the connection. Any
                    // failure here or later is logged by the catch blocks and returned as false.
                    pipeClient.ConnectAsync((int)TimeSpan.FromSeconds(1).TotalMilliseconds).Wait();

                    using var reader = new StreamReader(pipeClient);
                    using var writer = new StreamWriter(pipeClient);

                    // AutoFlush makes sure the request line is actually sent before the reply is
                    // read.
                    writer.AutoFlush = true;
                    writer.WriteLineAsync($"LOAD_FILE:{filePath}").Wait();

                    var response = reader.ReadLineAsync().Result;

                    // OK gives true and NO gives false. CANCEL, any other reply, or a stream that
                    // closes without a line all give null.
                    return response switch
                    {
                        "OK" => true,
                        "NO" => false,
                        "CANCEL" => null,
                        _ => null
                    };
                }

                return false;
            }
            catch (TimeoutException tex)
            {
                Logger.Log("QueryAppInstance Timeout: " + tex.Message);
                return false;
            }
            catch (IOException ioex)
            {
                Logger.Log("QueryAppInstance IO Exception: " + ioex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log("QueryAppInstance Exception: " + ex.Message);
                return false;
            }
        }
    }
}
