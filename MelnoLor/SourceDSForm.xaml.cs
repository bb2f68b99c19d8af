/*
 * Settings window for the source SQL Server connection, the web address, and the organization and
 * location IDs. The values are saved only if a connection made with them succeeds.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using MqUtilsNET;
using CyneZo;
using MqCenCore;

namespace MelnoLor
{
    /// <summary>
    /// Interaction logic for SourceDS.xaml
    /// </summary>
    public partial class SourceDSForm : Window
    {
        public SourceDSForm()
        {
            InitializeComponent();
        }

        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string baseFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The configuration is loaded from the assembly folder first, so settings not
                // shown on this form keep their stored values.
                ExtConnectorConfiguration config = new MqCenCore.ExtConnectorConfiguration(baseFolder);
                config.Settings.Source.Location = txtSQLServer.Text;
                config.Settings.Source.Name = txtDatabaseName.Text;
                config.Settings.Source.Username = txtLogon.Text;
                config.Settings.Source.Crypt = "<CRYPT_KEY>";
                config.Settings.Source.Password = txtPwd.Password;
                config.Settings.Source.Provider = VNDataStore.Providers.SQLServerNative;
                config.Settings.Source.DSType = VNDataStore.DataSoureTypes.Database;
                // An indeterminate checkbox counts as unchecked.
                config.Settings.Source.WindowsAuthentication = chkWindowsAuthentication.IsChecked ?? false;
                config.Settings.VIZORURL = txtVZURL.Text;
                config.Settings.OrganizationID = txtOrganizationID.Text;
                config.Settings.LocationID = txtLocationID.Text;
                

                VNDataStore dataSrc = new VNDataStore(config.Settings.Source);
                // On success the settings are written and the window hidden, which ends ShowDialog
                // for the caller; on failure nothing is saved and the window stays open for
                // another try.
                if (dataSrc.TestConnection())
                {
                    config.SaveToFile();
                    Hide();
                }
                else
                {
                    MessageBox.Show("We could not connect to the external source. Please change the parameters" +
                        " and try again.\n" + dataSrc.LastErrorMessage);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown to the user in full, and the window stays open.
                MessageBox.Show("An error occured. Please view the Application Event Log for more information.\n" + ex);
            }
        }
    }
}
