/*
 * Sends the user's feedback text together with today's log file and closes on success; any failure
 * shows one error message and lets the user try again.
 */
using System;
using System.IO;
using System.Windows;
using JallaLor.Logic;
using JallaLor.Styles;

namespace JallaLor.Windows
{
    /// <summary>
    ///     Логика взаимодействия для FeedbackWindow.xaml
    /// </summary>
    public partial class FeedbackWindow
    {
        public FeedbackWindow()
        {
            InitializeComponent();
            TextBoxEx.SetHint(FeedbackText, Properties.Resources.FeedbackHint);
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            Program.Log("Send feedback button clicked");
            // The hint is only a background brush, so Text is empty while it shows.
            if (FeedbackText.Text == "")
            {
                MessageBox.Show(Properties.Resources.MessageBoxEnterSomethingToProceed, Properties.Resources.Warning,
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Disabled so a second click cannot send twice while the request runs.
            SendButton.IsEnabled = false;
            try
            {
                // Today's log, as LogBuilder writes it
                var log = File.ReadAllText(ProgramState.ProgramPath + "\\logs\\log" +
                                           DateTime.Now.ToString("[dd.MM.yyyy]") + ".txt");
                // Only a true result closes the window; false falls through to the error message
                // below.
                if (await ApiComm.FeedbackSendAsync(FeedbackText.Text, log))
                {
                    Program.Log("Feedback sent");
                    MessageBox.Show(Properties.Resources.MessageBoxReportSuccessfullySent,
                        Properties.Resources.Information, MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                    return;
                }
            }
            catch (Exception exception)
            {
                // A missing log file or an exception from sending ends here, and the same error
                // message follows.
                Program.Log("Feedback log reading error", exception);
            }

            MessageBox.Show(Properties.Resources.MessageBoxSomethingWentWrongTryLater, Properties.Resources.Error,
                MessageBoxButton.OK, MessageBoxImage.Error);
            SendButton.IsEnabled = true;
        }
    }
}
