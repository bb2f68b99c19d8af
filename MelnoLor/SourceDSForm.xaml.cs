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

        /// <summary>
        /// The connection is tested before saving, so settings that fail to connect are never
        /// written and the dialog stays open.
        /// </summary>
        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string baseFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                ExtConnectorConfiguration conig = new MqCenCore.ExtConnectorConfiguration(baseFolder);
                conig.Settings.Source.Location = txtSQLServer.Text;
                conig.Settings.Source.Name = txtDatabaseName.Text;
                conig.Settings.Source.Username = txtLogon.Text;
                conig.Settings.Source.Crypt = "<CRYPT_KEY>";
                conig.Settings.Source.Password = txtPwd.Password;
                conig.Settings.Source.Provider = VNDataStore.Providers.SQLServerNative;
                conig.Settings.Source.DSType = VNDataStore.DataSoureTypes.Database;
                // An unset checkbox state is treated as unchecked.
                conig.Settings.Source.WindowsAuthentication = chkWindowsAuthentication.IsChecked ?? false;
                conig.Settings.VIZORURL = txtVZURL.Text;
                conig.Settings.OrganizationID = txtOrganizationID.Text;
                conig.Settings.LocationID = txtLocationID.Text;
                

                VNDataStore dataSrc = new VNDataStore(conig.Settings.Source);
                if (dataSrc.TestConnection())
                {
                    conig.SaveToFile();
                    // The window is hidden rather than closed, which ends ShowDialog for the
                    // caller.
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
                MessageBox.Show("An error occured. Please view the Application Event Log for more information.\n" + ex);
            }
        }
    }
}
