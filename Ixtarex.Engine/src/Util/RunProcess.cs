using System;
using System.Diagnostics;

namespace Ixtarex.Util
{
	/// <summary>
	/// Runs an external program and reports each line it writes to its standard output and
	/// standard error through OutputDataReceived.
	/// </summary>
	public class RunProcess
	{
		private readonly string executable;
		private readonly string arguments;

		public RunProcess(string executable, string arguments)
		{
			this.executable = executable;
			this.arguments = arguments;
		}

		public event ItemEventHandler<string> OutputDataReceived;

		/// <summary>
		/// Starts the program. Output is captured only when useShellExecute is false. When
		/// waitForExit is true the call returns once the program has ended, and the result is
		/// whether it exited with code 0; otherwise the result is whether it started.
		/// </summary>
		public bool Run(bool useShellExecute, bool createWindow, bool waitForExit)
		{
			var startInfo = new ProcessStartInfo(executable, arguments ?? "")
			{
				UseShellExecute = useShellExecute,
				CreateNoWindow = !createWindow,
				RedirectStandardOutput = !useShellExecute,
				RedirectStandardError = !useShellExecute,
			};

			Process process;
			try
			{
				process = Process.Start(startInfo);
			}
			catch (System.ComponentModel.Win32Exception)
			{
				return false;
			}
			if (process == null)
				return false;

			if (!useShellExecute)
			{
				process.OutputDataReceived += process_DataReceived;
				process.ErrorDataReceived += process_DataReceived;
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
			}

			// A process not waited for is left running with its output still reported.
			if (!waitForExit)
				return true;

			using (process)
			{
				// The parameterless WaitForExit also waits for the redirected output to be read
				// to its end, so every line has been reported when Run returns.
				process.WaitForExit();
				return process.ExitCode == 0;
			}
		}

		private void process_DataReceived(object sender, DataReceivedEventArgs e)
		{
			// A null line marks the end of the stream.
			if (e.Data == null)
				return;

			var handler = OutputDataReceived;
			if (handler != null)
				handler(this, new ItemEventArgs<string>(e.Data));
		}
	}
}
