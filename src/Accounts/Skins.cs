using System;
using System.Threading.Tasks;
using System.Windows.Media;

namespace OpenLauncher.Accounts
{
    public static class Skins
    {
        public static Task<ImageSource> GetHeadAsync(Account acc, int size) => throw new NotImplementedException("[accounts]");
        public static void Invalidate(Account acc) => throw new NotImplementedException("[accounts]");
    }
}
