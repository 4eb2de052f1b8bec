/*
 * Runs an external program with a fixed file name and arguments, blocks until it exits, and leaves
 * the results in StandardOut and StandardErr. The elevated path uses the runas verb and redirects
 * nothing, so it reports only a nonzero exit code. The direct path collects stdout line by line
 * through ProcOutputDataReceived into _output, while stderr is read synchronously.
 */
using System.Diagnostics;
using System.Text;

namespace Universal.Common
{
    public class ProcessExecuter
    {
        public ProcessExecuter(string fileName, string arguments)
        {
            _fileName = fileName;
            _arguments = arguments;
        }

        private readonly string _fileName;
        private readonly string _arguments;
        private StringBuilder _output;

        public string StandardOut { get; private set; }
        public string StandardErr { get; private set; }

        public Process ExecuteProcess(bool runElevated)
        {
            if (runElevated)
            {
                return ExecuteProcessElevated();
            }
            return ExecuteProcessNotElevated();
        }

        public Process ExecuteProcessElevated()
        {
            // Nothing is redirected here, so StandardOut stays empty and StandardErr holds only an
            // exit-code line.
            var process = new Process
                              {
                                  StartInfo =
                                      {
                                          CreateNoWindow = true,
                                          FileName = _fileName,
                                          Arguments = _arguments,
                                          Verb = "runas"
                                      }
                              };
            process.Start();
            process.WaitForExit();
            string error = string.Empty;
            if (process.ExitCode != 0)
            {
                // For example, exit code 2 gives "Exit code: 2\r\n".
                error = string.Format("Exit code: {0}\r\n", process.ExitCode);
            }
            StandardOut = string.Empty;
            StandardErr = error;

            return process;
        }

        public Process ExecuteProcessNotElevated()
        {
            _output = new StringBuilder();
            var process = new Process
                              {
                                  EnableRaisingEvents = false,
                                  StartInfo =
                                      {
                                          UseShellExecute = false,
                                          RedirectStandardOutput = true,
                                          RedirectStandardError = true,
                                          CreateNoWindow = true,
                                          FileName = _fileName,
                                          Arguments = _arguments
                                      }
                              };
            process.Start();
            // The handler is attached before BeginOutputReadLine starts the asynchronous reads, so
            // no stdout line is missed.
            process.OutputDataReceived += ProcOutputDataReceived;
            process.BeginOutputReadLine();
            // Stderr is drained on this thread while stdout is read asynchronously, so neither
            // pipe fills up and blocks the child.
            string error = process.StandardError.ReadToEnd();
            // The parameterless WaitForExit also waits for the asynchronous stdout reads to
            // finish, so _output is complete when read below.
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                error = string.Format("Exit code: {0}\r\n{1}", process.ExitCode, error);
            }
            StandardOut = _output.ToString();
            StandardErr = error;

            return process;
        }

        private void ProcOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Runs on a pool thread for each line. The end-of-stream callback carries null Data,
            // which AppendLine turns into a bare line break.
            _output.AppendLine(e.Data);
        }
    }
}
