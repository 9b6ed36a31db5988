/*
 * Keeps a login and password as SecureString and returns plain copies on request. Callers build
 * SecureStrings with the ConvertToSecure methods, assign them through the write-only setters, and
 * read text back with UnsecureLogin or UnsecurePassword; Dispose frees both.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace JallaLor.Core.Domain
{
	public class Credentials : IDisposable
	{
		public SecureString SecureLogin { private get; set; } = new SecureString();

		public SecureString SecurePassword { private get; set; } = new SecureString();

		/// <summary>
		/// Copies the secret into unmanaged memory, reads a managed string from it, and the finally
		/// block zeroes and frees that copy even if reading throws; the returned string stays in
		/// ordinary memory.
		/// </summary>
		private static string ConvertToUnsecureLogin(SecureString secStrLogin)
		{
			IntPtr ptrMemoryLogin = IntPtr.Zero;

			try
			{
				ptrMemoryLogin = Marshal.SecureStringToGlobalAllocUnicode(secStrLogin);

				return Marshal.PtrToStringUni(ptrMemoryLogin);
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode(ptrMemoryLogin);
			}
		}

		private static string ConvertToUnsecurePassword(SecureString secStrPassword)
        {
			IntPtr ptrMemoryPassword = IntPtr.Zero;

			try
			{
				ptrMemoryPassword = Marshal.SecureStringToGlobalAllocUnicode(secStrPassword);

				return Marshal.PtrToStringUni(ptrMemoryPassword);
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode(ptrMemoryPassword);
			}
		}

		public string UnsecureLogin()
        {
			return ConvertToUnsecureLogin(SecureLogin);
		}

		public string UnsecurePassword()
        {
			return ConvertToUnsecurePassword(SecurePassword);
        }

		/// <summary>
		/// An empty string gives an empty SecureString; null throws at the Length check.
		/// </summary>
		public SecureString ConvertToSecureLogin(string strLogin)
        {
			SecureString mstrLogin = new SecureString();

			if (strLogin.Length > 0)
            {
				foreach (var item in strLogin.ToCharArray())
					mstrLogin.AppendChar(item);
            }

			return mstrLogin;
        }

		public SecureString ConvertToSecurePassword(string strPassword)
		{
			SecureString mstrPassword = new SecureString();

			if (strPassword.Length > 0)
			{
				foreach (var item in strPassword.ToCharArray())
					mstrPassword.AppendChar(item);
			}
			return mstrPassword;
		}

		/// <summary>
		/// Decodes Base64 to UTF-8 text; malformed input throws.
		/// </summary>
		public string DecodeBase64(string base64)
        {
			return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

		public void Dispose()
		{
			SecureLogin.Dispose();
			SecurePassword.Dispose();
		}
	}
}
