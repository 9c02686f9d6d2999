/*
 * Shows whether the phone is linked to a remote account and, if it is not, obtains a code for
 * linking. Check runs on page load and on button click: it hides both panels, then queries the
 * account. A result is stored as a linked username, while a null result or a failed query falls
 * back to Claim, which stores an unlinked code or shows an error. Each outcome writes the shared
 * fields first and then updates the view through the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Newtonsoft.Json.Linq;
using System.Windows.Media.Animation;
using GarmeVik.Controllers;
using GarmeVik.Services;

namespace GarmeVik.Views
{
    public partial class AccountPage : PhoneApplicationPage
    {
        /// <summary>
        /// Holds the username when linked or the claim code when unlinked, and DisplayStatus reads
        /// it together with _isLinked.
        /// </summary>
        private string           _accountText = "";
        private Boolean          _isLinked;
        private Localization     _L;

        // Constructor
        public AccountPage()
        {
            InitializeComponent();
            this.Loaded += AccountPage_Loaded;
            _L = (Application.Current.Resources["L"] as Localization);
        }

        void AccountPage_Loaded(object sender, RoutedEventArgs e)
        {
            Check();
        }

        private void Check()
        {
            // Hide both panels and clear any old error so nothing stale shows while the query
            // runs.
            ConfiguredAccount.Visibility = System.Windows.Visibility.Collapsed;
            NoAccount.Visibility = System.Windows.Visibility.Collapsed;
            ErrorMessage.Text = "";
            
            RenlaLixService.QueryAccount(res => 
            {
                if (res!= null)
                {
                    _accountText = (string)res["text"];
                    _isLinked = true;
                    DisplayStatus();
                }
                else
                {
                    Claim();
                }
            },
            (ex) => 
            {
                // A failed query is treated like having no account, so it claims one instead of
                // showing an error.
                Claim();
            });

        }

        private void Claim()
        {
            RenlaLixService.ClaimAccount
                (res => {
                    if (res!=null)
                    {
                        _accountText = (string)res["text"];
                        // Keeps only the text after the first colon, trimmed, so "Code: 4821"
                        // becomes "4821".
                        _accountText = _accountText.Split(':')[1].Trim();
                        _isLinked = false;
                        DisplayStatus();
                    }   
                },
                DisplayError);
        }

        private void DisplayError(Exception e)
        {
            // BeginInvoke queues the change on the page's UI thread, so the service callbacks may
            // come from any thread.
            Dispatcher.BeginInvoke(() =>
            {
                ConfiguredAccount.Visibility = System.Windows.Visibility.Collapsed;
                NoAccount.Visibility = System.Windows.Visibility.Collapsed;
                ErrorMessage.Text = _L["error_account_service"] + "\n" + e.Message;
            });
        }

        private void DisplayStatus()
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Exactly one panel is made visible: the username panel when linked, the code
                // panel otherwise.
                if (_isLinked)
                {
                    ConfiguredAccount.Visibility = System.Windows.Visibility.Visible;
                    NoAccount.Visibility = System.Windows.Visibility.Collapsed;
                    RenlaLixUsername.Text = _accountText;
                }
                else
                {
                    ConfiguredAccount.Visibility = System.Windows.Visibility.Collapsed;
                    NoAccount.Visibility = System.Windows.Visibility.Visible;
                    RenlaLixCode.Text = _accountText;
                }
            });
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Check();
        }
    }
}
