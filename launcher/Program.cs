using System;
using System.Threading;
using System.Threading.Tasks;

namespace HotPatch
{
    /// <summary>
    /// Plays the boot scene's part: loads the hot update through ILaunchResources, as the game's
    /// launcher does before it opens the game scene.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main()
        {
            ILaunchResources resources = new HotPatchLaunchResources();
            try
            {
                await resources.LoadAsync((stage, value) => Console.WriteLine($"{value:0.00} {stage}"), CancellationToken.None);
                Console.WriteLine("GameSceneName: " + resources.GameSceneName);
                Console.WriteLine("LoadedScenePath: " + resources.LoadedScenePath);
                Console.WriteLine("LoadedVersion: " + resources.LoadedVersion);
                Console.WriteLine("HasLoadedAssembly: " + resources.HasLoadedAssembly);
                Console.WriteLine("RequiresRestart: " + resources.RequiresRestart);
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("Launch failed: " + error.Message);
                return 1;
            }
        }
    }
}
