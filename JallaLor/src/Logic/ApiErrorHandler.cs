/*
 * Turns the numeric error code carried by a JallaLorApiException into a modal error dialog plus a
 * log entry, and reports whether the code was one it knows. Several codes share one dialog text
 * but keep distinct log lines, so the log is where they can be told apart. Unknown codes show
 * nothing and log nothing, which leaves the exception to the caller.
 */
using System.Windows;
using JallaLor.Core.WebApi;
using JallaLor.Properties;

namespace JallaLor.Logic
{
	internal static class ApiErrorHandler
	{
		/// <summary>
		/// Returns true only for the thirteen listed codes, and each of them shows an OK-only
		/// dialog with the stop icon before logging. MessageBox.Show blocks until the user closes
		/// it, so the log line is written after dismissal.
		/// </summary>
		public static bool HandleApiError(JallaLorApiException ex)
		{
			switch (ex.ErrorCode)
			{
				// Codes 3 and 29 give the same dialog and the same log text, so neither the user
				// nor the log can tell them apart.
				case 3:
					MessageBox.Show(Resources.MessageBoxWrongPassword, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Wrong username or password");
					return true;
				case 4:
					MessageBox.Show(Resources.MessageBoxClientNotActive, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("User has been blocked");
					return true;
				// Codes 8, 13 and 23 share the subscription-update dialog; only their log lines
				// differ, and all three append the numeric code.
				case 8:
					MessageBox.Show(Resources.MessageBoxSubscriptionUpdateError, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Outlet can't be empty. Error code: " + ex.ErrorCode);
					return true;
				case 13:
					MessageBox.Show(Resources.MessageBoxSubscriptionUpdateError, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Update subscription failed. Error code: " + ex.ErrorCode);
					return true;
				case 14:
					MessageBox.Show(Resources.MessageBoxErrorCode14, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Code 14: This port is already redirected");
					return true;
				case 15:
					MessageBox.Show(Resources.MessageBoxErrorCode15, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Code 15: This port is busy");
					return true;
				case 16:
					MessageBox.Show(Resources.MessageBoxErrorCode16, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Code 16: This internal port is already in use");
					return true;
				// Codes 21, 22, 24 and 25 all show the no-internet-support dialog; only the log
				// line names the specific case.
				case 21:
					MessageBox.Show(Resources.MessageBoxNoInternetSupport, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Code 21: Delete port failed");
					return true;
				case 22:
					MessageBox.Show(Resources.MessageBoxNoInternetSupport, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Code 22: Incorrect query parameters");
					return true;
				case 23:
					MessageBox.Show(Resources.MessageBoxSubscriptionUpdateError, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Server can't be empty. Error code: " + ex.ErrorCode);
					return true;
				case 24:
					MessageBox.Show(Resources.MessageBoxNoInternetSupport, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Code 24: Port type is incorrect");
					return true;
				case 25:
					MessageBox.Show(Resources.MessageBoxNoInternetSupport, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Code 25: Service is incorrect");
					return true;
				case 29:
					MessageBox.Show(Resources.MessageBoxWrongPassword, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
					Program.Log("Wrong username or password");
					return true;
				// Any other code, including 0 or a negative value, returns false with no dialog
				// and no log entry.
				default:
					return false;
			}
		}
	}
}
