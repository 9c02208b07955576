// Stand-in for Microsoft.Xna.Framework.Storage (XNA 4.0), which MonoGame does not serve.
// Only the members SaveFileManager calls. The selector completes at once with the one device;
// a container is a real folder under the user's data directory (LocalApplicationData/ProjectB/<container>).
using System;
using System.IO;
using System.Threading;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        private static readonly StorageDevice s_device = new StorageDevice();

        private sealed class Result : IAsyncResult
        {
            public readonly string ContainerName;
            private readonly object m_state;
            private readonly ManualResetEvent m_done = new ManualResetEvent(true);

            public Result(string containerName, AsyncCallback callback, object state)
            {
                ContainerName = containerName;
                m_state = state;
                if (callback != null)
                {
                    callback(this);
                }
            }

            public object AsyncState { get { return m_state; } }
            public WaitHandle AsyncWaitHandle { get { return m_done; } }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }

        private StorageDevice()
        {
        }

        public bool IsConnected
        {
            get { return true; }
        }

        public static IAsyncResult BeginShowSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            return new Result(null, callback, state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            // Gives the one shared device whatever result is passed, whereas in XNA a player can
            // cancel the selector and null is returned.
            return s_device;
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            return new Result(displayName, callback, state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "ProjectB", ((Result)result).ContainerName);
            Directory.CreateDirectory(root);
            return new StorageContainer(root);
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        private readonly string m_root;

        internal StorageContainer(string root)
        {
            m_root = root;
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(m_root, file));
        }

        public Stream OpenFile(string file, FileMode fileMode)
        {
            return File.Open(Path.Combine(m_root, file), fileMode);
        }

        public Stream CreateFile(string file)
        {
            return File.Create(Path.Combine(m_root, file));
        }

        public void DeleteFile(string file)
        {
            File.Delete(Path.Combine(m_root, file));
        }

        /// <summary>
        /// Does nothing here, whereas XNA's Dispose closes the container and commits what was
        /// written to it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
