using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Content
{
    public static class LocalMods
    {
        public static List<LocalMod> Scan(string dir) => throw new NotImplementedException("[content]");
        public static JNode ParseLenient(string text) => throw new NotImplementedException("[content]");
        public static Task CheckUpdatesAsync(List<LocalMod> mods, string mc, string loader, CancellationToken ct) => throw new NotImplementedException("[content]");
        public static Task UpdateAsync(LocalMod mod, LauncherTask task) => throw new NotImplementedException("[content]");
        public static void SetEnabled(LocalMod mod, bool enabled) => throw new NotImplementedException("[content]");
        public static void Delete(LocalMod mod) => throw new NotImplementedException("[content]");
    }
}
