/*
 * Keeps timestamped copies of server DLLs in a temp folder unique to each instance and tracks
 * which copy stands for which original. CreateShadowCopy copies a server's DLL, plus the
 * unprefixed companion of an Interop DLL, into a per-namespace folder under "current". It then
 * archives the copy previously mapped to that original, registers the folder's COM DLLs when a
 * companion was copied, and records the new mapping. Two inverse dictionaries hold live mappings
 * and a third lists archives per original, which CleanupOldShadows trims to three. Every public
 * instance method holds _lockObject while using them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace FoxServer
{
    /// <summary>
    /// One instance is shared through GetInstance, though the public constructor also allows
    /// separate ones, each with its own folder.
    /// </summary>
    public class ShadowCopyManager
    {

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two threads that both saw null from each building one. If the
        /// constructor throws, _instance stays null and the next call tries again.
        /// </summary>
        public static ShadowCopyManager GetInstance()
        {
            if (_instance == null)
            {
                lock (_staticLock)
                {
                    if (_instance == null)
                    {
                        _instance = new ShadowCopyManager();
                    }
                }
            }

            return _instance;
        }

        //Singleton

        private static ShadowCopyManager _instance;
        /// <summary>
        /// Guards the three dictionaries. The private helpers that touch them are called only with
        /// it held. Because C# lock is reentrant, LogCurrentState can call GetShadowStatistics
        /// while already holding it.
        /// </summary>
        private object _lockObject = new object();
        /// <summary>
        /// Root of all copies; the GUID in its name gives each instance its own folder under the
        /// temp path.
        /// </summary>
        private string _shadowDirectory;
        /// <summary>
        /// Maps each original path to its current shadow path, and _shadowToOriginalMap holds the
        /// inverse. UpdateMappings writes both, and GetShadowPath drops both when the shadow file
        /// is gone.
        /// </summary>
        private Dictionary<string, string> _originalToShadowMap;
        private Dictionary<string, string> _shadowToOriginalMap;
        /// <summary>
        /// Archived copy paths per original, appended in archive order so that index 0 is the
        /// oldest.
        /// </summary>
        private Dictionary<string, List<string>> _shadowHistory;

        public ShadowCopyManager()
        {
            // "N" formats the GUID as 32 hex digits without hyphens, giving
            // <temp>\FoxServerShadow\<32 digits>.
            _shadowDirectory = Path.Combine(Path.GetTempPath(), "FoxServerShadow", Guid.NewGuid().ToString("N"));
            _originalToShadowMap = new Dictionary<string, string>();
            _shadowToOriginalMap = new Dictionary<string, string>();
            _shadowHistory = new Dictionary<string, List<string>>();

            // Throws if the folders cannot be made, so no half-built instance is returned.
            InitializeShadowDirectory();
            Logger.LogInfo($"Shadow copy manager initialized {_shadowDirectory}");
        }

        private void InitializeShadowDirectory()
        {
            try
            {
                if (!Directory.Exists(_shadowDirectory))
                {
                    Directory.CreateDirectory(_shadowDirectory);
                }

                // "current" receives one folder per namespace for live copies, and "archive" is a
                // flat folder for replaced ones.
                string[] subDirs = { "current", "archive", "temp" };
                foreach (var subDir in subDirs)
                {
                    string path = Path.Combine(_shadowDirectory, subDir);
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to initialize shadow directory: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Copies server.DllPath into its namespace folder under "current", with a millisecond
        /// timestamp, and returns that path. When the file name starts with "Interop.", the
        /// companion without the prefix is copied as well and registered. Any failure is logged
        /// and rethrown to the caller.
        /// </summary>
        public string CreateShadowCopy(Server server)
        {
            // The whole copy, archive, register and map sequence runs under the lock, so two calls
            // for the same original cannot interleave their moves and mapping updates.
            lock (_lockObject)
            {
                string originalDllPath = server.DllPath;
                try
                {
                    if (!File.Exists(originalDllPath))
                    {
                        throw new Exception($"Original DLL not found: {originalDllPath}");
                    }

                    // Waits up to five seconds for the file to open for reading; a timeout throws
                    // into the catch at the end.
                    WaitForFileAccess(originalDllPath);

                    string fileName = Path.GetFileName(originalDllPath);
                    string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                    // Foo.dll becomes Foo_<yyyyMMdd_HHmmss_fff>.dll in local time, and the
                    // milliseconds keep two copies made within one second apart.
                    string shadowFileName = $"{Path.GetFileNameWithoutExtension(fileName)}_{timestamp}{Path.GetExtension(fileName)}";
                    // Each namespace has its own folder under "current", so the namespace.txt
                    // that ArchiveOldShadowCopy and Cleanup read back belongs to its copies.
                    string shadowPath = Path.Combine(_shadowDirectory, "current", server.Namespace, shadowFileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(shadowPath));

                    // Rewritten on every call; a write failure is only logged.
                    this.CreateNamespaceFile(server.Namespace, Path.GetDirectoryName(shadowPath));

                    // The comparison is case-insensitive, so "interop.Foo.dll" also counts.
                    bool isInteropDll = fileName.StartsWith("Interop.", StringComparison.OrdinalIgnoreCase);
                    string originalNativeDllPath=null;
                    string shadowNativeDllPath = null;

                    if (isInteropDll)
                    {
                        // Extrai o nome da DLL original removendo o prefixo "Interop."
                        string nativeDllName = fileName.Substring(8); // Remove "Interop."
                        // "Interop." is 8 characters, so "Interop.Foo.dll" yields "Foo.dll", which
                        // is looked for beside the original.
                        originalNativeDllPath = Path.Combine(Path.GetDirectoryName(originalDllPath), nativeDllName);

                        if (File.Exists(originalNativeDllPath))
                        {
                            // Cria o caminho para a cópia sombra da DLL nativa (sem o prefixo "Interop.")
                            string shadowNativeDllName = $"{Path.GetFileNameWithoutExtension(nativeDllName)}_{timestamp}{Path.GetExtension(nativeDllName)}";
                            // The companion shadow takes the same timestamp, e.g. Foo_<ts>.dll
                            // next to Interop.Foo_<ts>.dll. That lets ArchiveOldShadowCopy find it
                            // later by stripping the first 8 characters.
                            shadowNativeDllPath = Path.Combine(Path.GetDirectoryName(shadowPath), shadowNativeDllName);

                            Logger.LogInfo($"Found native DLL to copy: {originalNativeDllPath}");
                        }
                        else
                        {
                            // A missing companion only warns; shadowNativeDllPath stays null, so
                            // registration further down is skipped.
                            Logger.LogWarning($"Native DLL not found: {originalNativeDllPath}");
                        }
                    }


                    // Overwrite is allowed. If this copy throws, the catch at the end logs and
                    // rethrows with no mapping changed.
                    File.Copy(originalDllPath, shadowPath, true);
                    if (originalNativeDllPath != null && shadowNativeDllPath != null)
                    {
                        // A companion failure is logged, not thrown, so the Interop copy still
                        // goes ahead.
                        try
                        {
                            WaitForFileAccess(originalNativeDllPath);
                            File.Copy(originalNativeDllPath, shadowNativeDllPath, true);
                            Logger.LogInfo($"Native DLL shadow copy created: {originalNativeDllPath} -> {shadowNativeDllPath}");


                            // The companion gets its own mapping entry, so it appears in
                            // statistics and in Cleanup as a separate shadow.
                            UpdateMappings(originalNativeDllPath, shadowNativeDllPath);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Failed to create shadow copy of native DLL: {ex.Message}");
                        }
                    }

                    if (!File.Exists(shadowPath))
                    {
                        throw new Exception($"Failed to create shadow copy: {shadowPath}");
                    }

                    // Only sizes are compared, not contents. On a mismatch the new file stays in
                    // the folder and the previous mapping is left in place.
                    long originalSize = new FileInfo(originalDllPath).Length;
                    long shadowSize = new FileInfo(shadowPath).Length;

                    if (originalSize != shadowSize)
                    {
                        throw new Exception($"Shadow copy size mismatch. Original: {originalSize}, Shadow: {shadowSize}");
                    }

                    // Only a complete new copy replaces the old one. Must run before UpdateMappings,
                    // because it reads the previous shadow path from _originalToShadowMap for this
                    // original, and before registering, because it unregisters the whole folder.
                    ArchiveOldShadowCopy(originalDllPath);


                    // Registration runs only when a companion was copied. It scans the whole
                    // namespace folder, not just this pair.
                    if (isInteropDll && shadowNativeDllPath!=null)
                    {
                        // RegisterNativeDllsInDirectory logs its own failures and returns false
                        // rather than throwing. This catch therefore rethrows only what escapes
                        // it, which the outer catch then logs again.
                        try
                        {
                            string shadowDir = Path.GetDirectoryName(shadowPath);
                            ComHelper.RegisterNativeDllsInDirectory(shadowDir, server.Namespace);
                            Logger.LogInfo($"COM DLLs registered for shadow copy: {shadowDir}");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Failed to register COM DLLs for shadow copy: {ex.Message}");
                            throw;
                        }
                    }

                    // Overwrites the forward entry for this original; the old shadow's reverse
                    // entry was already removed by ArchiveOldShadowCopy.
                    UpdateMappings(originalDllPath, shadowPath);
                    Logger.LogInfo($"Shadow copy created successfully: {originalDllPath} -> {shadowPath}");

                    return shadowPath;
                }



                catch (Exception ex)
                {
                    Logger.LogError($"Failed to create shadow copy for '{originalDllPath}': {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Polls every 100 ms, so the default 5000 ms gives about 50 tries. FileNotFoundException
        /// derives from IOException, so a file that vanishes also retries until the timeout. Any
        /// other exception ends the wait at once.
        /// </summary>
        private void WaitForFileAccess(string filePath, int timeoutMs = 5000)
        {
            DateTime start = DateTime.Now;
            TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMs);

            while (DateTime.Now - start < timeout)
            {
                try
                {
                    using (File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        return;
                    }
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }
                catch (Exception)
                {
                    throw;
                }
            }

            throw new Exception($"Timeout waiting for file access: {filePath}");
        }

        /// <summary>
        /// Acts only if the original already has a mapping. The old copy's folder is unregistered,
        /// then the Interop copy and its companion move to "archive"; if a move throws, deleting
        /// both is tried instead and nothing joins the history. The reverse entry is dropped
        /// whether or not the old file still exists, and the forward entry is left for
        /// UpdateMappings to overwrite. Errors are logged, never thrown, so the new copy proceeds
        /// either way.
        /// </summary>
        private void ArchiveOldShadowCopy(string originalDllPath)
        {
            try
            {
                if (_originalToShadowMap.ContainsKey(originalDllPath))
                {
                    string oldShadowPath = _originalToShadowMap[originalDllPath];

                    if (File.Exists(oldShadowPath))
                    {
                        string workingDir = Path.GetDirectoryName(oldShadowPath);
                        // Reads namespace.txt from the old folder; an empty result skips
                        // unregistration.
                        string namespaceName = ExtractNamespaceFromPath(workingDir);

                        try
                        {
                            if (!string.IsNullOrEmpty(namespaceName))
                            {
                                // When the namespace is unchanged, this is the folder that already
                                // holds the new copies. They are unregistered too, until
                                // CreateShadowCopy registers the folder again.
                                ComHelper.UnregisterNativeDllsInDirectory(workingDir, namespaceName);
                                Logger.LogInfo($"COM DLLs unregistered for old shadow: {workingDir}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Error unregistering COM for old shadow: {ex.Message}");
                        }

                        string archiveDir = Path.Combine(_shadowDirectory, "archive");
                        // Only seconds are used here, e.g.
                        // Interop.Foo_<ts>_archived_<yyyyMMdd_HHmmss>.dll.
                        string archiveFileName = $"{Path.GetFileNameWithoutExtension(oldShadowPath)}_archived_{DateTime.Now:yyyyMMdd_HHmmss}{Path.GetExtension(oldShadowPath)}";
                        string archivePath = Path.Combine(archiveDir, archiveFileName);

                        try
                        {
                            File.Move(oldShadowPath, archivePath);
                            Logger.LogInfo($"Old Interop shadow copy archived: {oldShadowPath} -> {archivePath}");


                            // The companion's archive name is built from the namespace, not from
                            // the file name, so it carries milliseconds to stay apart from the
                            // companion archived just before.
                            archiveFileName = $"{namespaceName}_archived_{DateTime.Now:yyyyMMdd_HHmmss_fff}{Path.GetExtension(oldShadowPath)}";
                            // Stripping the first 8 characters of "Interop.Foo_<ts>.dll" gives
                            // "Foo_<ts>.dll", the companion name built in CreateShadowCopy.
                            string oldFileName = Path.Combine(workingDir, Path.GetFileName(oldShadowPath).Substring(8));
                            string archivePathFinal = Path.Combine(archiveDir, archiveFileName);

                            // Only an Interop copy with its companion has one to move.
                            if (File.Exists(oldFileName))
                            {
                                File.Move(oldFileName, archivePathFinal);
                                Logger.LogInfo($"Old native shadow copy archived: {oldFileName} -> {archivePathFinal}");
                            }

                            // Only the Interop archive path is recorded, so CleanupOldShadows
                            // deletes those and leaves companion archives in place.
                            if (!_shadowHistory.ContainsKey(originalDllPath))
                            {
                                _shadowHistory[originalDllPath] = new List<string>();
                            }
                            _shadowHistory[originalDllPath].Add(archivePath);
                        }
                        catch (Exception)
                        {
                            // Also reached when the companion move fails after the Interop file
                            // has already moved. File.Delete does not throw for a missing file, so
                            // the companion delete still runs.
                            try
                            {
                                File.Delete(oldShadowPath);
                                Logger.LogInfo($"Old Interop shadow copy deleted: {oldShadowPath}");
                            }
                            catch 
                            {
                                Logger.LogWarning($"Could not remove old Interop shadow copy: {oldShadowPath}");
                            }

                            string oldNativeFilePath = Path.Combine(workingDir, Path.GetFileName(oldShadowPath).Substring(8));
                            try
                            {
                                File.Delete(oldNativeFilePath);
                                Logger.LogInfo($"Old Interop shadow copy deleted: {oldNativeFilePath}");
                            }
                            catch
                            {
                                Logger.LogWarning($"Could not remove old native shadow copy: {oldNativeFilePath}");
                            }
                        }
                    }

                    // Sits outside the File.Exists test, so a stale entry is dropped even when the
                    // old file is already gone.
                    _shadowToOriginalMap.Remove(oldShadowPath);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error archiving old shadow copy: {ex.Message}");
            }
        }

        /// <summary>
        /// Called only under _lockObject from CreateShadowCopy. The indexer adds or replaces, so a
        /// repeated path does not throw.
        /// </summary>
        private void UpdateMappings(string originalPath, string shadowPath)
        {
            _originalToShadowMap[originalPath] = shadowPath;
            _shadowToOriginalMap[shadowPath] = originalPath;
        }

        /// <summary>
        /// Returns null for an unknown original or for one whose shadow file was deleted. In the
        /// latter case both entries are removed, so later calls skip the file check.
        /// </summary>
        public string GetShadowPath(string originalPath)
        {
            lock (_lockObject)
            {
                if (_originalToShadowMap.ContainsKey(originalPath))
                {
                    string shadowPath = _originalToShadowMap[originalPath];
                    if (File.Exists(shadowPath))
                    {
                        return shadowPath;
                    }
                    else
                    {
                        // Remove invalid mapping
                        _originalToShadowMap.Remove(originalPath);
                        _shadowToOriginalMap.Remove(shadowPath);
                        Logger.LogWarning($"Shadow copy not found, removed from mapping: {shadowPath}");
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// A pure lookup with no file check; a mapping survives here until GetShadowPath,
        /// ArchiveOldShadowCopy or Cleanup removes it.
        /// </summary>
        public string GetOriginalPath(string shadowPath)
        {
            lock (_lockObject)
            {
                if (_shadowToOriginalMap.ContainsKey(shadowPath))
                {
                    return _shadowToOriginalMap[shadowPath];
                }
                return null;
            }
        }

        /// <summary>
        /// With 5 archives, toRemove is 2: indices 0 and 1, the oldest, are deleted and the last 3
        /// are kept. Paths leave the list even when their delete failed or the file was already
        /// gone. Only files actually deleted count toward the log.
        /// </summary>
        public void CleanupOldShadows(string originalPath)
        {
            lock (_lockObject)
            {
                try
                {
                    if (_shadowHistory.ContainsKey(originalPath))
                    {
                        var history = _shadowHistory[originalPath];

                        // Keep only the last 3 archives by default
                        const int maxKeep = 3;
                        int cleanedCount = 0;

                        if (history.Count > maxKeep)
                        {
                            // Remove oldest files
                            int toRemove = history.Count - maxKeep;
                            for (int i = 0; i < toRemove; i++)
                            {
                                try
                                {
                                    string oldArchive = history[i];
                                    if (File.Exists(oldArchive))
                                    {
                                        File.Delete(oldArchive);
                                        cleanedCount++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogWarning($"Could not delete archived shadow: {history[i]} - {ex.Message}");
                                }
                            }

                            // Remove from history list
                            history.RemoveRange(0, toRemove);
                        }

                        if (cleanedCount > 0)
                        {
                            Logger.LogInfo($"Cleaned up {cleanedCount} old shadow copies for: {originalPath}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error cleaning up old shadows: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Counts archived copies from the history lists, so trimmed entries no longer count and
        /// companion archives never do.
        /// </summary>
        public string GetShadowStatistics()
        {
            lock (_lockObject)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Shadow Copy Manager Statistics:");
                sb.AppendLine($"Shadow Directory: {_shadowDirectory}");
                sb.AppendLine($"Active Mappings: {_originalToShadowMap.Count}");

                if (_originalToShadowMap.Count > 0)
                {
                    sb.AppendLine("Active Shadow Copies:");
                    foreach (var mapping in _originalToShadowMap)
                    {
                        string originalFileName = Path.GetFileName(mapping.Key);
                        string shadowFileName = Path.GetFileName(mapping.Value);
                        sb.AppendLine($"  {originalFileName} -> {shadowFileName}");
                    }
                }

                int archivedCount = 0;
                foreach (var history in _shadowHistory)
                {
                    archivedCount += history.Value.Count;
                }

                if (archivedCount > 0)
                {
                    sb.AppendLine($"Total Archived Copies: {archivedCount}");
                }

                return sb.ToString();
            }
        }


        /// <summary>
        /// Overwrites any earlier file with the bare namespace and no newline; failures are logged
        /// and swallowed.
        /// </summary>
        private void CreateNamespaceFile(string namespaceName, string workingDir)
        {
            try
            {
                 string namespacePath = Path.Combine(workingDir, "namespace.txt");
                 File.WriteAllText(namespacePath, namespaceName);
            }
            catch (Exception ex)
            {
                 Logger.LogError($"Failed to create namespace.txt file: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns "" when the folder or the file is missing or unreadable, logging each case.
        /// </summary>
        private string ExtractNamespaceFromPath(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Logger.LogError($"The provided directory does not exist: {directoryPath}");
                    return "";
                }

                string filePath = Path.Combine(directoryPath, "namespace.txt");
                if (!File.Exists(filePath))
                {
                    Logger.LogError("The provided directory does not contain any file called namespace.txt");
                    return "";
                }

                // Returns the whole text as written by CreateNamespaceFile.
                return File.ReadAllText(filePath);

            }
            catch (Exception ex)
            {
                Logger.LogError($"Error reading all text from namespace.txt: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Unregisters once per mapping entry, so a folder holding both an Interop copy and its
        /// companion is scanned twice. Files in "current" and "archive" stay on disk, and the
        /// instance is left empty but still usable.
        /// </summary>
        public void Cleanup()
        {
            lock (_lockObject)
            {
                try
                {
                    Logger.LogInfo("Starting shadow copy manager cleanup...");

                    // Unregister all Interop DLLs from COM before cleanup
                    foreach (var shadowPath in _originalToShadowMap.Values)
                    {
                        try
                        {
                            string workingDir = Path.GetDirectoryName(shadowPath);
                            string namespaceName = ExtractNamespaceFromPath(workingDir);

                            ComHelper.UnregisterNativeDllsInDirectory(workingDir, namespaceName);
                            Logger.LogInfo($"All COM DLLs for shadow '{shadowPath}' were successfully unregistered");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Error unregistering COM DLLs for shadow '{shadowPath}': {ex.Message}");
                        }
                    }

                    // Clear mappings
                    _originalToShadowMap.Clear();
                    _shadowToOriginalMap.Clear();
                    _shadowHistory.Clear();

                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error during shadow copy manager cleanup: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Keeps going after a bad entry so every problem is logged. Returns true when there are no
        /// mappings, and false if any original or shadow is missing or any shadow is empty.
        /// </summary>
        public bool ValidateShadowIntegrity()
        {
            lock (_lockObject)
            {
                bool allValid = true;

                foreach (var mapping in _originalToShadowMap)
                {
                    string originalPath = mapping.Key;
                    string shadowPath = mapping.Value;

                    try
                    {
                        // Check if both files exist
                        if (!File.Exists(originalPath))
                        {
                            Logger.LogWarning($"Original file missing: {originalPath}");
                            allValid = false;
                            continue;
                        }

                        if (!File.Exists(shadowPath))
                        {
                            Logger.LogWarning($"Shadow copy missing: {shadowPath}");
                            allValid = false;
                            continue;
                        }

                        // Check if shadow copy is valid
                        var shadowInfo = new FileInfo(shadowPath);
                        if (shadowInfo.Length == 0)
                        {
                            Logger.LogWarning($"Shadow copy is empty: {shadowPath}");
                            allValid = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Error validating shadow integrity for '{originalPath}': {ex.Message}");
                        allValid = false;
                    }
                }

                return allValid;
            }
        }

        /// <summary>
        /// A missing file makes FileInfo.Length throw; that entry is logged as an error and the
        /// rest still print.
        /// </summary>
        public void LogCurrentState()
        {
            lock (_lockObject)
            {
                Logger.LogInfo(GetShadowStatistics());

                if (_originalToShadowMap.Count == 0)
                {
                    Logger.LogInfo("No active shadow copies");
                    return;
                }

                Logger.LogInfo("Detailed shadow copy information:");
                foreach (var mapping in _originalToShadowMap)
                {
                    try
                    {
                        var originalInfo = new FileInfo(mapping.Key);
                        var shadowInfo = new FileInfo(mapping.Value);

                        Logger.LogInfo($"Original: {mapping.Key}");
                        Logger.LogInfo($"  Size: {originalInfo.Length} bytes, Modified: {originalInfo.LastWriteTime}");
                        Logger.LogInfo($"Shadow: {mapping.Value}");
                        Logger.LogInfo($"  Size: {shadowInfo.Length} bytes, Created: {shadowInfo.CreationTime}");
                        Logger.LogInfo("---");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Error getting file info for shadow copy: {ex.Message}");
                    }
                }
            }
        }
        /// <summary>
        /// Static field initializers run before GetInstance first reads this field, so declaring it
        /// at the end is fine.
        /// </summary>
        private static object _staticLock = new object();
    }
}
