// Example host: it does the workflow host's part for one job, which is not rebuilt here. It
// registers the text logger, starts ExtractAndSaveQC on a job order file, prints the job's
// events and exits 0 when the job completed, else 1.
using System;
using System.IO;
using System.Threading;
using Utilities;
using Zensaro.Core.Common;
using Zensaro.GeneChip.APT.Jobs;
using Zensaro.WorkflowFramework;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: RunQCJob <job order file>");
            return 1;
        }

        string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RunQCJob.log");
        DIContainer.Register<ILogger>(AffxResource.TextLoggerKey, new TextLogger(logFile));

        ExtractAndSaveQC engine = new ExtractAndSaveQC();
        ManualResetEvent ended = new ManualResetEvent(false);
        bool completed = false;
        engine.JobStarted += (sender, e) => Console.WriteLine("started");
        engine.StatusProgressMessage += (sender, e, message) => Console.WriteLine("  " + message.Content);
        engine.JobCompleted += (sender, e) => { Console.WriteLine("completed"); completed = true; ended.Set(); };
        engine.JobFailed += (sender, e) => { Console.WriteLine("failed: " + e.Status.StatusDescription); ended.Set(); };
        engine.JobAborted += (sender, e) => { Console.WriteLine("aborted"); ended.Set(); };
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; engine.AbortJob(); };

        engine.StartJob(new Job
        {
            ID = "1",
            AppID = "RunQCJob",
            WorkflowID = "QC",
            ExecutableName = "ExtractAndSaveQC",
            JobParams = args[0],
            Description = "Extract and save QC"
        });
        ended.WaitOne();
        Console.WriteLine("log: " + logFile);
        return completed ? 0 : 1;
    }
}
