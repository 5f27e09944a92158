// Stand-in for the maker's QC history processor (not served by any registry). The binary
// result format is not read: a result file stands in as tab-separated text lines
// "metric<TAB>value", the QC config as "metric<TAB>lowest<TAB>highest" and the QC history
// config as one kept metric a line. Numbers are read and written with the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Zensaro.CytoIVD.QCHistory
{
    public class QCReportEventArgs : EventArgs
    {
        public QCReportEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    /// <summary>One QC metric of one result file.</summary>
    public class QCEntity
    {
        public string ResultFile { get; set; }
        public string WorkflowName { get; set; }
        public string Metric { get; set; }
        public double Value { get; set; }

        /// <summary>Pass or Fail by the QC config's range; empty where it has none.</summary>
        public string Result { get; set; }

        public override string ToString()
        {
            return string.Join("\t", ResultFile, WorkflowName, Metric, Value.ToString("R", CultureInfo.InvariantCulture), Result);
        }
    }

    public class QCReportProcessor
    {
        private const string EntityHeader = "ResultFile\tWorkflowName\tMetric\tValue\tResult";
        private readonly string m_qcHistoryConfigFilePath;

        public QCReportProcessor(string qcHistoryConfigFilePath)
        {
            m_qcHistoryConfigFilePath = qcHistoryConfigFilePath;
        }

        /// <summary>When true, each array file of <see cref="ArrFilePath"/> must exist.</summary>
        public bool ArrRequired { get; set; }
        public string ChasQCConfigFilePath { get; set; }
        public string WorkflowName { get; set; }

        /// <summary>The result file whose QC metrics are read.</summary>
        public string CYCHPFilePath { get; set; }

        /// <summary>The array files of the result, by array number.</summary>
        public List<KeyValuePair<int, string>> ArrFilePath { get; set; }

        /// <summary>The result's name in the results folder; it names the entities and the report.</summary>
        public string ResultCYCHPFilePath { get; set; }

        /// <summary>The folder that the QC report is written into.</summary>
        public string OutPutPath { get; set; }

        public event EventHandler<QCReportEventArgs> Error;

        /// <summary>
        /// Makes an entity for each metric that the QC history keeps and writes the QC report.
        /// </summary>
        /// <returns>The entities, or null after raising <see cref="Error"/>.</returns>
        public List<QCEntity> ExportQCReport()
        {
            string resultName = Path.GetFileName(ResultCYCHPFilePath);
            try
            {
                string[] keptMetrics = ReadLines(m_qcHistoryConfigFilePath).Select(fields => fields[0]).ToArray();
                Dictionary<string, string[]> ranges = ReadLines(ChasQCConfigFilePath).ToDictionary(fields => fields[0]);
                Dictionary<string, string[]> values = ReadLines(CYCHPFilePath).ToDictionary(fields => fields[0]);
                if (ArrRequired)
                {
                    string missingArrFile = ArrFilePath.Select(arr => arr.Value).FirstOrDefault(arr => !File.Exists(arr));
                    if (missingArrFile != null)
                    {
                        return Fail(string.Format("Array file {0} does not exist.", missingArrFile));
                    }
                }

                List<QCEntity> entities = new List<QCEntity>();
                foreach (string metric in keptMetrics)
                {
                    string[] value;
                    if (!values.TryGetValue(metric, out value) || value.Length < 2)
                    {
                        return Fail(string.Format("Result file {0} has no value for QC metric {1}.", CYCHPFilePath, metric));
                    }

                    QCEntity entity = new QCEntity
                    {
                        ResultFile = resultName,
                        WorkflowName = WorkflowName,
                        Metric = metric,
                        Value = ParseNumber(value[1]),
                        Result = string.Empty
                    };
                    string[] range;
                    if (ranges.TryGetValue(metric, out range) && range.Length >= 3)
                    {
                        bool pass = entity.Value >= ParseNumber(range[1]) && entity.Value <= ParseNumber(range[2]);
                        entity.Result = pass ? "Pass" : "Fail";
                    }
                    entities.Add(entity);
                }

                IEnumerable<string> arrLines = ArrFilePath.Select(arr => string.Format("ARR\t{0}\t{1}", arr.Key, arr.Value));
                File.WriteAllLines(Path.Combine(OutPutPath, resultName + ".qcreport.txt"),
                                   new[] { EntityHeader }.Concat(entities.Select(entity => entity.ToString())).Concat(arrLines));
                return entities;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException || ex is ArgumentException)
            {
                return Fail(string.Format("QC export of {0} failed: {1}", CYCHPFilePath, ex.Message));
            }
        }

        /// <summary>
        /// Appends the entities to the central QC history file, made with a header line when new.
        /// </summary>
        /// <returns>True, or false after raising <see cref="Error"/>.</returns>
        public bool SaveQCReport(string qcHistoryFilePath, List<QCEntity> entities)
        {
            try
            {
                IEnumerable<string> lines = entities.Select(entity => entity.ToString());
                if (!File.Exists(qcHistoryFilePath))
                {
                    lines = new[] { EntityHeader }.Concat(lines);
                }
                File.AppendAllLines(qcHistoryFilePath, lines);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Fail(string.Format("Unable to save the QC history file {0}: {1}", qcHistoryFilePath, ex.Message));
                return false;
            }
        }

        /// <summary>The tab-separated fields of each line that is not blank.</summary>
        private static IEnumerable<string[]> ReadLines(string path)
        {
            return File.ReadAllLines(path)
                       .Where(line => line.Trim().Length > 0)
                       .Select(line => line.Split('\t').Select(field => field.Trim()).ToArray());
        }

        private static double ParseNumber(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private List<QCEntity> Fail(string message)
        {
            if (Error != null)
            {
                Error(this, new QCReportEventArgs(message));
            }
            return null;
        }
    }
}
