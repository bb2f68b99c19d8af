/*
 * Base connector holding the query rules, the source data store taken from the configuration, and
 * the configuration itself. Before each run it decides whether querying may start. Subclasses
 * override OnBeforeQueryData and GetSelectAppend to add source-specific work.
 */
using System;
using System.Windows;
using System.Data;
using MqUtilsNET;
using CyneZo;
using MqCenCore;

namespace MelnoLor
{
    /// <summary>
    /// A generic connector that queries the source database with the configured query rules.
    /// </summary>
    class GenericSQLQueryFilesExternalDataConnector : ISQLQueryFilesExternalDataConnector
    {
        public DataTable QueryRules { get; set; }
        public VNDataStore Source { get; set; }
        public MqCenCore.ExtConnectorConfiguration Configuration { get; set; }

        public GenericSQLQueryFilesExternalDataConnector(MqCenCore.ExtConnectorConfiguration config, DataTable dtQueryRules )
        {
            Configuration = config;
            Source = config.GetSourceDS();
            QueryRules = dtQueryRules;
        }

        public virtual bool OnBeforeQueryData(ExtSystemFileTx fileTx)
        {
            bool queryNow = false;
            try
            {
                // A failed connection test opens the settings dialog and returns false, so ESA
                // runs no rules this time.
                if (!Source.TestConnection())
                {
                    ShowSettingsDialog();
                }
                else
                {
                    // Preparation happens only once the source is known to be reachable.
                    fileTx.Prepare();

                    // Runs on a Saturday, by the local clock, clear the LAST data files in the
                    // output path before querying.
                    if (DateTime.Now.DayOfWeek == DayOfWeek.Saturday)
                    {
                        MqEventLog.LogInformation("Time to delete all the LAST data files.");
                        LastData.DeleteFiles(Configuration.OutputPath, "");
                    }
                    queryNow = true;
                }
            }
            catch (Exception e)
            {
                // Any exception leaves queryNow false, so the run is skipped.
                MqEventLog.LogError(e);
            }
            return queryNow;
        }

        /// <summary>
        /// Shows the settings dialog. It is a method of its own so that the methods that call it
        /// compile where WPF is missing (the tests on Mono).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void ShowSettingsDialog()
        {
            SourceDSForm form = new SourceDSForm();
            form.ShowDialog();
        }

        /// <summary>
        /// Builds extra select columns with a leading comma so they can follow an existing column
        /// list. For organization "A1" and an empty location, the result is ", " plus the quoted
        /// A1, " AS " and the bracketed Organization. With both settings empty, the result is the
        /// empty string.
        /// </summary>
        public virtual string GetSelectAppend()
        {
            string organization = Configuration.Settings.OrganizationID;
            string location = Configuration.Settings.LocationID;


            string select = "";
            if (!String.IsNullOrEmpty(organization))
            {
                select = select + ", " + VNString.SurroundSingleQuote(organization) + " AS " + MqCenUtils.BracketString("Organization");
            }
            if (!String.IsNullOrEmpty(location))
            {
                select = select + ", " + VNString.SurroundSingleQuote(location) + " AS " + MqCenUtils.BracketString("Location");
            }
            return select;
        }
    }
}
