/*
 * Encrypts and decrypts byte arrays through the Windows data protection API in crypt32.dll.
 * Protect and Unprotect both go through Run, which copies the input into unmanaged memory and
 * calls the matching function. It then copies the result back into a managed array and frees both
 * buffers, throwing when Windows reports failure.
 */
using System.Runtime.InteropServices;

namespace AI_BUDDY;

/// <summary>
///  Protects small secrets (the API keys file) with DPAPI so no key is ever plain text on disk.
///  Keys are bound to the current Windows account and user profile.
/// </summary>
internal static class Dpapi
{
	/// <summary>
	/// Makes the call fail rather than show any prompt to the user.
	/// </summary>
	private const int CryptProtectUiForbidden = 0x1;

	[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool CryptProtectData(
		ref DataBlob input, string? description, nint entropy, nint reserved, nint prompt, int flags, ref DataBlob output);

	[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool CryptUnprotectData(
		ref DataBlob input, nint description, nint entropy, nint reserved, nint prompt, int flags, ref DataBlob output);

	[DllImport("kernel32.dll")]
	private static extern nint LocalFree(nint memory);

	[StructLayout(LayoutKind.Sequential)]
	private struct DataBlob
	{
		public int Size;
		public nint Data;
	}

	public static byte[] Protect(byte[] plain)
	{
		return Run(plain, protect: true);
	}

	public static byte[] Unprotect(byte[] encrypted)
	{
		return Run(encrypted, protect: false);
	}

	private static byte[] Run(byte[] input, bool protect)
	{
		// At least one byte is allocated so an empty input still has a valid pointer, while Size
		// stays 0.
		DataBlob inputBlob = new() { Size = input.Length, Data = Marshal.AllocHGlobal(Math.Max(input.Length, 1)) };
		DataBlob outputBlob = new();
		try
		{
			Marshal.Copy(input, 0, inputBlob.Data, input.Length);
			bool ok = protect
				? CryptProtectData(ref inputBlob, "AI_BUDDY mail", nint.Zero, nint.Zero, nint.Zero, CryptProtectUiForbidden, ref outputBlob)
				: CryptUnprotectData(ref inputBlob, nint.Zero, nint.Zero, nint.Zero, nint.Zero, CryptProtectUiForbidden, ref outputBlob);
			if (!ok)
				throw new InvalidOperationException($"Windows could not {(protect ? "encrypt" : "decrypt")} the password (error {Marshal.GetLastWin32Error()}).");
			byte[] result = new byte[outputBlob.Size];
			Marshal.Copy(outputBlob.Data, result, 0, outputBlob.Size);
			return result;
		}
		finally
		{
			Marshal.FreeHGlobal(inputBlob.Data);
			// Windows allocates the output buffer, so it is released with LocalFree, and only when
			// a call filled it.
			if (outputBlob.Data != nint.Zero)
				_ = LocalFree(outputBlob.Data);
		}
	}
}
