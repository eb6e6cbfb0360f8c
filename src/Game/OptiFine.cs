using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OpenLauncher.Game
{
    public class OptiFineEntry
    {
        public string Name { get; set; }
        public bool Preview { get; set; }
        public string Forge { get; set; }
        public override string ToString() => Name;
    }

    public static class OptiFine
    {
        public static Task<List<OptiFineEntry>> ListAsync(string mc) => throw new NotImplementedException("[forge]");
    }
}
