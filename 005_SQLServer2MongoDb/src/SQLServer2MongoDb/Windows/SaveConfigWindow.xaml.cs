/*
 * Uploads the current query settings as a named configuration to a remote API. The constructor
 * requires a login first, and the window closes itself on load if that fails. Save builds a JSON
 * payload from the query settings on a background task and posts it. The Save button handler reads
 * the API response: it closes on success, shows errors, or asks for a new login when the response
 * reports "Unauthorized".
 */
using ObdeNix.Common.Controllers;
using ObdeNix.CrossSync.Settings;
using System;
using System.Threading.Tasks;
using System.Windows;

using System.Windows.Controls;
using System.Windows.Input;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Settings;
using Newtonsoft.Json;
using SQLServer2MongoDb.Models;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SaveConfigWindow.xaml
    /// </summary>
    public partial class SaveConfigWindow : Window
    {
        /// <summary>
        /// Carries a failed login from the constructor to the Loaded handler, which performs the
        /// close.
        /// </summary>
        private bool _isNeedClose = false;
        public SaveConfigWindow()
        {
            InitializeComponent();

            if (!LoginApiWindow.ShowLogin(this, false))
            {
                _isNeedClose = true;
            }
            this.Loaded += EnterNameWindow_Loaded;
            txtName.KeyDown += TxtName_KeyDown;
        }

        private void TxtName_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return)
            {
                // Enter in the name box runs the same path as the Save button.
                Button_Click_1(sender, e);
            }
        }

        private void EnterNameWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isNeedClose)
            {
                this.Close();
            }
            else
            {
                txtName.Focus();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                string configName = txtName.Text.Trim();
                if(string.IsNullOrEmpty(configName))
                {
                    MessageBox.Show("Please enter config name!");
                    return;
                }
                // Disabling the button prevents a second upload while one is running; the finally
                // block enables it again on every path.
                this.saveBtn.IsEnabled = false;
                // An exception thrown inside Save comes back here through await as the wrapped
                // Exception, which has no inner exception, so the catch below shows its "Error at
                // save N" message.
                var data = await Save(configName);
                if(data != null)
                {
                    var response = ApiResponse.Parse(data);
                    if(response.data != null)
                    {
                        MessageBox.Show("API Response: " + response.data.ToString());
                    }
                    if(response.statusCode != 200)
                    {
                        // Unauthorized
                        if(response.message == "Unauthorized")
                        {
                            // If the user logs in again, the window stays open so Save can be
                            // pressed again; if the login is declined, control falls through and
                            // the window closes.
                            if(LoginApiWindow.ShowLogin(this, true))
                            {
                                return;
                            }
                        }
                        else
                        {
                            MessageBox.Show(string.Format("Save Error: {0}, Status code: {1}", response.message, response.statusCode));
                            return;
                        }
                    }
                }
                // Reached on status 200 and also when Save returned null.
                this.Close();
            }
            catch(Exception ex)
            {
                if(ex.InnerException != null)
                {
                    MessageBox.Show(ex.InnerException.Message);
                }
                else
                {
                    MessageBox.Show(ex.Message);
                }
            }
            finally
            {
                this.saveBtn.IsEnabled = true;
            }
        }

        private Task<object> Save(string configName)
        {
            return Task.Factory.StartNew<object>(() =>
            {
                // Records how far the work got, so a failure reads, for example, "Error at save 2:
                // …" when serialization throws.
                string step = "0";
                try
                {
                    // All edits below go to the object returned by DeepClone, not to
                    // AppSetting.Instance.QuerySetting itself.
                    var querySetting = Util.Util.DeepClone(AppSetting.Instance.QuerySetting);

                    // The config name and the global functions are reset before upload; the
                    // function list is filled again below from GeneralSetting.
                    querySetting.ConfigName = string.Empty;
                    querySetting.GlobalFunctions.Clear();
                    step = "1";
                    int totalMainQuery = 0;
                    foreach (var queryModel in querySetting.QueryList)
                    {
                        // Each server name and connection string is copied into its Bk field
                        // before serialization, and each group id is turned into a group name.
                        queryModel.SQLConnectionInfo.BkServerName = queryModel.SQLConnectionInfo.ServerName;
                        queryModel.MongoDBConnectionInfo.BkConnectionString = queryModel.MongoDBConnectionInfo.ConnectionString;
                        queryModel.Query.GroupName = GroupSetting.Instance.FindGroupNameById(queryModel.Query.GroupId);
                        var queryDetail = AppSetting.Instance.GetQueryDetailSetting(queryModel.Query.Id);
                        if (queryDetail != null)
                        {
                            // The flags are encoded as 1 for true and 2 for false; queries without
                            // a detail setting keep their existing values.
                            queryModel.Query.IsSaveSyncedFile = (short)(queryDetail.SaveFilesSynced ? 1 : 2);
                            queryModel.Query.IsMemorySyncedFile = (short)(queryDetail.SaveFileSyncedToMemory ? 1 : 2);
                        }
                        // Only main queries are counted; the count is sent with the payload as
                        // totalMainQuery.
                        if(queryModel.Query.QueryType == QueryTypeEnum.Main)
                        {
                            totalMainQuery += 1;
                        }
                    }
                    foreach(var functon in GeneralSetting.Instance.SettingData.GlobalFunctions)
                    {
                        querySetting.GlobalFunctions.Add(functon);
                    }
                    step = "2";
                    var querySettingJson = JsonConvert.SerializeObject(querySetting);
                    step = "3";
                    // The anonymous object is the POST body, and the whole query setting is nested
                    // in it as a JSON string under configData.
                    var config = new { type = 1, name = configName, configData = querySettingJson, totalMainQuery = totalMainQuery };
                    step = "4";
                    // Uses the token from LoginApiWindow; the Data value of the result becomes the
                    // task's result and is parsed by ApiResponse.Parse in the button handler.
                    return HttpController.SendPostRequest(null, "/app/sync/config", config, LoginApiWindow.GetToken(), 5000).Data;
                }
                catch(Exception ex)
                {
                    throw new Exception($"Error at save {step}: {ex.Message}");
                }
            });
        }
    }
}
