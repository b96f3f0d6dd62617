/*
 * Modal dialog that takes a login and password, checks both with AccountStore.IsValidCredential
 * and saves them with AccountStore.AddOrUpdate. Bad input or a failed save shows a message in
 * ErrorText and keeps the dialog open for another try. On success the trimmed login is exposed
 * through SavedLogin and the dialog closes with DialogResult true.
 */
using Drasavex.Classes;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Drasavex.New_Controls
{
    /// <summary>
    /// Interaction logic for AddAccountWindow.xaml
    /// </summary>
    public partial class AddAccountWindow : Window
    {
        public AddAccountWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stays null unless a save succeeded, so callers should read it only after ShowDialog
        /// returns true.
        /// </summary>
        public string SavedLogin { get; private set; }
        #region Buttons
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Only the login is trimmed; the password reaches validation exactly as typed, so a
            // leading space makes it invalid.
            string login = LoginBox.Text.Trim();
            string password = PasswordBox.Password;
            if (!AccountStore.IsValidCredential(login) || !AccountStore.IsValidCredential(password))
            {
                ErrorText.Text = "Enter an account and a password (no spaces or quotes).";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            // Existing logins are updated, so adding a known account replaces its password.
            // A saved accounts file that can't be read is left as it is.
            try
            {
                AccountStore.AddOrUpdate(login, password);
            }
            catch (Exception ex)
            {
                ErrorText.Text = "The saved accounts could not be read: " + ex.Message;
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            // Set before DialogResult, because assigning DialogResult closes the dialog and the
            // caller reads SavedLogin straight after.
            SavedLogin = login;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws unless the left button is down, which is why the state is
                // checked first.
                this.DragMove();
            }
        }
        #endregion
    }
}
