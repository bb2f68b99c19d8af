/*
 * Drives one export run. It raises logging if logging is off and gets a connector from the
 * factory. If there is no connector or no rules, it opens the settings dialog. Otherwise, once the
 * connector's OnBeforeQueryData allows it, each query rule runs through an exporter chosen by the
 * rule's output file name. One Profiler is created per run; it brackets each rule with Start and
 * Stop and collects the log text the exporter returns.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using CyneZo;

namespace MelnoLor
{
    class ESA
    {
        ExtConnectorSettings _settings;

        Profiler _profiler;

        public void QueryAndTransfer()
        {
            try
            {
                // Logging that is switched off entirely is raised to information level so the run
                // still leaves a trace; any other level is left unchanged.
                if (MqEventLog.CurrentLogLevel == MqEventLog.EventLogLevel.LogNoInformation)
                {
                    MqEventLog.SetLogLevel(MqEventLog.EventLogLevel.LogInformation);
                }
                MqEventLog.LogInformation("Starting", MqEventLog.EventLogLevel.LogVerbose);

                _profiler = new Profiler(true);
                ISQLQueryFilesExternalDataConnector connector = SQLQueryFilesExternalDataConnectorFactory.GetDataConnector();

                if (connector != null && connector.QueryRules != null)
                {                
                    ExtSystemFileTx fileTx = new ExtSystemFileTx(connector.Configuration.Settings, connector.Configuration.OutputPath);
                    
                    // The connector may refuse, for example when the connection test fails; then
                    // no rules run, but the profiler is still finished.
                    if (connector.OnBeforeQueryData(fileTx))
                    {
                        ExecuteQueryRules(connector, fileTx);
                    }
                } else
                {
                    MqEventLog.LogWarning("The connector is missing the configuration. Displaying the parameters dialog now.");
                    ShowSettingsDialog();
                }
                _profiler.Finish();

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// The settings dialog, in a method of its own so that QueryAndTransfer compiles where WPF
        /// is missing (the tests on Mono).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void ShowSettingsDialog()
        {
            // Blocks until the form closes; nothing is queried in this run even if new settings
            // are saved.
            SourceDSForm form = new SourceDSForm();
            form.ShowDialog();
        }

        void ExecuteQueryRules(ISQLQueryFilesExternalDataConnector connector, ExtSystemFileTx fileTx)
        {
            // The try wraps the whole loop, so an exception from one rule also skips every rule
            // after it in this run.
            try
            {
                foreach (DataRow row in connector.QueryRules.Rows)
                {
                    ExtSystemQueryRule queryRule = new ExtSystemQueryRule(connector);
                    // Rows that do not load as a rule are skipped without a log entry.
                    if (queryRule.Load(row))
                    {
                        _profiler.Start("ESA Query::" + queryRule.OutputBaseFile);
                        MqEventLog.LogInformation("Querying external source " + connector.Source.DatabaseFullName + " and generating files for: " + queryRule.OutputBaseFile, MqEventLog.EventLogLevel.LogVerbose);
                        IQueryExporter exporter = GetQueryExporter(queryRule, connector.Configuration);
                        
                        exporter.QueryAndTransfer(queryRule, connector.Source, fileTx, out string log);

                        _profiler.Message(log);
                        _profiler.Stop();
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        IQueryExporter GetQueryExporter(ExtSystemQueryRule queryRule, ExtConnectorConfiguration connConfig)
        {
            IQueryExporter exporter = null;
            // The choice depends only on the output file name: a name ending in ".csv"
            // (case-sensitive) goes to the single-file exporter, and any other name goes to the
            // other exporter.
            if (queryRule.OutputBaseFile.EndsWith(".csv"))
            {
                exporter = new ESA_EntGrpQuery_OneFile(connConfig.OutputPath, connConfig.Settings);
            }
            else
            {
                exporter = new ESA_EntGrpQuery_DiffPerEntity_VarFiles(connConfig.OutputPath, connConfig.Settings);
            }
            return exporter;
        }
    }
}
