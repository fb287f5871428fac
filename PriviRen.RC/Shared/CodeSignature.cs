using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PriviRen.RC.Shared;

/// <summary>
/// The check an update's binaries must pass before they are marked ready: each carries an intact
/// Authenticode signature (Windows' WinVerifyTrust) made with a key whose SubjectPublicKeyInfo
/// hashes to a pin built into this program. As with <see cref="BrokerPin"/>, the pin is the trust
/// anchor: chain trust is not asked for, and an empty pin list accepts nothing.
/// </summary>
internal static class CodeSignature
{
	// SHA-256 of the release signing key's SubjectPublicKeyInfo, base64. No signing key is
	// built into this repository, so nothing is pinned and every update is refused.
	static readonly string[] s_pinnedSigners = { };

	/// <summary>Every file under <paramref name="dir"/> that carries a signature: the .exe and
	/// .dll files, in a stable order.</summary>
	public static IEnumerable<string> SignableFiles(string dir)
		=> Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
		            .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
		            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// True when every file in <paramref name="files"/> is intact and signed with a pinned key.
	/// Otherwise <paramref name="why"/> names the first that is not; <paramref name="couldNotCheck"/>
	/// is true when the check could not be run at all (a file unreadable, no verifier on this
	/// system) rather than run and failed.
	/// </summary>
	public static bool VerifyAll(List<string> files, out string why, out bool couldNotCheck)
	{
		why = "";
		couldNotCheck = false;
		if(s_pinnedSigners.Length == 0)
		{
			why = "no signing key is pinned in this build, so no binary can be accepted";
			return false;
		}
		if(files == null || files.Count == 0)
		{
			why = "the update holds no signed binaries";
			return false;
		}
		foreach(string file in files)
		{
			string name = Path.GetFileName(file);
			if(!File.Exists(file))
			{
				couldNotCheck = true;
				why = $"'{name}' could not be found to check";
				return false;
			}
			int trust;
			try { trust = WinVerifyTrustFile(file); }
			catch(Exception ex) when(ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				couldNotCheck = true;
				why = "this system has no Authenticode verifier (WinVerifyTrust): " + ex.Message;
				return false;
			}
			if(trust != 0 && trust != CERT_E_UNTRUSTEDROOT && trust != CERT_E_CHAINING)
			{
				why = $"'{name}' is not intact and signed (WinVerifyTrust 0x{trust:X8})";
				return false;
			}
			string pin;
			try
			{
				using X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
				pin = BrokerPin.Of(signer);
			}
			catch(CryptographicException)
			{
				why = $"'{name}' carries no signer certificate";
				return false;
			}
			if(!s_pinnedSigners.Any(p => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(p), Encoding.ASCII.GetBytes(pin))))
			{
				why = $"'{name}' is signed with a key that is not pinned (pin {pin})";
				return false;
			}
		}
		return true;
	}

	const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
	const int CERT_E_CHAINING = unchecked((int)0x800B010A);

	static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

	// The file's embedded signature checked for integrity; no UI, no revocation fetch.
	static int WinVerifyTrustFile(string path)
	{
		WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
		{
			cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
			pcwszFilePath = path,
		};
		IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
		try
		{
			Marshal.StructureToPtr(fileInfo, pFile, false);
			WINTRUST_DATA data = new WINTRUST_DATA
			{
				cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
				dwUIChoice = 2,          // WTD_UI_NONE
				fdwRevocationChecks = 0, // WTD_REVOKE_NONE
				dwUnionChoice = 1,       // WTD_CHOICE_FILE
				pFile = pFile,
				dwStateAction = 0,       // WTD_STATEACTION_IGNORE
				dwProvFlags = 0x10,      // WTD_REVOCATION_CHECK_NONE
			};
			Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
			return WinVerifyTrust(new IntPtr(-1), ref action, ref data);
		}
		finally
		{
			Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
			Marshal.FreeHGlobal(pFile);
		}
	}

	[DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
	static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	struct WINTRUST_FILE_INFO
	{
		public uint cbStruct;
		[MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
		public IntPtr hFile;
		public IntPtr pgKnownSubject;
	}

	[StructLayout(LayoutKind.Sequential)]
	struct WINTRUST_DATA
	{
		public uint cbStruct;
		public IntPtr pPolicyCallbackData;
		public IntPtr pSIPClientData;
		public uint dwUIChoice;
		public uint fdwRevocationChecks;
		public uint dwUnionChoice;
		public IntPtr pFile;
		public uint dwStateAction;
		public IntPtr hWVTStateData;
		public IntPtr pwszURLReference;
		public uint dwProvFlags;
		public uint dwUIContext;
		public IntPtr pSignatureSettings;
	}
}
