/*
 * Gates a panel behind a pass code: pressing Return in the text box copies its text and compares
 * it with the configured code, and a match collapses the whole control.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace PRITEVEL.Controls
{
    /// <summary>
    /// Interaction logic for ServiceNavigation.xaml
    /// </summary>
    public partial class ServiceNavigation : UserControl
    {
        // The host's appSettings value ServicePasscode replaces the built-in pass code.
        string comparePassword = ConfigurationManager.AppSettings["ServicePasscode"] ?? "ecivres";
        /// <summary>
        /// Stays empty until Return is pressed, so passwordCorrect called earlier compares against
        /// an empty string.
        /// </summary>
        string userPassword = "";

        public ServiceNavigation()
        {
            InitializeComponent();
        }

        private void txtPasscode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                userPassword = txtPasscode.Text;
                if (passwordCorrect())
                {
                    // A mismatch does nothing, leaving the control visible and the typed text in
                    // place.
                    this.Visibility = Visibility.Collapsed;
                }
            }
        }

        public bool passwordCorrect()
        {
            // The comparison is exact and case-sensitive.
            if (comparePassword.Equals(userPassword))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
