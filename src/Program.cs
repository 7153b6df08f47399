using System;
using System.Threading.Tasks;

using NLog;

namespace RAYLASE.SPICE3Apps.EndlessMotf
{
    internal class Program
    {
        private const string _appName = "EndlessMotf";

        private static int Main(string[] args)
        {
            // Completed by Ctrl+C or by process exit; Main blocks on it before stopping the
            // server.
            TaskCompletionSource tcs = new();

            bool sigintReceived = false;

            Console.CancelKeyPress += (_, ea) =>
            {
                // Keeps the process alive so that server.Stop and Dispose still run.
                ea.Cancel = true;  // don't terminate immediately
                tcs.TrySetResult();   // continue from tcs.Task.Wait() below; a second Ctrl+C finds it already set
                sigintReceived = true;
            };

            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                // don't set the result/cancel if we already got SIGINT
                // (unlikely, because Ctrl+C triggers CancelKeyPress before ProcessExit, but still possible)
                if (!sigintReceived)
                    tcs.SetResult();
            };

            Logger logger;
            try
            {
                logger = LogManager.GetCurrentClassLogger();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Unable to create logger! Unable to start {_appName}:{Environment.NewLine}{ex.Message}");
                Console.Error.WriteLine("Exiting...");
                // Exit code 1 means no logger could be created; exit code 2 below means the server
                // failed.
                return 1;
            }

            try
            {
                using Server server = new();
                // Disposing the server at the end of this block shuts down the MOTF controller
                // after Stop.
                server.Start();

                /* Blocks until CTRL-C or SIGTERM arrives */
                tcs.Task.Wait();

                server.Stop();
                logger.Info("Exiting...");
                return 0;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{_appName} exited with an exception while executing!");
                logger.Error("Exiting...");
                return 2;
            }
        }
    }
}
