/*
 * Runs ExtractAndSaveQC end to end as a host would, against files in a temporary folder that each
 * test instance creates and Dispose deletes. The constructor writes a QC config with ranges, a
 * history config naming three kept metrics and two text result files. Tests build an XML job order
 * with WriteJobOrder and pass it to Run, which blocks until the job's completed, aborted or failed
 * event. Run reduces that event to a string, so failure messages are checked through the JobFailed
 * status description.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Utilities;
using Xunit;
using Zensaro.Core.Common;
using Zensaro.GeneChip.APT.Jobs;
using Zensaro.WorkflowFramework;

/// <summary>Drives ExtractAndSaveQC as a host does, on files written into a folder of each test's own.</summary>
public class ExtractAndSaveQCTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder and no
    /// test sees another's files.
    /// </summary>
    private readonly string m_folder = Path.Combine(Path.GetTempPath(), "ExtractAndSaveQC.Tests", Guid.NewGuid().ToString("N"));

    static ExtractAndSaveQCTests()
    {
        // DIContainer is process-wide, so one registration in the static constructor serves every
        // test; registering again would only replace it.
        DIContainer.Register<ILogger>(AffxResource.TextLoggerKey, new TextLogger(Path.Combine(Path.GetTempPath(), "ExtractAndSaveQC.Tests.log")));
    }

    public ExtractAndSaveQCTests()
    {
        Directory.CreateDirectory(Path.Combine(m_folder, "results"));
        // MAPD must lie within 0 to 0.25 and CallRate within 95 to 100; Waviness has no range, so
        // its Result stays empty.
        File.WriteAllLines(InFolder("qcconfig.txt"), new[] { "MAPD\t0\t0.25", "CallRate\t95\t100" });
        File.WriteAllLines(InFolder("qchistoryconfig.txt"), new[] { "MAPD", "CallRate", "Waviness" });
        // Contrast is not a kept metric, so it never reaches the history; B.cychp lists its
        // metrics in another order, which must not matter.
        File.WriteAllLines(InFolder("A.cychp"), new[] { "MAPD\t0.2", "CallRate\t99.5", "Waviness\t0.05", "Contrast\t2" });
        File.WriteAllLines(InFolder("B.cychp"), new[] { "Waviness\t0.1", "MAPD\t0.3", "CallRate\t97" });
    }

    public void Dispose()
    {
        Directory.Delete(m_folder, true);
    }

    [Fact]
    public void JobAbortedFromItsStartedHandlerEndsAborted()
    {
        string jobOrder = WriteJobOrder(InFolder("results/history.txt"), new[] { "A.cychp", "results/A.cychp", "a.arr" });

        // The abort is requested from inside the JobStarted handler, while the job has only just
        // begun.
        Assert.Equal("Aborted", Run(jobOrder, engine => engine.AbortJob()));
    }

    [Fact]
    public void EngineRunsOneJobAndRefusesASecond()
    {
        ExtractAndSaveQC engine = new ExtractAndSaveQC();
        // The job order file does not exist; the test only needs the engine to hold job 7 as
        // current when the second StartJob call comes.
        Job job = new Job { ID = "7", JobParams = InFolder("missing.xml") };
        engine.StartJob(job);

        Job current;
        engine.GetCurrentJob(out current);
        Assert.Same(job, current);
        Exception refused = Assert.Throws<Exception>(() => engine.StartJob(new Job { ID = "8" }));
        Assert.Contains("Job already in process, Job ID: 7,", refused.Message);
    }

    [Fact]
    public void JobOrderThatCannotBeReadFailsTheJob()
    {
        File.WriteAllText(InFolder("not-a-job-order.xml"), "MAPD\t0.2");
        // This file parses as a WorkflowStep, but ParameterSets stays null, and the test expects
        // the same message as for a missing or non-XML file.
        File.WriteAllText(InFolder("no-parameter-sets.xml"), "<WorkflowStep />");

        foreach (string jobOrder in new[] { InFolder("missing.xml"), InFolder("not-a-job-order.xml"), InFolder("no-parameter-sets.xml") })
        {
            Assert.Equal("Failed: Unable to read Job Order file " + jobOrder + ".", Run(jobOrder));
        }
    }

    [Fact]
    public void JobExportsEachResultOnceAndSavesItsQCIntoTheHistory()
    {
        string history = InFolder("results/history.txt");
        // A.cychp appears twice and a.cychp once, and the test expects one export of A with its
        // three array files numbered 1 to 3 in job order.
        string jobOrder = WriteJobOrder(history,
                                        new[] { "A.cychp", "results/A.cychp", "a1.arr" },
                                        new[] { "A.cychp", "results/A.cychp", "a2.arr" },
                                        new[] { "a.cychp", "results/a.cychp", "a3.arr" },
                                        new[] { "B.cychp", "results/B.cychp", "b.arr" });

        Assert.Equal("Completed", Run(jobOrder));
        // The header comes first because the history file did not exist yet. B's MAPD of 0.3 is
        // above 0.25, so it fails while B's CallRate of 97 passes.
        Assert.Equal(new[]
        {
            "ResultFile\tWorkflowName\tMetric\tValue\tResult",
            "A.cychp\tQC\tMAPD\t0.2\tPass",
            "A.cychp\tQC\tCallRate\t99.5\tPass",
            "A.cychp\tQC\tWaviness\t0.05\t",
            "B.cychp\tQC\tMAPD\t0.3\tFail",
            "B.cychp\tQC\tCallRate\t97\tPass",
            "B.cychp\tQC\tWaviness\t0.1\t",
        }, File.ReadAllLines(history));
        string[] reportA = File.ReadAllLines(InFolder("results/A.cychp.qcreport.txt"));
        // The report holds the header and A's three entity lines, so skipping four leaves only the
        // ARR lines.
        Assert.Equal(new[] { "ARR\t1\t" + InFolder("a1.arr"), "ARR\t2\t" + InFolder("a2.arr"), "ARR\t3\t" + InFolder("a3.arr") }, reportA.Skip(4));
        Assert.Equal("ARR\t1\t" + InFolder("b.arr"), File.ReadAllLines(InFolder("results/B.cychp.qcreport.txt")).Last());
    }

    [Fact]
    public void JobFailsWhenAResultCannotBeExportedOrSaved()
    {
        string history = InFolder("results/history.txt");

        // Reading the missing result file throws, and the export error message is expected to
        // reach the job's status.
        string missingResult = Run(WriteJobOrder(history, new[] { "missing.cychp", "results/missing.cychp", "a.arr" }));
        Assert.StartsWith("Failed: QC export of " + InFolder("missing.cychp") + " failed: ", missingResult);

        // The folder "nowhere" does not exist, so appending to the history fails and the save
        // error is expected instead.
        string noHistoryFolder = Run(WriteJobOrder(InFolder("nowhere/history.txt"), new[] { "A.cychp", "results/A.cychp", "a.arr" }));
        Assert.StartsWith("Failed: Unable to save the QC history file " + InFolder("nowhere/history.txt"), noHistoryFolder);

        string noResultsFile = Run(WriteJobOrder(history, new[] { "A.cychp", "", "a.arr" }));
        Assert.StartsWith("Failed: ", noResultsFile);
        // None of the three failing jobs may leave a history file behind.
        Assert.False(File.Exists(history));
    }

    private string InFolder(string name)
    {
        return Path.Combine(m_folder, name);
    }

    /// <summary>Writes a job order with one QC parameter; each data source is {dataSource, resultsFile, arrFile}.</summary>
    private string WriteJobOrder(string historyFile, params string[][] dataSources)
    {
        // An empty resultsFile stays empty rather than becoming the folder path, which
        // InFolder("") would return.
        string sources = string.Concat(dataSources.Select(source => string.Format(
            "<GenerateReportsDataSource><dataSource>{0}</dataSource><resultsFile>{1}</resultsFile><arrFile>{2}</arrFile></GenerateReportsDataSource>",
            InFolder(source[0]), source[1].Length == 0 ? "" : InFolder(source[1]), InFolder(source[2]))));
        string jobOrder = InFolder(Guid.NewGuid().ToString("N") + ".xml");
        File.WriteAllText(jobOrder, string.Format(
            "<WorkflowStep><ParameterSets><WSParameterSet><Parameters><QCMetricsParameter><dataSources>{0}</dataSources>" +
            "<qcconfigfile>{1}</qcconfigfile><qchistoryconfigfile>{2}</qchistoryconfigfile><centralqchistoryFile>{3}</centralqchistoryFile>" +
            "<workflowDisplayName>QC</workflowDisplayName></QCMetricsParameter></Parameters></WSParameterSet></ParameterSets></WorkflowStep>",
            sources, InFolder("qcconfig.txt"), InFolder("qchistoryconfig.txt"), historyFile));
        return jobOrder;
    }

    /// <summary>Runs a job to its end: "Completed", "Aborted" or "Failed: " and the status description.</summary>
    private static string Run(string jobOrderFile, Action<ExtractAndSaveQC> onStarted = null)
    {
        ExtractAndSaveQC engine = new ExtractAndSaveQC();
        string outcome = null;
        ManualResetEvent ended = new ManualResetEvent(false);
        engine.JobStarted += (sender, e) => { if (onStarted != null) onStarted(engine); };
        engine.JobCompleted += (sender, e) => { outcome = "Completed"; ended.Set(); };
        engine.JobAborted += (sender, e) => { outcome = "Aborted"; ended.Set(); };
        engine.JobFailed += (sender, e) => { outcome = "Failed: " + e.Status.StatusDescription; ended.Set(); };
        engine.StartJob(new Job { ID = "1", JobParams = jobOrderFile, Description = "test" });
        // The timeout makes a job that never raises an end event fail the test instead of hanging
        // the run.
        Assert.True(ended.WaitOne(TimeSpan.FromSeconds(30)), "the job did not end");
        return outcome;
    }
}
