// Stand-in for the maker's job order reader (not served by any registry): a job order is read
// here as plain XML with XmlSerializer. It also holds the QC parameter classes that a job
// order carries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Zensaro.GeneChip.APT.ConsumableExchange;

namespace Zensaro.Calvin.Data
{
    public class WorkflowStep
    {
        /// <summary>Null when the job order has no ParameterSets element (an array, which
        /// XmlSerializer leaves null where a list would be made empty).</summary>
        public WSParameterSet[] ParameterSets { get; set; }
    }

    public class WSParameterSet
    {
        /// <summary>Null when the set has no Parameters element.</summary>
        public object[] Parameters { get; set; }
    }

    public class WorkflowStepReader
    {
        /// <summary>
        /// Reads the workflow step of a job order file, whose parameters are elements named after
        /// <typeparamref name="T"/>; other parameters are skipped.
        /// </summary>
        /// <returns>The workflow step, or null when the file is missing or is not a job order.</returns>
        public WorkflowStep ReadWorkflowStep<T>(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            XmlAttributes parameterTypes = new XmlAttributes();
            parameterTypes.XmlArrayItems.Add(new XmlArrayItemAttribute(typeof(T)));
            XmlAttributeOverrides overrides = new XmlAttributeOverrides();
            overrides.Add(typeof(WSParameterSet), "Parameters", parameterTypes);
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    return (WorkflowStep)new XmlSerializer(typeof(WorkflowStep), overrides).Deserialize(stream);
                }
            }
            catch (InvalidOperationException)
            {
                // Not XML, or not a WorkflowStep.
                return null;
            }
        }
    }
}

namespace Zensaro.GeneChip.APT.ConsumableExchange
{
    public class QCMetricsParameter
    {
        public List<GenerateReportsDataSource> dataSources { get; set; }
        public string qcconfigfile { get; set; }
        public string qchistoryconfigfile { get; set; }
        public string centralqchistoryFile { get; set; }
        public string workflowDisplayName { get; set; }
    }

    public class GenerateReportsDataSource
    {
        /// <summary>The result file whose QC metrics are read.</summary>
        public string dataSource { get; set; }

        /// <summary>Where the result stands in the results folder; the QC report goes into its folder.</summary>
        public string resultsFile { get; set; }

        /// <summary>The array's attribute file.</summary>
        public string arrFile { get; set; }
    }
}
