/*
 * Runs an external program or a cmd.exe command line and reports whether the run succeeded,
 * attaching an output handler only for the duration of the run.
 */
using Ixtarex.Util;
using System;

namespace Ixtarex.Engine
{
    public static class GameProcess
    {

        public static bool RunExecutable(String executable, String arguments)
        {
            RunProcess cmd = new RunProcess(executable, arguments);
            cmd.OutputDataReceived += runProcess_OutputDataReceived;

            bool success = cmd.Run(false, false, true);

            cmd.OutputDataReceived -= runProcess_OutputDataReceived;

            return success;
        }

        public static bool RunBatchCommand(String command)
        {
            // The /c switch makes cmd.exe run the command and then exit.
            return RunExecutable("cmd.exe", " /c " + command);
        }

        public static void runProcess_OutputDataReceived(object sender, ItemEventArgs<string> e)
        {
        }
    }
}
