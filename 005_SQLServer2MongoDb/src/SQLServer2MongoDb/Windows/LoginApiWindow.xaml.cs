/*
 * Asks for a user name and password, posts them to /getToken and caches the returned token in
 * static fields shared across the process. ShowLogin opens the dialog only when no token is
 * cached, the caller forces it, or the cached token is more than five minutes old. GetToken hands
 * the cached value to other code. The dialog sets its own Token only on a successful login and
 * then closes; ShowLogin copies that value into the cache and stamps the time.
 */
using ObdeNix.Common.Base;
using ObdeNix.Common.Controllers;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for LoginApiWindow.xaml
    /// </summary>
    public partial class LoginApiWindow : Window
    {
        private class LoginResponse
        {
            public bool success { get; set; }
            public string message { get; set; }
            public string token { get; set; }
        }

        private static string _token = null;
        /// <summary>
        /// Time of the last successful login. Together with the constant below, it bounds how long
        /// _token is reused.
        /// </summary>
        private static DateTime _lastGetTokenTime = DateTime.Now;
        private const int MAX_TOKEN_MINUTES_TIME = 5;
        public string Token { get; private set; }
        public LoginApiWindow(Window owner)
        {
            InitializeComponent();
            Loaded += LoginApiWindow_Loaded;
        }

        private void LoginApiWindow_Loaded(object sender, RoutedEventArgs e)
        {
            txtUserName.Focus();
        }

        public static bool ShowLogin(Window owner, bool isForce = false)
        {
            // Example: a token fetched 4 minutes ago is reused. At 6 minutes the elapsed time
            // exceeds 5, so the dialog opens again.
            if (_token == null || isForce || (DateTime.Now - _lastGetTokenTime).TotalMinutes > MAX_TOKEN_MINUTES_TIME)
            {
                LoginApiWindow login = new LoginApiWindow(owner);
                login.ShowDialog();
                // Token stays null when the user cancels or closes the window. In that case the
                // cache and its timestamp are left untouched and false is returned.
                if (login.Token == null)
                    return false;
                else
                {
                    _token = login.Token;
                    _lastGetTokenTime = DateTime.Now;
                    return true;
                }
            }
            return true;

        }

        public static string GetToken()
        {
            return _token;
        }
        /// <summary>
        /// The request runs on a pool thread so the UI stays responsive, and the button is disabled
        /// meanwhile to block a second submit.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            string userName = txtUserName.Text.Trim();
            string passWord = txtPassword.Password.Trim();
            if (userName.Length == 0 || passWord.Length == 0)
            {
                MessageBox.Show("Please enter username and password!");
                return;
            }
            loginBtn.IsEnabled = false;

            FQResult msg = await Task.Factory.StartNew(() =>
            {
                return HttpController.SendPostRequest(null, "/getToken", new { UserName = userName, Password = passWord }, null, 5000);
            });

            loginBtn.IsEnabled = true;
            // A successful reply must carry a token. Any other body is shown as-is and the window
            // stays open.
            if (msg.Result == ObdeNix.Common.Base.RESULT_ENUM.RS_OK)
            {
                var response = JsonConvert.DeserializeObject<LoginResponse>(msg.Data.ToString());
                if (response.token != null)
                {
                    Token = response.token;
                    Close();
                }
                else
                {
                    MessageBox.Show(msg.Data.ToString());
                }
            }
            else
            {
                // On failure, the message field of a JSON body is preferred. The code falls back
                // to the raw body when that field is absent or the body is not JSON.
                if (msg.Data != null)
                {
                    try
                    {
                        var response = JsonConvert.DeserializeObject<LoginResponse>(msg.Data.ToString());
                        if (response.message != null)
                        {
                            MessageBox.Show(response.message);
                        }
                        else
                        {
                            MessageBox.Show(msg.Data.ToString());
                        }
                    }
                    catch
                    {
                        MessageBox.Show(msg.Data.ToString());
                    }
                }
                else
                {
                    MessageBox.Show("Login fail!");
                }
            }

        }

        /// <summary>
        /// Cancel clears Token so that ShowLogin treats the dialog as declined.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Token = null;
            Close();
        }

        /// <summary>
        /// Enter in either box submits like the login button. Button_Click ignores its arguments,
        /// so nulls are passed.
        /// </summary>
        private void txtPassword_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Button_Click(null, null);
            }
        }

        private void txtUserName_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Button_Click(null, null);
            }
        }
    }
}
