/*
 * Exposes the static HotPatchService state through the ILaunchResources instance interface; each
 * property reads the service state again on every access, and LoadAsync and MarkEntryFailed
 * forward straight to the service.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Threading;

namespace HotPatch
{
    public sealed class HotPatchLaunchResources : ILaunchResources
    {
        public string GameSceneName => AppSettings.RequireGameSceneName();
        public string LoadedScenePath => HotPatchService.LoadedScenePath;
        public string LoadedVersion => HotPatchService.LoadedVersion;
        public bool HasLoadedAssembly => HotPatchService.LoadedAssembly != null;
        public bool RequiresRestart => HotPatchService.RequiresRestart;

        public async UniTask LoadAsync(Action<string, float> progress, CancellationToken cancellationToken)
        {
            // Only the stage and value of each HotPatchProgress reach the callback; the byte
            // counts are dropped, and a null callback is allowed.
            await HotPatchService.LoadAndInitializeAsync(value => progress?.Invoke(value.Stage, value.Value), cancellationToken);
        }

        public void MarkEntryFailed() => HotPatchService.MarkEntryFailed();
    }
}
