using System;
using System.IO;

namespace CALTADEX.Tests.Backend
{
    // a test's temporary folders, all under one root that is removed when the test ends
    public abstract class TempFolders : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "vc-tests-" + Guid.NewGuid().ToString("N"));

        protected string temp(string name = null) => Path.Combine(root, Guid.NewGuid().ToString("N"), name ?? "Store");

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
