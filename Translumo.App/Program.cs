/*
 * Runs the command app on the console's input and output, and disposes it after quit or the end of
 * input.
 */
using System;
using System.Threading.Tasks;

namespace Translumo.App
{
    public static class Program
    {
        public static async Task Main()
        {
            using var app = await GamersTranslateApp.CreateAsync(Console.Out);
            await app.RunAsync(Console.In);
        }
    }
}
