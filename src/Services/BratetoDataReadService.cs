/*
 * Runs a saber data read through a FocusApi taken from the connection service and turns the
 * library's activity messages into a weighted progress fraction from 0 to 1. ReadAsync gets and
 * caches the API, subscribing once to ImportActivityChanged, then runs ReadSaberData on a pool
 * thread. The handler moves a forward-only step index by matching activity names and reports each
 * new activity text through ProgressChanged and the log. Dispose removes the subscription.
 */
using System.Diagnostics;
using ZalmeVan.FocusNet;
using ZalmeVan.FocusNet.CustomEventArgs;

namespace ZalmeVan.MauiConfigurator.Services;

public sealed class BratetoDataReadService : IDisposable
{
   /// <summary>
   /// Activity names expected in this order; matching only searches forward from the current step.
   /// </summary>
   private static readonly string[] KnownSteps =
   [
      "Connecting",
      "Link ID",
      "Check backup path",
      "ReadConfig",
      "CheckAndSetupMassStorage",
      "RESTORE BACKUPS IF REQUESTED",
      "Checking sd-health",
      "reading firmware version config",
      "ReadMainConfig",
      "ReadBladeProfiles",
      "ReadColorProfiles",
      "ReadFonts",
      "ReadGraFx"
   ];

   /// <summary>
   /// Parallel to KnownSteps: twelve steps weigh 1 and ReadGraFx 8, 20 in all, so each early step
   /// adds 0.05 and ReadGraFx spans the last 0.6.
   /// </summary>
   private static readonly double[] StepWeights =
   [
      1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 8
   ];

   private static readonly double TotalWeight = StepWeights.Sum();

   private readonly BratetoConnectionService _connectionService;
   private readonly SerialLogService _logService;
   private FocusApi? _focusApi;
   /// <summary>
   /// Count of known steps already matched; it is reset per read and only grows.
   /// </summary>
   private int _stepIndex;

   public BratetoDataReadService(BratetoConnectionService connectionService, SerialLogService logService)
   {
      _connectionService = connectionService;
      _logService = logService;
   }

   public event EventHandler<BratetoDataReadProgressEventArgs>? ProgressChanged;

   public bool IsReading { get; private set; }

   public double Progress { get; private set; }

   public string CurrentActivity { get; private set; } = string.Empty;

   public int TotalSteps => KnownSteps.Length;

   public async Task<FocusApi.ReadSaberStatus> ReadAsync(string? firmwareVersion, CancellationToken cancellationToken = default)
   {
      cancellationToken.ThrowIfCancellationRequested();

      // Without an API the method returns a writing-data status and never sets IsReading.
      if (!TryEnsureFocusApi())
      {
         UpdateActivity("Unable to initialize BRATETO session.");
         return FocusApi.ReadSaberStatus.SF_ERROR_WRITING_DATA;
      }

      IsReading = true;
      // Resetting here restarts matching from "Connecting" for each read.
      _stepIndex = 0;
      Progress = 0;
      UpdateActivity("Starting BRATETO data read.");

      try
      {
         // Let the busy spinner paint before the synchronous library call hogs the UI
         // thread. Otherwise the loading overlay blacks out the page with no visible
         // indicator for the duration of the read.
         await Task.Yield();

         // The token can only stop the task before it starts; a running ReadSaberData is not
         // interrupted.
         var status = await Task.Run(() => _focusApi!.ReadSaberData(firmwareVersion), cancellationToken);
         UpdateActivity(status == FocusApi.ReadSaberStatus.SF_SUCCESS
            ? "BRATETO data read complete."
            : "BRATETO data read failed.");
         return status;
      }
      finally
      {
         // Cleared even when the read throws; Progress keeps its last value.
         IsReading = false;
      }
   }

   /// <summary>
   /// Sums the weights of the first completedSteps steps, capped at the array length; 12 gives
   /// 12/20 = 0.6, where ReadGraFx begins.
   /// </summary>
   private static double CumulativeProgress(int completedSteps)
   {
      double done = 0;
      for (int i = 0; i < completedSteps && i < StepWeights.Length; i++)
         done += StepWeights[i];
      return done / TotalWeight;
   }

   private bool TryEnsureFocusApi()
   {
      // Caching the API means the handler is subscribed only once per instance.
      if (_focusApi != null)
         return true;

      if (!_connectionService.TryGetFocusApi(out var focusApi))
         return false;

      _focusApi = focusApi;
      _focusApi.ImportActivityChanged += OnImportActivityChanged;
      return true;
   }

   private void OnImportActivityChanged(object? sender, ImportActivityChangedEventArgs e)
   {
      if (string.IsNullOrWhiteSpace(e.Activity))
         return;

      bool matched = false;
      // Earlier or repeated names are ignored and unreported steps are skipped; "ReadConfig" seen
      // at index 0 sets the index to 4, progress 0.2.
      for (int i = _stepIndex; i < KnownSteps.Length; i++)
      {
         if (string.Equals(KnownSteps[i], e.Activity, StringComparison.OrdinalIgnoreCase))
         {
            _stepIndex = i + 1;
            Progress = CumulativeProgress(_stepIndex);
            matched = true;
            break;
         }
      }

      // ReadGraFx is the last, weighted heavily (8 units of 20); its found/total
      // counters move the bar within that step.
      if (!matched
         && e.Activity.StartsWith("ReadGraFx ", StringComparison.OrdinalIgnoreCase))
      {
         ReadOnlySpan<char> counters = e.Activity.AsSpan("ReadGraFx ".Length);
         // Expects "found/total", optionally followed by ":"; slash > 0 rules out an empty found
         // part.
         int slash = counters.IndexOf('/');
         if (slash > 0)
         {
            int colon = counters.IndexOf(':');
            var totalSpan = colon > slash
               ? counters.Slice(slash + 1, colon - slash - 1)
               : counters[(slash + 1)..];

            // For "ReadGraFx 3/12: x", found is 3 and total 12, so Progress is 0.6 + 0.4 × 0.25 =
            // 0.7; total > 0 avoids division by zero.
            if (int.TryParse(counters[..slash].Trim(), out int found)
               && int.TryParse(totalSpan.Trim(), out int total)
               && total > 0)
            {
               int graphicsIndex = KnownSteps.Length - 1;
               double stepStart = CumulativeProgress(graphicsIndex);
               double stepWeight = StepWeights[graphicsIndex] / TotalWeight;
               double fraction = Math.Clamp((double)found / total, 0.0, 1.0);

               Progress = stepStart + stepWeight * fraction;
            }
         }
      }

      UpdateActivity(e.Activity);
   }

   private void UpdateActivity(string activity)
   {
      // Repeated text raises no event and writes no log entry.
      if (string.Equals(CurrentActivity, activity, StringComparison.Ordinal))
         return;

      CurrentActivity = activity;
      ProgressChanged?.Invoke(this, new BratetoDataReadProgressEventArgs(activity, Progress));
      _logService.AddInfo("BRATETO import: " + activity);
   }

   public void Dispose()
   {
      if (_focusApi != null)
      {
         _focusApi.ImportActivityChanged -= OnImportActivityChanged;
      }
   }
}

/// <summary>
/// Snapshot of the activity text and the progress fraction at the moment ProgressChanged is raised.
/// </summary>
public sealed class BratetoDataReadProgressEventArgs(string activity, double progress) : EventArgs
{
   public string Activity { get; } = activity;
   public double Progress { get; } = progress;
}
