/*
 * Runs a QC extraction job. StartJob records the job, raises the start events and hands the job
 * order file to a background thread. That thread reads a workflow step from the file. For each QC
 * metrics parameter it finds, it exports one QC report per distinct result file with
 * QCReportProcessor and saves the report to a central QC history file. Processor errors and
 * exceptions are stored through AddMessage, and a stored message fails the job. RunWorkerCompleted
 * merges the worker's outcome with any abort under a lock, and PublishJobStatus then raises
 * JobCompleted, JobAborted or JobFailed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using Zensaro.Calvin.Data;
using Zensaro.Calvin.Utilities;
using Zensaro.CytoIVD.QCHistory;
using Zensaro.GeneChip.APT.Utils;
using Zensaro.GeneChip.DAT;
using Zensaro.GeneChip.DM;
using System.Data;
using System.IO;
using Zensaro.Core.Common;
using Zensaro.GeneChip.APT.Framework.Common;
using Zensaro.GeneChip.APT.ConsumableExchange;
using Zensaro.GeneChip.APT.Jobs;
using Utilities;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// Runs one job per instance: m_job is set once in StartJob and only read after that.
    /// </summary>
    public class ExtractAndSaveQC : IJobExecutionEngine
    {
        /// <summary>
        /// Set by StartJob. Every event argument built later takes AppID, ID and WorkflowID from
        /// it.
        /// </summary>
        private Job m_job;
        /// <summary>
        /// Shared status object. JobStarted, AddStatusProgressMessage and the final events pass
        /// this same instance, while most progress messages get a fresh JobStatus that copies only
        /// StatusValue.
        /// </summary>
        private JobStatus m_jobStatus;
        /// <summary>
        /// Set by StartJob, cleared by AbortJob and returned by AddMessage. The worker never reads
        /// it, so an abort does not stop the export loop.
        /// </summary>
        private bool m_continueProcessing;
        /// <summary>
        /// Final outcome, guarded by m_completionStatusLock. AbortJob writes Aborted here, and
        /// RunWorkerCompleted writes the worker's result only when no abort is recorded.
        /// </summary>
        private ExecutionStatus m_completionStatus;
        private readonly object m_completionStatusLock = new object();
        private Core.Common.ILogger m_Logger;
        /// <summary>
        /// Latest error text from AddMessage. A non-empty value after an export fails the job, and
        /// PublishJobStatus uses it as the failure description.
        /// </summary>
        private string m_statusMessage = null;
        public event JobStartedHandler JobStarted;
        public event JobCompletedHandler JobCompleted;
        public event JobAbortedHandler JobAborted;
        public event JobFailedHandler JobFailed;
        public event StatusProgressMessageHandler StatusProgressMessage;
        public event JobNeedsResourcesHandler JobNeedsResources;
        /// <summary>
        /// Starts the shared status as Started with the resource start description, and resolves
        /// the text logger from the DI container by its key.
        /// </summary>
        public ExtractAndSaveQC()
        {
            m_job = null;
            m_jobStatus = new JobStatus() { StatusValue = ExecutionStatus.Started, StatusDescription = ExtractQCResource.JobStartedDescription };
            m_Logger = DIContainer.Resolve<Core.Common.ILogger>(AffxResource.TextLoggerKey);
        }
        public void StartJob(Job job)
        {
            // No member clears m_job, so a second StartJob on the same instance always throws, and
            // the message carries the details of the job already held.
            if (m_job != null)
            {
                string message = string.Format(ExtractQCResource.JobExceptionDetails,
                                                     MethodBase.GetCurrentMethod().Name, "Error", ExtractQCResource.JobInProcess,
                                                     m_job.ID, m_job.AppID, m_job.WorkflowID, m_job.ExecutableName,
                                                     m_job.Status, m_job.JobParams, m_job.Description);
                throw new Exception(message);
            }

            m_job = job;
            // Resetting these here means an AbortJob called before StartJob is overwritten and has
            // no effect on this run.
            m_continueProcessing = true;
            m_completionStatus = ExecutionStatus.Started;
            m_jobStatus.StatusValue = ExecutionStatus.Started;

            JobEventArgs args = new JobEventArgs();
            args.AppID = m_job.AppID;
            args.JobID = m_job.ID;
            args.WorkflowID = m_job.WorkflowID;
            args.Status = m_jobStatus;

            // Fire the event:
            if (JobStarted != null)
            {
                JobStarted(this, args);
            }

            // The same args object is reused. JobStarted received m_jobStatus itself, and here
            // Status is swapped for a copy that holds only StatusValue before the start message
            // goes out.
            if (StatusProgressMessage != null)
            {
                args.AppID = m_job.AppID;
                args.JobID = m_job.ID;
                args.WorkflowID = m_job.WorkflowID;
                args.Status = new JobStatus()
                {
                    StatusValue = m_jobStatus.StatusValue
                };
                Message messageEvent = new Message();
                messageEvent.Content = string.Format(ExtractQCResource.JobStartedInfo, job.Description, DateTime.Now.ToString());
                StatusProgressMessage(this, args, messageEvent);
            }
            // JobParams is taken as the path of the job order file that the worker parses.
            string jobOrderFile = m_job.JobParams;

            QCAnalysisData analysisData = new QCAnalysisData(jobOrderFile);

            // Setup a worker thread to call the run DLL engine:
            Thread qcAnalysisThread = new Thread(analysisWorker_DoWork)
            {
                IsBackground = true
            };

            // StartJob returns at once, and the thread does not keep the process alive because it
            // is a background thread. All later progress and final events are raised on this
            // thread. The QCAnalysisData goes in as the object argument and is cast back in the
            // worker.
            qcAnalysisThread.Start(analysisData);
        }


        /// <summary>
        /// Returns false for a null or empty path and true otherwise. The file itself is not
        /// opened.
        /// </summary>
        private bool ReadArrRequireFromScript(string jobOrderFile)
        {
            if (string.IsNullOrEmpty(jobOrderFile))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the job order file and exports and saves the QC report for each CHP file.
        /// </summary>
        /// <param name="objdata">The <see cref="QCAnalysisData"/> of the job.</param>
        private void analysisWorker_DoWork(object objdata)
        {
            // Culture settings belong to each thread, so the new worker sets its own before it
            // parses or formats anything.
            UtilitiesHelper.SetCurrentCulture();
            var qcData = objdata as QCAnalysisData;
            JobEventArgs args = new JobEventArgs();
            
            try
            {
                string jobOrderFile = qcData.JobOrderFile;
                WorkflowStepReader reader = new WorkflowStepReader();
                // Reads the step typed for QCMetricsParameter entries. A null result leads to the
                // last else branch, which fails the job.
                WorkflowStep workflowStep = reader.ReadWorkflowStep<QCMetricsParameter>(jobOrderFile);

                if (StatusProgressMessage != null)
                {
                    args.AppID = m_job.AppID;
                    args.JobID = m_job.ID;
                    args.WorkflowID = m_job.WorkflowID;
                    args.Status = new JobStatus()
                    {
                        StatusValue = m_jobStatus.StatusValue
                    };
                    Message messageEvent = new Message();
                    // Every progress step reuses the JobStartedInfo format, with the step text in
                    // the place the job description takes at start.
                    messageEvent.Content = string.Format(ExtractQCResource.JobStartedInfo, ExtractQCResource.ReadWorkflowParameterComplete, DateTime.Now.ToString());
                    StatusProgressMessage(this, args, messageEvent);
                }

                // Each of three missing levels ends as Failed with its own progress text: no step,
                // no parameter sets, or a set with no parameters.
                if (workflowStep != null)
                {
                    if (workflowStep.ParameterSets != null)
                    {
                        // Sets are handled in turn. A set without parameters writes Failed, but
                        // the loop goes on, and CompletionStatus ends as whichever value was
                        // written last.
                        foreach (WSParameterSet set in workflowStep.ParameterSets)
                        {
                            if (set.Parameters != null)
                            {
                                foreach (Object param in set.Parameters)
                                {
                                    // Parameters of other types are skipped. If no set holds a
                                    // QCMetricsParameter, CompletionStatus stays Initializing and
                                    // PublishJobStatus reports the job as Failed.
                                    if (param is QCMetricsParameter)
                                    {
                                        QCMetricsParameter qcparam = (QCMetricsParameter)param;
                                        if (qcparam != null)
                                        {
                                            List<string> chpFilePaths = new List<string>();
                                            // Several data sources can share one result file, one
                                            // for each array file. The paths are collected in
                                            // first-seen order without duplicates, so each file is
                                            // exported once. Like the grouping below, the check
                                            // ignores case, so "A.cychp" and "a.cychp" are one entry.
                                            foreach (var dataSource in qcparam.dataSources)
                                            {
                                                var chpFilePath = dataSource.dataSource;
                                                if (!chpFilePaths.Contains(chpFilePath, StringComparer.CurrentCultureIgnoreCase))
                                                {
                                                    chpFilePaths.Add(chpFilePath);
                                                }
                                            }
                                            foreach (var chpFilePath in chpFilePaths)
                                            {
                                                // Gathers every data source for this result file.
                                                // Example: sources (X.cychp, a.arr) and (x.cychp,
                                                // b.arr) form one group of two. ARRFiles becomes (1,
                                                // a.arr), (2, b.arr), and resultCychpFile comes from
                                                // the first source.
                                                List<GenerateReportsDataSource> dataSources = qcparam.dataSources.Where(s => s.dataSource.Equals(chpFilePath, StringComparison.CurrentCultureIgnoreCase)).ToList();
                                                List<KeyValuePair<int, string>> ARRFiles = new List<KeyValuePair<int, string>>();
                                                string resultCychpFile = string.Empty;
                                                // The group always holds at least the source that
                                                // put chpFilePath into the list, because both the
                                                // Contains check and this filter use the same
                                                // case-insensitive comparison.
                                                if (dataSources != null && dataSources.Count > 0)
                                                {
                                                    resultCychpFile = dataSources[0].resultsFile;
                                                    for (int i = 0; i < dataSources.Count; i++)
                                                    {
                                                        // Keys start at 1 and follow the order of the
                                                        // sources within the group.
                                                        ARRFiles.Add(new KeyValuePair<int, string>(i + 1, dataSources[i].arrFile));
                                                    }
                                                }

                                                #region QC Extract EXE

                                                // The QC config path goes to the processor, and the
                                                // central history path is the target of SaveQCReport
                                                // below.
                                                string qcConfigFilePath = qcparam.qcconfigfile;
                                                string qcCentraldbFilePath = qcparam.centralqchistoryFile;

                                                //send qc history config to the db interface, make sure chas does not require any arr.cel file
                                                QCReportProcessor qcreport = new QCReportProcessor(qcparam.qchistoryconfigfile)
                                                {
                                                    ArrRequired = false,
                                                    ChasQCConfigFilePath = qcConfigFilePath,
                                                    WorkflowName = qcparam.workflowDisplayName,
                                                    CYCHPFilePath = chpFilePath,
                                                    ArrFilePath = ARRFiles
                                                };
                                                // A new processor is created and subscribed for each
                                                // result file. Its errors reach m_statusMessage
                                                // through qcreport_Error, and the check after
                                                // ExportQCReport reads that field.
                                                qcreport.Error += qcreport_Error;

                                                if (!String.IsNullOrWhiteSpace(resultCychpFile))
                                                {
                                                    // Keeps only the part after the last backslash, so
                                                    // C:\run\out.cychp gives out.cychp. With no
                                                    // backslash, LastIndexOf returns -1 and the +1 keeps
                                                    // the whole string.
                                                    qcreport.ResultCYCHPFilePath = resultCychpFile.Substring(resultCychpFile.LastIndexOf("\\", StringComparison.Ordinal) + 1);
                                                }

                                                // The directory part of the same result file becomes
                                                // the output path for the export.
                                                qcreport.OutPutPath = Path.GetDirectoryName(resultCychpFile);
                                                // export qc 
                                                List<QCEntity> entities = qcreport.ExportQCReport();

                                                // stop if an error has been reported
                                                if (!string.IsNullOrEmpty(m_statusMessage))
                                                {
                                                    qcData.CompletionStatus = ExecutionStatus.Failed;
                                                    // Publishes the failure at once. The return leaves
                                                    // the try block, so the RunWorkerCompleted call at
                                                    // the end of the method is skipped, the job is
                                                    // published once, and the remaining result files are
                                                    // not exported.
                                                    RunWorkerCompleted(qcData);
                                                    return;
                                                }

                                                // qc export success
                                                if (entities != null)
                                                {
                                                    // A null entity list skips the save and the loop
                                                    // moves on to the next file. A false from
                                                    // SaveQCReport fails the job the same way an export
                                                    // error does.
                                                    if (!qcreport.SaveQCReport(qcCentraldbFilePath, entities))
                                                    {
                                                        qcData.CompletionStatus = ExecutionStatus.Failed;
                                                        RunWorkerCompleted(qcData);
                                                        return;
                                                    }
                                                }

                                                #endregion

                                                #region EXE END
                                                // One progress message is sent after each result
                                                // file is exported and saved.
                                                if (StatusProgressMessage != null)
                                                {
                                                    args.AppID = m_job.AppID;
                                                    args.JobID = m_job.ID;
                                                    args.WorkflowID = m_job.WorkflowID;
                                                    args.Status = new JobStatus()
                                                    {
                                                        StatusValue = m_jobStatus.StatusValue
                                                    };
                                                    Message messageEvent = new Message();
                                                    messageEvent.Content = string.Format(ExtractQCResource.JobStartedInfo, ExtractQCResource.QCReportSaved, DateTime.Now.ToString());
                                                    StatusProgressMessage(this, args, messageEvent);
                                                }
                                                #endregion
                                            }
                                            // Reached only when every result file of this
                                            // parameter was exported and saved with no error
                                            // message stored.
                                            qcData.CompletionStatus = ExecutionStatus.Completed;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (StatusProgressMessage != null)
                                {
                                    args.AppID = m_job.AppID;
                                    args.JobID = m_job.ID;
                                    args.WorkflowID = m_job.WorkflowID;
                                    args.Status = new JobStatus()
                                    {
                                        StatusValue = m_jobStatus.StatusValue
                                    };
                                    Message messageEvent = new Message();
                                    messageEvent.Content = string.Format(ExtractQCResource.JobStartedInfo, ExtractQCResource.wspParamterNull, DateTime.Now.ToString());
                                    StatusProgressMessage(this, args, messageEvent);
                                }
                                // AddMessage stores the failure text naming the job order file and
                                // also sends it as a Text progress message.
                                qcData.CompletionStatus = ExecutionStatus.Failed;
                                AddMessage(string.Format(ExtractQCResource.FileError, jobOrderFile));
                            }
                        }
                    }
                    else
                    {
                        if (StatusProgressMessage != null)
                        {
                            args.AppID = m_job.AppID;
                            args.JobID = m_job.ID;
                            args.WorkflowID = m_job.WorkflowID;
                            args.Status = new JobStatus()
                            {
                                StatusValue = m_jobStatus.StatusValue
                            };
                            Message messageEvent = new Message();
                            messageEvent.Content = string.Format(ExtractQCResource.JobStartedInfo, ExtractQCResource.wsParamterNull, DateTime.Now.ToString());
                            StatusProgressMessage(this, args, messageEvent);
                        }
                        qcData.CompletionStatus = ExecutionStatus.Failed;
                        AddMessage(string.Format(ExtractQCResource.FileError, jobOrderFile));
                    }
                }
                else
                {
                    if (StatusProgressMessage != null)
                    {
                        args.AppID = m_job.AppID;
                        args.JobID = m_job.ID;
                        args.WorkflowID = m_job.WorkflowID;
                        args.Status = new JobStatus()
                        {
                            StatusValue = m_jobStatus.StatusValue
                        };
                        Message messageEvent = new Message();
                        messageEvent.Content = string.Format(ExtractQCResource.JobStartedInfo, ExtractQCResource.wsNull, DateTime.Now.ToString());
                        StatusProgressMessage(this, args, messageEvent);
                    }
                    qcData.CompletionStatus = ExecutionStatus.Failed;
                    AddMessage(string.Format(ExtractQCResource.FileError, jobOrderFile));
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown while reading the step, exporting or saving is logged at
                // Error level. It is then stored through AddMessage, so its text becomes the
                // failure description. qcData is null only when the thread argument was not a
                // QCAnalysisData.
                string message = string.Format(AffxResource.LogFormat, MethodBase.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(message, Category.General, Severity.Error);
                AddMessage(string.Format(ExtractQCResource.JobException, ex.Message));
                if (qcData != null)
                {
                    qcData.CompletionStatus = ExecutionStatus.Failed;
                }
                if (StatusProgressMessage != null)
                {
                    args.AppID = m_job.AppID;
                    args.JobID = m_job.ID;
                    args.WorkflowID = m_job.WorkflowID;
                    args.Status = new JobStatus()
                    {
                        StatusValue = m_jobStatus.StatusValue
                    };
                    Message messageEvent = new Message();
                    // The full exception text, stack trace included, is appended to the progress
                    // message.
                    messageEvent.Content = string.Format(ExtractQCResource.JobStartedInfo, ExtractQCResource.StrException + ex.ToString(), DateTime.Now.ToString());
                    StatusProgressMessage(this, args, messageEvent);
                }
            }
            // Setup the status and Job completed returned values to indicate that things went well or not:
            RunWorkerCompleted(qcData);
        }

        /// <summary>
        /// Handles QCReportProcessor errors. The message is logged only at Debug level, but storing
        /// it in m_statusMessage is what makes the export step fail the job.
        /// </summary>
        private void qcreport_Error(object sender, QCReportEventArgs args)
        {
            // Log the error.
            m_Logger.Write(args.Message, Category.Processing, Core.Common.Severity.Debug);

            // Update the status.
            AddMessage(args.Message);
        }

        /// <summary>
        /// Sets the completion status of the job and publishes it.
        /// </summary>
        /// <param name="qcData">The <see cref="QCAnalysisData"/> of the job.</param>
        private void RunWorkerCompleted(QCAnalysisData qcData)
        {
            JobEventArgs args = new JobEventArgs();
            // An abort wins over the worker's outcome. AbortJob only sets m_completionStatus and
            // m_continueProcessing, so the worker runs to the end and the job is then published as
            // Aborted whatever the export result was. The lock keeps an abort from slipping in
            // between the check and the assignment.
            lock (m_completionStatusLock)
            {
                if (m_completionStatus != ExecutionStatus.Aborted)
                    m_completionStatus = qcData.CompletionStatus;
            }

            // This completion message is sent for every outcome, before the final event. Its
            // StatusValue is still the start value, since m_jobStatus changes only in
            // PublishJobStatus.
            if (StatusProgressMessage != null)
            {
                args.AppID = m_job.AppID;
                args.JobID = m_job.ID;
                args.WorkflowID = m_job.WorkflowID;
                args.Status = new JobStatus()
                {
                    StatusValue = m_jobStatus.StatusValue
                };
                Message messageEvent = new Message();
                messageEvent.Content = string.Format(ExtractQCResource.JobStartedInfo, ExtractQCResource.QCExtractComplete, DateTime.Now.ToString());
                StatusProgressMessage(this, args, messageEvent);
            }
            // Mark the job as complete (or aborted) and let the 
            // Job Status Monitor know.
            PublishJobStatus(m_completionStatus);
        }

        /// <summary>
        /// Handles the RunWorkerCompleted event of the analysisWorker control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
        private void analysisWorker_RunWorkerCompleted(object sender,
                                                       RunWorkerCompletedEventArgs e)
        {
            // Adapter for a BackgroundWorker completion that sends the result down the same path
            // the thread uses. The worker's Result must be the QCAnalysisData, and reading Result
            // throws when the worker ended with an error.
            QCAnalysisData analysisData = e.Result as QCAnalysisData;

            RunWorkerCompleted(analysisData);
        }

        /// <summary>
        /// Carries the job order file into the worker thread and the outcome back out.
        /// CompletionStatus starts as Initializing, which PublishJobStatus treats as a failure if
        /// nothing overwrites it.
        /// </summary>
        public class QCAnalysisData
        {
            public string JobOrderFile
            {
                get;
                set;
            }
            public ExecutionStatus CompletionStatus
            {
                get;
                set;
            }
            public QCAnalysisData(string jobOrderFileName)
            {
                JobOrderFile = jobOrderFileName;
                CompletionStatus = ExecutionStatus.Initializing;
            }
        }

        /// <summary>
        /// Maps the outcome to one final event. Completed and Aborted each have their own event,
        /// and any other value, including Initializing or Started, goes to JobFailed. Each branch
        /// writes into the shared m_jobStatus, so listeners that hold it see the change.
        /// </summary>
        private void PublishJobStatus(ExecutionStatus status)
        {
            JobEventArgs args = new JobEventArgs();
            args.AppID = m_job.AppID;
            args.JobID = m_job.ID;
            args.WorkflowID = m_job.WorkflowID;

            if (status == ExecutionStatus.Completed)
            {
                // Fill the Status Event Args:
                m_jobStatus.StatusValue = ExecutionStatus.Completed;
                // StatusDescription is left unchanged here, so it still holds the start
                // description set in the constructor.
                args.Status = m_jobStatus;

                if (StatusProgressMessage != null)
                {
                    Message messageEvent = new Message();
                    messageEvent.Content = string.Format(ExtractQCResource.JobCompletedInfo, m_job.Description, DateTime.Now.ToString());
                    StatusProgressMessage(this, args, messageEvent);
                }
                if (JobCompleted != null)
                {
                    JobCompleted(this, args);
                }
            }
            else if (status == ExecutionStatus.Aborted)
            {
                m_jobStatus.StatusValue = ExecutionStatus.Aborted;
                args.Status = m_jobStatus;

                // Fire the event:
                if (JobAborted != null)
                {
                    JobAborted(this, args);
                }
            }
            else
            {
                // Fill the Status Event Args:
                m_jobStatus.StatusValue = ExecutionStatus.Failed;
                args.Status = m_jobStatus;
                // Falls back to a fixed text when no message was stored, for example when the job
                // order file had no QC metrics parameter.
                if (string.IsNullOrEmpty(m_statusMessage))
                {
                    args.Status.StatusDescription = "Job Failed";
                }
                else
                {
                    args.Status.StatusDescription = m_statusMessage;
                }
                // Fire the event:
                if (JobFailed != null)
                {
                    JobFailed(this, args);
                }
            }
        }
        /// <summary>
        /// Returns the job held by this engine, which is null before StartJob.
        /// </summary>
        public void GetCurrentJob(out Job job)
        {
            job = m_job;
        }
        /// <summary>
        /// Abort
        /// </summary>
        public void AbortJob()
        {
            // Only flags the abort and does not stop the thread. The flag and the status take
            // effect when the worker reaches RunWorkerCompleted.
            m_continueProcessing = false;
            lock (m_completionStatusLock)
            {
                m_completionStatus = ExecutionStatus.Aborted;
            }
        }
        /// <summary>
        /// The return value reports whether processing should go on, but the callers ignore it.
        /// </summary>
        private bool AddMessage(string message)
        {
            // Overwrites any earlier message, so only the latest error is kept for the failure
            // check and description.
            m_statusMessage = message;
            AddStatusProgressMessage("Text", message);
            return m_continueProcessing;
        }

        /// <summary>
        /// Sends the message to the status progress listeners.
        /// </summary>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="text">The text.</param>
        private void AddStatusProgressMessage(string messageType, string text)
        {
            // Unlike most progress messages in this class, these args carry the shared m_jobStatus
            // itself rather than a copy.
            Message message = new Message(messageType, text);


            if (StatusProgressMessage != null)
            {

                JobEventArgs args = new JobEventArgs();
                args.AppID = m_job.AppID;
                args.JobID = m_job.ID;
                args.WorkflowID = m_job.WorkflowID;
                args.Status = m_jobStatus;

                StatusProgressMessage(this, args, message);

            }
        }
    }
}
