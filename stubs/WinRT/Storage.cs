// Stands in for the Windows Runtime (Windows.Storage): the app's local folder is a real folder on this
// machine, and its local settings are kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        OpenIfExists = 3
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; } = new StorageFolder(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ZALVILIX"));

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    public sealed class ApplicationDataContainer
    {
        /// <summary>
        /// Reading a key that is absent throws KeyNotFoundException here, whereas Windows gives
        /// null. Any object can be stored here, whereas Windows takes only its own simple value
        /// types.
        /// </summary>
        public IDictionary<string, object> Values { get; } = new Dictionary<string, object>();
    }

    public sealed class StorageFolder
    {
        private readonly string path;

        internal StorageFolder(string path)
        {
            this.path = path;
        }

        public Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            return Task.FromResult(new StorageFolder(Directory.CreateDirectory(Path.Combine(path, desiredName)).FullName));
        }

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            IReadOnlyList<StorageFile> files = Directory.GetFiles(path).Select(f => new StorageFile(f)).ToList();
            return Task.FromResult(files);
        }
    }

    public sealed class StorageFile
    {
        private readonly string path;

        internal StorageFile(string path)
        {
            this.path = path;
        }

        public string Name
        {
            get { return Path.GetFileName(path); }
        }

        public Task DeleteAsync()
        {
            File.Delete(path);
            return Task.CompletedTask;
        }
    }
}
