// Stand-in for the store app's package context (Windows.Storage). The local cache folder is the
// folder that the environment variable LOCAL_CACHE_FOLDER names; without it the process has no
// package context and Current throws, as it does outside a packaged app.
using System;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("LOCAL_CACHE_FOLDER");
                if (string.IsNullOrEmpty(path))
                {
                    throw new InvalidOperationException("The process has no package identity.");
                }
                return new ApplicationData { LocalCacheFolder = new StorageFolder { Path = path } };
            }
        }

        public StorageFolder LocalCacheFolder { get; private set; }
    }

    public sealed class StorageFolder
    {
        public string Path { get; internal set; }
    }
}
