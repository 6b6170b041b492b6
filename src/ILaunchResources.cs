using Cysharp.Threading.Tasks;
using System;
using System.Threading;

namespace HotPatch
{
    /// <summary>
    /// What the game's launcher needs from the updater before it opens the game scene.
    /// </summary>
    public interface ILaunchResources
    {
        string GameSceneName { get; }
        string LoadedScenePath { get; }
        string LoadedVersion { get; }
        bool HasLoadedAssembly { get; }
        bool RequiresRestart { get; }
        UniTask LoadAsync(Action<string, float> progress, CancellationToken cancellationToken);
        void MarkEntryFailed();
    }
}
