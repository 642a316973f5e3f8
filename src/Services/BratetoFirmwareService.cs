/*
 * Runs a firmware update for a saber reached through BratetoConnectionService, and also fetches
 * firmware version data from an HTTP API. RunUpdateAsync drives the steps in a fixed order: mass
 * storage mode, download, extract, place fw.dat on the saber drive, wait for reconnect, run the
 * bootloader handshake, reconnect, then verify. Helper methods report each step through
 * ReportProgress, which both logs and raises progress. Two of the waits use a TaskCompletionSource
 * completed by a connection-service event, and the others poll with fixed retry budgets. The
 * IsFirmwareUpdating flag is true only while RunUpdateAsync is running.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using ZalmeVan.FocusNet.CustomEventArgs;

namespace ZalmeVan.MauiConfigurator.Services;

/// <summary>
/// Handles the full firmware update flow:
/// 1. Check for latest version via API
/// 2. Enter SD card mass storage mode
/// 3. Download firmware
/// 4. Extract and name fw.dat
/// 5. Instruct user to reset saber
/// 6. Send bootloader command
/// 7. Verify new firmware version
/// </summary>
public sealed class BratetoFirmwareService
{
	/// <summary>
	/// The environment variable overrides the default base address. Request paths are appended
	/// straight onto this string, so the value must end with a slash.
	/// </summary>
	private readonly string ApiEndpoint =
		Environment.GetEnvironmentVariable("BRATETO_FIRMWARE_API") ?? "https://firmware.example/api/";
	private readonly HttpClient _httpClient = new();
	private readonly BratetoConnectionService _connectionService;
	private readonly SerialLogService _logService;

	/// <summary>
	/// Set at the start of RunUpdateAsync and cleared in its finally block, so it returns to false
	/// whether the update succeeds, fails or is cancelled.
	/// </summary>
	public bool IsFirmwareUpdating { get; private set; } = false;

	public BratetoFirmwareService(BratetoConnectionService connectionService, SerialLogService logService)
	{
		_connectionService = connectionService;
		_logService = logService;
	}

	// ---- Version check ----
	public async Task<List<FirmwareVersionInfo>> GetVersionsAsync()
	{
		// Any failure, whether network, HTTP status or JSON, gives an empty list instead of an
		// exception, so callers cannot tell "no versions" apart from "request failed".
		try
		{
			var response = await _httpClient.GetAsync($"{ApiEndpoint}firmwareversions/versions");
			response.EnsureSuccessStatusCode();
			var json = await response.Content.ReadAsStringAsync();
			// Case-insensitive matching lets camelCase JSON bind to the PascalCase properties. A
			// JSON null deserializes to null, which is also turned into an empty list.
			return System.Text.Json.JsonSerializer.Deserialize<List<FirmwareVersionInfo>>(json,new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive = true}) ?? new();
		}
		catch
		{
			return new();
		}
	}
	/// <summary>
	/// Returns null on any failure, the same way GetVersionsAsync returns an empty list.
	/// </summary>
	public async Task<FirmwareVersionInfo?> GetCurrentVersionAsync()
	{
		try
		{
			var response = await _httpClient.GetAsync($"{ApiEndpoint}firmwareversions/");
			response.EnsureSuccessStatusCode();
			var json = await response.Content.ReadAsStringAsync();
			return System.Text.Json.JsonSerializer.Deserialize<FirmwareVersionInfo>(json,
				new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive = true});
		}
		catch
		{
			return null;
		}
	}
	// ---- Full update orchestration ----

	/// <summary>
	/// Runs the complete firmware update. Calls progress actions as it goes.
	/// </summary>
	public async Task RunUpdateAsync(
		FirmwareVersionInfo version,
		IProgress<FirmwareUpdateProgress> progress,
		CancellationToken ct)
	{
		// These start as null so the finally block only deletes temp items that were actually
		// created before a failure.
		string? tempZipPath = null;
		string? tempExtractPath = null;

		IsFirmwareUpdating = true;
		_logService.AddInfo($"[Firmware Update] Starting update to {version.VersionName}.");

		try
		{
			// Step 1: Enter mass storage mode so we can find the SD drive
			ReportProgress(progress, FirmwareUpdateStep.MassStorage, "Entering mass storage mode…");
			// Blocks until the saber drive is reported or ct is cancelled; there is no timeout
			// here. The drive path is needed later to place fw.dat.
			var saberDrive = await EnterMassStorageAsync(progress, ct);
			ReportProgress(progress, FirmwareUpdateStep.MassStorageDone, $"SD card detected at {saberDrive}.");

			// Step 2: Download firmware
			ReportProgress(progress, FirmwareUpdateStep.Downloading, "Downloading firmware…");
			// A GUID prefix keeps concurrent or leftover temp files from colliding.
			tempZipPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}_firmwareUpdate.zip");
			_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.Downloading}] Downloading firmware package from {version.DownloadUrl} to {tempZipPath}.");
			await DownloadFileAsync(version.DownloadUrl, tempZipPath, progress, ct);
			ReportProgress(progress, FirmwareUpdateStep.DownloadDone, $"Download complete: {tempZipPath}");

			// Step 3: Extract
			ReportProgress(progress, FirmwareUpdateStep.Extracting, "Extracting firmware…");
			tempExtractPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}_extracted");
			var datPath = ExtractFirmware(tempZipPath, tempExtractPath);
			_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.Extracting}] Extracted firmware file {datPath}.");
			ReportProgress(progress, FirmwareUpdateStep.ExtractDone, $"Firmware extracted.");

			// Step 4: Copy to SD card
			ReportProgress(progress, FirmwareUpdateStep.PlacingFile, "Copying firmware to SD card…");
			// The firmware always goes to the root of the saber drive under the fixed name fw.dat,
			// whatever the .dat file inside the archive was called.
			var destFile = Path.Combine(saberDrive, "fw.dat");
			// With overwrite set, a fw.dat left from an earlier update is replaced.
			File.Move(datPath, destFile, overwrite: true);
			_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.PlacingFile}] Copied firmware file to {destFile}.");
			ReportProgress(progress, FirmwareUpdateStep.PlaceFileDone, "Firmware file placed on SD card.");

			// Step 5: Prompt user to reset
			ReportProgress(progress, FirmwareUpdateStep.WaitingForReset, "Please reset the saber now (disconnect and reconnect power).");

			// Step 6: Wait for saber to reconnect
			await WaitForConnectionAsync(progress, ct);
			ReportProgress(progress, FirmwareUpdateStep.ResetDetected, "Saber reconnected.");

			// Step 7: Send bootloader command
			ReportProgress(progress, FirmwareUpdateStep.Bootloader, "Sending bootloader command…");
			await SendBootloaderSequenceAsync(progress, ct);
			ReportProgress(progress, FirmwareUpdateStep.BootloaderDone, "Bootloader activated, firmware installing…");

			// Step 8: Reconnect and verify
			ReportProgress(progress, FirmwareUpdateStep.WaitingForReboot, "Waiting for saber to reboot…");
			// Gives the saber time to reboot after the GO command before ReconnectAsync starts
			// polling.
			await Task.Delay(3000, ct);
			// ReconnectAsync does not throw when its retries run out. Verification then finds the
			// saber not connected and returns null, which leads to the "could not confirm" branch.
			await ReconnectAsync(progress, ct);

			ReportProgress(progress, FirmwareUpdateStep.Verifying, "Verifying firmware version…");
			var confirmedVersion = await VerifyFirmwareVersionAsync(version, progress, ct);

			// A null confirmedVersion, from a skipped or timed-out verification, fails this
			// comparison. The update is still reported as Complete, only with a message asking for
			// a manual check.
			if (string.Equals(confirmedVersion, version.VersionName, StringComparison.OrdinalIgnoreCase))
			{
				ReportProgress(progress, FirmwareUpdateStep.VerifyDone, $"Verified: {confirmedVersion}");
				ReportProgress(progress, FirmwareUpdateStep.Complete, $"Firmware update complete — running {confirmedVersion}.");
			}
			else
			{
				ReportProgress(progress, FirmwareUpdateStep.VerifyDone, "Could not confirm version.");
				ReportProgress(progress, FirmwareUpdateStep.Complete,
					"Firmware update complete! Could not confirm the new version — please check manually.");
			}
		}
		catch (OperationCanceledException)
		{
			_logService.AddInfo("[Firmware Update] Update cancelled.");
			// Both catch blocks only log and rethrow, so the caller still sees the original
			// exception after the finally block runs.
			throw;
		}
		catch (Exception ex)
		{
			_logService.AddInfo($"[Firmware Update] Update failed: {ex.Message}");
			throw;
		}
		finally
		{
			IsFirmwareUpdating = false;
			_logService.AddInfo("[Firmware Update] Update flow finished.");
			// Cleanup temp files
			try { if (tempZipPath is not null && File.Exists(tempZipPath)) File.Delete(tempZipPath); } catch { }
			try { if (tempExtractPath is not null && Directory.Exists(tempExtractPath)) Directory.Delete(tempExtractPath, true); } catch { }
		}
	}

	/// <summary>
	/// Every step message is logged as well as reported. downloadPercent stays null except for
	/// download progress.
	/// </summary>
	private void ReportProgress(IProgress<FirmwareUpdateProgress> progress, FirmwareUpdateStep step, string message, int? downloadPercent = null)
	{
		_logService.AddInfo($"[Firmware Update][{step}] {message}");
		progress.Report(new FirmwareUpdateProgress(step, message, downloadPercent));
	}

	// ---- Mass storage ----

	private async Task<string> EnterMassStorageAsync(
		IProgress<FirmwareUpdateProgress> progress,
		CancellationToken ct)
	{
		// Completed by whichever happens first: the drive-discovered event sets the result, or
		// cancellation of ct sets it to cancelled. The TrySet calls make the one that comes second
		// a no-op.
		var tcs = new TaskCompletionSource<string>();

		// Register a token so the wait is cancellable
		var registration = ct.Register(() => tcs.TrySetCanceled());

		// Subscribe to OnSaberDriveDiscovered
		EventHandler<SaberDriveDiscoveredEventArgs> handler = (_, e) => tcs.TrySetResult(e.Data);
		// The handler is subscribed before the mass storage request below, so a discovery event
		// raised during that call is not missed.
		_connectionService.SaberDriveDiscovered += handler;

		try
		{
			// Trigger Mass Storage Mode
			ReportProgress(progress, FirmwareUpdateStep.MassStorage, "Requesting mass storage mode…");
			_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.MassStorage}] Requesting mass storage mode.");
			_connectionService.CheckAndSetupMassStorage();

			ReportProgress(progress, FirmwareUpdateStep.MassStorage, "Waiting for saber drive to appear…");

			// Wait for either the event or cancellation
			var saberDrive = await tcs.Task;
			_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.MassStorageDone}] Saber drive discovered: {saberDrive}");

			return saberDrive;
		}
		finally
		{
			// Unsubscribing and disposing the registration in finally stops a later drive event or
			// cancellation from touching this finished wait.
			_connectionService.SaberDriveDiscovered -= handler;
			registration.Dispose();
		}
	}

	// ---- Download ----

	private async Task DownloadFileAsync(
		string url,
		string destination,
		IProgress<FirmwareUpdateProgress> progress,
		CancellationToken ct)
	{
		// ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in
		// chunks instead of being buffered in memory.
		using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
		response.EnsureSuccessStatusCode();

		// Null when the server sends no Content-Length. In that case the lifted comparison below
		// is false and no percentages are reported.
		var totalBytes = response.Content.Headers.ContentLength;
		await using var stream = await response.Content.ReadAsStreamAsync(ct);
		await using var fileStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

		var buffer = new byte[8192];
		var bytesRead = 0L;
		int read;
		while ((read = await stream.ReadAsync(buffer, ct)) > 0)
		{
			await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
			bytesRead += read;
			if (totalBytes > 0)
			{
				// Multiplying before dividing keeps integer precision. For example, 409600 of
				// 4096000 bytes gives 40960000 / 4096000 = 10.
				var percent = (int)(bytesRead * 100 / totalBytes.Value);
				// This reports directly rather than through ReportProgress, so per-chunk
				// percentages are not written to the log.
				progress.Report(new FirmwareUpdateProgress(FirmwareUpdateStep.Downloading, $"Downloading… {percent}%", percent));
			}
		}
	}

	// ---- Extract ----

	private static string ExtractFirmware(string zipPath, string extractPath)
	{
		// The extract folder has a fresh GUID name, so this folder does not already exist.
		ZipFile.ExtractToDirectory(zipPath, extractPath);

		// Find the firmware file — any .dat file is accepted
		var destPath = Path.Combine(extractPath, "fw.dat");
		// Only top-level files are searched, not subfolders. The first .dat found in enumeration
		// order is used and any others are ignored.
		foreach (var file in Directory.GetFiles(extractPath))
		{
			if (file.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
			{
				// A file already named fw.dat, ignoring case, is returned as it is. Otherwise it
				// is renamed to fw.dat so the caller always gets the same path.
				if (!file.Equals(destPath, StringComparison.OrdinalIgnoreCase))
				{
					File.Move(file, destPath, overwrite: true);
				}
				return destPath;
			}
		}

		// Raised when the archive has no top-level .dat file. RunUpdateAsync logs it and cleans up
		// the temp files.
		throw new FileNotFoundException("No .dat firmware file found in the downloaded archive.");
	}

	// ---- Connection helpers ----

	private async Task WaitForConnectionAsync(IProgress<FirmwareUpdateProgress> progress, CancellationToken ct)
	{
		ReportProgress(progress, FirmwareUpdateStep.WaitingForReset, "Waiting for saber reconnection after reset…");
		_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.WaitingForReset}] Waiting for saber reconnection after reset.");

		// A budget of 30 attempts, each preceded by a 1 s delay, so this waits about 30 s plus the
		// time spent in ConnectAsync.
		var retries = 30;
		var attempt = 0;
		while (attempt < retries)
		{
			ct.ThrowIfCancellationRequested();
			await Task.Delay(1000, ct);

			// If the saber has already connected by other means, no reconnect scan is started.
			if (_connectionService.Status == BratetoConnectionStatus.Connected)
			{
				ReportProgress(progress, FirmwareUpdateStep.ResetDetected, $"Saber connection detected on attempt {attempt + 1}.");
				_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.ResetDetected}] Saber connection detected without reconnect scan on attempt {attempt + 1}.");
				return;
			}

			try
			{
				ReportProgress(progress, FirmwareUpdateStep.WaitingForReset, $"Reconnect attempt {attempt + 1}/{retries}…");
				_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.WaitingForReset}] Reconnect attempt {attempt + 1}/{retries}.");
				// Called with reverseSearch set to false. An exception here, including a
				// cancellation raised inside ConnectAsync, is swallowed by the catch below.
				// Cancellation still surfaces at the next ThrowIfCancellationRequested or
				// Task.Delay.
				var connected = await _connectionService.ConnectAsync(reverseSearch: false, ct);
				if (connected)
				{
					ReportProgress(progress, FirmwareUpdateStep.ResetDetected, $"Saber reconnected on attempt {attempt + 1}.");
					_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.ResetDetected}] Saber reconnected on attempt {attempt + 1}.");
					return;
				}
			}
			catch
			{
				// Keep retrying until the attempt budget is exhausted.
			}

			attempt++;
		}

		// Reached only after all 30 attempts fail, which aborts the whole update.
		throw new TimeoutException("Timed out waiting for the saber to reconnect.");
	}

	private async Task SendBootloaderSequenceAsync(IProgress<FirmwareUpdateProgress> progress, CancellationToken ct)
	{
		ReportProgress(progress, FirmwareUpdateStep.Bootloader, "Sending bootloader command…");
		_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.Bootloader}] Sending serial command: bootloader");
		// Sent over the normal connection, which must still be open. The disconnect that follows
		// frees the port so the bootloader scan can run.
		_connectionService.SendCommand("bootloader");
		await Task.Delay(200, ct);
		ReportProgress(progress, FirmwareUpdateStep.Bootloader, "Disconnecting normal connection before bootloader scan…");
		_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.Bootloader}] Disconnecting normal connection before bootloader scan.");
		await _connectionService.DisconnectAsync();

		await Task.Delay(500, ct);
		var bootloaderConnected = false;
		// Up to 10 attempts with 500 ms between them. Exceptions from a single attempt are ignored
		// so that one failed port probe does not end the scan.
		for (var attempt = 0; attempt < 10; attempt++)
		{
			ct.ThrowIfCancellationRequested();
			try
			{
				ReportProgress(progress, FirmwareUpdateStep.Bootloader, $"Bootloader connect attempt {attempt + 1}/10…");
				_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.Bootloader}] Bootloader connect attempt {attempt + 1}/10.");
				bootloaderConnected = await _connectionService.ConnectBootloaderAsync(ct);
				if (bootloaderConnected)
				{
					ReportProgress(progress, FirmwareUpdateStep.Bootloader, $"Bootloader port found on attempt {attempt + 1}.");
					_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.BootloaderDone}] Bootloader connection established on attempt {attempt + 1}.");
					break;
				}
			}
			catch
			{
				// Keep retrying until the attempt budget is exhausted.
			}

			await Task.Delay(500, ct);
		}

		if (!bootloaderConnected)
		{
			// The update fails here if no attempt returned true.
			throw new TimeoutException("No COM port responded with bootloader text.");
		}

		ReportProgress(progress, FirmwareUpdateStep.Bootloader, "Sending GO command…");
		_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.Bootloader}] Sending serial command: GO");
		// GO is sent over the bootloader connection just established. The short delay gives it
		// time to go out before the port is closed.
		_connectionService.SendCommand("GO");

		await Task.Delay(200, ct);
		ReportProgress(progress, FirmwareUpdateStep.Bootloader, "Closing bootloader connection…");
		_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.Bootloader}] Closing bootloader connection so normal reconnect scanning can resume.");
		await _connectionService.DisconnectAsync();
	}

	private async Task ReconnectAsync(IProgress<FirmwareUpdateProgress> progress, CancellationToken ct)
	{
		ReportProgress(progress, FirmwareUpdateStep.WaitingForReboot, "Waiting for normal connection after bootloader stage…");
		_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.WaitingForReboot}] Waiting for normal connection after bootloader stage.");

		// Fewer retries than WaitForConnectionAsync. When the budget runs out the loop simply
		// ends, and the connection state is left for VerifyFirmwareVersionAsync to check.
		const int retries = 15;
		var attempt = 0;
		while (attempt < retries)
		{
			ct.ThrowIfCancellationRequested();
			await Task.Delay(1000, ct);

			try
			{
				ReportProgress(progress, FirmwareUpdateStep.WaitingForReboot, $"Normal reconnect attempt {attempt + 1}/{retries}…");
				_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.WaitingForReboot}] Normal reconnect attempt {attempt + 1}/{retries}.");
				var connected = await _connectionService.ConnectAsync(reverseSearch: false, ct);
				if (connected)
				{
					ReportProgress(progress, FirmwareUpdateStep.WaitingForReboot, $"Normal connection restored on attempt {attempt + 1}.");
					_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.WaitingForReboot}] Normal connection restored on attempt {attempt + 1}.");
					break;
				}
			}
			catch
			{
				// Keep retrying until the attempt budget is exhausted.
			}

			attempt++;
		}
	}

	// ---- Verify ----

	private async Task<string?> VerifyFirmwareVersionAsync(
		FirmwareVersionInfo expectedVersion,
		IProgress<FirmwareUpdateProgress> progress,
		CancellationToken ct)
	{
		// Without a connection no version can be read, so null is returned at once.
		if (_connectionService.Status != BratetoConnectionStatus.Connected)
		{
			ReportProgress(progress, FirmwareUpdateStep.Verifying, "Verification skipped because the saber is not connected.");
			_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.Verifying}] Verification skipped because the saber is not connected.");
			return null;
		}

		var tcs = new TaskCompletionSource<string?>();
		var registration = ct.Register(() => tcs.TrySetCanceled());

		// Ignores change events that carry a null version, so the wait continues until a real
		// version string arrives or the timeout fires.
		EventHandler versionHandler = (_, _) =>
		{
			var vers = _connectionService.FirmwareVersion;
			if (vers is not null)
			{
				tcs.TrySetResult(vers);
			}
		};

		try
		{
			// A version cached from the reconnect is returned without issuing a config read.
			if (_connectionService.FirmwareVersion is string fwVer)
			{
				ReportProgress(progress, FirmwareUpdateStep.Verifying, $"Using already available firmware version {fwVer}.");
				_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.Verifying}] Using already available firmware version {fwVer}.");
				return fwVer;
			}
			_connectionService.FirmwareVersionChanged += versionHandler;

			ReportProgress(progress, FirmwareUpdateStep.Verifying, $"Requesting config read to verify {expectedVersion.VersionName}…");
			_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.Verifying}] Requesting config read to verify expected version {expectedVersion.VersionName}.");
			// Triggers the config read that should raise FirmwareVersionChanged. The handler was
			// subscribed first so that event is not missed.
			_connectionService.ReadVolumesAsync();
			// Give up after 5 seconds
			using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
			// The linked token fires on either the caller's cancellation or the 5 s timeout. The
			// filter below separates the two cases.
			using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

			try
			{
				var result = await tcs.Task.WaitAsync(linkedCts.Token);
				ReportProgress(progress, FirmwareUpdateStep.Verifying, $"Verification received firmware version {result}.");
				_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.VerifyDone}] Verification received firmware version {result}.");
				return result;
			}
			catch (OperationCanceledException) when (!ct.IsCancellationRequested)
			{
				// Timeout - return the version we think we've got from the serial connection.
				ReportProgress(progress, FirmwareUpdateStep.Verifying, $"Verification timed out; current cached version is {_connectionService.FirmwareVersion ?? "unknown"}.");
				_logService.AddInfo($"[Firmware Update][{FirmwareUpdateStep.VerifyDone}] Verification timed out; current cached version is {_connectionService.FirmwareVersion ?? "unknown"}.");
				// May still be null, which RunUpdateAsync treats as "could not confirm".
				return _connectionService.FirmwareVersion;
			}
		}
		finally
		{
			// Runs on every path, including the early return of a cached version, where the
			// handler was never added and removing it does nothing.
			_connectionService.FirmwareVersionChanged -= versionHandler;
			registration.Dispose();
		}
	}
}
